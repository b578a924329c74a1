using System;
using System.IO;
using System.Text.Json;

namespace Talrovik.Config;

/// <summary>
/// 应用程序配置
/// </summary>
public class AppConfig
{
    /// <summary>
    /// Set once under the lock below; after that every reader gets the same object.
    /// </summary>
    private static AppConfig? _instance;
    private static readonly object _lock = new object();

    /// <summary>
    /// 配置实例（单例）
    /// </summary>
    public static AppConfig Instance
    {
        get
        {
            // The first check skips the lock once the instance exists; the second stops two
            // threads that both saw null from loading twice.
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = LoadConfig();
                    }
                }
            }
            return _instance;
        }
    }
    
    /// <summary>
    /// API配置
    /// </summary>
    public ApiConfig Api { get; set; } = new();
    
    /// <summary>
    /// 传输配置
    /// </summary>
    public TransferConfig Transfer { get; set; } = new();
    
    /// <summary>
    /// 应用程序配置
    /// </summary>
    public ApplicationConfig Application { get; set; } = new();
    
    /// <summary>
    /// 日志配置
    /// </summary>
    public LogConfig Log { get; set; } = new();

    /// <summary>
    /// 加载配置
    /// </summary>
    private static AppConfig LoadConfig()
    {
        // Any read or parse failure falls through to the catch and yields defaults that are not
        // written back, so a broken file stays on disk.
        try
        {
            var configPath = GetConfigPath();

            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                // Case-insensitive matching lets hand-edited keys like "api" bind, while
                // SaveConfig writes the property names as they are declared.
                var config = JsonSerializer.Deserialize<AppConfig>(json, new JsonSerializerOptions 
                { 
                    PropertyNameCaseInsensitive = true 
                });
                // A file holding the JSON literal null parses to null; that case falls through and
                // is overwritten with defaults.
                if (config != null)
                {
                    return config;
                }
            }

            // 配置文件不存在时写入默认值
            var defaults = new AppConfig();
            // SaveConfig swallows its own errors, so defaults are still returned when the folder
            // cannot be written.
            SaveConfig(defaults);
            return defaults;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(
                $"[AppConfig] 配置文件加载失败，回退默认值: {ex.Message}");
            return new AppConfig();
        }
    }

    /// <summary>
    /// 保存配置
    /// </summary>
    /// <param name="config">配置对象</param>
    public static void SaveConfig(AppConfig config)
    {
        try
        {
            var configPath = GetConfigPath();
            var directory = Path.GetDirectoryName(configPath);

            // Path.GetDirectoryName can return null or empty, in which case creating the folder is
            // skipped.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions 
            { 
                WriteIndented = true 
            });
            // The whole file is rewritten in one call, replacing any previous content.
            File.WriteAllText(configPath, json);
        }
        catch (Exception ex)
        {
            // 保存配置失败时记录错误（不抛出异常，因为配置保存失败不应该中断程序运行）
            System.Diagnostics.Debug.WriteLine(
                $"[AppConfig] 配置保存失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 获取配置文件路径
    /// </summary>
    private static string GetConfigPath()
    {
        // Resolves to the per-user roaming application data folder on each platform, so every user
        // keeps a separate file.
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var appFolderPath = Path.Combine(appDataPath, "lanmeTro");
        return Path.Combine(appFolderPath, "appsettings.json");
    }
}

/// <summary>
/// API配置
/// </summary>
public class ApiConfig
{
    /// <summary>
    /// Web API基础URL
    /// </summary>
    public string WebApiBaseUrl { get; set; } = "https://webapi.115.com";
    
    /// <summary>
    /// Passport API基础URL
    /// </summary>
    public string PassportApiBaseUrl { get; set; } = "https://passportapi.115.com";
    
    /// <summary>
    /// Pro API基础URL
    /// </summary>
    public string ProApiBaseUrl { get; set; } = "https://proapi.115.com";
    
    /// <summary>
    /// Upload API基础URL
    /// </summary>
    public string UploadApiBaseUrl { get; set; } = "https://uplb.115.com";
    
    /// <summary>
    /// 请求超时时间（秒）
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 60;
    
    /// <summary>
    /// 请求重试次数
    /// </summary>
    public int RetryCount { get; set; } = 3;
    
    /// <summary>
    /// 请求重试延时（毫秒）
    /// </summary>
    public int RetryDelayMs { get; set; } = 1000;
}

/// <summary>
/// 传输配置
/// </summary>
public class TransferConfig
{
    /// <summary>
    /// 最大并发下载数
    /// </summary>
    public int MaxConcurrentDownloads { get; set; } = 3;
    
    /// <summary>
    /// 最大并发上传数
    /// </summary>
    public int MaxConcurrentUploads { get; set; } = 2;
    
    /// <summary>
    /// 下载缓冲区大小（字节）
    /// </summary>
    public int DownloadBufferSize { get; set; } = 8192;
    
    /// <summary>
    /// 上传缓冲区大小（字节）
    /// </summary>
    public int UploadBufferSize { get; set; } = 8192;
    
    /// <summary>
    /// 分片大小（字节，仅用于上传）
    /// </summary>
    public int ChunkSize { get; set; } = 10 * 1024 * 1024; // 10MB
    
    /// <summary>
    /// 失败任务自动重试
    /// </summary>
    public bool AutoRetryFailedTasks { get; set; } = true;
    
    /// <summary>
    /// 最大重试次数
    /// </summary>
    public int MaxRetryCount { get; set; } = 3;
}

/// <summary>
/// 应用程序配置
/// </summary>
public class ApplicationConfig
{
    /// <summary>
    /// 应用程序名称
    /// </summary>
    public string AppName { get; set; } = "115生活";
    
    /// <summary>
    /// 版本号
    /// </summary>
    public string Version { get; set; } = Helpers.VersionHelper.GetVersionShort();
    
    /// <summary>
    /// 默认下载目录
    /// </summary>
    public string? DefaultDownloadDirectory { get; set; }
    
    /// <summary>
    /// 启动时检查更新
    /// </summary>
    public bool CheckUpdateOnStartup { get; set; } = true;
    
    /// <summary>
    /// 最小化到系统托盘
    /// </summary>
    public bool MinimizeToTray { get; set; }
    
    /// <summary>
    /// 主题 (Auto/Light/Dark)
    /// </summary>
    public string Theme { get; set; } = "Auto";
    
    /// <summary>
    /// 界面语言 (zh-CN/en-US)
    /// </summary>
    public string Language { get; set; } = "zh-CN";
}

/// <summary>
/// 日志配置
/// </summary>
public class LogConfig
{
    /// <summary>
    /// 日志级别 (Debug/Info/Warning/Error)
    /// </summary>
    public string LogLevel { get; set; } = "Info";
    
    /// <summary>
    /// 日志保留天数
    /// </summary>
    public int RetentionDays { get; set; } = 7;
    
    /// <summary>
    /// 单个日志文件最大大小（MB）
    /// </summary>
    public int MaxFileSizeMB { get; set; } = 10;
    
    /// <summary>
    /// 启用控制台输出
    /// </summary>
    public bool EnableConsoleLog { get; set; } = true;
    
    /// <summary>
    /// 启用文件输出
    /// </summary>
    public bool EnableFileLog { get; set; } = true;
}
