using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

/// <summary>
/// The file jobs against the stand-in, signed in as demo through an ApiService of their own; each
/// test works in a new folder that it fills through /standin/put.
/// </summary>
public class FilesTests
{
    private static readonly string Standin = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765";
    private static readonly HttpClient Plain = new();

    private readonly ApiService _api = new(new AppConfigService());
    private readonly FileService _files;
    private readonly FakeDialogs _dialogs = new();

    public FilesTests()
    {
        var session = JsonNode.Parse(Plain.GetStringAsync($"{Standin}/standin/session?user=demo").Result)!;
        _api.SetCookie((string)session["cookie"]!);
        _files = new FileService(_api, App.GetService<IAuthService>()!, App.GetService<IPerformanceMonitorService>()!, new AppConfigService());
    }

    private static string NewRoot() => "/t" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>Puts a file, making its folders; answers its id and its folder's id.</summary>
    private static async Task<(string Id, string FolderId)> PutAsync(string path, string text = "x")
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", "f" } };
        var answer = await Plain.PostAsync($"{Standin}/standin/put?user=demo&path={Uri.EscapeDataString(path)}", form);
        var json = JsonNode.Parse(await answer.Content.ReadAsStringAsync())!;
        return ((string)json["file_id"]!, (string)json["cid"]!);
    }

    private FileOpenService Opener() => ActivatorUtilities.CreateInstance<FileOpenService>(App.Services, _files, _api);

    private MainViewModel Main(IHiddenModeService? hidden = null) =>
        ActivatorUtilities.CreateInstance<MainViewModel>(App.Services, _files, _dialogs, Opener(),
            hidden ?? new HiddenModeService(new SettingsService()));

    private static string[] Names(IEnumerable<FileNode> files) => files.Select(f => f.FileName).ToArray();

    [Fact]
    public async Task StorageHomeCountsTheUsedSpaceByType()
    {
        var before = (await _files.GetSpaceInfoAsync()).Data!.SpaceInfo!.AllUse!.Size;
        await PutAsync(NewRoot() + "/p.png", new string('x', 1000));
        var space = (await _files.GetSpaceInfoAsync()).Data!;
        Assert.True(space.SpaceInfo!.AllUse!.Size >= before + 1000 && space.SpaceInfo.AllTotal!.Size > space.SpaceInfo.AllUse.Size);
        var pictures = TypeSummaryItem.FromTypeSummary("PIC", space.CountSpaceNums!.TypeSummary!["PIC"], space.SpaceInfo.AllTotal.Size);
        Assert.Equal(("图片", "#FF6B9D"), (pictures.TypeName, pictures.TypeColor));
        Assert.True(pictures.Size >= 1000 && pictures.Percent > 0);
    }

    [Fact]
    public async Task BrowsingOpensFoldersWithCrumbsAndGoesBack()
    {
        var root = NewRoot();
        var (_, inner) = await PutAsync(root + "/a/b/c.txt");
        var (_, a) = await PutAsync(root + "/a/d.txt");
        var vm = Main();
        await vm.NavigateToCloudFolderAsync(a);
        await vm.OpenFolderCommand.ExecuteAsync(vm.Files.Single(f => f.IsDirectory));
        Assert.Equal((inner, "c.txt"), (vm.CurrentFolderId, vm.Files.Single().FileName));
        Assert.Equal(new[] { "我的文件", root[1..], "a", "b" }, vm.Breadcrumbs.Select(c => c.FolderName));
        await vm.GoBackCommand.ExecuteAsync(null);
        Assert.Equal((a, 2), (vm.CurrentFolderId, vm.Files.Count));
        await vm.NavigateToBreadcrumbCommand.ExecuteAsync(vm.Breadcrumbs[1]);
        Assert.Equal(new[] { "a" }, Names(vm.Files));

        // Back from two levels down, after another page and return, goes to the direct parent.
        await vm.OpenFolderCommand.ExecuteAsync(vm.Files.Single());
        await vm.OpenFolderCommand.ExecuteAsync(vm.Files.Single(f => f.IsDirectory));
        await vm.NavigateToModuleCommand.ExecuteAsync(NavigationModule.Labels);
        await vm.NavigateToModuleCommand.ExecuteAsync(NavigationModule.AllFiles);
        await vm.GoBackCommand.ExecuteAsync(null);
        Assert.Equal(a, vm.CurrentFolderId);

        // A folder that fails to load lists none of the files of the folder before it.
        _api.SetCookie("");
        await vm.OpenFolderCommand.ExecuteAsync(vm.Files.Single(f => f.IsDirectory));
        Assert.Equal((inner, 0), (vm.CurrentFolderId, vm.Files.Count));
    }

    [Fact]
    public async Task TheToolbarDownloadsSelectedFilesIntoTheSettingsDownloadFolder()
    {
        var folder = Directory.CreateTempSubdirectory("settings-downloads").FullName;
        await App.GetService<ISettingsService>()!.SaveSettingAsync("DownloadDirectory", folder);
        var (_, parent) = await PutAsync(NewRoot() + "/get.txt");
        var vm = Main();
        await vm.NavigateToCloudFolderAsync(parent);
        vm.FilteredAndSortedFiles.Single().IsSelected = true;
        await vm.DownloadSelectedFilesCommand.ExecuteAsync(null);
        Assert.Equal(Path.Combine(folder, "get.txt"), App.GetService<ITransferService>()!.GetAllTasks().Last().LocalPath);
    }

    [Fact]
    public async Task PagesHold115AndAnotherFolderStartsOnItsFirstPage()
    {
        var root = NewRoot();
        var many = "";
        for (var i = 0; i < 116; i++)
        {
            many = (await PutAsync($"{root}/many/{i}.txt")).FolderId;
        }
        var (_, top) = await PutAsync(root + "/top.txt");
        var vm = Main();
        await vm.NavigateToCloudFolderAsync(many);
        Assert.Equal((115, 2, false), (vm.Files.Count, vm.TotalPages, vm.CanGoToPrevPage));
        await vm.NextPageCommand.ExecuteAsync(null);
        Assert.Equal((2, 115, 1), (vm.CurrentPage, vm.CurrentOffset, vm.Files.Count));
        await vm.NavigateToCloudFolderAsync(top);
        Assert.Equal((1, 0, 2), (vm.CurrentPage, vm.CurrentOffset, vm.Files.Count));
    }

    [Fact]
    public async Task TheListPutsPinnedThenFoldersFirstAndFiltersByTypeAndDate()
    {
        var root = NewRoot();
        var (pinned, folder) = await PutAsync(root + "/b.txt");
        await PutAsync(root + "/c.txt");
        await PutAsync(root + "/a.png");
        await PutAsync(root + "/m/x.txt");
        Assert.True((await _files.SetFileTopAsync(pinned, true)).Success);
        var vm = Main();
        vm.CurrentSortOption = FileSortOption.NameAscending;
        await vm.NavigateToCloudFolderAsync(folder);
        Assert.Equal(new[] { "b.txt", "m", "a.png", "c.txt" }, Names(vm.FilteredAndSortedFiles));
        vm.IsFolderPinnedToTop = false;
        vm.CurrentSortOption = FileSortOption.SizeDescending;
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("b.txt", vm.FilteredAndSortedFiles[0].FileName);
        Assert.Equal("m", vm.FilteredAndSortedFiles[^1].FileName);
        vm.CurrentFileFilter = FileTypeFilterExtended.Image;
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "a.png" }, Names(vm.FilteredAndSortedFiles));
        vm.CurrentFileFilter = FileTypeFilterExtended.All;
        vm.DateFilterStart = vm.DateFilterEnd = DateTime.Today.AddDays(-1);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.True(vm.FilteredAndSortedFiles.Count == 0 && vm.IsEmptyFolder);
        vm.DateFilterEnd = DateTime.Today;
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(4, vm.FilteredAndSortedFiles.Count);
        await PutAsync(root + "/d.xyz");
        vm.CurrentFileFilter = FileTypeFilterExtended.Other;
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "d.xyz" }, Names(vm.FilteredAndSortedFiles));
    }

    [Fact]
    public async Task CreateRenameMoveCopyAndDeleteOneAndSeveral()
    {
        var root = NewRoot();
        var (_, folder) = await PutAsync(root + "/one.txt");
        await PutAsync(root + "/two.txt");
        var vm = Main();
        await vm.NavigateToCloudFolderAsync(folder);
        _dialogs.Input = "  ";
        await vm.CreateFolderCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.Files.Count);
        _dialogs.Input = "target";
        await vm.CreateFolderCommand.ExecuteAsync(null);
        var target = vm.Files.Single(f => f.IsDirectory);
        _dialogs.Input = "uno.txt";
        await vm.RenameFileCommand.ExecuteAsync(vm.Files.Single(f => f.FileName == "one.txt"));
        _dialogs.Folder = target.FileId;
        await vm.CopyFilesCommand.ExecuteAsync(vm.Files.Single(f => f.FileName == "uno.txt"));
        foreach (var file in vm.FilteredAndSortedFiles.Where(f => !f.IsDirectory))
        {
            file.IsSelected = true;
        }
        await vm.MoveSelectedFilesCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "target" }, Names(vm.Files));
        await vm.OpenFolderCommand.ExecuteAsync(target);
        Assert.Equal(new[] { "two.txt", "uno.txt", "uno.txt" }, Names(vm.Files).Order());
        foreach (var file in vm.FilteredAndSortedFiles.Where(f => f.FileName == "uno.txt"))
        {
            file.IsSelected = true;
        }
        await vm.DeleteSelectedFilesCommand.ExecuteAsync(null);
        await vm.DeleteFileCommand.ExecuteAsync(vm.Files.Single());
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.True(vm.Files.Count == 0 && vm.IsEmptyFolder);
    }

    [Fact]
    public async Task StarPinRateRemarksAndDetails()
    {
        var (id, folder) = await PutAsync(NewRoot() + "/n.txt");
        var vm = Main();
        await vm.NavigateToCloudFolderAsync(folder);
        var file = vm.Files.Single();
        await vm.StarFileCommand.ExecuteAsync(file);
        Assert.True(file.IsStarred && (await _files.GetFileInfoAsync(id)).Data!.IsStarred);
        await vm.StarFileCommand.ExecuteAsync(file);
        Assert.False((await _files.GetFileInfoAsync(id)).Data!.IsStarred);
        await vm.TogglePinFileCommand.ExecuteAsync(vm.Files.Single());
        Assert.True(vm.Files.Single().IsPinned);
        await vm.TogglePinFileCommand.ExecuteAsync(vm.Files.Single());
        Assert.False(vm.Files.Single().IsPinned);

        var notifications = App.GetService<INotificationService>()!;
        var rate = new RateFileDialogViewModel(_files, notifications, file);
        rate.SetRatingCommand.Execute("4");
        await rate.SaveCommand.ExecuteAsync(null);
        var note = new FileNoteDialogViewModel(new FileNoteService(_api, _files), notifications, file) { NoteText = "备注一" };
        await note.SaveNoteCommand.ExecuteAsync(null);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal((4, "备注一"), (vm.Files.Single().Rating, vm.Files.Single().Note));
        var details = new FileDetailViewModel(_files);
        await details.LoadFileDetailsAsync(file);
        Assert.Equal(("备注一", "备注一"), (details.EditableRemarks, details.DescDisplay));
    }

    [Fact]
    public async Task SearchKeepsItsScopeSortsPagesAndKeepsHistoryUntilCleared()
    {
        var key = "k" + Guid.NewGuid().ToString("N")[..8];
        var root = NewRoot();
        var inside = "";
        for (var i = 0; i < 101; i++)
        {
            inside = (await PutAsync($"{root}/in/{key}-{i:000}.txt")).FolderId;
        }
        await PutAsync($"{root}/{key}-top.txt");
        var search = new SearchService(_api);
        var vm = new SearchViewModel(search, Opener()) { DirectoryId = inside, SearchKeyword = key };
        await vm.SortByNameCommand.ExecuteAsync(null);
        Assert.Equal((102, 2, $"{key}-000.txt"), (vm.TotalCount, vm.TotalPages, vm.SearchResults[0].FileName));
        await vm.NextPageCommand.ExecuteAsync(null);
        Assert.Equal(new[] { $"{key}-100.txt", $"{key}-top.txt" }, Names(vm.SearchResults));
        vm.ToggleSearchScopeCommand.Execute(null);
        vm.ToggleSearchScopeCommand.Execute(null);
        vm.ToggleSearchScopeCommand.Execute(null);
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal(("当前目录", 101), (vm.SearchScope, vm.TotalCount));
        Assert.Equal(key, search.GetSearchHistory()[0]);
        vm.ClearHistoryCommand.Execute(null);
        Assert.Empty(new SearchService(_api).GetSearchHistory());
    }

    [Fact]
    public async Task HiddenFilesLeaveTheListUntilUnlockedWithTheRightPassword()
    {
        var hidden = new HiddenModeService(new SettingsService());
        var (_, folder) = await PutAsync(NewRoot() + "/secret.txt");
        var setup = new HiddenModeSetupViewModel(hidden) { Password = "pass1234", ConfirmPassword = "pass1234" };
        await setup.SetupCommand.ExecuteAsync(null);
        var vm = Main(hidden);
        await vm.NavigateToCloudFolderAsync(folder);
        await vm.ToggleHideFileCommand.ExecuteAsync(vm.Files.Single());
        await hidden.LockAsync();
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Empty(vm.Files);
        var unlock = new HiddenModeUnlockViewModel(hidden) { Password = "wrong" };
        await unlock.UnlockCommand.ExecuteAsync(null);
        Assert.Equal(("密码错误，请重试", false), (unlock.ErrorMessage, await hidden.IsUnlockedAsync()));
        unlock.Password = "pass1234";
        await unlock.UnlockCommand.ExecuteAsync(null);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.True(vm.Files.Single().IsHidden);
    }

    [Fact]
    public async Task OpeningAFolderShowsItAndAFilesAddressesServeIt()
    {
        var root = NewRoot();
        var (_, pictures) = await PutAsync(root + "/pics/p.png", "png bytes");
        var (_, top) = await PutAsync(root + "/d.txt");
        var vm = Main();
        await vm.NavigateToCloudFolderAsync(top);
        var document = vm.Files.Single(f => !f.IsDirectory);
        await vm.OpenFileCommand.ExecuteAsync(vm.Files.Single(f => f.IsDirectory));
        for (var i = 0; (vm.IsLoading || vm.CurrentFolderId != pictures) && i < 100; i++)
        {
            await Task.Delay(50);
        }
        var image = vm.Files.Single();
        var url = (await _files.GetImageUrlAsync(image.PickCode)).Data!.Data!.Url!;
        Assert.Equal("png bytes", await new HttpClient().GetStringAsync(url));
        Assert.True((await _files.GetDocumentPreviewUrlAsync(document.PickCode)).Success);
    }
}
