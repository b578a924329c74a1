/*
 * Backs a three-tab vault of certificates, diaries and passwords by fetching each list through
 * ICredentialsService into an ObservableCollection and changing local rows only after the service
 * reports success. Access is gated: InitializeAsync or a tab switch runs
 * CheckSecurityAndLoadDataAsync through the optional ISecurityKeyService, which may show a key
 * dialog, and the shared _securityChecked flag lets later loads skip the gate once it has passed.
 * Detail, editor and key dialogs are resolved through App.GetService and shown modally over the
 * desktop main window. The three loaders share the single IsLoading flag, and each one raises its
 * matching HasNo* property after every completed response.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Views;

namespace Talrovik.ViewModels;

/// <summary>
/// 密码保险箱 ViewModel
/// </summary>
public partial class CredentialsViewModel : ObservableObject
{
    private readonly ICredentialsService _credentialsService;
    private readonly IDialogService _dialogService;

    [ObservableProperty]
    private ObservableCollection<CredentialItem> _passwords = new();

    [ObservableProperty]
    private CredentialItem? _selectedPassword;

    [ObservableProperty]
    private bool _showOnlyStarred;

    [ObservableProperty]
    private int _passwordTotalCount;

    /// <summary>
    /// One-based page passed to GetPasswordListAsync; the refresh and star-filter commands reset it
    /// to 1, and page 1 is the case in which the loader clears the list before adding rows.
    /// </summary>
    private int _passwordCurrentPage = 1;

    [ObservableProperty]
    private ObservableCollection<CertificateItem> _certificates = new();

    [ObservableProperty]
    private CertificateItem? _selectedCertificate;

    [ObservableProperty]
    private int _certificateTotalCount;

    [ObservableProperty]
    private ObservableCollection<DiaryItem> _diaries = new();

    [ObservableProperty]
    private DiaryItem? _selectedDiary;

    [ObservableProperty]
    private int _diaryTotalCount;

    /// <summary>
    /// Zero-based offset passed with DiaryLimit to GetDiaryListAsync; at 0 the loader replaces the
    /// diary list, and at any other value it appends to it.
    /// </summary>
    private int _diaryStart;

    /// <summary>
    /// A password request asks for up to 100 rows per page, and a diary request asks for up to 30
    /// rows per call.
    /// </summary>
    private const int PasswordPageSize = 100;
    private const int DiaryLimit = 30;

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// These are computed getters, not observable fields, so each method that changes a collection
    /// raises OnPropertyChanged with the matching name by hand; without that call a bound
    /// empty-state view keeps its old value.
    /// </summary>
    public bool HasNoPasswords => Passwords.Count == 0;
    public bool HasNoCertificates => Certificates.Count == 0;
    public bool HasNoDiaries => Diaries.Count == 0;

    private readonly ISecurityKeyService? _securityKeyService;
    /// <summary>
    /// Set once the gate passes or is not needed; while it is false, InitializeAsync and tab
    /// switches go through CheckSecurityAndLoadDataAsync instead of loading directly. Nothing in
    /// this class sets it back to false.
    /// </summary>
    private bool _securityChecked;

    /// <summary>
    /// A null securityKeyService turns the gate off: the first check marks the module as checked
    /// and loads the current tab.
    /// </summary>
    public CredentialsViewModel(ICredentialsService credentialsService, IDialogService dialogService, ISecurityKeyService? securityKeyService = null)
    {
        _credentialsService = credentialsService;
        _dialogService = dialogService;
        _securityKeyService = securityKeyService;
    }

	    [RelayCommand]
	    private async Task LoadPasswordsAsync()
	    {
	        try
	        {
	            IsLoading = true;
	            // When ShowOnlyStarred is off, null rather than false is passed for the starred
	            // filter.
	            var response = await _credentialsService.GetPasswordListAsync(
	                _passwordCurrentPage, 
	                PasswordPageSize, 
	                ShowOnlyStarred ? true : null);

	            // Password and certificate responses signal success with the integer State 1; a
	            // failed or null response leaves the current rows untouched.
	            if (response?.State == 1 && response.Data?.Items != null)
	            {
	                if (_passwordCurrentPage == 1)
	                {
	                    Passwords.Clear();
	                }

	                foreach (var item in response.Data.Items)
	                {
	                    // Titles are not decrypted here; a placeholder is built from the first 8
	                    // characters of Id, so Id "a1b2c3d4e5f6" shows as "密码 a1b2c3d4...", and a
	                    // null Id shows "密码 ...".
	                    item.DecryptedTitle = $"密码 {item.Id?.Substring(0, 8)}...";
	                    Passwords.Add(item);
	                }

	                // The total comes from the server, so it can exceed the number of rows held
	                // locally when there is more than one page.
	                PasswordTotalCount = response.Data.Total;
	            }
	            OnPropertyChanged(nameof(HasNoPasswords));
	        }
	        catch (System.Exception)
	        {
	        }
	        finally
	        {
	            IsLoading = false;
	        }
	    }

	    /// <summary>
	    /// The filter flag is not flipped here; the command reads ShowOnlyStarred as it already
	    /// stands and reloads from page 1.
	    /// </summary>
	    [RelayCommand(AllowConcurrentExecutions = true)]
	    private async Task ToggleStarredFilterAsync()
	    {
	        _passwordCurrentPage = 1;
	        await LoadPasswordsAsync();
	    }

	    [RelayCommand]
	    private async Task DeletePasswordAsync(CredentialItem? password)
	    {
	        if (password?.Id == null) return;

	        try
	        {
	            var success = await _credentialsService.DeletePasswordAsync(password.Id);
	            if (success)
	            {
	                // The row is removed and the total decremented locally to mirror the server,
	                // with no reload.
	                Passwords.Remove(password);
	                PasswordTotalCount--;
	                OnPropertyChanged(nameof(HasNoPasswords));
	            }
	        }
	        catch (System.Exception)
	        {
	        }
	    }

	    [RelayCommand]
	    private async Task TogglePasswordStarAsync(CredentialItem? password)
	    {
	        if (password?.Id == null) return;

	        try
	        {
	            // The local Starred flag changes only after the service confirms, so a failure or
	            // an exception leaves the displayed star as it was.
	            var newStarred = !password.Starred;
	            var success = await _credentialsService.ToggleStarAsync(password.Id, newStarred);
	            if (success)
	            {
	                password.Starred = newStarred;
	            }
	        }
	        catch (System.Exception)
	        {
	        }
	    }

	    [RelayCommand]
	    private async Task ViewPasswordDetailAsync(CredentialItem? password)
	    {
	        if (password == null) return;

	        try
	        {
	            // The detail view model is initialized with the row before its window is built,
	            // and the password list is not reloaded after the dialog closes.
	            var detailViewModel = App.GetService<PasswordDetailViewModel>();
	            await detailViewModel.InitializeAsync(password);

	            var detailWindow = new PasswordDetailWindow(detailViewModel);
	            var mainWindow = GetMainWindow();
	            await detailWindow.ShowDialog(mainWindow);
	        }
	        catch (System.Exception ex)
	        {
	            await _dialogService.ShowMessageAsync("错误", $"无法打开密码详情: {ex.Message}");
	        }
	    }


    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RefreshPasswordsAsync()
    {
        _passwordCurrentPage = 1;
        await LoadPasswordsAsync();
    }

	    [RelayCommand]
	    private async Task LoadCertificatesAsync()
	    {
	        try
	        {
	            IsLoading = true;
	            var response = await _credentialsService.GetCertificateListAsync();

	            if (response?.State == 1 && response.Data?.List != null)
	            {
	                // Certificates arrive in one unpaged call, so each load fully replaces the
	                // list and the total is the local count.
	                Certificates.Clear();
	                foreach (var item in response.Data.List)
	                {
	                    Certificates.Add(item);
	                }
	                CertificateTotalCount = Certificates.Count;
	            }
	            OnPropertyChanged(nameof(HasNoCertificates));
	        }
	        catch (System.Exception)
	        {
	        }
	        finally
	        {
	            IsLoading = false;
	        }
	    }

	    [RelayCommand]
	    private async Task DeleteCertificateAsync(CertificateItem? certificate)
	    {
	        if (certificate == null) return;

	        try
	        {
	            var success = await _credentialsService.DeleteCertificateAsync(certificate.Id);
	            if (success)
	            {
	                Certificates.Remove(certificate);
	                CertificateTotalCount--;
	                OnPropertyChanged(nameof(HasNoCertificates));
	            }
	        }
	        catch (System.Exception)
	        {
	        }
	    }

	    [RelayCommand]
	    private async Task ViewCertificateDetailAsync(CertificateItem? certificate)
	    {
	        if (certificate == null) return;

	        try
	        {
	            var detailViewModel = App.GetService<CertificateDetailViewModel>();
	            await detailViewModel.InitializeAsync(certificate);
	            // A new Saved handler is attached on every open, so each save inside the window
	            // reloads the certificate list while the dialog is still showing.
	            detailViewModel.Saved += async (_, _) => await LoadCertificatesAsync();

	            var detailWindow = new CertificateDetailWindow(detailViewModel);
	            var mainWindow = GetMainWindow();
	            var result = await detailWindow.ShowDialog<object?>(mainWindow);

	            // The detail window closes with the string "deleted" after a deletion, which
	            // triggers a full reload; a save reloads the list at once through Saved.
	            if (result is string resultStr && resultStr == "deleted")
	            {
	                await LoadCertificatesAsync();
	            }
	        }
	        catch (System.Exception ex)
	        {
	            await _dialogService.ShowMessageAsync("错误", $"无法打开证照详情: {ex.Message}");
	        }
	    }


    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RefreshCertificatesAsync()
    {
        await LoadCertificatesAsync();
    }

	    [RelayCommand]
	    private async Task AddCertificateAsync()
	    {
	        try
	        {
	            // typeIndex picks from types by position: with index 1 the code sent is 2, the
	            // same position as the second entry of typeNames. The certificate is created with
	            // "{}" as its raw body and is edited afterwards.
	            var typeNames = new[] { "身份证", "驾驶证", "行驶证", "社保卡", "港澳通行证", "护照", "学历证", "户口本", "其他" };
	            var types = new[] { 1, 2, 3, 4, 5, 6, 7, 8, 0 };
	            var raw = "{}";
	            var typeIndex = 1; // 默认选择 "驾驶证"

	            var success = await _credentialsService.AddCertificateAsync(types[typeIndex], raw);
	            if (success)
	            {
	                await _dialogService.ShowMessageAsync("添加成功", "证照已添加，请编辑证照信息");
	                await LoadCertificatesAsync();
	            }
	            else
	            {
	                await _dialogService.ShowMessageAsync("添加失败", "无法添加证照，请稍后重试");
	            }
	        }
	        catch (System.Exception ex)
	        {
	            await _dialogService.ShowMessageAsync("错误", $"添加证照失败: {ex.Message}");
	        }
	    }


	    [RelayCommand]
	    private async Task LoadDiariesAsync()
	    {
	        try
	        {
	            IsLoading = true;
	            var response = await _credentialsService.GetDiaryListAsync(_diaryStart, DiaryLimit);

	            // Diary responses signal success with a boolean State, unlike the integer used by
	            // the other two lists.
	            if (response?.State == true && response.Data?.List != null)
	            {
	                if (_diaryStart == 0)
	                {
	                    Diaries.Clear();
	                }

	                foreach (var item in response.Data.List)
	                {
	                    Diaries.Add(item);
	                }

	                DiaryTotalCount = response.Data.Count;
	            }
	            OnPropertyChanged(nameof(HasNoDiaries));
	        }
	        catch (System.Exception)
	        {
	        }
	        finally
	        {
	            IsLoading = false;
	        }
	    }

	    [RelayCommand]
	    private async Task DeleteDiaryAsync(DiaryItem? diary)
	    {
	        // The delete call needs Info because the diary's id is carried there, not on the item
	        // itself.
	        if (diary?.Info == null) return;

	        try
	        {
	            var success = await _credentialsService.DeleteDiaryAsync(diary.Info.DiaryId);
	            if (success)
	            {
	                Diaries.Remove(diary);
	                DiaryTotalCount--;
	                OnPropertyChanged(nameof(HasNoDiaries));
	                // Unlike the password and certificate deletes, this one tells the user about
	                // both success and failure.
	                await _dialogService.ShowMessageAsync("删除成功", "日记已删除");
	            }
	            else
	            {
	                await _dialogService.ShowMessageAsync("删除失败", "无法删除日记，请稍后重试");
	            }
	        }
	        catch (System.Exception ex)
	        {
	            await _dialogService.ShowMessageAsync("错误", $"删除日记失败: {ex.Message}");
	        }
	    }

	    [RelayCommand]
	    private async Task ViewDiaryDetailAsync(DiaryItem? diary)
	    {
	        if (diary == null) return;

	        try
	        {
	            var detailViewModel = App.GetService<DiaryDetailViewModel>();
	            await detailViewModel.InitializeAsync(diary);

	            var detailWindow = new DiaryDetailWindow(detailViewModel);
	            var mainWindow = GetMainWindow();
	            await detailWindow.ShowDialog(mainWindow);
	        }
	        catch (System.Exception ex)
	        {
	            await _dialogService.ShowMessageAsync("错误", $"无法打开日记详情: {ex.Message}");
	        }
	    }


    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RefreshDiariesAsync()
    {
        _diaryStart = 0;
        await LoadDiariesAsync();
    }

	    [RelayCommand]
	    private async Task CreateDiaryAsync()
	    {
	        try
	        {
	            var mainWindow = GetMainWindow();
	            // Unlike the detail openers, this command stops with a message when no main window
	            // is available instead of passing null to ShowDialog.
	            if (mainWindow == null)
	            {
	                await _dialogService.ShowMessageAsync("错误", "无法获取主窗口引用，请重试");
	                return;
	            }
	            
	            var editorViewModel = App.GetService<DiaryEditorDialogViewModel>();
	            var dialog = new DiaryEditorDialog(editorViewModel);

	            // Only a true result from the editor reloads the diaries, starting again from
	            // offset 0 so the list is replaced.
	            var result = await dialog.ShowDialog<bool>(mainWindow);
	            if (result)
	            {
	                _diaryStart = 0;
	                await LoadDiariesAsync();
	            }
	        }
	        catch (System.Exception ex)
	        {
	            // Showing the error message can itself throw; that second exception is swallowed
	            // so the command still completes.
	            try
	            {
	                await _dialogService.ShowMessageAsync("错误", $"创建日记失败: {ex.Message}");
	            }
	            catch
	            {
	            }
	        }
	    }

    /// <summary>
    /// The gate passes in three cases, tried in order: there is no key service, the service reports
    /// no check is needed for the "credentials" scope, or the token is unexpired and no
    /// re-verification is pending. Otherwise the key dialog is shown, and only a true result
    /// passes. A cancelled dialog leaves _securityChecked false, so the next tab switch or
    /// InitializeAsync asks again.
    /// </summary>
    private async Task CheckSecurityAndLoadDataAsync()
    {
        if (_securityKeyService == null)
        {
            _securityChecked = true;
            await LoadCurrentTabDataAsync();
            return;
        }

        try
        {
            var needsCheck = await _securityKeyService.JudgeNeedCheckSecurityPassword("credentials");
            if (!needsCheck)
            {
                _securityChecked = true;
                await LoadCurrentTabDataAsync();
                return;
            }

            if (!_securityKeyService.IsTokenExpired() && !_securityKeyService.NeedVerifyAgain)
            {
                _securityChecked = true;
                await LoadCurrentTabDataAsync();
                return;
            }

            var dialogViewModel = App.GetService<SecurityKeyInputDialogViewModel>();
            var dialog = new SecurityKeyInputDialog(dialogViewModel);
            // The main window is looked up the same way as in GetMainWindow and is forced non-null
            // for ShowDialog.
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow as Avalonia.Controls.Window;
            var result = await dialog.ShowDialog<bool>(mainWindow!);
            
            if (result)
            {
                _securityChecked = true;
                await LoadCurrentTabDataAsync();
            }
        }
        catch (System.Exception ex)
        {
            // Any failure in the check is discarded, and _securityChecked stays false.
            _ = ex;
        }
    }

    private async Task LoadCurrentTabDataAsync()
    {
        // Index 0 loads certificates, 1 diaries and 2 passwords; any other index loads nothing.
        switch (SelectedTabIndex)
        {
            case 0:
                await LoadCertificatesAsync();
                break;
            case 1:
                await LoadDiariesAsync();
                break;
            case 2:
                await LoadPasswordsAsync();
                break;
        }
    }

    /// <summary>
    /// Opening the module runs the key check and loads the current tab, until one check succeeds.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (!_securityChecked)
        {
            await CheckSecurityAndLoadDataAsync();
        }
    }

    /// <summary>
    /// Returns false whenever there is no key service. On success it only sets the flag and loads
    /// no data, so the caller has to trigger a load.
    /// </summary>
    public async Task<bool> VerifySecurityKeyAsync(string password)
    {
        if (_securityKeyService == null)
            return false;

        var (success, _, _) = await _securityKeyService.VerifySecurityKey(password, true);
        if (success)
        {
            _securityChecked = true;
        }
        return success;
    }

    private Avalonia.Controls.Window? GetMainWindow()
    {
        // Null when the app does not run under a classic desktop lifetime or has no main window
        // yet.
        return (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    /// <summary>
    /// Data loads on a tab switch only while that tab's list is empty, so returning to a filled tab
    /// keeps the old rows. Tab 0 is certificates, tab 1 is diaries and tab 2 is passwords.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        // The loaders run without being awaited because this partial method returns void; each of
        // them catches its own exceptions.
        switch (value)
        {
            case 0:
                if (Certificates.Count == 0)
                {
                    // Before the gate has passed, the check loads the current tab itself, and
                    // SelectedTabIndex already holds the new value at that point.
                    if (!_securityChecked)
                        CheckSecurityAndLoadDataAsync();
                    else
                        LoadCertificatesAsync();
                }
                break;
            case 1:
                if (Diaries.Count == 0)
                {
                    if (!_securityChecked)
                        CheckSecurityAndLoadDataAsync();
                    else
                        LoadDiariesAsync();
                }
                break;
            case 2:
                if (Passwords.Count == 0)
                {
                    if (!_securityChecked)
                        CheckSecurityAndLoadDataAsync();
                    else
                        LoadPasswordsAsync();
                }
                break;
        }
    }
}
