/*
 * Exposes the AppConfig singleton as an injectable service. Reads go through AppConfig.Instance
 * and saves go to AppConfig.SaveConfig. Each section getter returns one part of whatever GetConfig
 * returns at that moment. ReloadConfig only clears the singleton field by reflection.
 */
using Talrovik.Config;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talrovik.Services;

/// <summary>
/// 应用配置服务实现
/// </summary>
public class AppConfigService : IAppConfigService
{
    public AppConfig GetConfig()
    {
        return AppConfig.Instance;
    }

    public void SaveConfig(AppConfig config)
    {
        AppConfig.SaveConfig(config);
    }

    public void ReloadConfig()
    {
        // 使用反射重置单例实例
        var field = typeof(AppConfig).GetField("_instance",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        // If there is no static non-public field named _instance, GetField returns null and this
        // call does nothing.
        field?.SetValue(null, null);
    }

    public ApiConfig GetApiConfig()
    {
        return GetConfig().Api;
    }

    public TransferConfig GetTransferConfig()
    {
        return GetConfig().Transfer;
    }

    public ApplicationConfig GetApplicationConfig()
    {
        return GetConfig().Application;
    }

    public LogConfig GetLogConfig()
    {
        return GetConfig().Log;
    }
}
