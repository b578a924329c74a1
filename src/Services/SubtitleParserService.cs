/*
 * Turns SRT or ASS/SSA subtitle text into SubtitleItem cues timed in seconds, and finds the text
 * to show at a given playback time. Parse strips direction-mark entities, then dispatches on the
 * format string, or on the content when the format is null or unknown. Each parser runs one
 * regular expression over the whole text, converts the times, cleans the tags, drops blank or
 * non-positive-length cues and merges adjacent cues that have equal times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 字幕解析服务 - 支持 SRT 和 ASS/SSA 格式
    /// </summary>
    public class SubtitleParserService
    {
        /// <summary>
        /// 解析字幕内容
        /// </summary>
        public List<SubtitleItem> Parse(string content, string format)
        {
            if (string.IsNullOrEmpty(content))
            {
                return new List<SubtitleItem>();
            }

            // 移除方向控制字符
            content = content.Replace("&lrm;", "").Replace("&rlm;", "");

            // A null format makes the null-conditional yield null, which matches only the discard
            // arm, so it is auto-detected like an unknown format; the lower-casing makes "SRT" or
            // "Ass" match too.
            return format?.ToLowerInvariant() switch
            {
                "srt" => ParseSrt(content),
                "ass" or "ssa" => ParseAss(content),
                _ => TryAutoDetect(content)
            };
        }

        /// <summary>
        /// 自动检测字幕格式
        /// </summary>
        private List<SubtitleItem> TryAutoDetect(string content)
        {
            // 检测 ASS/SSA
            if (content.Contains("[Script Info]") || content.Contains("Dialogue:"))
            {
                return ParseAss(content);
            }

            // 检测 SRT
            if (Regex.IsMatch(content, @"\d+\r?\n\d{2}:\d{2}:\d{2}"))
            {
                return ParseSrt(content);
            }

            // The SRT-pattern branch and this fallback both call ParseSrt, so anything not
            // recognised as ASS is parsed as SRT; text that is neither gives no matches and an
            // empty list.
            return ParseSrt(content); // 默认按 SRT 解析
        }

        /// <summary>
        /// 解析 SRT 格式
        /// </summary>
        private List<SubtitleItem> ParseSrt(string content)
        {
            var items = new List<SubtitleItem>();

            try
            {
                // Groups 1 and 2 are the start and end stamps, with a comma or dot before the
                // milliseconds; group 3 lazily takes the text, which may span lines under
                // Singleline, and stops at a blank line, at a line holding only a number (the next
                // cue index), or at the end of input.
                var pattern = @"\d+\r?\n(\d{2}:\d{2}:\d{2}[,\.]\d{3})\s*-->\s*(\d{2}:\d{2}:\d{2}[,\.]\d{3})\r?\n(.*?)(?=\r?\n\r?\n|\r?\n\d+\r?\n|$)";
                var matches = Regex.Matches(content, pattern, RegexOptions.Singleline);

                foreach (Match match in matches)
                {
                    if (match.Groups.Count >= 4)
                    {
                        var startTime = ParseSrtTime(match.Groups[1].Value);
                        var endTime = ParseSrtTime(match.Groups[2].Value);
                        var text = CleanSubtitleText(match.Groups[3].Value);

                        // Since ParseSrtTime returns 0 on failure, a cue whose end time cannot be
                        // parsed is always dropped here, because 0 is never after a non-negative
                        // start.
                        if (!string.IsNullOrWhiteSpace(text) && endTime > startTime)
                        {
                            // 合并相同时间的字幕（同时段多行字幕）
                            if (items.Count > 0)
                            {
                                var last = items[items.Count - 1];
                                // Only the last kept cue is compared; when both bounds agree
                                // within 0.01 s the new text goes above the old, so two cues
                                // 1.000-2.000 with lines A then B become one item reading B,
                                // newline, A.
                                if (Math.Abs(last.Start - startTime) < 0.01 && 
                                    Math.Abs(last.End - endTime) < 0.01)
                                {
                                    last.Content = text + "\n" + last.Content;
                                    continue;
                                }
                            }
                            items.Add(new SubtitleItem(startTime, endTime, text));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // An exception ends parsing silently and returns the cues gathered so far.
            return items;
        }

        /// <summary>
        /// 解析 ASS/SSA 格式
        /// </summary>
        private List<SubtitleItem> ParseAss(string content)
        {
            var items = new List<SubtitleItem>();

            try
            {
                // Dialogue: Marked=0,0:09:59.22,0:10:02.00,Default,,0000,0000,0000,,{\pos(640,360)}字幕文本
                var dialoguePattern = @"Dialogue:\s*(?:Marked=)?\d,(\d+:\d{2}:\d{2}\.\d{2}),(\d+:\d{2}:\d{2}\.\d{2}),.*?,.*?,\d+,\d+,\d+,.*?,(.*)";
                // The pattern takes a one-digit layer or Marked= value, then the start and end
                // stamps, skips the style, name, three numeric margins and effect, and captures
                // the rest of the line; without Singleline the final .* stops at the line break,
                // so each Dialogue line is one match.
                var matches = Regex.Matches(content, dialoguePattern, RegexOptions.Multiline);

                foreach (Match match in matches)
                {
                    if (match.Groups.Count >= 4)
                    {
                        var startTime = ParseAssTime(match.Groups[1].Value);
                        var endTime = ParseAssTime(match.Groups[2].Value);
                        var text = CleanAssText(match.Groups[3].Value);

                        if (!string.IsNullOrWhiteSpace(text) && endTime > startTime)
                        {
                            // 跳过绘图数据（m 命令后跟数字）
                            if (Regex.IsMatch(text, @"^m\s.{10,}\d+$"))
                            {
                                // Text that starts with "m " followed by ten or more characters
                                // and ends in a digit is taken as vector drawing commands and
                                // skipped before the merge check.
                                continue;
                            }

                            // 合并相同时间的字幕
                            if (items.Count > 0)
                            {
                                var last = items[items.Count - 1];
                                if (Math.Abs(last.Start - startTime) < 0.01 && 
                                    Math.Abs(last.End - endTime) < 0.01)
                                {
                                    last.Content = text + "\n" + last.Content;
                                    continue;
                                }
                            }
                            items.Add(new SubtitleItem(startTime, endTime, text));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return items;
        }

        /// <summary>
        /// 解析 SRT 时间格式 (00:00:00,000 或 00:00:00.000)
        /// </summary>
        private double ParseSrtTime(string timeStr)
        {
            try
            {
                // Splitting on colon, comma or dot gives hours, minutes, seconds and milliseconds:
                // 01:02:03,456 becomes 3600 + 120 + 3 + 0.456 = 3723.456 seconds.
                var parts = Regex.Split(timeStr, @"[:,\.]");
                if (parts.Length >= 4)
                {
                    int hours = int.Parse(parts[0]);
                    int minutes = int.Parse(parts[1]);
                    int seconds = int.Parse(parts[2]);
                    int milliseconds = int.Parse(parts[3]);

                    return hours * 3600 + minutes * 60 + seconds + milliseconds * 0.001;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// 解析 ASS 时间格式 (0:00:00.00)
        /// </summary>
        private double ParseAssTime(string timeStr)
        {
            try
            {
                // ASS stamps carry centiseconds, so 0:09:59.22 becomes 540 + 59 + 0.22 = 599.22
                // seconds.
                var parts = Regex.Split(timeStr, @"[:.]");
                if (parts.Length >= 4)
                {
                    int hours = int.Parse(parts[0]);
                    int minutes = int.Parse(parts[1]);
                    int seconds = int.Parse(parts[2]);
                    int centiseconds = int.Parse(parts[3]);

                    return hours * 3600 + minutes * 60 + seconds + centiseconds * 0.01;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// 清理 SRT 字幕文本
        /// </summary>
        private string CleanSubtitleText(string text)
        {
            // 移除 HTML 标签
            text = Regex.Replace(text, @"<[^>]+>", "");
            // 移除 ASS 样式标签
            text = Regex.Replace(text, @"\{[^}]+\}", "");
            // HTML-style tags such as <i> and brace override blocks are both removed; the line
            // breaks inside the text are kept, and only the outer whitespace is trimmed.
            return text.Trim();
        }

        /// <summary>
        /// 清理 ASS 字幕文本
        /// </summary>
        private string CleanAssText(string text)
        {
            // 移除样式标签 {...}
            text = Regex.Replace(text, @"\{[^}]+\}", "");
            // 处理换行符 \N 或 \n → 实际换行
            text = text.Replace("\\N", "\n").Replace("\\n", "\n");
            // Brace blocks are removed first, then both the \N and \n two-character escapes become
            // real line breaks before trimming.
            return text.Trim();
        }

        /// <summary>
        /// 根据当前播放时间获取应显示的字幕
        /// </summary>
        public static string GetSubtitleForTime(List<SubtitleItem> items, double currentTime, double syncOffset = 0)
        {
            if (items == null || items.Count == 0)
            {
                return string.Empty;
            }

            // 应用时间偏移：正数字幕延后显示，负数字幕提前显示
            double adjustedTime = currentTime - syncOffset;

            // 筛选符合条件的字幕
            var result = items.FindAll(item => 
                item.Start <= adjustedTime && 
                item.End >= adjustedTime && 
                (item.End - item.Start) < 300); // 过滤持续时间过长的字幕

            // Both bounds are inclusive, so where one cue ends and the next begins both show; a
            // cue lasting 300 s or more never shows. With syncOffset 2 and currentTime 10 the
            // lookup uses 8, so a cue starting at 8 s appears at 10 s.
            if (result.Count == 0)
            {
                return string.Empty;
            }

            // 多行字幕合并
            return string.Join("\n", result.ConvertAll(item => item.Content));
        }
    }
}
