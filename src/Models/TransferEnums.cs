namespace Talrovik.Models
{
    /// <summary>
    /// 传输任务类型
    /// </summary>
    public enum TransferType
    {
        Download,
        Upload,
        FolderDownload,
        FolderUpload
    }

    /// <summary>
    /// 传输任务状态
    /// </summary>
    public enum TransferStatus
    {
        Pending,   // 等待中
        Running,   // 传输中
        Paused,    // 已暂停
        Completed, // 已完成
        Failed,    // 失败
        Cancelled  // 已取消
    }
}
