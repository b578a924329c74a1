/*
 * Parses HLS playlist text into an M3U8Playlist and writes it back out with every stream, segment
 * and key or map URI sent through a proxy address. Parse checks for the #EXTM3U header, then
 * chooses master or media parsing by whether any #EXT-X-STREAM-INF tag appears anywhere in the
 * text. Master parsing collects variant streams sorted by bandwidth. Media parsing collects
 * segments with their duration, sequence number and the key or map tags just before them. Rewrite
 * rebuilds the text from that object, turning each URL into absolute form and then into unpadded
 * URL-safe Base64 under proxyBaseUrl/proxy/, which DecodeProxyUrl turns back into the URL.
 */
using System.Text.RegularExpressions;
using System.Text;

namespace Talrovik.Core.Media.Video;

/// <summary>
/// M3U8播放列表解析器
/// </summary>
public class M3U8Parser
{
    /// <summary>
    /// 解析M3U8文件
    /// </summary>
    /// <param name="content">M3U8文件内容</param>
    /// <param name="baseUrl">基础URL（用于补全相对路径）</param>
    /// <returns>解析后的播放列表</returns>
    public static M3U8Playlist Parse(string content, string baseUrl)
    {
        // Validity is a plain substring test, so the header can appear anywhere in the text, not
        // only on the first line.
        var playlist = new M3U8Playlist
        {
            BaseUrl = baseUrl,
            IsValid = content.Contains("#EXTM3U")
        };

        if (!playlist.IsValid)
        {
            // An invalid playlist comes back with empty Streams and Segments and IsLive still at
            // its default of true.
            return playlist;
        }

        // Splitting on both CR and LF with RemoveEmptyEntries handles LF and CRLF endings and
        // drops blank lines. This lets the master parser treat the very next array element as the
        // variant URL.
        var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // 判断是主播放列表还是媒体播放列表
        playlist.IsMasterPlaylist = content.Contains("#EXT-X-STREAM-INF");

        // Exactly one of the two parsers runs, so a playlist object holds either Streams or
        // Segments, never both.
        if (playlist.IsMasterPlaylist)
        {
            ParseMasterPlaylist(lines, playlist);
        }
        else
        {
            ParseMediaPlaylist(lines, playlist);
        }

        return playlist;
    }

    /// <summary>
    /// 解析主播放列表（多码率）
    /// </summary>
    private static void ParseMasterPlaylist(string[] lines, M3U8Playlist playlist)
    {
        // The index is advanced inside the loop as well, so it uses a for loop rather than
        // foreach.
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();

            // Lines other than STREAM-INF, including comments and media tags, are ignored here.
            if (line.StartsWith("#EXT-X-STREAM-INF:"))
            {
                var streamInfo = new StreamInfo();

                // 解析带宽
                var bandwidthMatch = Regex.Match(line, @"BANDWIDTH=(\d+)");
                if (bandwidthMatch.Success)
                {
                    // A stream without BANDWIDTH keeps 0, and one without RESOLUTION keeps 0x0.
                    streamInfo.Bandwidth = long.Parse(bandwidthMatch.Groups[1].Value);
                }

                // 解析分辨率
                var resolutionMatch = Regex.Match(line, @"RESOLUTION=(\d+)x(\d+)");
                if (resolutionMatch.Success)
                {
                    streamInfo.Width = int.Parse(resolutionMatch.Groups[1].Value);
                    streamInfo.Height = int.Parse(resolutionMatch.Groups[2].Value);
                }

                // 下一行是URL
                if (i + 1 < lines.Length)
                {
                    // The line right after the tag is taken as the URL without checking that it is
                    // not itself a tag. Incrementing i stops it from being read again as a new
                    // line.
                    streamInfo.Url = lines[i + 1].Trim();
                    i++; // 跳过URL行
                }

                // A tag on the last line is still added, with an empty Url.
                playlist.Streams.Add(streamInfo);
            }
        }

        // 按带宽排序
        playlist.Streams = playlist.Streams.OrderBy(s => s.Bandwidth).ToList();
    }

    /// <summary>
    /// 解析媒体播放列表（TS分段）
    /// </summary>
    private static void ParseMediaPlaylist(string[] lines, M3U8Playlist playlist)
    {
        // These values build up across tag lines and apply to the next URI line, then are reset
        // once that segment is added.
        double currentDuration = 0;
        var currentTags = new List<string>();

        foreach (var line in lines)
        {
            var trimmed = line.Trim();

            // 解析播放列表信息
            if (trimmed.StartsWith("#EXT-X-TARGETDURATION:"))
            {
                var durationStr = trimmed.Substring("#EXT-X-TARGETDURATION:".Length);
                playlist.TargetDuration = double.Parse(durationStr);
            }
            else if (trimmed.StartsWith("#EXT-X-MEDIA-SEQUENCE:"))
            {
                var seqStr = trimmed.Substring("#EXT-X-MEDIA-SEQUENCE:".Length);
                playlist.MediaSequence = int.Parse(seqStr);
            }
            // 解析分段信息
            else if (trimmed.StartsWith("#EXTINF:"))
            {
                // The duration ends at the comma; a title may follow it.
                var durationStr = trimmed.Substring("#EXTINF:".Length).Split(',')[0];
                // Only the text before the first comma is parsed, using invariant culture:
                // "#EXTINF:9.009,intro" gives 9.009. An unparseable value throws out of Parse.
                currentDuration = double.Parse(durationStr, System.Globalization.CultureInfo.InvariantCulture);
            }
            // 密钥和初始化分段标签随其后的分段保留
            else if (trimmed.StartsWith("#EXT-X-KEY:") || trimmed.StartsWith("#EXT-X-MAP:"))
            {
                // Key and map tags are stored as whole lines so that Rewrite can later rewrite the
                // URI attribute inside them.
                currentTags.Add(trimmed);
            }
            // 解析分段URL（非注释行且不为空）
            else if (!trimmed.StartsWith("#") && !string.IsNullOrWhiteSpace(trimmed))
            {
                // Sequence uses the MEDIA-SEQUENCE value seen so far plus the count of earlier
                // segments. With MEDIA-SEQUENCE 100, the third segment gets 102.
                playlist.Segments.Add(new SegmentInfo
                {
                    Url = trimmed,
                    Duration = currentDuration,
                    Sequence = playlist.MediaSequence + playlist.Segments.Count,
                    Tags = currentTags
                });
                // A fresh list is made instead of clearing the old one, because the segment just
                // added keeps a reference to the old list.
                currentTags = new List<string>();
                currentDuration = 0;
            }
            // 检测结束标记
            else if (trimmed.StartsWith("#EXT-X-ENDLIST"))
            {
                // IsLive starts as true, so only an ENDLIST tag marks the playlist as finished
                // (VOD).
                playlist.IsLive = false;
            }
        }
    }

    /// <summary>
    /// 改写M3U8内容（将相对路径改为代理路径）
    /// </summary>
    /// <param name="playlist">播放列表</param>
    /// <param name="proxyBaseUrl">代理基础URL</param>
    /// <returns>改写后的内容</returns>
    public static string Rewrite(M3U8Playlist playlist, string proxyBaseUrl)
    {
        // The output is a new playlist built from the parsed fields, so any tag not stored on the
        // object is dropped.
        var sb = new StringBuilder();
        sb.AppendLine("#EXTM3U");

        if (playlist.IsMasterPlaylist)
        {
            // 改写主播放列表
            foreach (var stream in playlist.Streams)
            {
                // RESOLUTION is always written, so a stream parsed without one comes out as 0x0.
                sb.AppendLine($"#EXT-X-STREAM-INF:BANDWIDTH={stream.Bandwidth},RESOLUTION={stream.Width}x{stream.Height}");
                var proxyUrl = ConvertToProxyUrl(stream.Url, playlist.BaseUrl, proxyBaseUrl);
                sb.AppendLine(proxyUrl);
            }
        }
        else
        {
            // 改写媒体播放列表
            if (playlist.TargetDuration > 0)
            {
                // The cast drops the fraction, so 6.5 is written as 6.
                sb.AppendLine($"#EXT-X-TARGETDURATION:{(int)playlist.TargetDuration}");
            }
            // A sequence of 0 is left out, which is the same as the HLS default.
            if (playlist.MediaSequence > 0)
            {
                sb.AppendLine($"#EXT-X-MEDIA-SEQUENCE:{playlist.MediaSequence}");
            }

            sb.AppendLine("#EXT-X-VERSION:3");

            foreach (var segment in playlist.Segments)
            {
                foreach (var tag in segment.Tags)
                {
                    // Only the quoted URI value is replaced through the proxy conversion. All
                    // other attributes of the key or map tag are kept as they are.
                    sb.AppendLine(Regex.Replace(tag, "URI=\"([^\"]*)\"", m => $"URI=\"{ConvertToProxyUrl(m.Groups[1].Value, playlist.BaseUrl, proxyBaseUrl)}\""));
                }
                // FormattableString.Invariant always writes a dot as the decimal separator. F3
                // pads or rounds to three places, so 10 becomes "#EXTINF:10.000,".
                sb.AppendLine(FormattableString.Invariant($"#EXTINF:{segment.Duration:F3},"));
                var proxyUrl = ConvertToProxyUrl(segment.Url, playlist.BaseUrl, proxyBaseUrl);
                sb.AppendLine(proxyUrl);
            }

            // ENDLIST is written back only for playlists that had it, so live playlists stay
            // open-ended for players.
            if (!playlist.IsLive)
            {
                sb.AppendLine("#EXT-X-ENDLIST");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// 将URL转换为代理URL（构造绝对URL并编码）
    /// </summary>
    private static string ConvertToProxyUrl(string url, string baseUrl, string proxyBaseUrl)
    {
        // 构造绝对URL
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
        {
            var absoluteUrl = new Uri(new Uri(baseUrl), url);
            url = absoluteUrl.ToString();
        }

        // Base64编码（URL安全）- 同时替换所有URL不安全的字符
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(url))
            .Replace('+', '-')
            .Replace('/', '_')
            .Replace("=", "");

        // The Base64 of the UTF-8 URL has '+' changed to '-', '/' changed to '_', and its trailing
        // '=' padding removed, so it can sit in a single path segment.
        return $"{proxyBaseUrl}/proxy/{encoded}";
    }

    /// <summary>
    /// 解码代理URL
    /// </summary>
    public static string? DecodeProxyUrl(string encodedUrl)
    {
        // Any failure, such as bad Base64 characters or a null argument, gives null instead of an
        // exception.
        try
        {
            // URL安全解码 - 还原所有替换的字符
            var decoded = encodedUrl
                .Replace('-', '+')
                .Replace('_', '/');

            // 补充缺失的padding
            var padding = (4 - decoded.Length % 4) % 4;
            // Padding is restored from the length: 10 characters needs (4 - 2) % 4 = 2 '=' signs,
            // and 8 characters needs none.
            decoded += new string('=', padding);

            // The character swaps run before FromBase64String, reversing the encoding done in
            // ConvertToProxyUrl.
            var bytes = Convert.FromBase64String(decoded);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// M3U8播放列表
/// </summary>
public class M3U8Playlist
{
    /// <summary>
    /// 是否有效
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// 是否是主播放列表（多码率）
    /// </summary>
    public bool IsMasterPlaylist { get; set; }

    /// <summary>
    /// 基础URL
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// 多码率流列表
    /// </summary>
    public List<StreamInfo> Streams { get; set; } = new();

    /// <summary>
    /// 分段列表
    /// </summary>
    public List<SegmentInfo> Segments { get; set; } = new();

    /// <summary>
    /// 目标时长
    /// </summary>
    public double TargetDuration { get; set; }

    /// <summary>
    /// 媒体序列号
    /// </summary>
    public int MediaSequence { get; set; }

    /// <summary>
    /// 是否是直播流
    /// </summary>
    public bool IsLive { get; set; } = true;
}

/// <summary>
/// 流信息（多码率）
/// </summary>
public class StreamInfo
{
    /// <summary>
    /// 带宽（比特/秒）
    /// </summary>
    public long Bandwidth { get; set; }

    /// <summary>
    /// 分辨率宽度
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// 分辨率高度
    /// </summary>
    public int Height { get; set; }

    /// <summary>
    /// 码率名称
    /// </summary>
    public string QualityName => Height switch
    {
        >= 2160 => "4K",
        >= 1080 => "1080P",
        >= 720 => "720P",
        >= 480 => "480P",
        >= 360 => "360P",
        _ => "标清"
    };

    /// <summary>
    /// 播放列表URL
    /// </summary>
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// 分段信息
/// </summary>
public class SegmentInfo
{
    /// <summary>
    /// 分段URL
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// 时长（秒）
    /// </summary>
    public double Duration { get; set; }

    /// <summary>
    /// 序列号
    /// </summary>
    public int Sequence { get; set; }

    /// <summary>
    /// 分段前的密钥（EXT-X-KEY）和初始化分段（EXT-X-MAP）标签
    /// </summary>
    public List<string> Tags { get; set; } = new();
}
