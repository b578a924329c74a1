using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 本地下载服务接口
    /// </summary>
    public interface ILocalDownloadService
    {
        /// <summary>
        /// 加载本地下载文件列表
        /// </summary>
        Task<List<LocalDownloadFile>> LoadLocalDownloadFilesAsync();
        
        /// <summary>
        /// 刷新文件列表
        /// </summary>
        Task RefreshAsync();
        
        /// <summary>
        /// 打开下载文件夹
        /// </summary>
        void OpenDownloadFolder();
        
        /// <summary>
        /// 打开文件（使用系统默认程序）
        /// </summary>
        void OpenFile(string filePath);
        
        /// <summary>
        /// 在资源管理器中显示文件
        /// </summary>
        void ShowInExplorer(string filePath);
        
        /// <summary>
        /// 删除本地文件
        /// </summary>
        Task<bool> DeleteLocalFileAsync(string filePath);
        
        /// <summary>
        /// 获取下载路径
        /// </summary>
        string GetDownloadPath();
        
        /// <summary>
        /// 设置下载路径
        /// </summary>
        void SetDownloadPath(string path);
    }
}
