using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 备份服务接口
    /// </summary>
    public interface IBackupService
    {
        Task<ApiResponse<List<BackupListItem>>> GetPhotoAlbumsAsync(int albumType = 0);
        Task<ApiResponse<List<BackupListItem>>> GetContactsListAsync(int start = 0, int limit = 115);
        Task<ApiResponse<List<BackupListItem>>> GetSmsContactsListAsync(int start = 0, int limit = 50);
        Task<ApiResponse<List<BackupListItem>>> GetWeChatFilesAsync(int offset = 0, int limit = 50);
        Task<ApiResponse<List<BackupListItem>>> GetBookmarksAsync();
        Task<ApiResponse<List<BackupListItem>>> GetFolderBackupFilesAsync(int offset = 0, int limit = 50);
        Task<ApiResponse<List<CloudBackupRecord>>> GetBackupRecordListAsync(BackupType backupType, int offset = 0, int limit = 20);
        Task<(int successCount, int totalCount, long totalSize)> BackupFolderAsync(string localFolderPath, string? targetCid = null, IProgress<(int current, int total, string currentFile)>? progress = null, CancellationToken cancellationToken = default);
        Task<(bool success, int fileCount, string localPath, string errorMessage)> DownloadBackupFromCloudAsync(
            string cloudRecordId,
            string? targetLocalPath = null,
            IProgress<BackupProgress>? progress = null,
            CancellationToken cancellationToken = default);
        Task<AutoBackupConfig> LoadAutoBackupConfigAsync();
        Task<(bool success, int successCount, int failedCount, string errorMessage)> ExecuteAutoBackupAsync(
            AutoBackupConfig config,
            IProgress<BackupProgress>? progress = null,
            CancellationToken cancellationToken = default);
    }
}
