using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 标签服务接口
    /// </summary>
    public interface ILabelService
    {
        /// <summary>
        /// 获取标签列表
        /// </summary>
        Task<ApiResponse<List<Label>>> GetLabelListAsync(string? keyword = null, int offset = 0, int limit = 100);
        
        /// <summary>
        /// 添加标签
        /// </summary>
        Task<ApiResponse<Label>> AddLabelAsync(string name, string color);
        
        /// <summary>
        /// 批量添加标签
        /// </summary>
        Task<ApiResponse<List<Label>>> AddLabelsAsync(List<LabelCreateRequest> labels);
        
        /// <summary>
        /// 编辑标签
        /// </summary>
        Task<ApiResponse<bool>> UpdateLabelAsync(string labelId, string name, string color);
        
        /// <summary>
        /// 删除标签
        /// </summary>
        Task<ApiResponse<bool>> DeleteLabelAsync(string labelId);
        
        /// <summary>
        /// 获取标签下属文件列表
        /// </summary>
        Task<ApiResponse<FileListResponse>> GetFilesByLabelAsync(string labelId, int offset = 0, int limit = 100);
    }
}
