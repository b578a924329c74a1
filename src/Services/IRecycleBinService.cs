using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 回收站服务接口
    /// </summary>
    public interface IRecycleBinService
    {
        /// <summary>
        /// 获取回收站文件列表
        /// </summary>
        Task<ApiResponse<RecycleBinListResponse>> GetRecycleBinFilesAsync(int offset = 0, int limit = 40);
        
        /// <summary>
        /// 还原文件
        /// </summary>
        Task<ApiResponse<bool>> RestoreFilesAsync(List<string> itemIds);
        
        /// <summary>
        /// 彻底删除文件
        /// </summary>
        Task<ApiResponse<bool>> DeletePermanentlyAsync(List<string> itemIds, string password);
        
        /// <summary>
        /// 清空回收站
        /// </summary>
        Task<ApiResponse<bool>> ClearRecycleBinAsync(string password);
    }
}
