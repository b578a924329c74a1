using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// 对话框服务接口
    /// </summary>
    public interface IDialogService
    {
        Task<DialogResult> ShowMessageAsync(string title, string message, DialogButton button = DialogButton.OK, DialogIcon icon = DialogIcon.Information);
        Task<bool> ShowConfirmAsync(string title, string message);
        Task ShowErrorAsync(string title, string message);
        Task ShowInfoAsync(string title, string message);
        Task<string?> ShowInputAsync(string title, string message, string defaultValue = "");
        Task<string?> ShowFolderPickerAsync();
    }

    /// <summary>
    /// 对话框按钮组合
    /// </summary>
    public enum DialogButton
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    /// <summary>
    /// 对话框图标
    /// </summary>
    public enum DialogIcon
    {
        Information,
        Question,
        Warning,
        Error
    }

    /// <summary>
    /// 对话框结果
    /// </summary>
    public enum DialogResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }
}
