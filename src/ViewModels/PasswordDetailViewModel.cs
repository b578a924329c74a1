/*
 * Shows the details of one credential. InitializeAsync copies the given item's fields into
 * bindable properties and then awaits LoadFullDetailsAsync, which asks the credentials service for
 * the detail and overwrites those properties when the response state is 1. ToggleStarAsync sends
 * the flipped star value and changes local state only after the service reports success.
 * CopyIdAsync puts the Id on the desktop main window's clipboard. IsLoading is raised around each
 * service call and cleared in a finally block.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class PasswordDetailViewModel : ObservableObject
{
    private readonly ICredentialsService _credentialsService;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Holds the item given to InitializeAsync. Both service commands return early while it or its
    /// Id is null, so InitializeAsync has to run before they do anything.
    /// </summary>
    [ObservableProperty]
    private CredentialItem _password = null!;

    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _createdAt = string.Empty;

    [ObservableProperty]
    private string _updatedAt = string.Empty;

    [ObservableProperty]
    private bool _starred;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Starts as a notice and is replaced by whatever outcome LoadFullDetailsAsync reaches.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "注意：密码数据已加密，需要实现解密逻辑才能查看详细信息";

    public PasswordDetailViewModel(ICredentialsService credentialsService, IDialogService dialogService)
    {
        _credentialsService = credentialsService;
        _dialogService = dialogService;
    }

    public async Task InitializeAsync(CredentialItem password)
    {
        Password = password;
        // Null fields fall back so the view never binds a null string: Id becomes "Unknown" and
        // the timestamps become empty.
        Id = password.Id ?? "Unknown";
        CreatedAt = password.CreatedAt ?? "";
        UpdatedAt = password.UpdatedAt ?? "";
        Starred = password.Starred;

        await LoadFullDetailsAsync();
    }

    [RelayCommand]
    private async Task LoadFullDetailsAsync()
    {
        // Guards on the item's own Id rather than the Id property, so an item with a null Id keeps
        // "Unknown" and no request is sent.
        if (Password?.Id == null) return;

        try
        {
            IsLoading = true;

            // 尝试加载完整详情
            var response = await _credentialsService.GetPasswordDetailAsync(Password.Id);

            // Only State 1 with data counts as success. A null response, null Data or any other
            // state shows the retry message instead.
            if (response?.State == 1 && response.Data != null)
            {
                // 更新基础信息
                Id = response.Data.Id ?? Id;
                CreatedAt = response.Data.CreatedAt ?? CreatedAt;
                UpdatedAt = response.Data.UpdatedAt ?? UpdatedAt;
                Starred = response.Data.Starred;
                StatusMessage = "密码数据已加密，需要在服务端实现解密 API 才能查看明文";
            }
            else
            {
                StatusMessage = "加载失败，请稍后重试";
            }
        }
        catch (Exception ex)
        {
            // Exceptions are shown in the status text, not in a dialog.
            StatusMessage = $"加载错误: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ToggleStarAsync()
    {
        if (Password?.Id == null) return;

        try
        {
            IsLoading = true;

            // The target value is computed from the current Starred. For example, false becomes a
            // request for true, and both copies become true only if the service returns success; a
            // failed or throwing call leaves them unchanged.
            var newStarred = !Starred;
            var success = await _credentialsService.ToggleStarAsync(Password.Id, newStarred);

            if (success)
            {
                Starred = newStarred;
                // Also written to the shared CredentialItem, so other holders of that object see
                // the new value.
                Password.Starred = newStarred;
                await _dialogService.ShowMessageAsync("成功", newStarred ? "已添加星标" : "已取消星标", DialogButton.OK, DialogIcon.Information);
            }
            else
            {
                await _dialogService.ShowMessageAsync("失败", "无法更新星标状态", DialogButton.OK, DialogIcon.Information);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessageAsync("错误", $"操作失败: {ex.Message}", DialogButton.OK, DialogIcon.Information);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CopyIdAsync()
    {
        try
        {
            // The clipboard is reached only through the classic desktop lifetime's main window. In
            // any other case it is null and the method does nothing, with no message.
            var clipboard = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(Id);
                await _dialogService.ShowMessageAsync("成功", "ID已复制到剪贴板", DialogButton.OK, DialogIcon.Information);
            }
        }
        catch (Exception ex)
        {
            // Failures go only to debug output; the user sees no dialog.
            System.Diagnostics.Debug.WriteLine($"复制失败: {ex.Message}");
        }
    }
}
