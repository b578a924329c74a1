/*
 * Holds one file or folder entry as a bindable model. Most members are plain auto-properties that
 * callers set and that raise no change events. The fields marked [ObservableProperty] become
 * generated public properties (IsStarred, Rating, Note, IsSelected) that notify through
 * ObservableObject, and Rating and Note also notify HasRating and HasNote. Display values are
 * computed on every read: FormattedSize goes through the shared FormatFileSize helper,
 * FileTypeIcon picks an Avalonia asset URI from the extension in FileName, and the
 * IsVideo/IsAudio/IsImage/IsDocument/IsArchive flags test FileExtension against fixed lists.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Talrovik.Models
{
    public partial class FileNode : ObservableObject
    {
        public string FileId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public long FileSize { get; set; }
        public string ParentId { get; set; } = string.Empty;
        public string CategoryId { get; set; } = string.Empty;
        /// <summary>
        /// A settable string that stands apart from FormattedSize; FormattedSize is recomputed from
        /// FileSize on each read, and nothing here keeps the two in step.
        /// </summary>
        public string FileSizeFormatted { get; set; } = string.Empty;
        
        public string PickCode { get; set; } = string.Empty;
        public string Sha1 { get; set; } = string.Empty;
        public string FileExtension { get; set; } = string.Empty;
        public string ThumbnailUrl { get; set; } = string.Empty;
        public string IconUrl { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string PlayUrl { get; set; } = string.Empty;
        public bool IsHidden { get; set; }
        /// <summary>
        /// The generator turns _isStarred into a public IsStarred property that raises
        /// PropertyChanged when its value changes, so bound views update; the plain auto-properties
        /// around it do not.
        /// </summary>
        [ObservableProperty]
        private bool _isStarred;
        public bool IsShared { get; set; }
        public bool IsPinned { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime ModifyTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        
        // 媒体信息
        public int Duration { get; set; } // 视频/音频时长（秒）
        public int Width { get; set; } // 视频/图片宽度
        public int Height { get; set; } // 视频/图片高度
        public string VideoDefinition { get; set; } = string.Empty; // 视频清晰度
        public string AudioBitrate { get; set; } = string.Empty; // 音频比特率
        
        // 标签和评分
        public List<string> Tags { get; set; } = new();
        /// <summary>
        /// Labels, LabelIds and Tags are three independent lists, and nothing in this class keeps
        /// them consistent with each other.
        /// </summary>
        public List<string> Labels { get; set; } = new(); // 兼容旧代码
        public List<string> LabelIds { get; set; } = new();
        /// <summary>
        /// Setting the generated Rating also raises PropertyChanged for HasRating, so a view bound
        /// to HasRating refreshes; the default 0 reads as no rating.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasRating))]
        private int _rating; // 1-5星评分
        
        // 备注和描述
        public string Remarks { get; set; } = string.Empty;
        public string Desc { get; set; } = string.Empty;
        /// <summary>
        /// Setting Note also notifies HasNote; a note of only spaces counts as no note, because
        /// HasNote uses IsNullOrWhiteSpace.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasNote))]
        private string _note = string.Empty;
        public bool HasNote => !string.IsNullOrWhiteSpace(Note);
        public bool HasRating => Rating > 0;
        
        // 文件统计（文件夹专用）
        public int FileCount { get; set; } // 文件数量
        public int FolderCount { get; set; } // 子文件夹数量
        
        // 共享和权限
        public string ShareId { get; set; } = string.Empty;
        public string ShareCode { get; set; } = string.Empty;
        public int Fvs { get; set; } // 文件可见性
        public int ShareStatus { get; set; } // 共享状态
        public DateTime ShareExpireTime { get; set; }
        
        // 回收站相关
        public DateTime? DeletedTime { get; set; }
        public string OriginalPath { get; set; } = string.Empty;
        
        // 云下载相关
        public bool IsCloudExtract { get; set; }
        public string OriginalUrl { get; set; } = string.Empty;
        
        [ObservableProperty]
        private bool _isSelected;
        
        public string FormattedSize => FormatFileSize(FileSize);
        
        public string FileTypeIcon => GetFileTypeIcon();
        
        /// <summary>
        /// These flags are recomputed from FileExtension on each read and raise no change
        /// notification, so changing FileExtension does not by itself refresh a bound view.
        /// </summary>
        public bool IsVideo => IsVideoFile();
        public bool IsAudio => IsAudioFile();
        public bool IsImage => IsImageFile();
        public bool IsDocument => IsDocumentFile();
        public bool IsArchive => IsArchiveFile();
        
        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the unit reaches TB, then prints at
        /// most two decimals. For example, 1536 gives "1.5 KB" and 1572864 gives "1.5 MB", while
        /// 2^50 bytes stays in TB as "1024 TB". Zero returns "-" rather than "0 B", and a negative
        /// size skips the loop and prints in B. Being internal static, it needs no instance and can
        /// be called from anywhere in the assembly.
        /// </summary>
        internal static string FormatFileSize(long bytes)
        {
            if (bytes == 0) return "-";
            
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            
            return $"{len:0.##} {sizes[order]}";
        }
        
        /// <summary>
        /// Folders are checked first, so their names never reach the extension table. The extension
        /// comes from FileName, not FileExtension, and is upper-cased without its dot, so
        /// "Clip.Mp4" gives "MP4". A name with no extension yields an empty string and falls to
        /// Unknown.png, and for "a.tar.gz" only "GZ" is seen.
        /// </summary>
        private string GetFileTypeIcon()
        {
            if (IsDirectory) return "avares://Talrovik/Assets/Images/FileTypes/Folder.png";
            
            var ext = Path.GetExtension(FileName).ToLowerInvariant().TrimStart('.').ToUpperInvariant();
            // Several extensions share one image: ZIP, 7Z, TAR, GZ and BZ2 use RAR.png, PPTX and
            // PPSX use PPT.png, and the listed source-code types use Files.png. Matching is exact,
            // so any unlisted extension, such as XZ, falls to Unknown.png.
            return ext switch
            {
                "JPG" => "avares://Talrovik/Assets/Images/FileTypes/JPG.png",
                "JPEG" => "avares://Talrovik/Assets/Images/FileTypes/JPEG.png",
                "PNG" => "avares://Talrovik/Assets/Images/FileTypes/PNG.png",
                "GIF" => "avares://Talrovik/Assets/Images/FileTypes/GIF.png",
                "BMP" => "avares://Talrovik/Assets/Images/FileTypes/BMP.png",
                "WEBP" => "avares://Talrovik/Assets/Images/FileTypes/WEBP.png",
                "SVG" => "avares://Talrovik/Assets/Images/FileTypes/SVG.png",
                "HEIC" => "avares://Talrovik/Assets/Images/FileTypes/HEIC.png",
                "TIF" or "TIFF" => "avares://Talrovik/Assets/Images/FileTypes/TIF.png",
                "RAW" => "avares://Talrovik/Assets/Images/FileTypes/RAW.png",
                "PSD" => "avares://Talrovik/Assets/Images/FileTypes/PSD.png",
                "MP4" => "avares://Talrovik/Assets/Images/FileTypes/MP4.png",
                "AVI" => "avares://Talrovik/Assets/Images/FileTypes/AVI.png",
                "MKV" => "avares://Talrovik/Assets/Images/FileTypes/MKV.png",
                "MOV" => "avares://Talrovik/Assets/Images/FileTypes/MOV.png",
                "WMV" => "avares://Talrovik/Assets/Images/FileTypes/WMV.png",
                "FLV" => "avares://Talrovik/Assets/Images/FileTypes/FLV.png",
                "WEBM" => "avares://Talrovik/Assets/Images/FileTypes/WEBM.png",
                "M4V" => "avares://Talrovik/Assets/Images/FileTypes/M4V.png",
                "3GP" => "avares://Talrovik/Assets/Images/FileTypes/3GP.png",
                "RMVB" => "avares://Talrovik/Assets/Images/FileTypes/RMVB.png",
                "MP3" => "avares://Talrovik/Assets/Images/FileTypes/MP3.png",
                "WAV" => "avares://Talrovik/Assets/Images/FileTypes/WAV.png",
                "FLAC" => "avares://Talrovik/Assets/Images/FileTypes/FLAC.png",
                "AAC" => "avares://Talrovik/Assets/Images/FileTypes/AAC.png",
                "OGG" => "avares://Talrovik/Assets/Images/FileTypes/OGG.png",
                "M4A" => "avares://Talrovik/Assets/Images/FileTypes/M4A.png",
                "WMA" => "avares://Talrovik/Assets/Images/FileTypes/WMA.png",
                "APE" => "avares://Talrovik/Assets/Images/FileTypes/APE.png",
                "AIFF" => "avares://Talrovik/Assets/Images/FileTypes/AIFF.png",
                "MID" or "MIDI" => "avares://Talrovik/Assets/Images/FileTypes/MID.png",
                "PDF" => "avares://Talrovik/Assets/Images/FileTypes/PDF.png",
                "DOC" => "avares://Talrovik/Assets/Images/FileTypes/DOC.png",
                "DOCX" => "avares://Talrovik/Assets/Images/FileTypes/DOCX.png",
                "XLS" => "avares://Talrovik/Assets/Images/FileTypes/XLS.png",
                "XLSX" => "avares://Talrovik/Assets/Images/FileTypes/XLSX.png",
                "PPT" => "avares://Talrovik/Assets/Images/FileTypes/PPT.png",
                "PPTX" or "PPSX" => "avares://Talrovik/Assets/Images/FileTypes/PPT.png",
                "TXT" or "MD" => "avares://Talrovik/Assets/Images/FileTypes/TXT.png",
                "RTF" => "avares://Talrovik/Assets/Images/FileTypes/RTF.png",
                "WPS" => "avares://Talrovik/Assets/Images/FileTypes/WPS.png",
                "CSV" => "avares://Talrovik/Assets/Images/FileTypes/CSV.png",
                "PAGES" => "avares://Talrovik/Assets/Images/FileTypes/PAGES.png",
                "NUMBERS" => "avares://Talrovik/Assets/Images/FileTypes/NUMBERS.png",
                "KEYNOTE" => "avares://Talrovik/Assets/Images/FileTypes/KEYNOTE.png",
                "ZIP" or "7Z" or "TAR" or "GZ" or "BZ2" => "avares://Talrovik/Assets/Images/FileTypes/RAR.png",
                "RAR" => "avares://Talrovik/Assets/Images/FileTypes/RAR.png",
                "ISO" => "avares://Talrovik/Assets/Images/FileTypes/ISO.png",
                "SRT" or "ASS" => "avares://Talrovik/Assets/Images/FileTypes/SRT.png",
                "HTML" or "HTM" => "avares://Talrovik/Assets/Images/FileTypes/HTML.png",
                "JSON" => "avares://Talrovik/Assets/Images/FileTypes/JSON.png",
                "CS" or "JAVA" or "CPP" or "C" or "H" or "PY" or "JS" or "TS" or "CSS" or "XML" => "avares://Talrovik/Assets/Images/FileTypes/Files.png",
                "EXE" => "avares://Talrovik/Assets/Images/FileTypes/EXE.png",
                "MSI" => "avares://Talrovik/Assets/Images/FileTypes/MSI.png",
                "DMG" => "avares://Talrovik/Assets/Images/FileTypes/DMG.png",
                "APK" => "avares://Talrovik/Assets/Images/FileTypes/APK.png",
                "IPA" => "avares://Talrovik/Assets/Images/FileTypes/IPA.png",
                _ => "avares://Talrovik/Assets/Images/FileTypes/Unknown.png"
            };
        }
        
        /// <summary>
        /// The media checks below compare the extension with a leading dot; the file list gives
        /// FileExtension without one (the service's "ico"), so the dot is added when missing.
        /// </summary>
        private string DottedExtension => "." + FileExtension.TrimStart('.').ToLower();

        /// <summary>
        /// DottedExtension makes the test case-insensitive, so "MP4", "mp4" and ".mp4" all become
        /// ".mp4". An empty FileExtension becomes "." and matches none of the five sets. TS counts
        /// as video here, while the icon table gives TS the generic code image.
        /// </summary>
        private bool IsVideoFile()
        {
            var ext = DottedExtension;
            return ext is ".mp4" or ".avi" or ".mkv" or ".mov" or ".flv" or ".wmv" or ".m4v" or ".ts";
        }
        
        /// <summary>
        /// AIFF and MID have their own icons in the table above but are not in this set, so IsAudio
        /// is false for them.
        /// </summary>
        private bool IsAudioFile()
        {
            var ext = DottedExtension;
            return ext is ".mp3" or ".wav" or ".m4a" or ".wma" or ".aac" or ".ogg" or ".ape" or ".flac";
        }
        
        /// <summary>
        /// HEIC, TIF and RAW have icons above but are not counted as images here.
        /// </summary>
        private bool IsImageFile()
        {
            var ext = DottedExtension;
            return ext is ".jpg" or ".png" or ".gif" or ".bmp" or ".svg" or ".jpeg" or ".webp";
        }
        
        /// <summary>
        /// PPSX, RTF, CSV and MD fall outside this set.
        /// </summary>
        private bool IsDocumentFile()
        {
            var ext = DottedExtension;
            return ext is ".pdf" or ".doc" or ".xls" or ".ppt" or ".txt" or ".docx" or ".xlsx" or ".pptx";
        }
        
        /// <summary>
        /// XZ counts as an archive here although the icon table has no XZ entry, and ISO counts as
        /// one too.
        /// </summary>
        private bool IsArchiveFile()
        {
            var ext = DottedExtension;
            return ext is ".zip" or ".rar" or ".tar" or ".bz2" or ".iso" or ".7z" or ".gz" or ".xz";
        }
    }
}
