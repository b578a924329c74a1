/*
 * Defines a label with an id, name, color (red by default), count and sort order; DisplayText
 * shows the name followed by the count in parentheses.
 */
namespace Talrovik.Models
{
    public class Label
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Color { get; set; } = "#FF0000";
        public int Count { get; set; } // 使用次数
        public int Sort { get; set; } // 排序
        
        // 显示属性
        public string DisplayText => $"{Name} ({Count})";
    }
}
