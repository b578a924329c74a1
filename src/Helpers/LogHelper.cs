using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talrovik.Helpers
{
    /// <summary>
    /// 日志辅助类（输出到控制台，敏感内容脱敏）
    /// </summary>
    public static class LogHelper
    {
        private static readonly Regex SensitiveJsonValue = new Regex(
            "(\"(?:password|passwd|pwd|token|access_token|refresh_token|cookie|cookies|sign|safe_pwd|userkey|user_key)\"\\s*:\\s*)\"[^\"]*\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static void LogDebug(string message) => Write("DEBUG", message);

        public static void LogInfo(string message) => Write("INFO", message);

        public static void LogWarning(string message) => Write("WARN", message);

        public static void LogError(string message, Exception? ex = null)
        {
            Write("ERROR", ex == null ? message : $"{message}{Environment.NewLine}{ex}");
        }

        /// <summary>
        /// 记录带URL的日志（查询参数只保留名称）
        /// </summary>
        public static void LogInfoWithUrl(string message, string url)
        {
            var queryStart = url.IndexOf('?');
            if (queryStart >= 0)
            {
                var names = url.Substring(queryStart + 1).Split('&').Select(p => p.Split('=')[0] + "=***");
                url = url.Substring(0, queryStart) + "?" + string.Join("&", names);
            }
            Write("INFO", $"{message}: {url}");
        }

        /// <summary>
        /// 隐藏JSON中的密码、令牌等字段值
        /// </summary>
        public static string SanitizeJson(string json)
        {
            return string.IsNullOrEmpty(json) ? json : SensitiveJsonValue.Replace(json, "$1\"***\"");
        }

        /// <summary>
        /// 只保留Cookie名称，隐藏值
        /// </summary>
        public static string SanitizeCookie(string cookie)
        {
            if (string.IsNullOrEmpty(cookie)) return cookie;
            return string.Join("; ", cookie.Split(';').Select(p => p.Split('=')[0].Trim() + "=***"));
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
