using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Talrovik.Converters;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

/// <summary>
/// Recycle bin, recent operations, starred files and labels. Each test against the stand-in signs
/// in as a user of its own, made for the test, whose tree it fills through /standin/put.
/// </summary>
public class OrganizeTests
{
    private static readonly string Standin = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765";
    private static readonly HttpClient Plain = new();

    private readonly string _user = "org" + Guid.NewGuid().ToString("N")[..10];
    private readonly ApiService _api = new(new AppConfigService());
    private readonly FileService _files;
    private readonly NotificationService _notices = new();
    private readonly List<string> _messages = new();

    public OrganizeTests()
    {
        Plain.GetStringAsync($"{Standin}/standin/user?name={_user}&password=pw").Wait();
        _api.SetCookie((string)JsonNode.Parse(Plain.GetStringAsync($"{Standin}/standin/session?user={_user}").Result)!["cookie"]!);
        _files = new FileService(_api, App.GetService<IAuthService>()!, App.GetService<IPerformanceMonitorService>()!, new AppConfigService());
        _notices.NotificationReceived += (_, n) => _messages.Add(n.Message);
    }

    /// <summary>Puts a file, making its folders; answers its id and its folder's id.</summary>
    private async Task<(string Id, string FolderId)> PutAsync(string path, string text = "x")
    {
        var answer = await Plain.PostAsync($"{Standin}/standin/put?user={_user}&path={Uri.EscapeDataString(path)}", new StringContent(text));
        var json = JsonNode.Parse(await answer.Content.ReadAsStringAsync())!;
        return ((string)json["file_id"]!, (string)json["cid"]!);
    }

    private async Task<string[]> NamesInAsync(string folderId) =>
        (await _files.GetFileListAsync(folderId)).Data!.Files.Select(f => f.FileName).ToArray();

    private static string[] Names(IEnumerable<FileNode> files) => files.Select(f => f.FileName).ToArray();

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 50 && !done(); i++)
        {
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task RecycleBinPagesRestoresIntoTheFolderAndRemovesWithTheSecurityKey()
    {
        await Plain.GetStringAsync($"{Standin}/standin/security_key?user={_user}&key=135790");
        var ids = new List<string>();
        string folder = "";
        for (var i = 0; i < 42; i++)
        {
            (var id, folder) = await PutAsync($"/box/f{i:00}.txt");
            ids.Add(id);
        }
        Assert.True((await _files.DeleteFilesAsync(ids)).Success);
        Assert.Empty(await NamesInAsync(folder));

        var service = new RecycleBinService(_api);
        var bin = new RecycleBinViewModel(service, _notices, new FakeDialogs());
        await bin.InitializeAsync();
        Assert.Equal((40, 42, 2), (bin.Items.Count, bin.TotalCount, bin.TotalPages));
        Assert.Equal("box", bin.Items[0].OriginalPath);
        await bin.NextPageCommand.ExecuteAsync(null);
        Assert.Equal(2, bin.Items.Count);
        var item = bin.Items[0];
        bin.ToggleItemSelectionCommand.Execute(item);
        await bin.RestoreCommand.ExecuteAsync(null);
        Assert.Equal(new[] { item.FileName }, await NamesInAsync(folder));
        Assert.Equal(41, bin.TotalCount);

        var two = new List<string> { bin.Items[0].Id, ids[5] };
        Assert.Equal("安全密钥错误", (await service.DeletePermanentlyAsync(two, "000000")).ErrorMessage);
        Assert.True((await service.DeletePermanentlyAsync(two, "135790")).Success);
        await bin.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(39, bin.TotalCount);
        Assert.True((await service.ClearRecycleBinAsync("135790")).Success);
        await bin.RefreshCommand.ExecuteAsync(null);
        Assert.Equal((0, 0), (bin.Items.Count, bin.TotalCount));
        Assert.Equal(new[] { item.FileName }, await NamesInAsync(folder));
    }

    private sealed class FakeBin : IRecycleBinService
    {
        public int Restores { get; private set; }
        public Task<ApiResponse<RecycleBinListResponse>> GetRecycleBinFilesAsync(int offset = 0, int limit = 40) =>
            Task.FromResult(new ApiResponse<RecycleBinListResponse>
            {
                Success = true,
                Data = new() { TotalCount = 3, Items = Enumerable.Range(0, 3).Select(i => new RecycleBinItem { Id = $"{i}" }).ToList() }
            });
        public Task<ApiResponse<bool>> RestoreFilesAsync(List<string> itemIds) => Task.FromResult(new ApiResponse<bool> { Success = ++Restores > 0 });
        public Task<ApiResponse<bool>> DeletePermanentlyAsync(List<string> itemIds, string password) => throw new NotSupportedException();
        public Task<ApiResponse<bool>> ClearRecycleBinAsync(string password) => throw new NotSupportedException();
    }

    [Fact]
    public async Task RecycleBinSelectAllFollowsTheRowsAndEndsWithEveryLoad()
    {
        var service = new FakeBin();
        var bin = new RecycleBinViewModel(service, _notices, new FakeDialogs());
        await bin.RestoreCommand.ExecuteAsync(null);
        Assert.Equal((0, "请选择要还原的文件"), (service.Restores, _messages.Single()));
        await bin.InitializeAsync();
        bin.ToggleSelectAllCommand.Execute(null);
        Assert.True(bin.IsAllSelected);
        Assert.All(bin.Items, i => Assert.True(i.IsSelected));
        bin.Items[1].IsSelected = false;
        bin.ToggleItemSelectionCommand.Execute(bin.Items[1]);
        Assert.Equal((false, 2), (bin.IsAllSelected, bin.SelectedItems.Count));
        bin.ToggleSelectAllCommand.Execute(null);
        Assert.Equal((true, 3), (bin.IsAllSelected, bin.SelectedItems.Count));
        bin.ToggleSelectAllCommand.Execute(null);
        Assert.Equal((false, 0), (bin.IsAllSelected, bin.SelectedItems.Count));
        Assert.All(bin.Items, i => Assert.False(i.IsSelected));
        bin.ToggleSelectAllCommand.Execute(null);
        await bin.RefreshCommand.ExecuteAsync(null);
        Assert.Equal((false, 0), (bin.IsAllSelected, bin.SelectedItems.Count));
    }

    [Fact]
    public async Task RecentOperationsListTheBrowsedFilesFilterSearchAndClear()
    {
        var (image, folder) = await PutAsync("/trip/view.png");
        var (document, _) = await PutAsync("/notes/plan.txt", "plan");
        var imageNode = (await _files.GetFileListAsync(folder)).Data!.Files.Single();
        Assert.True((await _files.GetImageUrlAsync(imageNode.PickCode)).Success);
        var docs = (await _files.SearchFilesAsync("plan.txt")).Data!.Single();
        Assert.True((await _files.GetDocumentPreviewUrlAsync(docs.PickCode)).Success);

        var vm = new RecentOperationViewModel(new RecentOperationService(_api));
        await vm.InitializeAsync();
        var records = vm.OperationGroups.Single().TimeGroups.SelectMany(g => g.Records).ToList();
        Assert.Equal("今天", vm.OperationGroups[0].DateTitle);
        Assert.Equal(new[] { ("plan.txt", OperationType.Document, "notes"), ("view.png", OperationType.Image, "trip") },
            records.Select(r => (r.FileName, r.OperationType, r.ParentName)));
        Assert.Equal((image, folder, imageNode.PickCode), (records[1].FileId, records[1].ParentId, records[1].PickCode));
        Assert.Equal(document, records[0].FileId);

        await vm.ShowImagesCommand.ExecuteAsync(null);
        Assert.Equal("view.png", vm.OperationGroups.Single().TimeGroups.Single().Records.Single().FileName);
        await vm.ShowAllCommand.ExecuteAsync(null);
        vm.SearchKeyword = "NOTES";
        vm.SearchCommand.Execute(null);
        Assert.Equal((2, "plan.txt"), (vm.TotalCount, vm.OperationGroups.Single().TimeGroups.Single().Records.Single().FileName));
        vm.FilterByDateCommand.Execute(DateFilterType.Today);
        Assert.Equal((2, 1), (vm.TotalCount, Shown(vm)));
        await vm.ClearHistoryCommand.ExecuteAsync(null);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal((0, 0), (vm.OperationGroups.Count, vm.TotalCount));
    }

    private sealed class FakeHistory : IRecentOperationService
    {
        public List<OperationRecord> Records { get; } = new();
        public Task<ApiResponse<OperationListResponse>> GetOperationListAsync(int start = 0, int limit = 30, OperationType operationType = OperationType.All) =>
            Task.FromResult(new ApiResponse<OperationListResponse>
            {
                Success = true,
                Data = new() { Records = Records.Where(r => operationType == OperationType.All || r.OperationType == operationType).ToList(), TotalCount = Records.Count }
            });
        public Task<ApiResponse<bool>> ClearOperationHistoryAsync() => throw new NotSupportedException();
    }

    [Fact]
    public async Task RecentOperationsGroupByDayAndHourNewestFirstAndFilterByDate()
    {
        var today = DateTime.Today;
        var history = new FakeHistory();
        foreach (var (at, type) in new[] { (9.2, OperationType.Document), (14.1, OperationType.Video), (14.9, OperationType.Image),
                     (14.5, OperationType.Video), (-0.01, OperationType.Audio), (-24 * 10.0, OperationType.All) })
        {
            history.Records.Add(new OperationRecord { FileName = $"{type}{at}", OperationType = type, CreateTime = today.AddHours(at) });
        }
        var vm = new RecentOperationViewModel(history);
        await vm.InitializeAsync();
        Assert.Equal(new[] { "今天", "昨天", today.AddDays(-10).ToString("yyyy-MM-dd") }, vm.OperationGroups.Select(g => g.DateTitle));
        var hours = vm.OperationGroups[0].TimeGroups;
        Assert.Equal(new[] { ("14:00", "播放了2个视频，查看了1张图片", 3), ("09:00", "浏览了1个文档", 1) },
            hours.Select(g => (g.TimeString, g.SummaryDescription, g.Records.Count)));
        Assert.Equal(("23:00", "播放了1个音频"), (vm.OperationGroups[1].TimeGroups[0].TimeString, vm.OperationGroups[1].TimeGroups[0].SummaryDescription));
        Assert.Equal("", vm.OperationGroups[2].TimeGroups[0].SummaryDescription);
        vm.FilterByDateCommand.Execute(DateFilterType.Last7Days);
        Assert.Equal((6, 5, 2), (vm.TotalCount, Shown(vm), vm.OperationGroups.Count));
        vm.FilterByDateCommand.Execute(DateFilterType.Today);
        Assert.Equal((6, 4), (vm.TotalCount, Shown(vm)));
    }

    private static int Shown(RecentOperationViewModel vm) => vm.OperationGroups.Sum(g => g.TimeGroups.Sum(t => t.Records.Count));

    [Fact]
    public async Task StarredFilesAreListedSortedFilteredSearchedOpenedAndUnstarred()
    {
        var (picture, folder) = await PutAsync("/fav/a.png", "1");
        var (text, _) = await PutAsync("/fav/b.txt", "12345");
        var (video, _) = await PutAsync("/fav/c.mp4", "123");
        var (other, _) = await PutAsync("/fav/d.txt", "1234567");
        await PutAsync("/fav/plain.txt");
        Assert.True((await _files.StarFileAsync($"{picture},{text},{video},{other},{folder}", true)).Success);

        var opener = ActivatorUtilities.CreateInstance<FileOpenService>(App.Services, _files, _api);
        FileNode? opened = null;
        opener.FolderNavigationRequested += (_, f) => opened = f;
        var vm = new StarredFilesViewModel(_files, opener, _notices, new FakeDialogs());
        await vm.InitializeAsync();
        Assert.Equal(5, vm.TotalCount);
        vm.SortByNameCommand.Execute(null);
        Assert.Equal(new[] { "a.png", "b.txt", "c.mp4", "d.txt", "fav" }, Names(vm.Files));
        vm.SortBySizeCommand.Execute(null);
        Assert.Equal(new[] { "d.txt", "b.txt", "c.mp4", "a.png", "fav" }, Names(vm.Files));
        vm.SelectedFileTypeIndex = (int)FileTypeFilter.Document;
        Assert.Equal(new[] { "d.txt", "b.txt" }, Names(vm.Files));
        vm.SelectedFileTypeIndex = (int)FileTypeFilter.All;
        vm.SearchKeyword = "C.M";
        Assert.Equal(new[] { "c.mp4" }, Names(vm.Files));
        vm.ClearSearchCommand.Execute(null);
        await vm.OpenFileCommand.ExecuteAsync(vm.Files.Single(f => f.IsDirectory));
        Assert.Equal(folder, opened!.FileId);

        await vm.UnstarCommand.ExecuteAsync(vm.Files.Single(f => f.FileName == "fav"));
        vm.ToggleSelectAllCommand.Execute(null);
        Assert.Equal((4, 4), (vm.TotalCount, vm.SelectedFilesCount));
        vm.Files.Single(f => f.FileName == "c.mp4").IsSelected = false;
        Assert.Equal(3, vm.SelectedFilesCount);
        await vm.BatchUnstarCommand.ExecuteAsync(null);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "c.mp4" }, Names(vm.Files));
    }

    [Fact]
    public async Task LabelsAreMadeEditedSearchedPutOnFilesListedFilteredAndDeleted()
    {
        var (first, folder) = await PutAsync("/work/one.txt");
        var (second, _) = await PutAsync("/work/two.txt");
        var labels = new LabelService(_api);
        var opener = ActivatorUtilities.CreateInstance<FileOpenService>(App.Services, _files, _api);
        var main = ActivatorUtilities.CreateInstance<MainViewModel>(App.Services, _files, new FakeDialogs(), opener, labels,
            new LabelManagerViewModel(labels), new LabelFilesViewModel(labels, opener), new LabelFilterViewModel(labels));
        var manager = main.LabelManagerViewModel;
        await manager.InitializeAsync();
        await manager.AddLabelAsync("  ", "#FF0000");
        Assert.Empty(manager.Labels);
        await manager.AddLabelAsync("工作", "#FF0000");
        await manager.AddLabelAsync("旅行", "#00FF00");
        await manager.EditLabelAsync(manager.Labels[0], "项目", "#0000FF");
        Assert.Equal(new[] { ("项目", "#0000FF"), ("旅行", "#00FF00") }, manager.Labels.Select(l => (l.Name, l.Color)));
        manager.SearchKeyword = "旅";
        await manager.SearchCommand.ExecuteAsync(null);
        var trip = manager.Labels.Single();
        Assert.Equal("旅行", trip.Name);
        await manager.ClearSearchCommand.ExecuteAsync(null);
        var project = manager.Labels[0];

        Assert.True((await _files.SetFileLabelsAsync($"{first},{second}", project.Id)).Success);
        Assert.True((await _files.SetFileLabelsAsync(second, $"{project.Id},{trip.Id}")).Success);
        await main.NavigateToLabelFilesAsync(project.Id, project.Name, project.Color);
        Assert.Equal(new[] { "two.txt", "one.txt" }, Names(main.LabelFilesViewModel.Files));
        Assert.All(main.LabelFilesViewModel.Files, f => Assert.Equal(folder, f.ParentId));

        // As at the start, the label bar loads outside the label page; choosing a label there
        // filters the list (the view model answers the choice without awaiting it).
        await main.LabelFilterViewModel.LoadLabelsCommand.ExecuteAsync(null);
        await main.NavigateToModuleCommand.ExecuteAsync(NavigationModule.Labels);
        await Until(() => !main.LabelFilesViewModel.IsLoading);
        main.LabelFilterViewModel.SelectLabelCommand.Execute(main.LabelFilterViewModel.Labels.Single(l => l.Id == trip.Id));
        await Until(() => Names(main.LabelFilesViewModel.Files) is ["two.txt"]);
        Assert.Equal(new[] { "two.txt" }, Names(main.LabelFilesViewModel.Files));

        await manager.DeleteLabelCommand.ExecuteAsync(trip);
        await manager.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(new[] { ("项目", 2) }, manager.Labels.Select(l => (l.Name, l.Count)));
    }

    [Fact]
    public async Task LabelNamesMustBeFilledAndUniqueAndColoursFallBackToGrey()
    {
        var labels = new LabelService(_api);
        var added = (await labels.AddLabelAsync("家", "#FFD700")).Data!;
        Assert.Equal("标签名称已存在", (await labels.AddLabelAsync("家", "#FF0000")).ErrorMessage);
        Assert.Equal("标签名称不能为空", (await labels.AddLabelAsync(" ", "#FF0000")).ErrorMessage);
        var manager = new LabelManagerViewModel(labels);
        await manager.InitializeAsync();
        await manager.EditLabelAsync(manager.Labels[0], " ", "#FF0000");
        Assert.Equal((added.Id, "家", "#FFD700"), (manager.Labels[0].Id, manager.Labels[0].Name, manager.Labels[0].Color));

        var brushes = new StringToBrushConverter();
        Color ColourOf(object? value) => ((SolidColorBrush)brushes.Convert(value, typeof(IBrush), null, CultureInfo.InvariantCulture)).Color;
        Assert.Equal((Colors.Lime, Colors.Gray, Colors.Gray), (ColourOf("#00FF00"), ColourOf("not a colour"), ColourOf(null)));
    }
}
