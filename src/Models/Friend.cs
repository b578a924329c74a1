/*
 * Holds one friend record. The raw fields are stored once, and the alias properties UserId,
 * UserName, Remark and Avatar read and write those same fields, so setting either name changes
 * both. Display strings are derived on each read: the note name is preferred over the friend name,
 * and Unix-second timestamps are shown in local time.
 */
using System;

namespace Talrovik.Models
{
    public class Friend
    {
        public int Id { get; set; }
        public int Uid { get; set; }
        public string Fid { get; set; } = string.Empty;
        public string FriendName { get; set; } = string.Empty;
        public string Gid { get; set; } = "0";
        public string NoteName { get; set; } = string.Empty;
        public string FaceL { get; set; } = string.Empty;
        public string FaceM { get; set; } = string.Empty;
        public string FaceS { get; set; } = string.Empty;
        public int CanInvite { get; set; }
        public int Status { get; set; }
        public long CreateTime { get; set; }
        public long UpdateTime { get; set; }
        
        // 显示属性
        public string UserId { get => Fid; set => Fid = value; }
        public string UserName { get => FriendName; set => FriendName = value; }
        public string Remark { get => NoteName; set => NoteName = value; }
        /// <summary>
        /// Avatar maps to the medium face FaceM; FaceL and FaceS have no alias.
        /// </summary>
        public string Avatar { get => FaceM; set => FaceM = value; }
        public int IsVip { get; set; }
        
        // 显示名称（优先使用备注，其次使用好友名称）
        public string DisplayName => string.IsNullOrWhiteSpace(NoteName) ? FriendName : NoteName;
        
        // 状态文本
        public string StatusText
        {
            get
            {
                // Only 1, 2 and 3 have their own labels; 0 or any other value falls to the last,
                // fallback label.
                return Status switch
                {
                    1 => "老乡",
                    2 => "已删除",
                    3 => "黑名单",
                    _ => "异常"
                };
            }
        }
        
        // 格式化的时间
        public string FormattedCreateTime => DateTimeOffset.FromUnixTimeSeconds(CreateTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        /// <summary>
        /// Like CreateTime, UpdateTime is read as Unix seconds and shown in local time, so 0 prints
        /// the 1970 epoch in the local zone; a value outside the range FromUnixTimeSeconds accepts
        /// throws.
        /// </summary>
        public string FormattedUpdateTime => DateTimeOffset.FromUnixTimeSeconds(UpdateTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
    }
}
