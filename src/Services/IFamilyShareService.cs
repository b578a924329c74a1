using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 家庭共享服务接口
    /// </summary>
    public interface IFamilyShareService
    {
        Task<ApiResponse<FamilyShareListResponse>> GetShareListAsync(FamilyShareTabType tabType = FamilyShareTabType.All, int offset = 0, int limit = 20);
        Task<ApiResponse<Models.FamilyShareDetail>> GetShareInfoAsync(string shareId);
        Task<ApiResponse<FileListResponse>> GetShareFolderFilesAsync(string shareId, string folderId = "0", int offset = 0, int limit = 100);
        Task<ApiResponse<bool>> CancelShareAsync(string shareId);
        Task<ApiResponse<bool>> CopySharedFilesAsync(List<string> fileIds, string targetFolderId, string shareId);
        Task<ApiResponse<List<FamilyShareMember>>> GetMembersAsync(string shareId);
        Task<ApiResponse<bool>> UpdateMemberPermissionsAsync(string shareId, string userId, List<int> permissions);
        Task<ApiResponse<bool>> RemoveMemberAsync(string shareId, string userId, bool deleteFiles = false);
        Task<ApiResponse<FamilyShareStatistics>> GetStatisticsAsync(string shareId);
        Task<ApiResponse<FamilyShareInviteInfo>> CreateInviteLinkAsync(string shareId);
        Task<ApiResponse<List<FamilyShareActivity>>> GetActivitiesAsync(string shareId, int offset = 0, int limit = 50);
    }
}
