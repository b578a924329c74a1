namespace Talrovik.Services
{
    /// <summary>
    /// 验证码服务器服务接口
    /// </summary>
    public interface ICaptchaServerService
    {
    }
}
