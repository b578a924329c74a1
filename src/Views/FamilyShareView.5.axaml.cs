using System.Net.Http;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QRCoder;
using Talrovik.Services;
using Talrovik.ViewModels;
using System.Text.Json;
namespace Talrovik.Views
{
    public partial class FamilyShareView : UserControl
    {
        public FamilyShareView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds one list entry whose text is filled from the item's data context, so each entry
        /// needs FullDescription, FileName and RelativeTimeText properties.
        /// </summary>
        private static Control BuildShareItem()
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 12, 16, 12)
            };
            // A dynamic resource keeps the divider colour in step with theme changes at runtime.
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseLowBrush"));

            // Auto rows let a hidden row collapse to zero height, so the time line moves up when
            // there is no file name.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
            };
            border.Child = grid;

            var descriptionText = new TextBlock
            {
                FontSize = 14
            };
            Grid.SetRow(descriptionText, 0);
            descriptionText.Bind(TextBlock.TextProperty, new Binding("FullDescription"));
            grid.Children.Add(descriptionText);

            var fileNameText = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            };
            Grid.SetRow(fileNameText, 1);
            fileNameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
            fileNameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
            // "!!" casts FileName to a boolean, so a null or empty name hides the row.
            fileNameText.Bind(Visual.IsVisibleProperty, new Binding("!!FileName"));
            grid.Children.Add(fileNameText);

            var timeText = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0)
            };
            Grid.SetRow(timeText, 2);
            timeText.Bind(TextBlock.TextProperty, new Binding("RelativeTimeText"));
            timeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
            grid.Children.Add(timeText);

            return border;
        }
    }
}
