using Avalonia.Controls;
using Talrovik.ViewModels;

namespace Talrovik.Views;

/// <summary>
/// 记事详情对话框
/// </summary>
public partial class NoteDetailDialog : Window
{
    public NoteDetailDialog()
    {
        InitializeComponent();
    }

    public NoteDetailDialog(NoteDetailDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.SetCloseAction(() => Close());
    }
}
