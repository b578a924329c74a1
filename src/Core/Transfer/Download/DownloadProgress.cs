namespace Talrovik.Core.Transfer.Download
{
    /// <summary>
    /// 下载进度信息
    /// </summary>
    public class DownloadProgress
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskId { get; set; } = string.Empty;
        
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        
        /// <summary>
        /// 已下载大小
        /// </summary>
        public long DownloadedBytes { get; set; }
        
        /// <summary>
        /// 总大小
        /// </summary>
        public long TotalBytes { get; set; }
        
        /// <summary>
        /// 下载进度（0-100）
        /// </summary>
        public double Percentage => TotalBytes > 0 ? (double)DownloadedBytes / TotalBytes * 100 : 0;
        
        /// <summary>
        /// 下载速度（字节/秒）
        /// </summary>
        public double Speed { get; set; }
        
        /// <summary>
        /// 剩余时间（秒）
        /// </summary>
        public double RemainingSeconds => Speed > 0 ? (TotalBytes - DownloadedBytes) / Speed : 0;
    }
}
