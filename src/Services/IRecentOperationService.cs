using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 最近操作服务接口
    /// </summary>
    public interface IRecentOperationService
    {
        /// <summary>
        /// 获取操作记录列表
        /// </summary>
        Task<ApiResponse<OperationListResponse>> GetOperationListAsync(int start = 0, int limit = 30, OperationType operationType = OperationType.All);
        
        /// <summary>
        /// 清除所有操作记录
        /// </summary>
        Task<ApiResponse<bool>> ClearOperationHistoryAsync();
    }
}
