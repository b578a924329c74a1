/*
 * Builds a user control whose contents come from its paired XAML markup, loaded on construction.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Media;

namespace Talrovik.Views
{
    public partial class UserProfileView : UserControl
    {
        public UserProfileView()
        {
            // Controls declared in the XAML exist only after this call returns.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
