/*
 * Carries a friend's user id, the ids of the files to send, and a message, all empty by default.
 */
using System.Collections.Generic;

namespace Talrovik.Models
{
    // 发送文件给好友请求
    public class SendFileToFriendRequest
    {
        public string FriendUserId { get; set; } = string.Empty;
        public List<string> FileIds { get; set; } = new();
        public string Message { get; set; } = string.Empty;
    }
}
