using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// 文件备注服务接口
    /// </summary>
    public interface IFileNoteService
    {
        Task<ApiResponse<string>> GetFileNoteAsync(string fileId);
        Task<ApiResponse<bool>> SetFileNoteAsync(string fileId, string note);
        Task<ApiResponse<bool>> DeleteFileNoteAsync(string fileId);
    }
}
