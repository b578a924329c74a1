namespace Talrovik.Services
{
    /// <summary>
    /// 退出登录响应（调用方忽略结果，不读取任何字段）
    /// </summary>
    public class LogoutResponse
    {
    }
}
