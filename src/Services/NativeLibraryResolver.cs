/*
 * Routes P/Invoke loads of the native library named "ec115" in this assembly to a copy under the
 * app's runtimes folder, chosen by operating system and process architecture. Initialize registers
 * the resolver once, under a lock. From then on the runtime calls DllImportResolver for every
 * native import of the assembly. The resolver hands other library names back to default probing,
 * and for this one tries candidate paths in order and returns the first handle that loads.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Talrovik.Services;

/// <summary>
/// 原生库路径解析器
/// 用于在运行时查找特定架构的原生库
/// </summary>
public static class NativeLibraryResolver
{
    /// <summary>
    /// Written only under _lock and set only after registration succeeds, so a failed attempt can
    /// be retried.
    /// </summary>
    private static bool _initialized = false;
    private static readonly object _lock = new object();

    /// <summary>
    /// 检查是否已初始化
    /// </summary>
    public static bool IsInitialized => _initialized;

    /// <summary>
    /// 初始化原生库解析器
    /// 必须在应用程序启动时调用此方法
    /// </summary>
    public static void Initialize()
    {
        lock (_lock)
        {
            if (_initialized)
            {
                return;
            }

            // The runtime allows one resolver per assembly and throws InvalidOperationException on
            // a second registration; the flag turns repeated calls here into no-ops. Any exception
            // is rethrown with the flag still false.
            try
            {
                // 注册 DLL 导入解析器，用于查找原生库
                NativeLibrary.SetDllImportResolver(System.Reflection.Assembly.GetExecutingAssembly(), DllImportResolver);
                _initialized = true;
            }
            catch (Exception)
            {
                // 如果初始化失败，重新抛出
                throw;
            }
        }
    }

    /// <summary>
    /// DLL 导入解析器回调函数
    /// 用于解析 ec115 原生库的路径
    /// </summary>
    private static IntPtr DllImportResolver(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning IntPtr.Zero lets the runtime fall back to its normal search for every other
        // library.
        if (libraryName != "ec115")
        {
            return IntPtr.Zero;
        }

        return LoadEc115Library();
    }

    /// <summary>
    /// 加载 ec115 原生库
    /// 优先加载当前架构的库，如果不存在则尝试兼容架构
    /// </summary>
    private static IntPtr LoadEc115Library()
    {
        // 获取当前应用程序架构
        var architecture = RuntimeInformation.ProcessArchitecture;
        var isArm64 = architecture == Architecture.Arm64;

        // 构建库文件名和路径
        string libraryFileName;
        string runtimeIdentifier;

        // 确定运行时标识符
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            libraryFileName = "ec115.dll";
            // Windows architectures not listed here default to the x64 folder.
            runtimeIdentifier = architecture switch
            {
                Architecture.X64 => "win-x64",
                Architecture.X86 => "win-x86",
                Architecture.Arm64 => "win-arm64",
                _ => "win-x64"
            };
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Linux uses the x64 folder whatever the process architecture.
            libraryFileName = "libec115.so";
            runtimeIdentifier = "linux-x64"; // 目前只支持 Linux x64
        }
        else
        {
            // Any platform that is neither Windows nor Linux gets the dylib name and the osx-x64
            // folder.
            libraryFileName = "libec115.dylib";
            runtimeIdentifier = "osx-x64"; // macOS x64（虽然没有 macOS 本地库）
        }

        // 尝试加载顺序：
        // 1. 优先尝试当前架构的库（从运行时目录）
        // 2. 在 Windows ARM64 上，如果 ARM64 库不存在，尝试 win-x64（x64 可以在 ARM64 上运行，虽然有性能损失）
        // 3. 最后尝试库文件名本身

        var pathsToTry = new System.Collections.Generic.List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "runtimes", runtimeIdentifier, "native", libraryFileName)
        };

        // Windows ARM64 上回退到 x64 库
        // 注意：这会导致 ARM64 设备运行 x64 代码，有性能损失但是可以运行
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && isArm64)
        {
            var arm64LibraryPath = Path.Combine(AppContext.BaseDirectory, "runtimes", "win-arm64", "native", libraryFileName);
            var fallbackPath = Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native", libraryFileName);
            
            // 如果 ARM64 库不存在，尝试 x64 库
            if (!File.Exists(arm64LibraryPath) && File.Exists(fallbackPath))
            {
                // The x64 path is added only when the ARM64 file is missing and the x64 file
                // exists. That gives up to three candidates, for example
                // runtimes/win-arm64/native/ec115.dll, then runtimes/win-x64/native/ec115.dll,
                // then ec115.dll.
                pathsToTry.Add(fallbackPath);
            }
        }

        // 最后尝试库文件名本身（相对当前目录）
        pathsToTry.Add(libraryFileName);

        // 尝试加载各个路径
        foreach (var path in pathsToTry)
        {
            try
            {
                // Missing files are skipped before any load attempt; for the bare file name,
                // File.Exists resolves against the current working directory.
                if (File.Exists(path))
                {
                    var fileInfo = new FileInfo(path);
                }
                else
                {
                    continue;
                }

                // TryLoad reports failure by returning false, so the loop moves on to the next
                // candidate.
                if (NativeLibrary.TryLoad(path, out var handle))
                {
                    return handle;
                }
            }
            catch (BadImageFormatException)
            {
                // 架构不匹配，继续尝试下一个
                continue;
            }
            catch (Exception)
            {
                // 如果加载失败，继续尝试下一个路径
            }
        }

        // 如果所有路径都失败，返回 IntPtr.Zero，使用系统默认行为
        return IntPtr.Zero;
    }
}
