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
}
