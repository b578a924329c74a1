/*
 * Declares a queue of upload and download tasks, each addressed by a task id, whose changes are
 * reported through four events. Tasks can be saved, switched to another user with SwitchUser, and
 * limited by concurrency counts and speed caps.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    public interface ITransferService
    {
        event EventHandler<TransferTask>? TaskAdded;
        event EventHandler<TransferTask>? TaskUpdated;
        event EventHandler<TransferTask>? TaskCompleted;
        /// <summary>
        /// TaskRemoved carries only the task id string, while the other three events carry the
        /// whole TransferTask.
        /// </summary>
        event EventHandler<string>? TaskRemoved;

        List<TransferTask> GetAllTasks();
        TransferTask? GetTask(string taskId);

        void AddDownloadTask(FileNode file, string localPath);
        void AddUploadTask(string localPath, string remoteParentId);

        /// <summary>
        /// Folder transfers are asynchronous, unlike the single-file adds above, and take a whole
        /// folder node or a local path.
        /// </summary>
        Task AddFolderDownloadTaskAsync(FileNode folder, string localPath);
        Task AddFolderUploadTaskAsync(string localPath, string remoteParentId);

        Task StartTaskAsync(string taskId);
        Task PauseTaskAsync(string taskId);
        Task CancelTaskAsync(string taskId);
        Task RetryTaskAsync(string taskId);

        List<TransferTask> GetHistory();
        void RemoveCompletedTasks(List<string> taskIds);
        void RemoveTask(string taskId);
        void RemoveAllFinishedTasks();

        void SwitchUser(string userId);

        // 数据持久化
        void SaveAllTasks();
        void SaveAllTasksForShutdown();
        
        // 速度限制
        void SetMaxConcurrentDownloads(int maxCount);
        void SetMaxConcurrentUploads(int maxCount);
        void SetDownloadSpeedLimit(long bytesPerSecond);  // 0 = 无限制
        void SetUploadSpeedLimit(long bytesPerSecond);  // 0 = 无限制
    }
}
