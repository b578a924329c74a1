using System;

namespace Talrovik.Models
{
    /// <summary>
    /// 离线下载任务
    /// </summary>
    public class OfflineTask
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskId { get; set; } = string.Empty;

        /// <summary>
        /// 文件信息Hash
        /// </summary>
        public string InfoHash { get; set; } = string.Empty;

        /// <summary>
        /// 任务名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 任务类型
        /// </summary>
        public OfflineTaskType Type { get; set; }

        /// <summary>
        /// 文件URL或Magnet链接
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// 任务状态
        /// </summary>
        public OfflineTaskStatus Status { get; set; }

        /// <summary>
        /// 文件总大小（字节）
        /// </summary>
        public long TotalSize { get; set; }

        /// <summary>
        /// 已下载大小（字节）
        /// </summary>
        public long DownloadedSize { get; set; }

        /// <summary>
        /// 下载进度百分比
        /// </summary>
        public double Progress
        {
            get
            {
                // A zero or negative total reports 0 progress instead of dividing by zero.
                if (TotalSize <= 0) return 0;
                // Progress is 0 to 100, e.g. 512 of 2048 bytes gives 25; it is not clamped, so a
                // downloaded size above the total exceeds 100.
                return (double)DownloadedSize / TotalSize * 100.0;
            }
        }

        /// <summary>
        /// 下载速度（字节/秒）
        /// </summary>
        public long Speed { get; set; }

        /// <summary>
        /// 保存路径
        /// </summary>
        public string SavePath { get; set; } = string.Empty;

        /// <summary>
        /// 文件ID
        /// </summary>
        public string FileId { get; set; } = string.Empty;

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// 完成时间
        /// </summary>
        public DateTime? CompleteTime { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// BT种子的对等节点数
        /// </summary>
        public int Peers { get; set; }

        /// <summary>
        /// 任务名称（计算属性兼容前端）
        /// </summary>
        public string TaskName => !string.IsNullOrEmpty(Name) ? Name : "未命名任务";

        /// <summary>
        /// 进度百分比（双精度兼容前端）
        /// </summary>
        public double ProgressPercentage => Progress;

        /// <summary>
        /// 总大小格式化字符串（兼容前端）
        /// </summary>
        public string FormattedSize
        {
            get
            {
                // Only exactly zero shows "未知"; a negative total falls through and prints as
                // negative bytes.
                if (TotalSize == 0) return "未知";

                string[] sizes = { "B", "KB", "MB", "GB", "TB" };
                double len = TotalSize;
                int order = 0;

                // Same 1024-step scaling as the local file list, capped at TB, e.g. 3221225472
                // gives "3 GB".
                while (len >= 1024 && order < sizes.Length - 1)
                {
                    order++;
                    len = len / 1024;
                }

                return $"{len:0.##} {sizes[order]}";
            }
        }

        /// <summary>
        /// 是否已完成
        /// </summary>
        public bool IsCompleted => Status == OfflineTaskStatus.Completed;

        /// <summary>
        /// 是否正在下载
        /// </summary>
        public bool IsDownloading => Status == OfflineTaskStatus.Downloading;

        /// <summary>
        /// 是否失败
        /// </summary>
        public bool IsFailed => Status == OfflineTaskStatus.Failed;

        /// <summary>
        /// 是否等待中
        /// </summary>
        public bool IsPending => Status == OfflineTaskStatus.Pending;
    }
}
