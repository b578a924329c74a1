using System;
using Talrovik.Models;

namespace Talrovik.ViewModels;

/// <summary>
/// 音频播放列表项
/// </summary>
public class AudioPlaylistItem
{
    public string FileName { get; set; } = string.Empty;
    public string PickCode { get; set; } = string.Empty;
    public string ShareId { get; set; } = string.Empty;
    public string FileExtension { get; set; } = string.Empty;

    /// <summary>
    /// 时长（秒）
    /// </summary>
    public int Duration { get; set; }

    /// <summary>
    /// Zero or negative gives an empty string; 3725 gives "01:02:05" and 125 gives "02:05".
    /// </summary>
    public string FormattedDuration
    {
        get
        {
            if (Duration <= 0) return string.Empty;

            var timeSpan = TimeSpan.FromSeconds(Duration);
            if (timeSpan.TotalHours >= 1)
            {
                return $"{(int)timeSpan.TotalHours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
            }
            return $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
        }
    }

    /// <summary>
    /// 从文件节点创建
    /// </summary>
    public static AudioPlaylistItem FromFileNode(FileNode fileNode)
    {
        return new AudioPlaylistItem
        {
            FileName = fileNode.FileName,
            PickCode = fileNode.PickCode,
            ShareId = fileNode.ShareId,
            FileExtension = fileNode.FileExtension,
            Duration = fileNode.Duration
        };
    }
}
