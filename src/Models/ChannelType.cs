namespace Talrovik.Models
{
    /// <summary>
    /// 频道类型枚举
    /// </summary>
    public enum ChannelType
    {
        /// <summary>
        /// Values are explicit from 1 to 7; zero matches no channel.
        /// </summary>
        Listen = 1,   // 听
        Image = 2,    // 图片频道
        Read = 3,     // 文档频道
        Write = 4,
        Watch = 5,    // 视频频道
        App = 6,      // 应用频道
        Other = 7     // 其它
    }
}
