/*
 * Uploads a local file to an Aliyun OSS bucket using temporary STS credentials stored on an
 * UploadTask. Files under 100 MB go up in one PutObject; larger ones use a multipart upload. The
 * multipart path starts the session with a hand-signed initiate request, then sends the parts in
 * part-number order through the SDK, retrying each part, and finishes with a hand-signed complete
 * POST that carries callback headers and reads the callback's JSON reply. Credentials are
 * refreshed through a cookie-based two-step lookup after 45 minutes, after errors that look like
 * credential failures, and before completion; each refresh writes the new values into the task and
 * rebuilds the client. Status, progress, logs and resume data (upload id, per-part flags and
 * ETags) all live on the task, and the instance holds the current task for logging, so each
 * instance should run one upload at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Aliyun.OSS;
using Aliyun.OSS.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrovik.Core.Transfer.Upload;
    /// <summary>
    /// 分片上传器 (OSS 分片上传，支持分片重试)
    /// </summary>
    public partial class ChunkUploader
    {
        /// <summary>
        /// Part size for multipart uploads. Because of the 100 MB threshold below, a multipart
        /// upload always has at least 10 parts, and the last part holds the remainder (see
        /// CreateChunks).
        /// </summary>
        private const int ChunkSize = 10 * 1024 * 1024; // 10MB
        /// <summary>
        /// The check uses &gt;=, so a file of exactly 100 MB already takes the multipart path.
        /// Anything smaller is sent with a single PutObject.
        /// </summary>
        private const long MultipartThreshold = 100 * 1024 * 1024; // 100MB，超过此大小使用分片上传

        // STS 凭证刷新机制
        private readonly Func<string>? _getCookie;
        /// <summary>
        /// The multipart loop refreshes credentials before the next part once this many minutes
        /// have passed since the last recorded refresh.
        /// </summary>
        private const int STS_REFRESH_INTERVAL_MINUTES = 45;
        /// <summary>
        /// Set to the current time when part uploading starts and again after each successful
        /// refresh. It stays at MinValue only until the first multipart upload begins.
        /// </summary>
        private DateTime _lastSTSRefreshTime = DateTime.MinValue;
        
        // 当前上传任务的日志引用
        private UploadTask? _currentTask;

        // 每个分片完成后调用（保存续传数据，程序退出后可从已传分片继续）
        public Func<UploadTask, Task>? PartUploaded { get; set; }
        
        // 日志辅助方法：同时输出到控制台和任务日志
        private void Log(string message)
        {
            // Every message goes to the console. It also goes to the task log, but only while an
            // UploadToOSSAsync call has a current task set.
            Console.WriteLine(message);
            // Outside UploadToOSSAsync the current task is null, so messages logged then reach
            // only the console.
            _currentTask?.AppendLog(message);
        }

        /// <summary>
        /// getCookie supplies the cookie for RefreshSTSCredentialsAsync. If it is null or returns
        /// an empty string, every refresh returns null and the upload carries on with the task's
        /// existing credentials.
        /// </summary>
        public ChunkUploader(Func<string>? getCookie = null)
        {
            _getCookie = getCookie;
        }

        /// <summary>
        /// 上传到 OSS (支持简单上传和分片上传)
        /// </summary>
        public async Task<bool> UploadToOSSAsync(UploadTask task, CancellationToken cancellationToken = default)
        {
            // Stored on the instance so Log can write to this task's log, and cleared in finally.
            // A second upload started on the same instance would overwrite it, and log lines would
            // land in the wrong task.
            _currentTask = task; // 保存任务引用用于日志记录
            
            try
            {
                // Both upload paths dereference OSSCredentials with the null-forgiving operator,
                // so this check is the only guard against null.
                if (task.OSSCredentials == null)
                {
                    throw new InvalidOperationException("OSS credentials not initialized");
                }

                // 创建 OSS 客户端
                var credentials = task.OSSCredentials;
                
                // ======= 上传参数诊断日志 =======
                Log("[ChunkUploader] ========== UploadToOSSAsync 开始 ==========");
                Log("[ChunkUploader] Bucket: " + credentials.Bucket);
                Log("[ChunkUploader] Object: " + credentials.Object);
                Log("[ChunkUploader] Endpoint: " + credentials.Endpoint);
                // Only the first ten characters of the key id are logged, and for the token only
                // whether it is present. Secrets never reach the log.
                Log("[ChunkUploader] AccessKeyId: " + SafePrefix(credentials.AccessKeyId));
                Log("[ChunkUploader] SecurityToken: " + (string.IsNullOrEmpty(credentials.SecurityToken) ? "EMPTY" : "present"));
                Log("[ChunkUploader] FileSHA1: " + (task.FileSHA1 ?? "NULL"));
                Log($"[ChunkUploader] FileSize: {task.FileSize} bytes ({task.FileSize / 1024.0 / 1024.0:F2} MB)");
                Log("[ChunkUploader] Callback: " + (string.IsNullOrEmpty(credentials.Callback) ? "EMPTY" : "present"));
                Log("[ChunkUploader] CallbackVar: " + (string.IsNullOrEmpty(credentials.CallbackVar) ? "EMPTY" : "present"));
                // ===================================
                
                var ossClient = CreateOSSClient(credentials);
                Log("[ChunkUploader] OSS 客户端创建成功");

                // 大文件使用分片上传
                if (task.FileSize >= MultipartThreshold)
                {
                    // Multipart keeps its resume state (upload id and chunk flags) on the task.
                    // Calling this again for the same task continues from the parts that have not
                    // been uploaded.
                    return await MultipartUploadAsync(task, ossClient, cancellationToken);
                }
                else
                {
                    return await SimpleUploadAsync(task, ossClient, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into Failed, so the caller can tell
                // a pause or cancel apart from an error. The status is left unchanged here.
                Log("[ChunkUploader] Upload cancelled (paused/cancelled)");
                throw; // 重新抛出，让上层正确处理暂停
            }
            catch (Exception ex)
            {
                // Exceptions reaching this point mostly come from the credential check in
                // CreateOSSClient. Both upload methods catch their own failures and return false.
                Log("[ChunkUploader] Upload failed: " + ex.Message);
                Log($"[ChunkUploader] 异常详情: {ex}");
                task.SetStatus(UploadStatus.Failed, ex.Message);
                return false;
            }
            finally
            {
                _currentTask = null; // 清空任务引用
            }
        }

        /// <summary>
        /// 分片上传 (大文件) - 手动HTTP模式，精确匹配网页端调用链
        /// InitiateMultipart: 手动签名(x-oss-hash-sha1 参与签名)
        /// Complete: 手动HTTP POST + callback headers
        /// </summary>
        private async Task<bool> MultipartUploadAsync(
            UploadTask task,
            OssClient ossClient,
            CancellationToken cancellationToken)
        {
            Log("[ChunkUploader] === 分片上传 (Multipart) ===");

            try
            {
                // Set before initiating, so the task already shows Uploading while the session is
                // being created.
                task.SetStatus(UploadStatus.Uploading);

                // 1. 初始化分片上传 (手动HTTP，带 sequential=true 参数，网页端指纹)
                if (string.IsNullOrEmpty(task.OSSUploadId))
                {
                    // Skipped when the task already carries an upload id from an earlier run, so a
                    // resumed upload continues the same multipart session.
                    Log("[ChunkUploader] 步骤1: InitiateMultipartUpload (手动HTTP + sequential)");
                    var uploadId = await InitiateMultipartUploadManualAsync(
                        task.OSSCredentials!, task.FileSHA1!, cancellationToken);

                    // The initiate call returns null instead of throwing on an HTTP error or an
                    // unparsable body. Throwing here sends that case to the catch below, which
                    // records the failure.
                    if (string.IsNullOrEmpty(uploadId))
                    {
                        throw new Exception("InitiateMultipartUpload 失败: 无法获取 UploadId");
                    }

                    task.OSSUploadId = uploadId;
                    Log("[ChunkUploader] InitiateMultipartUpload 成功, UploadId: " + uploadId);
                }

                // 2. 创建分片
                if (task.Chunks.Count == 0)
                {
                    // Chunks are built only when the list is empty. A resumed task keeps its list
                    // together with its IsUploaded flags and ETags.
                    task.Chunks = CreateChunks(task.FileSize);
                    Log($"[ChunkUploader] 创建 {task.Chunks.Count} 个分片");
                }

                // 3. 顺序上传分片 (sequential=true, 按 PartNumber 顺序)
                Log($"[ChunkUploader] 步骤3: 顺序上传分片 (sequential 模式，按 PartNumber 逐个上传)");
                // The timer starts here, not at initiate, so the first proactive refresh happens
                // 45 minutes after part uploading begins.
                _lastSTSRefreshTime = DateTime.Now; // 记录STS刷新时间
                // Takes only the pending parts, in ascending order. For example, with parts 1–4 of
                // 11 already done, the loop covers parts 5 through 11.
                var sortedChunks = task.Chunks
                    .Where(c => !c.IsUploaded)
                    .OrderBy(c => c.PartNumber)
                    .ToList();

                foreach (var chunk in sortedChunks)
                {
                    // 检查STS有效性
                    var elapsed = DateTime.Now - _lastSTSRefreshTime;
                    if (elapsed.TotalMinutes >= STS_REFRESH_INTERVAL_MINUTES)
                    {
                        Log($"[ChunkUploader] STS凭证即将过期，主动刷新...");
                        var newCreds = await RefreshSTSCredentialsAsync(cancellationToken);
                        if (newCreds != null)
                        {
                            // New values are written into the task's own credential object, so
                            // completion, abort and any saved resume data use them. The client is
                            // rebuilt because the old OssClient still holds the old keys.
                            task.OSSCredentials!.AccessKeyId = newCreds.Value.accessKeyId;
                            task.OSSCredentials!.AccessKeySecret = newCreds.Value.accessKeySecret;
                            task.OSSCredentials!.SecurityToken = newCreds.Value.securityToken;
                            task.OSSCredentials!.Endpoint = newCreds.Value.endpoint;
                            ossClient = CreateOSSClient(task.OSSCredentials!);
                            _lastSTSRefreshTime = DateTime.Now;
                            Log($"[ChunkUploader] STS凭证已刷新，OssClient已重建");
                        }
                        else
                        {
                            // A failed proactive refresh leaves the timer unchanged, so the same
                            // check fires again before the next part.
                            Log($"[ChunkUploader] ⚠️ STS刷新失败，继续使用当前凭证");
                        }
                    }

                    try
                    {
                        await UploadChunkWithRetryAsync(task, chunk, ossClient, cancellationToken);
                    }
                    catch (Exception ex) when (IsCredentialError(ex))
                    {
                        // Only failures that IsCredentialError recognises, after
                        // UploadChunkWithRetryAsync has used its three attempts, trigger an
                        // emergency refresh and one more full retry round. Any other error goes
                        // straight to the outer catch.
                        Log($"[ChunkUploader] 分片 {chunk.PartNumber} 疑似凭证过期，尝试刷新STS后重试...");
                        var newCreds = await RefreshSTSCredentialsAsync(cancellationToken);
                        if (newCreds != null)
                        {
                            task.OSSCredentials!.AccessKeyId = newCreds.Value.accessKeyId;
                            task.OSSCredentials!.AccessKeySecret = newCreds.Value.accessKeySecret;
                            task.OSSCredentials!.SecurityToken = newCreds.Value.securityToken;
                            task.OSSCredentials!.Endpoint = newCreds.Value.endpoint;
                            ossClient = CreateOSSClient(task.OSSCredentials!);
                            _lastSTSRefreshTime = DateTime.Now;
                            Log($"[ChunkUploader] STS凭证已紧急刷新，重试分片...");
                            // If this second round fails as well, the exception reaches the outer
                            // catch, which aborts the multipart session and marks the task Failed.
                            await UploadChunkWithRetryAsync(task, chunk, ossClient, cancellationToken);
                        }
                        else
                        {
                            // When no new credentials could be fetched, the original exception is
                            // rethrown unchanged.
                            throw;
                        }
                    }
                }

                // 检查是否所有分片都成功
                if (task.Chunks.Any(c => !c.IsUploaded))
                {
                    // A final check that every part, including parts finished in earlier runs, has
                    // a flag set before completion is attempted.
                    throw new Exception("部分分片上传失败");
                }

                // 4. CompleteMultipartUpload (手动HTTP + callback headers)
                //    执行前刷新STS凭证，避免分片过多时凭证过期
                Log("[ChunkUploader] 步骤4: CompleteMultipartUpload — 刷新STS凭证...");
                // Credentials are refreshed unconditionally before completion. The completion
                // request is signed by hand from the task's credentials, so no client rebuild is
                // needed here.
                var completeCreds = await RefreshSTSCredentialsAsync(cancellationToken);
                if (completeCreds != null)
                {
                    Log("[ChunkUploader] STS凭证已刷新");
                    task.OSSCredentials!.AccessKeyId = completeCreds.Value.accessKeyId;
                    task.OSSCredentials!.AccessKeySecret = completeCreds.Value.accessKeySecret;
                    task.OSSCredentials!.SecurityToken = completeCreds.Value.securityToken;
                    task.OSSCredentials!.Endpoint = completeCreds.Value.endpoint;
                }
                else
                {
                    Log("[ChunkUploader] ⚠️ STS刷新失败，使用原凭证");
                }
                // Any failure in completion, including a callback that reports failure, throws
                // into the catch below and leads to an abort.
                await CompleteMultipartUploadWithCallbackAsync(task, cancellationToken);

                Log($"[ChunkUploader] 分片上传+callback注册完成: " + task.FileName);
                // Completed is set only after the complete request returned 200.
                task.SetStatus(UploadStatus.Completed);
                return true;
            }
            catch (OperationCanceledException)
            {
                // The upload id and chunk state are deliberately kept, so a later call resumes
                // from the remaining parts.
                Log($"[ChunkUploader] 分片上传被取消 (暂停/取消)，保留已上传分片");
                throw;
            }
            catch (Exception ex)
            {
                Log($"[ChunkUploader] 分片上传失败: " + ex.Message);
                Log($"[ChunkUploader] 异常详情: {ex}");

                // 中止分片上传
                if (!string.IsNullOrEmpty(task.OSSUploadId))
                {
                    try
                    {
                        // Abort goes through the SDK client held in this method. Its failure is
                        // only logged, and the task is still marked Failed below.
                        var abortRequest = new AbortMultipartUploadRequest(
                            task.OSSCredentials!.Bucket,
                            task.OSSCredentials!.Object,
                            task.OSSUploadId
                        );
                        ossClient.AbortMultipartUpload(abortRequest);
                        Log($"[ChunkUploader] 已中止分片上传: " + task.OSSUploadId);
                        // 清除 UploadId 和分片数据，为下次重试做准备
                        task.OSSUploadId = null;
                        // Clearing both the upload id and the chunks forces the next call to
                        // initiate a new session and rebuild the parts, because parts of an
                        // aborted upload id cannot be reused.
                        task.Chunks.Clear();
                    }
                    catch (Exception abortEx)
                    {
                        // When abort fails, the upload id and chunks stay on the task, so the next
                        // call tries to resume that session.
                        Log($"[ChunkUploader] 中止失败: " + abortEx.Message);
                    }
                }

                // Failed is set whether or not the abort succeeded.
                task.SetStatus(UploadStatus.Failed, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 简单上传 (小文件) - 单次 PutObject
        /// x-oss-hash-sha1 + callback + callback-var 通过 metadata 随请求发送（参与签名）
        /// </summary>
        private async Task<bool> SimpleUploadAsync(
            UploadTask task,
            OssClient ossClient,
            CancellationToken cancellationToken)
        {
            Log("[ChunkUploader] === 简单上传 (PutObject) ===");

            try
            {
                // Status is set before the request; progress updates then come from the transfer
                // event in PutObjectWithProgressAsync.
                task.SetStatus(UploadStatus.Uploading);

                PutObjectResult result;
                try
                {
                    // A first attempt that fails with a credential-like error gets exactly one
                    // retry after a refresh. The retry reopens the file and sends it from the
                    // start.
                    result = await PutObjectWithProgressAsync(task, ossClient, cancellationToken);
                }
                catch (Exception ex) when (IsCredentialError(ex))
                {
                    Log("[ChunkUploader] PutObject 疑似凭证过期，尝试刷新STS后重试...");
                    var newCreds = await RefreshSTSCredentialsAsync(cancellationToken);
                    if (newCreds == null)
                    {
                        // With no new credentials available, the original exception is rethrown
                        // and the catch below marks the task Failed.
                        throw;
                    }
                    task.OSSCredentials!.AccessKeyId = newCreds.Value.accessKeyId;
                    task.OSSCredentials!.AccessKeySecret = newCreds.Value.accessKeySecret;
                    task.OSSCredentials!.SecurityToken = newCreds.Value.securityToken;
                    task.OSSCredentials!.Endpoint = newCreds.Value.endpoint;
                    // The client is rebuilt so the retry signs its request with the refreshed
                    // keys.
                    ossClient = CreateOSSClient(task.OSSCredentials!);
                    Log("[ChunkUploader] STS凭证已紧急刷新，重试 PutObject...");
                    result = await PutObjectWithProgressAsync(task, ossClient, cancellationToken);
                }

                // PutObject only gives the status code, not the callback body. 200 means the object
                // was stored and the callback (if any) succeeded; storage answers 203 when the
                // object was stored but the callback failed, so only 200 counts as success.
                Log($"[ChunkUploader] PutObject 响应: HTTP {(int)result.HttpStatusCode}");
                // Any status other than 200, including 203, is thrown as an exception. The catch
                // below then marks the task Failed.
                if (result.HttpStatusCode != HttpStatusCode.OK)
                {
                    Log($"[ChunkUploader] ❌ PutObject 未完成 callback: HTTP {(int)result.HttpStatusCode}");
                    throw new Exception($"PutObject 失败: HTTP {(int)result.HttpStatusCode}");
                }

                Log("[ChunkUploader] 简单上传+callback完成: " + task.FileName);
                task.SetStatus(UploadStatus.Completed);
                return true;
            }
            catch (OperationCanceledException)
            {
                Log("[ChunkUploader] 简单上传被取消 (暂停/取消)");
                throw;
            }
            catch (Exception ex)
            {
                Log("[ChunkUploader] 简单上传失败: " + ex.Message);
                Log($"[ChunkUploader] 异常详情: {ex}");
                // Unlike the multipart path, there is no session to abort here, so the task is
                // simply marked Failed.
                task.SetStatus(UploadStatus.Failed, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 发送一次 PutObject (整个文件)，按传输字节更新进度
        /// </summary>
        private async Task<PutObjectResult> PutObjectWithProgressAsync(
            UploadTask task,
            OssClient ossClient,
            CancellationToken cancellationToken)
        {
            // This check runs before the file is opened. The token passed to Task.Run below only
            // stops the work from starting; it does not interrupt a PutObject that is already
            // running.
            cancellationToken.ThrowIfCancellationRequested();

            // A new stream per attempt, so a retry after an STS refresh sends the file from the
            // start.
            using var fileStream = System.IO.File.OpenRead(task.LocalPath);
            // Bucket and object name come from the task's current credentials, which a refresh in
            // the caller may have just updated.
            var putRequest = new PutObjectRequest(
                task.OSSCredentials!.Bucket,
                task.OSSCredentials!.Object,
                fileStream
            )
            {
                Metadata = BuildUploadMetadata(task.OSSCredentials!, task.FileSHA1 ?? string.Empty)
            };

            // Example: for a 50 MB file with half the bytes transferred, the bar shows 5 MB for
            // the SHA1 share plus 22.5 MB of upload, 27.5 MB in total.
            putRequest.StreamTransferProgress += (sender, args) =>
            {
                // SHA1 计算占 10% 进度, OSS 上传占 90% 进度 (与分片上传相同)
                var sha1Progress = (long)Math.Ceiling(task.FileSize * 0.1);
                var ossProgress = (args.TotalBytes > 0)
                    ? (long)((double)args.TransferredBytes / args.TotalBytes * task.FileSize * 0.9)
                    : 0;
                // Math.Max keeps progress from going backwards, so a retry whose byte count
                // restarts at zero leaves the bar where it was.
                var newProgress = Math.Max(sha1Progress + ossProgress, task.UploadedBytes);
                task.UpdateProgress(newProgress);
            };

            // The whole file size is charged to the shared upload limiter once per attempt, before
            // sending. A retry after a refresh is charged again.
            await GlobalRateLimiter.UploadLimiter.ConsumeAsync(task.FileSize, cancellationToken);
            // 同步调用放到线程池，避免阻塞 UI
            return await Task.Run(() => ossClient.PutObject(putRequest), cancellationToken);
        }

        /// <summary>
        /// 上传单个分片 (带重试)
        /// </summary>
        private async Task UploadChunkWithRetryAsync(
            UploadTask task,
            ChunkInfo chunk,
            OssClient ossClient,
            CancellationToken cancellationToken)
        {
            // The attempt counter starts at 1, so the log text and the retry delay both use
            // human-friendly numbers.
            var attempt = 1;
            // The limiter is charged once before the loop, so up to three attempts share one
            // charge. The emergency retry in MultipartUploadAsync calls this method again and is
            // charged again.
            await GlobalRateLimiter.UploadLimiter.ConsumeAsync(chunk.Size, cancellationToken);

            // Up to three attempts, with increasing waits between them. For example, failures on
            // attempts 1 and 2 wait 1000 ms and then 2000 ms, and a third failure throws.
            while (attempt <= 3)
            {
                try
                {
                    Log($"[ChunkUploader] 上传分片 {chunk.PartNumber}/{task.Chunks.Count} (offset: {chunk.StartOffset}, size: {chunk.Size}{(attempt > 1 ? $", 第{attempt}次尝试" : "")})");

                    // Each attempt opens a new stream positioned at the part's offset. PartSize
                    // limits how many bytes are read, so a stream over the whole file still sends
                    // only this part.
                    using var fileStream = System.IO.File.OpenRead(task.LocalPath);
                    fileStream.Seek(chunk.StartOffset, System.IO.SeekOrigin.Begin);

                    var uploadPartRequest = new UploadPartRequest(
                        task.OSSCredentials!.Bucket,
                        task.OSSCredentials!.Object,
                        task.OSSUploadId
                    )
                    {
                        InputStream = fileStream,
                        PartSize = chunk.Size,
                        PartNumber = chunk.PartNumber
                    };

                    // 同步调用放到线程池，避免阻塞 UI
                    var uploadResult = await Task.Run(() => ossClient.UploadPart(uploadPartRequest), cancellationToken);

                    // The ETag is stored before the flag is set, because BuildCompleteMultipartXML
                    // later lists these ETags for all uploaded parts.
                    chunk.ETag = uploadResult.ETag;
                    chunk.IsUploaded = true;
                    // Awaited after each part so that resume data is saved. An exception thrown by
                    // the hook is caught below like an upload error, and the part is sent again.
                    if (PartUploaded != null) await PartUploaded(task);

                    // 更新进度
                    var uploadedBytes = task.Chunks.Where(c => c.IsUploaded).Sum(c => c.Size);
                    // SHA1 计算占 10% 进度, OSS 上传占 90% 进度
                    var sha1Progress = (long)Math.Ceiling(task.FileSize * 0.1);
                    // The formula reduces to 0.9 times the uploaded bytes. Example: a 200 MB file
                    // with five 10 MB parts done shows 20 MB plus 45 MB, 65 MB in total.
                    var ossProgress = (task.FileSize > 0)
                        ? (long)((double)uploadedBytes / task.FileSize * task.FileSize * 0.9)
                        : 0;
                    // Math.Max stops a recount from lowering progress that was reported earlier.
                    var newProgress = Math.Max(sha1Progress + ossProgress, task.UploadedBytes);
                    task.UpdateProgress(newProgress);

                    Log($"[ChunkUploader] 分片 {chunk.PartNumber} 完成, ETag: {chunk.ETag}");
                    break; // 成功则退出循环
                }
                catch (OperationCanceledException)
                {
                    Log($"[ChunkUploader] 分片 {chunk.PartNumber} 被取消 (暂停/取消)");
                    // Cancellation also covers the Task.Delay between attempts, so a pause during
                    // a retry wait stops immediately.
                    throw; // 重新抛出，让上层正确处理暂停
                }
                catch (Exception ex)
                {
                    Log($"[ChunkUploader] 分片 {chunk.PartNumber} 失败 (第 {attempt} 次): {ex.Message}");

                    if (attempt < 3)
                    {
                        // 按尝试次数递增等待后重试
                        var delay = 1000 * attempt;
                        Log($"[ChunkUploader] {delay}ms 后重试分片 {chunk.PartNumber}");
                        await Task.Delay(delay, cancellationToken);
                    }
                    else
                    {
                        // After the third failure the original exception is wrapped as the inner
                        // exception. IsCredentialError looks into inner exceptions, so it can
                        // still recognise a credential failure.
                        throw new Exception($"分片 {chunk.PartNumber} 重试 3 次后仍失败: {ex.Message}", ex);
                    }
                }

                // Reached only after a failure followed by a wait, because success breaks out of
                // the loop.
                attempt++;
            }
        }

        /// <summary>
        /// 完成并回调 - 手动HTTP模式，精确匹配网页端
        /// callback + callback-var headers 在签名中参与计算
        /// x-oss-hash-sha1 不包含（网页端分片上传不带）
        /// </summary>
        private async Task CompleteMultipartUploadWithCallbackAsync(
            UploadTask task,
            CancellationToken cancellationToken)
        {
            Log("[ChunkUploader] 步骤4: CompleteMultipartUpload (原始HTTP+callback)");
            // Completing marks the stage after all parts are sent and before the callback result
            // is known.
            task.SetStatus(UploadStatus.Completing);

            // Uses the task's credentials, which the caller may have just refreshed; no OssClient
            // is involved in this request.
            var creds = task.OSSCredentials!;

            // 构建 XML partETags
            var completeXml = BuildCompleteMultipartXML(task.Chunks);
            // Only the first 200 characters of the XML are logged.
            Log("[ChunkUploader] XML: " + completeXml.Substring(0, Math.Min(200, completeXml.Length)) + "...");

            var ossEndpoint = creds.Endpoint ?? "oss-cn-shenzhen.aliyuncs.com";
            var ossHost = ossEndpoint.Replace("https://", "").Replace("http://", "").TrimEnd('/');
            var bucketHost = creds.Bucket + "." + ossHost;
            // The upload id goes into the query string and must match the one in the canonical
            // resource below, or the signature check fails.
            var completeUrl = $"https://{bucketHost}/{creds.Object}?uploadId={task.OSSUploadId}";
            Log("[ChunkUploader] URL: " + completeUrl);

            // 构建 headers: 签名中参与计算的 headers (callback + callback-var)
            // 注意:x-oss-hash-sha1 已经在 InitiateMultipartUpload 阶段设置，complete 阶段不重复添加
            var signedHeaders = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The security token is sent as a signed header. The dictionary sorts keys
            // case-insensitively.
            signedHeaders["x-oss-security-token"] = creds.SecurityToken;

            var callback = creds.Callback ?? "";
            var callbackVar = creds.CallbackVar ?? "";
            // Callback and callback-var values are sent Base64-encoded from their UTF-8 text, and
            // each header is omitted when its value is empty.
            if (!string.IsNullOrEmpty(callback))
            {
                var callbackB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(callback));
                signedHeaders["x-oss-callback"] = callbackB64;
                Log("[ChunkUploader] x-oss-callback: " + callbackB64.Substring(0, Math.Min(60, callbackB64.Length)) + "...");
            }
            if (!string.IsNullOrEmpty(callbackVar))
            {
                var callbackVarB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(callbackVar));
                signedHeaders["x-oss-callback-var"] = callbackVarB64;
                Log("[ChunkUploader] x-oss-callback-var: " + callbackVarB64.Substring(0, Math.Min(60, callbackVarB64.Length)) + "...");
            }

            // The SHA1 is only logged here; it does not appear in this request.
            var sha1 = task.FileSHA1!;
            Log($"[ChunkUploader] SHA1 已在 initiate 阶段设置: {sha1}，complete 不重复添加");

            // 签名计算
            var date = DateTime.UtcNow.ToString("r");
            // The canonical resource includes the uploadId sub-resource in the same form as the
            // request URL.
            var canonicalResource = $"/{creds.Bucket}/{creds.Object}?uploadId={task.OSSUploadId}";

            // Builds the canonical headers: each x-oss- header lowercased, sorted by name, written
            // as "name:value" followed by a newline.
            var headerParts = new StringBuilder();
            foreach (var h in signedHeaders
                .Where(h => h.Key.StartsWith("x-oss-", StringComparison.OrdinalIgnoreCase))
                .OrderBy(h => h.Key.ToLowerInvariant()))
            {
                headerParts.Append(h.Key.ToLowerInvariant() + ":" + h.Value.Trim() + "\n");
            }

            // Uses the OSS V1 signing layout: verb, an empty Content-MD5, content type, date, then
            // the headers and the resource. The content type and date must equal the headers set
            // on the request below, or the server rejects the signature.
            var stringToSign = $"POST\n\napplication/xml\n{date}\n{headerParts}{canonicalResource}";
            Log($"[ChunkUploader] StringToSign 长度: {stringToSign.Length}");

            // The signature is the Base64 of an HMAC-SHA1 over the string, keyed with the secret,
            // and is sent as "OSS keyId:signature".
            using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(creds.AccessKeySecret));
            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
            Log("[ChunkUploader] Authorization: OSS " + SafePrefix(creds.AccessKeyId) + ":***");

            using var httpClient = new HttpClient();
            // A longer timeout than initiate (120 s against 60 s), because the server merges the
            // parts and runs the callback before it replies.
            httpClient.Timeout = TimeSpan.FromSeconds(120);

            var request = new HttpRequestMessage(HttpMethod.Post, completeUrl);
            request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(completeXml));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            request.Headers.TryAddWithoutValidation("Date", date);
            request.Headers.TryAddWithoutValidation("Authorization", "OSS " + creds.AccessKeyId + ":" + signature);
            // Host is set to the same bucket host that was used to build the URL.
            request.Headers.Host = bucketHost;

            // 加入签名 headers
            foreach (var kv in signedHeaders)
            {
                // The signed headers are added with the exact values that were signed; a changed
                // value here would break the signature.
                request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }

            Log("[ChunkUploader] 发送 CompleteMultipartUpload 请求...");

            // HTTP errors do not throw here; the status code is examined below.
            var response = await httpClient.SendAsync(request, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            Log($"[ChunkUploader] HTTP 响应: {response.StatusCode}");
            Log("[ChunkUploader] 响应内容: " + responseBody.Substring(0, Math.Min(500, responseBody.Length)));

            // HTTP 200 + callback 结果 = 成功 (网页端行为)
            // HTTP 200 + XML = OSS 原始响应 (当 callback header 未触发时)
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // A body starting with "{" is treated as the callback server's JSON reply;
                // anything else is taken to be OSS's own XML.
                if (responseBody.TrimStart().StartsWith("{"))
                {
                    // callback 返回 JSON
                    Log("[ChunkUploader] 收到 callback JSON 响应");
                    // Deserialises into a dynamic JSON object, so a field that is missing yields
                    // null through the ?. chain instead of throwing.
                    dynamic? callbackResult = JsonConvert.DeserializeObject(responseBody);
                    var state = callbackResult?.state?.ToString();
                    // A JSON true renders as "True" through ToString, so boolean true and the
                    // strings "true" and "1" all count as success.
                    if (state == "True" || state == "true" || state == "1")
                    {
                        // 提取 pick_code
                        string? pickcode = callbackResult?.data?.pick_code?.ToString()
                                        ?? callbackResult?.data?.pickcode?.ToString()
                                        ?? callbackResult?.pickcode?.ToString();
                        // The pick code is looked up in three places in turn: data.pick_code, then
                        // data.pickcode, then a top-level pickcode.
                        Log($"[ChunkUploader] ✅ Callback 成功! pickcode: {pickcode}");
                        if (!string.IsNullOrEmpty(pickcode))
                        {
                            // Stored on the credentials only when a value was found; an empty
                            // result leaves any earlier value in place.
                            task.OSSCredentials.PickCode = pickcode; // 保存 pickcode
                        }
                    }
                    else
                    {
                        var errMsg = callbackResult?.message?.ToString() ?? "未知错误";
                        var errCode = callbackResult?.code?.ToString() ?? "无";
                        Log($"[ChunkUploader] ❌ Callback 失败: code={errCode}, message={errMsg}");
                        // Thrown even though the object was merged. MultipartUploadAsync catches
                        // it, attempts an abort and marks the task Failed.
                        throw new Exception($"上传校验失败: {errMsg} (code: {errCode})");
                    }
                }
                else
                {
                    // An XML reply leaves the task to finish as Completed without throwing.
                    Log("[ChunkUploader] 收到 OSS XML 响应（callback 未触发）");
                    Log("[ChunkUploader] 警告: 文件已合并但 callback 未触发，文件可能未注册到 115");
                    // OSS 合并成功了，但 callback 没执行
                    // 这种情况下不抛异常，任务会继续走完成流程
                }
            }
            else
            {
                // 200 以外的状态码都是错误
                Log($"[ChunkUploader] ❌ CompleteMultipartUpload 失败: HTTP {response.StatusCode}");
                // The response body is included in the exception message, so it also appears in
                // the task's failure message.
                throw new Exception($"CompleteMultipartUpload 失败: HTTP {response.StatusCode} - {responseBody}");
            }

            Log("[ChunkUploader] CompleteMultipartUpload 完成（含 callback）");
        }

        /// <summary>
        /// 构建上传元数据
        /// </summary>
        private ObjectMetadata BuildUploadMetadata(OSSUploadCredentials credentials, string sha1)
        {
            // These entries become request headers on PutObject, so the SDK includes them in its
            // request signature.
            var metadata = new ObjectMetadata();
            
            // 添加 SHA1 元数据 (115 用于验证文件)
            if (!string.IsNullOrEmpty(sha1))
            {
                // Added only when a SHA1 is given; PutObjectWithProgressAsync passes an empty
                // string when the task has none.
                metadata.AddHeader("x-oss-hash-sha1", sha1);
                Log($"[ChunkUploader] metadata: x-oss-hash-sha1 = {sha1}");
            }
            
            // 添加 callback header (如果有且值非空)
            if (!string.IsNullOrEmpty(credentials.Callback))
            {
                // Encoded the same way as in the manual completion request, Base64 of the UTF-8
                // text.
                var callbackB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Callback));
                metadata.AddHeader("x-oss-callback", callbackB64);
                Log($"[ChunkUploader] metadata: x-oss-callback = {callbackB64[..Math.Min(60, callbackB64.Length)]}...");
            }
            
            // 添加 callback-var header
            if (!string.IsNullOrEmpty(credentials.CallbackVar))
            {
                var callbackVarB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.CallbackVar));
                metadata.AddHeader("x-oss-callback-var", callbackVarB64);
                Log($"[ChunkUploader] metadata: x-oss-callback-var = {callbackVarB64[..Math.Min(60, callbackVarB64.Length)]}...");
            }
            
            // An empty metadata object is returned when none of the three values is present.
            return metadata;
        }

        /// <summary>
        /// 构建分片上传完成的 XML
        /// </summary>
        private string BuildCompleteMultipartXML(List<ChunkInfo> chunks)
        {
            // The ETags are inserted as stored, without escaping.
            var partETags = new StringBuilder();
            partETags.Append("<CompleteMultipartUpload>");

            // Parts are listed in ascending part-number order, whatever order the chunk list is
            // in.
            foreach (var chunk in chunks.OrderBy(c => c.PartNumber))
            {
                partETags.Append("<Part>");
                partETags.Append($"<PartNumber>{chunk.PartNumber}</PartNumber>");
                partETags.Append($"<ETag>{chunk.ETag}</ETag>");
                partETags.Append("</Part>");
            }

            partETags.Append("</CompleteMultipartUpload>");
            return partETags.ToString();
        }

        /// <summary>
        /// 手动HTTP模式：直接发UploadsPOST并带sequential=true参数
        /// </summary>
        private async Task<string?> InitiateMultipartUploadManualAsync(
            OSSUploadCredentials creds, string sha1, CancellationToken cancellationToken)
        {
            // The host is derived exactly as in CompleteMultipartUploadWithCallbackAsync, with the
            // scheme removed and the bucket name prefixed.
            var ossEndpoint = creds.Endpoint ?? "oss-cn-shenzhen.aliyuncs.com";
            var ossHost = ossEndpoint.Replace("https://", "").Replace("http://", "").TrimEnd('/');
            var bucketHost = creds.Bucket + "." + ossHost;
            // The URL orders the query as "uploads&sequential", while the canonical resource below
            // lists the same sub-resources alphabetically.
            var url = $"https://{bucketHost}/{creds.Object}?uploads&sequential";

            // UploadsPOST 作为子资源必须参与签名 (官方规则: ?uploads 是子资源参数)
            var signedHeaders = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The token is always signed; the SHA1 header is added only when a non-empty value is
            // passed.
            signedHeaders["x-oss-security-token"] = creds.SecurityToken;
            if (!string.IsNullOrEmpty(sha1))
            {
                signedHeaders["x-oss-hash-sha1"] = sha1;
                Log("[ChunkUploader] InitiateMultipart: x-oss-hash-sha1=" + sha1);
            }

            var date = DateTime.UtcNow.ToString("r");
            // UploadsPOST canonicalResource: /bucket/object?sequential&uploads (参数字母序)
            var canonicalResource = $"/{creds.Bucket}/{creds.Object}?sequential&uploads";
            var headerParts = new StringBuilder();
            foreach (var h in signedHeaders
                .Where(h => h.Key.StartsWith("x-oss-", StringComparison.OrdinalIgnoreCase))
                .OrderBy(h => h.Key.ToLowerInvariant()))
            {
                headerParts.Append(h.Key.ToLowerInvariant() + ":" + h.Value.Trim() + "\n");
            }
            // Content type application/xml with an empty MD5, matching the content header set on
            // the request below.
            var stringToSign = $"POST\n\napplication/xml\n{date}\n{headerParts}{canonicalResource}";
            using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(creds.AccessKeySecret));
            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));

            // A new HttpClient is created for this one request and disposed when the method
            // returns.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            // An empty body is still attached so that the Content-Type header exists and matches
            // the value in the signature.
            request.Content = new ByteArrayContent(Array.Empty<byte>());
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            request.Headers.TryAddWithoutValidation("Date", date);
            request.Headers.TryAddWithoutValidation("Authorization", "OSS " + creds.AccessKeyId + ":" + signature);
            request.Headers.Host = bucketHost;
            foreach (var kv in signedHeaders)
            {
                request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }

            Log("[ChunkUploader] InitiateMultipart URL: " + url);
            var response = await httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            // Any non-200 status gives null. MultipartUploadAsync turns that into an exception.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log($"[ChunkUploader] InitiateMultipart 失败: HTTP {response.StatusCode}");
                Log("[ChunkUploader] 响应: " + body.Substring(0, Math.Min(300, body.Length)));
                return null;
            }

            // The non-greedy match takes the text of the first UploadId element in the body.
            var match = System.Text.RegularExpressions.Regex.Match(body, @"<UploadId>(.+?)</UploadId>");
            if (!match.Success)
            {
                Log("[ChunkUploader] 无法解析 UploadId: " + body.Substring(0, Math.Min(200, body.Length)));
                return null;
            }

            Log($"[ChunkUploader] InitiateMultipart 成功 (sequential=true)");
            return match.Groups[1].Value;
        }

        /// <summary>
        /// 刷新STS凭证（获取新的 endpoint + OSS 凭证）
        /// </summary>
        private async Task<(string endpoint, string accessKeyId, string accessKeySecret, string securityToken)?> RefreshSTSCredentialsAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A missing supplier and an empty cookie are treated the same: no refresh.
                var cookie = _getCookie?.Invoke();
                if (string.IsNullOrEmpty(cookie))
                {
                    Log("[ChunkUploader] STS刷新: Cookie为空");
                    return null;
                }

                using var httpClient = new HttpClient();
                // The cookie is the only credential for both lookups, sent as a raw Cookie header.
                httpClient.DefaultRequestHeaders.Add("Cookie", cookie);

                // A millisecond timestamp is added as a query parameter on the first request.
                var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // 第1步: getuploadinfo (获取真正的OSS endpoint)
                var uploadInfoUrl = $"https://uplb.115.com/3.0/getuploadinfo.php?_={ts}";
                var infoResponse = await httpClient.GetStringAsync(uploadInfoUrl, cancellationToken);
                var infoJson = JObject.Parse(infoResponse);
                // Falls back to an http endpoint when the reply has none. CreateOSSClient switches
                // it to https, and the manual requests strip the scheme.
                var endpoint = infoJson["endpoint"]?.Value<string>() ?? "http://oss-cn-shenzhen.aliyuncs.com";
                var tokenUrl = infoJson["gettokenurl"]?.Value<string>();

                if (string.IsNullOrEmpty(tokenUrl))
                {
                    Log("[ChunkUploader] STS刷新: tokenUrl为空");
                    return null;
                }

                // 第2步: 获取STS凭证
                var tokenResponse = await httpClient.GetStringAsync(tokenUrl, cancellationToken);
                // The token reply is expected to be a JSON object with AccessKeyId,
                // AccessKeySecret and SecurityToken fields.
                var tokenJson = JObject.Parse(tokenResponse);
                var accessKeyId = tokenJson["AccessKeyId"]?.Value<string>();
                var accessKeySecret = tokenJson["AccessKeySecret"]?.Value<string>();
                var securityToken = tokenJson["SecurityToken"]?.Value<string>();

                // All three values are required. The endpoint is never null because of the
                // fallback above.
                if (string.IsNullOrEmpty(accessKeyId) || string.IsNullOrEmpty(accessKeySecret) || string.IsNullOrEmpty(securityToken))
                {
                    Log("[ChunkUploader] STS刷新: 凭证不完整");
                    return null;
                }

                // Callers write all four values into the task's credentials together.
                return (endpoint, accessKeyId, accessKeySecret, securityToken);
            }
            catch (Exception ex)
            {
                // Any network, HTTP or JSON error yields null. Callers then continue with the old
                // credentials or rethrow the failure that caused the refresh.
                Log("[ChunkUploader] STS刷新异常: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Numbers parts from 1 and sets consecutive offsets, all marked not uploaded.
        /// </summary>
        private List<ChunkInfo> CreateChunks(long fileSize)
        {
            var chunks = new List<ChunkInfo>();
            // Example: a 105 MB file gives ceil(10.5) = 11 parts.
            var totalChunks = (int)Math.Ceiling((double)fileSize / ChunkSize);

            for (var i = 0; i < totalChunks; i++)
            {
                var offset = (long)i * ChunkSize;
                // Continuing the example, parts 1–10 are 10 MB each and part 11 is the remaining 5
                // MB.
                var size = Math.Min(ChunkSize, fileSize - offset);

                chunks.Add(
                    new ChunkInfo
                    {
                        PartNumber = i + 1,
                        StartOffset = offset,
                        Size = size,
                        IsUploaded = false
                    }
                );
            }

            return chunks;
        }

        /// <summary>
        /// Fails fast if any value the client or the requests need is empty; the endpoint alone has
        /// a default.
        /// </summary>
        private OssClient CreateOSSClient(OSSUploadCredentials credentials)
        {
            // ========== 凭证完整性检查 ==========
            var missing = new List<string>();
            if (string.IsNullOrEmpty(credentials.Bucket)) missing.Add("Bucket");
            if (string.IsNullOrEmpty(credentials.Object)) missing.Add("Object");
            if (string.IsNullOrEmpty(credentials.AccessKeyId)) missing.Add("AccessKeyId");
            if (string.IsNullOrEmpty(credentials.AccessKeySecret)) missing.Add("AccessKeySecret");
            if (string.IsNullOrEmpty(credentials.SecurityToken)) missing.Add("SecurityToken");
            
            // All missing names are reported together in one message.
            if (missing.Count > 0)
            {
                var msg = "STS 凭证不完整，缺少: " + string.Join(", ", missing);
                Log("[ChunkUploader] " + msg);
                throw new InvalidOperationException(msg);
            }
            
            // ========== OSS Endpoint 规范化 ==========
            // Endpoint 既可能是域名 (oss-cn-shenzhen.aliyuncs.com) 也可能是完整 URL
            var endpoint = (credentials.Endpoint ?? "oss-cn-shenzhen.aliyuncs.com").Replace("http://", "https://");
            // 确保使用 https 协议前缀
            if (!endpoint.StartsWith("https://"))
            {
                endpoint = "https://" + endpoint;
            }
            
            // ========== 记录创建参数 ==========
            Log($"[ChunkUploader] OssClient: endpoint={endpoint}, bucket={credentials.Bucket}");
            
            // 使用 STS 临时凭证创建 OSS 客户端
            return new OssClient(
                endpoint,
                credentials.AccessKeyId,
                credentials.AccessKeySecret,
                credentials.SecurityToken,
                new ClientConfiguration
                {
                    ConnectionTimeout = 600000,  // 10 minutes
                    MaxErrorRetry = 3
                }
            );
        }

        // ========== 诊断辅助方法 ==========

        /// <summary>
        /// 安全截断字符串用于日志 (防止空引用和异常长度)
        /// </summary>
        private static string SafePrefix(string? value)
        {
            // Null and empty both log as EMPTY.
            if (string.IsNullOrEmpty(value)) return "EMPTY";
            var len = Math.Min(10, value.Length);
            // Up to ten characters followed by "..."; for example, "abc" becomes "abc...".
            return value[..len] + "...";
        }

        /// <summary>
        /// 判断异常是否为凭证过期/无效
        /// </summary>
        private static bool IsCredentialError(Exception ex)
        {
            // An OssException is judged only by its error code; for any other code the result is
            // false, and its inner exception and message are not examined.
            if (ex is OssException ossEx)
            {
                // Matches the three codes exactly, with case-sensitive comparison.
                return ossEx.ErrorCode == "InvalidAccessKeyId" 
                    || ossEx.ErrorCode == "SecurityTokenExpired" 
                    || ossEx.ErrorCode == "AccessDenied";
            }
            // 也检查内部异常
            if (ex.InnerException != null)
                return IsCredentialError(ex.InnerException);
            // 对于非 OSS 异常，检查常见关键词
            var msg = ex.Message ?? "";
            // Reached only for an innermost exception that is not an OssException. Any message
            // containing "403" also counts, for example an HTTP 403 error text.
            return msg.Contains("SecurityTokenExpired", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("InvalidAccessKeyId", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("AccessDenied", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("403", StringComparison.Ordinal);
        }
    }
