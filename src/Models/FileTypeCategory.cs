/*
 * Maps a file category code to a display icon, a Chinese display name and a hex color for the UI.
 * The three lookups switch over the same nine constants. Any code they do not list, including
 * null, gets the same result as OTHER, so callers always get a usable value.
 */
namespace Talrovik.Models;

/// <summary>
/// 文件类型分类常量
/// </summary>
public static class FileTypeCategory
{
    public const string PIC = "PIC";      // 图片
    public const string DOC = "DOC";      // 文档
    public const string EXE = "EXE";      // 应用
    public const string MUS = "MUS";      // 音乐
    public const string AVI = "AVI";      // 视频
    public const string RAR = "RAR";      // 压缩包
    public const string BOOK = "BOOK";    // 电子书
    public const string BOOKMARK = "BOOKMARK"; // 书签
    public const string OTHER = "OTHER";  // 其他

    /// <summary>
    /// 获取类别图标
    /// </summary>
    public static string GetIcon(string type)
    {
        // Matching is exact and case-sensitive, so "pic" falls through to the default and returns
        // the folder icon, not the picture icon.
        return type switch
        {
            PIC => "🖼️",
            DOC => "📄",
            EXE => "⚙️",
            MUS => "🎵",
            AVI => "🎬",
            RAR => "📦",
            BOOK => "📚",
            BOOKMARK => "🔖",
            OTHER => "📁",
            _ => "📁"
        };
    }

    /// <summary>
    /// 获取类别名称
    /// </summary>
    public static string GetName(string type)
    {
        // For example, GetName("RAR") returns "压缩包", while an unknown code such as "ZIP" returns
        // "其他".
        return type switch
        {
            PIC => "图片",
            DOC => "文档",
            EXE => "应用",
            MUS => "音乐",
            AVI => "视频",
            RAR => "压缩包",
            BOOK => "电子书",
            BOOKMARK => "书签",
            OTHER => "其他",
            _ => "其他"
        };
    }

    /// <summary>
    /// 获取类别颜色
    /// </summary>
    public static string GetColor(string type)
    {
        // Colors come back as text in "#RRGGBB" form. Any conversion to a brush or color object is
        // left to the caller.
        return type switch
        {
            PIC => "#FF6B9D",      // 粉红色
            DOC => "#4A90E2",      // 蓝色
            EXE => "#50E3C2",      // 青色
            MUS => "#F5A623",      // 橙色
            AVI => "#9B7DD4",      // 紫色
            RAR => "#7ED321",      // 绿色
            BOOK => "#B8E986",     // 浅绿色
            BOOKMARK => "#F8E71C", // 黄色
            OTHER => "#9B9B9B",    // 灰色
            _ => "#9B9B9B"
        };
    }
}
