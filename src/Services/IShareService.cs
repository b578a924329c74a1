/*
 * Declares both sides of file sharing: creating and managing the user's own shares, each addressed
 * by a share code, and receiving other people's shares into a chosen directory. Every call returns
 * an ApiResponse that wraps its payload.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 共享服务接口
    /// </summary>
    public interface IShareService
    {
        #region 我的分享
        
        Task<ApiResponse<ShareListResponse>> GetShareListAsync(int offset = 0, int limit = 20);
        /// <summary>
        /// Takes the same list of file ids as CreateShareAsync, so those ids can be checked before
        /// a share is made from them.
        /// </summary>
        Task<ApiResponse<SharePreCheckResult>> PreCheckShareAsync(List<string> fileIds);
        Task<ApiResponse<ShareItem>> CreateShareAsync(List<string> fileIds, string receiveCode, int shareDuration = 7, bool autoRenewal = false, List<string>? accessUserIds = null, int receiveUserLimit = 0);
        Task<ApiResponse<ShareDetail>> GetShareDetailAsync(string shareCode);
        Task<ApiResponse<List<AccessUser>>> GetAccessUserListAsync(string shareCode);
        /// <summary>
        /// Every setting after shareCode is optional and defaults to null, unlike the non-null
        /// defaults of CreateShareAsync.
        /// </summary>
        Task<ApiResponse<bool>> UpdateShareAsync(string shareCode, string? receiveCode = null, int? shareDuration = null, bool? autoRenewal = null, List<string>? accessUserIds = null, int? receiveUserLimit = null);
        Task<ApiResponse<bool>> UpdateReceiveCodeAsync(string shareCode, string newReceiveCode);
        Task<ApiResponse<SkipLoginResult>> SetSkipLoginDownloadAsync(string shareCode, bool skipLogin);
        Task<ApiResponse<bool>> CancelShareAsync(string shareCode);
        Task<ApiResponse<ShareItem?>> ReShareAsync(string shareCode);
        
        #endregion

        #region 接收分享
        
        Task<ApiResponse<ShareInfo>> GetShareInfoAsync(string shareCode);
        /// <summary>
        /// Takes the receive code as well as the share code, unlike GetShareInfoAsync, and returns
        /// the same ShareInfo type.
        /// </summary>
        Task<ApiResponse<ShareInfo>> CheckReceiveShareAsync(string shareCode, string receiveCode);
        /// <summary>
        /// saveDirectoryId names the folder that the received items go into.
        /// </summary>
        Task<ApiResponse<ReceiveResult>> ReceiveShareAsync(string shareCode, string receiveCode, string saveDirectoryId);
        Task<ApiResponse<List<ReceiveItem>>> GetReceiveListAsync(int offset = 0, int limit = 20);
        Task<ApiResponse<bool>> ClearReceiveListAsync();
        
        #endregion
    }
}
