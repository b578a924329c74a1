using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

/// <summary>
/// Cloud download, cloud decompression and links from the clipboard; the service jobs run against
/// the stand-in, signed in as demo through an ApiService of their own.
/// </summary>
public class OfflineTests
{
    private static readonly string Standin = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765";
    private static readonly HttpClient Plain = new();

    private readonly ApiService _api = new(new AppConfigService());
    private readonly FileService _files;

    public OfflineTests()
    {
        var session = JsonNode.Parse(Plain.GetStringAsync($"{Standin}/standin/session?user=demo").Result)!;
        _api.SetCookie((string)session["cookie"]!);
        _files = new FileService(_api, App.GetService<IAuthService>()!, App.GetService<IPerformanceMonitorService>()!, new AppConfigService());
    }

    private static string Unique() => "o" + Guid.NewGuid().ToString("N")[..10];

    [Fact]
    public async Task CloudDownloadRefusesBadLinksFetchesIntoTheTreeDeletesAndClears()
    {
        IOfflineService service = new OfflineService(_api);
        var vm = new OfflineDownloadViewModel(service);
        var name = Unique();
        Assert.Equal("链接格式不正确", (await service.AddUrlTaskAsync("not a link")).ErrorMessage);
        await vm.AddTaskCommand.ExecuteAsync($"{Standin}/standin/file/{name}.txt?text=fetched");
        await vm.AddTaskCommand.ExecuteAsync($"{Standin}/standin/nothing/{name}.zip");
        var done = vm.Tasks.Single(t => t.Name == name + ".txt");
        var failed = vm.Tasks.Single(t => t.Url.EndsWith(name + ".zip"));
        Assert.Equal((true, 7L, true), (done.IsCompleted, done.TotalSize, failed.IsFailed));
        Assert.Equal(name + ".txt", (await _files.GetFileInfoAsync(done.FileId)).Data!.FileName);
        await vm.DeleteTaskCommand.ExecuteAsync(failed);
        await vm.ClearCompletedCommand.ExecuteAsync(null);
        Assert.DoesNotContain(vm.Tasks, t => t.Name.Contains(name) || t.Url.Contains(name));
        Assert.True((await _files.GetFileInfoAsync(done.FileId)).Success);
    }

    [Fact]
    public async Task DecompressAsksThePasswordRefusesAWrongOneAndExtractsAllIntoTheChosenFolder()
    {
        var root = "/" + Unique();
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var (path, text) in new[] { ("a.txt", "aa"), ("d/b.txt", "bbb"), ("d/e/c.txt", "c") })
            {
                using var writer = new StreamWriter(archive.CreateEntry(path).Open());
                writer.Write(text);
            }
        }
        using var form = new MultipartFormDataContent { { new ByteArrayContent(zip.ToArray()), "file", "f" } };
        var put = JsonNode.Parse(await (await Plain.PostAsync($"{Standin}/standin/put?user=demo&path={root}/x.zip", form)).Content.ReadAsStringAsync())!;
        await Plain.GetStringAsync($"{Standin}/standin/archive-password?user=demo&path={root}/x.zip&password=pw1");

        var vm = new DecompressDialogViewModel(new CloudExtractService(_api), _files);
        await vm.InitializeAsync(new FileNode { FileId = (string)put["file_id"]!, FileName = "x.zip", PickCode = (string)put["pick_code"]! });
        Assert.True(vm.NeedPassword);
        vm.Password = "nope";
        await vm.SubmitPasswordCommand.ExecuteAsync(null);
        Assert.Contains("密码错误", vm.ErrorMessage);
        Assert.Empty(vm.FileList);
        vm.Password = "pw1";
        await vm.SubmitPasswordCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "d", "a.txt" }, vm.FileList.Select(f => f.FileName));
        vm.SelectAll = true;
        vm.ToggleSelectAllCommand.Execute(null);
        Assert.Equal(2, vm.SelectedFiles.Count);
        vm.TargetFolderId = (string)put["cid"]!;
        await vm.ExtractSelectedFilesCommand.ExecuteAsync(null);
        Assert.Equal("文件已成功提取到网盘", vm.StatusMessage);
        var target = (await _files.GetFileListAsync(vm.TargetFolderId)).Data!.Files;
        Assert.Equal(new[] { "a.txt", "d", "x.zip" }, target.Select(f => f.FileName).Order());
        var d = (await _files.GetFileListAsync(target.Single(f => f.FileName == "d").FileId)).Data!.Files;
        Assert.Equal(new[] { "b.txt", "e" }, d.Select(f => f.FileName).Order());
    }

    [Fact]
    public void AShareLinkOnTheClipboardIsReportedAndOtherTextIsNot()
    {
        var handler = new ClipboardLinkHandler();
        var seen = new List<LinkInfo>();
        handler.LinkDetected += (_, e) => seen.Add(e.LinkInfo);
        handler.ProcessClipboardText("we went swimming, see the switch");
        handler.ProcessClipboardText("/?swab12cd34- 5678");
        Assert.Equal((LinkType.Share115, "swab12cd34", "5678"), (seen.Single().Type, seen[0].ShareCode, seen[0].Password));
    }

    [Fact]
    public void EachLinkTypeIsRecognisedAndWordsOrNamesStartingWithSwAreNoShareCodes()
    {
        var handler = new ClipboardLinkHandler();
        // The share URL the handler builds for a code, with a password query.
        var share = handler.ProcessClipboardText(handler.ProcessClipboardText("/?swxyz9")!.Url + "?password=ab12")!;
        Assert.Equal((LinkType.Share115, "swxyz9", "ab12"), (share.Type, share.ShareCode, share.Password));
        Assert.Equal(LinkType.Magnet, handler.ProcessClipboardText("magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=swan")!.Type);
        Assert.Equal(LinkType.Ed2k, handler.ProcessClipboardText("ed2k://|file|a.iso|123|0123456789abcdef0123456789abcdef|/")!.Type);
        var http = handler.ProcessClipboardText("get https://example.org/swift.zip now")!;
        Assert.Equal((LinkType.HttpDownload, "https://example.org/swift.zip"), (http.Type, http.Url));
        Assert.Null(handler.ProcessClipboardText("https://example.org/page.html"));
    }

    [Theory]
    [InlineData(-1, 0, OfflineTaskStatus.Failed)]
    [InlineData(0, 0, OfflineTaskStatus.Pending)]
    [InlineData(1, 50, OfflineTaskStatus.Downloading)]
    [InlineData(2, 0, OfflineTaskStatus.Completed)]
    [InlineData(3, 0, OfflineTaskStatus.Failed)]
    [InlineData(4, 0, OfflineTaskStatus.Paused)]
    [InlineData(7, 100, OfflineTaskStatus.Completed)]
    [InlineData(7, 99.9, OfflineTaskStatus.Downloading)]
    public void TaskStatusCodesMapToStates(int status, double percent, OfflineTaskStatus expected)
    {
        var map = typeof(OfflineService).GetMethod("MapTaskStatus", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.Equal(expected, map.Invoke(new OfflineService(_api), new object[] { status, percent }));
    }
}
