using Avalonia.Controls;
using Talrovik.ViewModels;

namespace Talrovik.Views;

/// <summary>
/// 日记编辑器对话框：保存成功时以 true 关闭
/// </summary>
public partial class DiaryEditorDialog : Window
{
    public DiaryEditorDialog()
    {
        InitializeComponent();
    }

    public DiaryEditorDialog(DiaryEditorDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // DialogResult is read at close time, so the awaiting ShowDialog<bool> caller gets true
        // only after a successful save.
        viewModel.SetCloseAction(() => Close(viewModel.DialogResult));
    }
}
