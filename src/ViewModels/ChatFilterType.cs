/*
 * Lists the ways a chat list can be filtered, with All as the default.
 */
namespace Talrovik.ViewModels
{
    /// <summary>
    /// 聊天筛选类型
    /// </summary>
    public enum ChatFilterType
    {
        All,
        MentionedMe,
        PrivateChat,
        GroupChat,
        Hometown
    }
}
