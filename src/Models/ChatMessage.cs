using System;

namespace Talrovik.Models
{
    /// <summary>
    /// 消息类型（旧格式 message_type 数值直接转换，缺省 0 为文本）
    /// </summary>
    public enum MessageType
    {
        Text,
        Image,
        File,
        System
    }

    /// <summary>
    /// 消息方向（旧格式 direction 数值直接转换）
    /// </summary>
    public enum MessageDirection
    {
        Sent,
        Received
    }

    /// <summary>
    /// 聊天消息
    /// </summary>
    public class ChatMessage
    {
        public string MessageId { get; set; } = string.Empty;
        public string SenderId { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;
        public string SenderAvatar { get; set; } = string.Empty;
        public string ReceiverId { get; set; } = string.Empty;
        public string ReceiverName { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public MessageType Type { get; set; }
        public MessageDirection Direction { get; set; }
        public DateTime SendTime { get; set; }
        public bool IsRead { get; set; }

        // 文件/图片消息
        public string? FileId { get; set; }
        public string? FileName { get; set; }
        public long FileSize { get; set; }
        public string? ThumbnailUrl { get; set; }

        public bool IsSentByMe => Direction == MessageDirection.Sent;
        public bool IsTextMessage => Type == MessageType.Text;
        public bool IsImageMessage => Type == MessageType.Image;
        public bool IsFileMessage => Type == MessageType.File;
        public bool IsSystemMessage => Type == MessageType.System;

        // 格式化的时间
        public string FormattedSendTime => SendTime.ToString("yyyy-MM-dd HH:mm");

        // 格式化的文件大小
        public string FormattedFileSize
        {
            get
            {
                string[] sizes = { "B", "KB", "MB", "GB", "TB" };
                double len = FileSize;
                int order = 0;
                while (len >= 1024 && order < sizes.Length - 1)
                {
                    order++;
                    len /= 1024;
                }
                return $"{len:0.##} {sizes[order]}";
            }
        }
    }
}
