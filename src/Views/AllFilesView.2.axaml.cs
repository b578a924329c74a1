using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Talrovik.Converters;

namespace Talrovik.Views;

public partial class AllFilesView : UserControl
{
    private const string StarImageUri = "avares://115Life/Assets/Images/Storage/Star.png";

    private void AddConverterResources()
    {
        Resources["FileTypeIconConverter"] = new FileTypeIconConverter();
        Resources["StarRatingConverter"] = new StarRatingConverter();
    }

    private IDataTemplate CreateFileEntryTemplate()
    {
        // Every row gets a fresh control tree; the data argument is ignored and values arrive
        // through bindings on the inherited data context.
        return new FuncDataTemplate<object>((_, _) => CreateFileEntry());
    }

    private Control CreateFileEntry()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d
        };

        var checkBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0d, 0d, 4d, 0d)
        };
        // TwoWay so ticking the box writes IsSelected back to the row item.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        panel.Children.Add(checkBox);

        var icon = new Image
        {
            Width = 20d,
            Height = 20d,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binds to the row item itself rather than a property, so the converter sees the whole
        // entry when picking the icon. The converter is looked up through the resource tree, so
        // AddConverterResources must run before rows are built.
        icon.Bind(Image.SourceProperty, new Binding(".")
        {
            Converter = this.FindResource("FileTypeIconConverter") as IValueConverter
        });
        panel.Children.Add(icon);

        var name = new TextBlock
        {
            FontSize = 14d,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        panel.Children.Add(name);

        var star = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(StarImageUri))),
            Width = 16d,
            Height = 16d,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4d, 0d, 0d, 0d)
        };
        // The star is hidden unless IsStarred is true.
        star.Bind(Visual.IsVisibleProperty, new Binding("IsStarred"));
        panel.Children.Add(star);

        return panel;
    }
}
