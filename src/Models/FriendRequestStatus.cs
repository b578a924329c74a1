namespace Talrovik.Models
{
    /// <summary>
    /// 好友请求状态，服务器 status 数值直接转换（0 待处理，1 已接受，2 已拒绝）
    /// </summary>
    public enum FriendRequestStatus
    {
        Pending,
        Accepted,
        Rejected
    }
}
