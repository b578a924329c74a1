using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace Talrovik.Models
{
    /// <summary>
    /// 云解压状态，服务器返回的解压状态数值直接转换
    /// </summary>
    public enum ExtractStatus
    {
        None,         // 未解压
        Success,      // 解压完成
        Extracting,   // 解压中
        NeedPassword, // 需要密码
        Failed,       // 解压失败
        Unsupported   // 不支持的格式
    }

    /// <summary>
    /// 压缩包内文件项
    /// </summary>
    public partial class ExtractFileInfo : ObservableObject
    {
        [JsonProperty("file_name")]
        public string FileName { get; set; } = string.Empty;

        [JsonProperty("ico")]
        public string Ico { get; set; } = string.Empty;

        [JsonProperty("size")]
        public long Size { get; set; }

        /// <summary>
        /// 0 = 目录，其他 = 文件
        /// </summary>
        [JsonProperty("file_category")]
        public int FileCategory { get; set; }

        /// <summary>
        /// 压缩包内完整路径
        /// </summary>
        public string FullPath { get; set; } = string.Empty;

        [ObservableProperty]
        private bool _isSelected;

        public string FormattedSize => FileNode.FormatFileSize(Size);

        public string FileIcon
        {
            get
            {
                if (FileCategory == 0) return "📁";

                var ext = (string.IsNullOrEmpty(Ico) ? Path.GetExtension(FileName).TrimStart('.') : Ico).ToLowerInvariant();
                return ext switch
                {
                    "jpg" or "jpeg" or "png" or "gif" or "bmp" or "webp" => "🖼️",
                    "mp4" or "avi" or "mkv" or "mov" or "wmv" or "flv" => "🎬",
                    "mp3" or "wav" or "flac" or "aac" or "m4a" or "ogg" => "🎵",
                    "zip" or "rar" or "7z" or "tar" or "gz" => "📦",
                    _ => "📄"
                };
            }
        }
    }

    /// <summary>
    /// 压缩包内路径节点（paths 数组元素，第一个为根目录）
    /// </summary>
    public class PathItem
    {
        [JsonProperty("file_name")]
        public string FileName { get; set; } = string.Empty;
    }
}
