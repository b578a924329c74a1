namespace Talrovik.Services
{
    /// <summary>
    /// API 请求结果（由 ApiService 构造，Data 为反序列化后的响应体）
    /// </summary>
    public class ApiResponse<T>
    {
        public bool Success { get; set; }
        public T? Data { get; set; }
        public string? ErrorMessage { get; set; }
        public int StatusCode { get; set; }
    }
}
