namespace Talrovik.Models
{
    /// <summary>
    /// 离线任务状态
    /// </summary>
    public enum OfflineTaskStatus
    {
        Pending,     // 等待中
        Downloading, // 下载中
        Completed,   // 已完成
        Failed,      // 失败
        Paused       // 已暂停
    }

    /// <summary>
    /// 离线任务类型
    /// </summary>
    public enum OfflineTaskType
    {
        Http,
        Magnet,
        Ed2k,
        BitTorrent
    }
}
