using System;
using System.Collections.Generic;

namespace Talrovik.Core.Transfer.Download
{
    /// <summary>
    /// 下载断点数据（用于支持断点续传）
    /// </summary>
    public class DownloadResumeData
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskId { get; set; } = string.Empty;
        
        /// <summary>
        /// 本地保存路径
        /// </summary>
        public string LocalPath { get; set; } = string.Empty;
        
        /// <summary>
        /// 下载URL
        /// </summary>
        public string DownloadUrl { get; set; } = string.Empty;
        
        /// <summary>
        /// 文件总大小
        /// </summary>
        public long FileSize { get; set; }
        
        /// <summary>
        /// 已下载字节数
        /// </summary>
        public long DownloadedBytes { get; set; }
        
        /// <summary>
        /// 切片信息列表
        /// </summary>
        public List<DownloadChunk>? Chunks { get; set; }
        
        /// <summary>
        /// 最后更新时间（用于验证URL是否过期）
        /// </summary>
        public DateTime LastUpdateTime { get; set; }
    }

    /// <summary>
    /// 下载切片信息
    /// </summary>
    public class DownloadChunk
    {
        /// <summary>
        /// 切片索引
        /// </summary>
        public int ChunkIndex { get; set; }
        
        /// <summary>
        /// 起始字节位置
        /// </summary>
        public long StartByte { get; set; }
        
        /// <summary>
        /// 结束字节位置
        /// </summary>
        public long EndByte { get; set; }
        
        /// <summary>
        /// 切片大小
        /// </summary>
        public long Size => EndByte - StartByte + 1;
        
        /// <summary>
        /// 已下载字节数
        /// </summary>
        public long DownloadedBytes { get; set; }
        
        /// <summary>
        /// 是否已完成
        /// </summary>
        public bool IsCompleted => DownloadedBytes >= Size;
        
        /// <summary>
        /// 临时文件路径
        /// </summary>
        public string TempFilePath { get; set; } = string.Empty;
        
        /// <summary>
        /// 重试次数
        /// </summary>
        public int RetryCount { get; set; }
    }
}
