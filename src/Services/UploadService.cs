/*
 * Uploads local files to cloud storage through the Aliyun OSS SDK and tracks each upload as a
 * task. UploadFileAsync registers a task and a linked cancellation source, runs the work through a
 * lazily created UploadEngine that is given this service, and copies the engine's result back onto
 * the task. GetOSSCredentialsAsync signs and EC115-encodes an initupload form, then returns either
 * a quick-upload result or a bucket and object key. UploadToOSSAsync first fetches STS credentials
 * through getuploadinfo.php and the returned token URL when it has none, then sends the file in
 * one PUT or in 10 MiB parts. The task list and the cancellation map are shared state guarded by
 * one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Aliyun.OSS;
using Aliyun.OSS.Common;
using Talrovik.Core.Transfer.Upload;
using Talrovik.Helpers;
using Talrovik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UploadTask = Talrovik.Models.UploadTask;
using UploadStatus = Talrovik.Models.UploadStatus;
using UploadInitResponse = Talrovik.Models.UploadInitResponse;
using OSSUploadCredentials = Talrovik.Models.OSSUploadCredentials;

namespace Talrovik.Services
{
    /// <summary>
    /// 文件上传服务 - 115网盘(UploadEngine)
    /// </summary>
    public class UploadService : IUploadService
    {
        /// <summary>
        /// Used for the user/info call and for the cookie that each raw HttpClient request in this
        /// class sends.
        /// </summary>
        private readonly IApiService _apiService;
        /// <summary>
        /// Supplies UploadApiBaseUrl, which is read again on each initupload and getuploadinfo
        /// request.
        /// </summary>
        private readonly IAppConfigService _configService;
        /// <summary>
        /// Holds every task created by UploadFileAsync, in creation order. It is read and written
        /// only under _lock, and entries stay listed after their upload ends.
        /// </summary>
        private readonly List<UploadTask> _uploadTasks = new();
        /// <summary>
        /// A single monitor guards both _uploadTasks and _taskCancellations.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Maps TaskId to the linked source of an upload that is still running. UploadFileAsync
        /// adds the entry and removes it in its finally block, so CancelUploadAsync can only signal
        /// uploads that are in progress.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _taskCancellations = new();
        /// <summary>
        /// Created on first use by GetUploadEngine and reused for all later uploads.
        /// </summary>
        private UploadEngine? _uploadEngine;

        /// <summary>
        /// Runs EC115TokenHelper.Initialize during construction, so the helper has been initialized
        /// before GetOSSCredentialsAsync asks it for a token.
        /// </summary>
        public UploadService(IApiService apiService, IAppConfigService configService)
        {
            _apiService = apiService;
            _configService = configService;
            
            // 初始化EC115TokenHelper
            EC115TokenHelper.Initialize();
        }

        /// <summary>
        /// 获取UserKey和UserId
        /// </summary>
        public async Task<ApiResponse<UserKeyInfo>> GetUserKeyAsync()
        {
            // Reads userkey and userid from the platform-specific user/info endpoint. A failed
            // call, a null body, an empty userkey or any exception each give Success = false with
            // a message.
            try
            {
                // 根据平台选择正确的clientType
                var clientType = PlatformHelper.GetClientType();
                var response = await _apiService.GetAsync<JObject>($"/{clientType}/user/info", null);
                
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<UserKeyInfo>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "Failed to get UserKey"
                    };
                }

                // 尝试从user/info直接获取userkey和userid (参考Go代码)
                var userKey = response.Data["userkey"]?.Value<string>();
                var userId = response.Data["userid"]?.Value<string>();

                if (string.IsNullOrEmpty(userKey))
                {
                    // userkey为空，可能需要重新登录
                    return new ApiResponse<UserKeyInfo>
                    {
                        Success = false,
                        ErrorMessage = "UserKey is empty",
                    };
                }

                // Only userkey is validated, so UserId may be null in a successful result.
                return new ApiResponse<UserKeyInfo>
                {
                    Success = true,
                    Data = new UserKeyInfo
                    {
                        UserKey = userKey,
                        UserId = userId
                    }
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<UserKeyInfo>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// 获取OSS上传凭证
        /// </summary>
        public async Task<ApiResponse<UploadInitResponse>> GetOSSCredentialsAsync(
            string fileName,
            long fileSize,
            string fileSha1,
            string targetFolderId,
            string userKey)
        {
            // Builds, encodes and posts the initupload form, then branches on the decoded status.
            // Status 2 means the server already has the content, 1 means the caller must upload to
            // the returned bucket and object, and anything else is a failure. Exceptions anywhere,
            // including invalid JSON from the response parser, become Success = false with the
            // exception message.
            try
            {
                // 获取userId并处理格式
                var authService = App.GetService<Services.IAuthService>();
                // The userKey argument is used as given, but the user id is resolved here. It
                // comes first from GetUserIdAsync and then from the cached user.
                var userId = await GetUserIdFromAuthServiceAsync(authService);
                if (string.IsNullOrEmpty(userId))
                {
                    return new ApiResponse<UploadInitResponse>
                    {
                        Success = false,
                        ErrorMessage = "用户未登录或UserId获取失败"
                    };
                }

                // 处理userid格式：如果包含下划线，取下划线前面的部分（参考Go代码）
                if (userId.Contains('_'))
                {
                    // For example "12345_67" becomes "12345"; an id without an underscore is used
                    // unchanged.
                    userId = userId.Split('_')[0];
                }

                // target字段格式：U_1_0（参考Go代码）
                // Go: target := fmt.Sprintf("U_1_%s", tret)
                var target = $"U_1_{targetFolderId}";
                
                // 生成时间戳（参考Go代码）
                var t = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                
                // 准备fileID（使用SHA1）
                // 参考Go代码：fileid := strings.ToUpper(tmpRs.GetUploadData().ObjectID)
                var fileID = (!string.IsNullOrEmpty(fileSha1) ? fileSha1.ToUpper() : targetFolderId);
                
                // 生成signature（参考Go代码的SigGen函数）
                var signature = CryptoHelper.GenerateUploadSignature(userId, userKey, fileID, target);

                // 使用EC115TokenHelper获取token
                var token = EC115TokenHelper.GetToken(
                    userId,
                    t,
                    fileSize,
                    fileID,
                    null,
                    "32.2.6"
                );

                // 构建表单数据（参考Go项目的sdk.UploadInit实现）
                var formData = new Dictionary<string, string>
                {
                    { "userid", userId },
                    { "filename", fileName },
                    { "filesize", fileSize.ToString() },
                    { "target", target },  // 格式: U_1_0
                    { "path", "" },
                    { "fileid", fileID },  // SHA1(大写)或targetFolderId
                    { "quickid", "" },     // 快速上传ID
                    { "pickcode", "" },    // 空
                    { "sig", signature },   // 签名
                    { "appid", "0" },
                    { "appversion", "32.2.6" },
                    { "json", "json" },
                    { "isp", "0" },
                    { "t", t.ToString() },  // 时间戳字段名
                    { "token", token ?? "" }, // token字段
                    { "topupload", "0" }
                };

                // 原始表单字符串，用于EC115加密
                var rawFormString = string.Join("&", formData.Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value)}"));
                
                // 使用EC115Encode加密表单数据（参考VideoCacheService的实现）
                var plainTextBytes = Encoding.UTF8.GetBytes(rawFormString);
                
                // Each value was escaped with Uri.EscapeDataString before joining, so a file name
                // like "a b&c.txt" is sent as a%20b%26c.txt and cannot split the form. That
                // escaped string is what EC115Encode receives.
                var encryptedData = CryptoHelper.EC115Encode(plainTextBytes, out var encryptedKey);
                
                byte[] requestData;
                // Both branches post to the same path; only the query string and the body bytes
                // differ.
                var requestUrl = _configService.GetApiConfig().UploadApiBaseUrl + "/4.0/initupload.php";
                
                // A non-null payload and a non-empty key are both required. If either is missing,
                // the plain form bytes are sent with no k_ec parameter.
                if (encryptedData != null && !string.IsNullOrEmpty(encryptedKey))
                {
                    // 如果加密成功，添加k_ec参数到URL
                    requestData = encryptedData;
                    requestUrl += $"?k_ec={Uri.EscapeDataString(encryptedKey)}";
                }
                else
                {
                    // 加密失败，使用原始表单字符串作为请求体
                    requestData = plainTextBytes;
                }

                // 发送请求
                var response = await PostWithEC115DecryptionAsync(requestUrl, requestData);

                // Null covers a non-success HTTP status as well as an empty or undecodable body,
                // so this message does not tell them apart.
                if (response == null)
                {
                    return new ApiResponse<UploadInitResponse>
                    {
                        Success = false,
                        ErrorMessage = "上传初始化失败：响应解密失败"
                    };
                }

                // A missing status field is read as 0 and ends at the Unknown status result below.
                var status = response["status"]?.Value<int>() ?? 0;

                // 秒传成功
                if (status == 2)
                {
                    // A quick upload reads only file_id and pickcode; either may be null when its
                    // field is absent.
                    var fileId = response["file_id"]?.Value<string>();
                    var pickCode = response["pickcode"]?.Value<string>();

                    // IsQuickUpload is true and no OSS credentials are attached, since the content
                    // already exists on the server.
                    return new ApiResponse<UploadInitResponse>
                    {
                        Success = true,
                        Data = new UploadInitResponse
                        {
                            Success = true,
                            IsQuickUpload = true,
                            FileId = fileId,
                            PickCode = pickCode
                        }
                    };
                }

                // 需要实际上传 - 解析OSS凭证
                if (status == 1)
                {
                    var bucket = response["bucket"]?.Value<string>();
                    var objectKey = response["object"]?.Value<string>();
                    var pickCode = response["pickcode"]?.Value<string>();

                    // Bucket and object are required; pickcode and callback data are optional.
                    if (string.IsNullOrEmpty(bucket) || string.IsNullOrEmpty(objectKey))
                    {
                        return new ApiResponse<UploadInitResponse>
                        {
                            Success = false,
                            ErrorMessage = "OSS参数不完整: bucket或object为空"
                        };
                    }
                    
                    string? callback = null;
                    string? callbackVar = null;
                    
                    // The callback field is read as an object holding callback and callback_var
                    // strings. When it is absent both stay null, and UploadToOSSAsync later adds
                    // no callback headers.
                    var callbackData = response["callback"];
                    if (callbackData != null)
                    {
                        callback = callbackData["callback"]?.Value<string>();
                        callbackVar = callbackData["callback_var"]?.Value<string>();
                    }

                    // 注意：这里返回的AccessKey是空的（参考Go代码）
                    // 上传时会通过getuploadinfo.php获取STS临时凭证
                    var ossCredentials = new OSSUploadCredentials
                    {
                        Bucket = bucket,
                        Object = objectKey,
                        PickCode = pickCode,
                        Callback = callback,
                        CallbackVar = callbackVar,
                        AccessKeyId = null,
                        AccessKeySecret = null,
                        SecurityToken = null
                    };

                    // The credentials carry null keys, which UploadToOSSAsync fills in before it
                    // connects.
                    return new ApiResponse<UploadInitResponse>
                    {
                        Success = true,
                        Data = new UploadInitResponse
                        {
                            Success = true,
                            IsQuickUpload = false,
                            OSSCredentials = ossCredentials
                        }
                    };
                }

                return new ApiResponse<UploadInitResponse>
                {
                    Success = false,
                    ErrorMessage = $"Unknown status: {status}"
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<UploadInitResponse>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// 计算文件SHA1（参考Go代码的CalSHA1ByFilepath）
        /// </summary>
        public async Task<string> CalculateFileSHA1Async(string filePath)
        {
            // Hashes the whole file on a thread-pool thread. A missing or locked file makes
            // File.OpenRead throw, and the exception reaches the caller.
            try
            {
                using var sha1 = SHA1.Create();
                using var stream = File.OpenRead(filePath);
                var hash = await Task.Run(() => sha1.ComputeHash(stream));
                // BitConverter gives "AB-CD-..." and this becomes "abcd...", 40 lowercase hex
                // characters for SHA-1. GetOSSCredentialsAsync uppercases the hash again for the
                // fileid field.
                var result = BitConverter.ToString(hash).Replace("-", "").ToLower();
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 上传到OSS（使用阿里云OSS SDK）
        /// </summary>
        public async Task<bool> UploadToOSSAsync(OSSUploadCredentials credentials, string filePath, IProgress<double>? progress = null)
        {
            // Sends the file to credentials.Bucket/credentials.Object. Files below 100 MiB
            // (104,857,600 bytes) go in a single PutObject, and a file of exactly that size or
            // larger takes the multipart path. Returns true only for an HTTP 200 on the final
            // request and false when STS credentials cannot be fetched; SDK and file exceptions
            // propagate.
            try
            {
                // 如果凭证为空，使用从getuploadinfo.php获取的更新凭证
                if (string.IsNullOrEmpty(credentials.AccessKeyId))
                {
                    // Credentials from GetOSSCredentialsAsync carry no keys, so this branch is the
                    // normal case for them. The STS values and endpoint are written into the
                    // caller's object, so a later call with the same object skips this fetch.
                    var updatedCredentials = await GetOSSSTSCredentialsAsync();
                    if (updatedCredentials == null)
                    {
                        return false;
                    }
                    
                    // 使用更新凭证
                    credentials.AccessKeyId = updatedCredentials.AccessKeyId;
                    credentials.AccessKeySecret = updatedCredentials.AccessKeySecret;
                    credentials.SecurityToken = updatedCredentials.SecurityToken;
                    credentials.Endpoint = updatedCredentials.Endpoint;
                }

                // 创建OSS客户端（参考Go代码的newOSSBucket）
                var ossClient = new OssClient(
                    credentials.Endpoint,
                    credentials.AccessKeyId,
                    credentials.AccessKeySecret,
                    credentials.SecurityToken);


                // 获取文件信息
                var fileInfo = new FileInfo(filePath);
                // The size is read from disk here, so the branch follows the file's current
                // length, not the size sent to initupload.
                var fileSize = fileInfo.Length;

                // 小文件（< 100MB）直接上传，参考Go代码的AliOssPutFile
                if (fileSize < 100 * 1024 * 1024)
                {
                    // One request carries the whole file together with its callback headers.
                    using var fileStream = File.OpenRead(filePath);
                    // The stream is disposed when this block exits, after PutObject has finished
                    // reading it.
                    var putRequest = new PutObjectRequest(credentials.Bucket, credentials.Object, fileStream);
                    
                    // 设置callback和callback_var（参考Go代码）
                    if (!string.IsNullOrEmpty(credentials.Callback) || !string.IsNullOrEmpty(credentials.CallbackVar))
                    {
                        // The callback and its variables go into x-oss-callback and
                        // x-oss-callback-var as Base64 of their UTF-8 bytes. Each header is added
                        // only when its own value is non-empty.
                        var metadata = new ObjectMetadata();
                        if (!string.IsNullOrEmpty(credentials.Callback))
                        {
                            var callbackBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Callback));
                            metadata.AddHeader("x-oss-callback", callbackBase64);
                        }
                        if (!string.IsNullOrEmpty(credentials.CallbackVar))
                        {
                            var callbackVarBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.CallbackVar));
                            metadata.AddHeader("x-oss-callback-var", callbackVarBase64);
                        }
                        putRequest.Metadata = metadata;
                    }
                    
                    // 添加进度事件处理程序
                    putRequest.StreamTransferProgress += (sender, args) =>
                    {
                        // Gives the percentage of bytes sent for this request. For example,
                        // 26,214,400 of 52,428,800 bytes reports 50.
                        var progressValue = (double)args.TransferredBytes / args.TotalBytes * 100;
                        progress?.Report(progressValue);
                    };
                    
                    // PutObject is synchronous, so it blocks the calling thread until the upload
                    // finishes. The part uploads below run through Task.Run instead.
                    var result = ossClient.PutObject(putRequest);
                    
                    // 检查响应状态（callback已设置，使用CallbackFilter==nil的模式）
                    var success = result.HttpStatusCode == System.Net.HttpStatusCode.OK;
                    return success;
                }
                else
                {
                    // 大文件分片上传（参考Go代码的AliOssMultipartFile）
                    // 初始化分片上传
                    var initiateRequest = new InitiateMultipartUploadRequest(credentials.Bucket, credentials.Object);
                    // The upload id returned here ties every part and the final completion request
                    // together.
                    var initiateResponse = ossClient.InitiateMultipartUpload(initiateRequest);
                    var uploadId = initiateResponse.UploadId;

                    // 分片大小：10MB（参考Go代码）
                    const int partSize = 10 * 1024 * 1024;
                    // For example, a 250 MiB file gives Ceiling(25) = 25 parts. A 205 MiB file
                    // gives Ceiling(20.5) = 21, and the last part holds 5 MiB.
                    var partCount = (int)Math.Ceiling((double)fileSize / partSize);
                    var partETags = new List<PartETag>();

                    // 上传每个分片（参考Go代码的循环上传）
                    using var fileStream = File.OpenRead(filePath);
                    // Parts are sent one after another over one shared stream. Each iteration
                    // seeks to its own offset first, so the Seek must stay before UploadPart
                    // inside the loop.
                    for (int i = 0; i < partCount; i++)
                    {
                        var partNumber = i + 1;
                        // The long cast keeps i * partSize from overflowing int once offsets pass
                        // 2 GiB, which happens from part index 205 on.
                        var offset = (long)i * partSize;
                        // Every part is partSize bytes except possibly the last, which takes the
                        // remainder.
                        var length = Math.Min(partSize, fileSize - offset);

                        fileStream.Seek(offset, SeekOrigin.Begin);

                        // PartSize limits how much the SDK reads from the shared stream for this
                        // part, starting at the position just set.
                        var uploadPartRequest = new UploadPartRequest(credentials.Bucket, credentials.Object, uploadId)
                        {
                            InputStream = fileStream,
                            PartSize = length,
                            PartNumber = partNumber
                        };

                        var result = await Task.Run(() => ossClient.UploadPart(uploadPartRequest));
                        // ETags are kept in part order; completion needs one for each uploaded
                        // part.
                        partETags.Add(result.PartETag);

                        // 更新进度（参考Go代码的ProgressRateToWriteProgress）
                        var progressValue = (double)(i + 1) / partCount * 100;
                        // Progress moves in whole-part steps. With 3 parts it reports about 33.3,
                        // 66.7 and 100, and nothing while a part is in flight.
                        progress?.Report(progressValue);
                    }

                    // 完成分片上传
                    var completeRequest = new CompleteMultipartUploadRequest(credentials.Bucket, credentials.Object, uploadId);
                    foreach (var partETag in partETags)
                    {
                        completeRequest.PartETags.Add(partETag);
                    }
                    
                    // 设置callback和callback_var元数据（参考Go代码）
                    if (!string.IsNullOrEmpty(credentials.Callback) || !string.IsNullOrEmpty(credentials.CallbackVar))
                    {
                        // These are the same callback headers as the single PUT path, attached to
                        // the completion request. x-oss-hash-sha1 is added only inside this block,
                        // so it is sent only when a callback or callback variable is present and
                        // FileSHA1 is non-empty.
                        var metadata = new ObjectMetadata();
                        if (!string.IsNullOrEmpty(credentials.Callback))
                        {
                            var callbackBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Callback));
                            metadata.AddHeader("x-oss-callback", callbackBase64);
                        }
                        if (!string.IsNullOrEmpty(credentials.CallbackVar))
                        {
                            var callbackVarBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.CallbackVar));
                            metadata.AddHeader("x-oss-callback-var", callbackVarBase64);
                        }
                        
                        // 添加x-oss-hash-sha1元数据（参考Go代码）
                        if (!string.IsNullOrEmpty(credentials.FileSHA1))
                        {
                            metadata.AddHeader("x-oss-hash-sha1", credentials.FileSHA1);
                        }
                        
                        completeRequest.Metadata = metadata;
                    }

                    // CompleteMultipartUpload is synchronous as well. A part that fails earlier
                    // throws before this point is reached.
                    var completeResult = ossClient.CompleteMultipartUpload(completeRequest);
                    
                    // 检查响应状态（callback已设置，使用CallbackFilter==nil的模式）
                    var success = completeResult.HttpStatusCode == System.Net.HttpStatusCode.OK;
                    return success;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 通知上传完成
        /// </summary>
        public async Task<ApiResponse<string>> NotifyUploadCompleteAsync(OSSUploadCredentials credentials)
        {
            // No request is made. The method completes at once and reports success with the pick
            // code already held in the credentials, which may be null.
            await Task.CompletedTask;

            return new ApiResponse<string>
            {
                Success = true,
                Data = credentials.PickCode
            };
        }

        /// <summary>
        /// 获取上传引擎实例
        /// </summary>
        private UploadEngine GetUploadEngine()
        {
            // Creates the engine on the first call, passing this service, and returns the same
            // instance afterwards.
            return _uploadEngine ??= new UploadEngine(_apiService, this);
        }

        /// <summary>
        /// 完整的文件上传流程 - 使用UploadEngine
        /// </summary>
        public async Task<ApiResponse<UploadTask>> UploadFileAsync(
            string filePath,
            string targetFolderId = "0",
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default,
            string? cachedSHA1 = null,
            string? stableTaskId = null)
        {
            // These are declared outside the try so the catch and finally blocks can record status
            // and logs on the task and release the cancellation source.
            UploadTask? task = null;
            Core.Transfer.Upload.UploadTask? engineTask = null;
            CancellationTokenSource? taskCts = null;
            try
            {
                // A missing file returns before anything is registered, so no task is listed for
                // it.
                if (!File.Exists(filePath))
                {
                    return new ApiResponse<UploadTask>
                    {
                        Success = false,
                        ErrorMessage = "File not found"
                    };
                }

                var fileInfo = new FileInfo(filePath);

                // The listed TaskId is a new GUID on each call. stableTaskId is only handed to the
                // engine and does not become this task's id.
                task = new UploadTask
                {
                    TaskId = Guid.NewGuid().ToString(),
                    FilePath = filePath,
                    FileName = fileInfo.Name,
                    FileSize = fileInfo.Length,
                    TargetFolderId = targetFolderId,
                    Status = UploadStatus.Pending,
                    Progress = 0
                };

                // The source is linked to the caller's token, so cancelling either that token or
                // this source through CancelUploadAsync cancels the token the engine receives.
                taskCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The list and the map are updated together under the lock, so CancelUploadAsync
                // never finds the task without its source.
                lock (_lock)
                {
                    _uploadTasks.Add(task);
                    _taskCancellations[task.TaskId] = taskCts;
                }

                // The engine is shared across calls, so concurrent uploads go through one
                // UploadEngine instance.
                var engine = GetUploadEngine();

                // 创建进度报告器
                var engineProgress = new Progress<UploadProgress>(p =>
                {
                    // Progress is posted, so a report can arrive after the engine returned; it
                    // must not overwrite the final status set below.
                    if (taskCts?.IsCancellationRequested == true || engineTask != null)
                        return;
                    // Reaching here means the engine is still running and no cancellation was
                    // requested. The cancellation check above stops a late report from turning a
                    // Cancelled status set by CancelUploadAsync back into Uploading.
                    task.Progress = p.Percentage;
                    // MapEngineStatus works from the percentage alone, so 100 shows Completed
                    // before the engine's own result is known.
                    task.Status = MapEngineStatus(p);
                    task.UploadedBytes = p.UploadedBytes;
                    progress?.Report(p.Percentage);
                });

                // 执行上传（传入缓存的SHA1和稳定的任务ID）
                engineTask = await engine.UploadFileAsync(filePath, targetFolderId, engineProgress, taskCts.Token, cachedSHA1, stableTaskId);

                // 确保engineTask返回了正确的状态
                if (engineTask != null)
                {
                    // Only Completed and QuickUploaded count as success. A null engine result or
                    // any other status falls through to Failed, or to Cancelled once the task was
                    // cancelled.
                    if (engineTask.Status == Core.Transfer.Upload.UploadStatus.Completed ||
                        engineTask.Status == Core.Transfer.Upload.UploadStatus.QuickUploaded)
                    {
                        task.Status = engineTask.Status == Core.Transfer.Upload.UploadStatus.QuickUploaded
                            ? Models.UploadStatus.QuickUploaded
                            : Models.UploadStatus.Completed;
                        // Progress is set to 100, and size and uploaded bytes come from the
                        // engine, replacing values from the last progress report.
                        task.Progress = 100;
                        task.FileSize = engineTask.FileSize;
                        task.UploadedBytes = engineTask.UploadedBytes;
                        if (engineTask.OSSCredentials != null)
                            task.PickCode = engineTask.OSSCredentials.PickCode;
                        // 保存SHA1用于持久化（支持离线上传恢复）
                        task.FileSHA1 = engineTask.FileSHA1;

                        return new ApiResponse<UploadTask>
                        {
                            Success = true,
                            Data = task
                        };
                    }
                }

                // IsCancellationRequested covers both the caller's token and CancelUploadAsync,
                // because the source is linked.
                task.Status = taskCts.IsCancellationRequested ? UploadStatus.Cancelled : UploadStatus.Failed;
                // With no engine result, the message falls back to "Upload failed" and UploadLogs
                // stays null.
                task.ErrorMessage = engineTask?.ErrorMessage ?? "Upload failed";
                // 保存日志以便UI显示
                task.UploadLogs = engineTask?.GetFullLogs();
                
                // 保存SHA1以便恢复（如果已计算）
                if (engineTask != null && !string.IsNullOrEmpty(engineTask.FileSHA1))
                {
                    // A hash computed before the failure is kept on the task, so a later call can
                    // pass it back as cachedSHA1 instead of hashing again.
                    task.FileSHA1 = engineTask.FileSHA1;
                }

                return new ApiResponse<UploadTask>
                {
                    Success = false,
                    ErrorMessage = task.ErrorMessage,
                    Data = task
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller as an exception rather than as an ApiResponse,
                // after the task is marked Cancelled.
                if (task != null)
                {
                    task.Status = UploadStatus.Cancelled;
                    task.UploadLogs = engineTask?.GetFullLogs(); // 取消时也保存日志
                }
                throw;
            }
            catch (Exception ex)
            {
                if (task != null)
                {
                    task.Status = UploadStatus.Failed;
                    task.ErrorMessage = ex.Message;
                    // With no engine result, logs come from the exception's Data under the
                    // UploadLogs key when that entry is a string, otherwise null.
                    task.UploadLogs = engineTask?.GetFullLogs() ?? ex.Data["UploadLogs"] as string; // 异常时也保存日志
                }

                return new ApiResponse<UploadTask>
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Data = task
                };
            }
            finally
            {
                // Runs on every path after the source was created, including success, failure and
                // rethrown cancellation. The task stays in _uploadTasks, while its cancellation
                // entry is removed and the source disposed.
                if (task != null && taskCts != null)
                {
                    lock (_lock)
                    {
                        _taskCancellations.Remove(task.TaskId);
                    }
                    taskCts.Dispose();
                }
            }
        }

        /// <summary>
        /// 将引擎状态映射为应用层状态
        /// </summary>
        private UploadStatus MapEngineStatus(UploadProgress p)
        {
            // For example, 0 gives Pending, 42.5 gives Uploading, and 100 or more gives Completed.
            // A negative percentage also gives Pending.
            if (p.Percentage >= 100)
                return UploadStatus.Completed;
            if (p.Percentage > 0)
                return UploadStatus.Uploading;
            return UploadStatus.Pending;
        }

        /// <summary>
        /// 获取所有上传任务
        /// </summary>
        public List<UploadTask> GetUploadTasks()
        {
            lock (_lock)
            {
                // Returns a copy of the list taken under the lock. The UploadTask objects inside
                // are the same instances that running uploads keep updating.
                return _uploadTasks.ToList();
            }
        }

        /// <summary>
        /// 取消上传任务
        /// </summary>
        public async Task CancelUploadAsync(string taskId)
        {
            // The lock is taken on a thread-pool thread. An unknown id, or a task in any state
            // other than Uploading, leaves everything unchanged.
            await Task.Run(() =>
            {
                lock (_lock)
                {
                    var task = _uploadTasks.FirstOrDefault(t => t.TaskId == taskId);
                    // Only tasks in the Uploading state are flagged. This changes the listed
                    // status and signals the task's CancellationToken.
                    if (task != null && task.Status == UploadStatus.Uploading)
                    {
                        task.Status = UploadStatus.Cancelled;
                        if (_taskCancellations.TryGetValue(taskId, out var cts))
                        {
                            // Cancelling the linked source makes the engine's token report
                            // cancellation. UploadFileAsync then ends as Cancelled, either through
                            // its status check or through OperationCanceledException.
                            cts.Cancel();
                        }
                    }
                }
            });
        }

        #region Private Methods

        /// <summary>
        /// 生成上传signature（参考Go代码的SigGen）
        /// </summary>
        private string GenerateUploadSignature(string userKey, string fileName, long fileSize, string targetFolderId)
        {
            // Joins the four values with no separator and returns the uppercase hex SHA-1. For
            // example, userKey "k", fileName "a.txt", size 10 and folder "0" hash the string
            // "ka.txt100".
            var signatureString = $"{userKey}{fileName}{fileSize}{targetFolderId}";
            using var sha1 = SHA1.Create();
            var hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(signatureString));
            return BitConverter.ToString(hashBytes).Replace("-", "").ToUpper();
        }

        /// <summary>
        /// 从AuthService获取userId（参考Go代码的GetUserIDFromCredential）
        /// </summary>
        private async Task<string?> GetUserIdFromAuthServiceAsync(IAuthService authService)
        {
            
            // 方法1: 调用AuthService.GetUserIdAsync（会尝试从API或缓存获取）
            var userIdResponse = await authService.GetUserIdAsync();
            // The cached current user is used only when this call fails or returns an empty id.
            // Null means neither source had an id, which GetOSSCredentialsAsync reports as not
            // logged in.
            if (userIdResponse.Success && !string.IsNullOrEmpty(userIdResponse.Data))
            {
                return userIdResponse.Data;
            }

            // 方法2: 尝试从缓存的用户信息获取
            var cachedUser = authService.GetCurrentUser();
            if (cachedUser != null && !string.IsNullOrEmpty(cachedUser.UserId))
            {
                return cachedUser.UserId;
            }
            
            return null;
        }

        /// <summary>
        /// 发送POST请求并解密EC115响应（参考VideoCacheService.TryPostWithEC115Decryption）
        /// </summary>
        private async Task<JObject?> PostWithEC115DecryptionAsync(string url, byte[] requestBody)
        {
            // Posts raw bytes with the session cookie and upload User-Agent, decodes the reply
            // with EC115Decode and parses it as a JSON object. Returns null for a non-2xx status
            // or an empty decode result; a body that is not valid JSON makes JObject.Parse throw
            // to the caller.
            using var httpClient = new HttpClient();

            var cookie = _apiService.GetCookie();
            
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("Cookie", cookie);
            
            // 添加User-Agent（参考Go代码：client.R().SetHeader("User-Agent", common.UserAgent)）
            var userAgent = PlatformHelper.GetUploadUserAgent();
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            
            request.Content = new ByteArrayContent(requestBody);
            // The form content type is set even when the body holds EC115Encode output instead of
            // plain form text.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");

            // A new HttpClient is created and disposed for each call, and the request is sent
            // without a cancellation token.
            var response = await httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var encodedBytes = await response.Content.ReadAsByteArrayAsync();
            
            // 115返回的数据通常是gzip压缩的，使用EC115Decode解压（返回null表示gzip解压失败）
            var decodedBytes = CryptoHelper.EC115Decode(encodedBytes);
            // Empty output is treated like a failed decode, since there is no JSON to parse.
            if (decodedBytes == null || decodedBytes.Length == 0)
            {
                return null;
            }

            var decodedJson = Encoding.UTF8.GetString(decodedBytes);
            var jsonObject = JObject.Parse(decodedJson);
            
            return jsonObject;
        }

        /// <summary>
        /// 获取OSS STS临时凭证
        /// </summary>
        private async Task<OSSCredentials?> GetOSSSTSCredentialsAsync()
        {
            // Makes two requests in order: getuploadinfo.php supplies the endpoint and token URL,
            // and the token URL supplies the key pair and security token. A null from either step,
            // or any exception, gives null, which UploadToOSSAsync turns into false.
            try
            {
                // 参考Go代码：先调用getUploadInfo获取Endpoint和TokenURL
                var uploadInfo = await GetUploadInfoAsync();
                if (uploadInfo == null)
                {
                    return null;
                }

                // 调用TokenURL获取STS临时凭证
                var tokenResponse = await GetUploadTokenAsync(uploadInfo.Value.TokenURL);
                if (tokenResponse == null)
                {
                    return null;
                }

                // The endpoint fallback repeats the default that GetUploadInfoAsync already
                // applies.
                var credentials = new OSSCredentials
                {
                    AccessKeyId = tokenResponse.AccessKeyId,
                    AccessKeySecret = tokenResponse.AccessKeySecret,
                    SecurityToken = tokenResponse.SecurityToken,
                    Endpoint = uploadInfo.Value.Endpoint ?? "oss-cn-shenzhen.aliyuncs.com"
                };

                return credentials;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取上传信息（参考Go代码的getUploadInfo）
        /// </summary>
        private async Task<(string? Endpoint, string TokenURL)?> GetUploadInfoAsync()
        {
            // Posts an empty text body with the cookie, upload User-Agent, Accept and Referer
            // headers, then reads the endpoint and token URL from the JSON reply. Each field is
            // looked up under two spellings. A missing token URL gives null, and a missing
            // endpoint gives a fixed default.
            try
            {
                using var httpClient = new HttpClient();
                var cookie = _apiService.GetCookie();

                // 使用getuploadinfo.php获取Endpoint和TokenURL
                // 参考Go代码：client.R().SetHeader("Cookie", s.GetCookieString()).Post(uploadInfoApi)
                var uploadApiBaseUrl = _configService.GetApiConfig().UploadApiBaseUrl;
                // The millisecond timestamp in the _ parameter makes each request URL distinct.
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var uploadInfoApi = $"{uploadApiBaseUrl}/3.0/getuploadinfo.php?_={timestamp}";
                var request = new HttpRequestMessage(HttpMethod.Post, uploadInfoApi);
                request.Headers.Add("Cookie", cookie);
                
                // 添加User-Agent（参考Go代码）
                var userAgent = PlatformHelper.GetUploadUserAgent();
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                
                // 添加常规请求头（参考Go代码）
                request.Headers.Add("Accept", "application/json, text/plain, */*");
                request.Headers.Add("Referer", "http://115.com/");
                
                // Go代码中没有Content-Type，但设置一个空的Content可能更安全
                // 参考Go：client.R().Post(uploadInfoApi) - 没有设置Body和Content-Type
                request.Content = new StringContent("", Encoding.UTF8, "text/plain");
                
                var response = await httpClient.SendAsync(request);
                // The body is parsed as JSON whatever the HTTP status. A body that does not parse
                // ends in the catch and returns null.
                var responseString = await response.Content.ReadAsStringAsync();
                var responseJson = JObject.Parse(responseString);
                
                
                // 参考Go代码：regexp.MustCompile(`"endpoint":"(.*?)"` 或 `"endPoint":"(.*?)"`
                string? endpoint = responseJson["endpoint"]?.Value<string>();
                if (endpoint == null)
                {
                    endpoint = responseJson["endPoint"]?.Value<string>();  // 兼容可能的拼写错误
                }
                
                // 参考Go代码：regexp.MustCompile(`"gettokenurl":"(.*?)"` 或 `"tokenURL":"(.*?)"`
                string? tokenURL = responseJson["gettokenurl"]?.Value<string>();
                if (tokenURL == null)
                {
                    tokenURL = responseJson["tokenURL"]?.Value<string>();  // 兼容可能的拼写错误
                }
                
                if (string.IsNullOrEmpty(tokenURL))
                {
                    return null;
                }
                
                return (endpoint ?? "oss-cn-shenzhen.aliyuncs.com", tokenURL);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 调用TokenURL获取STS临时凭证（参考Go代码的getToken）
        /// </summary>
        private async Task<OSSToken?> GetUploadTokenAsync(string tokenURL)
        {
            // Fetches the token URL with a GET that carries only the cookie. AccessKeyId,
            // AccessKeySecret and SecurityToken must all be non-empty, and other fields in the
            // reply are ignored. A missing key or any exception returns null.
            try
            {
                using var httpClient = new HttpClient();
                var cookie = _apiService.GetCookie();

                // 参考Go代码：client.R().SetHeader("Cookie", s.GetCookieString()).Get(tokenURL)
                var request = new HttpRequestMessage(HttpMethod.Get, tokenURL);
                request.Headers.Add("Cookie", cookie);
                
                var response = await httpClient.SendAsync(request);
                
                var responseString = await response.Content.ReadAsStringAsync();
                var responseJson = JObject.Parse(responseString);
                
                // 参考Go代码：regexp.MustCompile(`{"AccessKeyId":"(.*?)","AccessKeySecret":"(.*?)","Expiration":"(.*?)","SecurityToken":"(.*?)"}`)
                var accessKeyId = responseJson["AccessKeyId"]?.Value<string>();
                var accessKeySecret = responseJson["AccessKeySecret"]?.Value<string>();
                var securityToken = responseJson["SecurityToken"]?.Value<string>();
                
                if (string.IsNullOrEmpty(accessKeyId) || 
                    string.IsNullOrEmpty(accessKeySecret) || 
                    string.IsNullOrEmpty(securityToken))
                {
                    return null;
                }
                
                var token = new OSSToken
                {
                    AccessKeyId = accessKeyId,
                    AccessKeySecret = accessKeySecret,
                    SecurityToken = securityToken
                };

                return token;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task<bool> UploadToOSSAsync(
            string bucket,
            string objectKey,
            byte[] fileData,
            OSSCredentials credentials,
            Action<long, long>? progressCallback)
        {
            try
            {
                // 创建OSS客户端
                var config = new ClientConfiguration
                {
                    ConnectionTimeout = 30000,
                    MaxErrorRetry = 3
                };

                // Endpoint需要包含协议
                var endpoint = $"https://{credentials.Endpoint}";

                var ossClient = new OssClient(
                    endpoint,
                    credentials.AccessKeyId,
                    credentials.AccessKeySecret,
                    credentials.SecurityToken,
                    config);

                // 创建临时文件
                var tempFile = Path.GetTempFileName();

                // 将字节数组写入临时文件
                await File.WriteAllBytesAsync(tempFile, fileData);

                // The inner finally deletes the temporary file once the upload ends or throws. The
                // stream is disposed before that, because its using scope closes first.
                try
                {
                    // 上传到OSS
                    using var fileStream = File.OpenRead(tempFile);
                    var putRequest = new Aliyun.OSS.PutObjectRequest(bucket, objectKey, fileStream);

                    // 添加进度回调
                    putRequest.StreamTransferProgress += (sender, args) =>
                    {
                        progressCallback?.Invoke(args.TransferredBytes, args.TotalBytes);
                    };

                    ossClient.PutObject(putRequest);
                    return true;
                }
                finally
                {
                    // 清理临时文件
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Helper Classes

        /// <summary>
        /// Holds the key pair, security token and endpoint returned by GetOSSSTSCredentialsAsync;
        /// every property defaults to an empty string.
        /// </summary>
        private class OSSCredentials
        {
            public string AccessKeyId { get; set; } = "";
            public string AccessKeySecret { get; set; } = "";
            public string SecurityToken { get; set; } = "";
            public string Endpoint { get; set; } = "";
        }

        /// <summary>
        /// Holds the key pair and security token read from the token URL response, before an
        /// endpoint is attached.
        /// </summary>
        private class OSSToken
        {
            public string AccessKeyId { get; set; } = "";
            public string AccessKeySecret { get; set; } = "";
            public string SecurityToken { get; set; } = "";
        }

        #endregion
    }
}
