/*
 * Enumerates file-type filters; All, the first member, is the default value.
 */
namespace Talrovik.ViewModels
{
    /// <summary>
    /// 文件类型筛选
    /// </summary>
    public enum FileTypeFilter
    {
        All,
        Folder,
        File,
        Image,
        Video,
        Document
    }
}
