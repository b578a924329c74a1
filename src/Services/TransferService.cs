/*
 * Tracks transfers between the local disk and a remote file store. Active tasks live in _tasks and
 * finished ones in _historyTasks, and both are written as JSON by a 30-second timer that saves
 * only after a Notify* helper has marked the data dirty. Add* methods build a TransferTask, raise
 * TaskAdded and usually hand the id to StartTaskAsync, which validates the task, registers a
 * CancellationTokenSource under its id, waits on a semaphore and dispatches by TransferType.
 * Pause, cancel and remove set Status before cancelling that source, so the catch blocks can tell
 * a pause from a cancel. Downloads that share a SHA1 are queued and later copied from the first
 * finished file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Talrovik.Core.Transfer;
using Talrovik.Core.Transfer.Download;
using Talrovik.Models;
using Newtonsoft.Json;

namespace Talrovik.Services
{
    /// <summary>
    /// 传输服务实现
    /// </summary>
    public class TransferService : ITransferService
    {
        private readonly IDownloadService _downloadService;
        private readonly IUploadService _uploadService;
        private readonly IFileService _fileService;
        private readonly IAuthService _authService;
        private readonly IAppConfigService _configService;
        /// <summary>
        /// Not readonly because SwitchUser points it at a per-user file. LoadHistory, SaveHistory
        /// and SaveAllTasks read it at call time, so a switch redirects every later save.
        /// </summary>
        private string _historyFilePath;
        /// <summary>
        /// A fixed folder under the roaming application-data path. The constructor creates it, and
        /// every history file name is combined with it.
        /// </summary>
        private readonly string _historyDir;
        /// <summary>
        /// Fires AutoSaveCallback every 30 seconds on the thread pool. SwitchUser stops it with
        /// Timeout.Infinite while it swaps files and restarts it afterwards.
        /// </summary>
        private Timer? _autoSaveTimer;
        /// <summary>
        /// MarkDirty sets this on every notification and AutoSaveCallback clears it after a save
        /// attempt, so a quiet queue causes no disk writes.
        /// </summary>
        private volatile bool _isDirty;  // 标记是否有未保存的更改（使用volatile确保线程安全）
        /// <summary>
        /// True only while SaveAllTasksForShutdown runs. While it is set, SaveAllTasks rewrites
        /// every Running task it saves to Paused with zero speed.
        /// </summary>
        private volatile bool _isShutdownSave;  // 标记是否为关机保存（使用volatile确保线程安全）

        /// <summary>
        /// 任务添加事件
        /// </summary>
        public event EventHandler<TransferTask>? TaskAdded;

        /// <summary>
        /// 任务更新事件
        /// </summary>
        public event EventHandler<TransferTask>? TaskUpdated;

        /// <summary>
        /// 任务完成事件
        /// </summary>
        public event EventHandler<TransferTask>? TaskCompleted;

        /// <summary>
        /// 任务移除事件
        /// </summary>
        public event EventHandler<string>? TaskRemoved;

        // 任务列表（正在进行的任务）
        private readonly List<TransferTask> _tasks = new();
        
        // 历史记录（持久化存储）
        private readonly List<TransferTask> _historyTasks = new();
        
        // 历史记录文件锁
        private readonly object _historyLock = new();
        
        // 多文件并发控制
        private SemaphoreSlim _downloadSemaphore = new SemaphoreSlim(3, 3); // 默认3个并发下载
        /// <summary>
        /// StartTaskAsync picks _downloadSemaphore only for TransferType.Download, so Upload,
        /// FolderUpload and restarted FolderDownload parents all wait on this one. The
        /// SetMaxConcurrent* methods replace both fields, so each run keeps and releases the
        /// instance it captured.
        /// </summary>
        private SemaphoreSlim _uploadSemaphore = new SemaphoreSlim(3, 3);   // 默认3个并发上传
        
        // SHA1任务引用计数和待处理任务队列（复刻Dart的_downloadingSHA1Set和_pendingSHA1Tasks）
        private readonly HashSet<string> _downloadingSHA1Set = new();
        /// <summary>
        /// Maps a SHA1 to the download tasks added while another download of that hash was in
        /// progress. Those tasks sit in Pending with no run. This map and _downloadingSHA1Set are
        /// both guarded by locking _downloadingSHA1Set, and ProcessPendingSHA1Tasks drains them.
        /// </summary>
        private readonly Dictionary<string, List<TransferTask>> _pendingSHA1Tasks = new();
        
        // 任务级别的CancellationTokenSource管理
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _taskCancellationTokens = new();

        /// <summary>
        /// 获取所有任务列表
        /// </summary>
        public List<TransferTask> GetAllTasks()
        {
            // Returns a copy of the list so callers can enumerate it while background threads add
            // tasks. The TransferTask objects inside are the same instances the service keeps
            // changing.
            return _tasks.ToList();
        }

        /// <summary>
        /// 获取指定任务
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <returns>任务对象</returns>
        public TransferTask? GetTask(string taskId)
        {
            // 先在正在进行的任务中查找
            var task = _tasks.FirstOrDefault(t => t.TaskId == taskId);
            // An active task is returned as it is; history is searched only when no active task
            // has this id.
            if (task != null)
            {
                return task;
            }
            
            // 如果找不到，在历史记录中查找并恢复
            lock (_historyLock)
            {
                // A hit here has a side effect: the history entry moves into _tasks. Calling
                // PauseTaskAsync, CancelTaskAsync, RetryTaskAsync or StartTaskAsync on a finished
                // task therefore brings it back into the active list, and SaveAllTasks then writes
                // it from there.
                task = _historyTasks.FirstOrDefault(t => t.TaskId == taskId);
                if (task != null)
                {
                    // 将历史任务恢复到正在进行的任务中
                    _historyTasks.Remove(task);
                    // The move happens under _historyLock, and SaveAllTasks takes the same lock,
                    // so a save never sees the task in both lists or in neither.
                    _tasks.Add(task);
                    return task;
                }
            }
            
            return null;
        }

        /// <summary>
        /// 创建传输服务实例
        /// </summary>
        /// <param name="downloadService">下载服务</param>
        /// <param name="uploadService">上传服务</param>
        /// <param name="fileService">文件服务</param>
        /// <param name="authService">认证服务</param>
        /// <param name="configService">配置服务</param>
        public TransferService(
            IDownloadService downloadService,
            IUploadService uploadService,
            IFileService fileService,
            IAuthService authService,
            IAppConfigService configService)
        {
            _downloadService = downloadService;
            _uploadService = uploadService;
            _fileService = fileService;
            _authService = authService;
            _configService = configService;
            // On Windows, ApplicationData resolves to the roaming profile folder; history files
            // are kept in a fixed subfolder of it.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _historyDir = Path.Combine(appData, "115Life");
            // Directory.CreateDirectory does nothing when the folder already exists, so building
            // the service again does not fail here.
            Directory.CreateDirectory(_historyDir);
            // The default file, used before any user is set; SwitchUser later picks
            // transfer_history_{userId}.json in the same folder.
            _historyFilePath = Path.Combine(_historyDir, "transfer_history.json");
            // Runs before the timer exists. Restored tasks raise TaskAdded here, but no handler
            // can be attached during construction, so the only lasting effect is that _isDirty
            // starts out true and the first tick rewrites the file.
            LoadHistory();

            // 💡 启动定时自动保存：每 30 秒检查一次 'isDirty'
            // 仅在数据发生过实质性变化时才执行磁盘写入，避免 I/O 抖动
            _autoSaveTimer = new Timer(AutoSaveCallback, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Runs on a thread-pool thread every 30 seconds and writes only when something changed
        /// since the previous tick.
        /// </summary>
        private void AutoSaveCallback(object? state)
        {
            if (_isDirty)
            {
                try
                {
                    // SaveAllTasks catches its own exceptions, so the flag is cleared after every
                    // attempt, whether or not the write reached the disk.
                    SaveAllTasks();
                    _isDirty = false;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Every Notify* helper calls this before raising its event, so any change reported to
        /// listeners is also picked up by the next autosave tick.
        /// </summary>
        private void MarkDirty()
        {
            // volatile写入是原子操作，可以直接设置
            _isDirty = true;
        }

        // 统一的 UI 通知入口，确保状态变化时自动通知监听者并标记脏数据
        private void NotifyTaskAdded(TransferTask task)
        {
            // Handlers run synchronously on the calling thread. For this service that is often a
            // thread-pool thread or a progress callback, so subscribers that touch UI have to
            // marshal the call themselves.
            MarkDirty();
            TaskAdded?.Invoke(this, task);
        }

        private void NotifyTaskUpdated(TransferTask task)
        {
            // Raised for every progress report as well as for status changes, so it can fire many
            // times per second while a transfer runs.
            MarkDirty();
            TaskUpdated?.Invoke(this, task);
        }
        /// <summary>
        /// Used both for real completion and for waiting tasks that ProcessPendingSHA1Tasks
        /// satisfies by copying a file with the same SHA1.
        /// </summary>
        private void NotifyTaskCompleted(TransferTask task)
        {
            MarkDirty();
            TaskCompleted?.Invoke(this, task);
        }

        /// <summary>
        /// 添加下载任务
        /// </summary>
        /// <param name="file">文件节点</param>
        /// <param name="localPath">本地路径</param>
        public void AddDownloadTask(FileNode file, string localPath)
        {
            // ✅ 如果是文件夹，分发到文件夹下载方法
            if (file.IsDirectory)
            {
                // Folders go to AddFolderDownloadTask, which returns at once and creates the
                // folder task on a background thread, so the task may not exist yet when this
                // method returns.
                AddFolderDownloadTask(file, localPath);
                return;
            }

            // RemotePath and FileId both carry the remote file id here; StartTaskAsync accepts a
            // download when either PickCode or FileId is set.
            var task = new TransferTask
            {
                TaskId = Guid.NewGuid().ToString(),
                FileName = file.FileName,
                LocalPath = localPath,
                RemotePath = file.FileId,
                PickCode = file.PickCode,
                FileId = file.FileId,
                FileSHA1 = file.Sha1,
                Type = TransferType.Download,
                Status = TransferStatus.Pending,
                TotalSize = file.FileSize,
                CreateTime = DateTime.Now
            };

            // SHA1秒传逻辑（复刻Dart的downloadFile中的SHA1检查）
            if (!string.IsNullOrEmpty(file.Sha1))
            {
                // Checking and adding the hash inside one lock means only the first of two tasks
                // with the same SHA1 starts. Example: A and B both have hash X; A adds X and
                // starts, B finds X present, joins _pendingSHA1Tasks[X] and waits for A to end.
                lock (_downloadingSHA1Set)
                {
                    if (_downloadingSHA1Set.Contains(file.Sha1))
                    {
                        // 已有相同SHA1的文件正在下载，将此任务加入待处理队列
                        if (!_pendingSHA1Tasks.ContainsKey(file.Sha1))
                        {
                            // The first waiter for a hash creates its queue, and later waiters
                            // append to the same list in arrival order.
                            _pendingSHA1Tasks[file.Sha1] = new List<TransferTask>();
                        }
                        _pendingSHA1Tasks[file.Sha1].Add(task);
                        task.Status = TransferStatus.Pending; // 等待中
                        // A queued task is still listed and announced, so the user sees it as
                        // Pending, but no StartTaskAsync call is made for it here.
                        _tasks.Add(task);
                        NotifyTaskAdded(task);
                        return; // 不立即开始下载
                    }
                    // Marks this hash as being downloaded. ProcessPendingSHA1Tasks removes it when
                    // the run ends, whether or not it completed.
                    _downloadingSHA1Set.Add(file.Sha1);
                }
            }

            // Tasks without a SHA1 skip the dedup block and are started directly.
            _tasks.Add(task);
            NotifyTaskAdded(task);

            // 异步开始传输
            _ = StartTaskAsync(task.TaskId);
        }

        /// <summary>
        /// 添加文件夹下载任务（快速创建顶级任务，然后异步处理子任务）
        /// </summary>
        public void AddFolderDownloadTask(FileNode folder, string localDownloadPath)
        {
            // This method is public, so it repeats the directory check; a non-folder only logs and
            // returns.
            if (!folder.IsDirectory)
            {
                System.Diagnostics.Debug.WriteLine($"[TransferService] 錯誤: 項目不是資料夾");
                return;
            }

            System.Diagnostics.Debug.WriteLine($"[TransferService] 開始創建資料夾下載任務: {folder.FileName}, 本地路徑: {localDownloadPath}");

            // ⚠️ 快速返回，所有操作都在后台线程执行
            _ = Task.Run(async () =>
            {
                // Everything runs inside one try because the Task.Run result is discarded. An
                // exception here is only logged, and the folder task keeps whatever status it had
                // reached.
                try
                {
                    // 1. 创建文件夹顶级任务
                    var folderTask = new TransferTask
                    {
                        TaskId = Guid.NewGuid().ToString(),
                        FileName = folder.FileName,
                        LocalPath = localDownloadPath,
                        RemotePath = folder.FileId,
                        Type = TransferType.FolderDownload,
                        Status = TransferStatus.Pending,
                        IsFolder = true,
                        CreateTime = DateTime.Now
                    };
                    // The folder task is listed before its contents are fetched, so the UI shows
                    // it at once while the recursive listing runs.
                    lock (_historyLock)
                    {
                        _tasks.Add(folderTask);
                    }
                    NotifyTaskAdded(folderTask);

                    // 验证任务已正确添加
                    System.Diagnostics.Debug.WriteLine($"[TransferService] 資料夾任務已添加: {folderTask.TaskId}, 當前總任務數: {_tasks.Count}");

                    // 2. 获取文件夹内所有文件（递归）
                    var allFiles = await GetFolderFilesRecursiveAsync(folder, localDownloadPath);
                    // Null means the top-level listing failed or threw. Failures in deeper
                    // subfolders are dropped inside GetFolderFilesRecursiveAsync and do not reach
                    // here.
                    if (allFiles == null)
                    {
                        folderTask.Status = TransferStatus.Failed;
                        folderTask.ErrorMessage = "无法获取文件夹内容";
                        NotifyTaskUpdated(folderTask);
                        return;
                    }
                    // A folder whose tree holds no files is marked Completed at once and is not
                    // added to history.
                    if (allFiles.Count == 0)
                    {
                        System.Diagnostics.Debug.WriteLine($"[TransferService] 資料夾為空: {folder.FileName}");
                        folderTask.Status = TransferStatus.Completed;
                        NotifyTaskUpdated(folderTask);
                        return;
                    }

                    // 计算总大小（只统计文件，不包括目录）
                    folderTask.TotalSize = allFiles.Sum(f => f.FileSize);
                    // Running is set before any child starts, so PauseTaskAsync, which acts only
                    // on Running tasks, can pause the folder while children are still being
                    // created.
                    folderTask.Status = TransferStatus.Running; // 标记为运行中
                    // 父任务的令牌供暂停使用（暂停时一并暂停子任务）
                    var folderCts = new CancellationTokenSource();
                    // Registering this source under the parent id lets PauseTaskAsync find it, and
                    // makes a StartTaskAsync call on the parent return early while the children
                    // run. It is not passed to the children; a pause reaches them through
                    // PauseTaskAsync calling itself for each child id.
                    _taskCancellationTokens[folderTask.TaskId] = folderCts;
                    NotifyTaskUpdated(folderTask);
                    // Holds the StartTaskAsync calls of started children so the parent can await
                    // their end; queued SHA1 duplicates are not added.
                    var subTaskRuns = new List<Task>();

                    // 3. 为每个文件创建子任务（使用父任务ID关联）
                    foreach (var subFile in allFiles)
                    {
                        // Each child is a plain Download task linked by ParentTaskId, so it goes
                        // through StartTaskAsync, the download semaphore and the SHA1 dedup like a
                        // single file.
                        var subTask = new TransferTask
                        {
                            TaskId = Guid.NewGuid().ToString(),
                            FileName = subFile.FileName,
                            LocalPath = subFile.IconUrl ?? "", // IconUrl中存放本地路径
                            RemotePath = subFile.FileId,
                            PickCode = subFile.PickCode,
                            FileId = subFile.FileId,
                            FileSHA1 = subFile.Sha1,
                            Type = TransferType.Download,
                            Status = TransferStatus.Pending,
                            TotalSize = subFile.FileSize,
                            ParentTaskId = folderTask.TaskId, // ✅ 关联到父任务
                            CreateTime = DateTime.Now
                        };

                        // SHA1秒传逻辑（与AddDownloadTask保持一致）
                        if (!string.IsNullOrEmpty(subFile.Sha1))
                        {
                            // The same check-and-mark as AddDownloadTask. A file that appears
                            // twice in the folder, or matches a download started elsewhere, is
                            // queued instead of downloaded and copied later.
                            lock (_downloadingSHA1Set)
                            {
                                if (_downloadingSHA1Set.Contains(subFile.Sha1))
                                {
                                    // 已有相同SHA1的文件正在下载，将此任务加入待处理队列
                                    if (!_pendingSHA1Tasks.ContainsKey(subFile.Sha1))
                                    {
                                        _pendingSHA1Tasks[subFile.Sha1] = new List<TransferTask>();
                                    }
                                    _pendingSHA1Tasks[subFile.Sha1].Add(subTask);
                                    subTask.Status = TransferStatus.Pending; // 等待中
                                    _tasks.Add(subTask);
                                    NotifyTaskAdded(subTask);
                                    continue; // 不立即开始下载，继续下一个文件
                                }
                                _downloadingSHA1Set.Add(subFile.Sha1);
                            }
                        }

                        // Started children are added under _historyLock; queued ones above are
                        // added while the SHA1 lock is held.
                        lock (_historyLock)
                        {
                            _tasks.Add(subTask);
                        }
                        NotifyTaskAdded(subTask);

                        // 启动子任务下载
                        subTaskRuns.Add(StartTaskAsync(subTask.TaskId));
                    }

                    // 子任务全部结束后更新父任务；暂停或取消过的父任务保持其状态，继续下载时由 StartTaskAsync 更新
                    await Task.WhenAll(subTaskRuns);
                    // This overload removes the entry only while it still maps to this exact
                    // folderCts, so a source registered meanwhile by a resumed StartTaskAsync run
                    // stays in place.
                    if (_taskCancellationTokens.TryRemove(new KeyValuePair<string, CancellationTokenSource>(folderTask.TaskId, folderCts)))
                    {
                        folderCts.Dispose();
                    }
                    // Skipped when a pause cancelled folderCts or the status moved away from
                    // Running, so a paused or cancelled parent keeps its status.
                    if (!folderCts.IsCancellationRequested && folderTask.Status == TransferStatus.Running)
                    {
                        // Children are found by ParentTaskId in _tasks, which holds queued
                        // duplicates as well as started children.
                        var subTasks = _tasks.Where(t => t.ParentTaskId == folderTask.TaskId).ToList();
                        var unfinished = subTasks.Count(t => t.Status != TransferStatus.Completed);
                        // The parent's progress is the sum of its children's, read once here after
                        // all of them have ended.
                        folderTask.TransferredSize = subTasks.Sum(t => t.TransferredSize);
                        // Example: 10 children with 9 Completed and 1 Failed give unfinished = 1,
                        // so the parent becomes Failed with a message counting one file.
                        if (unfinished == 0)
                        {
                            folderTask.Status = TransferStatus.Completed;
                            folderTask.CompleteTime = DateTime.Now;
                            NotifyTaskCompleted(folderTask);
                            // A completed parent is copied into history but also stays in _tasks;
                            // SaveAllTasks writes each id only once.
                            AddToHistory(folderTask);
                        }
                        else
                        {
                            folderTask.Status = TransferStatus.Failed;
                            folderTask.ErrorMessage = $"{unfinished} 个文件未完成下载";
                            NotifyTaskUpdated(folderTask);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only logged. No event is raised, so the folder task can stay shown as
                    // Pending or Running.
                    System.Diagnostics.Debug.WriteLine($"[TransferService] 新增文件夾下載任務失敗: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 递归获取文件夹内所有文件（扁平化）
        /// </summary>
        private async Task<List<FileNode>?> GetFolderFilesRecursiveAsync(FileNode folder, string localRootPath)
        {
            // Holds file nodes only; directories are walked but never added.
            var allFiles = new List<FileNode>();

            try
            {
                // 获取当前层级文件
                var response = await _fileService.GetFileListAsync(folder.FileId, 0, 1000);
                // A failed response or a missing Files list makes this level return null.
                if (!response.Success || response.Data?.Files == null)
                {
                    return null;
                }

                foreach (var item in response.Data.Files)
                {
                    // The local path is built from item names, starting at the root path as given,
                    // so the top folder's own name is not added. Example: root R with subfolder S
                    // holding x.txt gives R/S/x.txt.
                    var relativePath = item.FileName;
                    var fullLocalPath = Path.Combine(localRootPath, relativePath);

                    if (item.IsDirectory)
                    {
                        // 递归获取子文件夹
                        var subFiles = await GetFolderFilesRecursiveAsync(item, fullLocalPath);
                        // A subfolder that fails to list returns null and is skipped, so its files
                        // are left out of the result without an error.
                        if (subFiles != null)
                        {
                            allFiles.AddRange(subFiles);
                        }
                    }
                    else
                    {
                        // 添加文件（使用FileNode现有字段）
                        item.IconUrl = fullLocalPath; // 使用IconUrl存储本地路径
                        // The local destination travels in IconUrl; AddFolderDownloadTask reads it
                        // back into each child's LocalPath. This changes the FileNode returned by
                        // the file service.
                        allFiles.Add(item);
                    }
                }

                return allFiles;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a nested level, turns this level's result into
                // null; at the top level that fails the folder task.
                System.Diagnostics.Debug.WriteLine($"[TransferService] 遞歸獲取資料夾文件失敗: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 添加上传任务（单文件）
        /// </summary>
        /// <param name="localPath">本地文件路径</param>
        /// <param name="remoteParentId">远程父目录ID</param>
        public void AddUploadTask(string localPath, string remoteParentId)
        {
            // FileInfo.Length throws FileNotFoundException for a missing path, so a bad path fails
            // in the caller before any task is listed.
            var fileInfo = new FileInfo(localPath);
            var task = new TransferTask
            {
                TaskId = Guid.NewGuid().ToString(),
                FileName = fileInfo.Name,
                LocalPath = localPath,
                RemotePath = remoteParentId,
                Type = TransferType.Upload,
                Status = TransferStatus.Pending,
                TotalSize = fileInfo.Length,
                CreateTime = DateTime.Now
            };

            // Single uploads go through StartTaskAsync, which waits on _uploadSemaphore.
            _tasks.Add(task);
            NotifyTaskAdded(task);

            // 异步开始传输
            _ = StartTaskAsync(task.TaskId);
        }

        /// <summary>
        /// 添加文件夹上传任务
        /// </summary>
        public async Task AddFolderUploadTaskAsync(string localPath, string remoteParentId)
        {
            // 文件夹选择器给出的路径可能以分隔符结尾，去掉后才能取到文件夹名
            localPath = Path.TrimEndingDirectorySeparator(localPath);
            // A missing folder returns without raising any event, so the caller gets neither a
            // task nor an error.
            if (!Directory.Exists(localPath))
            {
                return;
            }

            // The upload is awaited inside the Task.Run delegate, so the returned Task completes
            // only when the whole folder upload has ended.
            await Task.Run(async () =>
            {
                // 构建文件树结构
                var fileTree = BuildFileTree(localPath);
                // Null means reading the root folder itself threw; unreadable subfolders are
                // dropped inside BuildFileTree.
                if (fileTree == null)
                {
                    return;
                }

                // 统计所有文件（使用扁平化列表，避免O(n²)性能问题）
                var allFiles = GetAllFilesFromTree(fileTree);
                // Sums file sizes only. Each folder node's FileSize already holds its children's
                // total and would double the result if it were included.
                long totalSize = allFiles.Sum(f => f.FileSize);

                // 创建父任务
                var folderName = Path.GetFileName(localPath);
                // FileTree is kept on the task so a later StartTaskAsync run can upload the same
                // tree again.
                var parentTask = new TransferTask
                {
                    TaskId = Guid.NewGuid().ToString(),
                    FileName = folderName,
                    LocalPath = localPath,
                    RemotePath = remoteParentId,
                    Type = TransferType.FolderUpload,
                    Status = TransferStatus.Pending,
                    TotalSize = totalSize,
                    CreateTime = DateTime.Now,
                    IsFolder = true,
                    FileTree = fileTree
                };

                // Started here directly rather than through StartTaskAsync, so the first run
                // neither waits on _uploadSemaphore nor passes the task validation.
                _tasks.Add(parentTask);
                NotifyTaskAdded(parentTask);

                // 开始上传文件夹
                await StartFolderUploadAsync(parentTask);
            });
        }

        /// <summary>
        /// 构建本地文件树结构
        /// </summary>
        private LocalFileNode? BuildFileTree(string localPath)
        {
            try
            {
                // A file path and a directory path produce the same node shape; the two Exists
                // checks decide which branch fills it.
                var name = Path.GetFileName(localPath);
                var isFile = File.Exists(localPath);
                var isDirectory = Directory.Exists(localPath) && !isFile;

                // FileId is a fresh GUID with local meaning only; CreateRemoteFolderStructureAsync
                // writes the remote id into RemotePath later.
                var node = new LocalFileNode
                {
                    FileId = Guid.NewGuid().ToString(),
                    FileName = name,
                    LocalPath = localPath,
                    IsDirectory = isDirectory
                };

                if (isFile)
                {
                    var fileInfo = new FileInfo(localPath);
                    node.FileSize = fileInfo.Length;
                    // The extension is stored lower-cased with its leading dot, as
                    // FileInfo.Extension returns it.
                    node.FileExtension = fileInfo.Extension.ToLower();
                }
                else
                {
                    // 获取子项并递归构建
                    var children = new List<LocalFileNode>();
                    long totalSize = 0;

                    // An exception while enumerating this directory, such as access denied, makes
                    // this node null; the parent then drops it and carries on with its other
                    // entries.
                    foreach (var item in Directory.EnumerateFileSystemEntries(localPath))
                    {
                        // 跳过隐藏文件和特殊文件
                        var itemName = Path.GetFileName(item);
                        // Names starting with a dot and the two Windows shell files are skipped at
                        // every depth. Everything below a dot-named folder is skipped with it.
                        if (itemName.StartsWith(".") ||
                            itemName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                            itemName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase))
                        {
                            continue; // 跳过隐藏文件和系统文件
                        }

                        // Recursion is depth-first with one call per entry; a null child is left
                        // out.
                        var childNode = BuildFileTree(item);
                        if (childNode != null)
                        {
                            children.Add(childNode);
                            totalSize += childNode.FileSize;
                        }
                    }

                    node.Children = children;
                    // Example: a folder holding a.txt of 10 bytes and sub/b.txt of 5 bytes gets
                    // sub = 5 and folder = 15.
                    node.FileSize = totalSize; // 文件夹大小=子项总和
                }

                return node;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 从文件节点树中递归获取所有文件（扁平化）
        /// </summary>
        /// <param name="node">文件节点</param>
        /// <returns>文件节点列表</returns>
        private List<LocalFileNode> GetAllFilesFromTree(LocalFileNode node)
        {
            var files = new List<LocalFileNode>();

            // Any non-directory node is a leaf, so a lone file passed as the root yields a
            // one-item list and an empty folder yields none.
            if (!node.IsDirectory)
            {
                files.Add(node);
            }
            else
            {
                // Children are read without a null check; BuildFileTree sets Children on every
                // directory node it returns.
                foreach (var child in node.Children)
                {
                    files.AddRange(GetAllFilesFromTree(child));
                }
            }

            return files;
        }

        /// <summary>
        /// 开始文件夹上传（简化版：直接创建所有远程文件夹并上传文件）
        /// </summary>
        private async Task StartFolderUploadAsync(TransferTask folderTask)
        {
            // Without a tree there is nothing to upload, so the task fails at once with no remote
            // calls.
            if (folderTask.FileTree == null)
            {
                folderTask.Status = TransferStatus.Failed;
                folderTask.ErrorMessage = "文件树为空";
                NotifyTaskUpdated(folderTask);
                return;
            }

            // 创建包含父任务暂停逻辑的CancellationTokenSource
            if (!_taskCancellationTokens.TryGetValue(folderTask.TaskId, out var cts))
            {
                // When StartTaskAsync called this, its source is already registered and is reused
                // here, so pausing the task cancels this run. A fresh source is created only on
                // the direct path from AddFolderUploadTaskAsync or a retry.
                cts = new CancellationTokenSource();
                _taskCancellationTokens[folderTask.TaskId] = cts;
            }

            // Set before the remote folders are created, so PauseTaskAsync accepts a pause during
            // that phase.
            folderTask.Status = TransferStatus.Running;
            folderTask.StartTime = DateTime.Now;
            NotifyTaskUpdated(folderTask);

            try
            {
                // 步骤1：创建所有远程文件夹
                await CreateRemoteFolderStructureAsync(folderTask.FileTree, folderTask.RemotePath, cts.Token);

                // 步骤2：上传所有文件
                var allFiles = GetAllFilesFromTree(folderTask.FileTree);
                // Files are split at 20 * 1024 * 1024 = 20,971,520 bytes; a file of exactly that
                // size counts as large.
                var smallFiles = allFiles.Where(f => f.FileSize < 20 * 1024 * 1024).ToList(); // 小文件 < 20MB
                var largeFiles = allFiles.Where(f => f.FileSize >= 20 * 1024 * 1024).ToList(); // 大文件 >= 20MB

                // 初始化进度跟踪（使用TransferredSize，而非废弃的UploadedBytes）
                long completedUploadedSize = 0; // 已完成文件的总大小

                // Serialises updates of completedUploadedSize and folderTask.TransferredSize
                // coming from parallel uploads and their progress handlers.
                var progressLock = new object();

                // Failed files are collected instead of thrown, so one bad file does not stop the
                // rest.
                var failedFilesList = new List<FailedUploadFile>();
                var failedFilesLock = new object();

                // 第1步：并行上传小文件（限制并发数为5）
                if (smallFiles.Any())
                {
                    // Independent of _uploadSemaphore: up to five small files of this folder
                    // upload at once, whatever other uploads are running.
                    var smallFileSemaphore = new SemaphoreSlim(5, 5); // 最多5个并发上传
                    var smallFileUploadTasks = new List<Task<(bool Success, LocalFileNode File, string? Error)>>();

                    // ✅ 为每个文件独立跟踪上传进度（解决并发时的覆盖问题）
                    var fileProgressDict = new ConcurrentDictionary<string, long>();
                    // Each file starts with an entry of 0, so TryUpdate in the progress handler
                    // has a value to compare against; entries are keyed by LocalPath.
                    foreach (var file in smallFiles)
                    {
                        fileProgressDict[file.LocalPath] = 0;
                    }

                    foreach (var file in smallFiles)
                    {
                        // 捕获当前file变量（避免闭包陷阱）
                        var currentFileNode = file;

                        // Passing cts.Token to Task.Run means a delegate that has not started when
                        // the token is cancelled never runs. Its task ends cancelled, which makes
                        // the WhenAll below throw.
                        var uploadTask = Task.Run(async () =>
                        {
                            // WaitAsync is outside the try, so a cancelled wait throws without
                            // calling Release and the semaphore count stays correct.
                            await smallFileSemaphore.WaitAsync(cts.Token);

                            try
                            {
                                // 确保远程路径不为空（复刻Dart的检查）
                                if (string.IsNullOrEmpty(currentFileNode.RemotePath))
                                {
                                    // An empty RemotePath means CreateRemoteFolderStructureAsync
                                    // did not reach this node, so the file is reported as failed
                                    // instead of being sent anywhere.
                                    return (false, currentFileNode, "目标文件夹ID为空");
                                }

                                // Inside Task.Run, Progress<T> captures no synchronization
                                // context, so reports are posted to the thread pool and can arrive
                                // after UploadFileAsync has returned.
                                var progress = new Progress<double>(percent =>
                                {
                                    // 更新当前文件的进度
                                    var currentFileProgress = (long)(currentFileNode.FileSize * percent / 100.0);
                                    // 文件完成后才到达的进度已计入已完成大小，不再记入
                                    if (!fileProgressDict.TryUpdate(currentFileNode.LocalPath, currentFileProgress, fileProgressDict.GetValueOrDefault(currentFileNode.LocalPath)))
                                    {
                                        // Reached when TryUpdate fails. Example: an 8 MB file at
                                        // 25 percent gives 2 MB. Once the file has finished, its
                                        // key is removed, GetValueOrDefault returns 0 and
                                        // TryUpdate fails, so the late report is dropped instead
                                        // of being counted twice.
                                        return;
                                    }

                                    // 计算总进度：已完成的文件总大小 + 所有文件正在上传的进度
                                    lock (progressLock)
                                    {
                                        // Example: 30 MB of finished files plus two files in
                                        // flight at 2 MB and 4 MB gives 36 MB.
                                        var totalUploadedSize = completedUploadedSize + fileProgressDict.Values.Sum();
                                        folderTask.TransferredSize = totalUploadedSize;
                                    }
                                    // Raised outside the lock, so a slow handler does not hold
                                    // back other uploads' progress updates.
                                    NotifyTaskUpdated(folderTask);
                                });

                                var result = await _uploadService.UploadFileAsync(
                                    currentFileNode.LocalPath,
                                    currentFileNode.RemotePath,
                                    progress,
                                    cts.Token);

                                // A failed result returns a tuple instead of throwing, so finally
                                // still releases the semaphore and the other files continue.
                                if (!result.Success)
                                {
                                    return (false, currentFileNode, result.ErrorMessage);
                                }

                                // Removing the in-flight entry and adding the full size happen in
                                // one locked step, so the total never counts this file both as in
                                // flight and as finished.
                                lock (progressLock)
                                {
                                    // 清理该文件的进度记录
                                    fileProgressDict.TryRemove(currentFileNode.LocalPath, out _);
                                    // 更新已完成文件的总大小
                                    completedUploadedSize += currentFileNode.FileSize;
                                    // ✅ 更新总进度（已完成文件 + 正在上传文件）
                                    folderTask.TransferredSize = completedUploadedSize + fileProgressDict.Values.Sum();
                                }

                                NotifyTaskUpdated(folderTask);
                                return (true, currentFileNode, null);
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation leaves the delegate and makes Task.WhenAll throw,
                                // which reaches the outer OperationCanceledException handler.
                                throw; // 重新抛出取消异常
                            }
                            catch (Exception ex)
                            {
                                // Other errors, such as a local file that has gone since the tree
                                // was built, become failed entries.
                                return (false, currentFileNode, ex.Message);
                            }
                            finally
                            {
                                smallFileSemaphore.Release();
                            }
                        }, cts.Token);

                        smallFileUploadTasks.Add(uploadTask);
                    }

                    // 等待所有小文件上传完成
                    var smallFileResults = await Task.WhenAll(smallFileUploadTasks);

                    // 收集失败的小文件
                    foreach (var result in smallFileResults)
                    {
                        // Runs after every small upload has settled; without cancellation each
                        // file appears in smallFileResults exactly once.
                        if (!result.Success)
                        {
                            // 收集失败信息，线程安全
                            lock (failedFilesLock)
                            {
                                failedFilesList.Add(new FailedUploadFile
                                {
                                    LocalPath = result.File.LocalPath,
                                    FileName = result.File.FileName,
                                    RemotePath = result.File.RemotePath,
                                    FileSize = result.File.FileSize,
                                    ErrorMessage = result.Error
                                });
                            }
                        }
                    }

                    // 小文件上传失败不阻止大文件上传，继续执行
                }

                // 第2步：串行上传大文件
                foreach (var file in largeFiles)
                {
                    // Checked before each large file. PauseTaskAsync and CancelTaskAsync set the
                    // status before cancelling, so this check sees the change between uploads.
                    if (folderTask.Status == TransferStatus.Paused || folderTask.Status == TransferStatus.Cancelled)
                    {
                        // Returning here skips the completion block; the finally still removes and
                        // disposes the token source.
                        return;
                    }

                    // 本文件开始前已完成的大小（文件完成后才到达的进度不会重复计入）
                    var doneBeforeFile = completedUploadedSize;
                    // foreach creates a new file variable on each pass, so each handler sees its
                    // own file even when it fires after the loop has moved on.
                    var progress = new Progress<double>(percent =>
                    {
                        // 计算当前文件的上传大小
                        var currentFileSize = (long)(file.FileSize * percent / 100.0);

                        // Example: 100 MB done and the current 50 MB file at 40 percent gives 120
                        // MB. A report that arrives after the file finished gives at most 150 MB,
                        // the same as the finished total.
                        lock (progressLock)
                        {
                            // 更新总进度 = 已完成文件总大小 + 当前文件进度
                            folderTask.TransferredSize = doneBeforeFile + currentFileSize;
                        }
                        NotifyTaskUpdated(folderTask);
                    });

                    try
                    {
                        var result = await _uploadService.UploadFileAsync(
                            file.LocalPath,
                            file.RemotePath,
                            progress,
                            cts.Token);

                        // 注意：取消上传会抛出OperationCanceledException，会被catch捕获
                        if (!result.Success)
                        {
                            // 收集失败信息
                            lock (failedFilesLock)
                            {
                                failedFilesList.Add(new FailedUploadFile
                                {
                                    LocalPath = file.LocalPath,
                                    FileName = file.FileName,
                                    RemotePath = file.RemotePath,
                                    FileSize = file.FileSize,
                                    ErrorMessage = result.ErrorMessage
                                });
                            }
                            // Moves on to the next large file; the failure is reported only once
                            // all files have been tried.
                            continue;
                        }

                        // The last progress report can arrive late or not at all, so the finished
                        // total is set directly here.
                        lock (progressLock)
                        {
                            // ✅ 更新已完成文件总大小（进度已经在progress回调中实时更新，这里只需要累加）
                            completedUploadedSize += file.FileSize;
                            // 确保总进度准确（已完成文件 + 最后文件的进度）
                            folderTask.TransferredSize = completedUploadedSize;
                        }

                        NotifyTaskUpdated(folderTask);
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // 重新抛出，让外层catch处理
                    }
                    catch (Exception ex)
                    {
                        // 收集失败信息
                        lock (failedFilesLock)
                        {
                            // Other exceptions are recorded per file, as on the small-file path.
                            failedFilesList.Add(new FailedUploadFile
                            {
                                LocalPath = file.LocalPath,
                                FileName = file.FileName,
                                RemotePath = file.RemotePath,
                                FileSize = file.FileSize,
                                ErrorMessage = ex.Message
                            });
                        }
                        continue;
                    }
                }

                // 完成
                if (folderTask.Status == TransferStatus.Paused || folderTask.Status == TransferStatus.Cancelled || folderTask.Status == TransferStatus.Failed)
                {
                    // Any of these statuses set while the loops ran is kept, and the method
                    // returns before the Failed and Completed updates below.
                    return;
                }
                
                // 检查是否有失败的文件
                if (failedFilesList.Count > 0)
                {
                    // 有失败文件，保存失败列表并标记为失败状态
                    folderTask.FailedFiles = failedFilesList;
                    // RetryFailedFolderUploadAsync reads this list back and uploads only these
                    // files, not the whole folder.
                    folderTask.Status = TransferStatus.Failed;
                    folderTask.ErrorMessage = $"{failedFilesList.Count} 个文件上传失败，点击重试继续上传失败的文件";
                    NotifyTaskUpdated(folderTask);
                    return;
                }
                
                // 全部成功
                folderTask.FailedFiles = null;
                // Clearing FailedFiles on success stops a later retry from sending old failures
                // again.
                folderTask.Status = TransferStatus.Completed;
                folderTask.CompleteTime = DateTime.Now;
                // Forced to TotalSize because progress values are truncated: (long)(size * percent
                // / 100.0) drops fractional bytes.
                folderTask.TransferredSize = folderTask.TotalSize;
                NotifyTaskCompleted(folderTask);
            }
            catch (OperationCanceledException)
            {
                // The status set before the cancel decides the outcome. PauseTaskAsync leaves
                // Paused; CancelTaskAsync, RemoveTask and SwitchUser cancellations end as
                // Cancelled.
                folderTask.Status = folderTask.Status == TransferStatus.Paused
                    ? TransferStatus.Paused
                    : TransferStatus.Cancelled;
                NotifyTaskUpdated(folderTask);
            }
            catch (Exception ex)
            {
                // Errors from CreateRemoteFolderStructureAsync end here, so one remote folder that
                // can be neither created nor found fails the whole task before any file is
                // uploaded.
                folderTask.Status = TransferStatus.Failed;
                folderTask.ErrorMessage = ex.Message;
                NotifyTaskUpdated(folderTask);
            }
            finally
            {
                // 清理CancellationTokenSource
                if (_taskCancellationTokens.TryRemove(folderTask.TaskId, out var removedCts))
                {
                    // The entry is removed by key alone. When StartTaskAsync owns the source, its
                    // own finally finds the entry gone and just disposes the source again, which
                    // CancellationTokenSource allows.
                    removedCts.Dispose();
                }
            }
        }

        /// <summary>
        /// 第一阶段：递归创建远程文件夹结构（复刻Dart的_createRemoteFolderStructure方法）
        /// </summary>
        private async Task CreateRemoteFolderStructureAsync(LocalFileNode node, string parentFolderId, CancellationToken cancellationToken = default)
        {
            // Cancellation is checked once per node on entry; the create and list calls below are
            // not given the token.
            cancellationToken.ThrowIfCancellationRequested();
            // 如果是文件，直接使用父文件夹ID（复刻Dart逻辑）
            if (!node.IsDirectory)
            {
                // A file node's RemotePath is set to the id of the remote folder it will be
                // uploaded into, which is what UploadFileAsync receives later.
                node.RemotePath = parentFolderId;
                return;
            }

            // 调用115 API创建文件夹（复刻Dart的_apiService.createFolder）
            var response = await _fileService.CreateFolderAsync(parentFolderId, node.FileName);

            // A failure and an empty id are handled the same way; only an error message naming an
            // existing folder leads to the lookup below.
            if (!response.Success || string.IsNullOrEmpty(response.Data))
            {
                // 检查是否是"文件夹已存在"的错误（复刻Dart的错误检查）
                bool isAlreadyExists =
                    (response.ErrorMessage?.Contains("已存在") ?? false) ||
                    (response.ErrorMessage?.Contains("already exists") ?? false);

                // Detection depends on the error text containing one of the two phrases; any other
                // wording is treated as a hard failure.
                if (isAlreadyExists)
                {
                    // 文件夹已存在，查找现有文件夹的ID（复刻Dart的查找逻辑）
                    var listResponse = await _fileService.GetFileListAsync(parentFolderId, 0, int.MaxValue);
                    if (listResponse.Success)
                    {
                        // The first directory whose name is equal under ordinal, case-sensitive
                        // comparison is reused, and its contents are merged with the local tree.
                        var existingFolder = listResponse.Data?.Files?.FirstOrDefault(f =>
                            f.FileName == node.FileName && f.IsDirectory);
                        if (existingFolder != null && !string.IsNullOrEmpty(existingFolder.FileId))
                        {
                            node.RemotePath = existingFolder.FileId;

                            // 递归处理子项（使用找到的文件夹ID）
                            foreach (var child in node.Children)
                            {
                                // Children are processed one after another, so a tree costs one
                                // remote call per folder, made in sequence.
                                await CreateRemoteFolderStructureAsync(child, existingFolder.FileId, cancellationToken);
                            }
                            return;
                        }
                    }

                    // Thrown when the folder is reported as existing but cannot be found in the
                    // listing; the message carries the server's error text.
                    throw new Exception($"创建远程文件夹失败: {node.FileName} ({response.ErrorMessage})");
                }

                // 其他错误
                throw new Exception($"创建远程文件夹失败: {node.FileName}");
            }


            // ✅ API直接返回文件夹ID，不需要再查询
            var remoteFolderId = response.Data;
            if (string.IsNullOrEmpty(remoteFolderId))
            {
                throw new Exception($"创建远程文件夹失败: {node.FileName} (API返回的文件夹ID为空)");
            }


            // 设置当前节点的远程路径（复刻Dart逻辑）
            node.RemotePath = remoteFolderId;

            // 递归处理所有子项（复刻Dart的递归逻辑）
            foreach (var child in node.Children)
            {
                // Depth-first: a folder's remote id exists before any of its children are created
                // under it.
                await CreateRemoteFolderStructureAsync(child, remoteFolderId, cancellationToken);
            }
        }

        /// <summary>
        /// 开始传输任务
        /// </summary>
        /// <param name="taskId">任务ID</param>
        public async Task StartTaskAsync(string taskId)
        {
            // GetTask can pull a finished task back from history, so starting an id that exists
            // only in history still finds it.
            var task = GetTask(taskId);
            if (task == null)
            {
                return;
            }
            
            // 检查是否有等待取消完成的旧 CTS
            if (_taskCancellationTokens.TryGetValue(taskId, out var existingCts))
            {
                // A registered source means another run exists. If it was cancelled, that run is
                // still unwinding and its finally will remove the entry; if it was not, a run is
                // active and this call returns without effect.
                if (existingCts.IsCancellationRequested)
                {
                    // 旧任务正在取消中，等待旧任务完成（最多等待 3 秒）
                    for (int i = 0; i < 30; i++)
                    {
                        // Polls every 100 ms up to 30 times, so a new run waits at most about 3
                        // seconds for the old run to clean up.
                        await Task.Delay(100);
                        if (!_taskCancellationTokens.ContainsKey(taskId))
                        {
                            break;
                        }
                    }
                    
                    // 如果超时，强制移除并继续
                    if (_taskCancellationTokens.ContainsKey(taskId))
                    {
                        // After the wait the old entry is removed by force; the old run's finally
                        // then finds a different source or none and leaves the map alone.
                        _taskCancellationTokens.TryRemove(taskId, out _);
                    }
                }
                else
                {
                    // 任务已在运行
                    return;
                }
            }

            // 只有待开始或已暂停的任务才能启动
            if (task.Status != TransferStatus.Pending && task.Status != TransferStatus.Paused)
            {
                // Running, Completed, Failed and Cancelled tasks are not started here;
                // RetryTaskAsync resets Status to Pending first.
                return;
            }

            // 验证任务完整性（防止从持久化恢复的不完整任务）
            if (task.Type == TransferType.Download)
            {
                // Mirrors the checks in LoadHistory, so a stored task with missing data fails with
                // a message instead of reaching the download service.
                if (string.IsNullOrEmpty(task.PickCode) && string.IsNullOrEmpty(task.FileId))
                {
                    var errorMsg = "下载任务缺少必要的下载信息 (PickCode 和 FileId 均为空)";
                    task.Status = TransferStatus.Failed;
                    task.ErrorMessage = errorMsg + " - 请重新添加下载任务";
                    NotifyTaskUpdated(task);
                    return;
                }
                if (string.IsNullOrEmpty(task.LocalPath))
                {
                    var errorMsg = "下载任务缺少本地保存路径";
                    task.Status = TransferStatus.Failed;
                    task.ErrorMessage = errorMsg;
                    NotifyTaskUpdated(task);
                    return;
                }
            }
            else if (task.Type == TransferType.FolderDownload)
            {
                // 文件夹下载：只需要文件夹ID和本地保存路径
                if (string.IsNullOrEmpty(task.RemotePath))
                {
                    var errorMsg = "文件夹下载任务缺少文件夹ID (RemotePath为空)";
                    task.Status = TransferStatus.Failed;
                    task.ErrorMessage = errorMsg + " - 请重新添加下载任务";
                    NotifyTaskUpdated(task);
                    return;
                }
                if (string.IsNullOrEmpty(task.LocalPath))
                {
                    var errorMsg = "下载任务缺少本地保存路径";
                    task.Status = TransferStatus.Failed;
                    task.ErrorMessage = errorMsg;
                    NotifyTaskUpdated(task);
                    return;
                }
            }
            else if (task.Type == TransferType.Upload || task.Type == TransferType.FolderUpload)
            {
                if (string.IsNullOrEmpty(task.LocalPath))
                {
                    var errorMsg = "上传任务缺少本地文件路径";
                    task.Status = TransferStatus.Failed;
                    task.ErrorMessage = errorMsg;
                    NotifyTaskUpdated(task);
                    return;
                }
                // Either a file or a folder passes this check, for both Upload and FolderUpload
                // tasks.
                if (!File.Exists(task.LocalPath) && !Directory.Exists(task.LocalPath))
                {
                    var errorMsg = $"本地文件或文件夹不存在: {task.LocalPath}";
                    task.Status = TransferStatus.Failed;
                    task.ErrorMessage = errorMsg;
                    NotifyTaskUpdated(task);
                    return;
                }
            }

            // 为每个任务创建独立的CancellationTokenSource
            var cts = new CancellationTokenSource();
            // Registered before the semaphore wait, so a task still waiting for a slot can already
            // be cancelled and is skipped by the check after the wait.
            _taskCancellationTokens[taskId] = cts;

            // 等待信号量（控制并发数）
            var semaphore = task.Type == TransferType.Download ? _downloadSemaphore : _uploadSemaphore;
            // No token is passed, so a cancelled task keeps its place until a slot frees and then
            // leaves at once. The semaphore is held in a local, so Release reaches this same
            // instance even if SetMaxConcurrent* replaced the field meanwhile.
            await semaphore.WaitAsync();

            try
            {
                // 再次确认状态（防止在等待过程中任务被取消）
                if (cts.Token.IsCancellationRequested)
                {
                    // Returning here still runs the finally, which releases the slot and removes
                    // this run's source.
                    return;
                }

                // Running is set only after a slot is granted, so tasks waiting for a slot stay
                // Pending, and PauseTaskAsync ignores them.
                task.Status = TransferStatus.Running;
                task.StartTime = DateTime.Now;
                NotifyTaskUpdated(task);
                

                try
                {


                    if (task.Type == TransferType.Download)
                    {
                        // DownloadTaskAsync throws when the service reports failure, so reaching
                        // the status check below means the service reported success.
                        await DownloadTaskAsync(task, cts.Token);
                    }
                    else if (task.Type == TransferType.Upload)
                    {
                        await UploadTaskAsync(task, cts.Token);
                    }
                    else if (task.Type == TransferType.FolderDownload)
                    {
                        // ✅ 文件夹下载：有已暂停的子任务时继续这些子任务并等它们结束，
                        // 否则下载整个文件夹（两者同时进行会重复写入同一文件）
                        var pausedSubTasks = _tasks.Where(t => t.ParentTaskId == task.TaskId && t.Status == TransferStatus.Paused).ToList();
                        // Resumes each paused child and awaits them all; each child takes its own
                        // download slot while this parent holds an upload slot.
                        await Task.WhenAll(pausedSubTasks.Select(subTask => StartTaskAsync(subTask.TaskId)));
                        // Example: 3 paused children are resumed, 2 complete and 1 fails, giving
                        // unfinished = 1; the exception makes the parent Failed in the catch
                        // below.
                        var unfinished = pausedSubTasks.Count(t => t.Status != TransferStatus.Completed);
                        if (unfinished > 0)
                        {
                            throw new Exception($"{unfinished} 个文件未完成下载");
                        }
                        else if (pausedSubTasks.Count == 0)
                        {
                            // 遍历文件夹内容并下载所有文件
                            var folderResponse = await _fileService.GetFileListAsync(task.RemotePath, 0, int.MaxValue);
                            // With no paused children the folder is listed again and downloaded
                            // through StartFolderDownloadAsync, which reuses this run's token
                            // source.
                            if (!folderResponse.Success || folderResponse.Data == null)
                            {
                                throw new Exception($"无法获取文件夹内容: {folderResponse.ErrorMessage}");
                            }
                            var folderContent = folderResponse.Data.Files;
                            // StartFolderDownloadAsync skips files already present with the
                            // expected size, so a restart does not fetch them again.
                            await StartFolderDownloadAsync(task, folderContent, task.LocalPath);
                        }
                    }
                    else if (task.Type == TransferType.FolderUpload)
                    {
                        // ✅ 文件夹上传：先启动所有已暂停的子任务
                        foreach (var subTask in _tasks.Where(t => t.ParentTaskId == task.TaskId && t.Status == TransferStatus.Paused).ToList())
                        {
                            // Children are started without awaiting, so the folder upload below
                            // runs alongside them.
                            _ = StartTaskAsync(subTask.TaskId); // 异步启动，不等待
                        }

                        // 然后开始上传文件夹
                        await StartFolderUploadAsync(task);
                    }

                    // 检查任务是否被暂停/取消/失败（finally块会处理Token清理）
                    // 注意：必须维护暂停/取消/失败任务的状态，不能覆盖为Completed
                    if (task.Status == TransferStatus.Paused || task.Status == TransferStatus.Cancelled || task.Status == TransferStatus.Failed)
                    {
                        // 状态已经是Paused/Cancelled/Failed，直接返回（不覆盖为Completed）
                        return;
                    }

                    // 传输完成
                    task.Status = TransferStatus.Completed;
                    // Speed is cleared so the list does not keep showing the last rate of a
                    // finished task.
                    task.Speed = 0;
                    task.CompleteTime = DateTime.Now;

                    NotifyTaskCompleted(task);

                    // 如果是下载任务，处理待处理的SHA1任务
                    if (task.Type == TransferType.Download)
                    {
                        // A successful download releases its SHA1 here so queued duplicates are
                        // copied from the finished file; the finally below handles the
                        // unsuccessful cases.
                        ProcessPendingSHA1Tasks(task);
                    }

                    // 添加到历史记录（finally块会处理Token清理）
                    AddToHistory(task);
                }
                catch (OperationCanceledException)
                {
                    // finally块会处理Token清理
                }
                catch (Exception ex)
                {
                    // 如果任务已被暂停或取消，保持该状态
                    if (task.Status == TransferStatus.Paused || task.Status == TransferStatus.Cancelled)
                    {
                        // Any exception raised after a pause or cancel, such as the one
                        // DownloadTaskAsync throws when the service returns false, leaves the
                        // status the canceller set.
                        return;
                    }
                    
                    // Only here does the task become Failed; RetryTaskAsync is the path back to
                    // Pending.
                    task.Status = TransferStatus.Failed;
                    task.Speed = 0;
                    task.ErrorMessage = ex.Message;
                    NotifyTaskUpdated(task);
                    
                    // finally块会处理Token清理
                }
            }
            finally
            {
                
                // 清理CancellationTokenSource（只清理自己的Token，避免误删新任务的Token）
                if (_taskCancellationTokens.TryGetValue(taskId, out var currentCts))
                {
                    // The identity check leaves a newer run's source in place: if StartTaskAsync
                    // was called again after a forced removal, that run's entry is not this cts.
                    if (currentCts == cts)
                    {
                        _taskCancellationTokens.TryRemove(taskId, out _);
                    }
                }
                
                // 释放当前任务的CancellationTokenSource
                cts.Dispose();

                // 未完成的下载任务释放SHA1占用，使等待中的相同SHA1任务继续
                if (task.Type == TransferType.Download && task.Status != TransferStatus.Completed)
                {
                    // Example: download A with hash X is paused while B waits on X. This release
                    // restarts B as its own download, because A has no complete file to copy.
                    ProcessPendingSHA1Tasks(task);
                }
                
                // Released in finally, so every path that acquired the slot gives it back exactly
                // once, including the early return after the wait.
                semaphore.Release();
            }
        }

        /// <summary>
        /// 暂停传输任务
        /// </summary>
        /// <param name="taskId">任务ID</param>
        public Task PauseTaskAsync(string taskId)
        {
            // GetTask can move a history entry into _tasks even when nothing ends up paused.
            var task = GetTask(taskId);
            if (task == null)
            {
                return Task.CompletedTask;
            }
            // With no registered source the task is not running. The loop calls GetTask for each
            // registered id; its only effect is to move any of those ids still in history into
            // _tasks.
            if (!_taskCancellationTokens.TryGetValue(taskId, out var cts))
            {
                foreach (var entry in _taskCancellationTokens)
                {
                    GetTask(entry.Key);
                }
                return Task.CompletedTask;
            }
            // Tasks waiting for a slot are still Pending, so they cannot be paused here;
            // CancelTaskAsync does act on them.
            if (task.Status != TransferStatus.Running)
            {
                return Task.CompletedTask;
            }

            // 设置为暂停状态
            task.Status = TransferStatus.Paused;
            task.Speed = 0;

            // ✅ 如果是文件夹任务（包括文件夹下载和文件夹上传），同时暂停所有子任务
            if (task.Type == TransferType.FolderDownload || task.Type == TransferType.FolderUpload)
            {
                // Children are paused by id. A child that is not running returns early from its
                // own call, and the returned Tasks are already complete, so nothing is lost by not
                // awaiting them.
                foreach (var subTask in _tasks.Where(t => t.ParentTaskId == taskId).ToList())
                {
                    PauseTaskAsync(subTask.TaskId);
                }
            }
            // Cancel comes after Status = Paused and after the children were paused, so every
            // catch block that sees the cancellation reads Paused.
            cts.Cancel();
            NotifyTaskUpdated(task);
            MarkDirty(); // 将 isDirty 设为 true，供后台自动保存使用

            // 立即落盘，防止因为彻底杀进程造成内存状态丢失
            _ = Task.Run(() =>
            {
                try
                {
                    // The save runs on the thread pool so the caller is not blocked; the dirty
                    // flag set above also makes the next autosave tick write again.
                    SaveAllTasks();
                }
                catch (Exception)
                {
                }
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// 取消传输任务
        /// </summary>
        /// <param name="taskId">任务ID</param>
        public Task CancelTaskAsync(string taskId)
        {
            var task = GetTask(taskId);
            if (task != null)
            {
                // Status is set before any cancellation so the run's catch blocks record
                // Cancelled. This happens whatever the previous status was, Completed included.
                task.Status = TransferStatus.Cancelled;
                task.Speed = 0;

                // 取消进行中的传输
                if (_taskCancellationTokens.TryGetValue(taskId, out var cts))
                {
                    // A task with no registered source, such as one queued on a SHA1, paused or
                    // finished, is only relabelled and cleaned up.
                    cts.Cancel();
                }

                // 删除断点续传数据和临时文件（复刻Dart的逻辑）
                if (task.Type == TransferType.Download || task.Type == TransferType.FolderDownload)
                {
                    try
                    {
                        var resumeDataStore = new DownloadResumeDataStore();
                        // Resume data is keyed by task id; for a folder task the children keep
                        // their own ids and are not touched here.
                        resumeDataStore.Delete(taskId);

                        // 删除已下载的临时文件（不完整的下载文件）
                        if (File.Exists(task.LocalPath))
                        {
                            // For a folder task LocalPath is a directory, so File.Exists is false
                            // and the folder's downloaded files remain.
                            File.Delete(task.LocalPath);
                        }

                        // 删除临时目录（分块下载的临时文件）
                        var tempDir = Path.Combine(Path.GetDirectoryName(task.LocalPath) ?? "",
                            "." + Path.GetFileName(task.LocalPath) + ".temp");
                        // Example: LocalPath D:\dl\a.mp4 gives the chunk folder D:\dl\.a.mp4.temp.
                        if (Directory.Exists(tempDir))
                        {
                            // Errors from any delete are ignored by the catch below, and the SHA1
                            // release after it still runs.
                            Directory.Delete(tempDir, recursive: true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // 释放SHA1引用，等待同内容的任务不再被搁置
                    ProcessPendingSHA1Tasks(task);
                }

                // Raised after cleanup, so listeners see Cancelled once files have been removed.
                NotifyTaskUpdated(task);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 重试传输任务
        /// </summary>
        /// <param name="taskId">任务ID</param>
        public async Task RetryTaskAsync(string taskId)
        {
            var task = GetTask(taskId);
            if (task != null)
            {
                // 文件夹上传且有失败文件时，只重试失败的文件
                if (task.Type == TransferType.FolderUpload && task.HasFailedFiles)
                {
                    // Folder uploads with recorded failures retry only those files and do not pass
                    // through StartTaskAsync or its semaphore.
                    await RetryFailedFolderUploadAsync(task);
                    return;
                }

                // Any other retry restarts the whole task; it then follows the same path as a
                // fresh start.
                task.Status = TransferStatus.Pending;
                task.ErrorMessage = null;
                await StartTaskAsync(taskId);
            }
        }

        /// <summary>
        /// 重试文件夹上传中失败的文件
        /// </summary>
        private async Task RetryFailedFolderUploadAsync(TransferTask folderTask)
        {
            // An empty or missing list does nothing, and the status stays as it was.
            if (folderTask.FailedFiles == null || folderTask.FailedFiles.Count == 0)
            {
                return;
            }

            // Reuses a registered source if there is one, so PauseTaskAsync and CancelTaskAsync
            // can stop the retry.
            if (!_taskCancellationTokens.TryGetValue(folderTask.TaskId, out var cts))
            {
                cts = new CancellationTokenSource();
                _taskCancellationTokens[folderTask.TaskId] = cts;
            }

            folderTask.Status = TransferStatus.Running;
            folderTask.ErrorMessage = null;
            NotifyTaskUpdated(folderTask);

            var failedFilesList = new List<FailedUploadFile>();
            // Copies the list, so building the new failure list cannot change the one being
            // retried.
            var filesToRetry = folderTask.FailedFiles.ToList();

            try
            {
                // 已完成部分 = 总大小 - 失败文件大小
                long failedSize = filesToRetry.Sum(f => f.FileSize);
                // Example: a 100 MB folder with 30 MB in failed files starts the retry at 70 MB,
                // counting everything else as already uploaded.
                long baseSize = folderTask.TotalSize - failedSize;

                // At most five retries run in parallel, the same limit as the first small-file
                // pass, with large and small files mixed.
                var semaphore = new SemaphoreSlim(5, 5); // 最多5个并发上传
                var retryTasks = new List<Task<(bool Success, FailedUploadFile File, string? Error)>>();
                var progressLock = new object();
                long currentProgressSize = baseSize;

                foreach (var failedFile in filesToRetry)
                {
                    var currentFile = failedFile;
                    // RetryCount is incremented on the shared FailedUploadFile object before the
                    // attempt, so the count carries into the new failure list below.
                    currentFile.RetryCount++;

                    var retryTask = Task.Run(async () =>
                    {
                        // The same wait-outside-try pattern as the first pass: a cancelled wait
                        // throws without releasing.
                        await semaphore.WaitAsync(cts.Token);

                        try
                        {
                            var progress = new Progress<double>(percent =>
                            {
                                var currentFileProgress = (long)(currentFile.FileSize * percent / 100.0);
                                lock (progressLock)
                                {
                                    // Example: a 70 MB base and a 10 MB file at 50 percent reports
                                    // 75 MB.
                                    folderTask.TransferredSize = currentProgressSize + currentFileProgress;
                                }
                                NotifyTaskUpdated(folderTask);
                            });

                            // Uploads to the RemotePath recorded when the file failed. The remote
                            // folders are not created again, so the ids from the first run have to
                            // still exist.
                            var result = await _uploadService.UploadFileAsync(
                                currentFile.LocalPath,
                                currentFile.RemotePath,
                                progress,
                                cts.Token);

                            if (!result.Success)
                            {
                                // A failure returns a tuple, so the other retries keep going.
                                return (false, currentFile, result.ErrorMessage);
                            }

                            lock (progressLock)
                            {
                                // Each finished file adds its full size to the shared base under
                                // the lock.
                                currentProgressSize += currentFile.FileSize;
                                folderTask.TransferredSize = currentProgressSize;
                            }

                            NotifyTaskUpdated(folderTask);
                            return (true, currentFile, null);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            return (false, currentFile, ex.Message);
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    }, cts.Token);

                    retryTasks.Add(retryTask);
                }

                // Task.WhenAll returns results in the same order as filesToRetry.
                foreach (var result in await Task.WhenAll(retryTasks))
                {
                    if (!result.Success)
                    {
                        // A new entry keeps the incremented RetryCount and the latest error
                        // message.
                        failedFilesList.Add(new FailedUploadFile
                        {
                            LocalPath = result.File.LocalPath,
                            FileName = result.File.FileName,
                            RemotePath = result.File.RemotePath,
                            FileSize = result.File.FileSize,
                            ErrorMessage = result.Error,
                            RetryCount = result.File.RetryCount
                        });
                    }
                }

                if (failedFilesList.Count > 0)
                {
                    // Storing the new list means the next retry covers only what still failed.
                    // Example: of 5 retried files 3 succeed, and the list shrinks to 2.
                    folderTask.FailedFiles = failedFilesList;
                    folderTask.Status = TransferStatus.Failed;
                    folderTask.ErrorMessage = $"{failedFilesList.Count} 个文件上传失败，点击重试继续上传";
                    NotifyTaskUpdated(folderTask);
                    return;
                }

                // 全部成功
                folderTask.FailedFiles = null;
                folderTask.Status = TransferStatus.Completed;
                folderTask.CompleteTime = DateTime.Now;
                folderTask.TransferredSize = folderTask.TotalSize;
                NotifyTaskCompleted(folderTask);
            }
            catch (OperationCanceledException)
            {
                // Paused is kept; any other cancellation ends as Cancelled, as in the first upload
                // pass.
                folderTask.Status = folderTask.Status == TransferStatus.Paused
                    ? TransferStatus.Paused
                    : TransferStatus.Cancelled;
                NotifyTaskUpdated(folderTask);
            }
            catch (Exception ex)
            {
                folderTask.Status = TransferStatus.Failed;
                folderTask.ErrorMessage = ex.Message;
                NotifyTaskUpdated(folderTask);
            }
            finally
            {
                // 清理CancellationTokenSource
                if (_taskCancellationTokens.TryRemove(folderTask.TaskId, out var removedCts))
                {
                    removedCts.Dispose();
                }
            }
        }

        /// <summary>
        /// 执行单文件下载
        /// </summary>
        private async Task DownloadTaskAsync(TransferTask task, CancellationToken cancellationToken)
        {
            // The service gets a FileNode rebuilt from the task's stored fields; its Sha1 is not
            // set.
            var fileNode = new FileNode
            {
                FileName = task.FileName,
                PickCode = task.PickCode,
                FileId = task.FileId,
                FileSize = task.TotalSize
            };

            // Each report overwrites TotalSize with the service's total, so the size stored from
            // the remote listing is replaced by what the download reports.
            var success = await _downloadService.DownloadFileAsync(
                fileNode,
                task.LocalPath,
                (transferred, total, speed) =>
                {
                    task.TransferredSize = transferred;
                    task.TotalSize = total;
                    task.Speed = speed;
                    NotifyTaskUpdated(task);
                },
                cancellationToken);

            if (!success)
            {
                // A false result becomes an exception, so StartTaskAsync's catch can mark the task
                // Failed, or keep Paused or Cancelled when the canceller set them first.
                throw new Exception("下载失败 - 请查看详细错误信息或重试");
            }
            // Sets the bar to full after success even if the last report fell short.
            task.TransferredSize = task.TotalSize;
        }

        /// <summary>
        /// 执行单文件上传
        /// </summary>
        private async Task UploadTaskAsync(TransferTask task, CancellationToken cancellationToken)
        {
            // These three locals, captured by the progress handler, hold the baseline from which
            // speed is measured.
            var lastProgressTime = DateTime.Now;
            long lastTransferredSize = 0;
            bool needsBaselineReset = true;

            var progress = new Progress<double>(percent =>
            {
                var now = DateTime.Now;
                // Example: a TotalSize of 100 MB at 12.5 percent gives 12.5 MB as currentSize.
                var currentSize = (long)(task.TotalSize * percent / 100.0);
                var lastPercent = task.TotalSize > 0 ? (double)lastTransferredSize / task.TotalSize * 100.0 : 0.0;
                // percentDelta is the jump since the last baseline. Speed is measured only above
                // 10 percent and for jumps under 50 points; other reports reset the baseline and
                // leave Speed as it was.
                var percentDelta = percent - lastPercent;

                // 跳过哈希计算阶段和进度跳变，避免速度异常
                if (percent > 10 && percentDelta < 50)
                {
                    // The first report inside the window only sets the baseline, so a speed needs
                    // two in-window reports.
                    if (needsBaselineReset)
                    {
                        needsBaselineReset = false;
                        lastProgressTime = now;
                        lastTransferredSize = currentSize;
                    }
                    else
                    {
                        var elapsedSeconds = (now - lastProgressTime).TotalSeconds;
                        // Updates less than 0.1 s apart keep the old baseline, which avoids
                        // dividing by tiny intervals. Example: 8 MB more after 1 s gives 8 MB/s.
                        if (elapsedSeconds > 0.1)
                        {
                            var bytesDelta = currentSize - lastTransferredSize;
                            if (bytesDelta > 0)
                            {
                                // A zero or negative delta keeps the previous speed but still
                                // moves the baseline forward.
                                task.Speed = bytesDelta / elapsedSeconds;
                            }
                            lastProgressTime = now;
                            lastTransferredSize = currentSize;
                        }
                    }
                }
                else
                {
                    // Outside the window (10 percent or less, or a jump of 50 points or more) the
                    // baseline moves to this report and measuring restarts with the next in-window
                    // report.
                    lastProgressTime = now;
                    lastTransferredSize = currentSize;
                    needsBaselineReset = true;
                }

                // 进度只增不减
                if (currentSize >= task.TransferredSize)
                {
                    // Reports below the stored value are ignored, so the progress this handler
                    // shows does not go backwards.
                    task.TransferredSize = currentSize;
                }
                // Every report is forwarded, including ones that did not change the size.
                NotifyTaskUpdated(task);
            });

            // Passes the known SHA1 and the task id to the upload service along with the path, the
            // target folder, the progress handler and the token.
            var result = await _uploadService.UploadFileAsync(task.LocalPath, task.RemotePath, progress, cancellationToken, task.FileSHA1, task.TaskId);

            // Logs and a returned SHA1 are copied before the success check, so a failed attempt
            // still keeps them on the task.
            if (result.Data != null)
            {
                task.UploadLogs = result.Data.UploadLogs;
                if (!string.IsNullOrEmpty(result.Data.FileSHA1))
                {
                    task.FileSHA1 = result.Data.FileSHA1;
                }
            }

            if (!result.Success || result.Data == null)
            {
                throw new Exception(result.ErrorMessage ?? "上传失败");
            }

            // The service's final sizes replace the ones derived from progress.
            task.TotalSize = result.Data.FileSize;
            task.TransferredSize = result.Data.UploadedBytes;

            if (result.Data.Status == UploadStatus.QuickUploaded)
            {
                // A quick upload is flagged and its speed zeroed; the check below still accepts it
                // as a finished status.
                task.IsQuickUpload = true;
                task.Speed = 0;
                NotifyTaskUpdated(task);
            }

            if (result.Data.Status != UploadStatus.Completed && result.Data.Status != UploadStatus.QuickUploaded)
            {
                // Any status other than Completed or QuickUploaded counts as a failure even when
                // Success was true.
                throw new Exception($"上传未完成，状态: {result.Data.Status}");
            }
        }

        /// <summary>
        /// 从持久化存储中加载历史记录
        /// </summary>
        private void LoadHistory()
        {
            // Any exception from reading or parsing is swallowed, leaving whatever had been loaded
            // up to that point.
            try
            {
                if (File.Exists(_historyFilePath))
                {
                    // The lock is taken only when the file exists; a missing file leaves both
                    // lists as they were.
                    lock (_historyLock)
                    {
                        var json = File.ReadAllText(_historyFilePath);
                        // Newtonsoft maps the JSON array back to TransferTask objects; content
                        // that parses to null changes nothing.
                        var tasks = JsonConvert.DeserializeObject<List<TransferTask>>(json);
                        if (tasks != null)
                        {
                            // Clears history but not _tasks; SwitchUser clears _tasks itself
                            // before calling this.
                            _historyTasks.Clear();

                            foreach (var task in tasks)
                            {
                                // 验证任务完整性
                                var isValid = true;
                                var invalidReasons = new List<string>();

                                // These checks match StartTaskAsync's, so bad records are marked
                                // here instead of failing on their first start.
                                if (task.Type == TransferType.Download)
                                {
                                    if (string.IsNullOrEmpty(task.PickCode) && string.IsNullOrEmpty(task.FileId))
                                    {
                                        invalidReasons.Add("缺少 PickCode 和 FileId");
                                        isValid = false;
                                    }
                                    if (string.IsNullOrEmpty(task.LocalPath))
                                    {
                                        invalidReasons.Add("缺少 LocalPath");
                                        isValid = false;
                                    }
                                }
                                else if (task.Type == TransferType.FolderDownload)
                                {
                                    if (string.IsNullOrEmpty(task.RemotePath))
                                    {
                                        invalidReasons.Add("缺少 RemotePath（文件夹ID）");
                                        isValid = false;
                                    }
                                    if (string.IsNullOrEmpty(task.LocalPath))
                                    {
                                        invalidReasons.Add("缺少 LocalPath");
                                        isValid = false;
                                    }
                                }
                                else if (task.Type == TransferType.Upload || task.Type == TransferType.FolderUpload)
                                {
                                    if (string.IsNullOrEmpty(task.LocalPath))
                                    {
                                        invalidReasons.Add("缺少 LocalPath");
                                        isValid = false;
                                    }
                                    else
                                    {
                                        // 修复上传任务的TotalSize（兼容旧版本保存的0值）
                                        if (task.TotalSize == 0)
                                        {
                                            // Example: an upload record saved with TotalSize 0
                                            // whose file now has 5,000 bytes gets TotalSize 5,000;
                                            // if the file is missing the size stays 0.
                                            try
                                            {
                                                if (File.Exists(task.LocalPath))
                                                {
                                                    var fileInfo = new FileInfo(task.LocalPath);
                                                    task.TotalSize = fileInfo.Length;
                                                }
                                            }
                                            catch
                                            {
                                                // 忽略文件访问错误
                                            }
                                        }
                                    }
                                }

                                // 任务数据不完整，标记为失败
                                if (!isValid)
                                {
                                    // Invalid records are kept as Failed with their reasons
                                    // listed, so the user can see and remove them.
                                    task.Status = TransferStatus.Failed;
                                    task.ErrorMessage = "任务数据不完整: " + string.Join(", ", invalidReasons) + " - 请重新添加任务";
                                }

                                // 将状态为Completed但传输不完整的任务标记为Paused（可恢复）
                                if (task.Status == TransferStatus.Completed && task.TransferredSize < task.TotalSize)
                                {
                                    // 对于上传任务，如果 TransferredSize 未记录则视为已完成（兼容旧版本保存的数据）
                                    if ((task.Type == TransferType.Upload || task.Type == TransferType.FolderUpload) && task.TransferredSize == 0 && task.TotalSize > 0)
                                    {
                                        // 旧版本上传任务完成时可能未设置 TransferredSize，导致进度条显示为 0
                                        task.TransferredSize = task.TotalSize;
                                    }
                                    else
                                    {
                                        // Example: a download saved as Completed with 40 of 100
                                        // bytes becomes Paused, while an upload saved as Completed
                                        // with 0 of 100 bytes counts as finished and gets
                                        // TransferredSize 100.
                                        task.Status = TransferStatus.Paused;
                                    }
                                }
                                else if (task.Status == TransferStatus.Running)
                                {
                                    // 之前运行中的任务应恢复为暂停状态
                                    task.Status = TransferStatus.Paused;
                                }
                                else if (task.Status == TransferStatus.Pending && task.TransferredSize > 0)
                                {
                                    // Pending但有传输记录的任务，应恢复为暂停状态（由传输引擎自行判断是否继续）
                                    task.Status = TransferStatus.Paused;
                                }
                                else if (task.Status == TransferStatus.Failed && string.IsNullOrEmpty(task.ErrorMessage))
                                {
                                    // 确保失败任务有错误信息
                                    task.ErrorMessage = "传输失败";
                                }

                                // ⚡ 重置速度为 0（已完成、暂停或失败的任务）
                                if (task.Status != TransferStatus.Running && task.Speed > 0)
                                {
                                    // Running records become Paused above, so no loaded task keeps
                                    // a stale speed.
                                    task.Speed = 0;
                                }

                                // ⚠️ 关键修复：若相同任务 ID 已存在，判断是否用加载的版本更新
                                var existingTask = _historyTasks.FirstOrDefault(t => t.TaskId == task.TaskId);
                                // Duplicate ids within the file are merged, so each id appears
                                // once in _historyTasks.
                                if (existingTask != null)
                                {
                                    // 如果加载的任务状态更终结（Completed vs Running/Pending），则更新
                                    bool shouldUpdate = false;
                                    // Precedence: Completed beats any other status, Paused beats
                                    // Failed or Pending, and Pending beats Failed; for any other
                                    // pair the record read first is kept.
                                    if (task.Status == TransferStatus.Completed && existingTask.Status != TransferStatus.Completed)
                                    {
                                        shouldUpdate = true;
                                    }
                                    else if (task.Status == TransferStatus.Paused && (existingTask.Status == TransferStatus.Failed || existingTask.Status == TransferStatus.Pending))
                                    {
                                        // ✅ 重要修复：刚才记录的暂停状态应该覆盖 Pending 或 Failed 状态
                                        shouldUpdate = true;
                                    }
                                    else if (task.Status == TransferStatus.Pending && existingTask.Status == TransferStatus.Failed)
                                    {
                                        shouldUpdate = true;
                                    }

                                    
                                    if (shouldUpdate)
                                    {
                                        // Replacing moves the task to the end of the list, which
                                        // matters for trimming in AddToHistory, since that removes
                                        // from the front.
                                        _historyTasks.Remove(existingTask);
                                        _historyTasks.Add(task);
                                    }
                                }
                                else
                                {
                                    // 添加到列表中
                                    _historyTasks.Add(task);
                                }
                            }
                            
                            // 将未完成的任务恢复到任务列表中（统一为暂停状态）
                            foreach (var task in _historyTasks.Where(t => t.Status == TransferStatus.Paused || t.Status == TransferStatus.Pending).ToList())
                            {
                                // Example: records that load as Completed, Paused and Failed give
                                // one active Paused task, while the Completed and Failed ones stay
                                // in history.
                                if (task.Status == TransferStatus.Pending)
                                {
                                    // Pending records with no progress also become Paused here;
                                    // nothing in this method starts them, and the user resumes
                                    // them through StartTaskAsync.
                                    task.Status = TransferStatus.Paused;
                                }
                                _historyTasks.Remove(task);
                                _tasks.Add(task);
                                // In the constructor this raises to no handlers; during
                                // SwitchUser, handlers run while _historyLock is held.
                                NotifyTaskAdded(task);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 保存历史记录到持久化存储
        /// </summary>
        private void SaveHistory()
        {
            // Writes only _historyTasks, replacing the file that SaveAllTasks also writes. Active
            // tasks are written back at the next SaveAllTasks, which the dirty flag set by the
            // preceding notification brings about.
            try
            {
                lock (_historyLock)
                {
                    var json = JsonConvert.SerializeObject(_historyTasks, Formatting.Indented);
                    // WriteAllText replaces the whole file in one call; any error is swallowed.
                    File.WriteAllText(_historyFilePath, json);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 保存所有任务（正在进行的任务和历史记录）
        /// 应用退出时调用，确保所有任务都被保留
        /// </summary>
        public void SaveAllTasks()
        {
            try
            {
                // C# lock is re-entrant, so RemoveTask, RemoveCompletedTasks,
                // RemoveAllFinishedTasks and SwitchUser can call this while already holding
                // _historyLock.
                lock (_historyLock)
                {
                    // ⚠️ 关键修复：先处理现有的历史任务，保留用户操作的结果
                    // 将历史中不在 _tasks 里的任务先添加到结果列表
                    var allTasksToSave = new List<TransferTask>();
                    
                    // 创建 _tasks 中任务 ID 的集合，用于快速查找
                    var activeTaskIds = _tasks.Select(t => t.TaskId).ToHashSet();
                    
                    // 添加历史中不在 _tasks 中的任务（这些已经被用户操作过）
                    foreach (var histTask in _historyTasks)
                    {
                        // A task that appears in both lists is written once, from _tasks, so the
                        // active copy's status wins.
                        if (!activeTaskIds.Contains(histTask.TaskId))
                        {
                            allTasksToSave.Add(histTask);
                        }
                    }
                    
                    // 添加 _tasks 中的所有任务（这些是当前活跃的任务）
                    // 但需要保留被 PauseTaskAsync 改过状态的任务
                    foreach (var task in _tasks)
                    {
                        // 如果是关闭/结束传输引擎时的保存，将正在运行的任务强制视为暂停
                        if (_isShutdownSave && task.Status == TransferStatus.Running)
                        {
                            // This changes the live task objects, not only the saved copy.
                            task.Status = TransferStatus.Paused;
                            task.Speed = 0;
                        }

                        allTasksToSave.Add(task);
                    }
                    
                    // 限制最多1000条任务记录
                    if (allTasksToSave.Count > 1000)
                    {
                        // History entries come first in the list, so the oldest history is dropped
                        // first. Example: 950 history entries plus 80 active ones make 1030, and
                        // the first 30 history entries are cut.
                        allTasksToSave.RemoveRange(0, allTasksToSave.Count - 1000);
                    }
                    
                    var json = JsonConvert.SerializeObject(allTasksToSave, Formatting.Indented);
                    // Written while the lock is held, so AddToHistory or SwitchUser cannot change
                    // the lists during serialisation.
                    File.WriteAllText(_historyFilePath, json);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 退出时强制保存所有运行中的任务为暂停状态
        /// </summary>
        public void SaveAllTasksForShutdown()
        {
            // SaveAllTasks reads the flag, and finally resets it, so later saves keep Running
            // tasks as they are.
            _isShutdownSave = true;
            try
            {
                SaveAllTasks();
            }
            finally
            {
                _isShutdownSave = false;
            }
        }

        /// <summary>
        /// 添加任务到历史记录
        /// </summary>
        /// <param name="task">传输任务</param>
        private void AddToHistory(TransferTask task)
        {
            try
            {
                lock (_historyLock)
                {
                    // 检查是否已存在相同任务
                    var existingTask = _historyTasks.FirstOrDefault(t => t.TaskId == task.TaskId);
                    // Re-adding an existing id replaces the entry and moves it to the end, so it
                    // counts as newest for trimming.
                    if (existingTask != null)
                    {
                        // 移除旧的，添加新的（更新状态）
                        _historyTasks.Remove(existingTask);
                        _historyTasks.Add(task);
                    }
                    else
                    {
                        // 添加新任务
                        _historyTasks.Add(task);
                    }

                    // 限制最多1000条任务记录
                    if (_historyTasks.Count > 1000)
                    {
                        // Example: 1003 entries give removeCount 3, and the three oldest entries
                        // by insertion are removed.
                        var removeCount = _historyTasks.Count - 1000;
                        _historyTasks.RemoveRange(0, removeCount);
                    }
                }
                // Called after the lock is released; SaveHistory takes the lock again for the
                // write.
                SaveHistory();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取历史文件列表
        /// </summary>
        /// <returns>历史文件记录列表</returns>
        public List<TransferTask> GetHistory()
        {
            lock (_historyLock)
            {
                // Newest first, using CreateTime for entries that never completed; the result is a
                // new list holding the same task objects.
                return _historyTasks.OrderByDescending(t => t.CompleteTime ?? t.CreateTime).ToList();
            }
        }

        /// <summary>
        /// 移除已完成任务（支持批量）
        /// </summary>
        /// <param name="taskIds">任务ID列表</param>
        public void RemoveCompletedTasks(List<string> taskIds)
        {
            // No status is checked: each given id is dropped from both lists, nothing is cancelled
            // and no files are deleted.
            lock (_historyLock)
            {
                // 从内存列表中移除
                foreach (var taskId in taskIds)
                {
                    var task = _tasks.FirstOrDefault(t => t.TaskId == taskId);
                    if (task != null)
                    {
                        _tasks.Remove(task);
                    }
                }

                // 从磁盘历史记录中移除
                foreach (var taskId in taskIds)
                {
                    var task = _historyTasks.FirstOrDefault(t => t.TaskId == taskId);
                    if (task != null)
                    {
                        _historyTasks.Remove(task);
                    }
                }

                // One save covers the whole batch.
                SaveAllTasks();
            }
        }

        /// <summary>
        /// 移除任务
        /// </summary>
        /// <param name="taskId">任务ID</param>
        public void RemoveTask(string taskId)
        {
            // The lock covers the cancel, the cleanup and the save; TaskRemoved is raised after
            // the lock is released.
            lock (_historyLock)
            {
                // 取消正在进行的传输
                if (_taskCancellationTokens.TryGetValue(taskId, out var cts))
                {
                    // The entry stays in the map until the run's own finally removes it.
                    cts.Cancel();
                }

                // 从内存列表中移除
                var task = _tasks.FirstOrDefault(t => t.TaskId == taskId);
                if (task != null)
                {
                    _tasks.Remove(task);

                    // 如果任务未完成，删除相关文件和临时数据（防止内存泄漏和磁盘空间浪费）
                    if (task.Type == TransferType.Download || task.Type == TransferType.FolderDownload)
                    {
                        try
                        {
                            // 删除断点续传数据
                            var resumeDataStore = new DownloadResumeDataStore();
                            // Resume data is deleted whatever the status; the file and chunk
                            // folder below are deleted only for unfinished downloads.
                            resumeDataStore.Delete(taskId);

                            // 只删除未完成的下载文件
                            if (task.Status != TransferStatus.Completed)
                            {
                                // 删除已下载的文件（可能是不完整的）
                                if (File.Exists(task.LocalPath))
                                {
                                    File.Delete(task.LocalPath);
                                }

                                // 删除临时目录（分块下载的临时文件）
                                var tempDir = Path.Combine(Path.GetDirectoryName(task.LocalPath) ?? "", "." + Path.GetFileName(task.LocalPath) + ".temp");
                                if (Directory.Exists(tempDir))
                                {
                                    // Uses the same .name.temp folder naming as CancelTaskAsync.
                                    Directory.Delete(tempDir, recursive: true);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // 清理SHA1引用（复刻Dart取消任务时的清理逻辑）
                    if (!string.IsNullOrEmpty(task.FileSHA1))
                    {
                        // Removes the hash from the in-progress set, so a later AddDownloadTask
                        // with the same SHA1 starts a download instead of queuing.
                        lock (_downloadingSHA1Set)
                        {
                            _downloadingSHA1Set.Remove(task.FileSHA1);
                        }
                    }
                }

                // 从磁盘历史记录中移除
                var histTask = _historyTasks.FirstOrDefault(t => t.TaskId == taskId);
                if (histTask != null)
                {
                    _historyTasks.Remove(histTask);
                }

                SaveAllTasks();
            }

            // Raised even when the id matched nothing in either list.
            TaskRemoved?.Invoke(this, taskId);
        }

        /// <summary>
        /// 清除所有完成、失败、取消的任务
        /// </summary>
        public void RemoveAllFinishedTasks()
        {
            lock (_historyLock)
            {
                // Paused and Pending tasks are kept; nothing is cancelled or deleted from disk.
                var finishedStatuses = new[] { TransferStatus.Completed, TransferStatus.Failed, TransferStatus.Cancelled };

                // 内存中的任务
                foreach (var task in _tasks.Where(t => finishedStatuses.Contains(t.Status)).ToList())
                {
                    // ToList takes a snapshot of the matches so the list can be changed inside the
                    // loop.
                    _tasks.Remove(task);
                }

                // 硬盘历史记录中的任务
                foreach (var histTask in _historyTasks.Where(t => finishedStatuses.Contains(t.Status)).ToList())
                {
                    _historyTasks.Remove(histTask);
                }

                SaveAllTasks();
            }
        }

        /// <summary>
        /// 切换用户
        /// </summary>
        /// <param name="userId">用户ID</param>
        public void SwitchUser(string userId)
        {
            // 1. 取消所有正在进行的任务
            foreach (var entry in _taskCancellationTokens)
            {
                // Cancel can meet a source that a finishing run has just disposed; the resulting
                // ObjectDisposedException is ignored.
                try
                {
                    entry.Value.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
            // After Clear, each cancelled run's finally finds no entry of its own and only
            // disposes its source.
            _taskCancellationTokens.Clear();

            // 2. 暂停自动保存
            _autoSaveTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            try
            {
                lock (_historyLock)
                {
                    // 3. 保存当前任务到旧用户历史文件
                    SaveAllTasks();

                    // 4. 清空当前所有任务内存
                    _tasks.Clear();
                    // Everything in memory is dropped, SHA1 queues included, so duplicates still
                    // queued for the previous user are discarded.
                    _historyTasks.Clear();
                    _downloadingSHA1Set.Clear();
                    _pendingSHA1Tasks.Clear();

                    // 5. 加载新用户的历史
                    if (!string.IsNullOrEmpty(userId))
                    {
                        // Example: userId 42 gives transfer_history_42.json; an empty id goes back
                        // to the shared default file.
                        _historyFilePath = Path.Combine(_historyDir, $"transfer_history_{userId}.json");
                    }
                    else
                    {
                        _historyFilePath = Path.Combine(_historyDir, "transfer_history.json");
                    }
                    // LoadHistory takes _historyLock again, which the re-entrant lock allows, and
                    // restores the new user's unfinished tasks as Paused.
                    LoadHistory();
                }
            }
            finally
            {
                // 6. 恢复自动保存
                _autoSaveTimer?.Change(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// 设置最大并发下载数
        /// </summary>
        /// <param name="maxCount">最大并发数</param>
        public void SetMaxConcurrentDownloads(int maxCount)
        {
            // Accepts 1 to 10 inclusive; any other value throws before anything changes.
            if (maxCount < 1 || maxCount > 10)
                throw new ArgumentException("并发下载数必须在1-10之间", nameof(maxCount));

            // A new instance replaces the old one. Runs that already captured the old semaphore
            // keep using it, and only later StartTaskAsync calls see the new limit.
            _downloadSemaphore = new SemaphoreSlim(maxCount, maxCount);
        }

        /// <summary>
        /// 设置最大并发上传数
        /// </summary>
        /// <param name="maxCount">最大并发数</param>
        public void SetMaxConcurrentUploads(int maxCount)
        {
            if (maxCount < 1 || maxCount > 10)
                throw new ArgumentException("并发上传数必须在1-10之间", nameof(maxCount));

            // Same replacement rule as for downloads; runs already waiting keep the old instance.
            _uploadSemaphore = new SemaphoreSlim(maxCount, maxCount);
        }

        /// <summary>
        /// 设置下载速度限制（每秒字节数，0表示不限）
        /// </summary>
        /// <param name="bytesPerSecond">每秒字节数</param>
        public void SetDownloadSpeedLimit(long bytesPerSecond)
        {
            // Passed straight to GlobalRateLimiter with no range check, unlike the concurrency
            // setters.
            GlobalRateLimiter.SetDownloadLimit(bytesPerSecond);
        }

        /// <summary>
        /// 设置上传速度限制（每秒字节数，0表示不限）
        /// </summary>
        /// <param name="bytesPerSecond">每秒字节数</param>
        public void SetUploadSpeedLimit(long bytesPerSecond)
        {
            GlobalRateLimiter.SetUploadLimit(bytesPerSecond);
        }

        /// <summary>
        /// 处理待处理的SHA1任务（当下载完成时）
        /// </summary>
        /// <param name="completedTask">已完成的任务</param>
        private void ProcessPendingSHA1Tasks(TransferTask completedTask)
        {
            // A task without a SHA1 never entered the set, so there is nothing to release.
            if (string.IsNullOrEmpty(completedTask.FileSHA1))
            {
                return;
            }

            lock (_downloadingSHA1Set)
            {
                // The hash is released whether or not the run succeeded, so the next
                // AddDownloadTask with it starts.
                _downloadingSHA1Set.Remove(completedTask.FileSHA1);

                // Called by StartTaskAsync on success and in its finally for unsuccessful
                // downloads, and by CancelTaskAsync. After the first call removes the key, later
                // calls for the same hash find no queue.
                if (_pendingSHA1Tasks.TryGetValue(completedTask.FileSHA1, out var pendingTasks))
                {
                    // 处理此SHA1的待处理任务
                    // 这些任务将复制已下载的文件（而不是重新下载）
                    foreach (var pendingTask in pendingTasks)
                    {
                        // 如果当前任务完成且文件存在，复制文件到待处理任务的路径
                        if (completedTask.Status == TransferStatus.Completed &&
                            File.Exists(completedTask.LocalPath))
                        {
                            try
                            {
                                // 确保目标目录存在
                                var targetDir = Path.GetDirectoryName(pendingTask.LocalPath);
                                // The waiting task can target a different folder, so its directory
                                // is created first.
                                if (!string.IsNullOrEmpty(targetDir))
                                {
                                    Directory.CreateDirectory(targetDir);
                                }

                                // 复制文件
                                File.Copy(completedTask.LocalPath, pendingTask.LocalPath, true);

                                // 标记待处理任务为完成
                                pendingTask.Status = TransferStatus.Completed;
                                // Example: a 2 GB file finished for task A; waiting task B gets a
                                // copy at its own path and is marked Completed with 2 GB
                                // transferred, with no network transfer. Copied tasks are not
                                // added to history here.
                                pendingTask.TransferredSize = pendingTask.TotalSize;
                                pendingTask.CompleteTime = DateTime.Now;
                                NotifyTaskCompleted(pendingTask);
                            }
                            catch (Exception)
                            {
                                // 如果复制失败，重新尝试下载
                                _ = StartTaskAsync(pendingTask.TaskId);
                            }
                        }
                        else
                        {
                            // 无法复制，重新尝试下载
                            _ = StartTaskAsync(pendingTask.TaskId);
                        }
                    }

                    // The queue is dropped once each waiter was copied or restarted. Restarts call
                    // StartTaskAsync without awaiting, and because the hash was removed above,
                    // several waiters for one hash can download in parallel.
                    _pendingSHA1Tasks.Remove(completedTask.FileSHA1);
                }
            }
        }

        /// <summary>
        /// 添加文件夹下载任务
        /// </summary>
        /// <param name="folder">远程文件夹节点</param>
        /// <param name="localPath">本地保存根路径</param>
        public async Task AddFolderDownloadTaskAsync(FileNode folder, string localPath)
        {
            // Unlike AddFolderDownloadTask, this awaits the work and downloads without per-file
            // child tasks.
            if (!folder.IsDirectory)
            {
                return;
            }


            // 在后台线程执行（避免阻塞UI）
            await Task.Run(async () =>
            {
                try
                {
                    // 获取文件夹内容
                    var response = await _fileService.GetFileListAsync(folder.FileId, 0, int.MaxValue);
                    // A failed listing returns silently, and no task is created.
                    if (!response.Success || response.Data == null)
                    {
                        return;
                    }
                    var allFiles = response.Data.Files;

                    // 计算总大小
                    var totalSize = allFiles.Where(f => !f.IsDirectory).Sum(f => f.FileSize);

                    // 创建父任务
                    var folderTask = new TransferTask
                    {
                        TaskId = Guid.NewGuid().ToString(),
                        FileName = folder.FileName,
                        LocalPath = localPath,
                        RemotePath = folder.FileId,
                        Type = TransferType.FolderDownload,
                        Status = TransferStatus.Pending,
                        TotalSize = totalSize,
                        CreateTime = DateTime.Now,
                        IsFolder = true
                    };

                    // Added without a lock and started directly, so this download does not wait on
                    // either service semaphore.
                    _tasks.Add(folderTask);
                    NotifyTaskAdded(folderTask);

                    // 开始下载文件夹
                    await StartFolderDownloadAsync(folderTask, allFiles, localPath);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// 开始文件夹下载（复刻Dart/Android的文件夹下载逻辑）
        /// 小文件并发下载，大文件串行下载
        /// </summary>
        private async Task StartFolderDownloadAsync(TransferTask folderTask, List<FileNode> files, string basePath)
        {
            // 创建包含暂停和取消逻辑的CancellationTokenSource
            if (!_taskCancellationTokens.TryGetValue(folderTask.TaskId, out var cts))
            {
                // Reused when StartTaskAsync registered one, so pausing the folder task cancels
                // this run.
                cts = new CancellationTokenSource();
                _taskCancellationTokens[folderTask.TaskId] = cts;
            }

            // StartTime is kept if StartTaskAsync already set Running.
            if (folderTask.Status != TransferStatus.Running)
            {
                folderTask.Status = TransferStatus.Running;
                folderTask.StartTime = DateTime.Now;
            }
            NotifyTaskUpdated(folderTask);

            try
            {
                // 用一个列表来存储文件的完整路径信息（因为List不能用作字典键，所以用FileId作为键）
                var fileRelativePaths = new Dictionary<string, string>(); // FileId -> RelativePath

                // 如果是文件夹下载，我们需要遍历整个文件夹结构
                var allDirectories = new List<FileNode>();
                var allFiles = new List<FileNode>();

                // 获取当前层级的所有内容
                var currentFolderContent = files; // files参数包含的是文件夹的直接子项

                // 递归获取完整的文件夹结构（包含相对路径）
                var rootFolderId = currentFolderContent.FirstOrDefault()?.ParentId ?? "0"; await GetCompleteFolderStructureAsync(currentFolderContent, rootFolderId, allDirectories, allFiles, cts.Token, "", fileRelativePaths);

                // 计算总大小（只统计文件）
                var calculatedTotalSize = allFiles.Sum(f => f.FileSize);
                // TotalSize is replaced by the recursive sum, which covers every nested file
                // rather than only the top-level ones.
                folderTask.TotalSize = calculatedTotalSize;

                // 检查写入权限（复刻Dart的权限检查）


                // 先创建本地目录结构
                try
                {
                    // The probe writes and deletes a uniquely named file, so a read-only target
                    // fails here with a readable message before any download starts.
                    Directory.CreateDirectory(basePath);
                    var testFile = Path.Combine(basePath, ".write_test_" + Guid.NewGuid());
                    try
                    {
                        File.WriteAllText(testFile, "test");
                        File.Delete(testFile);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        throw new UnauthorizedAccessException($"没有写入权限：{basePath}\n\n请选择其他目录或以管理员身份运行程序"); } catch (IOException ex) { throw new IOException($"无法写入目录：{basePath}\n\n错误：{ex.Message}"); }
                }
                catch (UnauthorizedAccessException)
                {
                    // Rethrown unchanged so the permission message from the probe reaches the
                    // task's ErrorMessage as it is.
                    throw;
                }
                catch (Exception ex)
                {
                    // Every other error here, including the IOException rethrown by the probe, is
                    // wrapped again as a general Exception; the outer catch turns its message into
                    // ErrorMessage.
                    throw new Exception($"创建目录失败：{basePath}\n\n错误：{ex.Message}"); }

                // 收集所有文件的父目录
                var allDirs = new HashSet<string>();
                // Collects every ancestor of each file's relative path. Example: A/B/c.txt adds
                // A/B and then A.
                foreach (var path in fileRelativePaths.Values)
                {
                    var dir = Path.GetDirectoryName(path);
                    while (!string.IsNullOrEmpty(dir))
{
    allDirs.Add(dir);
    dir = Path.GetDirectoryName(dir);
}
                }

                // 按层级排序并创建所有必要的目录
                foreach (var dir in allDirs.OrderBy(d => d.Length))
                {
                    // Ordering by length puts parents before their children, although
                    // CreateDirectory would also create missing parents by itself.
                    var localDirPath = Path.Combine(basePath, dir);
                    if (!Directory.Exists(localDirPath))
                    {
                        Directory.CreateDirectory(localDirPath);
                    }
                }

                // ✅ 分离大小文件（20MB阈值）
                var smallFiles = allFiles.Where(f => f.FileSize < 20 * 1024 * 1024).ToList(); // 小文件 < 20MB
                // The same 20 MiB split as folder uploads; a file of exactly 20,971,520 bytes goes
                // to the serial pass.
                var largeFiles = allFiles.Where(f => f.FileSize >= 20 * 1024 * 1024).ToList(); // 大文件 >= 20MB

                // 检查已下载的文件（计算初始进度）
                long downloadedSize = 0;
                foreach (var currentFile in allFiles)
                {
                    // A file with no recorded relative path falls back to its bare name in the
                    // base folder.
                    var relativePath = fileRelativePaths.GetValueOrDefault(currentFile.FileId, currentFile.FileName);
                    var localFilePath = Path.Combine(basePath, relativePath);

                    if (File.Exists(localFilePath))
                    {
                        var fileInfo = new FileInfo(localFilePath);
                        if (fileInfo.Length == currentFile.FileSize)
                        {
                            // Only an exact size match counts; a shorter or longer local file
                            // counts as not downloaded.
                            downloadedSize += currentFile.FileSize;
                        }
                    }
                }

                if (downloadedSize > 0)
                {
                    folderTask.TransferredSize = downloadedSize;
                    // Reported only when something was already present; otherwise the task keeps
                    // whatever TransferredSize it already had.
                    NotifyTaskUpdated(folderTask);
                }

                // ✅ 第1步：并发下载所有小文件（限制并发数为5）
                var progressLock = new object();
                if (smallFiles.Any())
                {
                    // 线程安全的信号量（限制并发数为5）
                    var smallFileSemaphore = new SemaphoreSlim(5, 5);

                    // Each entry yields true on success; an exception other than cancellation
                    // faults its task and makes WhenAll throw.
                    var smallFileDownloadTasks = new List<Task<bool>>();

                    foreach (var currentFile in smallFiles)
                    {
                        // 捕获当前file变量（避免闭包陷阱）
                        var fileToDownload = currentFile;

                        // 使用Task.Run并发下载
                        var downloadTask = Task.Run(async () =>
                        {
                            // The wait sits outside the try, as on the upload path, so a cancelled
                            // wait does not release.
                            await smallFileSemaphore.WaitAsync(cts.Token);

                            try
                            {
                                var relativePath = fileRelativePaths.GetValueOrDefault(fileToDownload.FileId, fileToDownload.FileName);

                                // 下载小文件
                                var success = await DownloadSingleFileInFolderAsync(fileToDownload, basePath, relativePath, folderTask, downloadedSize, cts.Token);

                                // downloadedSize is read when the call starts and passed by value,
                                // so this file's reports are added to the progress finished before
                                // it began.
                                if (success)
                                {
                                    // 使用progressLock保护共享字段（线程安全）
                                    lock (progressLock)
                                    {
                                        downloadedSize += fileToDownload.FileSize;
                                        folderTask.TransferredSize = downloadedSize;
                                    }
                                    NotifyTaskUpdated(folderTask);
                                }

                                return success;
                            }
                            catch (OperationCanceledException)
                            {
                                throw; // 重新抛出取消异常
                            }
                            finally
                            {
                                smallFileSemaphore.Release();
                            }
                        }, cts.Token);

                        smallFileDownloadTasks.Add(downloadTask);
                    }

                    // 等待所有小文件下载完成
                    var results = await Task.WhenAll(smallFileDownloadTasks);

                    // 检查是否有小文件下载失败
                    var failedCount = results.Count(r => !r);
                    // Unlike folder uploads, one failed small file fails the whole folder before
                    // any large file is tried. Example: 3 failures out of 40 put 3 into the
                    // message.
                    if (failedCount > 0)
                    {
                        throw new Exception($"文件夹下载失败：{failedCount} 个小文件下载失败");
                    }
                }

                // ✅ 第2步：串行下载大文件（确保稳定性）
                foreach (var currentFile in largeFiles)
                {
                    // Checked before each large file; break leads to the status check after the
                    // loop.
                    if (folderTask.Status == TransferStatus.Paused || folderTask.Status == TransferStatus.Cancelled)
                    {
                        break;
                    }

                    try
                    {
                        var relativePath = fileRelativePaths.GetValueOrDefault(currentFile.FileId, currentFile.FileName);

                        // 实际下载大文件
                        var success = await DownloadSingleFileInFolderAsync(currentFile, basePath, relativePath, folderTask, downloadedSize, cts.Token);

                        if (!success)
                        {
                            // One failed large file stops the loop and fails the folder; the
                            // remaining large files are not attempted.
                            throw new Exception($"文件夹下载失败：大文件 {currentFile.FileName} 下载失败");
                        }

                        // 完成后更新进度
                        downloadedSize += currentFile.FileSize;
                        folderTask.TransferredSize = downloadedSize;
                        NotifyTaskUpdated(folderTask);
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // 重新抛出，让外层catch处理
                    }
                }

                // 检查暂停状态（复刻Dart/Android缺失的关键检查）
                if (folderTask.Status == TransferStatus.Paused || folderTask.Status == TransferStatus.Cancelled || folderTask.Status == TransferStatus.Failed)
                {
                    return;
                }

                // 全部成功
                folderTask.Status = TransferStatus.Completed;
                folderTask.CompleteTime = DateTime.Now;
                // When StartTaskAsync called this, it then finds a status other than Paused,
                // Cancelled or Failed and also completes the task and adds it to history.
                folderTask.TransferredSize = folderTask.TotalSize;
                NotifyTaskCompleted(folderTask);
            }
            catch (OperationCanceledException)
            {
                // Paused is kept; any other cancellation ends as Cancelled.
                folderTask.Status = folderTask.Status == TransferStatus.Paused
                    ? TransferStatus.Paused
                    : TransferStatus.Cancelled;
                NotifyTaskUpdated(folderTask);
            }
            catch (Exception ex)
            {
                // 检查是否被取消或暂停，避免覆盖状态
                if (folderTask.Status == TransferStatus.Paused || folderTask.Status == TransferStatus.Cancelled)
                {
                    // A pause or cancel that surfaced as some other exception keeps its status, as
                    // in StartTaskAsync.
                    return;
                }
                folderTask.Status = TransferStatus.Failed;
                folderTask.ErrorMessage = ex.Message;
                NotifyTaskUpdated(folderTask);
            }
            finally
            {
                // 清理CancellationTokenSource
                if (_taskCancellationTokens.TryRemove(folderTask.TaskId, out var removedCts))
                {
                    removedCts.Dispose();
                }
            }
        }

        /// <summary>
        /// 递归获取完整的文件夹结构（复刻Dart的_getCompleteFolderStructure方法）
        /// </summary>
        private async Task GetCompleteFolderStructureAsync(
            List<FileNode> currentLevelFiles,
            string rootFolderId,
            List<FileNode> allDirectories,
            List<FileNode> allFiles,
            CancellationToken cancellationToken = default,
            string currentRelativePath = "",
            Dictionary<string, string>? fileRelativePaths = null)
        {
            foreach (var file in currentLevelFiles)
            {
                // Checked before each entry, so a pause during the walk stops it between remote
                // calls.
                cancellationToken.ThrowIfCancellationRequested();
                if (file.IsDirectory)
                {
                    // 添加目录到列表
                    allDirectories.Add(file);

                    // Path.Combine joins with the platform separator, which
                    // StartFolderDownloadAsync later splits with Path.GetDirectoryName.
                    var dirRelativePath = string.IsNullOrEmpty(currentRelativePath)
                        ? file.FileName
                        : Path.Combine(currentRelativePath, file.FileName);

                    // 递归获取子文件夹内容
                    var subFolderResponse = await _fileService.GetFileListAsync(file.FileId, 0, 10000);
                    // A subfolder that fails to list is skipped, and its files are left out of
                    // both the download and the totals.
                    if (subFolderResponse.Success)
                    {
                        var subFolderContent = subFolderResponse.Data?.Files;
                        if (subFolderContent != null)
                        {
                            // 递归调用时传递当前文件夹的相对路径
                            await GetCompleteFolderStructureAsync(subFolderContent, rootFolderId, allDirectories, allFiles, cancellationToken, dirRelativePath, fileRelativePaths);
                        }
                    }
                }
                else
                {
                    // 添加文件到列表
                    allFiles.Add(file);

                    // 为文件计算并存储其在文件夹结构中的相对路径
                    if (fileRelativePaths != null)
                    {
                        var fileRelativePath = string.IsNullOrEmpty(currentRelativePath)
                            ? file.FileName
                            : Path.Combine(currentRelativePath, file.FileName);
                        // Keyed by FileId. Example: root entries docs (a folder) and a.txt, with
                        // docs holding b.txt, map a.txt to a.txt and b.txt to docs\b.txt on
                        // Windows.
                        fileRelativePaths[file.FileId] = fileRelativePath;
                    }
                }
            }
        }

        /// <summary>
        /// 在本地创建目录结构（复刻Dart的_createLocalDirectoryStructure方法）
        /// </summary>
        private void CreateLocalDirectoryStructure(List<FileNode> directories, string basePath, string? rootFolderId)
        {
            // Each directory's path is rebuilt from ParentId links within the given list.
            foreach (var directory in directories)
            {
                // 计算目录相对于根文件夹的相对路径
                var relativePath = GetRelativePathForDirectory(directory, directories, rootFolderId);

                var localPath = Path.Combine(basePath, relativePath);
                if (!Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(localPath);
                }
            }
        }

        /// <summary>
        /// 计算目录相对于根文件夹的相对路径（复刻Dart的_getRelativePathForDirectory方法）
        /// </summary>
        private string GetRelativePathForDirectory(FileNode directory, List<FileNode> allDirectories, string? rootFolderId)
        {
            // Starts with the directory's own name and prepends each ancestor found.
            var pathList = new List<string> { directory.FileName };

            var currentDir = directory;

            // 循环查找父目录，直到找到根文件夹或没有父目录为止
            while (!string.IsNullOrEmpty(currentDir.ParentId) && currentDir.ParentId != rootFolderId)
            {
                // A linear search at each level, so the cost grows with list length times depth.
                var parent = allDirectories.FirstOrDefault(d => d.FileId == currentDir.ParentId);
                if (parent == null)
                {
                    // An ancestor missing from the list stops the walk, giving a shorter path that
                    // starts below it.
                    break;
                }

                pathList.Insert(0, parent.FileName);
                currentDir = parent;
            }

            // Example: root R, X with parent R, and Y with parent X. For Y the list grows to X, Y;
            // X's parent is R, so the walk stops and gives X\Y.
            return Path.Combine(pathList.ToArray());
        }

        /// <summary>
        /// 计算文件在文件夹结构中的相对路径（复刻Dart的_getRelativePathForFile方法）
        /// </summary>
        private string GetRelativePathForFile(FileNode file, List<FileNode> allDirectories, string? rootFolderId)
        {
            // 如果文件的父目录是根文件夹，直接返回文件名
            if (string.IsNullOrEmpty(file.ParentId) || file.ParentId == rootFolderId)
            {
                // A file directly in the root, or with no ParentId, goes straight into the base
                // folder.
                return file.FileName;
            }

            // 找到文件的父目录
            var parentDir = allDirectories.FirstOrDefault(d => d.FileId == file.ParentId);
            if (parentDir == null)
            {
                // A parent missing from the list also falls back to the bare file name.
                return file.FileName;
            }

            // 计算父目录相对于根文件夹的相对路径
            var parentRelativePath = GetRelativePathForDirectory(parentDir, allDirectories, rootFolderId);

            // 返回父目录路径 + 文件名
            return Path.Combine(parentRelativePath, file.FileName);
        }

        /// <summary>
        /// 下载文件夹中的单个文件（复刻Dart的_downloadSingleFileInFolder方法）
        /// </summary>
        private async Task<bool> DownloadSingleFileInFolderAsync(
            FileNode file,
            string basePath,
            string relativePath,
            TransferTask folderTask,
            long currentDownloadedSize,
            CancellationToken cancellationToken)
{
    // Cancellation is checked before any disk work.
    cancellationToken.ThrowIfCancellationRequested();
    // 构建本地文件路径
    var localFilePath = Path.Combine(basePath, relativePath);

    // ✅ 优化：如果文件已存在且大小匹配，跳过下载（提升续传效率）
    if (File.Exists(localFilePath))
    {
        var fileInfo = new FileInfo(localFilePath);
        if (fileInfo.Length == file.FileSize)
        {
            // Example: a local file of 1,048,576 bytes with a FileSize of 1,048,576 counts as done
            // with no request; any other length is downloaded again.
            return true; // 文件已完整存在，跳过
        }
    }

    // 确保本地目录存在
    var localDir = Path.GetDirectoryName(localFilePath);
    // Parents are normally created in advance by StartFolderDownloadAsync; this check also covers
    // paths it did not create.
    if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
    {
        Directory.CreateDirectory(localDir);
    }

    // 使用GlobalDownloadService的单文件下载方法
    var success = await _downloadService.DownloadFileAsync(
        file,
        localFilePath,
        (transferred, total, speed) =>
            {
                // ✅ 修复：使用传入的当前文件夹进度，修复捕获问题
                // 原问题：Lambda 直接访问 folderTask.DownloadedSize（会被下一个文件修改）
                // 导致进度计算错误（>100%）
                lock (folderTask)
                {
                    // currentDownloadedSize is fixed at the call. Example: 30 MB finished before
                    // this file and the file reports 4 MB, so the folder shows 34 MB. Locking
                    // folderTask serialises reports from files downloading in parallel.
                    folderTask.TransferredSize = currentDownloadedSize + transferred;
                    folderTask.Speed = speed;
                    // The event is raised inside the lock, so a handler holds back other files'
                    // progress reports until it returns.
                    NotifyTaskUpdated(folderTask);
                }
            },
        cancellationToken
    );

    // The bool is the only failure signal returned; the caller decides whether it fails the
    // folder.
    return success;
}
    }
}
