/*
 * Drives a phone-binding dialog. It sends an SMS code, which may need a slider-captcha round trip
 * first, and then submits the phone number and code with an optional token. The outcome is passed
 * through a TaskCompletionSource: WaitForResultAsync hands out its task, and SetResult completes
 * it on a successful binding, on Cancel or when the view calls it. A System.Timers countdown
 * blocks resending for 60 seconds and marshals its display updates to the UI thread. CanSubmit is
 * recomputed whenever the phone number, the code or IsLoading changes.
 */
using System;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;
using Talrovik.Views;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace Talrovik.ViewModels;

/// <summary>
/// 手机绑定页面的视图模型
/// </summary>
public partial class PhoneBindingViewModel : ObservableObject
{
    private readonly IAuthService _authService;
    /// <summary>
    /// May be null. It is passed unchanged to BindMobileAsync.
    /// </summary>
    private readonly string? _token;
    private Timer? _smsCountdownTimer;
    /// <summary>
    /// Seconds left before a resend is allowed. It is decremented on the timer's thread and read
    /// inside UI-thread callbacks.
    /// </summary>
    private int _smsCountdown;
    /// <summary>
    /// Stays null until the first WaitForResultAsync call, so a SetResult before then has no
    /// effect.
    /// </summary>
    private TaskCompletionSource<bool>? _resultTcs;

    [ObservableProperty]
    private string _phoneNumber = string.Empty;

    [ObservableProperty]
    private string _smsCode = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = "为了账号安全，请绑定手机号";

    [ObservableProperty]
    private string _sendSmsButtonText = "发送验证码";

    [ObservableProperty]
    private bool _canSendSms = true;

    [ObservableProperty]
    private bool _canSubmit;

    /// <summary>
    /// 创建手机绑定页面
    /// </summary>
    /// <param name="authService">认证服务</param>
    /// <param name="token">用于绑定的令牌（可选）</param>
    public PhoneBindingViewModel(IAuthService authService, string? token = null)
    {
        _authService = authService;
        _token = token;
    }

    /// <summary>
    /// 显示窗口并等待结果（模拟 ShowDialog 的异步版本）
    /// </summary>
    public Task<bool> WaitForResultAsync()
    {
        // The caller that shows the window and the window itself both wait, so they share the
        // pending completion source; only a wait after a result starts a new one.
        if (_resultTcs == null || _resultTcs.Task.IsCompleted)
        {
            _resultTcs = new TaskCompletionSource<bool>();
        }
        return _resultTcs.Task;
    }

    /// <summary>
    /// 设置结果（由视图调用）
    /// </summary>
    public void SetResult(bool success)
    {
        // TrySetResult keeps only the first result; later calls for the same wait are ignored.
        _resultTcs?.TrySetResult(success);
    }

    /// <summary>
    /// 发送短信验证码命令
    /// </summary>
    [RelayCommand]
    private async Task SendSmsCodeAsync()
    {
        if (string.IsNullOrWhiteSpace(PhoneNumber))
        {
            StatusMessage = "请输入手机号";
            return;
        }

        // Only the length and the first character are checked: exactly 11 characters beginning
        // with "1".
        if (PhoneNumber.Length != 11 || !PhoneNumber.StartsWith("1"))
        {
            StatusMessage = "请输入正确的手机号";
            return;
        }

        IsLoading = true;
        StatusMessage = "正在发送验证码...";

        try
        {
            // The first attempt passes no captcha result; the purpose string is "bind_mobile".
            var response = await _authService.SendSmsCodeAsync(PhoneNumber, null, "bind_mobile");

            // Success reflects the call itself, while Data.State carries the server's verdict;
            // both must pass for the code to count as sent.
            if (response.Success && response.Data != null)
            {
                if (response.Data.State == 1)
                {
                    StatusMessage = "验证码已发送，请查收短信";
                    StartSmsCountdown();
                    // The finally block's IsLoading = false fires OnIsLoadingChanged, so the value
                    // of CanSubmit the view ends with comes from UpdateCanSubmit.
                    CanSubmit = true;
                }
                else if (response.Data.Code == 20026 || response.Data.Code == 40103000)
                {
                    // 需要滑动验证码
                    StatusMessage = response.Data.Message ?? "验证次数过多，请完成安全验证";

                    // A null or empty result, from a closed window or a failure inside
                    // ShowCaptchaWindowAsync, is treated as cancelled.
                    var captchaResult = await ShowCaptchaWindowAsync();
                    if (!string.IsNullOrEmpty(captchaResult))
                    {
                        StatusMessage = "验证成功，正在发送短信...";
                        // The retry sends the captcha result. If the retry also fails, no second
                        // captcha is shown and only the error is reported.
                        var retryResponse = await _authService.SendSmsCodeAsync(PhoneNumber, captchaResult, "bind_mobile");

                        if (retryResponse.Success && retryResponse.Data?.State == 1)
                        {
                            StatusMessage = "验证码已发送到你的手机";
                            StartSmsCountdown();
                            CanSubmit = true;
                        }
                        else
                        {
                            // Uses the first non-null of the server error, the server message and
                            // the call's error message, with a generic text as the last fallback.
                            var retryError = retryResponse.Data?.Error ?? retryResponse.Data?.Message ?? retryResponse.ErrorMessage ?? "发送失败";
                            StatusMessage = $"发送短信失败: {retryError}";
                        }
                    }
                    else
                    {
                        StatusMessage = "已取消验证";
                    }
                }
                else
                {
                    var errorMsg = response.Data.Error ?? response.Data.Message ?? "发送失败";
                    StatusMessage = $"发送失败: {errorMsg}";
                }
            }
            else
            {
                StatusMessage = $"发送失败: {response.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"发送失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 提交绑定命令
    /// </summary>
    [RelayCommand]
    private async Task SubmitBindingAsync()
    {
        // Only emptiness is checked here; the format check in SendSmsCodeAsync does not run again.
        if (string.IsNullOrWhiteSpace(PhoneNumber))
        {
            StatusMessage = "请输入手机号";
            return;
        }

        if (string.IsNullOrWhiteSpace(SmsCode))
        {
            StatusMessage = "请输入验证码";
            return;
        }

        IsLoading = true;
        StatusMessage = "正在绑定手机...";

        try
        {
            // 绑定手机（使用带短信验证码的接口）
            var bindResponse = await _authService.BindMobileAsync(PhoneNumber, SmsCode, _token);

            // Requires both call success and State 1, the same rule used for sending the code.
            if (bindResponse.Success && bindResponse.Data?.State == 1)
            {
                StatusMessage = "绑定成功！";

                // 延迟一下让用户看到成功消息
                await Task.Delay(500);

                // Completes the pending wait with true after a pause that keeps the success
                // message visible.
                SetResult(true);
            }
            else
            {
                // On failure the result stays pending, so the user can correct the input and
                // retry, or cancel.
                var errorMessage = bindResponse.Data?.Message ?? bindResponse.ErrorMessage ?? "绑定失败";
                StatusMessage = $"绑定失败: {errorMessage}";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"绑定失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 取消绑定命令
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Completes the wait with false, unless a result was already set.
        SetResult(false);
    }

    /// <summary>
    /// 启动短信倒计时
    /// </summary>
    private void StartSmsCountdown()
    {
        // A 60-second lockout. The button shows the count from the start instead of waiting for
        // the first tick.
        _smsCountdown = 60;
        CanSendSms = false;
        SendSmsButtonText = $"{_smsCountdown}秒后重发";

        // Disposes any earlier timer, so a resend after a captcha retry does not leave two timers
        // running.
        _smsCountdownTimer?.Dispose();
        _smsCountdownTimer = new Timer(1000);
        _smsCountdownTimer.Elapsed += OnSmsCountdownTick;
        _smsCountdownTimer.Start();
    }

    /// <summary>
    /// Elapsed fires on a pool thread, so only the counter changes here and the bound properties
    /// change on the UI thread. For example, starting at 60, the first tick shows 59 and the tick
    /// that reaches 0 restores "重新发送" and re-enables sending.
    /// </summary>
    private void OnSmsCountdownTick(object? sender, ElapsedEventArgs e)
    {
        _smsCountdown--;
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_smsCountdown > 0)
            {
                SendSmsButtonText = $"{_smsCountdown}秒后重发";
            }
            else
            {
                SendSmsButtonText = "重新发送";
                CanSendSms = true;
                _smsCountdownTimer?.Stop();
                _smsCountdownTimer?.Dispose();
            }
        });
    }

    private void UpdateCanSubmit()
    {
        // Requires an 11-character number, a non-empty code and no running operation. The leading
        // "1" rule is not part of this check.
        CanSubmit = !string.IsNullOrWhiteSpace(PhoneNumber) &&
                    !string.IsNullOrWhiteSpace(SmsCode) &&
                    PhoneNumber.Length == 11 &&
                    !IsLoading;
    }

    /// <summary>
    /// These partial hooks are generated for the ObservableProperty fields and run after each value
    /// change.
    /// </summary>
    partial void OnPhoneNumberChanged(string value) => UpdateCanSubmit();
    partial void OnSmsCodeChanged(string value) => UpdateCanSubmit();
    partial void OnIsLoadingChanged(bool value) => UpdateCanSubmit();

    /// <summary>
    /// 显示滑动验证码窗口并获取结果
    /// </summary>
    private async Task<string?> ShowCaptchaWindowAsync()
    {
        try
        {
            // The captcha view model is built with fixed scene arguments, independent of the
            // binding flow.
            var captchaViewModel = new CaptchaViewModel("web", "sms_login");
            var captchaWindow = new CaptchaWindow { DataContext = captchaViewModel };

            // Showing the window and awaiting the captcha view model's result both run on the UI
            // thread. The wait task is taken before ShowDialog is called.
            var result = await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // The owner is the first open PhoneBindingWindow found in the desktop lifetime's
                // window list.
                var ownerWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows
                    .FirstOrDefault(w => w is PhoneBindingWindow);

                var resultTask = captchaViewModel.WaitForResultAsync();
                captchaWindow.ShowDialog(ownerWindow!);

                return await resultTask;
            });

            return result;
        }
        catch (Exception ex)
        {
            // Any failure is written to debug output and yields null, which the caller reports as
            // a cancelled verification.
            System.Diagnostics.Debug.WriteLine($"显示验证码窗口失败: {ex.Message}");
            return null;
        }
    }
}
