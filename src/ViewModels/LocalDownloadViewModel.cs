/*
 * Loads the files reported by a local download service, sorts them newest first and keeps a file
 * count and total byte size beside the list, with commands to open, reveal, delete, reload and
 * change the download folder. InitializeAsync reads the folder path and then performs the first
 * load; refreshing and changing the path reload through the same LoadFilesAsync method. Exceptions
 * from the service are caught and ignored in every command.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 本地下载记录页面ViewModel - 简化版（仅本地文件管理）
/// </summary>
public partial class LocalDownloadViewModel : ObservableObject
{
    private readonly ILocalDownloadService _localDownloadService;
    
    [ObservableProperty]
    private ObservableCollection<LocalDownloadFile> localFiles = new ObservableCollection<LocalDownloadFile>();
    
    [ObservableProperty]
    private LocalDownloadFile? selectedFile;
    
    [ObservableProperty]
    private bool isLoading;
    
    [ObservableProperty]
    private string downloadPath = string.Empty;
    
    [ObservableProperty]
    private int totalFiles;
    
    [ObservableProperty]
    private long totalSize;
    
    public LocalDownloadViewModel(ILocalDownloadService localDownloadService)
    {
        _localDownloadService = localDownloadService;
    }
    
    /// <summary>
    /// 初始化
    /// </summary>
    public async Task InitializeAsync()
    {
        // The path is read before loading, so the folder shows even if the file load then fails.
        DownloadPath = _localDownloadService.GetDownloadPath();
        await LoadFilesAsync();
    }
    
    /// <summary>
    /// 加载本地下载文件
    /// </summary>
    [RelayCommand]
    private async Task LoadFilesAsync()
    {
        // The finally block resets this flag whether the load succeeds or throws.
        IsLoading = true;
        try
        {
            var files = await _localDownloadService.LoadLocalDownloadFilesAsync();
            
            // Clearing happens only after the service returns, so a failed load keeps the previous
            // list and totals.
            LocalFiles.Clear();
            foreach (var file in files.OrderByDescending(f => f.ModifyTime))
            {
                LocalFiles.Add(file);
            }
            
            // Both totals are recomputed from the collection itself, so they always describe what
            // is shown.
            TotalFiles = LocalFiles.Count;
            TotalSize = LocalFiles.Sum(f => f.Size);
        }
        catch (Exception)
        {
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    /// <summary>
    /// 打开文件
    /// </summary>
    [RelayCommand]
    private void OpenFile(LocalDownloadFile? file)
    {
        // Directories are excluded here and handled by OpenFolder, which passes the path to the
        // same service OpenFile call.
        if (file == null || file.IsDirectory) return;
        
        try
        {
            _localDownloadService.OpenFile(file.Path);
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// 打开文件夹
    /// </summary>
    [RelayCommand]
    private void OpenFolder(LocalDownloadFile? file)
    {
        if (file == null || !file.IsDirectory) return;
        
        try
        {
            _localDownloadService.OpenFile(file.Path);
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// 在资源管理器中显示
    /// </summary>
    [RelayCommand]
    private void ShowInExplorer(LocalDownloadFile? file)
    {
        if (file == null) return;
        
        try
        {
            _localDownloadService.ShowInExplorer(file.Path);
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// 删除本地文件
    /// </summary>
    [RelayCommand]
    private async Task DeleteFileAsync(LocalDownloadFile? file)
    {
        if (file == null) return;
        
        try
        {
            // The entry and totals change only when the service reports success; a false result or
            // an exception leaves the list as it was.
            var success = await _localDownloadService.DeleteLocalFileAsync(file.Path);
            if (success)
            {
                LocalFiles.Remove(file);
                TotalFiles = LocalFiles.Count;
                TotalSize = LocalFiles.Sum(f => f.Size);
            }
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// 刷新下载记录
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadFilesAsync();
    }
    
    /// <summary>
    /// 打开下载文件夹
    /// </summary>
    [RelayCommand]
    private void OpenDownloadFolder()
    {
        try
        {
            _localDownloadService.OpenDownloadFolder();
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// 更改下载文件夹
    /// </summary>
    [RelayCommand]
    private async Task ChangeDownloadPathAsync(string newPath)
    {
        // An empty or whitespace path is ignored with no change to state.
        if (string.IsNullOrWhiteSpace(newPath))
        {
            return;
        }

        try
        {
            // The service is updated before the property, so if SetDownloadPath throws,
            // DownloadPath keeps its old value and no reload happens.
            _localDownloadService.SetDownloadPath(newPath);
            DownloadPath = newPath;
            await LoadFilesAsync();
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// 格式化总大小
    /// </summary>
    public string FormattedTotalSize
    {
        get
        {
            if (TotalSize == 0) return "0 B";
            
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = TotalSize;
            int order = 0;
            // Divides by 1024 until below 1024 or at TB; for example 1536 bytes becomes 1.5 with
            // order 1, giving "1.5 KB", while sizes beyond the TB range stay in TB.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            
            return $"{len:0.##} {sizes[order]}";
        }
    }
    
    /// <summary>
    /// FormattedTotalSize has no backing field, so this generated hook raises its change
    /// notification whenever TotalSize changes.
    /// </summary>
    partial void OnTotalSizeChanged(long value)
    {
        OnPropertyChanged(nameof(FormattedTotalSize));
    }
}
