using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Talrovik.Core.Http;
using Talrovik.Core.Transfer;
using Talrovik.Core.Transfer.Download;
using Talrovik.Core.Transfer.Upload;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using Xunit;
using OSSUploadCredentials = Talrovik.Core.Transfer.Upload.OSSUploadCredentials;
using UploadTask = Talrovik.Core.Transfer.Upload.UploadTask;

namespace Talrovik.Tests;

/// <summary>
/// Uploads, downloads and the transfer list against the stand-in, signed in as demo; each test works
/// in new cloud folders with local files of random bytes made for it, and a transfer history of its own.
/// </summary>
public class TransferTests
{
    private const int MB = 1024 * 1024;
    private static readonly string Standin = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765";
    private static readonly HttpClient Plain = new();

    private readonly ApiService _api = new(new AppConfigService());
    private readonly IAuthService _auth = App.GetService<IAuthService>()!;
    private readonly FileService _files;
    private readonly string _user = "t" + Guid.NewGuid().ToString("N");
    private readonly TransferService _transfer;
    private readonly string _dir = Directory.CreateTempSubdirectory("transfer").FullName;

    public TransferTests()
    {
        _api.SetCookie((string)JsonNode.Parse(Plain.GetStringAsync($"{Standin}/standin/session?user=demo").Result)!["cookie"]!);
        // The upload engine asks the program's sign-in for the user, as after a login.
        if (_auth.GetCurrentUser()?.UserId != "100001")
        {
            ((AuthService)_auth).SaveUserInfoAsync(new UserInfo { UserId = "100001", UserName = "demo" }).Wait();
        }
        _files = new FileService(_api, _auth, App.GetService<IPerformanceMonitorService>()!, new AppConfigService());
        _transfer = NewTransferService();
    }

    private TransferService NewTransferService()
    {
        var service = new TransferService(new DownloadService(_files, _api, _auth, new AppConfigService()),
            new UploadService(_api, new AppConfigService()), _files, _auth, new AppConfigService());
        service.SwitchUser(_user);
        return service;
    }

    private string Write(string name, int size)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    private async Task<string> NewFolderAsync() => (await _files.CreateFolderAsync("0", "t" + Guid.NewGuid().ToString("N")[..10])).Data!;

    private async Task<List<FileNode>> ListAsync(string folderId) => (await _files.GetFileListAsync(folderId, 0, 100)).Data!.Files;

    private static async Task Until(Func<bool> done, int seconds = 120)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < seconds * 1000, "timed out");
            await Task.Delay(50);
        }
    }

    private static bool Finished(TransferTask task) => task.Status is not (TransferStatus.Pending or TransferStatus.Running);

    private TransferTask Named(string name) => _transfer.GetAllTasks().Last(t => t.FileName == name);

    private async Task<TransferTask> UploadAsync(string path, string folderId)
    {
        _transfer.AddUploadTask(path, folderId);
        var task = Named(Path.GetFileName(path));
        await Until(() => Finished(task));
        return task;
    }

    private async Task<TransferTask> DownloadAsync(FileNode file, string path)
    {
        _transfer.AddDownloadTask(file, path);
        var task = _transfer.GetAllTasks().Last(t => t.LocalPath == path);
        await Until(() => Finished(task));
        return task;
    }

    /// <summary>Uploads files into a new folder; answers the folder's listing.</summary>
    private async Task<List<FileNode>> UploadedAsync(params string[] paths)
    {
        var folder = await NewFolderAsync();
        foreach (var path in paths)
        {
            Assert.Equal(TransferStatus.Completed, (await UploadAsync(path, folder)).Status);
        }
        return await ListAsync(folder);
    }

    private static string DownloadId(string localPath) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(localPath)))[..16];

    [Fact]
    public async Task FilesAndAFolderUploadIntoTheListWithTheirSizesAndKnownContentTakesTheFastPath()
    {
        var folder = await NewFolderAsync();
        var a = Write("a.bin", 3000);
        Write("pack/b.txt", 10);
        Write("pack/inner/c.bin", 70000);

        Assert.Equal(TransferStatus.Completed, (await UploadAsync(a, folder)).Status);
        await _transfer.AddFolderUploadTaskAsync(Path.Combine(_dir, "pack"), folder);
        Assert.Equal(TransferStatus.Completed, Named("pack").Status);

        var listed = await ListAsync(folder);
        Assert.Equal(3000, listed.Single(f => f.FileName == "a.bin").FileSize);
        var pack = await ListAsync(listed.Single(f => f.FileName == "pack" && f.IsDirectory).FileId);
        Assert.Equal(10, pack.Single(f => f.FileName == "b.txt").FileSize);
        Assert.Equal(70000, (await ListAsync(pack.Single(f => f.IsDirectory).FileId)).Single().FileSize);

        var again = await UploadAsync(a, await NewFolderAsync());
        Assert.Equal((TransferStatus.Completed, true), (again.Status, again.IsQuickUpload));
        Assert.Equal(3000, (await ListAsync(again.RemotePath)).Single().FileSize);
    }

    [Fact]
    public async Task AFailedUploadKeepsItsLogAndRetriesAndAnInterruptedOneResumesFromItsParts()
    {
        var folder = await NewFolderAsync();
        await _files.DeleteFilesAsync(new() { folder });
        var failed = new TransferTaskViewModel(await UploadAsync(Write("f.bin", 5000), folder), _transfer);
        Assert.True(failed.CanRetry && failed.CanShowLogs);
        Assert.Contains("initupload", failed.UploadLogs);
        await new RecycleBinService(_api).RestoreFilesAsync(new() { folder });
        await failed.RetryCommand.ExecuteAsync(null);
        Assert.Equal(TransferStatus.Completed, Named("f.bin").Status);

        // Over the multi-part line (100 MB): paused after some 10 MB parts, resumed from them.
        var big = Write("big.bin", 100 * MB + 1);
        _transfer.AddUploadTask(big, folder);
        var task = Named("big.bin");
        // The parts are on record while it runs, as when the program ends during the upload.
        var resume = new UploadResumeDataStore();
        UploadResumeData? saved = null;
        await Until(() => (saved = resume.LoadAsync(task.TaskId).Result)?.UploadedChunks.Count >= 2);
        await _transfer.PauseTaskAsync(task.TaskId);
        Assert.InRange(saved!.UploadedChunks.Count, 2, 10);
        await _transfer.StartTaskAsync(task.TaskId);
        Assert.Equal(TransferStatus.Completed, task.Status);
        Assert.Null(await resume.LoadAsync(task.TaskId));
        var listed = (await ListAsync(folder)).Single(f => f.FileName == "big.bin");
        Assert.Equal((100L * MB + 1, Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(big)))), (listed.FileSize, listed.Sha1));
    }

    [Fact]
    public async Task FilesAndAFolderDownloadInPartsEqualToTheUploadsWithinTheSpeedLimit()
    {
        var big = Write("pack/big.bin", 12 * MB + 7);
        var small = Write("pack/small.txt", 300 * 1024);
        var folder = await NewFolderAsync();
        await _transfer.AddFolderUploadTaskAsync(Path.Combine(_dir, "pack"), folder);
        var pack = (await ListAsync(folder)).Single();
        var files = await ListAsync(pack.FileId);

        var one = Path.Combine(_dir, "down", "big.bin");
        Assert.Equal(TransferStatus.Completed, (await DownloadAsync(files.Single(f => f.FileName == "big.bin"), one)).Status);
        Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(one));
        await _transfer.AddFolderDownloadTaskAsync(pack, Path.Combine(_dir, "down", "pack"));
        Assert.Equal(TransferStatus.Completed, Named("pack").Status);
        Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(_dir, "down", "pack", "small.txt")));
        Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(Path.Combine(_dir, "down", "pack", "big.bin")));

        // A folder handed to the list's download gets a task per file and finishes with them; it
        // pauses with them too, and once resumed it finishes.
        var whole = Path.Combine(_dir, "whole");
        _transfer.AddDownloadTask(pack, whole);
        await Until(() => _transfer.GetAllTasks().Any(t => t.LocalPath == whole && Finished(t)), 30);
        Assert.Equal(TransferStatus.Completed, _transfer.GetAllTasks().Single(t => t.LocalPath == whole).Status);
        var fast = Path.Combine(_dir, "fast");
        _transfer.SetDownloadSpeedLimit(2 * MB);
        _transfer.AddDownloadTask(pack, fast);
        await Until(() => _transfer.GetAllTasks().Any(t => t.LocalPath == Path.Combine(fast, "big.bin") && t.TransferredSize > 0));
        var parent = _transfer.GetAllTasks().Single(t => t.LocalPath == fast);
        await _transfer.PauseTaskAsync(parent.TaskId);
        Assert.Equal((TransferStatus.Paused, TransferStatus.Paused), (parent.Status, _transfer.GetAllTasks().Single(t => t.LocalPath == Path.Combine(fast, "big.bin")).Status));
        _transfer.SetDownloadSpeedLimit(0);
        await _transfer.StartTaskAsync(parent.TaskId);
        Assert.Equal(TransferStatus.Completed, parent.Status);
        Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(Path.Combine(fast, "big.bin")));

        // The settings pass the limit to the transfer service; past the bucket's two seconds of burst
        // the bytes come no faster than the limit.
        _transfer.SetDownloadSpeedLimit(100 * 1024);
        try
        {
            var watch = Stopwatch.StartNew();
            await DownloadAsync(files.Single(f => f.FileName == "small.txt"), Path.Combine(_dir, "down", "slow.txt"));
            Assert.InRange((300 - 200) * 1024 / watch.Elapsed.TotalSeconds, 0, 100 * 1024 * 1.1);

            // Lifting the limit while a download waits for it lets that download finish.
            _transfer.AddDownloadTask(files.Single(f => f.FileName == "small.txt"), Path.Combine(_dir, "down", "lifted.txt"));
            var lifted = _transfer.GetAllTasks().Last();
            await Until(() => lifted.TransferredSize > 0);
            _transfer.SetDownloadSpeedLimit(0);
            await Until(() => Finished(lifted), 10);
            Assert.Equal(TransferStatus.Completed, lifted.Status);
        }
        finally
        {
            _transfer.SetDownloadSpeedLimit(0);
        }
    }

    [Fact]
    public async Task TheListPausesResumesCancelsDeletesClearsAndKeepsItsTasksOverARestart()
    {
        var big = Write("big.bin", 12 * MB);
        var files = await UploadedAsync(big, Write("c.bin", MB));
        TransferTaskViewModel Row(string name, string saveAs)
        {
            _transfer.AddDownloadTask(files.Single(f => f.FileName == name), Path.Combine(_dir, "down", saveAs));
            return new TransferTaskViewModel(_transfer.GetAllTasks().Last(), _transfer);
        }
        _transfer.SetDownloadSpeedLimit(2 * MB);
        var row = Row("big.bin", "big.bin");
        var task = _transfer.GetTask(row.TaskId)!;
        await Until(() => task.TransferredSize > 3 * MB);
        await row.PauseCommand.ExecuteAsync(null);
        row.Update(task);
        Assert.True(row.CanResume && !row.CanPause);
        await Until(() => new DownloadResumeDataStore().LoadAsync(DownloadId(task.LocalPath)).Result?.DownloadedBytes > 3 * MB);

        _transfer.SetDownloadSpeedLimit(100 * 1024);
        var cancelled = Row("c.bin", "cancelled.bin");
        await cancelled.CancelCommand.ExecuteAsync(null);
        cancelled.Update(_transfer.GetTask(cancelled.TaskId)!);
        Assert.True(cancelled.CanDelete && !cancelled.CanResume);
        // The same content downloads again once the cancelled task let go of it.
        var kept = Row("c.bin", "kept.bin");
        kept.Update(_transfer.GetTask(kept.TaskId)!);
        Assert.True(kept.CanPause);
        var queued = Row("c.bin", "queued.bin");
        await kept.PauseCommand.ExecuteAsync(null);
        cancelled.DeleteCommand.Execute(null);
        _transfer.SetDownloadSpeedLimit(0);
        // The paused task lets go of the content too, so the one queued behind it downloads.
        var queuedTask = _transfer.GetTask(queued.TaskId)!;
        await Until(() => Finished(queuedTask), 30);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "c.bin")), File.ReadAllBytes(queuedTask.LocalPath));
        queued.DeleteCommand.Execute(null);
        await row.ResumeCommand.ExecuteAsync(null);
        row.Update(task);
        Assert.Equal("已完成", row.StatusText);
        Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(task.LocalPath));

        var list = new TransferViewModel(_transfer);
        list.ReloadTasks();
        Assert.Equal((4, 2, 2), (list.AllTasks.Count, list.DownloadTasks.Count, list.UploadTasks.Count));
        list.ClearCompletedCommand.Execute(null);
        Assert.Equal(kept.TaskId, list.AllTasks.Single().TaskId);
        _transfer.SaveAllTasks();
        var again = NewTransferService();
        Assert.Equal((kept.TaskId, TransferStatus.Paused), (again.GetAllTasks().Single().TaskId, again.GetAllTasks().Single().Status));
        Assert.Empty(again.GetHistory());
    }

    [Fact]
    public async Task DownloadedFilesAreListedDeletedAndTheDownloadPathChanges()
    {
        var file = (await UploadedAsync(Write("l.bin", 4000))).Single();
        var local = Path.Combine(_dir, "down", "l.bin");
        await DownloadAsync(file, local);
        _transfer.SaveAllTasks();
        Assert.Equal(TransferStatus.Completed, NewTransferService().GetHistory().Single(t => t.LocalPath == local).Status);
        var vm = new LocalDownloadViewModel(new LocalDownloadService(new SettingsService(), _auth, _transfer));
        await vm.InitializeAsync();
        var row = vm.LocalFiles.Single();
        Assert.Equal((local, 4000L, 1), (row.Path, row.Size, vm.TotalFiles));

        await vm.DeleteFileCommand.ExecuteAsync(row);
        Assert.False(File.Exists(local));
        Assert.Empty(vm.LocalFiles);
        var elsewhere = Path.Combine(_dir, "elsewhere");
        await vm.ChangeDownloadPathCommand.ExecuteAsync(elsewhere);
        Assert.True(Directory.Exists(elsewhere));
        Assert.Equal(elsewhere, vm.DownloadPath);
    }

    [Fact]
    public async Task RecentUploadsListTheLatestFirst()
    {
        var files = await UploadedAsync(Write("r1.bin", 10), Write("r2.bin", 20));
        var vm = new RecentUploadViewModel(_files);
        await vm.InitializeAsync();
        var mine = vm.Files.Where(f => files.Any(u => u.FileId == f.FileId)).Select(f => (f.FileName, f.FileSize));
        Assert.Equal(new[] { ("r2.bin", 20L), ("r1.bin", 10L) }, mine);
    }

    [Fact]
    public void ResumeDataRestoresTenMegabytePartsOnlyForTheSameFileAndObject()
    {
        var dir = Directory.CreateTempSubdirectory("resume").FullName;
        var store = new UploadResumeDataStore(dir);
        var path = Write("25.bin", 25 * MB);
        var credentials = new OSSUploadCredentials { Bucket = "b", Object = "o" };
        UploadTask NewTask() => new() { TaskId = "t", LocalPath = path, FileSHA1 = "S", FileSize = 25 * MB, OSSCredentials = credentials };
        var data = new UploadResumeData
        {
            TaskId = "t", LocalPath = path, FileSHA1 = "S", FileSize = 25 * MB, OSSCredentials = credentials, OSSUploadId = "u",
            UploadedChunks = new() { 1, 3 }, ChunkETags = new() { [1] = "e1", [3] = "e3" }, UploadedBytes = 15 * MB
        };
        var task = NewTask();
        Assert.True(store.ValidateResumeData(task, data));
        store.RestoreTaskFromResumeData(task, data);
        Assert.Equal(new[] { (1, 0L, 10L * MB, true, "e1"), (2, 10L * MB, 10L * MB, false, null), (3, 20L * MB, 5L * MB, true, "e3") },
            task.Chunks.Select(c => (c.PartNumber, c.StartOffset, c.Size, c.IsUploaded, c.ETag)));

        var other = NewTask();
        other.OSSCredentials = new OSSUploadCredentials { Bucket = "b", Object = "another" };
        store.RestoreTaskFromResumeData(other, data);
        Assert.Empty(other.Chunks);
        File.AppendAllText(path, "changed");
        Assert.False(store.ValidateResumeData(NewTask(), data));
        using (var grown = File.OpenWrite(path))
        {
            grown.SetLength(100 * MB);
        }
        data.FileSize = 100 * MB;
        data.OSSUploadId = null;
        Assert.False(store.ValidateResumeData(new UploadTask { TaskId = "t", LocalPath = path, FileSHA1 = "S", FileSize = 100 * MB }, data));
    }

    /// <summary>Serves byte ranges of the given bytes and notes where each request starts.</summary>
    private sealed class RangeServer(byte[] bytes) : IHttpClient
    {
        public List<long> Starts { get; } = new();

        public Task<HttpResponse> DownloadAsync(string url, long? rangeStart = null, long? rangeEnd = null, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
        {
            lock (Starts)
            {
                Starts.Add(rangeStart ?? 0);
            }
            var start = (int)(rangeStart ?? 0);
            var stream = new MemoryStream(bytes, start, (int)(rangeEnd ?? bytes.Length - 1) - start + 1);
            return System.Threading.Tasks.Task.FromResult(new HttpResponse { IsSuccess = true, StatusCode = 206, ContentStream = stream });
        }

        public Task<HttpResponse> GetAsync(string url, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<HttpResponse> PostAsync(string url, HttpContent content, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<HttpResponse> PutAsync(string url, HttpContent content, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<HttpResponse> SendAsync(HttpRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<HttpResponse> UploadAsync(string url, Stream content, string contentType = "application/octet-stream", IProgress<long>? progress = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public void AddInterceptor(IHttpInterceptor interceptor) { }
        public void RemoveInterceptor(IHttpInterceptor interceptor) { }
        public void Dispose() { }
    }

    [Fact]
    public async Task ResumedChunksFetchOnlyTheirMissingRangesAndMergeInOrder()
    {
        var bytes = RandomNumberGenerator.GetBytes(11 * MB);
        var half = 11 * MB / 2;
        var first = Path.Combine(_dir, "c0");
        var second = Path.Combine(_dir, "c1");
        File.WriteAllBytes(first, bytes[..1000]);
        File.WriteAllBytes(second, bytes[half..]);
        var chunks = new List<DownloadChunk>
        {
            new() { ChunkIndex = 0, StartByte = 0, EndByte = half - 1, TempFilePath = first, DownloadedBytes = 1000 },
            new() { ChunkIndex = 1, StartByte = half, EndByte = bytes.Length - 1, TempFilePath = second, DownloadedBytes = bytes.Length - half }
        };
        var server = new RangeServer(bytes);
        var target = Path.Combine(_dir, "merged.bin");

        Assert.True(await new MultiThreadDownloader(server, _dir).DownloadAsync("u", target, bytes.Length, null, chunks));
        Assert.Equal(new long[] { 1000 }, server.Starts);
        Assert.Equal(bytes, File.ReadAllBytes(target));
    }

    [Fact]
    public void RestartKeepsUnfinishedTasksPausedAndMarksIncompleteOnesFailed()
    {
        var user = "t" + Guid.NewGuid().ToString("N");
        TransferTask Saved(string name, TransferType type, TransferStatus status, long done = 0, string pick = "p") => new()
        {
            FileName = name, Type = type, Status = status, PickCode = pick, LocalPath = "/l/" + name, TotalSize = 10, TransferredSize = done
        };
        var service = NewTransferService();
        var historyDir = (string)typeof(TransferService).GetField("_historyDir", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(service)!;
        File.WriteAllText(Path.Combine(historyDir, $"transfer_history_{user}.json"),
            JsonConvert.SerializeObject(new[]
            {
                Saved("running", TransferType.Download, TransferStatus.Running, 4),
                Saved("short", TransferType.Download, TransferStatus.Completed, 4),
                Saved("waiting", TransferType.Upload, TransferStatus.Pending, 2),
                Saved("done", TransferType.Download, TransferStatus.Completed, 10),
                Saved("failed", TransferType.Upload, TransferStatus.Failed),
                Saved("unknown", TransferType.Download, TransferStatus.Completed, 10, pick: "")
            }));
        service.SwitchUser(user);

        Assert.Equal(new[] { "running", "short", "waiting" }, service.GetAllTasks().Where(t => t.Status == TransferStatus.Paused).Select(t => t.FileName));
        var history = service.GetHistory().ToDictionary(t => t.FileName);
        Assert.Equal(("传输失败", TransferStatus.Failed), (history["failed"].ErrorMessage, history["unknown"].Status));
        Assert.Equal(TransferStatus.Completed, history["done"].Status);
    }

    [Fact]
    public async Task TheLimiterLetsTwoSecondsOfBurstThroughThenHoldsItsRate()
    {
        var limiter = new RateLimiter(100 * 1024);
        var watch = Stopwatch.StartNew();
        for (var i = 0; i < 8; i++)
        {
            await limiter.ConsumeAsync(50 * 1024);
        }
        Assert.InRange((400 - 200) * 1024 / watch.Elapsed.TotalSeconds, 100 * 1024 * 0.5, 100 * 1024 * 1.1);
    }
}
