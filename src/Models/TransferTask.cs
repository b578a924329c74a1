/*
 * Holds one upload or download task so it can be serialized with Newtonsoft.Json and bound to the
 * UI through INotifyPropertyChanged. Only TotalSize, TransferredSize and Speed raise change
 * notifications. Their setters also announce the derived properties that read them, so bound
 * progress, size, speed and time-remaining text refresh together. Every other property changes
 * silently. Derived values are computed on each read and marked JsonIgnore, so only the raw fields
 * are persisted.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Talrovik.Services;

namespace Talrovik.Models
{
    /// <summary>
    /// 传输任务类
    /// </summary>
    public class TransferTask : System.ComponentModel.INotifyPropertyChanged
    {
        // 任务ID
        public string TaskId { get; set; } = System.Guid.NewGuid().ToString();

        // 文件名
        public string FileName { get; set; } = string.Empty;

        // 完整的本地路径（上传使用）
        public string LocalPath { get; set; } = string.Empty;

        // 远程路径（网盘路径）
        public string RemotePath { get; set; } = string.Empty;

        // 115的pickcode（用于断点续传）
        public string PickCode { get; set; } = string.Empty;

        // 115的fileid
        public string FileId { get; set; } = string.Empty;

        // 115的SHA1（用于校验和秒传）
        public string FileSHA1 { get; set; }

        // 是否秒传成功
        public bool IsQuickUpload { get; set; }

        // 任务类型
        public TransferType Type { get; set; }

        // 任务状态
        public TransferStatus Status { get; set; }

        // 分块大小（字节），115使用4MB
        public int ChunkSize { get; set; } = 4 * 1024 * 1024; // 4MB = 4194304 bytes

        // 总分块数
        public int TotalChunks { get; set; }

        // 当前分块索引
        public int CurrentChunkIndex { get; set; }

        // 已上传的分块索引
        public HashSet<int> UploadedChunks { get; set; } = new HashSet<int>();

        private long _totalSize;
        public long TotalSize
        {
            get => _totalSize;
            set
            {
                // Skips notifying when the value is unchanged, so repeated progress reports with
                // the same total do not trigger redundant UI updates.
                if (_totalSize != value)
                {
                    _totalSize = value;
                    OnPropertyChanged(nameof(TotalSize));
                    OnPropertyChanged(nameof(Progress));
                    OnPropertyChanged(nameof(FormattedTotalSize));
                }
            }
        }

        private long _transferredSize;
        public long TransferredSize
        {
            get => _transferredSize;
            set
            {
                if (_transferredSize != value)
                {
                    _transferredSize = value;
                    OnPropertyChanged(nameof(TransferredSize));
                    OnPropertyChanged(nameof(Progress));
                    OnPropertyChanged(nameof(FormattedTransferredSize));
                    // Time remaining is derived from transferred bytes, so it is announced here
                    // too. Without this a bound ETA would stay stale between speed changes.
                    OnPropertyChanged(nameof(EstimatedTimeRemaining));
                }
            }
        }

        // 计算进度：使用 TotalSize 和 TransferredSize
        [JsonIgnore]
        public double Progress => TotalSize > 0 ? (TransferredSize / (double)TotalSize * 100.0) : 0.0;

        private double _speed;
        public double Speed
        {
            get => _speed;
            set
            {
                // A change of 0.01 bytes per second or less is dropped entirely, and the backing
                // field keeps its old value. Setting 1000.005 after 1000.0 therefore leaves Speed
                // at 1000.0.
                if (Math.Abs(_speed - value) > 0.01) // 避免微小变化导致UI跳动
                {
                    _speed = value;
                    OnPropertyChanged(nameof(Speed));
                    OnPropertyChanged(nameof(FormattedSpeed));
                    OnPropertyChanged(nameof(EstimatedTimeRemaining));
                }
            }
        }

        // 开始时间
        public DateTime? StartTime { get; set; }

        // 完成时间
        public DateTime? CompleteTime { get; set; }

        // 错误信息
        public string ErrorMessage { get; set; }

        // 上传的详细步骤日志（用于调试）- 不序列化，仅UI显示
        [JsonIgnore]
        public string UploadLogs { get; set; }

        // 是否是文件夹上传任务
        public bool IsFolder { get; set; } = false;

        // 父任务ID（文件夹上传时，文件任务的父任务ID）
        public string ParentTaskId { get; set; }

        // 文件树结构（文件夹上传时使用）
        public LocalFileNode FileTree { get; set; }

        // ✅ 失败的文件列表（主要用于文件夹上传）
        public List<FailedUploadFile> FailedFiles { get; set; }

        // ✅ 是否有失败的文件（要作为单独属性否则UI无法很好支持Binding状态绑定）
        [JsonIgnore]
        public bool HasFailedFiles => FailedFiles?.Count > 0;

        // 创建时间
        public DateTime CreateTime { get; set; } = DateTime.Now;

        // 格式化的文件大小
        [JsonIgnore]
        public string FormattedTotalSize => FormatFileSize(TotalSize);

        // 格式化的已传输大小
        [JsonIgnore]
        public string FormattedTransferredSize => FormatFileSize(TransferredSize);

        // 格式化的速度
        [JsonIgnore]
        public string FormattedSpeed => $"{FormatFileSize((long)Speed)}/s";

        // 预计剩余时间
        [JsonIgnore]
        public TimeSpan? EstimatedTimeRemaining
        {
            get
            {
                // Returns null instead of dividing by zero when no speed or size is known yet, so
                // the UI can show an unknown remaining time.
                if (Speed <= 0 || TotalSize <= 0)
                    return null;

                long remainingBytes = TotalSize - TransferredSize;
                // Long bytes divided by a double gives fractional seconds. For example, a 10 MiB
                // total with 4 MiB done at 1 MiB/s gives 6291456 / 1048576 = 6 seconds.
                double remainingSeconds = remainingBytes / Speed;
                return TimeSpan.FromSeconds(remainingSeconds);
            }
        }

        // 格式化文件大小
        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 until the value drops below 1024 or the TB unit is reached. For
            // example, 1536 gives "1.5 KB" and 1024 gives "1 KB", because the 0.## format drops
            // trailing zeros. Values past TB keep growing, such as "2048 TB".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        // INotifyPropertyChanged 实现
        [field: JsonIgnore]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional invoke makes raising the event a no-op when no view has
            // subscribed.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
