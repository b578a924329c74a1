using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 视听服务接口
    /// </summary>
    public interface IMultimediaService
    {
        /// <summary>
        /// 获取最近收听列表
        /// </summary>
        Task<ApiResponse<List<RecentListenItem>>> GetRecentListenAsync(int channelId = 1, int limit = 15, int offset = 0);
        
        /// <summary>
        /// 获取未收听列表
        /// </summary>
        Task<ApiResponse<List<RecentListenItem>>> GetUnplayedListAsync(int channelId = 1, int sort = 2, int visitType = 2, int limit = 15);

        /// <summary>
        /// 获取最近新增列表
        /// </summary>
        Task<ApiResponse<List<RecentListenItem>>> GetRecentlyAddedAsync(int channelId = 1, int limit = 15);
        
        /// <summary>
        /// 获取收藏视听列表
        /// </summary>
        Task<ApiResponse<List<RecentListenItem>>> GetCollectionListenAsync(int offset = 0, int limit = 15);
        
        /// <summary>
        /// 获取全部视听列表（分页）
        /// </summary>
        /// <param name="channelId">频道ID：1=音乐,0=视频</param>
        /// <param name="limit">每页数量</param>
        /// <param name="offset">偏移量</param>
        /// <param name="sort">排序：1=最近收听,2=最近添加</param>
        /// <param name="visitType">访问类型：1=显示已听,0=不显示已听</param>
        Task<MyListenResponse> GetMyListenAsync(int channelId, int limit, int offset, int sort = 1, int visitType = 0);
        
        /// <summary>
        /// 获取收藏视听列表（分页）
        /// </summary>
        Task<MyListenResponse> GetMyListenCollectionAsync(int limit, int offset);
        
        /// <summary>
        /// 获取最近观看列表
        /// </summary>
        Task<VideoShelfResponse> GetRecentWatchAsync(int limit = 15, int offset = 0);
        
        /// <summary>
        /// 获取视频合集列表
        /// </summary>
        Task<VideoShelfResponse> GetVideoCollectionsAsync(int limit = 15, int offset = 0, int sort = 4, int asc = 0);
        
        /// <summary>
        /// 获取最近新增视频列表
        /// </summary>
        Task<VideoShelfResponse> GetRecentAddVideoAsync(int limit = 15, int offset = 0);
        
        /// <summary>
        /// 获取未看视频列表
        /// </summary>
        Task<VideoShelfResponse> GetNotWatchedAsync(int limit = 15, int offset = 0);
        
        /// <summary>
        /// 获取视频合集详情
        /// </summary>
        Task<VideoShelfDetailResponse> GetVideoShelfDetailAsync(int id);
        
        /// <summary>
        /// 获取视频合集相关文件
        /// </summary>
        Task<VideoShelfRelatedFilesResponse> GetVideoShelfRelatedFilesAsync(int id, int limit = 50, int offset = 0, string sort = "file_name", int asc = 1);
        
        /// <summary>
        /// 获取视听详情
        /// </summary>
        /// <param name="multimediaId">视听作品 ID（即 file_id）</param>
        /// <returns>视听详情响应</returns>
        Task<ListenDetailResponse> GetListenDetailAsync(int multimediaId);

        /// <summary>
        /// 获取视听相关文件列表
        /// </summary>
        /// <param name="multimediaId">视听作品 ID（即 file_id）</param>
        /// <param name="limit">返回数量限制</param>
        /// <param name="offset">偏移量</param>
        /// <param name="sort">排序字段</param>
        /// <param name="asc">是否升序：1=升序,0=降序</param>
        Task<ListenRelatedFilesResponse> GetListenRelatedFilesAsync(int multimediaId, int limit = 50, int offset = 0, string sort = "file_name", int asc = 1);

    }
}
