using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 云解压服务接口
    /// </summary>
    public interface ICloudExtractService
    {
        bool SupportsCloudExtract(FileNode fileNode);
        Task StartExtractProcessAsync(FileNode fileNode);
        Task<ApiResponse<ExtractStatus>> PushExtractTaskAsync(string pickCode, string? password = null);
        Task<ApiResponse<(ExtractStatus Status, int Progress)>> CheckExtractStatusAsync(string pickCode);
        Task<ApiResponse<List<ExtractFileInfo>>> GetExtractFileListAsync(string pickCode);
        Task<ApiResponse<bool>> AddExtractFilesToDiskAsync(string pickCode, List<ExtractFileInfo> selectedFiles, string destinationPid, string paths = "/");
    }
}
