namespace Talrovik.Services
{
    /// <summary>
    /// API 服务器类型（ApiService 据此选择 base URL）
    /// </summary>
    public enum ApiServer
    {
        WebApi,
        Passport,
        ProApi,
        QRCode,
        Life,
        Web,
        Contacts,
        SmsBackup,
        Bookmark
    }
}
