using System;
using System.Threading;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 下载服务接口
    /// </summary>
    public interface IDownloadService
    {
        Task<bool> DownloadFileAsync(FileNode file, string localPath, Action<long, long, double>? progressCallback = null, CancellationToken cancellationToken = default);
    }
}
