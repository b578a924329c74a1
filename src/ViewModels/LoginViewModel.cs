/*
 * Drives a login window with three modes chosen by the LoginMode string: QR code, account and
 * password, and SMS code. Each login path calls IAuthService, reports progress and errors through
 * StatusMessage, and may open modal captcha, two-step or phone-binding dialogs whose view models
 * are awaited for a result. The QR path fetches a code, renders it off the UI thread, then starts
 * a background polling loop; a generation counter makes sure only the newest loop updates the
 * window. Every successful path ends in HandleLoginSuccessAsync, which builds the main window from
 * resolved services and closes the login window.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;
using QRCoder;

namespace Talrovik.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// The QR fields are filled by GenerateQRCodeAsync and copied by CheckQRCodeStatusAsync when
    /// its loop starts, so later changes do not affect a loop that is already running.
    /// </summary>
    private readonly IAuthService _authService;
    private string? _qrUid;
    private string? _qrSign;
    private long _qrTime;
    /// <summary>
    /// Raised by one each time a polling loop starts; a loop whose own number no longer matches
    /// this value exits after its next await.
    /// </summary>
    private int _qrPollGeneration;

    [ObservableProperty]
    private Bitmap? _qrCodeImage;

    [ObservableProperty]
    private string _statusMessage = "请使用115 App扫码登录";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _loginMode = "QRCode"; // QRCode, Account, SMS

    [ObservableProperty]
    private string _accountName = string.Empty;

    [ObservableProperty]
    private string _accountPassword = string.Empty;

    [ObservableProperty]
    private string _phoneNumber = string.Empty;

    [ObservableProperty]
    private bool _isAgreementAccepted = true; // 默认同意

    [ObservableProperty]
    private string _smsCode = string.Empty;

    [ObservableProperty]
    private string _sendSmsButtonText = "发送验证码";

    [ObservableProperty]
    private bool _canSendSms = true;

    /// <summary>
    /// Non-null only while a countdown runs; StartSmsCountdown and OnSmsCountdownTick both detach
    /// the Tick handler before dropping it.
    /// </summary>
    private DispatcherTimer? _smsCountdownTimer;
    private int _smsCountdown;

    /// <summary>
    /// 账号登录按钮是否可用
    /// </summary>
    public bool CanLoginWithAccount
    {
        // Whitespace-only input counts as empty, so a name of "  " keeps the button off, and it
        // also stays off while any request is in progress.
        get => !string.IsNullOrWhiteSpace(AccountName) &&
               !string.IsNullOrWhiteSpace(AccountPassword) &&
               !IsLoading;
    }

    // 当相关属性改变时，通知 CanLoginWithAccount 也改变
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(CanLoginWithAccount));
    partial void OnAccountNameChanged(string value) => OnPropertyChanged(nameof(CanLoginWithAccount));
    partial void OnAccountPasswordChanged(string value) => OnPropertyChanged(nameof(CanLoginWithAccount));

    /// <summary>
    /// The same service instance is handed to the phone-binding and two-step view models created in
    /// this class.
    /// </summary>
    public LoginViewModel(IAuthService authService)
    {
        _authService = authService;
    }

    /// <summary>
    /// LoginMode starts as "QRCode", so a new instance loads a code here; other modes load nothing
    /// until the user switches back.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (LoginMode == "QRCode")
        {
            await GenerateQRCodeAsync();
        }
    }

    /// <summary>
    /// Starts a fresh code each time; the returned task is not awaited because GenerateQRCodeAsync
    /// catches its own exceptions.
    /// </summary>
    [RelayCommand]
    private void SwitchToQRCode()
    {
        LoginMode = "QRCode";
        StatusMessage = "请使用115 App扫码登录";
        _ = GenerateQRCodeAsync();
    }

    [RelayCommand]
    private void SwitchToAccount()
    {
        // Clearing the message matters because the QR polling loop stops writing status once it
        // sees a mode other than QR.
        LoginMode = "Account";
        StatusMessage = "";
    }

    [RelayCommand]
    private void SwitchToSMS()
    {
        LoginMode = "SMS";
        StatusMessage = "";
    }

    [RelayCommand]
    private async Task GenerateQRCodeAsync()
    {
        // Also disables account login through CanLoginWithAccount until the finally block clears
        // it.
        IsLoading = true;
        StatusMessage = "正在获取二维码...";

        try
        {
            var result = await _authService.LoginWithQRCodeAsync();
            // Both a successful call and a payload of type QRCodeData are needed; any other result
            // shows the service error passed through SanitizeErrorMessage, while a thrown
            // exception shows its raw message.
            if (result.Success && result.Data?.Data is Services.QRCodeData qrData)
            {
                _qrUid = qrData.Uid;
                _qrSign = qrData.Sign;
                _qrTime = qrData.Time;

                // 处理二维码内容
                var qrContent = qrData.Qrcode ?? string.Empty;
                // The image is loaded before polling starts, so the user sees the code before the
                // first status check runs.
                await LoadQRCodeImageAsync(qrContent);

                StatusMessage = "请使用115 App扫码登录";

                // 开始轮询检查扫码状态
                _ = CheckQRCodeStatusAsync();
            }
            else
            {
                StatusMessage = $"获取二维码失败: {SanitizeErrorMessage(result.ErrorMessage)}";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"获取二维码失败: {ex.Message}";
        }
        finally
        {
            // By this point the polling loop has been started without awaiting, so the loading
            // flag clears while the loop keeps running in the background.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rendering runs on the thread pool and only the Bitmap is built on the UI thread, which keeps
    /// the window responsive while PNG bytes are produced.
    /// </summary>
    private async Task LoadQRCodeImageAsync(string qrContent)
    {
        try
        {
            // 生成QRCode图片并获取PNG字节数据
            byte[] qrCodeBytes = await Task.Run(() =>
            {
                using var qrGenerator = new QRCodeGenerator();
                // Error-correction level Q and 20 pixels per module set how dense and how large
                // the rendered PNG is.
                using var qrCodeData = qrGenerator.CreateQrCode(qrContent, QRCodeGenerator.ECCLevel.Q);
                using var qrCode = new PngByteQRCode(qrCodeData);
                return qrCode.GetGraphic(20);
            });

            // 在UI线程创建Bitmap
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The stream is disposed as soon as the Bitmap has been built from it, since the
                // bitmap decodes the bytes during construction.
                using var stream = new System.IO.MemoryStream(qrCodeBytes);
                QrCodeImage = new Bitmap(stream);
            });
        }
        catch (Exception)
        {
            // 显示错误信息
            StatusMessage = "生成二维码失败";
        }
    }

    /// <summary>
    /// Polls until the code is confirmed, expires, is cancelled, fails repeatedly, or the attempt
    /// limit runs out, and every exit path leaves a final status message.
    /// </summary>
    private async Task CheckQRCodeStatusAsync()
    {
        // Without a uid and sign from a successful fetch there is nothing to poll.
        if (string.IsNullOrEmpty(_qrUid) || string.IsNullOrEmpty(_qrSign))
            return;

        // A newer polling loop supersedes this one; each loop keeps its own code values.
        var generation = ++_qrPollGeneration;
        // Local copies keep this loop checking the code it started with, even if a refresh
        // replaces the fields.
        var qrUid = _qrUid;
        var qrSign = _qrSign;
        var qrTime = _qrTime;

        // At 3 seconds per healthy attempt, 40 attempts give the code at least about two minutes
        // before the expiry message at the end.
        int maxAttempts = 40; // 最多检查 40 次
        int attempt = 0;
        int consecutiveFailures = 0; // 连续失败次数
        int maxConsecutiveFailures = 5; // 最大连续失败次数
        int baseDelay = 3000; // 基础延迟 3 秒

        // The backoff doubles per consecutive failure: 0 or 1 failures wait 3 s, 2 wait 6 s, 3
        // wait 12 s, 4 wait 24 s, and the result is capped at 30 s.
        while (attempt < maxAttempts)
        {
            // 使用指数退避策略：连续失败时增加延迟
            int currentDelay = consecutiveFailures > 0
                ? (int)Math.Min(baseDelay * Math.Pow(2, consecutiveFailures - 1), 30000) // 最大延迟 30 秒
                : baseDelay;

            await Task.Delay(currentDelay);
            // Checked after each await, because a newer code may have been requested while this
            // loop slept.
            if (generation != _qrPollGeneration)
                return;

            // Leaving QR mode ends this loop, so it no longer overwrites the other modes' status
            // messages; switching back starts a new code and loop.
            if (LoginMode != "QRCode")
                return;

            // An attempt is only counted once the loop has passed the generation and mode checks,
            // so loops that exit early use up no attempts.
            attempt++;

            try
            {
                var result = await _authService.CheckQRCodeStatusAsync(qrUid, qrSign, qrTime);
                // The request may take long enough for a refresh to happen meanwhile, so the
                // generation is checked again before the result is used.
                if (generation != _qrPollGeneration)
                    return;
                if (result.Success && result.Data != null)
                {
                    // Any successful response clears the failure streak, so the delay drops back
                    // to 3 seconds.
                    consecutiveFailures = 0; // 重置连续失败计数
                    // A missing or unknown status matches no case, so the loop simply waits and
                    // polls again.
                    var status = result.Data.Data?.Status;

                    switch (status)
                    {
                        case 0:
                            // 等待扫码
                            StatusMessage = "请使用115 App扫码登录";
                            break;
                        case 1:
                            // 已扫码，等待确认
                            StatusMessage = "扫描成功，请在手机上确认登录";
                            break;
                        case 2:
                            // 已确认，获取登录凭证
                            StatusMessage = "正在登录...";
                            // Only the uid is passed to finish the login; sign and time are used
                            // only by the status check.
                            var loginResult = await _authService.CompleteQRCodeLoginAsync(qrUid);
                            if (generation != _qrPollGeneration)
                                return;

                            // Success here needs the call to succeed, a state of 1, and a cookie;
                            // any other result ends the loop with the message text or the service
                            // error.
                            if (loginResult.Success && loginResult.Data?.State == 1 && loginResult.Data.Data?.Cookie != null)
                            {
                                await HandleLoginSuccessAsync();
                                return;
                            }
                            else
                            {
                                StatusMessage = $"登录失败: {SanitizeErrorMessage(loginResult.Data?.Message ?? loginResult.ErrorMessage)}";
                                return;
                            }
                        // Expired and cancelled codes end the loop, and the user has to request a
                        // new code.
                        case -1:
                            StatusMessage = "二维码已过期，请刷新重试";
                            return;
                        case -2:
                            StatusMessage = "已取消登录，请刷新重试";
                            return;
                    }
                }
                else
                {
                    // A failed response without an exception counts toward the same streak as a
                    // thrown exception.
                    consecutiveFailures++;

                    // 超过最大连续失败次数，显示用户友好的错误信息
                    if (consecutiveFailures >= maxConsecutiveFailures)
                    {
                        var error = result.ErrorMessage ?? "Unknown error";
                        // The error text is matched on "Timeout", "timeout" and "canceled" to pick
                        // the network-timeout wording; any other text is shown raw after "连接失败".
                        if (error.Contains("Timeout") || error.Contains("timeout") || error.Contains("canceled"))
                        {
                            StatusMessage = "网络连接超时，请检查网络后重试";
                        }
                        else
                        {
                            StatusMessage = $"连接失败: {error}";
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // A stale loop exits without touching the status or the failure count of the
                // current loop.
                if (generation != _qrPollGeneration)
                    return;
                consecutiveFailures++;

                // 未达到最大连续失败次数时继续重试
                if (consecutiveFailures < maxConsecutiveFailures)
                {
                    // Below five consecutive failures the exception text is shown with a retry
                    // note and the loop keeps going.
                    StatusMessage = $"状态检查失败: {ex.Message} (重试中...)";
                    continue;
                }
                else
                {
                    // 超过最大连续失败次数，显示用户友好的错误信息
                    if (ex.Message.Contains("Timeout") || ex.Message.Contains("timeout") || ex.Message.Contains("canceled"))
                    {
                        StatusMessage = "网络连接超时，请检查网络后重试";
                    }
                    else
                    {
                        StatusMessage = $"连接失败: {ex.Message}";
                    }
                    return;
                }
            }
        }

        // Reached only after all 40 attempts ran without reaching a final status.
        StatusMessage = "二维码已过期，请刷新";
    }

    [RelayCommand]
    private async Task SendSmsCodeAsync()
    {
        // Checks run before IsLoading is set, so a rejected number never shows the loading state.
        if (string.IsNullOrWhiteSpace(PhoneNumber))
        {
            StatusMessage = "请输入手机号";
            return;
        }

        // 验证手机号格式
        if (PhoneNumber.Length != 11 || !PhoneNumber.StartsWith("1"))
        {
            // Only the length and the first character are checked: an 11-character value starting
            // with "1" passes, while a 10-character one or one starting with "2" is rejected.
            StatusMessage = "请输入正确的手机号";
            return;
        }

        IsLoading = true;
        StatusMessage = "正在发送验证码...";

        try
        {
            var result = await _authService.SendSmsCodeAsync(PhoneNumber);
            if (result.Success && result.Data != null)
            {
                // State 1 means the code was sent; codes 20026 and 40103000 lead to the captcha
                // flow below, and anything else is reported as an error.
                if (result.Data.State == 1)
                {
                    StatusMessage = "验证码已发送，请查收短信";
                    // 开始倒计时
                    StartSmsCountdown();
                }
                else if (result.Data.Code == 20026 || result.Data.Code == 40103000)
                {
                    // 需要人机验证 (40103000: 您的验证次数过多，请完成安全验证)
                    StatusMessage = result.Data.Message ?? "验证次数过多，请完成安全验证";
                    
                    // 显示验证窗口
                    var captchaCode = await ShowCaptchaWindowAsync();
                    
                    // A null or empty result means the captcha window was closed without a code,
                    // or showing it failed.
                    if (!string.IsNullOrEmpty(captchaCode))
                    {
                        StatusMessage = "验证成功，正在发送短信...";
                        
                        // 重试发送验证码，带上 captcha_code
                        var retryResult = await _authService.SendSmsCodeAsync(PhoneNumber, captchaCode);
                        // The retry needs only State 1 and does not need result.Success to be
                        // checked separately through Data.
                        if (retryResult.Success && retryResult.Data?.State == 1)
                        {
                            StatusMessage = "验证码已发送到你的手机";
                            StartSmsCountdown();
                        }
                        else
                        {
                            // The retry error prefers the response's Error field, then Message,
                            // then the service error, then a fixed fallback, and is shown without
                            // sanitizing.
                            var retryError = retryResult.Data?.Error ?? retryResult.Data?.Message ?? retryResult.ErrorMessage ?? "发送失败";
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
                    // Error is preferred over Message when both are present.
                    var error = result.Data.Error ?? result.Data.Message ?? "发送失败";
                    StatusMessage = $"发送失败: {SanitizeErrorMessage(error)}";
                }
            }
            else
            {
                StatusMessage = $"发送失败: {SanitizeErrorMessage(result.ErrorMessage)}";
            }
        }
        catch (Exception ex)
        {
            // The finally block clears IsLoading on every path, including after the captcha dialog
            // is awaited.
            StatusMessage = $"发送失败: {SanitizeErrorMessage(ex.Message)}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoginWithSmsAsync()
    {
        // The agreement flag defaults to true, so this only blocks once the user has unticked it.
        if (!IsAgreementAccepted)
        {
            StatusMessage = "请先勾选同意用户协议和隐私政策";
            return;
        }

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
        StatusMessage = "正在登录...";

        try
        {
            // Success needs a state of 1 and a cookie, the same rule as the QR and password paths.
            var result = await _authService.LoginWithSmsCodeAsync(PhoneNumber, SmsCode);
            if (result.Success && result.Data?.State == 1 && result.Data.Data?.Cookie != null)
            {
                // 短信登录成功
                await HandleLoginSuccessAsync();
            }
            else
            {
                StatusMessage = $"登录失败: {SanitizeErrorMessage(result.Data?.Message ?? result.ErrorMessage)}";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"登录失败: {SanitizeErrorMessage(ex.Message)}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoginWithAccountAsync()
    {
        // The checks run in order, agreement first, so only the first problem found is reported.
        if (!IsAgreementAccepted)
        {
            StatusMessage = "请先勾选同意用户协议和隐私政策";
            return;
        }

        if (string.IsNullOrWhiteSpace(AccountName))
        {
            StatusMessage = "请输入账号";
            return;
        }

        if (string.IsNullOrWhiteSpace(AccountPassword))
        {
            StatusMessage = "请输入密码";
            return;
        }

        IsLoading = true;
        StatusMessage = "正在登录...";

        try
        {
            // Any non-zero business code is handled before the generic success check, because a
            // two-step challenge can come back with a successful HTTP result.
            var result = await _authService.LoginWithPasswordAsync(AccountName, AccountPassword);

            // 优先检查业务错误码，因为两步验证可能会返回成功状态码但带有特殊的业务逻辑
            if (result.Data != null && result.Data.Code != 0)
            {
                switch (result.Data.Code)
                {
                    case 40101010: // 需要两步验证
                        // A user id of 0 is treated as missing, since the two-step dialog cannot
                        // work without a real id.
                        if (result.Data.Data == null || result.Data.Data.User_Id == 0)
                        {
                            StatusMessage = "获取用户信息失败，请重试";
                            return;
                        }

                        string userId = result.Data.Data.User_Id.ToString();
                        // The typed account name is passed to the dialog as the account value
                        // whatever its form.
                        string accountEmail = AccountName; // 使用登录账号作为邮箱
                        string mobile = result.Data.Data.Mobile ?? string.Empty;

                        // 显示两步验证窗口
                        bool verificationSuccess = await ShowTwoStepVerificationWindowAsync(userId, accountEmail, mobile);
                        // When the dialog reports success, no second password login is made here;
                        // the app goes straight to the main window.
                        if (verificationSuccess)
                        {
                            await HandleLoginSuccessAsync();
                            return;
                        }
                        else
                        {
                            StatusMessage = "两步验证失败或已取消";
                            return;
                        }
                    case 40101009: // 账号或密码错误
                        StatusMessage = "用户名或密码错误，请检查后重试";
                        return;
                    case 40101062: // 未设置密码，需要使用短信登录
                        StatusMessage = "你尚未设置密码，请使用短信验证码或二维码登录";
                        // 自动切换到短信登录模式，并尝试使用当前账号
                        await System.Threading.Tasks.Task.Delay(1000);
                        // Setting LoginMode directly, rather than through the switch command,
                        // keeps the "no password set" message on screen because that command would
                        // clear it.
                        LoginMode = "SMS";
                        // 如果账号是手机号，则自动填充
                        if (AccountName.Length == 11 && AccountName.StartsWith("1"))
                        {
                            PhoneNumber = AccountName;
                        }
                        return;
                    // Both codes share one captcha flow; the password is sent again together with
                    // the captcha code.
                    case 40101064: // 安全验证
                    case 40103000: // 安全验证
                        StatusMessage = "需要进行安全验证...";
                        var captchaCode = await ShowCaptchaWindowAsync();
                        if (!string.IsNullOrEmpty(captchaCode))
                        {
                            StatusMessage = "验证成功，正在登录...";
                            var retryResult = await _authService.LoginWithPasswordAsync(AccountName, AccountPassword, captchaCode);
                            if (retryResult.Success && retryResult.Data?.State == 1 && retryResult.Data.Data?.Cookie != null)
                            {
                                // A Bind_Mobile value of 1 on an otherwise successful login sends
                                // the user to phone binding instead of the main window.
                                if (retryResult.Data.Data.Bind_Mobile == 1)
                                {
                                    await HandlePhoneBindingRequiredAsync();
                                }
                                else
                                {
                                    await HandleLoginSuccessAsync();
                                }
                            }
                            else
                            {
                                StatusMessage = $"登录失败: {SanitizeErrorMessage(retryResult.Data?.Message ?? retryResult.ErrorMessage)}";
                            }
                        }
                        else
                        {
                            StatusMessage = "已取消验证";
                        }
                        return;
                    case 40101030: // 需要绑定手机号
                        // The token from the response, which may be null, decides whether
                        // HandlePhoneBindingRequiredAsync retries the password login after
                        // binding.
                        await HandlePhoneBindingRequiredAsync(result.Data.Data?.Token);
                        return;
                    default:
                        // The server message is shown without sanitizing; without a message the
                        // numeric code is shown instead.
                        StatusMessage = $"登录失败: {result.Data.Message ?? $"错误码: {result.Data.Code}"}";
                        return;
                }
            }

            // Reached only when the business code is 0 or Data is null.
            if (result.Success && result.Data?.State == 1 && result.Data.Data?.Cookie != null)
            {
                // 账号密码登录成功
                // 检查是否需要绑定手机号
                if (result.Data.Data.Bind_Mobile == 1)
                {
                    await HandlePhoneBindingRequiredAsync();
                }
                else
                {
                    await HandleLoginSuccessAsync();
                }
            }
            else
            {
                StatusMessage = $"登录失败: {SanitizeErrorMessage(result.Data?.Message ?? result.ErrorMessage)}";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"登录失败: {SanitizeErrorMessage(ex.Message)}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Used both with a token (the code 40101030 path) and without one (a login that already
    /// succeeded but reported Bind_Mobile as 1).
    /// </summary>
    private async Task HandlePhoneBindingRequiredAsync(string? token = null)
    {
        try
        {
            StatusMessage = "需要绑定手机号，请完成验证";

            // 稍微延迟以让用户看到提示
            await System.Threading.Tasks.Task.Delay(500);

            // 显示手机绑定窗口，并传入token
            var bindingSuccess = await ShowPhoneBindingWindowAsync(token);

            if (bindingSuccess)
            {
                // With a token the earlier login did not finish, so the stored account name and
                // password are sent again, without a captcha code.
                if (!string.IsNullOrEmpty(token))
                {
                    // 对于密码登录流程，绑定成功后需要重试登录
                    StatusMessage = "手机绑定成功，正在登录...";
                    
                    // 重试登录
                    var retryResult = await _authService.LoginWithPasswordAsync(AccountName, AccountPassword);
                    if (retryResult.Success && retryResult.Data?.State == 1 && retryResult.Data.Data?.Cookie != null)
                    {
                        await HandleLoginSuccessAsync();
                    }
                    else
                    {
                        StatusMessage = $"登录失败: {SanitizeErrorMessage(retryResult.Data?.Message ?? retryResult.ErrorMessage)}";
                    }
                }
                else
                {
                    // 直接登录流程，绑定成功后直接处理登录
                    await HandleLoginSuccessAsync();
                }
            }
            else
            {
                StatusMessage = "手机绑定未完成，请重试";
            }
        }
        catch (Exception ex)
        {
            // Covers failures from the retry login; failures while showing the dialog already turn
            // into false inside ShowPhoneBindingWindowAsync.
            StatusMessage = $"手机绑定验证失败: {ex.Message}";
        }
    }

    /// <summary>
    /// The dialog's owner is the current desktop main window, which is the login window while this
    /// view model is in use.
    /// </summary>
    private async Task<bool> ShowPhoneBindingWindowAsync(string? token = null)
    {
        try
        {
            // 创建手机绑定ViewModel，传入token
            var phoneBindingViewModel = new PhoneBindingViewModel(_authService, token);

            // 创建手机绑定窗口
            var phoneBindingWindow = new Views.PhoneBindingWindow
            {
                DataContext = phoneBindingViewModel
            };

            // 在UI线程上显示窗口
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var parentWindow = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

                // 显示窗口并等待结果异步
                var resultTask = phoneBindingViewModel.WaitForResultAsync();
                await phoneBindingWindow.ShowDialog(parentWindow);

                // 等待用户操作完成
                return await resultTask;
            });
        }
        catch (Exception)
        {
            // 出错时返回失败
            return false;
        }
    }

    /// <summary>
    /// Works the same way as ShowPhoneBindingWindowAsync: the result task is taken before the modal
    /// opens and awaited after it closes, and any exception returns false.
    /// </summary>
    private async Task<bool> ShowTwoStepVerificationWindowAsync(string userId, string account, string mobile)
    {
        try
        {
            // 创建两步验证ViewModel
            var twoStepViewModel = new TwoStepVerificationViewModel(_authService, userId, account, mobile);

            // 创建两步验证窗口
            var twoStepWindow = new Views.TwoStepVerificationWindow
            {
                DataContext = twoStepViewModel
            };

            // 在UI线程上显示窗口
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var parentWindow = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

                // 显示窗口并等待结果异步
                var resultTask = twoStepViewModel.WaitForResultAsync();
                await twoStepWindow.ShowDialog(parentWindow);

                // 等待用户操作完成
                return await resultTask;
            });
        }
        catch (Exception)
        {
            // 出错时返回失败
            return false;
        }
    }

    /// <summary>
    /// Calling this while a countdown runs restarts it at 60 seconds, because the previous timer is
    /// stopped and unhooked before a new one is made.
    /// </summary>
    private void StartSmsCountdown()
    {
        _smsCountdown = 60;
        CanSendSms = false;
        SendSmsButtonText = $"{_smsCountdown}秒后重发";

        // 防止重复启动定时器造成内存泄漏
        if (_smsCountdownTimer != null)
        {
            _smsCountdownTimer.Stop();
            _smsCountdownTimer.Tick -= OnSmsCountdownTick;
        }

        // A DispatcherTimer raises Tick on the UI thread, so the handler can set bound properties
        // directly.
        _smsCountdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        _smsCountdownTimer.Tick += OnSmsCountdownTick;
        _smsCountdownTimer.Start();
    }

    /// <summary>
    /// With a start of 60 the button text counts down once per second, and on the 60th tick the
    /// count reaches 0 and the button is enabled again.
    /// </summary>
    private void OnSmsCountdownTick(object? sender, EventArgs e)
    {
        _smsCountdown--;

        // Using "<= 0" rather than "== 0" still ends the countdown if the count ever drops below
        // zero.
        if (_smsCountdown <= 0)
        {
            SendSmsButtonText = "重新发送";
            CanSendSms = true;
            // 停止定时器并释放事件处理器
            if (_smsCountdownTimer != null)
            {
                _smsCountdownTimer.Stop();
                _smsCountdownTimer.Tick -= OnSmsCountdownTick;
                _smsCountdownTimer = null;
            }
        }
        else
        {
            SendSmsButtonText = $"{_smsCountdown}秒后重发";
        }
    }

    /// <summary>
    /// Every login path that succeeds ends here, and failures of the window switch are reported
    /// without undoing the login.
    /// </summary>
    private async Task HandleLoginSuccessAsync()
    {
        try
        {
            StatusMessage = "登录成功！";

            // The short pause lets the success message show before the windows change.
            await Task.Delay(500);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                {
                    var loginWindow = desktop.MainWindow;

                    // The main window's dependencies are resolved from the application's service
                    // container rather than injected into this view model.
                    var mainViewModel = App.GetService<MainViewModel>();
                    var keyboardShortcutService = App.GetService<IKeyboardShortcutService>();
                    var notificationService = App.GetService<INotificationService>();
                    var apiService = App.GetService<IApiService>();
                    var authService = App.GetService<IAuthService>();
                    var shareService = App.GetService<IShareService>();
                    var fileService = App.GetService<IFileService>();
                    var trayIconService = App.GetService<Services.Platform.ITrayIconService>();
                    var clipboardMonitorService = App.GetService<Services.Platform.IClipboardMonitorService>();
                    var powerManagementService = App.GetService<Services.Platform.IPowerManagementService>();

                    var mainWindow = new Views.MainWindow(mainViewModel, keyboardShortcutService, notificationService, apiService, authService, trayIconService, clipboardMonitorService, powerManagementService, shareService, fileService);

                    if (mainWindow == null)
                    {
                        StatusMessage = "创建主窗口失败";
                        return;
                    }

                    // 标记登录窗口为成功关闭
                    if (loginWindow is Views.LoginWindow loginWindowInstance)
                    {
                        // The login window is flagged before Close so that it can tell a
                        // successful login apart from the user closing the window.
                        loginWindowInstance.MarkAsLoginSuccessClose();
                    }

                    // 先设置并显示主窗口，再关闭登录窗口（最后一个窗口关闭时应用会退出）
                    desktop.MainWindow = mainWindow;

                    mainWindow.Show();

                    loginWindow?.Close();
                }
            });
        }
        catch (Exception ex)
        {
            StatusMessage = $"登录成功但切换窗口失败: {ex.Message}";
        }
    }

    /// <summary>
    /// The page opens through the shell's default handler; any exception is caught and ignored so
    /// the login window stays usable.
    /// </summary>
    [RelayCommand]
    private void OpenUserAgreement()
    {
        // 打开115用户协议页面
        try
        {
            var url = "https://115.com/agreement.html";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Works like OpenUserAgreement but opens the privacy page.
    /// </summary>
    [RelayCommand]
    private void OpenPrivacyPolicy()
    {
        // 115的隐私政策链接
        try
        {
            var url = "https://115.com/privacy.html";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The same client type and scene are used whether the captcha comes from sending an SMS code
    /// or from a password login.
    /// </summary>
    private async Task<string?> ShowCaptchaWindowAsync()
    {
        try
        {
            // 创建验证码 ViewModel
            var captchaViewModel = new CaptchaViewModel(clientType: "web", scene: "sms_login");

            // 创建验证码窗口
            var captchaWindow = new Views.CaptchaWindow
            {
                DataContext = captchaViewModel
            };

            // 在UI线程上显示窗口
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // As in the other dialog helpers, the result task is taken before the modal opens
                // and awaited after it closes; any exception returns null, which callers show as a
                // cancelled verification.
                var parentWindow = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

                // 显示窗口并等待结果
                var resultTask = captchaViewModel.WaitForResultAsync();
                await captchaWindow.ShowDialog(parentWindow);

                // 等待用户操作完成
                return await resultTask;
            });
        }
        catch (Exception)
        {
            // 出错时返回 null
            return null;
        }
    }

    /// <summary>
    /// Tags are removed first and the text is then trimmed; for example "&lt;p&gt; Bad request
    /// &lt;/p&gt;" becomes "Bad request".
    /// </summary>
    internal static string SanitizeErrorMessage(string? message)
    {
        // Null or empty input gets a generic unknown-error text rather than an empty message.
        if (string.IsNullOrEmpty(message)) return "未知错误";
        // Remove HTML tags (like <html>...)
        var sanitized = System.Text.RegularExpressions.Regex.Replace(message, "<[^>]+>", "");
        // Trim
        sanitized = sanitized.Trim();
        // Text made only of markup, such as an HTML error page with no content, ends up empty here
        // and gets the network-failure text.
        if (string.IsNullOrEmpty(sanitized)) return "网络请求失败，请稍后重试";
        // Avoid extremely long raw JSON strings
        if (sanitized.StartsWith("{") || sanitized.StartsWith("["))
            return "服务器返回异常，请稍后重试";
        
        // Truncate if too long
        if (sanitized.Length > 80)
            sanitized = sanitized.Substring(0, 80) + "...";
            
        // Text longer than 80 characters has been cut to its first 80 characters plus "...", so a
        // 100-character message comes out as 83 characters.
        return sanitized;
    }
}
