namespace Talrovik.ViewModels
{
    /// <summary>
    /// 面包屑导航项
    /// </summary>
    public class BreadcrumbItem
    {
        /// <summary>
        /// A class rather than a record, so Breadcrumbs.IndexOf finds the clicked crumb itself even
        /// when two crumbs carry the same id and name.
        /// </summary>
        public BreadcrumbItem(string folderId, string folderName)
        {
            FolderId = folderId;
            FolderName = folderName;
        }

        public string FolderId { get; }
        public string FolderName { get; }

        /// <summary>
        /// 显示名称（SharedFolderBrowserWindow 绑定 Name）
        /// </summary>
        public string Name => FolderName;
    }
}
