/*
 * Avalonia window that loads its XAML layout and, when given a share detail view model, binds to
 * it and passes itself to that model.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Talrovik.ViewModels;

namespace Talrovik.Views
{
    public partial class ShareDetailWindow : Window
    {
        public ShareDetailWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to this() loads the XAML before the DataContext is set and the window is handed
        /// to the view model.
        /// </summary>
        public ShareDetailWindow(ShareDetailViewModel viewModel) : this()
        {
            DataContext = viewModel;
            viewModel.SetDialogWindow(this);
        }

        private void InitializeComponent()
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
