namespace Talrovik.Models
{
    /// <summary>
    /// 文档预览信息
    /// </summary>
    public class DocumentPreviewInfo
    {
        /// <summary>
        /// 预览地址（已附加 _w_token）
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// 服务器 edit_flag，缺省 "0"
        /// </summary>
        public string EditFlag { get; set; } = "0";
    }
}
