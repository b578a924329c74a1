// Stand-in cloud server: listening and watching (site "webapi": multimedia/listen, recent_listen,
// collection_listen, watch, recent_watch, collection, relate_file; files/music to play and report
// audio, files/video; site "proapi": {client}/video/play, {client}/1.0/history, {client}/2.0/video/subtitle)
// answered from the user's own audio and video files and his history in MediaStore, and the media
// itself on the stand-in's own address (site "local", no session, as a player fetches it):
//   /media/file/{pick code}.{ext}    the bytes, with Range; ?audio_track=N keeps only that MP4 audio track enabled
//   /media/video/{pick code}.m3u8    an HLS playlist whose one segment is the whole file, for MPEG-TS videos
//                                    (.m2ts, .mts); libvlc's HLS reader takes no plain MP4 segment ("MP4 plugin
//                                    discarded (not seekable)"), so an MP4 or other video is offered as the file
// Each definition the video is offered in (up to its picture height) gets its own address (?definition=N).
// A plain proxied request for another loopback port (libvlc sends even those to http_proxy, e.g. to
// the app's own video proxy) is passed on to that port.
using System.Text;
using System.Text.Json.Nodes;

namespace CloudServer;

public static class MediaRoutes
{
    private const long AudioLimitForNonMembers = 50L * 1024 * 1024;
    private static readonly HttpClient Loopback = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly (string Id, string Title, int MinHeight)[] Definitions = { ("1", "标清", 0), ("2", "高清", 0), ("3", "超清", 720), ("4", "1080P", 1080) };

    public static void Map(Router router, IConfiguration settings)
    {
        var port = int.Parse(settings["ProxyPort"] ?? "8765");
        var media = $"http://127.0.0.1:{port}/media";

        router.Map("webapi", "/multimedia/listen", call => call.Arg("multimedia_id").Length > 0 ? ListenDetail(call) : Shelf(call, 1, call.IntArg("sort", 1), call.IntArg("visit_type", 0)));
        router.Map("webapi", "/multimedia/recent_listen", call => Shelf(call, 1, 1, 0));
        router.Map("webapi", "/multimedia/collection_listen", call => Page(call, MediaStore.Collections(call.Store, call.User!.UserId, 1).OrderByDescending(r => r.Modified).ToList(), 1));
        router.Map("webapi", "/multimedia/watch", call => call.Arg("multimedia_id").Length > 0 ? WatchDetail(call) : Shelf(call, 5, call.IntArg("sort", 1), call.IntArg("visit_type", 0)));
        router.Map("webapi", "/multimedia/recent_watch", RecentWatch);
        router.Map("webapi", "/multimedia/collection", call => Page(call, MediaStore.Collections(call.Store, call.User!.UserId, 5).OrderByDescending(r => r.Modified).ToList(), 5));
        router.Map("webapi", "/multimedia/relate_file", RelateFiles);
        router.Map("webapi", "/files/music", call => call.Context.Request.Method == "POST" ? Report(call, call.Store.Data.ListenHistory, "play_time", false) : Music(call, media));
        router.Map("webapi", "/files/video", call => VideoInfo(call, media));
        foreach (var client in new[] { "os_linux", "os_windows", "os_mac" })
        {
            router.Map("proapi", $"/{client}/video/play", call => VideoPlay(call, media));
            router.Map("proapi", $"/{client}/1.0/history", call => Report(call, call.Store.Data.WatchHistory, "time", call.Arg("watch_end") == "1"));
            router.Map("proapi", $"/{client}/2.0/video/subtitle", call => Subtitles(call, media));
        }
        router.Map("local", "/media/file/*", MediaFile, needsSession: false);
        router.Map("local", "/media/video/*", call => Playlist(call), needsSession: false);
        router.Map("local", "/*", call => Forward(call, port), needsSession: false);
    }

    private static object Fail(string error, int errno = 990002) => new { state = false, errno, error };

    private static int Int(string id) => int.TryParse(id, out var v) ? v : 0;

    private static Dictionary<string, PlayRecord> Played(Call call, int channel) =>
        MediaStore.History(channel == 1 ? call.Store.Data.ListenHistory : call.Store.Data.WatchHistory, call.User!.UserId)
            .GroupBy(h => h.FileId).ToDictionary(g => g.Key, g => g.Last());

    /// <summary>An album, a series, a starred list or a single file, in the fields both shelves read.</summary>
    private static JsonObject Item(Call call, FileRecord record, int channel, Dictionary<string, PlayRecord> played)
    {
        var userId = call.User!.UserId;
        var files = record.IsFolder
            ? FilesStore.Descendants(call.Store, userId, record.Id).Where(r => MediaStore.Channel(r) == channel).ToList()
            : new List<FileRecord> { record };
        long? visited = files.Select(f => played.GetValueOrDefault(f.Id)?.Time).Max();
        var item = new JsonObject
        {
            ["id"] = Int(record.Id), ["user_id"] = Int(userId), ["channel_id"] = channel, ["parent_id"] = Int(record.ParentId),
            ["title"] = record.IsFolder ? record.Name : Path.GetFileNameWithoutExtension(record.Name),
            ["cover"] = "", ["created_time"] = files.Select(f => f.Created).DefaultIfEmpty(record.Created).Max(),
            ["updated_time"] = record.Modified, ["is_collection"] = record.IsFolder && record.Star ? 1 : 0,
            ["duration"] = (int)files.Sum(f => MediaStore.Info(f).Duration)
        };
        if (visited != null)
        {
            item[channel == 1 ? "listened_time" : "watched_time"] = visited;
            item["visited_time"] = visited;
        }
        if (record.IsFolder)
        {
            item["files_count"] = files.Count;
        }
        else
        {
            item["file_id"] = record.Id;
            item["file_name"] = record.Name;
            item["file_size"] = record.Size.ToString();
            item["pick_code"] = record.PickCode;
            item["file_type"] = FilesStore.TypeNumber(record.Name);
            item["is_mark"] = record.Star ? 1 : 0;
            if (played.GetValueOrDefault(record.Id) is { } last && MediaStore.Info(record).Duration > 0)
            {
                item["watch_progress"] = (int)Math.Min(100, last.Position * 100 / MediaStore.Info(record).Duration);
            }
        }
        return item;
    }

    private static JsonObject Page(Call call, List<FileRecord> records, int channel)
    {
        var offset = Math.Max(0, call.IntArg("offset", 0));
        var limit = Math.Max(1, call.IntArg("limit", 15));
        lock (call.Store.Lock)
        {
            var played = Played(call, channel);
            var list = new JsonArray(records.Skip(offset).Take(limit).Select(r => (JsonNode)Item(call, r, channel, played)).ToArray());
            return new JsonObject { ["state"] = true, ["errno"] = 0, ["error"] = "", ["data"] = new JsonObject { ["count"] = records.Count, ["list"] = list } };
        }
    }

    /// <summary>
    /// sort 1 lists what was last listened to (audio) or was added last (video, whose history has
    /// recent_watch), sort 2 what was added last; visit_type 2 keeps the items none of whose files
    /// were played, 1 those with a played file.
    /// </summary>
    private static object Shelf(Call call, int channel, int sort, int visitType)
    {
        var userId = call.User!.UserId;
        lock (call.Store.Lock)
        {
            var played = Played(call, channel);
            long LastPlayed(FileRecord r) => MediaStore.FilesOf(call.Store, userId, r, channel).Select(f => played.GetValueOrDefault(f.Id)?.Time ?? 0).DefaultIfEmpty(0).Max();
            long Added(FileRecord r) => MediaStore.FilesOf(call.Store, userId, r, channel).Select(f => f.Created).DefaultIfEmpty(r.Created).Max();
            var items = MediaStore.ShelfItems(call.Store, userId, channel);
            if (visitType == 2 || (channel == 1 && sort == 1))
            {
                items = items.Where(r => (LastPlayed(r) > 0) != (visitType == 2)).ToList();
            }
            else if (visitType == 1)
            {
                items = items.Where(r => LastPlayed(r) > 0).ToList();
            }
            var ordered = channel == 1 && sort == 1
                ? items.OrderByDescending(LastPlayed)
                : items.OrderByDescending(Added).ThenByDescending(r => long.Parse(r.Id));
            return Page(call, ordered.ToList(), channel);
        }
    }

    private static object RecentWatch(Call call)
    {
        var userId = call.User!.UserId;
        lock (call.Store.Lock)
        {
            var files = Played(call, 5).Values.OrderByDescending(h => h.Time)
                .Select(h => FilesStore.Find(call.Store, userId, h.FileId))
                .Where(r => r != null && FilesStore.IsLive(call.Store, userId, r)).Select(r => r!).ToList();
            return Page(call, files, 5);
        }
    }

    private static FileRecord? OwnItem(Call call)
    {
        var userId = call.User!.UserId;
        var record = FilesStore.Find(call.Store, userId, call.Arg("multimedia_id"));
        return record != null && FilesStore.IsLive(call.Store, userId, record) ? record : null;
    }

    private static JsonObject RelatedFile(FileRecord record) => new()
    {
        ["file_id"] = record.Id, ["file_name"] = record.Name, ["file_size"] = record.Size.ToString(), ["pick_code"] = record.PickCode,
        ["file_type"] = FilesStore.TypeNumber(record.Name), ["created_time"] = record.Created, ["is_mark"] = record.Star ? 1 : 0,
        ["iv"] = MediaStore.Channel(record) == 5 ? 1 : 0,
        ["play_long"] = MediaStore.Channel(record) > 0 ? (int)Math.Round(MediaStore.Info(record).Duration) : null
    };

    private static object ListenDetail(Call call)
    {
        var userId = call.User!.UserId;
        lock (call.Store.Lock)
        {
            if (OwnItem(call) is not { } record)
            {
                return Fail("合集不存在", 20130827);
            }
            var played = Played(call, 1);
            var detail = Item(call, record, 1, played);
            detail["description"] = record.Desc;
            detail["files_data"] = new JsonArray(MediaStore.FilesOf(call.Store, userId, record, 1).Select(f => (JsonNode)RelatedFile(f)).ToArray());
            detail["children_data"] = new JsonArray(FilesStore.Children(call.Store, userId, record.Id)
                .Where(c => c.IsFolder && FilesStore.Descendants(call.Store, userId, c.Id).Any(d => MediaStore.Channel(d) == 1))
                .Select(c => (JsonNode)Item(call, c, 1, played)).ToArray());
            return new JsonObject { ["state"] = true, ["errno"] = 0, ["error"] = "", ["data"] = detail };
        }
    }

    private static object WatchDetail(Call call)
    {
        lock (call.Store.Lock)
        {
            return OwnItem(call) is { } record
                ? new JsonObject { ["state"] = true, ["errno"] = 0, ["error"] = "", ["data"] = Item(call, record, 5, Played(call, 5)) }
                : Fail("视频不存在", 20130827);
        }
    }

    /// <summary>The files in a list's folder (or the file itself), sorted by o (file_name, file_size, file_time) and paged.</summary>
    private static object RelateFiles(Call call)
    {
        var userId = call.User!.UserId;
        lock (call.Store.Lock)
        {
            if (OwnItem(call) is not { } record)
            {
                return Fail("合集不存在", 20130827);
            }
            var files = record.IsFolder ? FilesStore.Children(call.Store, userId, record.Id).Where(r => !r.IsFolder).ToList() : new List<FileRecord> { record };
            Func<FileRecord, object> key = call.Arg("o") switch
            {
                "file_size" => r => r.Size,
                "file_time" => r => r.Created * 1_000_000_000L + long.Parse(r.Id),
                _ => r => r.Name
            };
            var sorted = (call.Arg("asc", "1") == "1" ? files.OrderBy(key, Comparer<object>.Default) : files.OrderByDescending(key, Comparer<object>.Default)).ToList();
            var offset = Math.Max(0, call.IntArg("offset", 0));
            var page = sorted.Skip(offset).Take(Math.Max(1, call.IntArg("limit", 50))).ToList();
            return new JsonObject
            {
                ["state"] = true, ["errno"] = 0, ["error"] = "",
                ["data"] = new JsonObject
                {
                    ["count"] = sorted.Count, ["last_file_id"] = page.LastOrDefault()?.Id,
                    ["list"] = new JsonArray(page.Select(f => (JsonNode)RelatedFile(f)).ToArray())
                }
            };
        }
    }

    private static FileRecord? OwnFile(Call call, string pickCode, int channel)
    {
        var found = FilesStore.FindByPickCode(call.Store, pickCode);
        return found is { } f && f.UserId == call.User!.UserId && FilesStore.IsLive(call.Store, f.UserId, f.Record) && MediaStore.Channel(f.Record) == channel
            ? f.Record : null;
    }

    private static object Music(Call call, string media)
    {
        if (OwnFile(call, call.Arg("pick_code"), 1) is not { } record)
        {
            return Fail("音频文件不存在");
        }
        if (record.Size > AudioLimitForNonMembers && call.User!.VipLevel == 0)
        {
            return new { state = false, errno = 911, error = "非VIP用户不能在线播放超过50M的音频文件" };
        }
        var url = $"{media}/file/{record.PickCode}.{record.Extension}";
        return new { state = true, errno = 0, error = "", audio_url = url, url, file_name = record.Name, file_size = record.Size.ToString(), play_long = (int)MediaStore.Info(record).Duration };
    }

    /// <summary>Keeps one history entry per file: the last report's time and position.</summary>
    private static object Report(Call call, Dictionary<string, List<PlayRecord>> map, string positionField, bool finished)
    {
        var channel = map == call.Store.Data.ListenHistory ? 1 : 5;
        if (OwnFile(call, call.Arg("pick_code"), channel) is not { } record)
        {
            return Fail("文件不存在");
        }
        lock (call.Store.Lock)
        {
            var history = MediaStore.History(map, call.User!.UserId);
            history.RemoveAll(h => h.FileId == record.Id);
            history.Add(new PlayRecord { FileId = record.Id, Time = Routes.Now(), Position = long.TryParse(call.Arg(positionField), out var p) ? p : 0, Finished = finished });
        }
        call.Store.Save();
        return new { state = true, errno = 0, error = "" };
    }

    /// <summary>The definitions a video is offered in, best first: up to its own picture height, at least two.</summary>
    private static IEnumerable<(string Id, string Title, string Url)> VideoUrls(FileRecord record, string media)
    {
        var info = MediaStore.Info(record);
        var address = info.IsTransportStream ? $"{media}/video/{record.PickCode}.m3u8" : $"{media}/file/{record.PickCode}.{record.Extension}";
        return Definitions.Where(d => d.MinHeight <= info.Height).Reverse().Select(d => (d.Id, d.Title, $"{address}?definition={d.Id}"));
    }

    private static object VideoInfo(Call call, string media)
    {
        if (OwnFile(call, call.Arg("pick_code"), 5) is not { } record)
        {
            return Fail("视频文件不存在");
        }
        var urls = VideoUrls(record, media).ToList();
        var definitions = new JsonObject();
        urls.ForEach(u => definitions[u.Id] = u.Title);
        return new JsonObject
        {
            ["state"] = true, ["errno"] = 0, ["error"] = "", ["file_id"] = record.Id, ["parent_id"] = record.ParentId, ["file_name"] = record.Name,
            ["file_size"] = record.Size.ToString(), ["sha1"] = record.Sha1, ["pick_code"] = record.PickCode, ["file_status"] = 1,
            ["play_long"] = ((int)MediaStore.Info(record).Duration).ToString(), ["video_url"] = urls[0].Url, ["definition_list"] = definitions
        };
    }

    /// <summary>The request's form field data and the answer's data are m115 texts (Ec115), under the client's key.</summary>
    private static object VideoPlay(Call call, string media)
    {
        var plain = Ec115.M115Decode(call.Arg("data"), out var key);
        if (plain == null)
        {
            return Fail("参数错误");
        }
        var request = JsonNode.Parse(plain);
        if (OwnFile(call, request?["pickcode"]?.ToString() ?? "", 5) is not { } record)
        {
            return Fail("视频文件不存在");
        }
        var answer = new JsonObject
        {
            ["token"] = Ec115.TokenOf(0, plain), ["token_time"] = Routes.Now(), ["user_id"] = call.User!.UserId,
            ["user_def"] = request?["definition"]?.ToString() ?? "1", ["file_status"] = 1,
            ["video_url"] = new JsonArray(VideoUrls(record, media).Select(u => (JsonNode)new JsonObject { ["definition"] = u.Id, ["title"] = u.Title, ["url"] = u.Url }).ToArray())
        };
        var tracks = MediaStore.Info(record).AudioTracks;
        if (tracks.Count > 1)
        {
            answer["multitrack_list"] = new JsonArray(tracks.Select(t => (JsonNode)new JsonObject { ["title"] = t.Title }).ToArray());
        }
        return new { state = true, errno = 0, error = "", data = Ec115.M115Encode(Encoding.UTF8.GetBytes(answer.ToJsonString()), key!) };
    }

    /// <summary>Subtitle files beside the video whose names start with its name.</summary>
    private static object Subtitles(Call call, string media)
    {
        var pickCode = call.Arg("pickcode");
        lock (call.Store.Lock)
        {
            if (OwnFile(call, pickCode, 5) is not { } video)
            {
                return Fail("视频文件不存在");
            }
            var stem = Path.GetFileNameWithoutExtension(video.Name);
            var list = new JsonArray(FilesStore.Children(call.Store, call.User!.UserId, video.ParentId)
                .Where(f => f.Extension is "srt" or "ass" or "ssa" or "vtt" && f.Name.StartsWith(stem, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => (JsonNode)new JsonObject
                {
                    ["sid"] = f.Id, ["title"] = f.Name, ["language"] = "", ["file_id"] = f.Id, ["pick_code"] = f.PickCode, ["sha1"] = f.Sha1,
                    ["url"] = $"{media}/file/{f.PickCode}.{f.Extension}?type={f.Extension}"
                }).ToArray());
            var data = new JsonObject { ["list"] = list };
            if (list.Count > 0)
            {
                data["autoload"] = list[0]!.DeepClone();
            }
            return new JsonObject { ["state"] = true, ["errno"] = 0, ["error"] = "", ["data"] = data };
        }
    }

    private static (FileRecord Record, byte[] Bytes)? MediaOf(Call call)
    {
        var pickCode = Path.GetFileNameWithoutExtension((call.Context.Request.Path.Value ?? "").Split('/').Last());
        var found = FilesStore.FindByPickCode(call.Store, pickCode);
        return found is { } f && FilesStore.IsLive(call.Store, f.UserId, f.Record) && FilesStore.ReadBytes(f.Record) is { } bytes ? (f.Record, bytes) : null;
    }

    private static async Task<object?> MediaFile(Call call)
    {
        if (MediaOf(call) is not { } found)
        {
            call.Context.Response.StatusCode = 404;
            return Fail("文件不存在");
        }
        var (record, bytes) = found;
        if (int.TryParse(call.Arg("audio_track"), out var track))
        {
            bytes = MediaStore.PatchAudioTrack(bytes, MediaStore.Info(record), track);
        }
        var response = call.Context.Response;
        response.ContentType = record.Extension switch
        {
            "mp4" or "m4v" => "video/mp4", "ts" or "m2ts" or "mts" => "video/mp2t", "mkv" => "video/x-matroska", "webm" => "video/webm", "mp3" => "audio/mpeg",
            "wav" => "audio/wav", "flac" => "audio/flac", "m4a" => "audio/mp4", "ogg" => "audio/ogg", "aac" => "audio/aac",
            "srt" or "ass" or "ssa" or "vtt" => "text/plain; charset=utf-8", _ => "application/octet-stream"
        };
        response.Headers.AcceptRanges = "bytes";
        long from = 0, to = bytes.Length - 1;
        var range = call.Context.Request.Headers.Range.ToString();
        if (range.StartsWith("bytes=", StringComparison.Ordinal) && range[6..].Split('-') is [var a, var b] && long.TryParse(a, out from))
        {
            to = long.TryParse(b, out var end) ? Math.Min(end, bytes.Length - 1) : bytes.Length - 1;
            if (from >= bytes.Length || from > to)
            {
                response.StatusCode = 416;
                response.Headers.ContentRange = $"bytes */{bytes.Length}";
                return null;
            }
            response.StatusCode = 206;
            response.Headers.ContentRange = $"bytes {from}-{to}/{bytes.Length}";
        }
        response.ContentLength = to - from + 1;
        await response.Body.WriteAsync(bytes.AsMemory((int)from, (int)(to - from + 1)));
        return null;
    }

    private static async Task<object?> Playlist(Call call)
    {
        if (MediaOf(call) is not { } found)
        {
            call.Context.Response.StatusCode = 404;
            return Fail("文件不存在");
        }
        var record = found.Record;
        var duration = MediaStore.Info(record).Duration;
        var text = "#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-PLAYLIST-TYPE:VOD\n" +
                   $"#EXT-X-TARGETDURATION:{(int)Math.Ceiling(duration)}\n#EXT-X-MEDIA-SEQUENCE:0\n" +
                   FormattableString.Invariant($"#EXTINF:{duration:F3},\n/media/file/{record.PickCode}.{record.Extension}{call.Context.Request.QueryString}\n") +
                   "#EXT-X-ENDLIST\n";
        call.Context.Response.ContentType = "application/vnd.apple.mpegurl";
        await call.Context.Response.WriteAsync(text);
        return null;
    }

    /// <summary>Passes a proxied request for another loopback port on; anything else on this address is unknown.</summary>
    private static async Task<object?> Forward(Call call, int ownPort)
    {
        var request = call.Context.Request;
        if (request.Host.Port is not { } port || port == ownPort)
        {
            Console.WriteLine($"[stand-in] no handler: {request.Method} local {request.Path}{request.QueryString}");
            call.Context.Response.StatusCode = 404;
            return Fail("no such endpoint", 404);
        }
        var message = new HttpRequestMessage(new HttpMethod(request.Method), $"http://127.0.0.1:{port}{request.Path}{request.QueryString}");
        if (request.Headers.Range.Count > 0)
        {
            message.Headers.TryAddWithoutValidation("Range", request.Headers.Range.ToString());
        }
        using var answer = await Loopback.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, call.Context.RequestAborted);
        var response = call.Context.Response;
        response.StatusCode = (int)answer.StatusCode;
        foreach (var header in answer.Headers.Concat(answer.Content.Headers).Where(h => h.Key is not ("Transfer-Encoding" or "Connection" or "Server" or "Date")))
        {
            response.Headers[header.Key] = header.Value.ToArray();
        }
        await answer.Content.CopyToAsync(response.Body, call.Context.RequestAborted);
        return null;
    }
}
