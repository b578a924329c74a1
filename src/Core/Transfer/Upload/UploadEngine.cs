/*
 * Uploads one local file to the account's cloud storage and reports progress and logs through an
 * UploadTask. UploadFileAsync drives the sequence: it gets a user key, which is cached for 24
 * hours in two instance fields, then hashes the whole file with SHA1. It posts an init request
 * that either reports the file as already stored (quick upload) or returns bucket, object and
 * callback data, and fills in temporary access keys when they are missing. It then restores any
 * matching resume state and hands the task to ChunkUploader. Cancellation and failure both save
 * resume data through SaveResumeDataAsync, which is also ChunkUploader's PartUploaded callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrovik.Core.Http;
using Talrovik.Core.Http.Interceptors;
using Talrovik.Services;

namespace Talrovik.Core.Transfer.Upload
{
    /// <summary>
    /// Holds one configured HTTP client, one chunk uploader and one resume store for its whole
    /// lifetime. The cached user key is plain instance state with no locking, so concurrent uploads
    /// on one instance share it, and a forced refresh during one upload replaces it for the others.
    /// </summary>
    public class UploadEngine
    {
        /// <summary>
        /// Used for the init requests and for the two access-key lookups; it carries the
        /// interceptors added in the constructor, in the order they were added.
        /// </summary>
        private readonly IHttpClient _httpClient;
        /// <summary>
        /// Receives each task after init, performs the actual object upload, and reports success as
        /// a bool rather than by throwing.
        /// </summary>
        private readonly ChunkUploader _chunkUploader;
        /// <summary>
        /// Loads, validates, restores and deletes resume records keyed by TaskId; records are
        /// written only through SaveResumeDataAsync.
        /// </summary>
        private readonly UploadResumeDataStore _resumeStore;
        private readonly IApiService _apiService;
        /// <summary>
        /// Optional; when null, a quick upload returns without sending any completion notification.
        /// </summary>
        private readonly IUploadService? _uploadService;
        /// <summary>
        /// Together with _userKeyTimestamp this forms the key cache; a null key with timestamp 0
        /// means empty, the state that ClearUserKeyCache and a forced refresh both restore.
        /// </summary>
        private string? _cachedUserKey;
        /// <summary>
        /// Unix seconds at the moment the key was cached, compared against the current Unix seconds
        /// in GetUserKeyAsync.
        /// </summary>
        private long _userKeyTimestamp;
        /// <summary>
        /// GetUserKeyAsync converts this to seconds: 24 × 3600 = 86,400.
        /// </summary>
        private const int USER_KEY_VALIDITY_HOURS = 24;

        /// <summary>
        /// apiService supplies the cookie, the user-key endpoints and the fallback user info;
        /// uploadService is only consulted on the quick-upload path.
        /// </summary>
        public UploadEngine(IApiService apiService, IUploadService? uploadService = null)
        {
            _apiService = apiService;
            _uploadService = uploadService;

            // Create HTTP client with all required interceptors
            var httpClient = new DefaultHttpClient();
            // The cookie is passed as a delegate rather than a value, so the interceptor can read
            // whatever cookie apiService holds at the time it runs.
            httpClient.AddInterceptor(new CookieInterceptor(() => apiService.GetCookie()));

            // Platform-specific user-agent
            var v = System.Environment.OSVersion.Version;
            // Only Major.Minor of the OS version is used; a version of 10.0 on Windows yields
            // "Windows NT/10.0".
            var osInfo = Talrovik.Helpers.PlatformHelper.IsMacOS
                ? $"Mac OS X/{v.Major}.{v.Minor}"
                : $"Windows NT/{v.Major}.{v.Minor}";
            httpClient.AddInterceptor(new UserAgentInterceptor("32.2.6", osInfo, "lanmeTro"));

            httpClient.AddInterceptor(new EC115Interceptor());
            httpClient.AddInterceptor(new LoggingInterceptor(true, false));
            // The concrete client is configured first and then stored behind the interface, so
            // later code can only send requests, not add interceptors.
            _httpClient = httpClient;

            // The chunk uploader gets its own cookie delegate instead of sharing _httpClient, and
            // SaveResumeDataAsync as its PartUploaded callback so resume records can be written
            // while parts complete.
            _chunkUploader = new ChunkUploader(() => apiService.GetCookie()) { PartUploaded = SaveResumeDataAsync };
            _resumeStore = new UploadResumeDataStore();
        }

        /// <summary>
        /// Returns the task on success, on a quick upload and on cancellation, where Status is
        /// Cancelled rather than an exception; every other failure marks the task Failed and
        /// rethrows. stableTaskId keeps the TaskId that resume records are stored under the same
        /// across runs, while a fresh GUID matches no earlier record. cachedSHA1 skips hashing and
        /// is used as given, without comparing it to the file.
        /// </summary>
        public async Task<UploadTask> UploadFileAsync(
            string localPath,
            string targetFolderId = "0",
            IProgress<UploadProgress>? progress = null,
            CancellationToken cancellationToken = default,
            string? cachedSHA1 = null,
            string? stableTaskId = null)
        {
            // Declared outside the try so both catch blocks can update it; it is still null only
            // if the existence check throws.
            UploadTask? task = null;
            try
            {
                // A missing file throws while task is still null, so the general catch rethrows it
                // with no status change, no logs attached and no resume data.
                if (!File.Exists(localPath))
                {
                    throw new FileNotFoundException($"File not found: {localPath}");
                }

                var fileInfo = new FileInfo(localPath);
                task = new UploadTask
                {
                    TaskId = stableTaskId ?? Guid.NewGuid().ToString(),
                    LocalPath = localPath,
                    FileName = fileInfo.Name,
                    FileSize = fileInfo.Length,
                    TargetFolderId = targetFolderId,
                    ProgressCallback = progress
                };

                // The MB figure divides by 1024 twice, so 5,242,880 bytes logs as 5.00 MB.
                task.AppendLog($"[UploadEngine] 开始上传: {task.FileName} ({task.FileSize} bytes, {task.FileSize / 1024.0 / 1024.0:F2} MB)");
                Console.WriteLine($"[UploadEngine] Starting upload: {task.FileName} ({task.FileSize} bytes)");

                // Step 1: Initialize
                task.SetStatus(UploadStatus.Pending);
                // UploadedBytes serves as the progress measure through hashing and init as well,
                // not only for bytes actually sent.
                task.UploadedBytes = 0;
                task.ReportProgress();

                // Step 2: Get UserKey and calculate SHA1
                task.SetStatus(UploadStatus.Calculating);
                task.AppendLog("[UploadEngine] 步骤2: 获取UserKey...");
                Console.WriteLine($"[UploadEngine] ========== 首次获取UserKey ==========");
                // GetUserKeyAsync either returns a key from the cache or from one of its two
                // endpoints, or throws; a throw here fails the upload before any hashing.
                string? userKey = await GetUserKeyAsync();
                task.AppendLog($"[UploadEngine] UserKey: {(string.IsNullOrEmpty(userKey) ? "NULL" : "OK")}");
                Console.WriteLine($"[UploadEngine] UserKey: {(string.IsNullOrEmpty(userKey) ? "NULL" : "OK")}...");

                // Calculate SHA1 or use cached value
                if (!string.IsNullOrEmpty(cachedSHA1))
                {
                    // A cached value is stored exactly as passed, whereas a computed one is always
                    // uppercase hex.
                    task.FileSHA1 = cachedSHA1;
                    task.AppendLog($"[UploadEngine] 步骤3: 使用缓存SHA1（跳过重新计算）: {task.FileSHA1}");
                    Console.WriteLine($"[UploadEngine] Using cached SHA1: {task.FileSHA1}");
                }
                else
                {
                    task.AppendLog("[UploadEngine] 步骤3: 计算SHA1...");
                    Console.WriteLine($"[UploadEngine] Calculating SHA1...");
                    // Maps hashing percent onto the first 5% of the file size: a 400,000,000-byte
                    // file at 50% gives 400,000,000 × 0.05 × 50 / 100 = 10,000,000 bytes.
                    var sha1Progress = new Progress<double>(p =>
                    {
                        task.UploadedBytes = (long)(task.FileSize * 0.05 * p / 100.0);
                        task.ReportProgress();
                    });

                    // Retries transient read errors internally; cancellation propagates to the
                    // handler below, which marks the task Cancelled.
                    task.FileSHA1 = await CalculateSHA1Async(localPath, sha1Progress, cancellationToken);
                    task.AppendLog($"[UploadEngine] SHA1: {task.FileSHA1}");
                    Console.WriteLine($"[UploadEngine] SHA1: {task.FileSHA1}");
                }

                // Push a modest 5% bump after SHA1 so the bar shows
                // something between SHA1 done and the server round-trip
                // that follows (at least 1 byte).
                task.UploadedBytes = Math.Max(1, task.FileSize / 20);
                task.ReportProgress();

                // Step 3: Get OSS credentials
                task.SetStatus(UploadStatus.Initializing);
                task.AppendLog("[UploadEngine] 步骤4: initupload (检测秒传)...");
                Console.WriteLine($"[UploadEngine] ========== 首次获取OSS凭证 ==========");
                Console.WriteLine($"[UploadEngine] 当前userKey (首16字符): {(string.IsNullOrEmpty(userKey) ? "NULL" : "OK")}...");
                // GetOSSCredentialsAsync yields a quick upload, a set of credentials, or FileId
                // "CREDENTIAL_EXPIRED" for the cases it treats as retryable; the cases it treats
                // as fatal throw straight to the catch below, since this first call sits outside
                // the retry loop.
                UploadInitResponse initResponse = await GetOSSCredentialsAsync(task, userKey, cancellationToken);
                task.AppendLog($"[UploadEngine] initupload 结果: IsQuickUpload={initResponse.IsQuickUpload}, FileId={initResponse.FileId}, HasOSS={initResponse.OSSCredentials != null}");

                // After initupload returns, bump the bar to ~10% so the
                // user sees movement past the post-SHA1 plateau before
                // the OSS phase.
                task.UploadedBytes = Math.Max(1, (long)Math.Ceiling(task.FileSize * 0.10));
                task.ReportProgress();

                // If credential expired, retry after getting fresh userKey with exponential backoff
                int credentialRetryCount = 0;
                const int maxCredentialRetries = 5;

                // The loop looks only at the marker FileId, so a quick-upload or credentials
                // response ends it. At most five retries run; an exception on retries one to four
                // is dropped and initResponse still holds the marker, so the loop waits and tries
                // again, while on the fifth it propagates.
                while (initResponse.FileId == "CREDENTIAL_EXPIRED" && credentialRetryCount < maxCredentialRetries)
                {
                    credentialRetryCount++;
                    // Backoff: 500ms, 1000ms, 2000ms, 4000ms, 8000ms
                    var waitDelay = 500 * (int)Math.Pow(2, credentialRetryCount - 1);
                    // The delay honours the token, so cancelling during backoff ends in the
                    // Cancelled branch of the outer handler.
                    await Task.Delay(waitDelay, cancellationToken);

                    try
                    {
                        // Force refresh of userKey using ProAPI upload_key endpoint
                        userKey = await GetUserKeyAsync(forceRefresh: true);
                        if (string.IsNullOrEmpty(userKey))
                        {
                            throw new Exception($"Retry {credentialRetryCount}: ProAPI returned empty userKey");
                        }

                        // Retry initupload with fresh userKey
                        initResponse = await GetOSSCredentialsAsync(task, userKey, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown before the general catch can swallow it, so cancellation is
                        // never counted as a failed retry.
                        throw;
                    }
                    catch (Exception)
                    {
                        if (credentialRetryCount >= maxCredentialRetries)
                            throw;
                    }
                }

                // If after all retries we still have CREDENTIAL_EXPIRED, fail the upload
                if (initResponse.FileId == "CREDENTIAL_EXPIRED" || (!initResponse.IsQuickUpload && initResponse.OSSCredentials == null))
                {
                    throw new Exception($"Upload failed after {credentialRetryCount} retries: userkey expired (statuscode=400). 根据iOS版本注释，这通常表示用户登录超过15天，需要重新登录以获取新的有效userkey。Please login again to refresh your session.");
                }

                // The quick-upload path returns before the access-key fetch, the resume lookup,
                // the chunk upload and the resume cleanup.
                if (initResponse.IsQuickUpload)
                {
                    // Only the pick code from the init response is kept on the task here.
                    task.OSSCredentials = new OSSUploadCredentials { PickCode = initResponse.PickCode };
                    task.SetStatus(UploadStatus.QuickUploaded);
                    task.UploadedBytes = task.FileSize;
                    task.ReportProgress();

                    // Notify QuickUpload completion if using new IUploadService
                    if (_uploadService != null && task.OSSCredentials != null)
                    {
                        // The model copy carries the pick code together with the hash and size set
                        // next; if the notification throws, the general catch marks the task
                        // Failed even though it was already reported as QuickUploaded.
                        var modelCredentials = ConvertToModelCredentials(task.OSSCredentials);
                        modelCredentials.FileSHA1 = task.FileSHA1;
                        modelCredentials.FileSize = task.FileSize;
                        // Call the core API to notify completion
                        await _uploadService.NotifyUploadCompleteAsync(modelCredentials);
                    }

                    return task;
                }

                // Bucket, object, pick code and callback data come from the init response; the
                // access-key fields are filled in below when the key id is missing.
                task.OSSCredentials = initResponse.OSSCredentials;

                // If STS credentials AccessKeyId is empty, fetch them via getuploadinfo/gettoken flow
                if (task.OSSCredentials != null && string.IsNullOrEmpty(task.OSSCredentials.AccessKeyId))
                {
                    task.AppendLog("[UploadEngine] 步骤5: 获取STS凭证 (getuploadinfo + gettoken)...");
                    Console.WriteLine($"[UploadEngine] ⚠️  STS凭证为空，需要通过getuploadinfo/gettoken接口获取...");
                    // A null result stands for any non-exception failure in the two-request
                    // lookup; no detail comes back, hence the generic message below.
                    var stsCreds = await GetOSSSTSCredentialsAsync(cancellationToken);
                    if (stsCreds == null)
                    {
                        throw new Exception("Failed to get OSS STS credentials - check logs for detailed diagnostics");
                    }

                    // Update task credentials with STS credentials
                    task.OSSCredentials.AccessKeyId = stsCreds.AccessKeyId;
                    task.OSSCredentials.AccessKeySecret = stsCreds.AccessKeySecret;
                    task.OSSCredentials.SecurityToken = stsCreds.SecurityToken;
                    task.OSSCredentials.Endpoint = stsCreds.Endpoint;
                    // Logs at most the first 8 characters of the key id; Math.Min keeps Substring
                    // in range, so a 5-character id logs all 5.
                    task.AppendLog($"[UploadEngine] STS凭证获取成功: Endpoint={stsCreds.Endpoint}, AKId={stsCreds.AccessKeyId?.Substring(0, Math.Min(8, stsCreds.AccessKeyId?.Length ?? 0))}...");
                    task.AppendLog($"[UploadEngine] Bucket={task.OSSCredentials.Bucket}, Object={task.OSSCredentials.Object}");
                    task.AppendLog($"[UploadEngine] Callback={(string.IsNullOrEmpty(task.OSSCredentials.Callback) ? "EMPTY" : "present")}, CallbackVar={(string.IsNullOrEmpty(task.OSSCredentials.CallbackVar) ? "EMPTY" : "present")}");
                }

                // Check if we can resume
                if (task.EnableResume)
                {
                    // Records are keyed by TaskId, so a match is only possible when the caller
                    // reuses a stableTaskId. Data that fails validation is ignored but not
                    // deleted.
                    var resumeData = await _resumeStore.LoadAsync(task.TaskId);
                    if (resumeData != null && _resumeStore.ValidateResumeData(task, resumeData))
                    {
                        // This runs after the credentials are in place and before the status
                        // becomes Uploading, so ChunkUploader starts from the restored state.
                        _resumeStore.RestoreTaskFromResumeData(task, resumeData);
                    }
                }

                // Step 4: Upload to OSS
                task.AppendLog("[UploadEngine] 步骤7: 调用 ChunkUploader.UploadToOSSAsync...");
                task.SetStatus(UploadStatus.Uploading);
                // A false result is turned into an exception next, so the failure path still marks
                // the task Failed and saves resume data.
                var uploadResult = await _chunkUploader.UploadToOSSAsync(task, cancellationToken);
                task.AppendLog($"[UploadEngine] ChunkUploader 返回: {uploadResult}");
                if (!uploadResult)
                {
                    task.AppendLog("[UploadEngine] ❌ OSS上传失败! 查看上方 [ChunkUploader] 日志获取详情");
                    throw new Exception("OSS upload failed");
                }

                // The full size is set after ChunkUploader returns, so the bar ends at 100%
                // regardless of what the uploader last reported.
                task.SetStatus(UploadStatus.Completed);
                task.UploadedBytes = task.FileSize;
                task.ReportProgress();
                Console.WriteLine($"[UploadEngine] 上传+注册完成（OSS callback）");
                task.AppendLog($"[UploadEngine] 步骤8: 上传完成，文件已注册");

                // Step 5: Cleanup resume data on success
                _resumeStore.Delete(task.TaskId);

                return task;
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns the task rather than throwing, so callers must check Status
                // to tell a cancelled upload from a finished one.
                if (task != null)
                {
                    task.SetStatus(UploadStatus.Cancelled);
                    // Save resume data if cancelled
                    if (task.EnableResume && task.OSSCredentials != null)
                    {
                        // Saving requires credentials, so a cancellation during hashing or init
                        // leaves no resume record behind.
                        await SaveResumeDataAsync(task);
                    }
                }
                return task!;
            }
            catch (Exception ex)
            {
                if (task != null)
                {
                    // The failure message recorded on the task is the exception's own message,
                    // including the init and retry messages built above.
                    task.SetStatus(UploadStatus.Failed, ex.Message);
                    // The caller gets no task from a throw, so the log travels with the exception.
                    ex.Data["UploadLogs"] = task.GetFullLogs();
                    // Save resume data on failure
                    if (task.EnableResume && task.OSSCredentials != null)
                    {
                        await SaveResumeDataAsync(task);
                    }
                }
                // A bare throw keeps the original stack trace and the UploadLogs entry just added
                // to ex.Data.
                throw;
            }
        }

        /// <summary>
        /// Clear cached UserKey (useful for logout or when UserKey becomes invalid)
        /// </summary>
        public void ClearUserKeyCache()
        {
            // Both fields are reset because the cache check in GetUserKeyAsync needs a non-empty
            // key and a positive timestamp; the next upload then fetches a new key.
            _cachedUserKey = null;
            _userKeyTimestamp = 0;
        }

        // Gets upload key via ProAPI /ios/2.0/user/upload_key, falling back to user/info
        private async Task<string?> GetUserKeyAsync(bool forceRefresh = false)
        {
            // 检查缓存是否仍然有效（24小时）- 但如果强制刷新则忽略
            if (forceRefresh)
            {
                // Emptying the cache makes the check below fail, so a forced call always goes to
                // the endpoints.
                _cachedUserKey = null;
                _userKeyTimestamp = 0;
            }

            if (!string.IsNullOrEmpty(_cachedUserKey) && _userKeyTimestamp > 0)
            {
                // The value is a difference of two Unix-second readings compared against 86,400
                // seconds: a key cached 90,000 seconds ago is fetched again, while one cached
                // 3,600 seconds ago is reused.
                var elapsedHours = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - _userKeyTimestamp;
                var validityInSeconds = USER_KEY_VALIDITY_HOURS * 3600;

                if (elapsedHours < validityInSeconds)
                {
                    return _cachedUserKey;
                }
            }

            // Any exception, failed response or empty key from this first endpoint falls through
            // to the user-info request below.
            try
            {
                // ProAPI endpoint /ios/2.0/user/upload_key
                var queryParams = new Dictionary<string, string>
                {
                    { "_t", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString() }
                };

                // This request goes through _apiService, not _httpClient, so the interceptors
                // added in the constructor do not apply to it.
                var response = await _apiService.GetAsync<JObject>("/ios/2.0/user/upload_key", queryParams);

                // upload_key API 返回的响应结构是 {"userkey":"...","statuscode":400,"state":true}
                if (response.Success && response.Data != null)
                {
                    // 尝试多种可能的响应结构路径
                    var keyValue = response.Data["userkey"]?.Value<string>()
                                   ?? response.Data["data"]?["userkey"]?.Value<string>()
                                   ?? response.Data["data"]?.Value<string>();

                    // Trimming happens before the emptiness check, so a key made only of spaces
                    // counts as missing and triggers the fallback.
                    keyValue = keyValue?.Trim(); // Clean up whitespace

                    if (!string.IsNullOrEmpty(keyValue))
                    {
                        // 成功获取到 userkey，缓存并返回
                        _userKeyTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        _cachedUserKey = keyValue;
                        return keyValue;
                    }
                }
            }
            catch (Exception)
            {
                // ProAPI failed, fall back to user/info
            }

            // Unlike the first request, this one is not wrapped in a try, so its exceptions
            // propagate to the caller: they fail the upload on the first call and are caught by
            // the credential retry loop during retries.
            var fallbackResponse = await _apiService.GetAsync<JObject>($"/{Talrovik.Helpers.PlatformHelper.GetClientType()}/user/info", null);

            if (!fallbackResponse.Success || fallbackResponse.Data == null)
            {
                // Both sources failing ends here; the message carries only the fallback endpoint's
                // error.
                throw new Exception($"Failed to get UserKey from both upload_key and user/info endpoints: {fallbackResponse.ErrorMessage}");
            }

            // Try several possible key names in the fallback response
            var key = fallbackResponse.Data["userkey"]?.Value<string>()
                      ?? fallbackResponse.Data["userKey"]?.Value<string>()
                      ?? fallbackResponse.Data["user_key"]?.Value<string>();

            if (string.IsNullOrEmpty(key))
            {
                throw new Exception("UserKey is empty in both upload_key and user/info responses");
            }

            // Clean whitespace

            if (!string.IsNullOrEmpty(key))
            {
                key = key.Trim();
            }

            // Store it for future use so we don't have to query again so soon
            _userKeyTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _cachedUserKey = key;

            return key;
        }

        /// <summary>
        /// Reads the file in 4 MiB blocks on a thread-pool thread, reports percent at most every
        /// 200 ms plus a final 100, and returns the 20-byte digest as 40 uppercase hex characters.
        /// </summary>
        private async Task<string> CalculateSHA1Async(string filePath, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            int retryCount = 0;
            const int maxRetries = 3;

            // At most three attempts run: IOException on the first two waits 100 ms and then 200
            // ms before retrying, and on the third the filter is false, so the exception
            // propagates.
            while (retryCount < maxRetries)
            {
                try
                {
                    return await Task.Run(async () =>
                    {
                        // The hasher and the stream are created fresh inside each attempt, so a
                        // retry hashes again from byte zero.
                        using var sha1 = SHA1.Create();
                        using var stream = File.OpenRead(filePath);

                        long fileSize = stream.Length;
                        byte[] buffer = new byte[4 * 1024 * 1024];
                        long totalBytesRead = 0;
                        int bytesRead;
                        // The clock starts before the first read, so the first report comes no
                        // sooner than 200 ms into hashing rather than after the first block.
                        DateTime lastReportTime = DateTime.Now;

                        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            sha1.TransformBlock(buffer, 0, bytesRead, null, 0);
                            totalBytesRead += bytesRead;

                            // Report progress (throttled to avoid excessive updates)
                            var now = DateTime.Now;
                            // The fileSize > 0 guard prevents a division by zero, so an empty file
                            // gets only the final 100. A 1 GiB file after 256 MiB reports 25.
                            if ((now - lastReportTime).TotalMilliseconds >= 200 && fileSize > 0)
                            {
                                var percent = (double)totalBytesRead / fileSize * 100;
                                progress?.Report(percent);
                                lastReportTime = now;
                            }
                        }

                        // Finalize the hash after the streamed blocks
                        sha1.TransformFinalBlock(buffer, 0, 0);

                        progress?.Report(100);
                        // BitConverter produces pairs joined by dashes such as "A1-B2"; removing
                        // the dashes and uppercasing gives "A1B2".
                        return BitConverter.ToString(sha1.Hash!).Replace("-", "").ToUpper();
                    }, cancellationToken);
                }
                catch (IOException) when (retryCount < maxRetries - 1)
                {
                    retryCount++;

                    // Linear backoff before retrying
                    await Task.Delay(100 * retryCount, cancellationToken);
                    continue;
                }
                catch (OperationCanceledException)
                {
                    throw; // Don't retry for cancellation
                }
                catch (Exception)
                {
                    throw;
                }
            }

            throw new Exception($"Failed to calculate SHA1 after {maxRetries} attempts");
        }

        /// <summary>
        /// signCheck names an inclusive byte range "start-end", so "0-1023" hashes 1,024 bytes from
        /// offset 0. Any malformed range or I/O error returns null instead of throwing, and the
        /// caller turns null into an exception.
        /// </summary>
        private string? CalculatePartFileHash(string filePath, string signCheck)
        {
            try
            {
                var parts = signCheck.Split('-');
                // Exactly two pieces are required, so a range containing a minus sign such as
                // "-5-10" splits into three and is rejected.
                if (parts.Length != 2) return null;

                if (!long.TryParse(parts[0], out long start) || !long.TryParse(parts[1], out long end))
                    return null;

                // Both ends are inclusive: 100-199 gives 100 bytes, and an end one less than the
                // start gives 0 bytes and the hash of nothing.
                long length = end - start + 1;

                using var localFile = File.OpenRead(filePath);
                long fileSize = localFile.Length;

                // Check that parsed values make sense for this file
                if (start < 0 || end < 0 || length < 0 ||
                    start >= fileSize || end >= fileSize)
                    return null;

                localFile.Seek(start, SeekOrigin.Begin);

                using var sha1 = SHA1.Create();
                sha1.Initialize();

                byte[] buffer = new byte[16 * 1024]; // Smaller chunk size for partial reads
                long remainingBytes = length;

                while (remainingBytes > 0)
                {
                    // The cast is within range because the value never exceeds the 16 KiB buffer
                    // length.
                    int bytesToRead = (int)Math.Min(remainingBytes, buffer.Length);
                    int bytesRead = localFile.Read(buffer, 0, bytesToRead);

                    // If the file yields fewer bytes than the range expects, the loop stops and
                    // hashes only what was read.
                    if (bytesRead == 0) break;

                    sha1.TransformBlock(buffer, 0, bytesRead, null, 0);

                    remainingBytes -= bytesRead;
                }

                // Always call TransformFinalBlock after TransformBlock
                sha1.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

                if (sha1.Hash == null) return null;

                return BitConverter.ToString(sha1.Hash).Replace("-", "").ToUpper();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts a signed form to the init endpoint and maps the reply. Status 1 yields
        /// credentials; status 2 with a pick code is a quick upload; status 2 without one, and
        /// status 0 or 4 (except 700 and 702), yield the "CREDENTIAL_EXPIRED" marker. Status 7 with
        /// 701 starts a second round that hashes a file range; everything else throws.
        /// </summary>
        private async Task<UploadInitResponse> GetOSSCredentialsAsync(UploadTask task, string? userKey, CancellationToken cancellationToken)
        {
            // The file is registered under the pure numeric userId, but the auth service
            // may return a userId_sequence format. Strip the suffix.
            var authService = Talrovik.App.GetService<IAuthService>();
            var userIdResult = await authService.GetUserIdAsync();
            // The null-forgiving read is backed by the emptiness check below, which also catches a
            // null Data.
            string userId = userIdResult.Data!;

            if (string.IsNullOrEmpty(userId))
            {
                throw new Exception("UserId not available");
            }

            // Strip userId_sequence suffix to get the pure numeric userId
            if (userId.Contains('_'))
            {
                // Only the part before the first underscore is kept: "12345_3" becomes "12345".
                userId = userId.Split('_')[0];
            }

            // Set the task's user ID for later use
            task.UserId = userId;

            string target = $"U_1_{task.TargetFolderId}";
            // The same timestamp goes into the token, the t field and any second-round token, so
            // one call uses one consistent value.
            int timestamp = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Use FileSHA1 as fileId
            // If SHA1 is not available, use TargetFolderId as placeholder
            string fileId = task.FileSHA1 ?? task.TargetFolderId;

            // Calculate sig and token
            string signature = CryptoHelper.GenerateUploadSignature(userId, userKey, fileId, target);
            // The fifth argument is empty in this first round; the second round passes the sign
            // key plus the range hash in its place.
            string tokenResult = CryptoHelper.GetToken(userId, timestamp, task.FileSize, fileId, "", "32.2.6");

            if (string.IsNullOrEmpty(tokenResult))
            {
                throw new Exception(
                    "Token generation failed: ec115_get_token returned null or empty. " +
                    "This indicates an issue with the ec115 library or its parameters. " +
                    "Check: ec115.dll location, token buffer size, or parameter formats.");
            }

            var formData = new List<KeyValuePair<string, string>>
            {
                new("userid", userId),
                new("filename", task.FileName),
                new("filesize", task.FileSize.ToString()),
                new("target", target),
                new("path", ""),
                new("fileid", fileId),
                new("quickid", ""),
                new("pickcode", ""),
                new("sig", signature),
                new("appid", "0"),
                new("appversion", "32.2.6"),
                new("json", "json"),
                new("isp", "0"),
                new("t", timestamp.ToString()),
                new("token", tokenResult ?? ""),
                new("topupload", "0")
            };

            // Only values are percent-escaped, so a file name "a b.txt" is sent as "a%20b.txt";
            // keys are sent as written.
            var content = new System.Net.Http.StringContent(
                string.Join("&", formData.Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value)}")),
                System.Text.Encoding.UTF8,
                "application/x-www-form-urlencoded");

            const string url = "https://uplb.115.com/4.0/initupload.php";
            var httpResponse = await _httpClient.PostAsync(url, content, cancellationToken);

            // A transport or HTTP failure throws instead of returning the marker, so it fails the
            // upload on the first call but is absorbed by the retry loop on later ones.
            if (!httpResponse.IsSuccess || httpResponse.ContentBytes == null)
            {
                throw new Exception($"initupload failed: {httpResponse.ErrorMessage}");
            }

            var jsonData = System.Text.Encoding.UTF8.GetString(httpResponse.ContentBytes);

            var response = JObject.Parse(jsonData);

            // A missing status reads as 0 and therefore takes the error branch below.
            int status = response["status"]?.Value<int>() ?? 0;
            int statusCode = response["statuscode"]?.Value<int>() ?? 0;

            // Status 0 or 4 means error condition, but some errors are recoverable
            if (status == 0 || status == 4)
            {
                // Error 400: Missing upload key
                // Recoverable - retry with fresh userKey
                if (statusCode == 400)
                {
                    return new UploadInitResponse
                    {
                        IsQuickUpload = false,
                        OSSCredentials = null,
                        FileId = "CREDENTIAL_EXPIRED"
                    };
                }

                // Error 10014: Invalid userkey - also recoverable
                if (statusCode == 10014)
                {
                    return new UploadInitResponse
                    {
                        IsQuickUpload = false,
                        OSSCredentials = null,
                        FileId = "CREDENTIAL_EXPIRED"
                    };
                }

                // Parameter verification failed (700/702) - non-recoverable
                if (statusCode == 700 || statusCode == 702)
                {
                    throw new Exception($"statusCode {statusCode}: 验证错误");
                }

                // Other error statuses are treated as recoverable;
                // signal retry instead of throwing
                return new UploadInitResponse
                {
                    IsQuickUpload = false,
                    OSSCredentials = null,
                    FileId = "CREDENTIAL_EXPIRED"
                };
            }

            // Status 2: QuickUpload - file already exists
            if (status == 2)
            {
                // The pick code decides between a quick upload and the marker; the file id falls
                // back from fileid to file_id to the pick code itself.
                var pickcode = response["pickcode"]?.Value<string>();
                var fileIdFromResponse = response["fileid"]?.Value<string>() ??
                                       response["file_id"]?.Value<string>();

                if (!string.IsNullOrEmpty(pickcode))
                {
                    return new UploadInitResponse
                    {
                        IsQuickUpload = true,
                        FileId = fileIdFromResponse ?? pickcode,
                        PickCode = pickcode
                    };
                }
                else
                {
                    return new UploadInitResponse
                    {
                        IsQuickUpload = false,
                        OSSCredentials = null,
                        FileId = "CREDENTIAL_EXPIRED"
                    };
                }
            }

            // Status 1: OSS credentials, we can continue uploading
            if (status == 1)
            {
                // Missing bucket or object values become empty strings, while the pick code and
                // callback fields may stay null; no access keys come from this reply.
                var bucket = response["bucket"]?.Value<string>();
                var objectPath = response["object"]?.Value<string>();
                var pickcodeStatus1 = response["pickcode"]?.Value<string>();

                // Check if callback exists
                var callbackObj = response["callback"];
                string? callback = callbackObj?["callback"]?.Value<string>();
                string? callbackVar = callbackObj?["callback_var"]?.Value<string>();

                return new UploadInitResponse
                {
                    IsQuickUpload = false,
                    OSSCredentials = new OSSUploadCredentials
                    {
                        Bucket = bucket ?? "",
                        Object = objectPath ?? "",
                        PickCode = pickcodeStatus1,
                        Callback = callback,
                        CallbackVar = callbackVar
                    }
                };
            }

            // Status 7: StatusOperationError (sign_check mismatch)
            // Requires second-round: compute partial SHA1, re-submit initupload with sign values
            if (status == 7 && statusCode == 701)
            {
                var signCheck = response["sign_check"]?.Value<string>();
                var signKey = response["sign_key"]?.Value<string>();

                if (string.IsNullOrEmpty(signCheck) || string.IsNullOrEmpty(signKey))
                    throw new Exception("二次验证参数缺失");

                // Calculate partial file SHA1
                var filePartHash = CalculatePartFileHash(task.LocalPath, signCheck);
                if (string.IsNullOrEmpty(filePartHash))
                    throw new Exception("无法计算文件部分哈希");

                // The sign key and the hex range hash are joined with nothing in between.
                var filePreSha = signKey + filePartHash;

                // Generate token from filePreSha
                var tokenResult2 = CryptoHelper.GetToken(userId, timestamp, task.FileSize, fileId, filePreSha, "32.2.6");
                if (string.IsNullOrEmpty(tokenResult2))
                    throw new Exception("Second verification token generation failed: ec115_get_token returned null or empty. Check: ec115.dll, token buffer, or filePreSha parameter format.");

                // Re-submit initupload with second-round params
                var formData2 = new List<KeyValuePair<string, string>>
                {
                    new("userid", userId),
                    new("filename", task.FileName),
                    new("filesize", task.FileSize.ToString()),
                    new("target", target),
                    new("path", ""),
                    new("fileid", fileId),
                    new("quickid", ""),
                    new("pickcode", ""),
                    new("sig", signature),
                    new("appid", "0"),
                    new("appversion", "32.2.6"),
                    new("json", "json"),
                    new("isp", "0"),
                    new("t", timestamp.ToString()),
                    new("token", tokenResult2 ?? ""),
                    new("topupload", "0"),
                    new("sign_key", signKey),
                    new("sign_val", filePartHash),
                    new("sign_check", signCheck)
                };

                var content2 = new System.Net.Http.StringContent(
                    string.Join("&", formData2.Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value)}")),
                    System.Text.Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                // The retry posts to the same URL with the same client and token.
                var httpResponse2 = await _httpClient.PostAsync(url, content2, cancellationToken);

                if (!httpResponse2.IsSuccess || httpResponse2.ContentBytes == null)
                    throw new Exception($"二次验证失败: {httpResponse2.ErrorMessage}");

                var jsonData2 = System.Text.Encoding.UTF8.GetString(httpResponse2.ContentBytes);
                var response2 = JObject.Parse(jsonData2);
                // Only status is read in this round; statuscode is ignored, and a missing status
                // reads as 0 and throws below.
                int status2 = response2["status"]?.Value<int>() ?? 0;

                if (status2 == 2)
                {
                    // Server says file already exists (QuickUpload)
                    var pickcode2 = response2["pickcode"]?.Value<string>();
                    var fileIdFromResponse2 = response2["fileid"]?.Value<string>() ??
                                            response2["file_id"]?.Value<string>();

                    if (!string.IsNullOrEmpty(pickcode2))
                    {
                        return new UploadInitResponse
                        {
                            IsQuickUpload = true,
                            FileId = fileIdFromResponse2 ?? pickcode2,
                            PickCode = pickcode2
                        };
                    }
                    else
                    {
                        return new UploadInitResponse
                        {
                            IsQuickUpload = false,
                            OSSCredentials = null,
                            FileId = "CREDENTIAL_EXPIRED"
                        };
                    }
                }

                if (status2 == 1)
                {
                    // Second round gave us OSS credentials
                    var bucket2 = response2["bucket"]?.Value<string>();
                    var objectPath2 = response2["object"]?.Value<string>();
                    var pickcode2 = response2["pickcode"]?.Value<string>();
                    var callbackObj2 = response2["callback"];
                    string? callback = callbackObj2?["callback"]?.Value<string>();
                    string? callbackVar = callbackObj2?["callback_var"]?.Value<string>();

                    return new UploadInitResponse
                    {
                        IsQuickUpload = false,
                        OSSCredentials = new OSSUploadCredentials
                        {
                            Bucket = bucket2 ?? "",
                            Object = objectPath2 ?? "",
                            PickCode = pickcode2,
                            Callback = callback,
                            CallbackVar = callbackVar
                        }
                    };
                }

                // Any second-round status other than 1 or 2 throws, so no third round happens.
                throw new Exception($"二次验证后仍然失败: status={status2}");
            }

            // The raw response text is part of the message and so ends up in the task's failure
            // message and logs.
            throw new Exception($"Unknown status: {status} (statuscode={statusCode}), response: {response}");
        }

        /// <summary>
        /// Makes two GET requests: one for upload info, which gives the endpoint and a token URL,
        /// then one to that token URL for the key id, secret and security token. Non-success
        /// responses and missing fields return null, but JSON parse errors and request exceptions
        /// propagate.
        /// </summary>
        private async Task<OSSSTSCredentials?> GetOSSSTSCredentialsAsync(CancellationToken cancellationToken)
        {
            // Step 1: Get upload info to obtain Endpoint and GetTokenUrl
            var infoUrl = $"https://uplb.115.com/3.0/getuploadinfo.php?_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            var infoResponse = await _httpClient.GetAsync(infoUrl, cancellationToken);

            if (!infoResponse.IsSuccess)
                return null;

            // The body is taken from ContentBytes when present, otherwise it is copied from
            // ContentStream; a response with neither returns null.
            byte[]? infoContent;
            if (infoResponse.ContentBytes != null)
                infoContent = infoResponse.ContentBytes;
            else if (infoResponse.ContentStream != null)
            {
                using var ms = new MemoryStream();
                await infoResponse.ContentStream.CopyToAsync(ms, cancellationToken);
                infoContent = ms.ToArray();
            }
            else
                return null;

            var infoJson = System.Text.Encoding.UTF8.GetString(infoContent);
            // Only a body beginning exactly with that text is rejected here; other failure bodies
            // are parsed, and a missing token URL returns null below.
            if (string.IsNullOrWhiteSpace(infoJson) || infoJson.StartsWith("{\"success\":false"))
                return null;

            var infoObj = JObject.Parse(infoJson);

            // Three spellings are tried for each field; a missing endpoint is allowed and replaced
            // by the default at the end.
            var endpoint = infoObj["endpoint"]?.Value<string>()
                        ?? infoObj["endPoint"]?.Value<string>()
                        ?? infoObj["Endpoint"]?.Value<string>();

            var getTokenUrl = infoObj["gettokenurl"]?.Value<string>()
                           ?? infoObj["tokenURL"]?.Value<string>()
                           ?? infoObj["GetTokenUrl"]?.Value<string>();

            if (string.IsNullOrEmpty(getTokenUrl))
                return null;

            // Step 2: Get STS credentials from GetTokenUrl
            var tokenResponse = await _httpClient.GetAsync(getTokenUrl, cancellationToken);

            if (!tokenResponse.IsSuccess)
                return null;

            byte[]? tokenContent;
            if (tokenResponse.ContentBytes != null)
                tokenContent = tokenResponse.ContentBytes;
            else if (tokenResponse.ContentStream != null)
            {
                using var ms = new MemoryStream();
                await tokenResponse.ContentStream.CopyToAsync(ms, cancellationToken);
                tokenContent = ms.ToArray();
            }
            else
                return null;

            var tokenJson = System.Text.Encoding.UTF8.GetString(tokenContent);
            if (string.IsNullOrWhiteSpace(tokenJson))
                return null;

            var tokenObj = JObject.Parse(tokenJson);

            // All three values are required, each accepted under three spellings; if any one is
            // missing or empty the method returns null.
            var accessKeyId = tokenObj["AccessKeyId"]?.Value<string>()
                           ?? tokenObj["accessKeyId"]?.Value<string>()
                           ?? tokenObj["access_key_id"]?.Value<string>();
            var accessKeySecret = tokenObj["AccessKeySecret"]?.Value<string>()
                           ?? tokenObj["accessKeySecret"]?.Value<string>()
                           ?? tokenObj["access_key_secret"]?.Value<string>();
            var securityToken = tokenObj["SecurityToken"]?.Value<string>()
                          ?? tokenObj["securityToken"]?.Value<string>()
                          ?? tokenObj["security_token"]?.Value<string>();

            if (string.IsNullOrEmpty(accessKeyId) || string.IsNullOrEmpty(accessKeySecret) || string.IsNullOrEmpty(securityToken))
                return null;

            return new OSSSTSCredentials
            {
                AccessKeyId = accessKeyId!,
                AccessKeySecret = accessKeySecret!,
                SecurityToken = securityToken!,
                Endpoint = endpoint ?? "oss-cn-shenzhen.aliyuncs.com"
            };
        }

        /// <summary>
        /// Manual complete: POST with form params + HTTP 200 check.
        /// </summary>
        private async Task ManualCompleteUploadAsync(UploadTask task, CancellationToken cancellationToken)
        {
            // Registers the uploaded object with a plain form POST to the completion endpoint and
            // copies a returned pick code onto the task's credentials. It throws on a missing hash
            // or credentials, a non-2xx status, a non-JSON body, or a state other than true.
            task.AppendLog("[UploadEngine] ManualComplete: 普通POST注册文件");

            if (string.IsNullOrEmpty(task.FileSHA1))
                throw new Exception("ManualComplete 失败：FileSHA1 为空");
            if (task.OSSCredentials == null)
                throw new Exception("ManualComplete 失败：OSSCredentials 为空");

            // 从 CallbackVar 解析参数（CallbackVar 是 JSON 格式）
            // 格式: {"x:source":"0","x:behavior_type":"0","x:target":"U_1_0","x:task_uid":"..."}
            string source = "4";
            string behaviorType = "0";
            string target = $"U_1_{task.TargetFolderId ?? "0"}";
            string taskUid = task.UserId ?? "";

            task.AppendLog($"[UploadEngine] CallbackVar raw: {task.OSSCredentials.CallbackVar ?? "(null)"}");

            if (!string.IsNullOrEmpty(task.OSSCredentials.CallbackVar))
            {
                try
                {
                    // CallbackVar is read as a flat string dictionary; if deserialization throws,
                    // all four defaults stay in place.
                    var callbackVarDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(task.OSSCredentials.CallbackVar);
                    if (callbackVarDict != null)
                    {
                        if (callbackVarDict.TryGetValue("x:source", out var src)) source = src;
                        if (callbackVarDict.TryGetValue("x:behavior_type", out var bt)) behaviorType = bt;
                        if (callbackVarDict.TryGetValue("x:target", out var tgt)) target = tgt;
                        if (callbackVarDict.TryGetValue("x:task_uid", out var uid)) taskUid = uid;
                        task.AppendLog($"[UploadEngine] CallbackVar 解析成功: source={source}, target={target}");
                    }
                }
                catch (Exception ex)
                {
                    task.AppendLog($"[UploadEngine] CallbackVar 解析失败: {ex.Message}，使用默认值");
                }
            }

            // 构造请求参数
            var queryParams = new Dictionary<string, string>
            {
                { "bucket", task.OSSCredentials.Bucket ?? "" },
                { "object", task.OSSCredentials.Object ?? "" },
                { "size", task.FileSize.ToString() },
                { "sha1", task.FileSHA1 },
                { "pick_code", task.OSSCredentials.PickCode ?? "" },
                { "user_id", task.UserId ?? "" },
                { "behavior_type", behaviorType },
                { "source", source },
                { "target", target },
                { "task_uid", taskUid }
            };

            // Every field is logged, including the hash, the user id and the pick code.
            foreach (var kv in queryParams)
            {
                task.AppendLog($"  {kv.Key}: {kv.Value}");
            }

            var completeUrl = "https://uplb.115.com/3.0/completeupload.php?GIVEMEFIVE=1";

            // 使用原生 HttpClient 发送 POST
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            // A separate client with its own handler is used, so the constructor's interceptors do
            // not apply; the using disposes it, and with it the handler, when the method ends.
            using var httpClient = new HttpClient(handler);
            // When the 30-second timeout expires, HttpClient throws TaskCanceledException, which
            // is an OperationCanceledException.
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            // 添加 Cookie
            var cookieHeader = _apiService.GetCookie();
            // A missing cookie is only logged; the request is still sent without one.
            if (!string.IsNullOrEmpty(cookieHeader))
            {
                httpClient.DefaultRequestHeaders.Add("Cookie", cookieHeader);
            }
            else
            {
                task.AppendLog("[UploadEngine] 警告：没有 Cookie！");
            }

            // 使用 lanmeTro 格式的 User-Agent
            var appConfigService = Talrovik.App.GetService<IAppConfigService>();
            var appConfig = appConfigService.GetApplicationConfig();
            // The user agent comes from the application config version, not from the fixed values
            // used in the constructor.
            var userAgent = Talrovik.Helpers.PlatformHelper.GetUserAgent(appConfig.Version);
            httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);

            // 添加标准浏览器 Headers
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json, text/plain, */*");
            httpClient.DefaultRequestHeaders.Add("Accept-Language", "zh-CN,zh;q=0.9,en;q=0.8");

            task.AppendLog($"[UploadEngine] User-Agent: {userAgent}");

            // Form body POST (components enter request body, not query string)
            var content = new FormUrlEncodedContent(queryParams);

            // POST 到 completeupload.php
            task.AppendLog($"[UploadEngine] POST {completeUrl}");
            var response = await httpClient.PostAsync(completeUrl, content, cancellationToken);
            // The body is logged before the status check, so failed responses are recorded in
            // full.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            task.AppendLog($"[UploadEngine] HTTP {response.StatusCode}, 响应: {responseBody}");

            if (!response.IsSuccessStatusCode)
                throw new Exception($"ManualComplete HTTP 失败: {response.StatusCode}");

            // 解析响应
            var json = JObject.Parse(responseBody);
            // Only a boolean state of true counts as success; a missing state is handled as a
            // failure.
            if (json["state"]?.Value<bool>() == true)
            {
                var pickcode = json["pickcode"]?.Value<string>();
                task.AppendLog($"[UploadEngine] ManualComplete 成功, pickcode: {pickcode}");

                // An existing pick code is overwritten only when the reply carries a non-empty
                // one.
                if (!string.IsNullOrEmpty(pickcode))
                    task.OSSCredentials.PickCode = pickcode;
            }
            else
            {
                var message = json["message"]?.Value<string>() ?? "未知错误";
                // The message and code default to fixed values when absent, so a bare failure
                // reads "未知错误 (code=0)".
                var code = json["code"]?.Value<int>() ?? 0;
                var errMsg = $"ManualComplete 失败: {message} (code={code})";
                task.AppendLog($"[UploadEngine] {errMsg}");
                throw new Exception(errMsg);
            }
        }

        /// <summary>
        /// Copies each credential field by name into the model type that IUploadService accepts.
        /// </summary>
        private Talrovik.Models.OSSUploadCredentials ConvertToModelCredentials(OSSUploadCredentials credentials)
        {
            return new Talrovik.Models.OSSUploadCredentials
            {
                Bucket = credentials.Bucket,
                Object = credentials.Object,
                PickCode = credentials.PickCode,
                AccessKeyId = credentials.AccessKeyId,
                AccessKeySecret = credentials.AccessKeySecret,
                SecurityToken = credentials.SecurityToken,
                Endpoint = credentials.Endpoint,
                Callback = credentials.Callback,
                CallbackVar = credentials.CallbackVar
            };
        }

        /// <summary>
        /// Snapshots the task's upload state into a resume record; it is called from the cancel and
        /// failure paths and by ChunkUploader through PartUploaded. Without credentials there is
        /// nothing to resume, so it returns without writing anything.
        /// </summary>
        private async Task SaveResumeDataAsync(UploadTask task)
        {
            if (task.OSSCredentials == null)
                return;

            var resumeData = new UploadResumeData
            {
                TaskId = task.TaskId,
                LocalPath = task.LocalPath,
                FileSHA1 = task.FileSHA1 ?? "",
                FileSize = task.FileSize,
                TargetFolderId = task.TargetFolderId,
                OSSCredentials = task.OSSCredentials,
                OSSUploadId = task.OSSUploadId,
                UploadedChunks = task.Chunks.Where(c => c.IsUploaded).Select(c => c.PartNumber).ToList(),
                ChunkETags = task.Chunks
                    .Where(c => c.IsUploaded && !string.IsNullOrEmpty(c.ETag))
                    .ToDictionary(c => c.PartNumber, c => c.ETag!),
                UploadedBytes = task.UploadedBytes
            };

            // Saved under task.TaskId, the same key that LoadAsync and Delete use in
            // UploadFileAsync.
            await _resumeStore.SaveAsync(resumeData);
        }
    }
}
