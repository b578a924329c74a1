using System;
using Talrovik.Config;

namespace Talrovik.Helpers
{
    /// <summary>
    /// 平台相关辅助类
    /// </summary>
    public static class PlatformHelper
    {
        public static bool IsMacOS => OperatingSystem.IsMacOS();

        /// <summary>
        /// 获取接口路径中的客户端类型（os_windows / os_mac / os_linux）
        /// </summary>
        public static string GetClientType()
        {
            if (OperatingSystem.IsMacOS()) return "os_mac";
            if (OperatingSystem.IsLinux()) return "os_linux";
            return "os_windows";
        }

        /// <summary>
        /// 获取客户端 User-Agent（HttpClient 默认请求头会校验格式，系统信息放在括号里）
        /// </summary>
        public static string GetUserAgent(string appVersion)
        {
            var v = Environment.OSVersion.Version;
            var osInfo = IsMacOS ? $"Macintosh; Mac OS X {v.Major}.{v.Minor}" : $"Windows NT {v.Major}.{v.Minor}";
            return $"Mozilla/5.0 ({osInfo}) lanmeTro/{appVersion}";
        }

        /// <summary>
        /// 获取上传请求使用的 User-Agent
        /// </summary>
        public static string GetUploadUserAgent()
        {
            return GetUserAgent(AppConfig.Instance.Application.Version);
        }
    }
}
