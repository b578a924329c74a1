/*
 * Collects a six-digit key in a dialog, checks its format locally, then asks ISecurityKeyService
 * to verify it and reports the outcome through the OnVerifySuccess or OnCancel callbacks. Entering
 * a sixth digit starts verification automatically, so VerifyAsync runs without a button press too.
 * Each rejected key clears the input and counts toward a five-attempt message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 115安全密钥输入对话框ViewModel
/// </summary>
public partial class SecurityKeyInputDialogViewModel : ObservableObject
{
    private readonly ISecurityKeyService _securityKeyService;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isVerifying = false;

    [ObservableProperty]
    private int _errorCount = 0;

    public Action<string>? OnVerifySuccess { get; set; }
    public Action? OnCancel { get; set; }

    public SecurityKeyInputDialogViewModel(ISecurityKeyService securityKeyService)
    {
        _securityKeyService = securityKeyService;
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        // 验证输入
        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "请输入安全密钥";
            return;
        }

        if (Password.Length != 6)
        {
            ErrorMessage = "安全密钥必须是6位数字";
            return;
        }

        if (!Password.All(char.IsDigit))
        {
            ErrorMessage = "安全密钥只能包含数字";
            return;
        }

        try
        {
            IsVerifying = true;
            ErrorMessage = string.Empty;

            // Only the first element of the returned tuple is used; the other two are discarded.
            var (success, _, _) = await _securityKeyService.VerifySecurityKey(Password, true);

            if (success)
            {
                // 验证成功
                OnVerifySuccess?.Invoke(Password);
            }
            else
            {
                // 验证失败
                // Cleared first: clearing the input clears the message, so the message comes after.
                Password = string.Empty; // 清空密码
                ErrorCount++;

                // The count only selects the message text. For example, the second failure gives
                // ErrorCount 2 and reports 5 - 2 = 3 attempts left.
                if (ErrorCount >= 5)
                {
                    ErrorMessage = "密钥错误次数过多，请稍后再试";
                }
                else
                {
                    ErrorMessage = $"密钥错误，还可以尝试 {5 - ErrorCount} 次";
                }
            }
        }
        catch (Exception)
        {
            ErrorMessage = "验证失败，请检查网络连接";
        }
        finally
        {
            // Runs on success, rejection and exception alike, so IsVerifying never stays true
            // after a call.
            IsVerifying = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        OnCancel?.Invoke();
    }

    [RelayCommand]
    private void ForgetKey()
    {
        ErrorMessage = "请联系115客服重置安全密钥";
    }

    partial void OnPasswordChanged(string value)
    {
        ErrorMessage = string.Empty;

        // 当输入6位数字时自动验证
        if (value.Length == 6 && value.All(char.IsDigit))
        {
            // The task is not awaited, which is acceptable because VerifyAsync catches every
            // exception itself.
            _ = VerifyAsync();
        }
    }
}
