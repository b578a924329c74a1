using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Talrovik.Core.Media.Video;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

/// <summary>
/// My Listen, My Watch and the audio and video players against the stand-in, signed in as demo, on
/// small media files each test writes itself into a new folder; and the rules they rest on.
/// </summary>
public class MediaTests
{
    private static readonly string Standin = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:8765";
    private static readonly HttpClient Plain = new();

    private readonly ApiService _api = new(new AppConfigService());
    private readonly FileService _files;
    private readonly MultimediaService _media;
    private readonly string _tag = Guid.NewGuid().ToString("N")[..8];

    public MediaTests()
    {
        _api.SetCookie((string)JsonNode.Parse(Plain.GetStringAsync($"{Standin}/standin/session?user=demo").Result)!["cookie"]!);
        // The video address asks the program's sign-in for the user, as after a login.
        var auth = App.GetService<IAuthService>()!;
        if (auth.GetCurrentUser()?.UserId != "100001")
        {
            ((AuthService)auth).SaveUserInfoAsync(new UserInfo { UserId = "100001", UserName = "demo" }).Wait();
        }
        _files = new FileService(_api, auth, App.GetService<IPerformanceMonitorService>()!, new AppConfigService());
        _media = new MultimediaService(_api, new AppConfigService());
    }

    /// <summary>Puts a file into demo's tree under this test's own folder; answers its node.</summary>
    private async Task<FileNode> PutAsync(string path, byte[] bytes)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "f" } };
        var answer = await Plain.PostAsync($"{Standin}/standin/put?user=demo&path={Uri.EscapeDataString($"/media-{_tag}/{path}")}", form);
        var put = JsonNode.Parse(await answer.Content.ReadAsStringAsync())!;
        return new FileNode { FileId = (string)put["file_id"]!, ParentId = (string)put["cid"]!, PickCode = (string)put["pick_code"]!, FileName = Path.GetFileName(path), FileSize = bytes.Length };
    }

    /// <summary>8 kHz 8-bit mono PCM of the given seconds.</summary>
    private static byte[] Wave(int seconds, byte level = 128)
    {
        var data = Enumerable.Repeat(level, 8000 * seconds).ToArray();
        var header = new byte[44];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(header, 0);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 36 + data.Length);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(header, 8);
        foreach (var (at, value) in new[] { (16, 16), (20, 1 | 1 << 16), (24, 8000), (28, 8000), (32, 1 | 8 << 16) })
        {
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(at), value);
        }
        Encoding.ASCII.GetBytes("data").CopyTo(header, 36);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(40), data.Length);
        return header.Concat(data).ToArray();
    }

    private static byte[] Box(string type, params byte[][] content)
    {
        var body = content.SelectMany(c => c).ToArray();
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, 8 + body.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(head, 4);
        return head.Concat(body).ToArray();
    }

    /// <summary>The boxes of an MP4 a reader looks at: its length, a 720-line picture track and two sound tracks.</summary>
    private static byte[] Mp4(int seconds, byte variant = 0)
    {
        byte[] Field(int at, int value, int size)
        {
            var bytes = new byte[size];
            BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(at), value);
            return bytes;
        }
        byte[] Track(string handler, int height, bool enabled) => Box("trak",
            Box("tkhd", Field(0, enabled ? 1 : 0, 84).Zip(Field(80, height << 16, 84), (a, b) => (byte)(a | b)).ToArray()),
            Box("mdia", Box("hdlr", new byte[8], Encoding.ASCII.GetBytes(handler), new byte[13])));
        var mvhd = Field(12, 1000, 100).Zip(Field(16, seconds * 1000, 100), (a, b) => (byte)(a | b)).ToArray();
        return Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[] { 0, 0, 2, variant })
            .Concat(Box("moov", Box("mvhd", mvhd), Track("vide", 720, true), Track("soun", 0, true), Track("soun", 0, false))).ToArray();
    }

    /// <summary>An MPEG-TS stream of packets carrying PES timestamps from 0 to the given seconds.</summary>
    private static byte[] TransportStream(int seconds) => Enumerable.Range(0, 2).SelectMany(i =>
    {
        long pts = i * 90000L * seconds;
        var packet = Enumerable.Repeat((byte)0xFF, 188).ToArray();
        new byte[] { 0x47, 0x41, 0x00, 0x10, 0, 0, 1, 0xE0, 0, 0, 0x80, 0x80, 5,
            (byte)(0x21 | ((pts >> 29) & 0x0E)), (byte)(pts >> 22), (byte)(((pts >> 14) & 0xFE) | 1), (byte)(pts >> 7), (byte)(((pts << 1) & 0xFE) | 1) }.CopyTo(packet, 0);
        return packet;
    }).ToArray();

    private sealed class Engine : IAudioPlaybackService
    {
        public List<string> Loaded { get; } = new();
        public event EventHandler? PlaybackEnded;
        public event EventHandler<string>? PlaybackError;
        public event EventHandler<TimeSpan>? DurationChanged;
        public event EventHandler<TimeSpan>? TimeChanged;
        public Task<bool> InitializeAsync() => Task.FromResult(true);
        public Task<bool> LoadAsync(string url)
        {
            Loaded.Add(url);
            return Task.FromResult(true);
        }
        public void Play() { }
        public void Pause() { }
        public void Stop() { }
        public void SetVolume(double volume) { }
        public void SetPosition(double position) { }
        public TimeSpan GetDuration() => TimeSpan.FromSeconds(1);
    }

    /// <summary>The file-open service as the tests see it: the file last handed over.</summary>
    private sealed class Opener : IFileOpenService
    {
        public FileNode? Opened { get; private set; }
        public event EventHandler<FileNode>? FolderNavigationRequested { add { } remove { } }
        public Task OpenFileAsync(FileNode fileNode, NavigationModule? sourceModule = null) => Task.FromResult(Opened = fileNode);
    }

    /// <summary>A player holding three tracks of this test's album, opened from All Files.</summary>
    private async Task<(AudioPlayerViewModel Player, Engine Engine, FileNode[] Tracks)> PlayerAsync()
    {
        var engine = new Engine();
        var player = new AudioPlayerViewModel(_files, new SettingsService(), engine) { SourceModule = NavigationModule.AllFiles };
        var tracks = new List<FileNode>();
        for (var i = 0; i < 3; i++)
        {
            tracks.Add(await PutAsync($"Album {_tag}/t{i}.wav", Wave(1, (byte)(100 + i))));
            await player.LoadAudioAsync(tracks[i]);
        }
        return (player, engine, tracks.ToArray());
    }

    [Fact]
    public async Task MyListenShowsANewAlbumWhoseDetailPagesItsFilesAndListsItsSubCollection()
    {
        for (var i = 0; i < 51; i++)
        {
            await PutAsync($"Album {_tag}/{i:D2}.wav", Wave(1, (byte)i));
        }
        await PutAsync($"Album {_tag}/Disc 2/x.wav", Wave(2));

        var shelves = new MyListenViewModel(_media, null!);
        await shelves.InitializeAsync();
        var album = shelves.RecentAddItems.First(a => a.Title == $"Album {_tag}");
        Assert.Equal(52, album.FilesCount);
        Assert.Contains(shelves.NotListenedItems, a => a.Id == album.Id);
        Assert.DoesNotContain(shelves.RecentListenItems, a => a.Id == album.Id);

        var detail = new AudioCollectionDetailViewModel(_media, null!);
        await detail.InitializeAsync(album.Id);
        Assert.Equal((50, 51, true), (detail.AudioFiles.Count, detail.AudioFilesTotalCount, detail.HasMoreAudioFiles));
        await detail.LoadMoreAudioFilesCommand.ExecuteAsync(null);
        Assert.Equal((51, false, "00:51"), (detail.AudioFiles.Count, detail.HasMoreAudioFiles, detail.FormattedTotalDuration));
        Assert.Equal("50.wav", detail.AudioFiles[^1].FileName);
        Assert.Equal("Disc 2", Assert.Single(detail.ChildCollections).Title);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task AShelfCardShowsItsCoverAndOnHoverItsPlayButton()
    {
        var png = new MemoryStream();
        AssetLoader.Open(new Uri("avares://Talrovik/Assets/Images/videoshelf_default_thumbnail_vertical.png")).CopyTo(png);
        var cover = $"{Standin}/media/file/{(await PutAsync("cover.png", png.ToArray())).PickCode}.png";
        foreach (var (view, key, item) in new (UserControl, string, object)[]
        {
            (new Talrovik.Views.MyListenView(), "ListCollectionCardTemplate", new MyListenCollection { CoverUrlRaw = cover }),
            (new Talrovik.Views.MyWatchView(), "HistoryVideoTemplate", new VideoShelfItem { CoverUrlRaw = cover })
        })
        {
            var card = (Button)((Avalonia.Controls.Templates.IDataTemplate)view.Resources[key]!).Build(item)!;
            card.DataContext = item;
            var window = new Window { Content = card };
            window.Show();
            var image = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(card).OfType<Image>().First();
            for (var wait = 0; wait < 100 && image.Source == null; wait++)
            {
                await Task.Delay(50);
            }
            Assert.True(image.IsVisible && image.Source != null);
            var overlay = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(card).OfType<Border>().Single(b => b.Name == "PlayOverlay");
            Assert.Equal(0d, overlay.GetBaseValue(Visual.OpacityProperty).Value);
            ((IPseudoClasses)card.Classes).Set(":pointerover", true);
            Assert.Equal(1d, overlay.GetBaseValue(Visual.OpacityProperty).Value);
            window.Close();
        }
    }

    [Fact]
    public async Task ViewAllLoadsTheRestOfAShelfPastItsFirstPage()
    {
        for (var i = 0; i < 16; i++)
        {
            await PutAsync($"Shelf {_tag} {i}/a.wav", Wave(1));
        }
        var shelves = new MyListenViewModel(_media, null!);
        await shelves.InitializeAsync();
        Assert.Equal(15, shelves.RecentAddItems.Count);
        await shelves.ViewAllRecentAddCommand.ExecuteAsync(null);
        Assert.Equal(shelves.RecentAddTotalCount, shelves.RecentAddItems.Select(a => a.Id).Distinct().Count());
        Assert.Equal(16, shelves.RecentAddItems.Count(a => a.Title.StartsWith($"Shelf {_tag} ")));
    }

    [Fact]
    public async Task AudioPlayerPlaysTheServedFileStepsThroughItsListAndReportsWhereItStopped()
    {
        var (player, engine, tracks) = await PlayerAsync();
        player.LoopMode = LoopMode.List;
        Assert.Equal((3, 2), (player.Playlist.Count, player.CurrentTrackIndex));
        Assert.Equal(Wave(1, 102), await Plain.GetByteArrayAsync(engine.Loaded[^1]));

        await player.PlayNextCommand.ExecuteAsync(null);
        Assert.Equal("t0.wav", player.CurrentTrack!.FileName);
        await player.PlayPreviousCommand.ExecuteAsync(null);
        Assert.Equal("t2.wav", player.CurrentTrack!.FileName);
        await player.LoadAudioAsync(tracks[0]);
        Assert.Equal((3, 0), (player.Playlist.Count, player.CurrentTrackIndex));
        player.RemoveFromPlaylistCommand.Execute(player.Playlist[1]);
        Assert.Equal(new[] { "t0.wav", "t2.wav" }, player.Playlist.Select(t => t.FileName));

        player.UpdateCurrentTime(TimeSpan.FromSeconds(1));
        Assert.Equal("00:01 / 00:01", player.PositionText);
        await player.ReportOnCloseAsync();
        var recent = await _media.GetMyListenAsync(1, 15, 0, 1, 0);
        Assert.NotNull(recent.Data.List.First(a => a.Title == $"Album {_tag}").ListenedTime);
    }

    [Fact]
    public async Task LoopModesWrapRepeatOrStopAndShuffleRoundsPlayEveryTrackOnce()
    {
        var (player, _, _) = await PlayerAsync();
        player.LoopMode = LoopMode.Single;
        await player.PlayNextCommand.ExecuteAsync(null);
        Assert.Equal(2, player.CurrentTrackIndex);
        player.LoopMode = LoopMode.None;
        await player.PlayNextCommand.ExecuteAsync(null);
        Assert.False(player.IsPlaying);

        player.LoopMode = LoopMode.Shuffle;
        var order = new List<int>();
        for (var i = 0; i < 6; i++)
        {
            await player.PlayNextCommand.ExecuteAsync(null);
            order.Add(player.CurrentTrackIndex);
        }
        Assert.Equal(new[] { 0, 1, 2 }, order.Take(3).Order());
        Assert.Equal(new[] { 0, 1, 2 }, order.Skip(3).Order());
    }

    [Fact]
    public async Task MyWatchShowsANewSeriesWhoseDetailListsAndSortsItsFiles()
    {
        await PutAsync($"Series {_tag}/ep1.mp4", Mp4(12));
        await PutAsync($"Series {_tag}/ep2.mp4", Mp4(20, 1).Concat(new byte[500]).ToArray());
        await PutAsync($"Series {_tag}/ep1.srt", Encoding.UTF8.GetBytes("1\n00:00:01,000 --> 00:00:02,000\nhi\n"));

        var shelves = new MyWatchViewModel(_media, null!);
        await shelves.InitializeAsync();
        var series = shelves.RecentAddItems.First(s => s.Title == $"Series {_tag}");
        Assert.Contains(shelves.NotWatchedItems, s => s.Id == series.Id);

        var detail = new VideoShelfDetailViewModel(_media, null!);
        await detail.InitializeAsync(series.Id);
        Assert.Equal($"Series {_tag}", detail.Detail!.DisplayTitle);
        Assert.Equal(new[] { "ep1.mp4", "ep1.srt", "ep2.mp4" }, detail.RelatedFiles.Select(f => f.FileName));
        Assert.Equal((2, "00:32"), (detail.VideoFileCount, detail.FormattedTotalDuration));
        detail.SortOption = VideoShelfSortOption.SizeDesc;
        await Task.Delay(1000);
        Assert.Equal("ep2.mp4", detail.RelatedFiles[0].FileName);
    }

    [Fact]
    public async Task AVideoFromMyWatchListsItsFolderAndAutoPlayFromTheLastEpisodePlaysEachOnce()
    {
        await PutAsync($"Serial {_tag}/ep01.mp4", Mp4(5));
        var folder = (await PutAsync($"Serial {_tag}/ep02.mp4", Mp4(5, 1))).ParentId;
        var opener = new Opener();
        var detail = new VideoShelfDetailViewModel(_media, opener);
        await detail.InitializeAsync(int.Parse(folder));
        await detail.PlayFileCommand.ExecuteAsync(detail.RelatedFiles[1]);

        var episode = opener.Opened!;
        var player = new VideoPlayerViewModel(_files, App.GetService<IAuthService>()!, _api, new SettingsService());
        await player.InitializeAsync(episode, (await _files.GetFileListAsync(episode.ParentId)).Data!.Files);
        Assert.Equal(new[] { "ep01.mp4", "ep02.mp4" }, player.EpisodeList.Select(e => e.FileName));
        await player.AutoPlayNextVideoAsync();
        await player.AutoPlayNextVideoAsync();
        Assert.Equal("ep01.mp4", player.CurrentFileNode!.FileName);
    }

    [Fact]
    public async Task VideoPlayerLoadsDefinitionsTracksSubtitlesAndEpisodesSwitchesThemAndReportsTheWatch()
    {
        var ep1 = await PutAsync($"Show/ep1.mp4", Mp4(12));
        await PutAsync($"Show/ep2.mp4", Mp4(8, 1));
        await PutAsync($"Show/ep1.ass", Encoding.UTF8.GetBytes("Dialogue: 0,0:00:01.00,0:00:03.00,Default,,0,0,0,,{\\b1}第一行\\Nsecond\n"));
        var siblings = (await _files.GetFileListAsync(ep1.ParentId)).Data!.Files;
        var player = new VideoPlayerViewModel(_files, App.GetService<IAuthService>()!, _api, new SettingsService()) { SourceModule = NavigationModule.AllFiles };

        await player.InitializeAsync(ep1, siblings);
        Assert.Equal(new[] { "超清", "高清", "标清" }, player.AvailableDefinitions.Select(d => d.Name));
        Assert.EndsWith("?definition=3", player.VideoUrl);
        Assert.Equal(new[] { "ep1.mp4", "ep2.mp4" }, player.EpisodeList.Select(e => e.FileName));
        Assert.Equal(2, player.AvailableAudioTracks.Count);
        player.UpdateSubtitleText(2);
        Assert.Equal("第一行\nsecond", player.CurrentSubtitleText);
        var local = Path.Combine(Directory.CreateTempSubdirectory("subs").FullName, "ep1.eng.srt");
        await File.WriteAllTextAsync(local, "1\n00:00:01,000 --> 00:00:09,000\nfrom this computer\n");
        await player.SelectSubtitleCommand.ExecuteAsync(new SubtitleInfo { LocalPath = local, Format = "srt" });
        player.UpdateSubtitleText(2);
        Assert.Equal("from this computer", player.CurrentSubtitleText);

        await player.SwitchDefinitionCommand.ExecuteAsync(player.AvailableDefinitions[2]);
        await player.SwitchAudioTrackCommand.ExecuteAsync(player.AvailableAudioTracks[1]);
        Assert.EndsWith("?definition=1&audio_track=1", player.VideoUrl);
        await player.PlayNextVideoCommand.ExecuteAsync(null);
        Assert.Equal("ep2.mp4", player.CurrentFileNode!.FileName);

        player.UpdateDuration(TimeSpan.FromSeconds(8));
        player.UpdateCurrentTime(TimeSpan.FromSeconds(3));
        await player.ReportOnCloseAsync();
        var recent = await _media.GetRecentWatchAsync();
        Assert.Equal(("ep2.mp4", 37), (recent.Data!.List[0].FileName, recent.Data.List[0].WatchProgress));

        await player.LoadVideoAsync(new FileNode { FileName = "gone.mp4", PickCode = "nothing" });
        Assert.True(player.CanRetry && player.ErrorMessage != null);
    }

    [Fact]
    public async Task VideoProxyRewritesTheHlsPlaylistAndServesItsSegmentFromCacheOnceTheFileIsGone()
    {
        var stream = TransportStream(5);
        var video = await PutAsync("clip.ts", stream);
        var url = (await _files.GetVideoPlayUrlProApiAsync(video.PickCode)).Data!.VideoUrl!;
        using var proxy = new VideoProxyService(_api, new AppConfigService());
        await proxy.StartAsync();

        var playlist = await Plain.GetStringAsync(proxy.GetProxyUrl(url));
        Assert.Contains("#EXTINF:5.000,", playlist);
        var segment = playlist.Split('\n').Single(l => l.Contains("/proxy/"));
        Assert.Equal(stream, await Plain.GetByteArrayAsync(segment));

        await _files.DeleteFilesAsync(new List<string> { video.FileId });
        Assert.Equal(stream, await Plain.GetByteArrayAsync(segment));
        Assert.Equal(HttpStatusCode.NotFound, (await Plain.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task ImageViewerFitsZoomsRotatesStepsThroughTheFolderImagesAndPlaysASlideshow()
    {
        Avalonia.Skia.SkiaPlatform.Initialize();
        byte[] Png(int width, int height)
        {
            using var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            return stream.ToArray();
        }
        var first = await PutAsync("photos/a.png", Png(800, 600));
        await PutAsync("photos/b.png", Png(100, 100));
        await PutAsync("photos/c.txt", Encoding.UTF8.GetBytes("not a picture"));
        var images = (await _files.GetFileListAsync(first.ParentId, 0, 115, "file_name", true)).Data!.Files.Where(f => f.IsImage).ToList();
        var viewer = new ImageViewerViewModel(_api, _files) { ViewportWidth = 420, ViewportHeight = 320 };
        await viewer.LoadFileNodeAsync(images[0]);
        var buttonsAsked = 0;
        viewer.ShowNextImageCommand.CanExecuteChanged += (_, _) => buttonsAsked++;
        viewer.SetImageList(images, images[0]);
        Assert.Equal((800, 0.5, "1 / 2", 1), (viewer.CurrentImage!.PixelSize.Width, viewer.ZoomLevel, viewer.NavigationInfo, buttonsAsked));

        viewer.ZoomInCommand.Execute(null);
        Assert.Equal(0.625, viewer.ZoomLevel);
        viewer.ZoomToActualSizeCommand.Execute(null);
        viewer.RotateLeftCommand.Execute(null);
        Assert.Equal((1.0, 270.0), (viewer.ZoomLevel, viewer.Rotation));
        await viewer.ShowNextImageCommand.ExecuteAsync(null);
        Assert.Equal(("b.png", 100, false), (viewer.CurrentFileNode!.FileName, viewer.CurrentImage!.PixelSize.Width, viewer.CanNavigateNext));

        viewer.SlideshowInterval = 0;
        var slideshow = viewer.ToggleSlideshowCommand.ExecuteAsync(null);
        for (var wait = 0; wait < 100 && viewer.CurrentImageIndex != 0; wait++)
        {
            await Task.Delay(50);
        }
        Assert.True(viewer.ToggleSlideshowCommand.CanExecute(null));
        await viewer.ToggleSlideshowCommand.ExecuteAsync(null);
        await slideshow;
        Assert.False(viewer.IsSlideshowPlaying);
    }

    [Fact]
    public async Task DocumentViewerDownloadsAListedTextFileAndShowsItsGbkTextInTextMode()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var put = await PutAsync("readme.txt", Encoding.GetEncoding("GBK").GetBytes("中文说明\nsecond line"));
        var listed = (await _files.GetFileListAsync(put.ParentId)).Data!.Files.Single(f => f.FileName == "readme.txt");
        var viewer = new DocumentViewerViewModel(_files, null!);

        await viewer.LoadDocumentAsync(listed);
        Assert.Equal((DocumentViewerViewModel.DocumentViewerMode.Text, "中文说明\nsecond line"), (viewer.ViewerMode, viewer.TextContent));
    }

    [Fact]
    public void SegmentCacheEvictsTheLeastRecentlyUsedSegment()
    {
        var cache = new SegmentCache(2);
        cache.Put("a", new byte[] { 1 });
        cache.Put("b", new byte[] { 2 });
        Assert.NotNull(cache.Get("a"));
        cache.Put("c", new byte[] { 3 });
        cache.Put("a", new byte[] { 4, 4 });
        Assert.Null(cache.Get("b"));
        Assert.Equal(new byte[] { 4, 4 }, cache.Get("a"));
        Assert.Equal((2, 3L), (cache.GetStats().Count, cache.GetStats().TotalSize));
        Assert.Equal(new List<string> { "b" }, cache.GetSegmentsToPreload(new List<string> { "a", "b", "c" }, 0));
    }

    [Fact]
    public void SubtitlesParseFromSrtAndAssAndAPositiveSyncOffsetShowsThemLater()
    {
        var parser = new SubtitleParserService();
        var srt = parser.Parse("\uFEFF1\r\n00:00:01,000 --> 00:00:02,500\r\n<i>two</i>\r\nlines\r\n\r\n2\r\n00:00:01,000 --> 00:00:02,500\r\ntop\r\n\r\n3\r\n00:00:05,000 --> 00:00:04,000\r\nbad\r\n", null!);
        Assert.Equal("top\ntwo\r\nlines", Assert.Single(srt).Content);
        var ass = parser.Parse("[Script Info]\nDialogue: 0,0:00:10.50,0:01:02.00,Default,,0000,0000,0000,,{\\an8}a\\Nb\n", "ass");
        Assert.Equal((10.5, 62.0, "a\nb"), (ass[0].Start, ass[0].End, ass[0].Content));

        Assert.Equal("", SubtitleParserService.GetSubtitleForTime(srt, 1.5, 1.0));
        Assert.StartsWith("top", SubtitleParserService.GetSubtitleForTime(srt, 3.0, 1.0));
        Assert.StartsWith("top", SubtitleParserService.GetSubtitleForTime(srt, 0.5, -1.0));
    }
}
