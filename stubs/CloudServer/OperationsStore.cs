// Stand-in cloud server: each user's operation history, the "recent browse" list of the recent
// operations view (OperationsRoutes answers from it). Newest first; a file appears once, at the
// time of its latest operation. Helper for other route files (takes the store lock and saves):
//   OperationsStore.Record(store, userId, record, behavior = "browse")
// The type the client sorts the records by follows the file's kind: 7 image, 8 video, 9 audio,
// 10 document, 0 anything else.
namespace CloudServer;

public sealed class OperationEntry
{
    public string Id { get; set; } = "";
    public string FileId { get; set; } = "";
    public string ParentId { get; set; } = "0";
    public string ParentName { get; set; } = "";
    public string FileName { get; set; } = "";
    public bool IsFolder { get; set; }
    public long Size { get; set; }
    public string Sha1 { get; set; } = "";
    public string PickCode { get; set; } = "";
    public int Type { get; set; }
    public string Behavior { get; set; } = "";
    /// <summary>Unix seconds.</summary>
    public long Created { get; set; }
}

public sealed partial class StoreData
{
    public Dictionary<string, List<OperationEntry>> Operations { get; set; } = new();
}

public static class OperationsStore
{
    private const int Kept = 500;

    public static int TypeOf(string name) => FilesStore.Category(name) switch
    {
        "PIC" => 7, "AVI" => 8, "MUS" => 9, "DOC" => 10, _ => 0
    };

    public static void Record(Store store, string userId, FileRecord record, string behavior = "browse")
    {
        lock (store.Lock)
        {
            var list = NotesStore.Of(store.Data.Operations, userId);
            list.RemoveAll(e => e.FileId == record.Id);
            var parent = FilesStore.Find(store, userId, record.ParentId);
            list.Insert(0, new OperationEntry
            {
                Id = store.NewId(), FileId = record.Id, ParentId = record.ParentId, ParentName = parent?.Name ?? "根目录",
                FileName = record.Name, IsFolder = record.IsFolder, Size = record.Size, Sha1 = record.Sha1, PickCode = record.PickCode,
                Type = record.IsFolder ? 0 : TypeOf(record.Name), Behavior = behavior, Created = Routes.Now()
            });
            if (list.Count > Kept)
            {
                list.RemoveRange(Kept, list.Count - Kept);
            }
        }
        store.Save();
    }
}
