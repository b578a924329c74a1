/*
 * Wraps a finished TransferTask as a bindable row for a list of downloaded files. The constructor
 * copies the task's id, name, path, size and time into observable properties once, and checks the
 * disk for the file at that moment. The display properties (size text, time text, status,
 * extension, icon path) are computed from those properties on every read and raise no change
 * notifications of their own.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Models;

namespace Talrovik.ViewModels
{
    /// <summary>
    /// 已下载文件视图模型
    /// </summary>
    public partial class DownloadedFileViewModel : ObservableObject
    {
        /// <summary>
        /// Takes a one-time snapshot of the task. Later changes to the task object are not
        /// reflected here.
        /// </summary>
        public DownloadedFileViewModel(TransferTask task)
        {
            TaskId = task.TaskId;
            FileName = task.FileName;
            LocalPath = task.LocalPath;
            FileSize = task.TotalSize;
            // A task with no CompleteTime falls back to its CreateTime, so CompleteTime always
            // ends up holding a real date.
            CompleteTime = task.CompleteTime ?? task.CreateTime;
            // File.Exists returns false rather than throwing for an empty path, a missing file or
            // one it cannot access. A file deleted after this point is not noticed unless
            // FileExists is set again.
            FileExists = System.IO.File.Exists(task.LocalPath);
        }
        
        [ObservableProperty]
        private string _taskId = string.Empty;
        
        [ObservableProperty]
        private string _fileName = string.Empty;
        
        [ObservableProperty]
        private string _localPath = string.Empty;
        
        [ObservableProperty]
        private long _fileSize;
        
        /// <summary>
        /// This DateTime.Now default is always overwritten by the constructor.
        /// </summary>
        [ObservableProperty]
        private DateTime _completeTime = DateTime.Now;
        
        /// <summary>
        /// Drives StatusText: true shows the completed text, false the file-removed text.
        /// </summary>
        [ObservableProperty]
        private bool _fileExists;
        
        /// <summary>
        /// 格式化文件大小
        /// </summary>
        public string FormattedSize
        {
            get
            {
                // Zero is handled up front so it prints as "0 B". Negative sizes skip the loop and
                // print in bytes, such as "-5 B".
                if (FileSize == 0) return "0 B";
                
                string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
                int i = 0;
                double size = FileSize;
                
                // Divides by 1024 until the value is under 1024 or the last unit is reached. For
                // example, 1536 bytes becomes 1.5 with index 1, giving KB. Anything beyond the TB
                // range stays in TB, so 5 × 1024^5 bytes shows as "5120 TB".
                while (size >= 1024 && i < suffixes.Length - 1)
                {
                    size /= 1024;
                    i++;
                }
                
                // "0.##" keeps at most two decimals and drops trailing zeros. For example, 1048576
                // gives "1 MB" and 1500 gives "1.46 KB". The decimal separator follows the current
                // culture.
                return $"{size:0.##} {suffixes[i]}";
            }
        }
        
        /// <summary>
        /// 完成时间显示
        /// </summary>
        public string FormattedCompleteTime => CompleteTime.ToString("yyyy-MM-dd HH:mm:ss");
        
        /// <summary>
        /// 状态文本
        /// </summary>
        public string StatusText => FileExists ? "已完成" : "文件已移除";
        
        /// <summary>
        /// 文件扩展名
        /// </summary>
        public string FileExtension => Path.GetExtension(FileName).ToLower();
        
        /// <summary>
        /// 文件类型图标
        /// </summary>
        public string FileTypeIcon => GetFileTypeIcon();
        
        /// <summary>
        /// Maps the file name's extension to an Avalonia resource URI for an icon image, with
        /// Unknown.png as the fallback.
        /// </summary>
        private string GetFileTypeIcon()
        {
            // Normalizes the extension to bare uppercase. For example, "Photo.JpG" gives ".JpG",
            // then ".jpg", then "jpg", then "JPG". A name with no extension yields an empty string
            // and falls to the default. Only the last extension counts, so "a.tar.gz" matches as
            // "GZ".
            var ext = Path.GetExtension(FileName).ToLowerInvariant().TrimStart('.').ToUpperInvariant();
            // Several extensions share one icon: TIFF uses TIF, PPTX and PPSX use PPT, MIDI uses
            // MID, MD uses TXT, ASS uses SRT, and the common archive types use RAR. The listed
            // source-code types share Files.png.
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
                "HTML" or "HTM" => "avares://Talrovik/Assets/Images/FileTypes/HTML.png",
                "JSON" => "avares://Talrovik/Assets/Images/FileTypes/JSON.png",
                "CS" or "JAVA" or "CPP" or "C" or "H" or "PY" or "JS" or "TS" or "CSS" or "XML" => "avares://Talrovik/Assets/Images/FileTypes/Files.png",
                "EXE" => "avares://Talrovik/Assets/Images/FileTypes/EXE.png",
                "MSI" => "avares://Talrovik/Assets/Images/FileTypes/MSI.png",
                "DMG" => "avares://Talrovik/Assets/Images/FileTypes/DMG.png",
                "APK" => "avares://Talrovik/Assets/Images/FileTypes/APK.png",
                "IPA" => "avares://Talrovik/Assets/Images/FileTypes/IPA.png",
                "SRT" or "ASS" => "avares://Talrovik/Assets/Images/FileTypes/SRT.png",
                "ISO" => "avares://Talrovik/Assets/Images/FileTypes/ISO.png",
                _ => "avares://Talrovik/Assets/Images/FileTypes/Unknown.png",
            };
        }
    }
}
