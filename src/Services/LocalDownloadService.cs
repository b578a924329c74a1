/*
 * Lists, opens, reveals and deletes the files that completed downloads left on disk, and keeps
 * track of the folder that new downloads go to. The folder starts as Downloads under the user
 * profile. The constructor starts InitializeDownloadPathAsync without awaiting it, and that load
 * may replace the folder with the "DownloadDirectory" setting. SetDownloadPath changes the folder
 * and writes the same setting. The file list is not read from the folder: it is built from the
 * transfer history, where each completed download or folder-download task whose local path still
 * exists becomes one entry. File and shell errors go to debug output instead of being thrown,
 * except in SetDownloadPath.
 */
using System.Diagnostics;
using System.IO;
using Talrovik.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Talrovik.Services;

/// <summary>
/// 本地下载服务实现
/// </summary>
public class LocalDownloadService : ILocalDownloadService
{
    private readonly ISettingsService _settingsService;
    private readonly IAuthService _authService;
    private readonly ITransferService _transferService;
    /// <summary>
    /// Read by OpenDownloadFolder and GetDownloadPath. It can change after construction once the
    /// saved setting loads, so a read right after construction may still see the default.
    /// </summary>
    private string _downloadPath;
    /// <summary>
    /// Set only after the setting was read without an exception; a failed read leaves it false and
    /// keeps the default path.
    /// </summary>
    private bool _initialized;

    public LocalDownloadService(
        ISettingsService settingsService,
        IAuthService authService,
        ITransferService transferService)
    {
        _settingsService = settingsService;
        _authService = authService;
        _transferService = transferService;
        // The default is assigned synchronously so the field holds a usable path before the
        // asynchronous load below finishes.
        _downloadPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");

        // 异步加载下载目录
        _ = InitializeDownloadPathAsync();
    }

    /// <summary>
    /// 异步初始化下载目录
    /// </summary>
    private async Task InitializeDownloadPathAsync()
    {
        if (_initialized) return;

        try
        {
            var settings = await _settingsService.GetSettingAsync<string>("DownloadDirectory");
            // An empty or missing setting keeps the current path instead of clearing it.
            if (!string.IsNullOrEmpty(settings))
            {
                _downloadPath = settings;
            }
            _initialized = true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[本地下载] 加载下载目录配置失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Nothing here is awaited, so the scan runs on the caller's thread and the returned task is
    /// already complete. Each history entry has its own try, so one unreadable path is skipped
    /// without dropping the rest. An exception outside the loop returns whatever was collected so
    /// far, possibly empty and not yet sorted.
    /// </summary>
    public async Task<List<LocalDownloadFile>> LoadLocalDownloadFilesAsync()
    {
        var files = new List<LocalDownloadFile>();

        try
        {
            // 扫描已完成的下载任务（包括文件下载和文件夹下载）
            var allTransfers = _transferService.GetHistory();
            // Only completed tasks of the two download types count; uploads and unfinished or
            // failed transfers are left out.
            var downloadTasks = allTransfers
                .Where(t => (t.Type == TransferType.Download || t.Type == TransferType.FolderDownload) 
                    && t.Status == TransferStatus.Completed)
                .ToList();

            foreach (var task in downloadTasks)
            {
                try
                {
                    // 检查本地路径是否存在
                    if (task.IsFolder ? Directory.Exists(task.LocalPath) : File.Exists(task.LocalPath))
                    {
                        long fileSize = 0;
                        // This fallback time is used only if neither branch below runs, for
                        // instance when the path disappears between the existence check and the
                        // stat.
                        DateTime modifyTime = task.CompleteTime ?? DateTime.Now;

                        if (!task.IsFolder && File.Exists(task.LocalPath))
                        {
                            var fileInfo = new FileInfo(task.LocalPath);
                            fileSize = fileInfo.Length;
                            modifyTime = fileInfo.LastWriteTime;
                        }
                        else if (task.IsFolder && Directory.Exists(task.LocalPath))
                        {
                            // 对于文件夹，使用任务中的总大小
                            var dirInfo = new DirectoryInfo(task.LocalPath);
                            modifyTime = dirInfo.LastWriteTime;
                            // Folder size comes from the recorded transfer total, not from walking
                            // the directory, so files added or removed later are not reflected.
                            fileSize = task.TotalSize; // 使用下载任务记录的文件夹总大小
                        }

                        files.Add(new LocalDownloadFile
                        {
                            Name = task.FileName,
                            Path = task.LocalPath,
                            Size = fileSize,
                            ModifyTime = modifyTime,
                            IsDirectory = task.IsFolder
                        });
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] Error processing file {task.LocalPath}: {ex.Message}");
                    continue;
                }
            }

            // 按修改时间排序（最新的在前）
            files = files.OrderByDescending(f => f.ModifyTime).ToList();

        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] LoadLocalDownloadFilesAsync error: {ex.Message}");
        }

        return files;
    }

    /// <summary>
    /// Runs the same scan but discards the list; callers that need the files call
    /// LoadLocalDownloadFilesAsync directly.
    /// </summary>
    public async Task RefreshAsync()
    {
        await LoadLocalDownloadFilesAsync();
    }

    public void OpenDownloadFolder()
    {
        try
        {
            // The folder is created first so the shell can open it even when nothing has been
            // downloaded yet.
            if (!Directory.Exists(_downloadPath))
            {
                Directory.CreateDirectory(_downloadPath);
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = _downloadPath,
                UseShellExecute = true,
                Verb = "open"
            });
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] Error opening download folder: {ex.Message}");
        }
    }

    /// <summary>
    /// Null or empty paths, and paths that are neither a file nor a folder, return without action.
    /// A file opens in its associated program through the shell. When the shell raises
    /// Win32Exception, for example when no program is associated, the item is revealed with
    /// ShowInExplorer instead.
    /// </summary>
    public void OpenFile(string filePath)
    {
        try
        {
            if (string.IsNullOrEmpty(filePath))
            {
                System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] File path is empty");
                return;
            }

            // 使用系统默认程序打开文件
            if (File.Exists(filePath))
            {
                // 对于文件，直接使用默认程序打开
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true,
                    ErrorDialog = false,
                    WindowStyle = ProcessWindowStyle.Normal
                });
                
                if (process != null)
                {
                    System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] Opened file with process: {process.StartInfo.FileName}");
                }
            }
            else if (Directory.Exists(filePath))
            {
                // 如果是文件夹，在资源管理器中打开
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true,
                    Verb = "open",
                    ErrorDialog = false,
                    WindowStyle = ProcessWindowStyle.Normal
                });
            }
        }
        catch (Win32Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] Win32Exception opening file {filePath}: {ex.Message}");
            
            // 如果无法直接打开，尝试在资源管理器中显示
            try
            {
                ShowInExplorer(filePath);
            }
            catch (Exception explorerEx)
            {
                System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] Error showing in explorer: {explorerEx.Message}");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] Error opening file {filePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// On Windows explorer.exe selects the item; elsewhere the shell opens the folder holding it.
    /// </summary>
    public void ShowInExplorer(string filePath)
    {
        try
        {
            // The path is quoted inside the /select argument so that a path containing spaces
            // reaches explorer as one item. On other systems the parent of the path is opened, so
            // passing a folder opens the folder above it.
            if (File.Exists(filePath) || Directory.Exists(filePath))
            {
                // 使用资源管理器打开并选中文件或文件夹
                Process.Start(OperatingSystem.IsWindows() ? new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{filePath}\"",
                    UseShellExecute = false
                } : new ProcessStartInfo { FileName = Path.GetDirectoryName(filePath), UseShellExecute = true });
            }
            else
            {
                System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] File or directory not found: {filePath}");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] Error showing file in explorer {filePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Folders are deleted recursively with all their contents. Returns false when the path does
    /// not exist or deletion throws; the work runs synchronously despite the Task return type.
    /// </summary>
    public async Task<bool> DeleteLocalFileAsync(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                return true;
            }
            else if (Directory.Exists(filePath))
            {
                Directory.Delete(filePath, true);
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[LocalDownloadService] Error deleting file {filePath}: {ex.Message}");
            return false;
        }
    }

    public string GetDownloadPath()
    {
        return _downloadPath;
    }

    public void SetDownloadPath(string path)
    {
        // Null or empty input is ignored and the old path stays.
        if (!string.IsNullOrEmpty(path))
        {
            // The field changes before the save finishes. The save runs on the thread pool and is
            // not awaited, so a failed write is not reported here.
            _downloadPath = path;
            // 保存到设置（异步，不阻塞调用）
            _ = Task.Run(async () => await _settingsService.SaveSettingAsync("DownloadDirectory", path));
            // An exception from creating the folder reaches the caller, after the field has
            // changed and the save has already started.
            if (!Directory.Exists(_downloadPath))
            {
                Directory.CreateDirectory(_downloadPath);
            }
        }
    }
}
