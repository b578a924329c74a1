/*
 * Drives a dialog that extracts an archive held in cloud storage, identified by its pick code,
 * through ICloudExtractService. InitializeAsync reads the archive's current extraction status and
 * branches: an unstarted archive gets a pushed task, a finished one loads its entry list, and a
 * password-protected one waits for SubmitPasswordAsync. After a push, StartExtractAsync polls
 * every two seconds while IsExtracting stays true, and a Success status fills FileList. Per-entry
 * handlers keep SelectedFiles and SelectAll in step with entry selection, and
 * ExtractSelectedFilesAsync sends that selection to the folder chosen through the picker window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class DecompressDialogViewModel : ObservableObject
{
    private readonly ICloudExtractService _cloudExtractService;
    private readonly IFileService _fileService;

    /// <summary>
    /// Null until InitializeAsync runs; every command that needs the pick code returns early while
    /// it is null.
    /// </summary>
    [ObservableProperty]
    private FileNode? _archiveFile;
    
    [ObservableProperty]
    private string _password = string.Empty;
    
    /// <summary>
    /// Set once the service reports NeedPassword; it decides whether StartExtractAsync sends
    /// Password or null.
    /// </summary>
    [ObservableProperty]
    private bool _needPassword;
    
    [ObservableProperty]
    private bool _isLoading;
    
    /// <summary>
    /// Also the loop condition of PollExtractStatusAsync, so clearing it anywhere ends the polling
    /// after the current pass.
    /// </summary>
    [ObservableProperty]
    private bool _isExtracting;
    
    [ObservableProperty]
    private int _extractProgress;
    
    [ObservableProperty]
    private ObservableCollection<ExtractFileInfo> _fileList = new();
    
    [ObservableProperty]
    private ObservableCollection<ExtractFileInfo> _selectedFiles = new();
    
    [ObservableProperty]
    private string _statusMessage = string.Empty;
    
    [ObservableProperty]
    private string _errorMessage = string.Empty;
    
    [ObservableProperty]
    private ExtractStatus _currentStatus;
    
    /// <summary>
    /// Bound to the select-all toggle and rewritten by each entry's handler, so it reads true only
    /// when every loaded entry is selected.
    /// </summary>
    [ObservableProperty]
    private bool _selectAll;
    
    /// <summary>
    /// Starts at "0" with the root label in TargetFolderName; SelectTargetFolderAsync only ever
    /// replaces the two together.
    /// </summary>
    [ObservableProperty]
    private string _targetFolderId = "0";
    
    [ObservableProperty]
    private string _targetFolderName = "根目录";

    public DecompressDialogViewModel(ICloudExtractService cloudExtractService, IFileService fileService)
    {
        _cloudExtractService = cloudExtractService;
        _fileService = fileService;
    }

    public async Task InitializeAsync(FileNode archiveFile)
    {
        ArchiveFile = archiveFile;
        StatusMessage = "正在检查解压状态...";
        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            var statusResponse = await _cloudExtractService.CheckExtractStatusAsync(archiveFile.PickCode);
            if (!statusResponse.Success)
            {
                ErrorMessage = "检查解压状态失败: " + statusResponse.ErrorMessage;
                IsLoading = false;
                return;
            }

            // Data is a tuple of status and percentage; the percentage is stored even for statuses
            // that never show it.
            var (status, progress) = statusResponse.Data;
            CurrentStatus = status;
            ExtractProgress = progress;

            switch (status)
            {
                case ExtractStatus.None:
                    StatusMessage = "压缩文件未解压，准备开始解压...";
                    // Awaited inside the try, so IsLoading stays true until the push, every poll
                    // and any list load have finished.
                    await StartExtractAsync();
                    break;
                    
                case ExtractStatus.Success:
                    StatusMessage = "解压完成，正在加载文件列表...";
                    await LoadFileListAsync();
                    break;
                    
                case ExtractStatus.Extracting:
                    StatusMessage = $"正在解压中... {progress}%";
                    IsExtracting = true;
                    break;
                    
                case ExtractStatus.NeedPassword:
                    StatusMessage = "此压缩文件需要密码";
                    NeedPassword = true;
                    break;
                    
                case ExtractStatus.Failed:
                    ErrorMessage = "解压失败，请重试";
                    break;
                    
                case ExtractStatus.Unsupported:
                    ErrorMessage = "不支持的压缩格式";
                    break;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "初始化失败: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task StartExtractAsync()
    {
        if (ArchiveFile == null)
        {
            return;
        }

        IsExtracting = true;
        StatusMessage = "正在推送解压任务...";
        ErrorMessage = string.Empty;

        try
        {
            // The first push for an archive not yet known to need a password sends a null code;
            // once NeedPassword is set, every later push sends Password.
            var securityCode = NeedPassword ? Password : null;
            var response = await _cloudExtractService.PushExtractTaskAsync(ArchiveFile.PickCode, securityCode);
            
            if (!response.Success)
            {
                ErrorMessage = "推送解压任务失败: " + response.ErrorMessage;
                IsExtracting = false;
                return;
            }

            // An immediate Success still goes through polling, so the entry list loads after the
            // first two-second check confirms it.
            switch (response.Data)
            {
                case ExtractStatus.Extracting:
                case ExtractStatus.Success:
                    StatusMessage = "解压任务已启动，正在解压中...";
                    await PollExtractStatusAsync();
                    break;
                    
                case ExtractStatus.NeedPassword:
                    NeedPassword = true;
                    StatusMessage = "此压缩文件需要密码";
                    IsExtracting = false;
                    break;
                    
                case ExtractStatus.Unsupported:
                    ErrorMessage = "不支持的压缩格式";
                    IsExtracting = false;
                    break;
                    
                default:
                    ErrorMessage = "解压任务推送失败";
                    IsExtracting = false;
                    break;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "开始解压失败: " + ex.Message;
            IsExtracting = false;
        }
    }

    private async Task PollExtractStatusAsync()
    {
        if (ArchiveFile == null)
        {
            return;
        }

        var pollCount = 0;
        
        // Only the Extracting branch leaves the flag set; each other status, or a failed check,
        // clears it and ends the loop, and there is no limit on the number of passes.
        while (IsExtracting)
        {
            pollCount++;
            // The delay comes before each check, so the first check runs about 2 s after the push,
            // and a job finishing on the third check is seen after roughly 6 s.
            await Task.Delay(2000);
            
            var statusResponse = await _cloudExtractService.CheckExtractStatusAsync(ArchiveFile.PickCode);
            if (!statusResponse.Success)
            {
                ErrorMessage = "检查解压状态失败: " + statusResponse.ErrorMessage;
                IsExtracting = false;
                break;
            }

            var (status, progress) = statusResponse.Data;
            CurrentStatus = status;
            ExtractProgress = progress;

            switch (status)
            {
                case ExtractStatus.Success:
                    StatusMessage = "解压完成，正在加载文件列表...";
                    IsExtracting = false;
                    // The flag is cleared before the list loads, so the loop exits as soon as
                    // LoadFileListAsync returns.
                    await LoadFileListAsync();
                    break;
                    
                case ExtractStatus.Extracting:
                    StatusMessage = $"正在解压中... {progress}%";
                    break;
                    
                case ExtractStatus.Failed:
                    ErrorMessage = "解压失败";
                    IsExtracting = false;
                    break;

                // Covers NeedPassword, Unsupported and None while polling: polling stops and
                // ErrorMessage is left as it was.
                default:
                    IsExtracting = false;
                    break;
            }
        }
    }

    private async Task LoadFileListAsync()
    {
        if (ArchiveFile == null)
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "正在加载文件列表...";

        try
        {
            var response = await _cloudExtractService.GetExtractFileListAsync(ArchiveFile.PickCode);
            // A successful response with null data counts as a failure, and FileList keeps
            // whatever it held before.
            if (!response.Success || response.Data == null)
            {
                ErrorMessage = "获取文件列表失败: " + response.ErrorMessage;
                return;
            }

            // Entries are replaced rather than merged; each new entry gets its own handler below.
            FileList.Clear();
            foreach (var file in response.Data)
            {
                // Each selection change rebuilds SelectedFiles from the whole list and recomputes
                // SelectAll; an empty list always yields false.
                file.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(ExtractFileInfo.IsSelected))
                    {
                        UpdateSelectedFiles();
                        SelectAll = FileList.Count > 0 && SelectedFiles.Count == FileList.Count;
                    }
                };
                FileList.Add(file);
            }

            StatusMessage = $"共 {FileList.Count} 个文件/文件夹";
        }
        catch (Exception ex)
        {
            ErrorMessage = "加载文件列表失败: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ToggleSelectAll()
    {
        // The value of SelectAll is taken once and copied onto every entry: each assignment fires
        // the per-entry handler, which writes SelectAll back.
        var selectAll = SelectAll;
        foreach (var file in FileList)
        {
            file.IsSelected = selectAll;
        }
        // Every assignment above has already triggered a rebuild through the handlers, so a list
        // of 3 entries is rebuilt 4 times.
        UpdateSelectedFiles();
    }

    /// <summary>
    /// Rebuilt from scratch on each call, so SelectedFiles always follows FileList order, whatever
    /// order entries were ticked in.
    /// </summary>
    private void UpdateSelectedFiles()
    {
        SelectedFiles.Clear();
        foreach (var file in FileList.Where(f => f.IsSelected))
        {
            SelectedFiles.Add(file);
        }
    }

    [RelayCommand]
    private async Task SubmitPasswordAsync()
    {
        // Whitespace-only input is rejected, but a non-blank Password is passed on untrimmed.
        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "请输入密码";
            return;
        }

        // StartExtractAsync sends Password here because the earlier status set NeedPassword.
        await StartExtractAsync();
    }

    [RelayCommand]
    private async Task ExtractSelectedFilesAsync()
    {
        if (ArchiveFile == null)
        {
            ErrorMessage = "压缩文件信息丢失";
            return;
        }

        if (SelectedFiles.Count == 0)
        {
            ErrorMessage = "请至少选择一个文件";
            return;
        }

        IsLoading = true;
        StatusMessage = "正在提取文件到网盘...";
        ErrorMessage = string.Empty;

        try
        {
            // SelectedFiles.ToList() passes a separate list, so later selection changes do not
            // alter the request already sent.
            var response = await _cloudExtractService.AddExtractFilesToDiskAsync(
                ArchiveFile.PickCode,
                SelectedFiles.ToList(),
                TargetFolderId,
                "/");

            if (!response.Success)
            {
                ErrorMessage = "提取文件失败: " + response.ErrorMessage;
                return;
            }

            StatusMessage = "文件已成功提取到网盘";
            // Keeps IsLoading true and the success message showing for 1.5 s before the finally
            // block clears the flag.
            await Task.Delay(1500);
        }
        catch (Exception ex)
        {
            ErrorMessage = "提取文件失败: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SelectTargetFolderAsync()
    {
        try
        {
            // Each call builds a new picker view model, so no browsing position carries over from
            // an earlier pick.
            var picker = new FolderPickerViewModel(_fileService);
            var folderPicker = new Views.FolderPickerWindow { DataContext = picker };
            var mainWindow = GetMainWindow();
            if (mainWindow == null)
            {
                ErrorMessage = "无法获取主窗口";
                return;
            }

            // The picker closes with the chosen folder's id; a cancelled picker returns null and
            // leaves the current target unchanged.
            var result = await folderPicker.ShowDialog<string?>(mainWindow);
            if (result != null)
            {
                TargetFolderId = result;
                // The chosen child, else the folder being browsed; the root shows the root label.
                var name = picker.SelectedFolder?.FileName ?? picker.Breadcrumbs.Last().FolderName;
                TargetFolderName = string.IsNullOrEmpty(name) ? "根目录" : name;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "选择文件夹失败: " + ex.Message;
        }
    }

    /// <summary>
    /// Outside a classic desktop lifetime this returns null, and the picker is never shown.
    /// </summary>
    private Avalonia.Controls.Window? GetMainWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the TB suffix is reached, then prints at
    /// most two decimals with trailing zeros dropped: 1536 gives "1.5 KB", 5,000,000 gives "4.77
    /// MB", and 2^50 stays at "1024 TB". Negative sizes are never divided and print with "B".
    /// </summary>
    public string FormatFileSize(long bytes)
    {
        string[] Suffix = { "B", "KB", "MB", "GB", "TB" };
        double dblSByte = bytes;
        int i = 0;
        while (dblSByte >= 1024 && i < Suffix.Length - 1)
        {
            dblSByte /= 1024;
            i++;
        }
        return $"{dblSByte:0.##} {Suffix[i]}";
    }
}
