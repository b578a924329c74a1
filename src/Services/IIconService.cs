using Talrovik.Services;

namespace Talrovik.Services
{
    /// <summary>
    /// 图标服务接口
    /// </summary>
    public interface IIconService
    {
        /// <summary>
        /// 获取扩展名对应的图标名
        /// </summary>
        string GetIconNameForExtension(string extension);
        
        /// <summary>
        /// 获取文件名对应的图标名
        /// </summary>
        string GetIconNameForFileName(string fileName);
        
        /// <summary>
        /// 检测文件类型
        /// </summary>
        FileType DetectFileType(string fileName);
        
        /// <summary>
        /// 获取文件夹图标名
        /// </summary>
        string GetFolderIconName();
    }
}
