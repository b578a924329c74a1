/*
 * Backs a feedback dialog whose bound fields collect a type index, title, description, optional
 * email and system info. The submit command checks these in order and stops at the first failure
 * with a three-second error notice. Valid input becomes a submission sent through the feedback
 * service; on success it stores true as the result and closes the owner window with it. Cancel
 * closes with false, and the system info text is fetched once, at construction.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 反馈对话框ViewModel
/// </summary>
public partial class FeedbackViewModel : ObservableObject
{
    private readonly IFeedbackService _feedbackService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Optional owner; when null, the outcome is only kept in DialogResult and no window is closed.
    /// </summary>
    private readonly Window? _owner;

    [ObservableProperty]
    private int _selectedTypeIndex;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _description = "";

    [ObservableProperty]
    private string _email = "";

    [ObservableProperty]
    private bool _includeSystemInfo = true;

    [ObservableProperty]
    private string _systemInfo = "";

    [ObservableProperty]
    private bool _isSubmitting;

    [ObservableProperty]
    private int _characterCount;

    [ObservableProperty]
    private bool _dialogResult;

    public FeedbackViewModel(IFeedbackService feedbackService, INotificationService notificationService, Window? owner = null)
    {
        _feedbackService = feedbackService;
        _notificationService = notificationService;
        _owner = owner;

        // 获取系统信息
        SystemInfo = _feedbackService.GetSystemInfo();
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // 验证输入
        if (string.IsNullOrWhiteSpace(Title))
        {
            _notificationService.ShowError("标题不能为空", 3);
            return;
        }

        if (string.IsNullOrWhiteSpace(Description))
        {
            _notificationService.ShowError("描述不能为空", 3);
            return;
        }

        // Length counts UTF-16 characters, spaces included, so "short desc" (10 characters)
        // passes.
        if (Description.Length < 10)
        {
            _notificationService.ShowError("描述至少需要10个字符", 3);
            return;
        }

        if (!string.IsNullOrEmpty(Email) && !IsValidEmail(Email))
        {
            _notificationService.ShowError("邮箱格式不正确", 3);
            return;
        }

        IsSubmitting = true;

        try
        {
            // 创建反馈
            var feedback = new Models.FeedbackSubmission
            {
                Type = (Models.FeedbackType)SelectedTypeIndex,
                Title = Title,
                Description = Description,
                Email = Email,
                SystemInfo = IncludeSystemInfo ? SystemInfo : ""
            };

            // 提交反馈
            var success = await _feedbackService.SubmitFeedbackAsync(feedback);

            if (success)
            {
                DialogResult = true;
                _owner?.Close(true);
            }
            else
            {
                _notificationService.ShowError("提交失败，请稍后重试", 3);
            }
        }
        finally
        {
            // Runs in finally so the busy flag is cleared even if the service call throws.
            IsSubmitting = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogResult = false;
        _owner?.Close(false);
    }

    [RelayCommand]
    private void ClearForm()
    {
        Title = "";
        Description = "";
        Email = "";
        // IncludeSystemInfo and SystemInfo are left as they are.
        SelectedTypeIndex = 0;
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            var mailAddress = new System.Net.Mail.MailAddress(email);
            return mailAddress.Address == email;
        }
        catch
        {
            return false;
        }
    }

    partial void OnDescriptionChanged(string value)
    {
        // Generated change hook keeping CharacterCount in step with Description; null gives 0.
        CharacterCount = value?.Length ?? 0;
    }
}
