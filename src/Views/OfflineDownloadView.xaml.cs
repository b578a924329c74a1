/*
 * Code-behind for a user control that loads its layout from XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Talrovik.Views
{
    public partial class OfflineDownloadView : UserControl
    {
        public OfflineDownloadView()
        {
            // Must run before any named child controls from the markup are used.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
