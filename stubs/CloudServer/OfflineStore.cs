// Stand-in cloud server: the cloud download (offline) tasks of each user.
//
// StoreData.OfflineTasks[userId] holds the user's tasks, newest last. A task is keyed by its
// info_hash (the SHA-1 of its link). Status numbers are the ones the client maps: 0 waiting,
// 1 downloading, 2 done, -1 failed.
namespace CloudServer;

public sealed class OfflineTaskRecord
{
    public string InfoHash { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public int Status { get; set; }
    public double PercentDone { get; set; }
    public long Size { get; set; }
    /// <summary>Unix seconds.</summary>
    public long AddTime { get; set; }
    /// <summary>The folder the result goes into.</summary>
    public string SavePathId { get; set; } = "0";
    /// <summary>The file the finished task put into the tree.</summary>
    public string FileId { get; set; } = "";
    public string ErrType { get; set; } = "";
}

public sealed partial class StoreData
{
    public Dictionary<string, List<OfflineTaskRecord>> OfflineTasks { get; set; } = new();
}

public static class OfflineStore
{
    /// <summary>The user's task list (made on first use); take the store lock around its use.</summary>
    public static List<OfflineTaskRecord> Tasks(Store store, string userId)
    {
        lock (store.Lock)
        {
            if (!store.Data.OfflineTasks.TryGetValue(userId, out var tasks))
            {
                store.Data.OfflineTasks[userId] = tasks = new List<OfflineTaskRecord>();
            }
            return tasks;
        }
    }
}
