using Talrovik.Core.Transfer.Download;
using Xunit;

namespace Talrovik.Tests;

public class DownloadResumeDataStoreTests
{
    [Fact]
    public async Task SavedResumeDataComesBackAndIsValidOnlyForItsFileAndTempFolder()
    {
        var root = Directory.CreateTempSubdirectory("resume").FullName;
        var tempDir = Directory.CreateDirectory(Path.Combine(root, "chunks")).FullName;
        var store = new DownloadResumeDataStore(Path.Combine(root, "store"));
        await store.SaveAsync(new DownloadResumeData
        {
            TaskId = "t1", LocalPath = "/d/a.bin", FileSize = 200, DownloadedBytes = 50,
            Chunks = new() { new DownloadChunk { ChunkIndex = 0, StartByte = 0, EndByte = 99, DownloadedBytes = 50, TempFilePath = Path.Combine(tempDir, "0.part") } }
        });

        var loaded = await store.LoadAsync("t1");

        Assert.NotNull(loaded);
        Assert.Equal(100, loaded!.Chunks![0].Size);
        Assert.True(store.ValidateResumeDataBasic(loaded, "/d/a.bin", 200));
        Assert.False(store.ValidateResumeDataBasic(loaded, "/d/a.bin", 201));
        Directory.Delete(tempDir);
        Assert.False(store.ValidateResumeDataBasic(loaded, "/d/a.bin", 200));
    }
}
