namespace Talrovik.Core.Transfer.Upload
{
    /// <summary>
    /// 上传任务状态
    /// </summary>
    public enum UploadStatus
    {
        /// <summary>
        /// 等待中
        /// </summary>
        Pending,

        /// <summary>
        /// 计算哈希中
        /// </summary>
        Calculating,

        /// <summary>
        /// 初始化中
        /// </summary>
        Initializing,

        /// <summary>
        /// 上传分片中
        /// </summary>
        Uploading,

        /// <summary>
        /// 合并分片中
        /// </summary>
        Completing,

        /// <summary>
        /// 已完成
        /// </summary>
        Completed,

        /// <summary>
        /// 秒传成功
        /// </summary>
        QuickUploaded,

        /// <summary>
        /// 失败
        /// </summary>
        Failed,

        /// <summary>
        /// 已暂停
        /// </summary>
        Paused,

        /// <summary>
        /// 已取消
        /// </summary>
        Cancelled
    }

    /// <summary>
    /// 上传优先级
    /// </summary>
    public enum UploadPriority
    {
        /// <summary>
        /// Values rise with urgency from 0 to 3, so priorities compare by their underlying
        /// integers; changing or reordering these numbers changes that order.
        /// </summary>
        Low = 0,
        Normal = 1,
        High = 2,
        Urgent = 3
    }
}
