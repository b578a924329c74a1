using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 文件上传服务接口
    /// </summary>
    public interface IUploadService
    {
        /// <summary>
        /// 获取用户上传密钥 (userkey)
        /// </summary>
        Task<ApiResponse<UserKeyInfo>> GetUserKeyAsync();

        /// <summary>
        /// 初始化OSS上传 (获取OSS凭证)
        /// </summary>
        Task<ApiResponse<UploadInitResponse>> GetOSSCredentialsAsync(
            string fileName,
            long fileSize,
            string fileSha1,   // 30MB+ 文件传空字符串
            string targetFolderId,
            string userKey);

        /// <summary>
        /// 计算文件 SHA1
        /// </summary>
        Task<string> CalculateFileSHA1Async(string filePath);

        /// <summary>
        /// 上传文件到阿里云OSS
        /// </summary>
        Task<bool> UploadToOSSAsync(
            OSSUploadCredentials credentials,
            string filePath,
            System.IProgress<double>? progress = null);

        /// <summary>
        /// 115 服务器校验文件（上传完成通知）
        /// </summary>
        Task<ApiResponse<string>> NotifyUploadCompleteAsync(
            OSSUploadCredentials credentials);

        /// <summary>
        /// 完整上传流程：校验 → 秒传/初始化 → 上传 → 完成
        /// </summary>
        /// <param name="cachedSHA1">重试时传入已知 SHA1，跳过计算（避免大文件重复哈希）</param>
        /// <param name="stableTaskId">重试时传入原始任务 ID，避免重建后 UI 中出现重复条目</param>
        Task<ApiResponse<UploadTask>> UploadFileAsync(
            string filePath,
            string targetFolderId = "0",
            System.IProgress<double>? progress = null,
            CancellationToken cancellationToken = default,
            string? cachedSHA1 = null,
            string? stableTaskId = null);

        /// <summary>
        /// 获取上传任务列表
        /// </summary>
        List<UploadTask> GetUploadTasks();

        /// <summary>
        /// 取消上传任务
        /// </summary>
        Task CancelUploadAsync(string taskId);
    }
}
