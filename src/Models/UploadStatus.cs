namespace Talrovik.Models
{
    /// <summary>
    /// 上传任务状态（UploadTask 使用；上传引擎另有 Core.Transfer.Upload.UploadStatus）
    /// </summary>
    public enum UploadStatus
    {
        Pending,       // 等待中
        Uploading,     // 上传中
        Completed,     // 已完成
        QuickUploaded, // 秒传成功
        Failed,        // 失败
        Cancelled      // 已取消
    }
}
