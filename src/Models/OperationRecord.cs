using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrovik.Models
{
    /// <summary>
    /// 文件浏览记录项
    /// </summary>
    public class OperationRecord
    {
        /// <summary>
        /// 记录ID
        /// </summary>
        public string RecordId { get; set; } = string.Empty;

        /// <summary>
        /// 文件ID
        /// </summary>
        public string FileId { get; set; } = string.Empty;

        /// <summary>
        /// 上级目录ID
        /// </summary>
        public string ParentId { get; set; } = string.Empty;

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// 文件类别
        /// </summary>
        public int FileCategory { get; set; }

        /// <summary>
        /// 文件类型
        /// </summary>
        public int FileType { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// 上级目录名称
        /// </summary>
        public string ParentName { get; set; } = string.Empty;

        /// <summary>
        /// 操作类型
        /// </summary>
        public OperationType OperationType { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// 文件SHA1
        /// </summary>
        public string Sha1 { get; set; } = string.Empty;

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// 文件提取码
        /// </summary>
        public string PickCode { get; set; } = string.Empty;

        /// <summary>
        /// 图标
        /// </summary>
        public string Ico { get; set; } = string.Empty;

        /// <summary>
        /// 行为类型
        /// </summary>
        public string BehaviorType { get; set; } = string.Empty;

        /// <summary>
        /// 缩略图
        /// </summary>
        public string? Thumb { get; set; }

        /// <summary>
        /// 大缩略图
        /// </summary>
        public string? ThumbL { get; set; }

        /// <summary>
        /// 封面图
        /// </summary>
        public string? DImg { get; set; }

        /// <summary>
        /// 视频链接（视频类型有此字段）
        /// </summary>
        public string? Muc { get; set; }

        /// <summary>
        /// 当前播放进度秒数（视频类型有此字段）
        /// </summary>
        public int CurrentTime { get; set; }

        /// <summary>
        /// 是否播放到最后（视频类型有此字段）
        /// </summary>
        public bool PlayedEnd { get; set; }

        /// <summary>
        /// 最后时间（视频类型有此字段）
        /// </summary>
        public long LastTime { get; set; }

        /// <summary>
        /// 视频长度（视频类型有此字段）
        /// </summary>
        public int PlayLong { get; set; }

        /// <summary>
        /// 视频清晰度（视频类型有此字段）
        /// </summary>
        public int Vdi { get; set; }

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        public string FormattedSize => FormatFileSize(FileSize);

        /// <summary>
        /// 格式化时间
        /// </summary>
        public string FormattedTime => CreateTime.ToString("HH:mm");

        /// <summary>
        /// 格式化日期
        /// </summary>
        public string FormattedDate => FormatDate(CreateTime);

        /// <summary>
        /// 获取操作类型描述
        /// </summary>
        public string OperationDescription => GetOperationDescription();

        /// <summary>
        /// 获取设备类型
        /// </summary>
        public string DevicePlatform => "Windows客户端";

        /// <summary>
        /// 是否为媒体文件（视频或音频）
        /// </summary>
        public bool IsMediaFile => OperationType == OperationType.Video || OperationType == OperationType.Audio;

        /// <summary>
        /// 是否为图片文件
        /// </summary>
        public bool IsImageFile => OperationType == OperationType.Image;

        /// <summary>
        /// 获取播放进度（0-1之间）
        /// </summary>
        public double PlayProgress
        {
            get
            {
                // Unlike OfflineTask.Progress this is a 0 to 1 fraction, clamped at 1 when the
                // saved position passes the length.
                if (PlayLong <= 0) return 0;
                return Math.Min(1.0, (double)CurrentTime / PlayLong);
            }
        }

        /// <summary>
        /// 获取文件图标（基于文件扩展名）
        /// </summary>
        public string FileIcon => GetFileIcon();

        /// <summary>
        /// 获取文件图标
        /// </summary>
        private string GetFileIcon()
        {
            // Ico is compared without a dot, unlike LocalDownloadFile which matches ".ext";
            // unknown extensions show the folder icon.
            string ext = Ico.ToLower();
            
            if (ext == "jpg" || ext == "png" || ext == "gif" || ext == "bmp" || ext == "jpeg")
                return "🖼️";
            
            if (ext == "mp4" || ext == "avi" || ext == "mkv" || ext == "mov")
                return "🎬";
            
            if (ext == "mp3" || ext == "wav" || ext == "flac" || ext == "aac" || ext == "m4a")
                return "🎵";
            
            if (ext == "doc" || ext == "docx" || ext == "pdf" || ext == "txt")
                return "📄";
            
            return "📁";
        }

        /// <summary>
        /// 获取操作描述
        /// </summary>
        private string GetOperationDescription()
        {
            return OperationType switch
            {
                OperationType.Image => "浏览图片",
                OperationType.Video => "浏览视频",
                OperationType.Audio => "浏览音频",
                OperationType.Document => "浏览文档",
                _ => "未知操作"
            };
        }

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            // Zero bytes shows "-", treating it as no size.
            if (bytes == 0) return "-";
            
            if (bytes < 1024)
                return $"{bytes} B";
            else if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:0.#} KB";
            else if (bytes < 1024 * 1024 * 1024)
                return $"{bytes / (1024.0 * 1024.0):0.#} MB";
            else
                return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.##} GB";
        }

        /// <summary>
        /// 格式化日期
        /// </summary>
        private string FormatDate(DateTime date)
        {
            var now = DateTime.Today;
            var yesterday = now.AddDays(-1);
            
            // Comparison uses the local current date at the moment of reading, so a bound label
            // changes from "今天" to "昨天" only when it is re-read after midnight.
            if (date.Date == now)
                return "今天";
            if (date.Date == yesterday)
                return "昨天";
            
            // Older dates drop the year, so the same day in different years shows identically.
            return date.ToString("MM月dd日");
        }
    }

    /// <summary>
    /// 记录分组（按日期）
    /// </summary>
    public class OperationRecordGroup
    {
        /// <summary>
        /// 日期
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// 日期标题（今天、昨天、具体日期）
        /// </summary>
        public string DateTitle { get; set; } = string.Empty;

        /// <summary>
        /// 该日期下的时间分组
        /// </summary>
        public List<OperationTimeGroup> TimeGroups { get; set; } = new();
    }
}
