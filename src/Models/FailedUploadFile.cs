namespace Talrovik.Models;

/// <summary>
/// 失败的上传文件信息
/// </summary>
public class FailedUploadFile
{
    /// <summary>
    /// 本地文件路径
    /// </summary>
    public string LocalPath { get; set; } = string.Empty;

    /// <summary>
    /// 文件名
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// 远程路径
    /// </summary>
    public string RemotePath { get; set; } = string.Empty;

    /// <summary>
    /// 失败原因
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 文件大小
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// 重试次数
    /// </summary>
    public int RetryCount { get; set; }
}
