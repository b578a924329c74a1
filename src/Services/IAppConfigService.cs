using Talrovik.Config;

namespace Talrovik.Services
{
    /// <summary>
    /// 应用配置服务接口
    /// </summary>
    public interface IAppConfigService
    {
        ApiConfig GetApiConfig();
        ApplicationConfig GetApplicationConfig();
    }
}
