using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// API 请求服务接口
    /// </summary>
    public interface IApiService
    {
        event EventHandler? SessionExpired;

        void SetCookie(string cookie);
        string GetCookie();

        // 指定服务器的请求
        Task<ApiResponse<T>> GetAsync<T>(ApiServer server, string endpoint, Dictionary<string, string>? parameters = null);
        Task<ApiResponse<T>> PostFormAsync<T>(ApiServer server, string endpoint, Dictionary<string, string> formData);

        // 根据端点自动选择URL
        Task<ApiResponse<T>> GetAsync<T>(string endpoint, Dictionary<string, string>? parameters = null);
        Task<ApiResponse<T>> PostAsync<T>(string endpoint, object? body = null);
        Task<ApiResponse<T>> PostAsync<T>(string endpoint, byte[] data, string contentType = "application/octet-stream");
        Task<ApiResponse<T>> PostFormAsync<T>(string endpoint, Dictionary<string, string> formData);
        Task<ApiResponse<T>> PostFormAsync<T>(string endpoint, IEnumerable<KeyValuePair<string, string>> formData);
    }
}
