/*
 * Lets the user browse one family share folder by folder, using Breadcrumbs as the navigation
 * stack. The three navigation commands each change the trail first, then set CurrentFolderId and
 * raise CanGoBack. They then call LoadFilesAsync, which reads CurrentFolderId and replaces Files
 * with the server's listing. In those commands, CurrentFolderId is set to the FolderId of the item
 * they leave last in the trail. The first item is created in the constructor from initialFolderId
 * and the share name. Download and copy act on SelectedFile, and every failure is reported through
 * the dialog service instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 共享文件浏览器 ViewModel
/// </summary>
public partial class SharedFolderBrowserViewModel : ObservableObject
{
    private readonly IFamilyShareService _familyShareService;
    private readonly IFileOpenService _fileOpenService;
    private readonly IDialogService _dialogService;
    private readonly IFileService _fileService;
    private readonly ITransferService _transferService;
    private readonly ISettingsService _settingsService;

    private readonly string _shareId;
    private readonly string _shareName;
    private readonly FamilyShareType _shareType;

    [ObservableProperty]
    private ObservableCollection<FileNode> _files = new();

    [ObservableProperty]
    private FileNode? _selectedFile;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _windowTitle = "共享文件浏览";

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private ObservableCollection<BreadcrumbItem> _breadcrumbs = new();

    [ObservableProperty]
    private string _currentFolderId = "0"; // 当前文件夹ID，"0" 表示根目录

    /// <summary>
    /// 是否可以返回
    /// </summary>
    public bool CanGoBack => Breadcrumbs.Count > 1;

    public SharedFolderBrowserViewModel(
        string shareId,
        string shareName,
        string initialFolderId,
        FamilyShareType shareType,
        IFamilyShareService familyShareService,
        IFileOpenService fileOpenService,
        IDialogService dialogService,
        IFileService fileService,
        ITransferService transferService,
        ISettingsService settingsService)
    {
        _shareId = shareId;
        _shareName = shareName;
        // Assigns the generated property's backing field directly, so no change notification is
        // raised during construction; the "0" default is always replaced here.
        _currentFolderId = initialFolderId;
        _shareType = shareType;
        _familyShareService = familyShareService;
        _fileOpenService = fileOpenService;
        _dialogService = dialogService;
        _fileService = fileService;
        _transferService = transferService;
        _settingsService = settingsService;

        // The share name doubles as the label of the root breadcrumb added below.
        WindowTitle = $"共享文件浏览 - {shareName}";
        
        // 初始化面包屑导航
        Breadcrumbs.Add(new BreadcrumbItem(initialFolderId, shareName));
    }

    /// <summary>
    /// 初始化
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadFilesAsync();
    }

    /// <summary>
    /// 加载文件列表
    /// </summary>
    [RelayCommand]
    private async Task LoadFilesAsync()
    {
        IsLoading = true;

        try
        {
            // Requests one page, starting at offset 0 with up to 1000 items, for the folder in
            // CurrentFolderId; callers must set that property before calling.
            var response = await _familyShareService.GetShareFolderFilesAsync(_shareId, CurrentFolderId, 0, 1000);
            
            // Files is cleared only once a usable response arrives, so a failed load leaves the
            // earlier listing in place.
            if (response.Success && response.Data?.Files != null)
            {
                Files.Clear();
                foreach (var file in response.Data.Files)
                {
                    // 设置 ShareId 以便下载时可以调用共享下载接口
                    file.ShareId = _shareId;
                    Files.Add(file);
                }
                // TotalCount is the number of items returned in this page, not a total reported by
                // the server.
                TotalCount = response.Data.Files.Count;
            }
            else
            {
                await _dialogService.ShowErrorAsync("加载失败", $"无法加载共享文件列表：{response.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("加载失败", $"加载共享文件列表时发生错误：{ex.Message}");
        }
        finally
        {
            // Runs on success, failure and exception alike, so the loading indicator is always
            // reset.
            IsLoading = false;
        }
    }

    /// <summary>
    /// 打开文件（双击）
    /// </summary>
    [RelayCommand]
    private async Task OpenFileAsync(FileNode? file)
    {
        if (file == null)
            return;

        try
        {
            if (file.IsDirectory)
            {
                // 进入文件夹
                Breadcrumbs.Add(new BreadcrumbItem(file.FileId, file.FileName));
                // Set after pushing the breadcrumb and before loading, because LoadFilesAsync
                // reads this property.
                CurrentFolderId = file.FileId;
                // CanGoBack is computed from Breadcrumbs rather than generated, so its change must
                // be raised by hand after each trail change.
                OnPropertyChanged(nameof(CanGoBack));
                await LoadFilesAsync();
            }
            else
            {
                // 打开文件（预览或播放）- 使用统一的 FileOpenService
                await _fileOpenService.OpenFileAsync(file, NavigationModule.FamilyShare);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("打开失败", $"打开文件时发生错误：{ex.Message}");
        }
    }

    /// <summary>
    /// 返回上一级
    /// </summary>
    [RelayCommand]
    private async Task GoBackAsync()
    {
        if (!CanGoBack)
            return;

        try
        {
            // CanGoBack guarantees at least two items, so one always remains after the pop. For
            // example, [root, A, B] becomes [root, A] and folder A is reloaded.
            Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
            var lastBreadcrumb = Breadcrumbs.LastOrDefault();
            if (lastBreadcrumb != null)
            {
                CurrentFolderId = lastBreadcrumb.FolderId;
                OnPropertyChanged(nameof(CanGoBack));
                await LoadFilesAsync();
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("返回失败", $"返回上一级时发生错误：{ex.Message}");
        }
    }

    /// <summary>
    /// 导航到面包屑项
    /// </summary>
    [RelayCommand]
    private async Task NavigateToBreadcrumbAsync(BreadcrumbItem? breadcrumb)
    {
        if (breadcrumb == null)
            return;

        try
        {
            // An item that is not in the trail is ignored.
            var index = Breadcrumbs.IndexOf(breadcrumb);
            if (index < 0)
                return;

            // 移除所有后续面包屑
            while (Breadcrumbs.Count > index + 1)
            {
                Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
            }

            // The trail has already been cut back to the chosen item. For [root, A, B, C],
            // choosing A (index 1) removes items while the count exceeds 2, leaving [root, A].
            // Choosing the last item leaves the trail unchanged and just reloads.
            CurrentFolderId = breadcrumb.FolderId;
            OnPropertyChanged(nameof(CanGoBack));
            await LoadFilesAsync();
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("导航失败", $"导航到文件夹时发生错误：{ex.Message}");
        }
    }

    /// <summary>
    /// 刷新
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadFilesAsync();
    }

    /// <summary>
    /// 下载选中文件
    /// </summary>
    [RelayCommand]
    private async Task DownloadSelectedAsync()
    {
        if (SelectedFile == null)
            return;

        try
        {
            // Into the download folder of the settings, or the user's Downloads folder.
            var directory = await _settingsService.GetSettingAsync<string>("DownloadDirectory");
            // A null or empty setting falls back to the Downloads folder under the user profile.
            if (string.IsNullOrEmpty(directory))
            {
                directory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
            // Creates the folder if it is missing and does nothing if it exists.
            System.IO.Directory.CreateDirectory(directory);
            // Only queues the transfer, targeting the folder plus the file's own name. The node
            // keeps the ShareId set during loading. The message below confirms queuing, not
            // completion.
            _transferService.AddDownloadTask(SelectedFile, System.IO.Path.Combine(directory, SelectedFile.FileName));
            await _dialogService.ShowInfoAsync("下载", $"已添加到下载列表：{SelectedFile.FileName}");
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("下载失败", $"下载文件时发生错误：{ex.Message}");
        }
    }

    /// <summary>
    /// 复制到我的文件
    /// </summary>
    [RelayCommand]
    private async Task CopyToMyFilesAsync()
    {
        if (SelectedFile == null)
            return;

        try
        {
            // A null result means the picker was dismissed; nothing is copied.
            var targetFolderId = await _dialogService.ShowFolderPickerAsync();
            if (targetFolderId == null)
                return;

            // Sends a one-item list of file IDs along with the share ID, so the copy is made from
            // the share into the chosen folder.
            var result = await _familyShareService.CopySharedFilesAsync(new List<string> { SelectedFile.FileId }, targetFolderId, _shareId);
            if (result.Success)
                await _dialogService.ShowInfoAsync("复制成功", $"已复制到我的文件：{SelectedFile.FileName}");
            else
                await _dialogService.ShowErrorAsync("复制失败", result.ErrorMessage ?? "复制失败");
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("复制失败", $"复制文件时发生错误：{ex.Message}");
        }
    }
}
