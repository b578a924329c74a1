/*
 * Backs a dialog for choosing the hidden-mode password. Setup checks that the password is present,
 * at least four characters long and matches its confirmation, and only then hands it to the
 * hidden-mode service. The dialog closes with true on success or with false on Cancel.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 设置隐藏模式密码对话框 ViewModel
/// </summary>
public partial class HiddenModeSetupViewModel : ObservableObject
{
    private readonly IHiddenModeService _hiddenModeService;
    /// <summary>
    /// Optional; when null, the commands still set DialogResult but close no window.
    /// </summary>
    private readonly Window? _owner;

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private string _confirmPassword = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private bool _dialogResult = false;

    public HiddenModeSetupViewModel(IHiddenModeService hiddenModeService, Window? owner = null)
    {
        _hiddenModeService = hiddenModeService;
        _owner = owner;
    }

    [RelayCommand]
    private async Task Setup()
    {
        // Cleared first so that a message from an earlier attempt does not stay visible once the
        // input is valid.
        ErrorMessage = "";

        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "请输入密码";
            return;
        }

        // Length counts characters, so "abcd" passes and "abc" is rejected.
        if (Password.Length < 4)
        {
            ErrorMessage = "密码长度至少为4位";
            return;
        }

        if (Password != ConfirmPassword)
        {
            ErrorMessage = "两次输入的密码不一致";
            return;
        }

        // The password is only sent to the service after all three local checks pass.
        var success = await _hiddenModeService.SetupPasswordAsync(Password);
        if (success)
        {
            DialogResult = true;
            // The bool passed to Close becomes the dialog's result for the caller awaiting the
            // window.
            _owner?.Close(true);
        }
        else
        {
            ErrorMessage = "设置失败，请重试";
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogResult = false;
        _owner?.Close(false);
    }
}
