/*
 * Downloads a file to a local path, either in one stream for files under 10 MB or as byte-range
 * chunks fetched in parallel into temporary files and then joined in order. DownloadAsync builds
 * or resumes the chunk list, starts one throttled task per unfinished chunk and, once all chunks
 * are complete, merges them into the target and deletes the temporary folder. Each chunk task
 * continues from any bytes already in its temporary file, refreshes the URL when the server
 * answers 403, and retries with exponential backoff. All chunk tasks share one current-URL
 * variable and one progress clock, so a refresh or a progress report made by one chunk affects all
 * of them.
 */
using System.Text;
using System.Security.Cryptography;
using Talrovik.Core.Http;

namespace Talrovik.Core.Transfer.Download;

/// <summary>
/// 多线程下载器 - 将大文件分成多个分片并行下载
/// </summary>
public class MultiThreadDownloader
{
    private const long ChunkSize = 5 * 1024 * 1024; // 5MB per chunk
    /// <summary>
    /// Files under this size, and a fileSize of 0 for an unknown size, take the single-stream path.
    /// </summary>
    private const long MinFileSizeForMultiThread = 10 * 1024 * 1024; // 小于10MB的文件使用单线程下载
    /// <summary>
    /// This caps the chunk count for new downloads. The actual count is the smaller of this and the
    /// processor count.
    /// </summary>
    private const int MaxThreads = 8; // 最大分片数
    private const int MaxConcurrentChunks = 4; // 最大并发分片数

    private readonly IHttpClient _httpClient;
    private readonly string _tempDirectory;
    /// <summary>
    /// The semaphore belongs to the instance, so every download running on the same downloader
    /// shares the four slots.
    /// </summary>
    private readonly SemaphoreSlim _throttle = new(MaxConcurrentChunks, MaxConcurrentChunks);

    public MultiThreadDownloader(IHttpClient httpClient, string? tempDirectory = null)
    {
        _httpClient = httpClient;
        _tempDirectory = tempDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "115Life", "DownloadTemp");
        // The temporary root is created as soon as the downloader is built, and every task gets
        // its own subfolder inside it.
        Directory.CreateDirectory(_tempDirectory);
    }

    /// <summary>
    /// 下载单个文件（支持多线程）
    /// </summary>
    /// <param name="url">下载 URL</param>
    /// <param name="localPath">保存路径</param>
    /// <param name="fileSize">文件总大小（字节），可以为 0 表示未知</param>
    /// <param name="progress">进度回调</param>
    /// <param name="resumeChunks">续传分片数据（从数据库加载，如果提供则不重新创建分片）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="refreshUrlCallback">刷新URL回调（当URL过期时调用，返回新URL）</param>
    public async Task<bool> DownloadAsync(string url, string localPath, long fileSize, IProgress<DownloadProgress>? progress = null, List<DownloadChunk>? resumeChunks = null, CancellationToken cancellationToken = default, Func<Task<string?>>? refreshUrlCallback = null)
    {
        try
        {
            // 小文件直接单线程下载
            if (fileSize < MinFileSizeForMultiThread)
            {
                // Small files skip the temporary folder and the chunk logic entirely and are
                // written straight to localPath.
                return await SingleThreadDownloadAsync(url, localPath, fileSize, progress, cancellationToken);
            }

            // 计算分片数量
            int threadCount = Math.Min(Environment.ProcessorCount, MaxThreads);
            // Resumed chunks are used as given, so their byte ranges and completion state come
            // from the caller rather than from fileSize.
            var chunks = resumeChunks ?? CreateChunks(fileSize, threadCount);

            // 生成任务ID
            var taskId = BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes(localPath)))
                .Replace("-", "")[..16];

            // This single variable is captured by every chunk task. After a refresh, later
            // requests from any chunk read the new URL through the getUrl delegate.
            string currentUrl = url;

            // 确保下载目录存在
            var dl = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(dl)) Directory.CreateDirectory(dl);

            // 创建临时文件夹
            var tempDir = Path.Combine(_tempDirectory, taskId);
            // The folder name is the first 16 hex characters of the SHA-256 of localPath. The same
            // target path always maps to the same folder, which lets a later run find its partial
            // chunk files.
            Directory.CreateDirectory(tempDir);

            // 设置每个分片的临时文件路径
            foreach (var chunk in chunks)
            {
                // Paths already stored on resumed chunks are kept, so they point at the files
                // written in the earlier run.
                if (string.IsNullOrEmpty(chunk.TempFilePath))
                {
                    chunk.TempFilePath = Path.Combine(tempDir, $"chunk_{chunk.ChunkIndex}.tmp");
                }
            }

            // 进度状态追踪（用于计算速度和进度）
            var lastProgressTime = DateTime.Now;
            // The progress timestamp and byte total are shared by all chunk callbacks. A report
            // goes out at most once every 500 ms, no matter which chunk triggers it.
            long lastTotalDownloaded = 0;

            // 并发下载所有分片（使用SemaphoreSlim控制并发数）
            var downloadTasks = chunks
                .Where(c => !c.IsCompleted)
                .Select(chunk => DownloadChunkWithThrottleAsync(
                    () => currentUrl,
                    chunk,
                    () => {
                        // 每500ms更新一次
                        var now = DateTime.Now;
                        var elapsed = now - lastProgressTime;
                        if (elapsed.TotalMilliseconds >= 500)
                        {
                            // The total is summed across all chunks, not only the one that
                            // triggered the callback. Speed is the change since the last report
                            // divided by the elapsed seconds: 2,000,000 bytes over 0.5 s gives
                            // 4,000,000 B/s.
                            var totalDownloaded = chunks.Sum(c => c.DownloadedBytes);
                            var bytesSinceLast = totalDownloaded - lastTotalDownloaded;
                            var timeSinceLast = elapsed.TotalSeconds;
                            var speed = timeSinceLast > 0 ? Math.Max(0, bytesSinceLast / timeSinceLast) : 0;

                            lastProgressTime = now;
                            lastTotalDownloaded = totalDownloaded;

                            progress?.Report(new DownloadProgress
                            {
                                TaskId = taskId,
                                FileName = Path.GetFileName(localPath),
                                DownloadedBytes = totalDownloaded,
                                TotalBytes = fileSize,
                                Speed = (double)speed
                            });
                        }
                    },
                    async () => {
                        // Without a refresh callback this returns the unchanged URL, so a retry
                        // after a 403 uses the same address again.
                        if (refreshUrlCallback != null)
                        {
                            currentUrl = await refreshUrlCallback();
                            return currentUrl;
                        }
                        return currentUrl;
                    },
                    cancellationToken));

            // Tasks that fail are not awaited one by one, so WhenAll rethrows the first chunk
            // failure and the merge is skipped.
            await Task.WhenAll(downloadTasks);

            // 检查是否所有分片都成功下载
            var incompleteChunks = chunks.Where(c => !c.IsCompleted).ToList();
            // This second check catches chunks that ended without throwing but are still not
            // marked complete.
            if (incompleteChunks.Any())
            {
                throw new Exception("Not all chunks downloaded successfully");
            }

            // 合并分片到目标文件
            await MergeChunksAsync(chunks, localPath, cancellationToken);

            // 清理临时文件
            CleanupTempFiles(chunks, tempDir);

            // 报告完成进度
            progress?.Report(new DownloadProgress
            {
                TaskId = taskId,
                FileName = Path.GetFileName(localPath),
                DownloadedBytes = fileSize,
                TotalBytes = fileSize,
                Speed = 0
            });

            // Every failure leaves through an exception, so true is the only value returned.
            return true;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 单线程下载（小文件，进度每500ms汇报一次）
    /// </summary>
    private async Task<bool> SingleThreadDownloadAsync(string url, string localPath, long fileSize, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // The task ID uses the same path hash as the multi-chunk path, so progress reports for a
        // file carry the same ID on both paths.
        var taskId = BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes(localPath))).Replace("-", "")[..16];

        // 进度回调状态
        var lastProgressTime = DateTime.Now;
        // These are updated from the Progress<long> callback, which Progress<T> runs on the
        // captured synchronization context or the thread pool rather than inline.
        long totalDownloaded = 0;
        long lastSpeedCheckBytes = 0;

        // 自定义进度报告器（每500ms汇报一次进度）
        var progressReporter = new Progress<long>((bytes) =>
        {
            totalDownloaded = bytes;
            var now = DateTime.Now;
            var elapsed = now - lastProgressTime;
            // Byte counts that arrive within 500 ms of the last report only update totalDownloaded
            // and are not reported.
            if (elapsed.TotalMilliseconds >= 500)
            {
                var bytesSinceLast = totalDownloaded - lastSpeedCheckBytes;
                var timeSinceLast = elapsed.TotalSeconds;
                var speed = timeSinceLast > 0 ? Math.Max(0, bytesSinceLast / timeSinceLast) : 0;

                lastProgressTime = now;
                lastSpeedCheckBytes = totalDownloaded;

                progress?.Report(new DownloadProgress
                {
                    TaskId = taskId,
                    FileName = Path.GetFileName(localPath),
                    DownloadedBytes = totalDownloaded,
                    TotalBytes = fileSize,
                    Speed = (double)speed
                });
            }
        });

        // 使用HTTP客户端下载文件
        var response = await _httpClient.DownloadAsync(url, null, null, progressReporter, cancellationToken: cancellationToken);

        // The status is checked before the target file is created, so a failed request leaves any
        // existing file at localPath untouched.
        if (!response.IsSuccess)
        {
            throw new Exception($"Download failed: {response.ErrorMessage}");
        }

        // 确保必要的目录存在
        var directory = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // 直接写入目标文件
        using var fileStream = File.Create(localPath);

        if (response.ContentStream != null)
        {
            // The response is copied in 80 KB blocks. Each block waits on the global download rate
            // limiter before it is written.
            var buffer = new byte[81920];
            int bytesRead;
            while ((bytesRead = await response.ContentStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await GlobalRateLimiter.DownloadLimiter.ConsumeAsync(bytesRead, cancellationToken);
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            }
        }
        else if (response.ContentBytes != null)
        {
            // When the body came back as one byte array, it is written in one go and a single
            // progress report is sent with zero speed.
            await fileStream.WriteAsync(response.ContentBytes, 0, response.ContentBytes.Length, cancellationToken);
            progress?.Report(new DownloadProgress
            {
                TaskId = taskId,
                FileName = Path.GetFileName(localPath),
                DownloadedBytes = response.ContentBytes.Length,
                TotalBytes = fileSize,
                Speed = 0
            });
        }
        else
        {
            throw new Exception("Response has no content (neither stream nor bytes)");
        }

        return true;
    }

    /// <summary>
    /// 带限流的分片下载
    /// </summary>
    private async Task DownloadChunkWithThrottleAsync(Func<string> getUrl, DownloadChunk chunk, Action progressCallback, Func<Task<string?>>? refreshUrlCallback, CancellationToken cancellationToken)
    {
        // The wait is cancellable, so a chunk still queued for a slot ends with
        // OperationCanceledException without starting its request.
        await _throttle.WaitAsync(cancellationToken);
        try
        {
            await DownloadChunkAsync(getUrl, chunk, progressCallback, refreshUrlCallback, cancellationToken);
        }
        finally
        {
            // The slot is released in finally, so a failing chunk cannot hold one of the four
            // slots.
            _throttle.Release();
        }
    }

    /// <summary>
    /// 下载单个分片（支持续传、URL过期刷新和指数退避重试）
    /// </summary>
    private async Task DownloadChunkAsync(Func<string> getUrl, DownloadChunk chunk, Action progressCallback, Func<Task<string?>>? refreshUrlCallback, CancellationToken cancellationToken)
    {
        const int maxRetries = 5;

        try
        {
            // The request range starts at StartByte plus whatever is already on disk for this
            // chunk.
            var startByte = chunk.StartByte;

            // 检查是否已有部分下载的临时文件（续传）
            if (File.Exists(chunk.TempFilePath))
            {
                var fileInfo = new FileInfo(chunk.TempFilePath);
                // A partial file is kept: with StartByte 0 and 1,000,000 bytes on disk, the
                // request starts at byte 1,000,000 and runs to EndByte.
                if (fileInfo.Length > 0 && fileInfo.Length <= chunk.Size)
                {
                    startByte += fileInfo.Length;
                    chunk.DownloadedBytes = fileInfo.Length;
                }
                else if (fileInfo.Length > chunk.Size)
                {
                    // A file longer than the chunk cannot be a valid prefix of it, so it is
                    // deleted and the chunk starts again from StartByte.
                    File.Delete(chunk.TempFilePath);
                    chunk.DownloadedBytes = 0;
                }
            }

            // A chunk whose recorded bytes already reach its size sends no request at all.
            if (chunk.DownloadedBytes >= chunk.Size)
            {
                return;
            }

            var response = await _httpClient.DownloadAsync(getUrl(), startByte, chunk.EndByte, null, cancellationToken: cancellationToken);
            if (!response.IsSuccess)
            {
                if (response.StatusCode == 403 && refreshUrlCallback != null)
                {
                    // URL过期，刷新后重试一次
                    await refreshUrlCallback();
                    // This is one inline refresh and retry for a 403. If it fails again, the
                    // message thrown contains the text the catch block looks for, so the catch
                    // block gets its own chance to refresh.
                    response = await _httpClient.DownloadAsync(getUrl(), startByte, chunk.EndByte, null, cancellationToken: cancellationToken);
                    if (!response.IsSuccess)
                    {
                        throw new Exception($"URL已过期，正在重试... (HTTP {response.StatusCode})");
                    }
                }
                else
                {
                    // The status code is turned into a readable message. A 403 without a refresh
                    // callback still ends up here, and its message text leads to backoff retries
                    // in the catch block.
                    var errorMessage = response.StatusCode switch
                    {
                        403 => "URL过期（403 Forbidden）",
                        404 => "文件不存在（404 Not Found）",
                        500 => "服务器错误（500 Internal Server Error）",
                        503 => "服务暂时不可用（503 Service Unavailable）",
                        _ => $"HTTP错误（{response.StatusCode}）"
                    };
                    throw new Exception($"{errorMessage}: {response.ReasonPhrase}");
                }
            }

            // A successful response with neither a stream nor a byte array is treated as a failure
            // and goes through the retry logic.
            if (response.ContentStream == null && response.ContentBytes == null)
            {
                throw new Exception("下载失败 - 服务器未返回内容");
            }

            // Append mode puts new bytes right after the part already on disk, matching the range
            // requested from startByte.
            var fileMode = File.Exists(chunk.TempFilePath) ? FileMode.Append : FileMode.Create;
            using var fileStream = new FileStream(chunk.TempFilePath, fileMode, FileAccess.Write, FileShare.None, 81920, true);
            if (response.ContentBytes != null)
            {
                await fileStream.WriteAsync(response.ContentBytes, 0, response.ContentBytes.Length, cancellationToken);
                // Progress counters go up only after each write, so DownloadedBytes never counts
                // bytes that are not yet in the file.
                chunk.DownloadedBytes += response.ContentBytes.Length;
                progressCallback?.Invoke();
            }
            else if (response.ContentStream != null)
            {
                var buffer = new byte[81920];
                int bytesRead;
                // Every 80 KB block goes through the global rate limiter, then is written and
                // counted, and then the shared progress callback runs.
                while ((bytesRead = await response.ContentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await GlobalRateLimiter.DownloadLimiter.ConsumeAsync(bytesRead, cancellationToken);
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    chunk.DownloadedBytes += bytesRead;
                    progressCallback?.Invoke();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown right away so it is never retried or delayed by backoff.
            throw;
        }
        catch (Exception ex)
        {
            // URL过期：刷新URL后重新下载该分片
            if ((ex.Message.Contains("URL已过期") || ex.Message.Contains("403") || ex.Message.Contains("Forbidden")) && refreshUrlCallback != null && chunk.RetryCount < maxRetries)
            {
                // RetryCount lives on the chunk, so attempts made through the refresh path and
                // through backoff together count toward the same limit of five.
                chunk.RetryCount++;
                try
                {
                    await refreshUrlCallback();
                    // The recursive call starts again from the resume check, so bytes written
                    // before the failure are not fetched again.
                    await DownloadChunkAsync(getUrl, chunk, progressCallback, refreshUrlCallback, cancellationToken);
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // 刷新后仍失败，进入普通重试
                }
            }

            // 指数退避重试：1s, 2s, 4s, 8s, 16s
            chunk.RetryCount++;
            // Without the URL refresh, retries wait 2^(RetryCount-1) seconds: the first retry
            // waits 1 s and the third waits 4 s.
            if (chunk.RetryCount <= maxRetries)
            {
                var delay = (int)Math.Pow(2, chunk.RetryCount - 1) * 1000;
                await Task.Delay(delay, cancellationToken);
                // This retry is outside the try block, so if it fails for good, its exception goes
                // straight up to WhenAll.
                await DownloadChunkAsync(getUrl, chunk, progressCallback, refreshUrlCallback, cancellationToken);
            }
            else
            {
                // The original exception is kept as the inner exception, and the chunk index is
                // added to the message.
                throw new Exception($"分片 {chunk.ChunkIndex} 下载失败（重试{maxRetries}次后仍然失败）: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// 合并下载的分片文件
    /// </summary>
    private async Task MergeChunksAsync(List<DownloadChunk> chunks, string targetPath, CancellationToken cancellationToken)
    {
        // 如果目标文件已存在，先删除
        if (File.Exists(targetPath))
        {
            // Any existing target is replaced instead of being added to.
            File.Delete(targetPath);
        }

        // The output file stays open for the whole merge, and chunks are copied into it one after
        // another.
        using var targetStream = File.Create(targetPath);

        // 按分片顺序合并
        foreach (var chunk in chunks.OrderBy(c => c.ChunkIndex))
        {
            // The chunks are sorted by ChunkIndex, so the bytes are joined in file order whatever
            // order the downloads finished in.
            if (!File.Exists(chunk.TempFilePath))
            {
                throw new Exception($"Chunk temp file not found: {chunk.TempFilePath}");
            }

            using var chunkStream = File.OpenRead(chunk.TempFilePath);
            await chunkStream.CopyToAsync(targetStream, cancellationToken);
        }
    }

    /// <summary>
    /// 清理临时文件
    /// </summary>
    private void CleanupTempFiles(List<DownloadChunk> chunks, string tempDir)
    {
        try
        {
            foreach (var chunk in chunks)
            {
                if (File.Exists(chunk.TempFilePath))
                {
                    File.Delete(chunk.TempFilePath);
                }
            }

            if (Directory.Exists(tempDir))
            {
                // The recursive delete also removes any other files left in the task folder.
                // Errors during cleanup are swallowed, so a finished download still returns true.
                Directory.Delete(tempDir, true);
            }
        }
        catch (Exception)
        {
            // 清理失败不影响下载结果
        }
    }

    /// <summary>
    /// 创建下载分片
    /// </summary>
    private List<DownloadChunk> CreateChunks(long fileSize, int threadCount)
    {
        var chunks = new List<DownloadChunk>();
        // Integer division sets the base chunk length: a 20,971,520-byte file with 4 chunks gives
        // 5,242,880 bytes per chunk.
        long chunkSize = fileSize / threadCount;

        for (int i = 0; i < threadCount; i++)
        {
            long start = i * chunkSize;
            // The last chunk always ends at fileSize - 1, so it takes the remainder left by the
            // integer division. For a 10,000,003-byte file with 4 chunks, the last range is
            // 7,500,000 to 10,000,002.
            long end = (i == threadCount - 1) ? fileSize - 1 : (i + 1) * chunkSize - 1;

            chunks.Add(new DownloadChunk
            {
                ChunkIndex = i,
                StartByte = start,
                EndByte = end,
            });
        }

        return chunks;
    }
}
