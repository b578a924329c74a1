/*
 * A view model for a two-step verification dialog. SendCodeAsync asks IAuthService to send a code
 * for the user id, and SubmitAsync submits the typed code with the account. A successful submit or
 * Cancel completes one shared TaskCompletionSource, which the caller awaits through
 * WaitForResultAsync. IsLoading stops both async commands from running twice at once. CanSendCode
 * and CanSubmit gate the buttons.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;
using System;
using System.Threading.Tasks;

namespace Talrovik.ViewModels;

public partial class TwoStepVerificationViewModel : ObservableObject
{
    private readonly IAuthService _authService;
    private readonly string _userId;
    private readonly string _account;
    private readonly string _mobile;
    /// <summary>
    /// Created once in the constructor and completed at most once, so the dialog yields a single
    /// true or false result.
    /// </summary>
    private TaskCompletionSource<bool> _resultCompletionSource;

    [ObservableProperty]
    private string _phoneNumber;

    [ObservableProperty]
    private string _verificationCode = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _canSendCode = true;

    [ObservableProperty]
    private string _sendCodeButtonText = "获取验证码";

    [ObservableProperty]
    private bool _canSubmit;

    partial void OnVerificationCodeChanged(string value)
    {
        // A code needs at least four non-blank characters: "123" keeps submit disabled, while
        // "1234" enables it.
        CanSubmit = !string.IsNullOrWhiteSpace(value) && value.Length >= 4;
    }

    public TwoStepVerificationViewModel(IAuthService authService, string userId, string account, string mobile)
    {
        _authService = authService;
        _userId = userId;
        _account = account;
        _mobile = mobile;
        // Assigns the backing field directly, so no change notification fires during construction.
        _phoneNumber = mobile;
        _resultCompletionSource = new TaskCompletionSource<bool>();
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        if (IsLoading)
            return;

        IsLoading = true;
        // CanSendCode stays false after a successful send, so a code can be requested again only
        // after a failure re-enables it.
        CanSendCode = false;
        StatusMessage = "正在发送验证码...";

        try
        {
            var result = await _authService.SendTwoStepVerificationCodeAsync(_userId);

            // Both the call and the payload must succeed: Success with a null Data or a State
            // other than 1 counts as failure.
            if (result.Success && result.Data?.State == 1)
            {
                StatusMessage = "验证码已发送，请查收短信";
                SendCodeButtonText = "已发送";
                // This enables submit even before a code is typed, so SubmitAsync checks for a
                // blank code itself.
                CanSubmit = true;
            }
            else
            {
                StatusMessage = result.Data?.Message ?? "发送验证码失败，请重试";
                CanSendCode = true;
                SendCodeButtonText = "获取验证码";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"发送验证码失败: {ex.Message}";
            CanSendCode = true;
            SendCodeButtonText = "获取验证码";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        if (string.IsNullOrWhiteSpace(VerificationCode))
        {
            StatusMessage = "请输入验证码";
            return;
        }

        if (IsLoading)
            return;

        IsLoading = true;
        StatusMessage = "正在验证...";

        try
        {
            var result = await _authService.SubmitTwoStepVerificationCodeAsync(_account, VerificationCode);

            // A response without a cookie also counts as failure, so the result stays pending and
            // the user can retry.
            if (result.Success && result.Data?.State == 1 && result.Data.Data?.Cookie != null)
            {
                StatusMessage = "验证成功！";
                SetResult(true);
            }
            else
            {
                StatusMessage = result.Data?.Message ?? "验证失败，请检查验证码";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"验证失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        SetResult(false);
    }

    public void SetResult(bool success)
    {
        // The first call wins; a later Cancel or success leaves the first result in place.
        if (!_resultCompletionSource.Task.IsCompleted)
        {
            _resultCompletionSource.TrySetResult(success);
        }
    }

    public Task<bool> WaitForResultAsync()
    {
        // Every call returns the same task, which completes once SetResult runs.
        return _resultCompletionSource.Task;
    }
}
