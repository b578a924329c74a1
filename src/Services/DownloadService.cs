/*
 * Downloads a FileNode to a local path through a lazily created DownloadEngine, and reports
 * progress to a plain (downloaded bytes, total bytes, speed) callback. DownloadResumeData is a
 * plain property bag of task id, URL, temp path, sizes and last update time. DownloadFileAsync
 * gets the engine, adapts the engine's progress reports to the callback, and passes on the node's
 * pick code, id and size.
 */
using Talrovik.Core.Transfer.Download;
using Talrovik.Models;

namespace Talrovik.Services;

/// <summary>
/// 下载任务数据
/// </summary>
public class DownloadResumeData
{
    /// <summary>
    /// 下载任务ID
    /// </summary>
    public string TaskId { get; set; } = string.Empty;

    /// <summary>
    /// 下载URL
    /// </summary>
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// 临时文件路径
    /// </summary>
    public string TempFilePath { get; set; } = string.Empty;

    /// <summary>
    /// 文件总大小
    /// </summary>
    public long TotalSize { get; set; }

    /// <summary>
    /// 已下载字节数
    /// </summary>
    public long DownloadedBytes { get; set; }

    /// <summary>
    /// 最后更新时间
    /// </summary>
    public DateTime LastUpdateTime { get; set; }
}

/// <summary>
/// 下载服务实现
/// 使用 Talrovik.Core.Transfer.Download.DownloadEngine 进行下载
/// </summary>
public class DownloadService : IDownloadService
{
    private readonly IFileService _fileService;
    private readonly IAuthService _authService;
    private readonly IAppConfigService _configService;
    /// <summary>
    /// Built on the first call to GetDownloadEngine, then reused for every later download through
    /// this instance.
    /// </summary>
    private DownloadEngine? _downloadEngine;

    /// <summary>
    /// 构造函数
    /// </summary>
    public DownloadService(IFileService fileService, IApiService apiService, IAuthService authService, IAppConfigService configService)
    {
        _fileService = fileService;
        _authService = authService;
        _configService = configService;
    }

    /// <summary>
    /// 获取或创建下载引擎
    /// </summary>
    private DownloadEngine GetDownloadEngine()
    {
        return _downloadEngine ??= new DownloadEngine(_fileService, _authService, _configService);
    }

    /// <summary>
    /// 下载文件
    /// </summary>
    public async Task<bool> DownloadFileAsync(FileNode file, string localPath, Action<long, long, double>? progressCallback = null, CancellationToken cancellationToken = default)
    {
        // The catch uses a bare throw, so every exception, including cancellation, reaches the
        // caller with its original stack trace.
        try
        {
            var engine = GetDownloadEngine();

            // 转换进度回调
            var progress = new Progress<DownloadProgress>(p =>
            {
                // Progress<T> posts each report through the SynchronizationContext captured at
                // construction, so the callback can run on the caller's context; with a null
                // callback, reports do nothing.
                progressCallback?.Invoke(p.DownloadedBytes, p.TotalBytes, p.Speed);
            });

            return await engine.DownloadFileAsync(file.PickCode, file.FileId, localPath, file.FileSize, progress, cancellationToken);
        }
        catch (Exception)
        {
            // 重新抛出异常，让调用者处理
            throw;
        }
    }
}
