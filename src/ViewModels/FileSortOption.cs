namespace Talrovik.ViewModels
{
    /// <summary>
    /// 文件排序选项
    /// </summary>
    public enum FileSortOption
    {
        /// <summary>
        /// The integer values must match SortBtn0..5 and their CommandParameter in FilterPanelDialog.
        /// </summary>
        NameAscending,
        NameDescending,
        SizeAscending,
        SizeDescending,
        DateAscending,
        DateDescending
    }
}
