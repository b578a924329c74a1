using Talrovik.Core.Media.Video;
using Xunit;

namespace Talrovik.Tests;

public class M3U8ParserTests
{
    [Fact]
    public void MasterPlaylistStreamsAreSortedByBandwidthWithTheirUrls()
    {
        var text = "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=2000000,RESOLUTION=1280x720\nhd.m3u8\n" +
                   "#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360\nsd.m3u8\n";

        var playlist = M3U8Parser.Parse(text, "https://cdn.example/v/");

        Assert.True(playlist.IsMasterPlaylist);
        Assert.Equal(new[] { "sd.m3u8", "hd.m3u8" }, playlist.Streams.Select(s => s.Url));
        Assert.Equal(720, playlist.Streams[1].Height);
    }

    [Fact]
    public void MediaPlaylistSegmentsCarryDurationAndSequenceWithOrWithoutATitle()
    {
        var text = "#EXTM3U\n#EXT-X-TARGETDURATION:10\n#EXT-X-MEDIA-SEQUENCE:5\n" +
                   "#EXTINF:9.5,\na.ts\n#EXTINF:4,Segment two\nb.ts\n#EXT-X-ENDLIST\n";

        var playlist = M3U8Parser.Parse(text, "https://cdn.example/v/");

        Assert.False(playlist.IsLive);
        Assert.Equal(2, playlist.Segments.Count);
        Assert.Equal(9.5, playlist.Segments[0].Duration);
        Assert.Equal(6, playlist.Segments[1].Sequence);
    }

    [Fact]
    public void ARewrittenMediaPlaylistKeepsKeyAndMapTagsAndWritesDotDecimalsInAnyCulture()
    {
        var text = "#EXTM3U\n#EXT-X-TARGETDURATION:10\n#EXT-X-MAP:URI=\"init.mp4\"\n" +
                   "#EXT-X-KEY:METHOD=AES-128,URI=\"key.bin\"\n#EXTINF:9.5,\na.m4s\n#EXTINF:4,\nb.m4s\n#EXT-X-ENDLIST\n";
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var lines = M3U8Parser.Rewrite(M3U8Parser.Parse(text, "https://cdn.example/v/"), "http://127.0.0.1:9").Split('\n', StringSplitOptions.TrimEntries);
            Assert.Equal("#EXT-X-MAP:URI=\"http://127.0.0.1:9/proxy/aHR0cHM6Ly9jZG4uZXhhbXBsZS92L2luaXQubXA0\"", lines[3]);
            Assert.Equal("https://cdn.example/v/key.bin", M3U8Parser.DecodeProxyUrl(lines[4].Split("/proxy/")[1].TrimEnd('"')));
            Assert.Equal(new[] { "#EXTINF:9.500,", "#EXTINF:4.000," }, lines.Where(l => l.StartsWith("#EXTINF")));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }
}
