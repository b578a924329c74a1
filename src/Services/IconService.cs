/*
 * Maps file names and extensions to icon names and to FileType values, using two lookup tables
 * built once in the constructor. GetIconNameForFileName extracts the extension and hands it to
 * GetIconNameForExtension, which normalizes it, routes archive extensions to a shared icon and
 * then consults the icon table. DetectFileType uses only the type table, which is filled
 * separately and does not cover the same extensions, so an extension can have an icon but an
 * Unknown type, or the reverse. Unknown or empty input yields file_unknown or FileType.Unknown
 * rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrovik.Models;

namespace Talrovik.Services;

/// <summary>
/// 图标服务实现
/// </summary>
public class IconService : IIconService
{
    // 扩展名到图标名称的映射
    private readonly Dictionary<string, string> _extensionIconMap;
    
    // 扩展名到文件类型的映射
    private readonly Dictionary<string, FileType> _extensionTypeMap;

    /// <summary>
    /// Both tables are built here and are not changed afterwards; the lookup methods only read
    /// them.
    /// </summary>
    public IconService()
    {
        _extensionIconMap = InitializeExtensionIconMap();
        _extensionTypeMap = InitializeExtensionTypeMap();
    }

    /// <summary>
    /// 获取文件扩展名对应的图标名称
    /// </summary>
    public string GetIconNameForExtension(string? extension)
    {
        // Null and empty input stop here before any string work, so the later ToLowerInvariant
        // call never sees null.
        if (string.IsNullOrEmpty(extension))
            return "file_unknown";

        // Lowercasing matters for the archive check, whose array comparison is case-sensitive,
        // while the dictionary already ignores case; e.g. ".ZIP" becomes "zip" and gets
        // file_archive, and a lone "." becomes an empty string that falls through to file_unknown.
        extension = extension.ToLowerInvariant().TrimStart('.');

        // 压缩包统一使用 file_archive 图标
        if (IsArchiveExtension(extension))
            return "file_archive";

        // The icon table holds no archive entries, so this lookup covers everything else; its
        // case-insensitive keys make "Mp4" and "mp4" equivalent.
        if (_extensionIconMap.TryGetValue(extension, out var iconName))
            return iconName;

        return "file_unknown";
    }

    /// <summary>
    /// 获取文件名对应的图标名称
    /// </summary>
    public string GetIconNameForFileName(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return "file_unknown";

        // Path.GetExtension keeps only the last segment with its dot, so "backup.tar.gz" gives
        // ".gz" and an archive icon, while "README" gives an empty string and file_unknown.
        var extension = System.IO.Path.GetExtension(fileName);
        return GetIconNameForExtension(extension);
    }

    /// <summary>
    /// 检测文件类型
    /// </summary>
    public FileType DetectFileType(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return FileType.Unknown;

        // Unlike the icon path there is no archive shortcut here; archives are found through the
        // type table, and a name without an extension yields an empty key that maps to Unknown.
        var extension = System.IO.Path.GetExtension(fileName).ToLowerInvariant().TrimStart('.');

        if (_extensionTypeMap.TryGetValue(extension, out var fileType))
            return fileType;

        return FileType.Unknown;
    }

    /// <summary>
    /// 获取文件夹图标名称
    /// </summary>
    public string GetFolderIconName()
    {
        // Folders get a fixed icon that does not depend on their name.
        return "folder";
    }

    /// <summary>
    /// 判断是否为压缩包扩展名
    /// </summary>
    private bool IsArchiveExtension(string extension)
    {
        // The array is rebuilt on every call and searched with an ordinal, case-sensitive
        // Contains, so the check relies on the caller having lowercased the extension first.
        var archiveExtensions = new[]
        {
            "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "cab", "lzh", "z", "arj"
        };
        return archiveExtensions.Contains(extension);
    }

    /// <summary>
    /// 初始化扩展名到图标名称的映射
    /// </summary>
    private Dictionary<string, string> InitializeExtensionIconMap()
    {
        // Collection-initializer entries go through Add, which throws on a duplicate key, so
        // listing an extension twice makes construction fail; "ts" appears only once here and maps
        // to file_code.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // 视频文件
            { "mp4", "file_video" }, { "avi", "file_video" }, { "mkv", "file_video" },
            { "mov", "file_video" }, { "wmv", "file_video" }, { "flv", "file_video" },
            { "webm", "file_video" }, { "m4v", "file_video" }, { "mpg", "file_video" },
            { "mpeg", "file_video" }, { "3gp", "file_video" }, { "rmvb", "file_video" },
            { "rm", "file_video" }, { "asf", "file_video" }, { "vob", "file_video" },
            { "m2ts", "file_video" }, { "mts", "file_video" }, { "f4v", "file_video" },
            { "divx", "file_video" }, { "dv", "file_video" },

            // 音频文件
            { "mp3", "file_audio" }, { "wav", "file_audio" }, { "flac", "file_audio" },
            { "aac", "file_audio" }, { "ogg", "file_audio" }, { "wma", "file_audio" },
            { "m4a", "file_audio" }, { "ape", "file_audio" }, { "aif", "file_audio" },
            { "aiff", "file_audio" }, { "mid", "file_audio" }, { "midi", "file_audio" },
            { "ra", "file_audio" }, { "ram", "file_audio" }, { "au", "file_audio" },
            { "amr", "file_audio" }, { "awb", "file_audio" }, { "tak", "file_audio" },
            { "tta", "file_audio" }, { "dsf", "file_audio" }, { "dts", "file_audio" },

            // 图片文件
            { "jpg", "file_image" }, { "jpeg", "file_image" }, { "png", "file_image" },
            { "gif", "file_image" }, { "bmp", "file_image" }, { "svg", "file_image" },
            { "webp", "file_image" }, { "ico", "file_image" }, { "tif", "file_image" },
            { "tiff", "file_image" }, { "heic", "file_image" }, { "raw", "file_image" },
            { "psd", "file_image" }, { "ai", "file_image" }, { "psb", "file_image" },
            { "cdr", "file_image" }, { "sketch", "file_image" }, { "xd", "file_image" },

            // PDF
            { "pdf", "file_pdf" },

            // Word文档
            { "doc", "file_word" }, { "docx", "file_word" }, { "wps", "file_word" },
            { "rtf", "file_word" }, { "odt", "file_word" },

            // Excel表格
            { "xls", "file_excel" }, { "xlsx", "file_excel" }, { "et", "file_excel" },
            { "xlsb", "file_excel" }, { "xlam", "file_excel" }, { "xltm", "file_excel" },
            { "ods", "file_excel" },

            // PPT演示
            { "ppt", "file_powerpoint" }, { "pptx", "file_powerpoint" }, { "pps", "file_powerpoint" },
            { "ppsx", "file_powerpoint" }, { "dps", "file_powerpoint" }, { "odp", "file_powerpoint" },
            { "pages", "file_pages" }, { "numbers", "file_numbers" }, { "keynote", "file_keynote" },

            // 文本文件
            { "txt", "file_text" }, { "md", "file_text" }, { "log", "file_text" },
            { "ini", "file_text" }, { "cfg", "file_text" }, { "conf", "file_text" },
            { "json", "file_code" }, { "xml", "file_code" }, { "yaml", "file_code" },
            { "yml", "file_code" }, { "csv", "file_text" }, { "c", "file_code" },
            { "cpp", "file_code" }, { "h", "file_code" }, { "cs", "file_code" },
            { "java", "file_code" }, { "py", "file_code" }, { "js", "file_code" },
            { "ts", "file_code" }, { "jsx", "file_code" }, { "tsx", "file_code" },
            { "html", "file_code" }, { "htm", "file_code" }, { "css", "file_code" },
            { "scss", "file_code" }, { "sass", "file_code" }, { "php", "file_code" },
            { "rb", "file_code" }, { "go", "file_code" }, { "rs", "file_code" },
            { "swift", "file_code" }, { "kt", "file_code" }, { "dart", "file_code" },
            { "vue", "file_code" }, { "sql", "file_code" },

            // 可执行文件
            { "exe", "file_exe" }, { "msi", "file_exe" }, { "apk", "file_apk" },
            { "ipa", "file_ipa" }, { "dmg", "file_dmg" }, { "pkg", "file_pkg" },
            { "deb", "file_deb" }, { "rpm", "file_rpm" },

            // CAD和工程
            { "cad", "file_cad" }, { "dwg", "file_cad" }, { "dxf", "file_cad" },
            { "vsd", "file_visio" }, { "mdb", "file_access" },

            // 其他文档
            { "iso", "file_iso" }, { "img", "file_iso" }, { "mdf", "file_iso" },
            { "chm", "file_chm" }, { "epub", "file_ebook" }, { "mobi", "file_ebook" },
            { "azw3", "file_ebook" }, { "fb2", "file_ebook" },

            // 种子文件
            { "torrent", "file_torrent" }, { "bt", "file_torrent" },

            // 设计文件
            { "fla", "file_flash" },
            { "swf", "file_flash" }, { "aep", "file_ae" }, { "prproj", "file_pr" },

            // 字幕文件
            { "srt", "file_subtitle" }, { "ass", "file_subtitle" }, { "ssa", "file_subtitle" },
            { "sub", "file_subtitle" }, { "idx", "file_subtitle" }, { "lrc", "file_subtitle" },

            // 思维导图
            { "xmind", "file_xmind" },

            // 项目文件
            { "mpp", "file_project" },
        };

        return map;
    }

    /// <summary>
    /// 初始化扩展名到文件类型的映射
    /// </summary>
    private Dictionary<string, FileType> InitializeExtensionTypeMap()
    {
        // Entries are assigned with the indexer, so a later group overwrites an earlier one: "ts"
        // is set to Video in the first loop and then to Code, ending as Code, which matches its
        // file_code icon.
        var map = new Dictionary<string, FileType>(StringComparer.OrdinalIgnoreCase);

        // 视频文件
        foreach (var ext in new[] { "mp4", "avi", "mkv", "mov", "wmv", "flv", "webm", "m4v", "mpg",
            "mpeg", "3gp", "rmvb", "rm", "asf", "vob", "ts", "m2ts", "mts", "f4v", "divx", "dv" })
            map[ext] = FileType.Video;

        // 音频文件
        foreach (var ext in new[] { "mp3", "wav", "flac", "aac", "ogg", "wma", "m4a", "ape", "aif",
            "aiff", "mid", "midi", "ra", "ram", "au", "amr", "awb", "tak", "tta", "dsf", "dts" })
            map[ext] = FileType.Audio;

        // 图片文件
        foreach (var ext in new[] { "jpg", "jpeg", "png", "gif", "bmp", "svg", "webp", "ico", "tif",
            "tiff", "heic", "raw", "psd", "ai", "psb" })
            map[ext] = FileType.Image;

        // 文档文件
        foreach (var ext in new[] { "pdf", "doc", "docx", "wps", "rtf", "odt", "xls", "xlsx", "et",
            "xlsb", "xlam", "xltm", "ods", "ppt", "pptx", "pps", "ppsx", "dps", "odp",
            "pages", "numbers", "keynote" })
            map[ext] = FileType.Document;

        // 压缩包文件
        foreach (var ext in new[] { "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "cab", "lzh", "z", "arj", "iso" })
            map[ext] = FileType.Archive;

        // 文本文件
        foreach (var ext in new[] { "txt", "md", "log", "ini", "cfg", "conf", "csv" })
            map[ext] = FileType.Text;

        // 代码文件
        foreach (var ext in new[] { "c", "cpp", "h", "cs", "java", "py", "js", "ts", "jsx", "tsx",
            "html", "htm", "css", "scss", "sass", "php", "rb", "go", "rs", "swift", "kt", "dart",
            "vue", "sql", "json", "xml", "yaml", "yml" })
            map[ext] = FileType.Code;

        // 可执行文件
        foreach (var ext in new[] { "exe", "msi", "apk", "ipa", "dmg", "pkg", "deb", "rpm", "app", "bat", "sh", "cmd" })
            map[ext] = FileType.Executable;

        // The two tables differ in places: iso is Archive here but has its own file_iso icon; app,
        // bat, sh and cmd are Executable but have no icon entry and so show file_unknown; cad and
        // srt have icons but detect as Unknown.
        return map;
    }
}
