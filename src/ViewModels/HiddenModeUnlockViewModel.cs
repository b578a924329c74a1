/*
 * Backs a dialog that asks for the hidden-mode password. Unlock verifies the password with the
 * service and, only if it is valid, asks the service to unlock and closes the window with true. A
 * wrong password shows an error and empties the field for another attempt.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 解锁隐藏模式对话框 ViewModel
/// </summary>
public partial class HiddenModeUnlockViewModel : ObservableObject
{
    private readonly IHiddenModeService _hiddenModeService;
    private readonly Window? _owner;

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private bool _dialogResult = false;

    public HiddenModeUnlockViewModel(IHiddenModeService hiddenModeService, Window? owner = null)
    {
        _hiddenModeService = hiddenModeService;
        _owner = owner;
    }

    [RelayCommand]
    private async Task Unlock()
    {
        // Reset on every attempt so that an earlier error does not remain after a retry.
        ErrorMessage = "";

        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "请输入密码";
            return;
        }

        var isValid = await _hiddenModeService.VerifyPasswordAsync(Password);
        if (isValid)
        {
            // Runs only after verification succeeds, and is awaited before the dialog reports
            // success.
            await _hiddenModeService.UnlockAsync();
            DialogResult = true;
            _owner?.Close(true);
        }
        else
        {
            ErrorMessage = "密码错误，请重试";
            // Clears the rejected input so the user types the password again from scratch.
            Password = "";
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Closing with false lets the caller tell a cancel apart from a successful unlock.
        DialogResult = false;
        _owner?.Close(false);
    }
}
