// Stand-in cloud server: what the listen and watch endpoints answer from (MediaRoutes). Audio and
// video are the user's own files in FilesStore (category MUS and AVI); nothing is kept beside them
// except each user's listening and watching history. Helpers:
//   Channel(record)                 1 audio, 5 video, 0 anything else (the channel ids the client sends)
//   ShelfItems(store, userId, ch)   what a shelf lists: every folder that holds files of the channel
//                                   directly (an album or a series), and the root's own files of it
//   Collections(store, userId, ch)  the user's own lists: his starred folders with files of the channel below
//   Info(record)                    duration, picture size, audio tracks (MP4), read from the file itself
//   PatchAudioTrack(bytes, info, n) the bytes with only the n-th audio track marked enabled (MP4)
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

namespace CloudServer;

public sealed class PlayRecord
{
    public string FileId { get; set; } = "";
    /// <summary>Unix seconds of the last report.</summary>
    public long Time { get; set; }
    /// <summary>Seconds into the file.</summary>
    public long Position { get; set; }
    public bool Finished { get; set; }
}

public sealed partial class StoreData
{
    public Dictionary<string, List<PlayRecord>> ListenHistory { get; set; } = new();
    public Dictionary<string, List<PlayRecord>> WatchHistory { get; set; } = new();
}

public sealed class MediaInfo
{
    public double Duration { get; set; }
    public int Height { get; set; }
    public bool IsTransportStream { get; set; }
    /// <summary>Per audio track of an MP4: where its tkhd flags byte is, and its name.</summary>
    public List<(int FlagsOffset, string Title)> AudioTracks { get; } = new();
}

public static class MediaStore
{
    private static readonly ConcurrentDictionary<string, MediaInfo> Infos = new();

    /// <summary>MPEG-TS files named .m2ts or .mts count as video too, as the client takes them.</summary>
    public static int Channel(FileRecord record) => record.IsFolder ? 0 : FilesStore.Category(record.Name) switch
    {
        "MUS" => 1,
        "AVI" => 5,
        _ when record.Extension is "m2ts" or "mts" => 5,
        _ => 0
    };

    /// <summary>Call under the store lock.</summary>
    public static List<PlayRecord> History(Dictionary<string, List<PlayRecord>> map, string userId)
    {
        if (!map.TryGetValue(userId, out var list))
        {
            map[userId] = list = new List<PlayRecord>();
        }
        return list;
    }

    public static List<FileRecord> ShelfItems(Store store, string userId, int channel)
    {
        lock (store.Lock)
        {
            var all = FilesStore.Descendants(store, userId, "0");
            var media = all.Where(r => Channel(r) == channel).ToList();
            var folders = media.Select(m => m.ParentId).Where(id => id != "0").Distinct().Select(id => all.First(r => r.Id == id));
            return folders.Concat(media.Where(m => m.ParentId == "0")).ToList();
        }
    }

    public static List<FileRecord> Collections(Store store, string userId, int channel)
    {
        lock (store.Lock)
        {
            return FilesStore.Descendants(store, userId, "0")
                .Where(r => r.IsFolder && r.Star && FilesStore.Descendants(store, userId, r.Id).Any(d => Channel(d) == channel)).ToList();
        }
    }

    /// <summary>The files of the channel an item stands for: a folder's own, or the file itself.</summary>
    public static List<FileRecord> FilesOf(Store store, string userId, FileRecord item, int channel) =>
        item.IsFolder ? FilesStore.Children(store, userId, item.Id).Where(r => Channel(r) == channel).ToList() : new List<FileRecord> { item };

    public static MediaInfo Info(FileRecord record) => Infos.GetOrAdd(record.Sha1, _ =>
    {
        var info = new MediaInfo();
        var bytes = FilesStore.ReadBytes(record) ?? Array.Empty<byte>();
        try
        {
            if (bytes.Length > 44 && Ascii(bytes, 0, 4) == "RIFF" && Ascii(bytes, 8, 4) == "WAVE")
            {
                ReadWave(bytes, info);
            }
            else if (bytes.Length > 188 && bytes[0] == 0x47 && bytes[188] == 0x47)
            {
                info.IsTransportStream = true;
                info.Duration = TransportStreamDuration(bytes);
            }
            else if (bytes.Length > 8 && Ascii(bytes, 4, 4) == "ftyp")
            {
                ReadBoxes(bytes, 0, bytes.Length, info);
            }
            else
            {
                info.Duration = Mp3Duration(bytes);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            // A file the readers do not understand has no known duration.
        }
        return info;
    });

    private static string Ascii(byte[] b, int at, int n) => at + n <= b.Length ? Encoding.ASCII.GetString(b, at, n) : "";

    private static void ReadWave(byte[] b, MediaInfo info)
    {
        int byteRate = 0;
        for (var at = 12; at + 8 <= b.Length;)
        {
            var size = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at + 4));
            if (Ascii(b, at, 4) == "fmt ")
            {
                byteRate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at + 16));
            }
            else if (Ascii(b, at, 4) == "data" && byteRate > 0)
            {
                info.Duration = Math.Min(size, b.Length - at - 8) / (double)byteRate;
                return;
            }
            at += 8 + size + (size & 1);
        }
    }

    /// <summary>
    /// The first frame after any ID3v2 tag: its Xing/Info frame count when it has one, otherwise its
    /// bit rate taken as constant.
    /// </summary>
    private static double Mp3Duration(byte[] b)
    {
        var at = Ascii(b, 0, 3) == "ID3" ? 10 + ((b[6] & 0x7f) << 21 | (b[7] & 0x7f) << 14 | (b[8] & 0x7f) << 7 | (b[9] & 0x7f)) : 0;
        for (; at + 4 < b.Length; at++)
        {
            if (b[at] == 0xFF && (b[at + 1] & 0xE6) == 0xE2)
            {
                var mpeg1 = (b[at + 1] & 0x08) != 0;
                int[] rates = mpeg1 ? new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 } : new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
                var sampleRate = (mpeg1 ? new[] { 44100, 48000, 32000, 0 } : new[] { 22050, 24000, 16000, 0 })[(b[at + 2] >> 2) & 3] / ((b[at + 1] & 0x18) == 0 ? 2 : 1);
                var tag = Encoding.ASCII.GetString(b, at, Math.Min(64, b.Length - at));
                var xing = Math.Max(tag.IndexOf("Xing", StringComparison.Ordinal), tag.IndexOf("Info", StringComparison.Ordinal));
                if (xing > 0 && sampleRate > 0 && (b[at + xing + 7] & 1) != 0)
                {
                    return BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at + xing + 8)) * (mpeg1 ? 1152.0 : 576.0) / sampleRate;
                }
                var index = b[at + 2] >> 4;
                return index is > 0 and < 15 ? (b.Length - at) * 8.0 / (rates[index] * 1000) : 0;
            }
        }
        return 0;
    }

    private static double TransportStreamDuration(byte[] b)
    {
        long? first = null, last = null;
        for (var p = 0; p + 188 <= b.Length; p += 188)
        {
            if (Pts(b, p) is { } pts)
            {
                first ??= pts;
                last = Math.Max(last ?? pts, pts);
            }
        }
        return first != null && last != null ? (last.Value - first.Value) / 90000.0 : 0;
    }

    private static long? Pts(byte[] b, int p)
    {
        if (b[p] != 0x47 || (b[p + 1] & 0x40) == 0)
        {
            return null;
        }
        var o = p + 4 + (((b[p + 3] >> 4) & 2) != 0 ? 1 + b[p + 4] : 0);
        if (o + 14 > p + 188 || b[o] != 0 || b[o + 1] != 0 || b[o + 2] != 1 || b[o + 3] < 0xC0 || (b[o + 7] & 0x80) == 0)
        {
            return null;
        }
        return (long)((b[o + 9] >> 1) & 7) << 30 | (long)b[o + 10] << 22 | (long)(b[o + 11] >> 1) << 15 | (long)b[o + 12] << 7 | (long)(b[o + 13] >> 1);
    }

    /// <summary>Walks moov: mvhd gives the duration, each trak's tkhd and hdlr its kind and size.</summary>
    private static void ReadBoxes(byte[] b, int start, int end, MediaInfo info, TrackScan? track = null)
    {
        for (var at = start; at + 8 <= end;)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
            var header = 8;
            if (size == 1)
            {
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(at + 8));
                header = 16;
            }
            else if (size == 0)
            {
                size = end - at;
            }
            if (size < header || at + size > end)
            {
                return;
            }
            var type = Ascii(b, at + 4, 4);
            var data = at + header;
            var boxEnd = (int)(at + size);
            switch (type)
            {
                case "moov" or "mdia" or "udta":
                    ReadBoxes(b, data, boxEnd, info, track);
                    break;
                case "trak":
                    var scan = new TrackScan();
                    ReadBoxes(b, data, boxEnd, info, scan);
                    if (scan.Handler == "soun")
                    {
                        info.AudioTracks.Add((scan.FlagsOffset, scan.Name ?? $"音轨{info.AudioTracks.Count + 1}"));
                    }
                    else if (scan.Handler == "vide")
                    {
                        info.Height = Math.Max(info.Height, scan.Height);
                    }
                    break;
                case "mvhd":
                    var v1 = b[data] == 1;
                    var timescale = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(data + (v1 ? 20 : 12)));
                    var duration = v1 ? (double)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(data + 24)) : BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(data + 16));
                    info.Duration = timescale > 0 ? duration / timescale : 0;
                    break;
                case "tkhd" when track != null:
                    track.FlagsOffset = data + 3;
                    track.Height = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(data + (b[data] == 1 ? 92 : 80))) >> 16;
                    break;
                case "hdlr" when track != null:
                    track.Handler = Ascii(b, data + 8, 4);
                    break;
                case "name" when track != null:
                    track.Name = Encoding.UTF8.GetString(b, data, boxEnd - data).TrimEnd('\0');
                    break;
            }
            at = boxEnd;
        }
    }

    private sealed class TrackScan
    {
        public int FlagsOffset { get; set; }
        public int Height { get; set; }
        public string Handler { get; set; } = "";
        public string? Name { get; set; }
    }

    /// <summary>A copy of the file in which only audio track n (0-based) is enabled, as a player picks the enabled one.</summary>
    public static byte[] PatchAudioTrack(byte[] bytes, MediaInfo info, int n)
    {
        if (n < 0 || n >= info.AudioTracks.Count)
        {
            return bytes;
        }
        var copy = (byte[])bytes.Clone();
        for (var i = 0; i < info.AudioTracks.Count; i++)
        {
            var at = info.AudioTracks[i].FlagsOffset;
            copy[at] = (byte)(i == n ? copy[at] | 1 : copy[at] & ~1);
        }
        return copy;
    }
}
