/*
 * Defines the data for one upload: the task itself, its parts, the progress snapshot it reports,
 * the storage credentials it uploads with, and the state saved for resuming. UploadTask keeps
 * status, timing, byte count and retry count consistent through SetStatus. Cancel, Pause and
 * Resume all route through SetStatus, which ends by pushing a fresh UploadProgress to the optional
 * callback. The speed in that snapshot comes from CalculateSpeed, which keeps a private checkpoint
 * and measures bytes over intervals of at least half a second. UploadResumeData holds the task
 * fields that UploadResumeDataStore writes to disk and compares on reload.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Talrovik.Core.Transfer.Upload
{
    /// <summary>
    /// 上传分片信息
    /// </summary>
    public class ChunkInfo
    {
        /// <summary>
        /// 分片序号（从1开始）
        /// </summary>
        public int PartNumber { get; set; }

        /// <summary>
        /// 分片起始位置
        /// </summary>
        public long StartOffset { get; set; }

        /// <summary>
        /// 分片大小
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// 是否已上传
        /// </summary>
        public bool IsUploaded { get; set; }

        /// <summary>
        /// 分片ETag（上传完成后返回）
        /// </summary>
        public string? ETag { get; set; }

        /// <summary>
        /// 重试次数
        /// </summary>
        public int RetryCount { get; set; }

        /// <summary>
        /// 分片临时文件路径（多流上传时使用）
        /// </summary>
        public string? TempFilePath { get; set; }
    }

    /// <summary>
    /// 上传进度信息
    /// </summary>
    public class UploadProgress
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskId { get; set; } = string.Empty;

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// 已上传字节数
        /// </summary>
        public long UploadedBytes { get; set; }

        /// <summary>
        /// 总字节数
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// 上传进度百分比
        /// </summary>
        public double Percentage => TotalBytes > 0 ? (double)UploadedBytes / TotalBytes * 100 : 0;

        /// <summary>
        /// 上传速度（字节/秒）
        /// </summary>
        public double Speed { get; set; }

        /// <summary>
        /// 剩余时间（秒）
        /// </summary>
        public double RemainingSeconds
        {
            get
            {
                // A zero or negative speed returns 0 instead of dividing. Example: 1,000,000
                // total, 400,000 uploaded and 200,000 bytes per second gives 3 seconds.
                if (Speed <= 0)
                    return 0;

                return (TotalBytes - UploadedBytes) / Speed;
            }
        }

        /// <summary>
        /// 上传状态
        /// </summary>
        public UploadStatus Status { get; set; }

        /// <summary>
        /// 错误信息（如果失败）
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// 上传任务信息（扩展基础任务）
    /// </summary>
    public class UploadTask
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskId { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// 用户ID
        /// </summary>
        public string? UserId { get; set; }

        /// <summary>
        /// 本地文件路径
        /// </summary>
        public string LocalPath { get; set; } = string.Empty;

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// 目标文件夹ID
        /// </summary>
        public string TargetFolderId { get; set; } = "0";

        /// <summary>
        /// 任务优先级
        /// </summary>
        public UploadPriority Priority { get; set; } = UploadPriority.Normal;

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 文件大小（字节）
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// 文件SHA1（可选，用于秒传）
        /// </summary>
        public string? FileSHA1 { get; set; }

        /// <summary>
        /// 已上传字节数
        /// </summary>
        public long UploadedBytes { get; set; }

        /// <summary>
        /// 上传状态
        /// </summary>
        public UploadStatus Status { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// 完成时间
        /// </summary>
        public DateTime? CompleteTime { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// 重试次数
        /// </summary>
        public int RetryCount { get; set; }

        /// <summary>
        /// 最大重试次数
        /// </summary>
        public int MaxRetries { get; set; } = 3;

        /// <summary>
        /// OSS凭证
        /// </summary>
        public OSSUploadCredentials? OSSCredentials { get; set; }

        /// <summary>
        /// OSS上传ID（分片上传时使用）
        /// </summary>
        public string? OSSUploadId { get; set; }

        /// <summary>
        /// 分片列表
        /// </summary>
        public List<ChunkInfo> Chunks { get; set; } = new();

        /// <summary>
        /// 进度回调
        /// </summary>
        public IProgress<UploadProgress>? ProgressCallback { get; set; }

        /// <summary>
        /// 是否支持断点续传
        /// </summary>
        public bool EnableResume { get; set; } = true;

        /// <summary>
        /// 续传数据
        /// </summary>
        public UploadResumeData? ResumeData { get; set; }

        /// <summary>
        /// 附加数据
        /// </summary>
        public Dictionary<string, object> UserData { get; set; } = new();

        /// <summary>
        /// 上传日志
        /// </summary>
        public StringBuilder UploadLogs { get; } = new();

        /// <summary>
        /// 添加日志
        /// </summary>
        public void AppendLog(string message)
        {
            // The timestamp is local time of day on a 24-hour clock, down to milliseconds, with no
            // date.
            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            UploadLogs.AppendLine($"[{timestamp}] {message}");
        }

        /// <summary>
        /// 清空日志
        /// </summary>
        public void ClearLogs()
        {
            UploadLogs.Clear();
        }

        /// <summary>
        /// 获取完整日志
        /// </summary>
        public string GetFullLogs()
        {
            // Returns every line appended since the task was created or since the last ClearLogs.
            return UploadLogs.ToString();
        }

        /// <summary>
        /// 最后一次速度计算的时间
        /// </summary>
        private DateTime? _lastSpeedCheckTime;

        /// <summary>
        /// 最后一次速度计算的字节数
        /// </summary>
        private long _lastSpeedCheckBytes;

        /// <summary>
        /// 最后一次计算的速度
        /// </summary>
        private double _lastCalculatedSpeed;

        /// <summary>
        /// 计算上传速度（根据最近0.5秒内的上传量计算）
        /// </summary>
        public double CalculateSpeed()
        {
            // No speed is reported before StartTime is set by the first Uploading status, or while
            // nothing has been uploaded; the checkpoint is left alone in this case.
            if (!StartTime.HasValue || UploadedBytes == 0)
            {
                return 0;
            }

            DateTime now = DateTime.Now;

            // 如果有上次记录，计算这段时间的速度
            if (_lastSpeedCheckTime.HasValue && UploadedBytes >= _lastSpeedCheckBytes)
            {
                // Measures only when a checkpoint exists and the byte count has not fallen below
                // it.
                double intervalSeconds = (now - _lastSpeedCheckTime.Value).TotalSeconds;

                // 至少需要0.5秒才能重新计算
                if (intervalSeconds >= 0.5)
                {
                    long bytesInInterval = UploadedBytes - _lastSpeedCheckBytes;
                    // Example: 4,000,000 bytes over 0.8 seconds gives 5,000,000 bytes per second,
                    // and that reading becomes the new checkpoint.
                    double speed = bytesInInterval / intervalSeconds;

                    // 更新检查点
                    _lastSpeedCheckTime = now;
                    _lastSpeedCheckBytes = UploadedBytes;
                    _lastCalculatedSpeed = speed;

                    // Calls less than 0.5 seconds after the checkpoint fall to the else branch
                    // below and repeat this value.
                    return speed;
                }
                else
                {
                    // 还在0.5秒内，返回上次计算的速度
                    return _lastCalculatedSpeed;
                }
            }
            else
            {
                // 第一次计算，初始化检查点
                _lastSpeedCheckTime = now;
                // Reached on the first measurement, or when the byte count dropped below the
                // checkpoint (for example after a restore set a lower count). The checkpoint is
                // reseeded, and the previous speed, 0 at first, is returned.
                _lastSpeedCheckBytes = UploadedBytes;
                return _lastCalculatedSpeed; // 返回0或上次计算的值
            }
        }

        /// <summary>
        /// 报告进度
        /// </summary>
        public void ReportProgress()
        {
            // With no callback, nothing is built and CalculateSpeed is not called, so the speed
            // checkpoint does not move.
            if (ProgressCallback == null)
                return;

            // Each report calls CalculateSpeed, so how often progress is reported decides how
            // often the speed checkpoint advances.
            UploadProgress progress = new()
            {
                TaskId = TaskId,
                FileName = FileName,
                UploadedBytes = UploadedBytes,
                TotalBytes = FileSize,
                Speed = CalculateSpeed(),
                Status = Status,
                ErrorMessage = ErrorMessage
            };

            ProgressCallback.Report(progress);
        }

        /// <summary>
        /// 更新进度
        /// </summary>
        public void UpdateProgress(long uploadedBytes)
        {
            // The value is stored as given, without checking it against FileSize, and reported
            // straight away.
            UploadedBytes = uploadedBytes;
            ReportProgress();
        }

        /// <summary>
        /// 设置状态
        /// </summary>
        public void SetStatus(UploadStatus status, string? errorMessage = null)
        {
            // The error message is replaced on every call, so a status change without a message
            // clears any earlier error.
            Status = status;
            ErrorMessage = errorMessage;

            // Only the first Uploading status sets StartTime, so pausing and resuming keep the
            // original start; Reset clears it.
            if (status == UploadStatus.Uploading && StartTime == null)
            {
                StartTime = DateTime.Now;
            }
            else if (status == UploadStatus.Completed || status == UploadStatus.QuickUploaded)
            {
                // Completed and QuickUploaded force UploadedBytes to FileSize, so the reported
                // percentage reads 100.
                CompleteTime = DateTime.Now;
                UploadedBytes = FileSize;
            }
            else if (status == UploadStatus.Failed)
            {
                // Every Failed status counts as one attempt, even when set twice in a row.
                RetryCount++;
            }

            ReportProgress();
        }

        /// <summary>
        /// 是否可以重试
        /// </summary>
        public bool CanRetry()
        {
            // With MaxRetries 3, the third failure brings RetryCount to 3 and this returns false.
            // Any status other than Failed also returns false.
            return RetryCount < MaxRetries && Status == UploadStatus.Failed;
        }

        /// <summary>
        /// 重置任务状态（用于重试）
        /// </summary>
        public void Reset()
        {
            // Sets the status directly instead of through SetStatus, so no progress is reported.
            // UploadedBytes, RetryCount, Chunks and the speed checkpoint are kept.
            Status = UploadStatus.Pending;
            ErrorMessage = null;
            StartTime = null;
            CompleteTime = null;
        }

        /// <summary>
        /// 取消任务
        /// </summary>
        public void Cancel()
        {
            // Only uploading or pending tasks change state; paused, completed, failed and
            // cancelled tasks are left as they are.
            if (Status == UploadStatus.Uploading || Status == UploadStatus.Pending)
            {
                SetStatus(UploadStatus.Cancelled);
            }
        }

        /// <summary>
        /// 暂停任务
        /// </summary>
        public void Pause()
        {
            if (Status == UploadStatus.Uploading)
            {
                // Has an effect only while uploading; the status change is reported through
                // SetStatus.
                SetStatus(UploadStatus.Paused);
            }
        }

        /// <summary>
        /// 恢复任务
        /// </summary>
        public void Resume()
        {
            if (Status == UploadStatus.Paused)
            {
                // A paused task goes back to Pending, not straight to Uploading, so StartTime
                // stays as first recorded.
                SetStatus(UploadStatus.Pending);
            }
        }
    }

    /// <summary>
    /// OSS上传凭证（完整版）
    /// </summary>
    public class OSSUploadCredentials
    {
        /// <summary>
        /// 取件码（请求时传入的file_id）
        /// </summary>
        public string? PickCode { get; set; }

        /// <summary>
        /// OSS存储桶名称
        /// </summary>
        public string Bucket { get; set; } = string.Empty;

        /// <summary>
        /// OSS对象路径
        /// </summary>
        public string Object { get; set; } = string.Empty;

        /// <summary>
        /// 访问密钥ID
        /// </summary>
        public string? AccessKeyId { get; set; }

        /// <summary>
        /// 访问密钥Secret
        /// </summary>
        public string? AccessKeySecret { get; set; }

        /// <summary>
        /// 安全令牌（STS）
        /// </summary>
        public string? SecurityToken { get; set; }

        /// <summary>
        /// OSS端点（region）
        /// </summary>
        public string? Endpoint { get; set; }

        /// <summary>
        /// 回调函数字符串（Base64编码的JSON）
        /// </summary>
        public string? Callback { get; set; }

        /// <summary>
        /// 回调变量（Base64编码的JSON）
        /// </summary>
        public string? CallbackVar { get; set; }
    }

    /// <summary>
    /// 上传续传数据（简化版）
    /// </summary>
    public class UploadResumeData
    {
        /// <summary>
        /// 文件大小
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// OSS凭证
        /// </summary>
        public OSSUploadCredentials? OSSCredentials { get; set; }

        /// <summary>
        /// OSS上传ID
        /// </summary>
        public string? OSSUploadId { get; set; }

        /// <summary>
        /// 已上传字节数
        /// </summary>
        public long UploadedBytes { get; set; }


        /// <summary>
        /// 验证续传数据有效性
        /// </summary>
        public bool IsValid(UploadTask task)
        {
            // Requires an upload id at any file size and never looks at the file on disk, unlike
            // ValidateResumeData in UploadResumeDataStore.
            return TaskId == task.TaskId &&
                   LocalPath == task.LocalPath &&
                   FileSHA1 == task.FileSHA1 &&
                   FileSize == task.FileSize &&
                   OSSCredentials != null &&
                   !string.IsNullOrEmpty(OSSUploadId);
        }
        /// <summary>
        /// Compared with the task's id on validation; the store also uses the task id as the file
        /// name.
        /// </summary>
        public string TaskId { get; set; } = string.Empty;
        public string LocalPath { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to empty. The store's ValidateResumeData rejects data that has no hash.
        /// </summary>
        public string FileSHA1 { get; set; } = string.Empty;
        public string TargetFolderId { get; set; } = "0";
        /// <summary>
        /// Part numbers start at 1, matching ChunkInfo.PartNumber, and mark parts as uploaded when
        /// chunks are rebuilt.
        /// </summary>
        public List<int> UploadedChunks { get; set; } = new();
        /// <summary>
        /// Keyed by part number. At least one entry must exist before a restore rebuilds the chunk
        /// list.
        /// </summary>
        public Dictionary<int, string> ChunkETags { get; set; } = new();
        /// <summary>
        /// Overwritten with the current time by UploadResumeDataStore.SaveAsync on every save.
        /// </summary>
        public DateTime LastUpdateTime { get; set; } = DateTime.Now;
    }
}
