/*
 * Plays a remote video in the operating system's default player by first downloading the whole
 * file to a temporary path. OpenWithSystemPlayerAsync checks the extension, resolves a URL through
 * IFileService, streams the body to disk while raising DownloadProgress, then hands the file to
 * the shell. Every failed step gives false rather than an exception. _downloadCts is shared
 * between DownloadToTempAsync, which creates a new source for each download, and CancelDownload,
 * which cancels the current one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Talrovik.Helpers;
using Talrovik.Models;

namespace Talrovik.Services;

/// <summary>
/// 系统播放器服务 - 使用系统默认程序打开视频文件
/// </summary>
public class SystemPlayerService : ISystemPlayerService
{
    private readonly IApiService _apiService;
    private readonly IFileService _fileService;
    private readonly IAppConfigService _configService;
    /// <summary>
    /// Holds the source for the most recent download only; before any download it is null and
    /// CancelDownload does nothing.
    /// </summary>
    private System.Threading.CancellationTokenSource? _downloadCts;

    /// <summary>
    /// Raised synchronously inside the copy loop and once more at the end, so a slow handler slows
    /// the download itself.
    /// </summary>
    public event System.EventHandler<DownloadProgressEventArgs>? DownloadProgress;

    public SystemPlayerService(IApiService apiService, IFileService fileService, IAppConfigService configService)
    {
        _apiService = apiService;
        _fileService = fileService;
        _configService = configService;
    }

    /// <summary>
    /// 使用系统默认程序打开视频文件
    /// </summary>
    public async System.Threading.Tasks.Task<bool> OpenWithSystemPlayerAsync(FileNode fileNode)
    {
        if (fileNode == null)
        {
            return false;
        }

        // 仅打开视频文件
        if (!IsVideoFile(fileNode.FileName))
        {
            // Non-video names are rejected here, before any network request is made.
            return false;
        }

        try
        {
            // 获取下载链接
            string downloadUrl = await GetDownloadUrlAsync(fileNode);
            if (string.IsNullOrEmpty(downloadUrl))
            {
                return false;
            }

            // 下载到临时目录
            string tempFile = await DownloadToTempAsync(fileNode, downloadUrl);
            // Both helpers signal failure, including cancellation, with an empty string rather
            // than an exception.
            if (string.IsNullOrEmpty(tempFile))
            {
                return false;
            }

            // 使用系统默认程序打开
            return OpenWithDefaultApp(tempFile);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 下载取消
    /// </summary>
    public void CancelDownload()
    {
        // Cancelling makes the pending request, read or write throw OperationCanceledException,
        // which DownloadToTempAsync turns into an empty result, so the open call returns false.
        _downloadCts?.Cancel();
    }

    #region Private Methods

    /// <summary>
    /// 获取下载链接
    /// </summary>
    private async System.Threading.Tasks.Task<string> GetDownloadUrlAsync(FileNode fileNode)
    {
        try
        {
            // 优先使用原始文件下载链接
            var response = await _fileService.GetDownloadUrlAsync(fileNode.PickCode);
            // The direct download link is preferred; the play-URL lookup runs only when that link
            // fails or is empty.
            if (response.Success && !string.IsNullOrEmpty(response.Data))
            {
                return response.Data;
            }

            // 如果原始下载失败，尝试获取视频播放地址
            if (IsVideoFile(fileNode.FileName))
            {
                var videoInfo = await _fileService.GetVideoPlayUrlAsync(fileNode.PickCode, 0, 0, null, null, null);
                if (videoInfo.Success)
                {
                    if (!string.IsNullOrEmpty(videoInfo.Data?.VideoUrl))
                    {
                        // A URL containing .m3u8 is never returned; the download link is requested
                        // once more instead, and if that also fails the method ends with an empty
                        // string.
                        if (videoInfo.Data?.VideoUrl.Contains(".m3u8") == true)
                        {
                            // HLS 格式，重新尝试获取下载链接
                            response = await _fileService.GetDownloadUrlAsync(fileNode.PickCode);
                            if (response.Success && !string.IsNullOrEmpty(response.Data))
                            {
                                return response.Data;
                            }
                        }
                        else
                        {
                            return videoInfo.Data.VideoUrl;
                        }
                    }
                }
            }

            return string.Empty;
        }
        catch (System.Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 下载到临时目录
    /// </summary>
    private async System.Threading.Tasks.Task<string> DownloadToTempAsync(FileNode fileNode, string downloadUrl)
    {
        _downloadCts = new System.Threading.CancellationTokenSource();

        try
        {
            string fileExt = System.IO.Path.GetExtension(fileNode.FileName);
            string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "115Life_Downloads");
            System.IO.Directory.CreateDirectory(tempDir);

            // The yyyyMMdd_HHmmss local time stamp keeps repeated opens of one file apart unless
            // they start in the same second, and the original extension is kept so the shell can
            // choose a player.
            string tempFileName = $"{System.IO.Path.GetFileNameWithoutExtension(fileNode.FileName)}_{System.DateTime.Now:yyyyMMdd_HHmmss}{fileExt}";
            string tempFile = System.IO.Path.Combine(tempDir, tempFileName);

            using var httpClient = new HttpClient();
            httpClient.Timeout = System.TimeSpan.FromMinutes(30);

            // 添加认证 Cookie
            var cookie = _apiService.GetCookie();
            // The session cookie from IApiService is added only when it is non-empty.
            if (!string.IsNullOrEmpty(cookie))
            {
                httpClient.DefaultRequestHeaders.Add("Cookie", cookie);
            }

            // 获取应用版本用于 User-Agent
            var appConfig = _configService.GetApplicationConfig();
            var appVersion = appConfig.Version;
            // 使用平台特定的 User-Agent
            httpClient.DefaultRequestHeaders.Add("User-Agent", PlatformHelper.GetUserAgent(appVersion));
            httpClient.DefaultRequestHeaders.Add("Referer", "https://115.com/");

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in 8 KB chunks instead of being buffered in memory; a non-success status throws and
            // yields an empty result.
            using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, _downloadCts.Token);
            response.EnsureSuccessStatusCode();

            // A missing Content-Length is reported as TotalBytes 0, so progress handlers must read
            // 0 as unknown.
            long totalBytes = response.Content.Headers.ContentLength ?? 0;
            using var contentStream = await response.Content.ReadAsStreamAsync(_downloadCts.Token);
            using var fileStream = new System.IO.FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            long downloadedBytes = 0;
            var startTime = System.DateTime.Now;
            System.DateTime lastReportTime = startTime;
            long lastReportedBytes = 0;

            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, _downloadCts.Token)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead, _downloadCts.Token);
                downloadedBytes += bytesRead;

                var now = System.DateTime.Now;
                double timeSinceLastReport = (now - lastReportTime).TotalSeconds;

                // 每 0.5秒 或 每 10MB 报告一次
                if (timeSinceLastReport >= 0.5 || (downloadedBytes - lastReportedBytes) >= 10 * 1024 * 1024)
                {
                    // Speed covers only the interval since the last report: 5 MB over 0.5 s gives
                    // 10 MB/s, and a zero interval gives 0 instead of a division by zero.
                    double speed = timeSinceLastReport > 0 ? (downloadedBytes - lastReportedBytes) / timeSinceLastReport : 0;

                    DownloadProgress?.Invoke(this, new DownloadProgressEventArgs
                    {
                        DownloadedBytes = downloadedBytes,
                        TotalBytes = totalBytes,
                        SpeedBytesPerSecond = speed
                    });

                    lastReportTime = now;
                    lastReportedBytes = downloadedBytes;
                }
            }

            // 最终报告
            DownloadProgress?.Invoke(this, new DownloadProgressEventArgs
            {
                DownloadedBytes = downloadedBytes,
                TotalBytes = totalBytes,
                SpeedBytesPerSecond = 0
            });

            // The path of the timestamped file is returned, and this code never deletes that file.
            return tempFile;
        }
        catch (System.OperationCanceledException)
        {
            return string.Empty;
        }
        catch (System.Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 使用系统默认程序打开文件
    /// </summary>
    private bool OpenWithDefaultApp(string filePath)
    {
        try
        {
            // UseShellExecute makes the operating system open the path with its associated
            // application; any launch failure, such as no associated app, returns false.
            var startInfo = new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            };

            System.Diagnostics.Process.Start(startInfo);
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 检查是否为视频文件
    /// </summary>
    private bool IsVideoFile(string fileName)
    {
        // The lower-casing makes .MKV match as well; a name with no extension yields an empty
        // string and returns false.
        string ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
        return ext == ".mp4" || ext == ".mpg" || ext == ".mov" ||
               ext == ".avi" || ext == ".mkv" || ext == ".flv" ||
               ext == ".wmv" || ext == ".m4v" || ext == ".3gp" || ext == ".mpeg";
    }

    #endregion
}

/// <summary>
/// 本地文件节点
/// </summary>
public class LocalFileNode
{
    /// <summary>
    /// Plain data holder: the strings default to empty and Children to an empty list, so a new node
    /// needs no null checks.
    /// </summary>
    public string FileId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string LocalPath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public string RemotePath { get; set; } = string.Empty;
    public List<LocalFileNode> Children { get; set; } = new List<LocalFileNode>();
    public string FileExtension { get; set; } = string.Empty;
}
