namespace Talrovik.Models
{
    /// <summary>
    /// 新建标签请求
    /// </summary>
    public class LabelCreateRequest
    {
        public string Name { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
    }
}
