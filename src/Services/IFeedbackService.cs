using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 意见反馈服务接口
    /// </summary>
    public interface IFeedbackService
    {
        Task<bool> SubmitFeedbackAsync(FeedbackSubmission feedback);
        string GetSystemInfo();
    }
}
