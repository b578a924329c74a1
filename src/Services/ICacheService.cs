using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// 缓存服务接口
    /// </summary>
    public interface ICacheService
    {
        Task ClearAsync();
    }
}
