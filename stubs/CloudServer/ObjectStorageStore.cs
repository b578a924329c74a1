// Stand-in cloud server: the STS credentials the object storage accepts (ObjectStorageRoutes issues
// and checks them). The objects themselves are files under <data folder>/objects.
namespace CloudServer;

public sealed class StsRecord
{
    public string AccessKeyId { get; set; } = "";
    public string AccessKeySecret { get; set; } = "";
    public string SecurityToken { get; set; } = "";
    public string UserId { get; set; } = "";
    public DateTime Expiration { get; set; }
}

public sealed partial class StoreData
{
    public Dictionary<string, StsRecord> StsCredentials { get; set; } = new();
}
