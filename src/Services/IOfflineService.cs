using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 离线下载服务接口
    /// </summary>
    public interface IOfflineService
    {
        /// <summary>
        /// 获取任务列表
        /// </summary>
        Task<ApiResponse<OfflineTaskListResponse>> GetTaskListAsync(int page = 1);

        /// <summary>
        /// 添加URL下载任务
        /// </summary>
        Task<ApiResponse<OfflineTask>> AddUrlTaskAsync(
            string url,
            string saveDirectoryId = "0");

        /// <summary>
        /// 批量添加URL下载任务
        /// </summary>
        Task<ApiResponse<List<OfflineTask>>> AddUrlTasksAsync(
            List<string> urls,
            string saveDirectoryId);

        /// <summary>
        /// 添加磁力链接任务
        /// </summary>
        Task<ApiResponse<OfflineTask>> AddMagnetTaskAsync(
            string magnetLink,
            string saveDirectoryId = "0");

        /// <summary>
        /// 添加种子文件任务
        /// </summary>
        Task<ApiResponse<OfflineTask>> AddTorrentTaskAsync(
            byte[] torrentData,
            string saveDirectoryId);

        /// <summary>
        /// 删除任务
        /// </summary>
        Task<ApiResponse<bool>> DeleteTaskAsync(
            string taskId);

        /// <summary>
        /// 批量删除任务
        /// </summary>
        Task<ApiResponse<bool>> DeleteTasksAsync(
            List<string> taskIds);

        /// <summary>
        /// 清空已完成任务
        /// </summary>
        Task<ApiResponse<bool>> ClearCompletedTasksAsync();

        /// <summary>
        /// 获取配额信息
        /// </summary>
        Task<ApiResponse<QuotaInfo>> GetQuotaInfoAsync();
    }
}
