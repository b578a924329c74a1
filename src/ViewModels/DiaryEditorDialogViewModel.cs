/*
 * Backs a dialog for writing a new diary entry. It checks the content, splits the tags and sends
 * the entry through the credentials service stamped with the current Unix time. It then records
 * the outcome in DialogResult before calling the close callback. The view must call SetCloseAction
 * first; otherwise save and cancel still set DialogResult but the dialog does not close.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 日记编辑器对话框ViewModel
/// </summary>
public partial class DiaryEditorDialogViewModel : ObservableObject
{
    private readonly ICredentialsService _credentialsService;

    [ObservableProperty]
    private string _content = string.Empty;

    [ObservableProperty]
    private string _tags = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// 对话框结果（为 true 表示用户点击了保存）
    /// </summary>
    public bool DialogResult { get; private set; }

    /// <summary>
    /// 关闭对话框的回调操作
    /// </summary>
    private Action? _closeAction;

    public DiaryEditorDialogViewModel(ICredentialsService credentialsService)
    {
        _credentialsService = credentialsService;
    }

    /// <summary>
    /// 设置关闭对话框的回调操作
    /// </summary>
    public void SetCloseAction(Action closeAction)
    {
        _closeAction = closeAction;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // Whitespace-only content is rejected before IsLoading is set, so no service call is
            // made and the message stays visible.
            if (string.IsNullOrWhiteSpace(Content))
            {
                ErrorMessage = "日记内容不能为空";
                return;
            }

            IsLoading = true;
            ErrorMessage = string.Empty;

            // 获取当前Unix时间戳
            var unixTime = DateTimeOffset.Now.ToUnixTimeSeconds();

            // 解析标签（支持逗号分隔）
            string[]? tags = null;
            // A blank tag box sends null rather than an empty array. Example: " a, ,b " splits
            // into ["a","b"], since entries are trimmed and empty ones dropped.
            if (!string.IsNullOrWhiteSpace(Tags))
            {
                tags = Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }

            // 调用API写日记
            var diaryId = await _credentialsService.AddDiaryAsync(Content, unixTime, 0, null, tags);

            // Only a positive id counts as success; zero or a negative id keeps the dialog open
            // with an error message.
            if (diaryId > 0)
            {
                DialogResult = true;
                _closeAction?.Invoke();
            }
            else
            {
                ErrorMessage = "保存失败，请重试";
            }
        }
        catch (Exception)
        {
            // The exception's details are not shown, only a general message, and the dialog stays
            // open.
            ErrorMessage = "保存时发生错误";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Closes without reading or clearing the entered content or tags.
        DialogResult = false;
        _closeAction?.Invoke();
    }
}
