namespace Talrovik.Models
{
    /// <summary>
    /// 设置窗口中的快捷键说明行
    /// </summary>
    public class KeyboardShortcutItem
    {
        public string Action { get; }
        public string Shortcut { get; set; }
        public string Description { get; }

        public KeyboardShortcutItem(string action, string shortcut, string description)
        {
            Action = action;
            Shortcut = shortcut;
            Description = description;
        }
    }
}
