/*
 * Reads version strings from the executing assembly, falls back to zero versions when reading
 * fails, and compares dotted version strings. GetVersion and GetVersionShort cache their first
 * result in static fields, and GetVersionTag builds on the short form. The file and informational
 * versions are read fresh on each call.
 */
using System;
using System.Reflection;

namespace Talrovik.Helpers
{
    /// <summary>
    /// 版本信息辅助类
    /// </summary>
    public static class VersionHelper
    {
        /// <summary>
        /// Null means not yet computed; once set, the value is reused for the rest of the process.
        /// </summary>
        private static string _cachedVersion;
        private static string _cachedVersionShort;

        /// <summary>
        /// 获取版本号(用于显示)
        /// 从程序集中自动读取版本号
        /// </summary>
        /// <returns>版本号字符串</returns>
        public static string GetVersion()
        {
            if (_cachedVersion != null)
                return _cachedVersion;

            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                _cachedVersion = version?.ToString() ?? "0.0.0";
            }
            catch (Exception ex)
            {
                LogHelper.LogError("获取版本号失败", ex);
                _cachedVersion = "0.0.0";
            }

            return _cachedVersion;
        }

        /// <summary>
        /// 获取简化版本号(主版本、次版本和修订号)
        /// </summary>
        /// <returns>简化版本号字符串</returns>
        public static string GetVersionShort()
        {
            if (_cachedVersionShort != null)
                return _cachedVersionShort;

            try
            {
                var version = GetVersion();
                var parts = version.Split('.');
                if (parts.Length >= 3)
                {
                    _cachedVersionShort = $"{parts[0]}.{parts[1]}.{parts[2]}";
                }
                else
                {
                    _cachedVersionShort = version;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("获取简化版本号失败", ex);
                _cachedVersionShort = "0.0.0";
            }

            return _cachedVersionShort;
        }

        /// <summary>
        /// 获取带标签的版本号(用于显示)
        /// </summary>
        /// <returns>带标签的版本号字符串,如 "v1.5.5"</returns>
        public static string GetVersionTag()
        {
            // For example "v1.5.5".
            return $"v{GetVersionShort()}";
        }

        /// <summary>
        /// 比较两个版本号(如 "1.0.1" 与 "1.0.0.0")，按段比较数字，缺少的段按 0 计
        /// </summary>
        /// <returns>a 较旧时小于 0，相同时为 0，a 较新时大于 0</returns>
        public static int CompareVersions(string a, string b)
        {
            // Surrounding whitespace and a leading 'v' or 'V' are removed, so "v1.0.1" and "1.0.1"
            // compare equal.
            var left = a.Trim().TrimStart('v', 'V').Split('.');
            var right = b.Trim().TrimStart('v', 'V').Split('.');
            for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                int.TryParse(i < left.Length ? left[i] : "0", out var x);
                int.TryParse(i < right.Length ? right[i] : "0", out var y);
                if (x != y)
                    return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// 获取文件版本号(从Assembly获取)
        /// </summary>
        public static string GetFileVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>();
                return version?.Version ?? "0.0.0.0";
            }
            catch (Exception ex)
            {
                LogHelper.LogError("获取文件版本失败", ex);
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// 获取产品版本号
        /// </summary>
        public static string GetInformationalVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                // Falls back to "0.0.0" when the attribute is absent.
                return version?.InformationalVersion ?? "0.0.0";
            }
            catch (Exception ex)
            {
                LogHelper.LogError("获取信息版本失败", ex);
                return "0.0.0";
            }
        }
    }
}
