using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// 置顶文件服务接口
    /// </summary>
    public interface IPinnedFilesService
    {
        /// <summary>
        /// 获取所有置顶文件ID
        /// </summary>
        Task<HashSet<string>> GetPinnedFileIdsAsync();

        /// <summary>
        /// 置顶文件
        /// </summary>
        Task PinFileAsync(string fileId);

        /// <summary>
        /// 取消置顶文件
        /// </summary>
        Task UnpinFileAsync(string fileId);

        /// <summary>
        /// 检查文件是否已置顶
        /// </summary>
        Task<bool> IsFilePinnedAsync(string fileId);
    }
}
