using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 认证服务接口
    /// </summary>
    public interface IAuthService
    {
        Task<bool> IsLoggedInAsync();
        Task<ApiResponse<LoginResponse>> LoginWithQRCodeAsync();
        Task<ApiResponse<QRCodeStatus>> CheckQRCodeStatusAsync(string uid, string sign, long time);
        Task<ApiResponse<QRCodeLoginResponse>> CompleteQRCodeLoginAsync(string uid);
        Task<ApiResponse<UserInfo>> GetUserInfoAsync();
        Task LogoutAsync();
        UserInfo? GetCurrentUser();
        Task<ApiResponse<string>> GetUserIdAsync();
        Task<ApiResponse<SendSmsResponse>> SendSmsCodeAsync(string phoneNumber, string? aliCaptcha = null, string? smsTemplate = null);
        Task<ApiResponse<SmsLoginResponse>> LoginWithSmsCodeAsync(string phoneNumber, string smsCode);
        Task<ApiResponse<AccountLoginResponse>> LoginWithPasswordAsync(string account, string password, string? aliCaptcha = null);
        Task<ApiResponse<BindMobileResponse>> BindMobileAsync(string phoneNumber, string smsCode, string? token = null);
        Task<ApiResponse<TwoStepSendCodeResponse>> SendTwoStepVerificationCodeAsync(string userId);
        Task<ApiResponse<TwoStepLoginResponse>> SubmitTwoStepVerificationCodeAsync(string account, string smsCode);
    }
}
