/*
 * Describes a single file upload and its progress as plain settable properties, with no change
 * notification or computed values. Storage credentials and the identifiers returned at completion
 * are held alongside the local file details.
 */
namespace Talrovik.Models
{
    /// <summary>
    /// 上传任务
    /// </summary>
    public class UploadTask
    {
        public string TaskId { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public string TargetFolderId { get; set; } = "0";  // 115的根目录ID是"0"
        public string FileSHA1 { get; set; }  // 115的sha1参数
        public long UploadedBytes { get; set; }
        /// <summary>
        /// Progress is stored rather than computed from UploadedBytes and FileSize, so whoever
        /// updates one must keep the other in step.
        /// </summary>
        public double Progress { get; set; }
        public UploadStatus Status { get; set; }
        public string ErrorMessage { get; set; }

        // 115特有字段
        public OSSUploadCredentials OSSCredentials { get; set; }
        public string PickCode { get; set; }  // 上传完成后返回
        public string FileId { get; set; }    // 上传完成后返回
        public string UploadLogs { get; set; }  // 详细上传日志
    }
}
