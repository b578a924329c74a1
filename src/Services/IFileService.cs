using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 文件服务接口
    /// </summary>
    public interface IFileService
    {
        Task<ApiResponse<FileListResponse>> GetFileListAsync(
            string folderId = "0",
            int offset = 0,
            int limit = 115,
            string order = "user_utime",
            bool asc = false,
            int? fileType = null);
        Task<ApiResponse<bool>> SetFileLabelsAsync(string fileId, string labelIds);
        Task<ApiResponse<FileListResponse>> GetStarredFilesAsync(int offset = 0, int limit = 100);
        Task<ApiResponse<FileListResponse>> GetRecentUploadFilesAsync(int offset = 0, int limit = 40);
        Task<ApiResponse<FileListResponse>> GetRecentReceiveFilesAsync(int offset = 0, int limit = 40);
        Task<ApiResponse<FileNode>> GetFileInfoAsync(string fileId);
        Task<ApiResponse<string>> CreateFolderAsync(string parentId, string folderName);
        Task<ApiResponse<bool>> DeleteFilesAsync(List<string> fileIds);
        Task<ApiResponse<bool>> RenameFileAsync(string fileId, string newName);
        Task<ApiResponse<bool>> MoveFilesAsync(List<string> fileIds, string targetFolderId);
        Task<ApiResponse<bool>> CopyFilesAsync(List<string> fileIds, string targetFolderId);
        Task<ApiResponse<string>> GetDownloadUrlAsync(string pickCode);
        Task<ApiResponse<VideoPlayInfo>> GetVideoPlayUrlAsync(
            string pickCode,
            int shareId = 0,
            int local = 0,
            string platform = null,
            int? definition = null,
            int? audioTrack = null);
        Task<ApiResponse<VideoPlayInfo>> GetVideoPlayUrlProApiAsync(string pickCode, string shareId = null, int? audioTrack = null, string definition = null);
        Task<ApiResponse<DocumentPreviewInfo>> GetDocumentPreviewUrlAsync(string pickCode, int shareId = 0);
        Task<ApiResponse<ImageInfo>> GetImageUrlAsync(string pickCode, int shareId = 0);
        Task<ApiResponse<AudioPlayInfo>> GetAudioPlayUrlAsync(string pickCode, int shareId = 0);
        Task<ApiResponse<bool>> ReportVideoPlayAsync(string pickCode, long playTime, long definition = 0, bool isFinished = false);
        Task<ApiResponse<bool>> ReportAudioPlayAsync(string pickCode, long playTime);
        Task<ApiResponse<SubtitleListResponse>> GetSubtitleListAsync(string pickCode);
        Task<ApiResponse<string>> GetSubtitleContentAsync(string url);
        Task<ApiResponse<List<FileNode>>> SearchFilesAsync(
            string keyword,
            int offset = 0,
            int limit = 100);
        Task<ApiResponse<bool>> StarFileAsync(string fileId, bool star);
        Task<ApiResponse<bool>> SetFileTopAsync(string fileId, bool top);
        Task<ApiResponse<bool>> SetFileRemarksAsync(string fileId, string remarks);
        Task<ApiResponse<bool>> SetFileRatingAsync(string fileId, int rating);
        Task<ApiResponse<SpaceInfoData>> GetSpaceInfoAsync(bool countSpaceNums = true);
        string GetCookie();
        Task<ApiResponse<(List<FileNode> files, List<FileNode> path, int totalCount)>> GetFileListWithPathAsync(
            string folderId = "0",
            int offset = 0,
            int limit = 115,
            string sortField = "user_utime",
            bool ascending = false);
    }
}
