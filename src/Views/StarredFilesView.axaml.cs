/*
 * Code-behind that turns a double-tap on the grid into the view model's open command for the
 * selected file.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Talrovik.ViewModels;

namespace Talrovik.Views
{
    public partial class StarredFilesView : UserControl
    {
        public StarredFilesView()
        {
            InitializeComponent();
        }

        private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
        {
            // Ignored unless the data context is that view model and a file is selected.
            if (DataContext is StarredFilesViewModel vm && vm.SelectedFile != null)
            {
                // 双击打开文件
                vm.OpenFileCommand.Execute(vm.SelectedFile);
            }
        }
    }
}
