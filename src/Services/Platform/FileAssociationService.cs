using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 文件关联与右键菜单服务（Linux，按 freedesktop 规范写入用户目录，无需管理员权限）
    /// 文件关联：~/.local/share/mime/packages 下的 MIME 定义 + ~/.local/share/applications 下的 .desktop
    /// 右键菜单：file-manager/actions（Caja、Nemo 等）、kio/servicemenus（Dolphin）、nautilus/scripts（Nautilus）
    /// </summary>
    public class FileAssociationService : IFileAssociationService
    {
        private const string FilePrefix = "talrovik";
        private const string ContextMenuName = "压缩并上传";

        private static string DataHome =>
            Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");

        private static string ApplicationsDir => Path.Combine(DataHome, "applications");
        private static string MimeDir => Path.Combine(DataHome, "mime");
        private static string MimePackagesDir => Path.Combine(MimeDir, "packages");

        private static string FileManagerActionPath => Path.Combine(DataHome, "file-manager", "actions", $"{FilePrefix}-upload.desktop");
        private static string KdeServiceMenuPath => Path.Combine(DataHome, "kio", "servicemenus", $"{FilePrefix}-upload.desktop");
        private static string NautilusScriptPath => Path.Combine(DataHome, "nautilus", "scripts", ContextMenuName);

        public async Task<bool> RegisterFileAssociationsAsync(List<string> fileExtensions, string appName, string appDescription)
        {
            try
            {
                Directory.CreateDirectory(MimePackagesDir);
                Directory.CreateDirectory(ApplicationsDir);

                foreach (var ext in fileExtensions.Select(NormalizeExtension))
                {
                    var mimeType = GetMimeType(ext);
                    var mimeXml =
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                        "<mime-info xmlns=\"http://www.freedesktop.org/standards/shared-mime-info\">\n" +
                        $"  <mime-type type=\"{mimeType}\">\n" +
                        $"    <comment>{System.Security.SecurityElement.Escape(appDescription)}</comment>\n" +
                        $"    <glob pattern=\"*.{System.Security.SecurityElement.Escape(ext)}\"/>\n" +
                        "  </mime-type>\n" +
                        "</mime-info>\n";
                    await File.WriteAllTextAsync(GetMimePackagePath(ext), mimeXml);

                    var desktop = new StringBuilder()
                        .AppendLine("[Desktop Entry]")
                        .AppendLine("Type=Application")
                        .AppendLine($"Name={appName}")
                        .AppendLine($"Comment={appDescription}")
                        .AppendLine($"Exec={GetExecCommand()} %f")
                        .AppendLine($"MimeType={mimeType};")
                        .AppendLine("NoDisplay=true")
                        .ToString();
                    await File.WriteAllTextAsync(GetDesktopFilePath(ext), desktop);
                }

                await UpdateDatabasesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> UnregisterFileAssociationsAsync(List<string> fileExtensions)
        {
            try
            {
                foreach (var ext in fileExtensions.Select(NormalizeExtension))
                {
                    File.Delete(GetMimePackagePath(ext));
                    File.Delete(GetDesktopFilePath(ext));
                }

                await UpdateDatabasesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Task<bool> IsRegisteredAsync(string fileExtension)
        {
            var ext = NormalizeExtension(fileExtension);
            return Task.FromResult(File.Exists(GetMimePackagePath(ext)) && File.Exists(GetDesktopFilePath(ext)));
        }

        /// <summary>
        /// 返回已注册关联的扩展名（带点）
        /// </summary>
        public List<string> GetSupportedFileTypes()
        {
            if (!Directory.Exists(MimePackagesDir)) return new List<string>();

            return Directory.GetFiles(MimePackagesDir, $"{FilePrefix}-*.xml")
                .Select(f => "." + Path.GetFileNameWithoutExtension(f).Substring(FilePrefix.Length + 1))
                .Where(ext => File.Exists(GetDesktopFilePath(ext.TrimStart('.'))))
                .ToList();
        }

        public async Task<bool> RegisterContextMenuAsync()
        {
            try
            {
                var exec = GetExecCommand();

                // freedesktop 文件管理器动作规范
                Directory.CreateDirectory(Path.GetDirectoryName(FileManagerActionPath)!);
                await File.WriteAllTextAsync(FileManagerActionPath, new StringBuilder()
                    .AppendLine("[Desktop Entry]")
                    .AppendLine("Type=Action")
                    .AppendLine($"Name={ContextMenuName}")
                    .AppendLine($"Profiles={FilePrefix}_upload;")
                    .AppendLine()
                    .AppendLine($"[X-Action-Profile {FilePrefix}_upload]")
                    .AppendLine("MimeTypes=all/all;")
                    .AppendLine($"Exec={exec} %F")
                    .ToString());

                // Dolphin 服务菜单（需要可执行权限）
                Directory.CreateDirectory(Path.GetDirectoryName(KdeServiceMenuPath)!);
                await File.WriteAllTextAsync(KdeServiceMenuPath, new StringBuilder()
                    .AppendLine("[Desktop Entry]")
                    .AppendLine("Type=Service")
                    .AppendLine("MimeType=all/all;")
                    .AppendLine($"Actions={FilePrefix}_upload;")
                    .AppendLine("X-KDE-ServiceTypes=KonqPopupMenu/Plugin")
                    .AppendLine()
                    .AppendLine($"[Desktop Action {FilePrefix}_upload]")
                    .AppendLine($"Name={ContextMenuName}")
                    .AppendLine($"Exec={exec} %F")
                    .ToString());
                MakeExecutable(KdeServiceMenuPath);

                // Nautilus 脚本（选中的文件作为参数传入）
                Directory.CreateDirectory(Path.GetDirectoryName(NautilusScriptPath)!);
                await File.WriteAllTextAsync(NautilusScriptPath, $"#!/bin/sh\nexec {GetShellCommand()} \"$@\"\n");
                MakeExecutable(NautilusScriptPath);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Task<bool> UnregisterContextMenuAsync()
        {
            try
            {
                File.Delete(FileManagerActionPath);
                File.Delete(KdeServiceMenuPath);
                File.Delete(NautilusScriptPath);
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }

        public Task<bool> IsContextMenuRegisteredAsync()
        {
            return Task.FromResult(File.Exists(FileManagerActionPath) || File.Exists(KdeServiceMenuPath) || File.Exists(NautilusScriptPath));
        }

        private static string NormalizeExtension(string extension) => extension.Trim().TrimStart('.').ToLowerInvariant();

        private static string GetMimeType(string ext) => $"application/x-{FilePrefix}-{ext}";

        private static string GetMimePackagePath(string ext) => Path.Combine(MimePackagesDir, $"{FilePrefix}-{ext}.xml");

        private static string GetDesktopFilePath(string ext) => Path.Combine(ApplicationsDir, $"{FilePrefix}-{ext}.desktop");

        /// <summary>
        /// 启动本程序的命令行：单文件发布时为程序本身，经 dotnet 启动时为 dotnet + 程序集
        /// </summary>
        private static string[] GetLaunchArguments()
        {
            var processPath = Environment.ProcessPath ?? string.Empty;
            if (string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { processPath, Assembly.GetEntryAssembly()?.Location ?? string.Empty };
            }
            return new[] { processPath };
        }

        /// <summary>
        /// .desktop 文件的 Exec 值：参数加双引号，引号内的 " ` $ \ 需转义，\ 本身在值中还要再转义一次，% 写作 %%
        /// </summary>
        private static string GetExecCommand()
        {
            return string.Join(" ", GetLaunchArguments().Select(arg =>
            {
                var quoted = new StringBuilder("\"");
                foreach (var c in arg)
                {
                    if (c is '"' or '`' or '$' or '\\') quoted.Append('\\');
                    quoted.Append(c);
                }
                return quoted.Append('"').ToString().Replace("\\", "\\\\").Replace("%", "%%");
            }));
        }

        private static string GetShellCommand()
        {
            return string.Join(" ", GetLaunchArguments().Select(arg => "'" + arg.Replace("'", "'\\''") + "'"));
        }

        private static void MakeExecutable(string path)
        {
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
            }
        }

        private static async Task UpdateDatabasesAsync()
        {
            await RunToolAsync("update-mime-database", MimeDir);
            await RunToolAsync("update-desktop-database", ApplicationsDir);
        }

        /// <summary>
        /// 刷新桌面数据库；工具不存在时忽略（桌面环境会在下次扫描时读取）
        /// </summary>
        private static async Task RunToolAsync(string tool, string argument)
        {
            try
            {
                var psi = new ProcessStartInfo(tool) { UseShellExecute = false };
                psi.ArgumentList.Add(argument);
                using var process = Process.Start(psi);
                if (process != null)
                {
                    await process.WaitForExitAsync();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
