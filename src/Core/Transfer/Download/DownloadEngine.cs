/*
 * Produces a local copy of a remote file by first asking the API for a short-lived download link,
 * then handing that link to MultiThreadDownloader, with progress saved to disk so an interrupted
 * run can resume. DownloadFileAsync derives a task id from the local path and calls
 * GetDownloadUrlAsync. It then loads and checks any saved chunk data from DownloadResumeDataStore
 * and passes a refresh callback that re-runs GetDownloadUrlAsync when the link must be renewed. On
 * cancellation or failure, SaveResumeDataAsync rebuilds chunk records from temp files; on success
 * the saved record is deleted. DownloadFilesAsync runs several DownloadFileAsync calls with a
 * bounded number in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Talrovik.Config;
using Talrovik.Helpers;
using Talrovik.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrovik.Core.Http;
using Talrovik.Core.Http.Interceptors;

namespace Talrovik.Core.Transfer.Download
{
    /// <summary>
    /// 下载引擎（参考 Python/、C++/ 和 Qt/ 实现）
    /// 负责生成下载链接、管理下载流程
    /// </summary>
    public class DownloadEngine
    {
        /// <summary>
        /// Client for the link request; it carries the file service's general cookie and is used by
        /// GetDownloadUrlAsync.
        /// </summary>
        private readonly IHttpClient _httpClient;
        /// <summary>
        /// Client for fetching file bytes when the link response brought no cookie of its own; it
        /// has the same interceptors as _httpClient.
        /// </summary>
        private readonly IHttpClient _cdnHttpClient;
        private readonly MultiThreadDownloader _multiThreadDownloader;
        /// <summary>
        /// Keyed by task id; DownloadFileAsync loads and deletes through it, and
        /// SaveResumeDataAsync writes through it.
        /// </summary>
        private readonly DownloadResumeDataStore _resumeStore;
        private readonly IFileService _fileService;
        private readonly IAuthService _authService;
        private readonly IAppConfigService _configService;

        /// <summary>
        /// 初始化下载引擎
        /// </summary>
        public DownloadEngine(IFileService fileService, IAuthService authService, IAppConfigService configService)
        {
            _fileService = fileService;
            _authService = authService;
            _configService = configService;
            
            // 创建独立的 HTTP 客户端用于获取下载链接
            // 主客户端用于 API 请求，CDN 客户端用于下载文件

            _httpClient = new DefaultHttpClient();
            // The app version and an OS string built from the running OS's Major.Minor version,
            // such as "Windows NT/10.0", feed the User-Agent on both clients.
            var userAgentKeyword = AppConfig.Instance.Application.Version;
            var osVersion = Environment.OSVersion.Version;
            var osInfo = PlatformHelper.IsMacOS ? $"Mac OS X/{osVersion.Major}.{osVersion.Minor}" : $"Windows NT/{osVersion.Major}.{osVersion.Minor}";
            _httpClient.AddInterceptor(new UserAgentInterceptor(userAgentKeyword, osInfo, "lanmeTro"));
            // The cookie is read through a delegate, so each request gets whatever the file
            // service holds at send time rather than a value fixed at construction.
            _httpClient.AddInterceptor(new CookieInterceptor(() => fileService.GetCookie()));
            _httpClient.AddInterceptor(new LoggingInterceptor(logHeaders: true, logBody: false));

            _cdnHttpClient = new DefaultHttpClient();
            _cdnHttpClient.AddInterceptor(new UserAgentInterceptor(userAgentKeyword, osInfo, "lanmeTro"));
            _cdnHttpClient.AddInterceptor(new CookieInterceptor(() => fileService.GetCookie()));
            _cdnHttpClient.AddInterceptor(new LoggingInterceptor(logHeaders: true, logBody: false));
            
            _multiThreadDownloader = new MultiThreadDownloader(_cdnHttpClient);
            _resumeStore = new DownloadResumeDataStore();
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="pickCode">提取码</param>
        /// <param name="fileId">文件ID</param>
        /// <param name="localPath">本地保存路径</param>
        /// <param name="fileSize">文件大小</param>
        /// <param name="progress">进度回调</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>是否成功</returns>
        public async Task<bool> DownloadFileAsync(
            string pickCode, 
            string fileId, 
            string localPath, 
            long fileSize,
            IProgress<DownloadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // 生成唯一的taskId：基于localPath的哈希值，确保不同文件有不同的taskId
            string taskId;
            // Hashing the UTF-8 path means the same target path always maps to the same id, so a
            // later call for that path finds the earlier resume record; the SHA-256 digest is 64
            // hex characters and the first 16 are kept.
            var hashBytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(localPath));
            taskId = Convert.ToHexString(hashBytes).Substring(0, 16); // 取前16位
            
            string? downloadUrl = null;
            string? downloadCookie = null;
            DownloadResumeData? resumeData = null;
            try
            {
                // 确保本地目录存在
                var localDir = Path.GetDirectoryName(localPath);
                // GetDirectoryName returns null or empty for a root path, and empty for a bare
                // file name; in those cases nothing is created.
                if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }

                // 获取下载链接和Cookie
                var (url, cookie) = await GetDownloadUrlAsync(pickCode, fileId, cancellationToken);
                downloadUrl = url;
                downloadCookie = cookie;

                // GetDownloadUrlAsync already throws when it finds no link, so this check only
                // catches an empty value that reaches here some other way.
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    throw new Exception("Failed to get download URL");
                }
                
                // 尝试加载断点数据（使用宽松验证：只验证文件大小，忽略URL过期）
                resumeData = await _resumeStore.LoadAsync(taskId);
                List<DownloadChunk>? existingChunks = null;
                // Saved chunks are reused only when path, size and temp directory still match; the
                // saved link is not compared, since a fresh one was just fetched.
                if (resumeData != null && _resumeStore.ValidateResumeDataBasic(resumeData, localPath, fileSize))
                {
                    // 获取已存在的chunks用于断点续传
                    existingChunks = resumeData.Chunks;
                    
                    // 重置所有切片的RetryCount，因为文件大小没变，新的跳转链接可以继续使用
                    if (existingChunks != null)
                    {
                        foreach (var chunk in existingChunks)
                        {
                            // Retry counts left over from the earlier run would otherwise count
                            // against the fresh link.
                            chunk.RetryCount = 0;
                        }
                    }
                }
                else if (resumeData != null)
                {
                    // 如果文件大小不匹配，删除旧的断点数据
                    _resumeStore.Delete(taskId);
                }
                
                // 定义刷新回调：重新获取下载链接
                Func<Task<string>> refreshDownloadUrl = async () =>
                {
                    // The downloader invokes this when the link needs renewal; it reuses the
                    // caller's cancellation token and writes the new values into the captured
                    // outer locals.
                    var (url, cookie) = await GetDownloadUrlAsync(pickCode, fileId, cancellationToken);
                    if (string.IsNullOrEmpty(url))
                    {
                        throw new Exception("Failed to refresh download URL");
                    }
                    // 更新当前下载链接和Cookie
                    downloadUrl = url;
                    // downloadCookie is captured by the DownloadCookieInterceptor delegate below,
                    // so after a refresh, later requests send the new cookie without rebuilding
                    // the client.
                    downloadCookie = cookie;

                    return url;
                };
                
                // A non-empty cookie from the link response selects a per-call client that sends
                // that cookie; otherwise the shared CDN client and its general cookie are used.
                if (!string.IsNullOrEmpty(downloadCookie))
                {
                    // 提前准备好 HttpClient 的环境依赖
                    var osVersion = Environment.OSVersion.Version;
                    var osInfo = PlatformHelper.IsMacOS ? $"Mac OS X/{osVersion.Major}.{osVersion.Minor}" : $"Windows NT/{osVersion.Major}.{osVersion.Minor}";
                    string keyword = _configService.GetApplicationConfig().Version;

                    // 使用获取下载链接时的Cookie进行下载（用于断点续传）
                    // 获取链接时用的 UA 必须和下载时用的 UA 完全一致
                    using (var downloadHttpClient = new DefaultHttpClient())
                    {
                        // 添加拦截器
                        downloadHttpClient.AddInterceptor(new UserAgentInterceptor(keyword, osInfo, "lanmeTro"));
                        // The delegate reads the local variable on every request rather than
                        // copying its value once, so it follows updates made by the refresh
                        // callback.
                        downloadHttpClient.AddInterceptor(new DownloadCookieInterceptor(() => downloadCookie));
                        downloadHttpClient.AddInterceptor(new LoggingInterceptor(logHeaders: true, logBody: false));

                        var downloadMultiThreadDownloader = new MultiThreadDownloader(downloadHttpClient);
                        // existingChunks is either null for a fresh start or the validated saved
                        // chunks; the downloader receives the refresh callback for expired links.
                        var success = await downloadMultiThreadDownloader.DownloadAsync(downloadUrl, localPath, fileSize, progress, existingChunks, cancellationToken, refreshDownloadUrl);
                        
                        // A false result is turned into an exception, so the general catch saves
                        // resume data and rethrows.
                        if (!success)
                        {
                            throw new Exception("Download failed");
                        }
                    }
                }
                else
                {
                    // 使用普通CDN客户端下载（用于匿名下载）
                    var cdnDownloader = new MultiThreadDownloader(_cdnHttpClient);
                    // This is the same call as in the cookie branch, but it goes through
                    // _cdnHttpClient, whose cookie comes from the file service.
                    var success = await cdnDownloader.DownloadAsync(downloadUrl, localPath, fileSize, progress, existingChunks, cancellationToken, refreshDownloadUrl);
                    
                    if (!success)
                    {
                        throw new Exception("Download failed");
                    }
                }
                
                // 下载完成，删除断点数据
                _resumeStore.Delete(taskId);

                // Reached only after the downloader reported success and the saved resume record
                // for this path was deleted.
                return true;
            }
            catch (OperationCanceledException)
            {
                // 取消时保存断点数据
                await SaveResumeDataAsync(taskId, localPath, fileSize, cancellationToken);
                // OperationCanceledException is caught before the general handler because it
                // derives from Exception; cancellation yields false instead of an exception.
                return false;
            }
            catch (Exception)
            {
                // 失败时保存断点数据
                await SaveResumeDataAsync(taskId, localPath, fileSize, cancellationToken);
                // Any other failure is rethrown with its original stack after the resume record is
                // written, so batch callers see it through Task.WhenAll.
                throw;
            }
        }

        /// <summary>
        /// 获取下载链接（使用ProAPI）
        /// </summary>
        private async Task<(string? url, string? cookie)> GetDownloadUrlAsync(string pickCode, string fileId, CancellationToken cancellationToken)
        {
            // Builds a request body from the pick code and app version, encodes it in two layers
            // and POSTs it. It then unwinds the same layers on the response to pull out the first
            // url entry and the first Set-Cookie pair.
            try
            {
                // 构建请求数据（参考Qt实现）
                var appVer = _configService.GetApplicationConfig().Version;
                // Serialised with Formatting.None, this gives compact JSON of the form
                // {"pickcode":"…","app_ver":"…"} with no whitespace.
                var requestData = new JObject
                {
                    ["pickcode"] = pickCode,
                    ["app_ver"] = appVer
                };
                var requestJson = requestData.ToString(Formatting.None);
                
                // M115编码
                var m115Encoded = CryptoHelper.M115Encode(Encoding.UTF8.GetBytes(requestJson));
                // A null or empty encoding result stops the request before anything is sent.
                if (m115Encoded == null || m115Encoded.Length == 0)
                {
                    throw new Exception("M115 encode failed");
                }
                var m115EncodedStr = Encoding.UTF8.GetString(m115Encoded);
                
                // URL编码（参考Qt实现，保留特定字符）
                const string saveChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";
                var encodedBuilder = new StringBuilder();
                foreach (var ch in m115EncodedStr)
                {
                    // Characters in saveChars are the RFC 3986 unreserved set and pass through
                    // unchanged; every other character is escaped on its own, so '+' becomes
                    // "%2B", '/' becomes "%2F" and '=' becomes "%3D".
                    if (saveChars.Contains(ch))
                    {
                        encodedBuilder.Append(ch);
                    }
                    else
                    {
                        encodedBuilder.Append(Uri.EscapeDataString(ch.ToString()));
                    }
                }
                // The form body has a single field, data, holding the escaped string.
                var urlEncoded = $"data={encodedBuilder.ToString()}";
                
                // EC115编码
                var rawDataBytes = Encoding.UTF8.GetBytes(urlEncoded);
                // kEc is filled by the encoder through the out parameter and is sent as the k_ec
                // query value; whether it is empty also decides below whether the response gets
                // decoded.
                var encodedData = CryptoHelper.EC115Encode(rawDataBytes, out var kEc);
                
                // 使用ProAPI端点
                var proApiBaseUrl = _configService.GetApiConfig().ProApiBaseUrl;
                var clientType = PlatformHelper.GetClientType();
                // The endpoint is ProApiBaseUrl, then the platform's client type segment, then
                // "/ufile/downurl".
                var proApiUrl = $"{proApiBaseUrl}/{clientType}/ufile/downurl";
                // Both an encoded body and a non-empty key are required; if either is missing, the
                // plain form bytes are posted with no k_ec query.
                if (encodedData != null && !string.IsNullOrEmpty(kEc))
                {
                    // Android风格路径：POST /android/2.0/ufile/downurl?k_ec=...
                    proApiUrl += $"?k_ec={Uri.EscapeDataString(kEc)}";
                }
                
                // 如果加密失败，使用原始编码数据
                var postData = (encodedData != null && !string.IsNullOrEmpty(kEc)) ? encodedData : rawDataBytes;

                // 构造HTTP内容
                var requestContent = new ByteArrayContent(postData);
                // The form-urlencoded content type is set even when the body is the encoded byte
                // form.
                requestContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

                // 使用HttpClient执行POST请求
                var response = await _httpClient.PostAsync(proApiUrl, requestContent, cancellationToken);
                
                // A transport or status failure becomes an exception carrying the client's error
                // message.
                if (!response.IsSuccess)
                {
                    throw new Exception($"ProAPI request failed: {response.ErrorMessage}");
                }

                byte[] contentData;
                // The response may arrive buffered as bytes or as a stream; the stream is copied
                // into memory so both paths produce one byte array.
                if (response.ContentBytes != null)
                {
                    contentData = response.ContentBytes;
                }
                else if (response.ContentStream != null)
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        await response.ContentStream.CopyToAsync(ms, cancellationToken);
                        contentData = ms.ToArray();
                    }
                }
                else
                {
                    throw new Exception("ProAPI returned no content");
                }
                
                // 如果使用了EC115加密，先解密（参考Qt实现）
                if (!string.IsNullOrEmpty(kEc))
                {
                    // Decoding is attempted whenever a key was sent; if it yields null or nothing,
                    // the raw bytes are parsed as they are.
                    var decryptedRawData = CryptoHelper.EC115Decode(contentData);
                    if (decryptedRawData != null && decryptedRawData.Length > 0)
                    {
                        contentData = decryptedRawData;
                    }
                }
                
                // 解析JSON响应
                var contentStr = Encoding.UTF8.GetString(contentData);
                JObject jsonResponse;
                try
                {
                    // A JSON error is rewrapped as a plain Exception carrying the parser's
                    // message.
                    jsonResponse = JObject.Parse(contentStr);
                }
                catch (JsonException ex)
                {
                    throw new Exception($"Failed to parse response JSON: {ex.Message}");
                }
                
                // 检查是否成功
                if (jsonResponse["state"]?.Value<bool>() != true)
                {
                    // A missing or false state counts as failure; errno defaults to 0, and the
                    // message falls back from msg to error to a fixed text.
                    var errno = jsonResponse["errno"]?.Value<int>() ?? 0;
                    var error = jsonResponse["msg"]?.Value<string>() ?? jsonResponse["error"]?.Value<string>() ?? "ProAPI返回错误";
                    throw new Exception($"ProAPI error: {error} (errno: {errno})");
                }
                
                // 获取data字段（加密数据）
                var encryptedData = jsonResponse["data"]?.Value<string>();
                // The data field holds a string that has to go back through the M115 layer in
                // reverse before it can be read as JSON.
                if (string.IsNullOrEmpty(encryptedData))
                {
                    throw new Exception("Encrypted data field not found in response");
                }
                
                // M115解码
                var m115EncodedBytes = Encoding.UTF8.GetBytes(encryptedData);
                var m115Decoded = CryptoHelper.M115Decode(m115EncodedBytes);
                if (m115Decoded == null || m115Decoded.Length == 0)
                {
                    throw new Exception("M115 decode failed");
                }
                
                // 解析JSON
                var m115DecodedStr = Encoding.UTF8.GetString(m115Decoded);
                JObject downloadInfo;
                try
                {
                    downloadInfo = JObject.Parse(m115DecodedStr);
                }
                catch (JsonException ex)
                {
                    throw new Exception($"Failed to parse decrypted JSON: {ex.Message}");
                }
                
                // 获取fileId对应的下载链接（类似Qt实现）
                string? downloadUrl = null;
                // Walks the top-level properties and takes the first whose value is an object
                // containing a url object, skipping other shapes; for example,
                // {"k":{"url":{"url":"…","is_violation":false}}} yields the inner url string.
                foreach (var item in downloadInfo.Properties())
                {
                    if (item.Value is JObject fileInfo)
                    {
                        // ProAPI返回的字段名是"url"而不是"file_url"
                        if (fileInfo["url"] is JObject urlObj)
                        {
                            // url对象中有url字段
                            downloadUrl = urlObj["url"]?.Value<string>();
                            
                            // 检查文件状态
                            bool isViolation = urlObj["is_violation"]?.Value<bool>() ?? false;
                            // Both flags default to false when absent; either one set aborts with
                            // an exception, even though a url string was already read.
                            bool isInReview = urlObj["is_inreview"]?.Value<bool>() ?? false;

                            // 参考C++: 检查违规状态
                            if (isViolation)
                            {
                                throw new Exception("文件涉及违规内容");
                            }

                            // 检查是否处于审核中
                            if (isInReview)
                            {
                                throw new Exception("文件正在审核中");
                            }
                            
                            // Only the first matching entry is used; fileId plays no part in the
                            // match.
                            break;
                        }
                    }
                }
                
                // This also catches a matching entry whose inner url was missing or empty.
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    throw new Exception("Download URL not found in decrypted response");
                }
                
                // 从响应头中提取Cookie（用于302跳转）
                // 参考Qt实现：res.setRawHeader("Cookie", resp.data().headers["Set-Cookie"]);
                string? downloadCookie = null;
                // Only the name=value part before the first ';' is kept, so "a=b; Path=/;
                // HttpOnly" gives "a=b"; with no header the cookie stays null, and
                // DownloadFileAsync then uses the CDN client.
                if (response.Headers.TryGetValue("Set-Cookie", out var setCookieHeader))
                {
                    // Set-Cookie格式: name=value; Path=/; HttpOnly;
                    // 提取Cookie名称和值部分
                    var cookieParts = setCookieHeader.Split(';');
                    if (cookieParts.Length > 0)
                    {
                        downloadCookie = cookieParts[0].Trim();
                    }
                }
                
                return (downloadUrl, downloadCookie);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 保存断点数据
        /// </summary>
        private async Task SaveResumeDataAsync(string taskId, string localPath, long fileSize, CancellationToken cancellationToken)
        {
            // Rebuilds chunk records from the temp files on disk rather than from the downloader's
            // own state, then stores them under the task id.
            try
            {
                var tempDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "115Life",
                    "DownloadTemp",
                    taskId);
                
                // Without the temp directory there is nothing to record, so no resume data is
                // written.
                if (!Directory.Exists(tempDir))
                {
                    return;
                }

                // 计算已下载的切片信息
                var chunkCount = Math.Min(Environment.ProcessorCount, 8);
                var chunkSize = fileSize / chunkCount;
                
                var chunks = new List<DownloadChunk>();
                for (int i = 0; i < chunkCount; i++)
                {
                    long chunkStart = i * chunkSize;
                    // The last chunk runs to fileSize − 1 so it absorbs the remainder of the
                    // integer division; with fileSize 1003, chunk 7 covers 875–1002.
                    long chunkEnd = (i == chunkCount - 1) ? fileSize - 1 : (i + 1) * chunkSize - 1;
                    string tempFilePath = Path.Combine(tempDir, $"chunk_{i}.tmp");
                    
                    long downloadedBytes = 0;
                    // A missing temp file counts as zero bytes downloaded for that chunk.
                    if (File.Exists(tempFilePath))
                    {
                        var fileInfo = new FileInfo(tempFilePath);
                        downloadedBytes = fileInfo.Length;
                    }

                    chunks.Add(new DownloadChunk
                    {
                        ChunkIndex = i,
                        StartByte = chunkStart,
                        EndByte = chunkEnd,
                        TempFilePath = tempFilePath,
                        DownloadedBytes = downloadedBytes
                    });
                }

                // 不保存下载链接，恢复时会重新获取
                var resumeData = new DownloadResumeData
                {
                    TaskId = taskId,
                    LocalPath = localPath,
                    DownloadUrl = string.Empty, // 不再保存URL
                    FileSize = fileSize,
                    DownloadedBytes = chunks.Sum(c => c.DownloadedBytes),
                    Chunks = chunks,
                    LastUpdateTime = DateTime.Now
                };

                // SaveAsync stamps LastUpdateTime again; any exception in this method is swallowed
                // by the empty catch, so the caller's return or rethrow goes ahead either way.
                await _resumeStore.SaveAsync(resumeData);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 批量下载文件（多个文件）
        /// </summary>
        /// <param name="files">文件列表：(pickCode, fileId, localPath, fileSize)</param>
        /// <param name="progress">进度回调</param>
        /// <param name="maxConcurrent">最大并发数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>是否全部下载成功</returns>
        public async Task<bool> DownloadFilesAsync(
            List<(string pickCode, string fileId, string localPath, long fileSize)> files,
            IProgress<DownloadProgress>? progress = null,
            int maxConcurrent = 3,
            CancellationToken cancellationToken = default)
        {
            // Limits in-flight downloads to maxConcurrent: a permit is taken before each task
            // starts and returned in that task's finally.
            var semaphore = new SemaphoreSlim(maxConcurrent);
            var tasks = new List<Task<bool>>();

            foreach (var file in files)
            {
                // Waiting inside the loop stops new tasks from being created until one finishes;
                // cancellation during the wait throws out of this method.
                await semaphore.WaitAsync(cancellationToken);

                // file is the foreach variable, which C# scopes to each iteration, so every task
                // sees its own tuple.
                var task = Task.Run(async () =>
                {
                    try
                    {
                        return await DownloadFileAsync(file.pickCode, file.fileId, file.localPath, file.fileSize, progress, cancellationToken);
                    }
                    finally
                    {
                        // Released in finally, so a download that throws still frees its slot.
                        semaphore.Release();
                    }
                }, cancellationToken);

                tasks.Add(task);
            }

            // A download that threw makes this await rethrow, while cancelled downloads return
            // false.
            var results = await Task.WhenAll(tasks);
            // An empty list gives true; otherwise the result is true only if every download
            // returned true.
            return results.All(r => r);
        }
    }
}
