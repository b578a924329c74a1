using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 密码箱/证照/日记服务接口
    /// </summary>
    public interface ICredentialsService
    {
        Task<CredentialListResponse?> GetPasswordListAsync(int page = 1, int limit = 100, bool? starred = null);
        Task<CredentialDetailResponse?> GetPasswordDetailAsync(string itemId);
        Task<CertificateDetailResponse?> GetCertificateDetailAsync(int id);
        Task<bool> UpdateCertificateAsync(int id, string cardName, string showName, string number, string remarks);
        Task<bool> DeletePasswordAsync(string itemId);
        Task<bool> ToggleStarAsync(string itemId, bool starred);
        Task<CertificateListResponse?> GetCertificateListAsync();
        Task<bool> AddCertificateAsync(int type, string fields);
        Task<bool> DeleteCertificateAsync(int id);
        Task<DiaryListResponse?> GetDiaryListAsync(int start = 0, int limit = 30);
        Task<int> AddDiaryAsync(string content, long userTime, int weather = 0, string mood = null, string[] tags = null);
        Task<bool> DeleteDiaryAsync(int diaryId);
    }
}
