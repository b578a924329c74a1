/*
 * Scans clipboard text for one downloadable link by trying five regular expressions in a fixed
 * order: full share URLs, "/?sw" share codes, magnet links, ed2k links, and HTTP links ending in
 * an archive or installer extension. The first pattern that matches anywhere in the text wins. Its
 * result is packed into a LinkInfo, logged, raised through the LinkDetected event and returned.
 * Text with no match yields null and raises no event. LinkInfo also maps its LinkType to the
 * display name and action hint for the user, and LinkDetectedEventArgs carries it to subscribers.
 */
using System;
using System.Text.RegularExpressions;

namespace Talrovik.Services
{
    /// <summary>
    /// 剪贴板链接识别和处理服务
    /// </summary>
    public class ClipboardLinkHandler
    {
        // 115分享链接正则表达式: https://115.com/s/sw开头的字符串
        // 匹配格式: https://115.com/s/sw1234567890abcdef 或 https://115cdn.com/s/sw1234567890abcdef
        // 带密码格式: https://115.com/s/sw1234567890abcdef?password=1234
        private static readonly Regex ShareLinkPattern = new(
            @"https?://(?:www\.)?(?:115|115cdn)\.com/s/(sw[\w\d]+)(?:\?password=([\w\d]+))?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 115分享口令正则表达式: /?sw开头的字符串+空格+密码
        // 匹配格式: /?swiatbh3kbr4- 或 /?swiatbh3kbr4- 2222
        // 其中 swiatbh3kbr4 是分享码，密码可选（可能有减号或空格分隔）
        private static readonly Regex ShareCodePattern = new(
            @"/\?(\bsw[\w\d]+)(?:[-\s]+([\w\d]+))?/?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 磁力链接正则表达式: magnet:?xt=urn:btih:开头
        // 匹配格式: magnet:?xt=urn:btih:HASH&dn=NAME
        private static readonly Regex MagnetLinkPattern = new(
            @"magnet:\?xt=urn:btih:[\w\d]{32,40}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // ed2k链接正则表达式: ed2k://|file|开头
        // 匹配格式: ed2k://|file|NAME|SIZE|HASH|/
        private static readonly Regex Ed2kLinkPattern = new(
            @"ed2k://\|file\|[^\|]+\|[\d]+\|[\w\d]{32}\|",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // HTTP/HTTPS下载链接正则表达式
        // 匹配常见的下载文件链接格式
        private static readonly Regex HttpLinkPattern = new(
            @"https?://[\w\d\-\._~:/?#\[\]@!$&'()*+,;=%]+\.(?:zip|rar|7z|tar|gz|iso|exe|dmg|pkg|torrent)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// 链接检测到时触发的事件
        /// </summary>
        public event EventHandler<LinkDetectedEventArgs>? LinkDetected;

        /// <summary>
        /// 处理剪贴板文本内容，识别链接
        /// </summary>
        /// <param name="text">剪贴板文本</param>
        /// <returns>识别到的链接信息，如果没有识别到则返回null</returns>
        public LinkInfo? ProcessClipboardText(string text)
        {
            // Null, empty or whitespace-only text returns null before any pattern runs, so no
            // event fires.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // 首先尝试识别 115 文件分享链接（完整URL格式）
            var shareMatch = ShareLinkPattern.Match(text);
            // Checked before the share-code pattern, so a full URL keeps its own text as Url
            // instead of being rebuilt. Group 1 is the "sw..." code and group 2 the optional
            // password, e.g. ".../s/swab12?password=9x" gives code "swab12" and password "9x".
            if (shareMatch.Success)
            {
                var linkInfo = new LinkInfo
                {
                    Type = LinkType.Share115,
                    Url = shareMatch.Value,
                    ShareCode = shareMatch.Groups[1].Value,
                    Password = shareMatch.Groups.Count > 2 && shareMatch.Groups[2].Success 
                        ? shareMatch.Groups[2].Value 
                        : null,
                    OriginalText = text
                };

                Helpers.LogHelper.LogInfo($"检测到115分享链接: {linkInfo.ShareCode}");
                OnLinkDetected(linkInfo);
                return linkInfo;
            }

            // 尝试识别 115 分享口令（sw开头的字符串格式）
            var codeMatch = ShareCodePattern.Match(text);
            // The code pattern needs the "/?" in front, so ordinary words beginning with "sw"
            // (also in a magnet name or an HTTP path) are no share codes.
            if (codeMatch.Success && codeMatch.Groups[1].Success)
            {
                string shareCode = codeMatch.Groups[1].Value;
                // A code followed by "-" and/or whitespace and more word characters takes that tail
                // as the password, e.g. "/?sw12ab- 2222" gives code "sw12ab" and password "2222".
                string? password = codeMatch.Groups.Count > 2 && codeMatch.Groups[2].Success 
                    ? codeMatch.Groups[2].Value 
                    : null;

                // 构建标准格式的URL
                string shareLink = $"https://115.com/s/{shareCode}";
                
                // The Url is rebuilt in the standard share URL form from the code alone; the
                // password is kept only in Password, not in the Url.
                var linkInfo = new LinkInfo
                {
                    Type = LinkType.Share115,
                    Url = shareLink,
                    ShareCode = shareCode,
                    Password = password,
                    OriginalText = text
                };

                // The password itself is masked in the log; only whether one was found is shown.
                Helpers.LogHelper.LogInfo($"检测到115分享口令: {linkInfo.ShareCode}" + 
                    (password != null ? " (密码: ***)" : ""));
                OnLinkDetected(linkInfo);
                return linkInfo;
            }

            // 尝试识别磁力链接
            var magnetMatch = MagnetLinkPattern.Match(text);
            // The match stops right after the hash, so any "&dn=" name or tracker parameters are
            // left out of Url, while OriginalText keeps the full clipboard text. The hash may be
            // 32 to 40 word characters, so both common hash lengths fit.
            if (magnetMatch.Success)
            {
                var linkInfo = new LinkInfo
                {
                    Type = LinkType.Magnet,
                    Url = magnetMatch.Value,
                    OriginalText = text
                };

                // Shortened to at most 50 characters for the log; Math.Min keeps Substring in
                // range for shorter values.
                Helpers.LogHelper.LogInfo($"检测到磁力链接: {linkInfo.Url.Substring(0, Math.Min(50, linkInfo.Url.Length))}...");
                OnLinkDetected(linkInfo);
                return linkInfo;
            }

            // 尝试识别ed2k链接
            var ed2kMatch = Ed2kLinkPattern.Match(text);
            // The match ends at the "|" after the 32-character hash, so the trailing "/" of the
            // usual form is not part of Url.
            if (ed2kMatch.Success)
            {
                var linkInfo = new LinkInfo
                {
                    Type = LinkType.Ed2k,
                    Url = ed2kMatch.Value,
                    OriginalText = text
                };

                Helpers.LogHelper.LogInfo($"检测到电驴链接");
                OnLinkDetected(linkInfo);
                return linkInfo;
            }

            // 尝试识别HTTP/HTTPS下载链接
            var httpMatch = HttpLinkPattern.Match(text);
            if (httpMatch.Success)
            {
                var linkInfo = new LinkInfo
                {
                    Type = LinkType.HttpDownload,
                    Url = httpMatch.Value,
                    OriginalText = text
                };

                Helpers.LogHelper.LogInfo($"检测到HTTP下载链接: {linkInfo.Url}");
                OnLinkDetected(linkInfo);
                return linkInfo;
            }

            // Nothing matched, so no event is raised.
            return null;
        }


        /// <summary>
        /// 触发链接检测事件
        /// </summary>
        private void OnLinkDetected(LinkInfo linkInfo)
        {
            // Subscribers run synchronously, before ProcessClipboardText returns its result; with
            // no subscribers the null-conditional skips the call.
            LinkDetected?.Invoke(this, new LinkDetectedEventArgs { LinkInfo = linkInfo });
        }
    }

    /// <summary>
    /// 链接信息
    /// </summary>
    public class LinkInfo
    {
        /// <summary>
        /// 链接类型
        /// </summary>
        public LinkType Type { get; set; }

        /// <summary>
        /// 链接URL（或磁力链接/电驴链接内容）
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// 分享码（仅115分享链接）
        /// </summary>
        public string? ShareCode { get; set; }

        /// <summary>
        /// 提取密码（仅115分享链接）
        /// </summary>
        public string? Password { get; set; }

        /// <summary>
        /// 原始文本
        /// </summary>
        public string OriginalText { get; set; } = string.Empty;

        /// <summary>
        /// 获取链接类型的中文名称
        /// </summary>
        public string GetTypeName()
        {
            // Any LinkType value without its own arm falls to the generic name.
            return Type switch
            {
                LinkType.Share115 => "115分享链接",
                LinkType.Magnet => "磁力链接",
                LinkType.Ed2k => "电驴链接",
                LinkType.HttpDownload => "HTTP下载",
                _ => "未知类型"
            };
        }

        /// <summary>
        /// 获取操作提示文本
        /// </summary>
        public string GetActionHint()
        {
            // Magnet and ed2k links share one hint because both go to offline download.
            return Type switch
            {
                LinkType.Share115 => "点击转存到我的网盘",
                LinkType.Magnet => "点击添加到离线下载",
                LinkType.Ed2k => "点击添加到离线下载",
                LinkType.HttpDownload => "点击添加到下载任务",
                _ => "点击处理"
            };
        }
    }

    /// <summary>
    /// 链接检测事件参数
    /// </summary>
    public class LinkDetectedEventArgs : EventArgs
    {
        /// <summary>
        /// 链接信息
        /// </summary>
        public LinkInfo LinkInfo { get; set; } = null!;
    }
}
