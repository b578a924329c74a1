namespace Talrovik.ViewModels
{
    /// <summary>
    /// 文件类型筛选（扩展）
    /// </summary>
    public enum FileTypeFilterExtended
    {
        /// <summary>
        /// All is the default, meaning no type filter. The integer values must match FilterBtn0..8
        /// and their CommandParameter in FilterPanelDialog.
        /// </summary>
        All,
        Audio,
        Books,
        Document,
        Image,
        Video,
        Apps,
        Archive,
        Other
    }
}
