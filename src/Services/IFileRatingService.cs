using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// 文件评分服务接口
    /// </summary>
    public interface IFileRatingService
    {
        Task<Dictionary<string, int>> GetAllRatingsAsync();
        Task SetRatingAsync(string fileId, int rating);
    }
}
