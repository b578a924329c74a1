/*
 * Enumerates the app's navigation targets with explicit numeric values, so a member's number does
 * not follow its place in the list.
 */
namespace Talrovik.ViewModels
{
    /// <summary>
    /// 导航模块
    /// </summary>
    public enum NavigationModule
    {
        /// <summary>
        /// StorageHome is declared first but has the value 24, while AllFiles has 0, so
        /// default(NavigationModule) is AllFiles, not StorageHome.
        /// </summary>
        StorageHome = 24,
        AllFiles = 0,
        CloudDownload = 1,
        RecentOperation = 2,
        StarredFiles = 3,
        Labels = 4,
        LabelFiles = 9,
        LocalDownload = 5,
        ShareList = 6,
        FamilyShare = 7,
        RecycleBin = 8,
        Social = 10,
        Chat = 25,
        Life = 11,
        Help = 12,
        Transfer = 13,
        UserProfile = 14,
        Backup = 15,
        Credentials = 16,
        Notes = 17,
        RecentUpload = 18,
        RecentReceive = 19,
        MyListen = 20,
        MyWatch = 21,
        Search = 22,
        Settings = 23,
        ReceivedShare = 26
    }
}
