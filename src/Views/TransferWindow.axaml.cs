/*
 * Avalonia window that loads its XAML markup and, when given a transfer view model, uses it as the
 * DataContext for bindings.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Talrovik.Views
{
    /// <summary>
    /// 传输队列窗口
    /// </summary>
    public partial class TransferWindow : Window
    {
        public TransferWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to this() loads the markup before DataContext is assigned; a null view model is
        /// skipped, leaving DataContext untouched.
        /// </summary>
        public TransferWindow(Talrovik.ViewModels.TransferViewModel viewModel) : this()
        {
            if (viewModel != null)
            {
                DataContext = viewModel;
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
