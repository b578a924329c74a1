using System;
using System.Threading.Tasks;
using Talrovik.Models;
using Talrovik.ViewModels;

namespace Talrovik.Services
{
    /// <summary>
    /// 文件打开服务接口
    /// </summary>
    public interface IFileOpenService
    {
        event EventHandler<FileNode> FolderNavigationRequested;

        Task OpenFileAsync(FileNode fileNode, NavigationModule? sourceModule = null);
    }
}
