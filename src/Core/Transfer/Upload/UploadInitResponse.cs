namespace Talrovik.Core.Transfer.Upload
{
    /// <summary>
    /// 秒传初始化响应
    /// </summary>
    public class UploadInitResponse
    {
        /// <summary>
        /// 是否秒传成功
        /// </summary>
        public bool IsQuickUpload { get; set; }

        /// <summary>
        /// 文件ID（秒传成功时返回）
        /// </summary>
        public string? FileId { get; set; }

        /// <summary>
        /// 取件码（秒传成功时返回）
        /// </summary>
        public string? PickCode { get; set; }

        /// <summary>
        /// OSS上传凭证（需要实际上传时返回）
        /// </summary>
        public OSSUploadCredentials? OSSCredentials { get; set; }
    }
}
