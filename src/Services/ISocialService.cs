using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 社交服务接口
    /// </summary>
    public interface ISocialService
    {
        #region 好友管理
        
        /// <summary>
        /// 获取好友列表
        /// </summary>
        Task<ApiResponse<List<Friend>>> GetFriendsAsync(int page = 0, int limit = 20, int status = 1);
        
        /// <summary>
        /// 获取好友申请列表
        /// </summary>
        Task<ApiResponse<List<FriendRequest>>> GetFriendRequestsAsync();
        
        /// <summary>
        /// 发送好友请求
        /// </summary>
        Task<ApiResponse<bool>> SendFriendRequestAsync(string userId, string message);
        
        /// <summary>
        /// 接受好友请求
        /// </summary>
        Task<ApiResponse<bool>> AcceptFriendRequestAsync(string requestId);
        
        /// <summary>
        /// 拒绝好友请求
        /// </summary>
        Task<ApiResponse<bool>> RejectFriendRequestAsync(string requestId);
        
        /// <summary>
        /// 删除好友
        /// </summary>
        Task<ApiResponse<bool>> RemoveFriendAsync(string userId);
        
        /// <summary>
        /// 获取好友备注
        /// </summary>
        Task<ApiResponse<string>> GetFriendNoteAsync(string fid);        
        /// <summary>
        /// 更新好友备注
        /// </summary>
        Task<ApiResponse<bool>> UpdateFriendRemarkAsync(string userId, string remark);
        
        /// <summary>
        /// 发送文件给好友
        /// </summary>
        Task<ApiResponse<bool>> SendFileToFriendAsync(SendFileToFriendRequest request);

        /// <summary>
        /// 搜索用户
        /// </summary>
        Task<ApiResponse<List<Friend>>> SearchUsersAsync(string keyword);
        #endregion
        
        #region 聊天功能
        
        /// <summary>
        /// 获取聊天记录
        /// </summary>
        Task<ApiResponse<List<ChatMessage>>> GetChatHistoryAsync(string friendId, int offset = 0, int limit = 50);
        
        /// <summary>
        /// 发送文本消息
        /// </summary>
        Task<ApiResponse<bool>> SendMessageAsync(string friendId, string content, MessageType messageType = MessageType.Text);
        
        /// <summary>
        /// 发送图片消息
        /// </summary>
        Task<ApiResponse<bool>> SendImageMessageAsync(string friendId, string imagePath);
        
        /// <summary>
        /// 发送文件消息
        /// </summary>
        Task<ApiResponse<bool>> SendFileMessageAsync(string friendId, FileNode fileNode);
        
        /// <summary>
        /// 标记消息为已读
        /// </summary>
        Task<ApiResponse<bool>> MarkMessagesAsReadAsync(string friendId, List<string> messageIds);
        
        /// <summary>
        /// 丢弃聊天会话（退出登录时），下次发送重新获取 session_id
        /// </summary>
        void ClearChatSession();
        
        #endregion
    }
}
