using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Models
{
    /// <summary>
    /// 回收站项目
    /// </summary>
    public partial class RecycleBinItem : ObservableObject
    {
        public string Id { get; set; } = string.Empty;
        public string FileId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long FileSize { get; set; }
        /// <summary>
        /// 服务器 type 字段；缺省 "1" 表示文件，其他值按文件夹处理
        /// </summary>
        public string Type { get; set; } = "1";
        public string Icon { get; set; } = string.Empty;
        public string ParentId { get; set; } = string.Empty;
        public string OriginalPath { get; set; } = string.Empty;
        /// <summary>
        /// 删除时间（Unix 秒）
        /// </summary>
        public long DeleteTime { get; set; }
        public string PickCode { get; set; } = string.Empty;
        public string Sha1 { get; set; } = string.Empty;
        public int PlayLong { get; set; }
        public string ThumbUrl { get; set; } = string.Empty;

        [ObservableProperty]
        private bool _isSelected;

        private bool IsFolder => Type != "1";

        public string FormattedSize => FileNode.FormatFileSize(FileSize);

        public string FormattedDeleteTime => DeleteTime > 0
            ? DateTimeOffset.FromUnixTimeSeconds(DeleteTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
            : "-";

        public string FileTypeText
        {
            get
            {
                if (IsFolder) return "文件夹";
                var ext = Path.GetExtension(FileName).TrimStart('.');
                return string.IsNullOrEmpty(ext) ? "文件" : ext.ToUpperInvariant();
            }
        }

        // 图标路径与文件列表一致
        public string FileTypeIcon => new FileNode { FileName = FileName, IsDirectory = IsFolder }.FileTypeIcon;
    }
}
