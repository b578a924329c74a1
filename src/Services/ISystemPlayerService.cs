using System;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 使用系统播放器打开服务接口
    /// </summary>
    public interface ISystemPlayerService
    {
        /// <summary>
        /// 下载进度事件
        /// </summary>
        event EventHandler<DownloadProgressEventArgs>? DownloadProgress;

        /// <summary>
        /// 使用系统播放器打开文件（异步下载）
        /// </summary>
        /// <param name="fileNode">文件节点</param>
        /// <returns>是否成功</returns>
        Task<bool> OpenWithSystemPlayerAsync(FileNode fileNode);

        /// <summary>
        /// 取消当前下载
        /// </summary>
        void CancelDownload();
    }
}
