// Stand-in cloud server: what the cloud decompression keeps, by the archive's pick code.
//
// ExtractedArchives: the archives that were unpacked (push_extract succeeded); their entries may
// then be listed and copied into the tree. ArchivePasswords: the password an archive asks for,
// set through the stand-in-only /standin/archive-password, since .NET's zip reader can't decrypt
// password-protected entries: the stand-in keeps the zip plain and asks for the password itself.
namespace CloudServer;

public sealed partial class StoreData
{
    public HashSet<string> ExtractedArchives { get; set; } = new();
    public Dictionary<string, string> ArchivePasswords { get; set; } = new();
}
