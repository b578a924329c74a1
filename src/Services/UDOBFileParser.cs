/*
 * Builds a UDOBFileModel from a JSON string, a Newtonsoft JObject, or semicolon-separated
 * key=value text in Objective-C description style. The Objective-C path rewrites that text into
 * JSON and then hands it to ParseFromJson. The rewrite strips the outer braces, splits on
 * semicolons outside double quotes, and quotes each key and any value that is neither quoted nor
 * numeric. Every public entry returns null on empty input or on any exception instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrovik.Models;

namespace Talrovik.Services;

/// <summary>
/// UDOB文件参数解析器
/// 用于解析下载链接的 UDOB 参数
/// </summary>
public static class UDOBFileParser
{
    /// <summary>
    /// 从 JSON 字符串解析 UDOB 文件模型
    /// </summary>
    /// <param name="json">UDOB JSON 字符串</param>
    /// <returns>解析后的 UDOB 文件模型</returns>
    public static UDOBFileModel? ParseFromJson(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            // The literal JSON null also yields null here.
            var model = JsonConvert.DeserializeObject<UDOBFileModel>(json);
            return model;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 从 JObject 解析 UDOB 文件模型
    /// </summary>
    /// <param name="jObject">UDOB JSON 对象</param>
    /// <returns>解析后的 UDOB 文件模型</returns>
    public static UDOBFileModel? ParseFromJObject(JObject jObject)
    {
        if (jObject == null)
        {
            return null;
        }

        try
        {
            var model = jObject.ToObject<UDOBFileModel>();
            return model;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 从 Objective-C 样式字符串解析为 UDOB 文件模型
    /// 格式如: {channel_id=5; file_id="3253945100652248502"; file_name="阳光.mkv"; file_size=1677297192; pick_code="bzdg56id5nsvu84kd"}
    /// </summary>
    /// <param name="objcStyleJson">Objective-C 样式字符串</param>
    /// <returns>解析后的 UDOB 文件模型</returns>
    public static UDOBFileModel? ParseFromObjCStyle(string objcStyleJson)
    {
        if (string.IsNullOrEmpty(objcStyleJson))
        {
            return null;
        }

        try
        {
            var json = ConvertObjCStyleToJson(objcStyleJson);
            // Exceptions from the rewrite are caught here, and ParseFromJson catches its own.
            return ParseFromJson(json);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 将 Objective-C 样式字符串转换为 JSON
    /// </summary>
    private static string ConvertObjCStyleToJson(string objcStyle)
    {
        // 移除外层的 {}
        objcStyle = objcStyle.Trim();
        // Only one brace is removed at each end, so any inner braces stay in the text.
        if (objcStyle.StartsWith("{"))
        {
            objcStyle = objcStyle.Substring(1);
        }
        if (objcStyle.EndsWith("}"))
        {
            objcStyle = objcStyle.Substring(0, objcStyle.Length - 1);
        }

        // 分割键值对
        var pairs = SplitOutsideQuotes(objcStyle, ';');
        var jsonPairs = new List<string>();

        foreach (var pair in pairs)
        {
            var trimmedPair = pair.Trim();
            if (string.IsNullOrEmpty(trimmedPair))
                continue;

            // 分割键和值
            var keyValue = trimmedPair.Split(new[] { '=' }, 2);
            // The split stops at the first '=', so a value containing '=' stays whole; a piece
            // with no '=' is skipped.
            if (keyValue.Length != 2)
                continue;

            var key = keyValue[0].Trim();
            var value = keyValue[1].Trim();

            // 处理键
            key = $"\"{key}\"";

            // 处理值（判断是否需要加引号）
            if (!value.StartsWith("\"") && !IsNumeric(value))
            {
                // For example, file_size=1677297192 stays unquoted, file_id="325" keeps its
                // quotes, and channel=abc becomes "channel": "abc".
                value = $"\"{value}\"";
            }

            jsonPairs.Add($"{key}: {value}");
        }

        // Pairs keep their input order; if no pair survives, the result is {}, an empty object.
        return "{" + string.Join(", ", jsonPairs) + "}";
    }

    /// <summary>
    /// 按分隔符拆分字符串，忽略双引号内的分隔符
    /// </summary>
    private static List<string> SplitOutsideQuotes(string text, char separator)
    {
        var parts = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A quote switches the quoted state unless the character before it is a backslash.
            // Thus a;"b;c";d splits into a, "b;c" and d, and the pieces keep their quotes.
            if (c == '"' && (i == 0 || text[i - 1] != '\\'))
            {
                inQuotes = !inQuotes;
            }
            if (c == separator && !inQuotes)
            {
                parts.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        // The last piece is always added, so a trailing ';' yields an empty final element that
        // ConvertObjCStyleToJson skips.
        parts.Add(current.ToString());
        return parts;
    }

    /// <summary>
    /// 判断字符串是否为数值
    /// </summary>
    private static bool IsNumeric(string value)
    {
        // double.TryParse uses the current culture and default styles, so forms such as -3, 2.5 or
        // 1e5 count as numeric and are written unquoted.
        return double.TryParse(value, out _);
    }

    /// <summary>
    /// 解析示例 UDOB 数据
    /// </summary>
    public static UDOBFileModel? ParseExampleJson()
    {
        // A fixed sample in which channel_id and file_size are numbers and the ids are strings; it
        // goes through the same ParseFromJson path.
        var json = "{\n            \"channel_id\": 5,\n            \"file_id\": \"3253945100652248502\",\n            \"file_name\": \"阳光电影www.ygdy8.com.愤怒的小鸟2.BD.1080p.国英双语双字.mkv\",\n            \"file_size\": 1677297192,\n            \"pick_code\": \"bzdg56id5nsvu84kd\"\n        }";

        return ParseFromJson(json);
    }
}
