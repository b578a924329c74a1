/*
 * Avalonia user control whose visual layout comes from its paired XAML, loaded during
 * construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Talrovik.Views
{
    public partial class ReceivedShareView : UserControl
    {
        public ReceivedShareView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands this instance to AvaloniaXamlLoader, which builds and applies the matching XAML
        /// content.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
