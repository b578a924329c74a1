/*
 * Describes one local file or folder entry and turns its raw name, size, time and folder flag into
 * display text. FormattedSize goes through FormatFileSize, which ignores Size for folders.
 * TypeIcon shows a folder glyph for directories and otherwise asks GetFileIcon for one chosen by
 * extension. Every derived property is recomputed on each read, so it always reflects the current
 * settable fields.
 */
using System;
using System.IO;

namespace Talrovik.Models
{
    /// <summary>
    /// 本地下载文件和文件夹模型
    /// </summary>
    public class LocalDownloadFile
    {
        /// <summary>
        /// 文件/文件夹名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 文件/文件夹大小（字节）
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// 修改时间
        /// </summary>
        public DateTime ModifyTime { get; set; }

        /// <summary>
        /// 是否为文件夹
        /// </summary>
        public bool IsDirectory { get; set; }

        /// <summary>
        /// 文件/文件夹路径
        /// </summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// 格式化的文件大小显示
        /// </summary>
        public string FormattedSize => FormatFileSize(Size);

        /// <summary>
        /// 格式化的修改时间显示
        /// </summary>
        public string FormattedTime => ModifyTime.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// 文件类型图标
        /// </summary>
        public string TypeIcon => IsDirectory ? "📁" : GetFileIcon();

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            // The folder check comes before any use of bytes, so a folder with a nonzero Size
            // still shows "-".
            if (IsDirectory) return "-";
            
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            
            // The loop stops once the value drops below 1024 or the unit reaches TB. For example,
            // 1536 bytes takes one division and becomes 1.5 KB. A size of 2048 TB stays in TB
            // because no larger unit exists.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            
            // The "0.##" format keeps at most two decimals and drops trailing zeros, so 1024 bytes
            // prints "1 KB". Negative sizes skip the loop and print in B.
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// 根据文件扩展名获取图标
        /// </summary>
        private string GetFileIcon()
        {
            // GetExtension keeps the leading dot and returns an empty string when the name has
            // none, which falls to the default icon. Lowercasing lets ".MP3" match.
            string extension = System.IO.Path.GetExtension(Name).ToLower();
            return extension switch
            {
                ".mp3" or ".wav" or ".m4a" or ".flac" => "🎵",
                ".mp4" or ".avi" or ".mkv" or ".mov" => "🎬",
                ".jpg" or ".jpeg" or ".png" or ".gif" => "🖼️",
                ".pdf" => "📄",
                ".doc" or ".docx" => "📝",
                ".xls" or ".xlsx" => "📊",
                ".zip" or ".rar" or ".7z" => "🗜️",
                _ => "📄"
            };
        }
    }
}
