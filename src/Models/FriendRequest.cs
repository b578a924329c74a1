/*
 * Holds one friend request with its status and builds display text from it on each read.
 */
using System;

namespace Talrovik.Models
{
    public class FriendRequest
    {
        public string RequestId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Avatar { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Formatted exactly as stored, with no time-zone conversion, unlike Friend's Unix-second
        /// timestamps.
        /// </summary>
        public DateTime RequestTime { get; set; }
        public FriendRequestStatus Status { get; set; }
        
        // 格式化的时间
        public string FormattedRequestTime => RequestTime.ToString("yyyy-MM-dd HH:mm");
        
        // 状态文本
        public string StatusText
        {
            get
            {
                // Pending, Accepted and Rejected get fixed labels; any other enum value, including
                // one cast from an unlisted number, shows the unknown label.
                return Status switch
                {
                    FriendRequestStatus.Pending => "待处理",
                    FriendRequestStatus.Accepted => "已接受",
                    FriendRequestStatus.Rejected => "已拒绝",
                    _ => "未知"
                };
            }
        }
    }
}
