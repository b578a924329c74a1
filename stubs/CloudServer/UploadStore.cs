// Stand-in cloud server: the upload state (UploadRoutes answers from it): each user's upload key, the
// uploads that initupload sent to the object storage and whose callback has not come yet (by object
// key), the open same-content checks (by sign key) and each user's upload history.
namespace CloudServer;

public sealed class PendingUpload
{
    public string UserId { get; set; } = "";
    public string FolderId { get; set; } = "0";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Sha1 { get; set; } = "";
    public string PickCode { get; set; } = "";
}

/// <summary>A same-content check: the file must show the bytes Start..End (inclusive) of the kept blob.</summary>
public sealed class SignCheck
{
    public string UserId { get; set; } = "";
    public string Sha1 { get; set; } = "";
    public long Start { get; set; }
    public long End { get; set; }
}

public sealed class UploadHistoryEntry
{
    public string FileId { get; set; } = "";
    public long Time { get; set; }
}

public sealed partial class StoreData
{
    public Dictionary<string, string> UserUploadKeys { get; set; } = new();
    public Dictionary<string, PendingUpload> PendingUploads { get; set; } = new();
    public Dictionary<string, SignCheck> SignChecks { get; set; } = new();
    public Dictionary<string, List<UploadHistoryEntry>> UploadHistory { get; set; } = new();
}
