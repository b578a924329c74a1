namespace Talrovik.Core.Transfer.Upload
{
    /// <summary>
    /// OSS临时凭证（STS Token）
    /// </summary>
    public class OSSSTSCredentials
    {
        /// <summary>
        /// 访问密钥ID
        /// </summary>
        public string AccessKeyId { get; set; } = "";

        /// <summary>
        /// 访问密钥Secret
        /// </summary>
        public string AccessKeySecret { get; set; } = "";

        /// <summary>
        /// 安全令牌（STS Token）
        /// </summary>
        public string SecurityToken { get; set; } = "";

        /// <summary>
        /// OSS端点
        /// </summary>
        public string Endpoint { get; set; } = "";
    }
}
