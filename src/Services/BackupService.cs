/*
 * Backs up and restores this app's local state, and moves backup data between local folders and a
 * cloud account. CreateBackupAsync, ExportBackupAsync, ImportBackupAsync and RestoreBackupAsync
 * snapshot settings, starred IDs, ratings and pins to a JSON file and write them back, with a list
 * of exported files kept in settings. FullBackupAsync and IncrementalBackupAsync copy folder trees
 * under a backup base path and store per-file MD5 hashes in settings. UploadBackupToCloudAsync
 * writes cloud records whose JSON content (backupName, backupType, timestamp, cloudFolderCid,
 * md5Hashes) is parsed back by the download, sync and auto-backup methods, so those keys must stay
 * in step across all of them.
 */
using System.Text.Json;
using Aliyun.OSS;
using Talrovik.Models;
using Newtonsoft.Json.Linq;

namespace Talrovik.Services;

/// <summary>
/// Implements IBackupService on the six injected services. Its only mutable state is the
/// folder-backup flag and the timer dictionary; history, metadata and restored values go through
/// ISettingsService, and copies and config go to the file system.
/// </summary>
public class BackupService : IBackupService
{
    /// <summary>
    /// The settings store also holds the export history, the per-folder hash metadata and the
    /// starred IDs parked by a restore.
    /// </summary>
    private readonly ISettingsService _settingsService;
    private readonly IFileService _fileService;
    private readonly IFileRatingService _fileRatingService;
    private readonly IPinnedFilesService _pinnedFilesService;
    private readonly IApiService _apiService;
    private readonly IUploadService _uploadService;
    /// <summary>
    /// Settings key for the list of exported BackupInfo entries. GetBackupHistoryAsync reads and
    /// prunes it, and AddToBackupHistoryAsync and RemoveBackupHistoryAsync rewrite it whole.
    /// </summary>
    private const string BackupHistoryKey = "BackupHistory";
    /// <summary>
    /// Settings key for BackupMetadata. Per backupName it holds a map from relative path to MD5 hex
    /// and the last backup time; FullBackupAsync and IncrementalBackupAsync read and write it.
    /// </summary>
    private const string BackupMetadataKey = "FileSystemBackupMetadata";
    /// <summary>
    /// BackupFolderAsync sets this only after its argument checks and clears it in its finally
    /// block. A call that finds it true throws instead of starting a second folder upload.
    /// </summary>
    private bool _isFolderBackupInProgress = false;

    // 定时备份任务字典
    private readonly Dictionary<string, Timer> _scheduledBackupTimers = new();
    /// <summary>
    /// Taken by StartScheduledBackup and StopScheduledBackup around every change to the timer
    /// dictionary.
    /// </summary>
    private readonly object _timerLock = new();

    public BackupService(
        ISettingsService settingsService,
        IFileService fileService,
        IFileRatingService fileRatingService,
        IPinnedFilesService pinnedFilesService,
        IApiService apiService,
        IUploadService uploadService)
    {
        _settingsService = settingsService;
        _fileService = fileService;
        _fileRatingService = fileRatingService;
        _pinnedFilesService = pinnedFilesService;
        _apiService = apiService;
        _uploadService = uploadService;
    }

    /// <summary>
    /// The collectors run one after another. An exception from the rating or pinned services
    /// reaches the caller. CollectSettingsAsync and CollectStarredFilesAsync catch their own errors
    /// and return what they have, so a partial snapshot can come back without any error.
    /// </summary>
    public async Task<BackupData> CreateBackupAsync()
    {
        var backup = new BackupData
        {
            CreatedAt = DateTime.Now,
            DeviceName = Environment.MachineName
        };

        try
        {
            // 收集设置
            backup.Settings = await CollectSettingsAsync();

            // 收集星标文件ID
            backup.StarredFiles = await CollectStarredFilesAsync();

            // 收集文件评分
            backup.FileRatings = await _fileRatingService.GetAllRatingsAsync();

            // 收集置顶文件
            var pinnedIds = await _pinnedFilesService.GetPinnedFileIdsAsync();
            // ToList gives the snapshot its own list rather than the service's enumerable.
            backup.PinnedFiles = pinnedIds.ToList();

            // 文件备注（如果有的话）
            backup.FileNotes = new Dictionary<string, string>();

        }
        catch (Exception)
        {
            // 收集备份数据失败
            throw;
        }

        return backup;
    }

    /// <summary>
    /// Builds a fresh snapshot, writes it as indented camel-case JSON over any existing file, then
    /// records it in history. Any exception from collecting, serialising or writing returns false.
    /// The history step catches its own errors, so once the file is written the result stays true.
    /// </summary>
    public async Task<bool> ExportBackupAsync(string filePath)
    {
        try
        {
            var backup = await CreateBackupAsync();
            
            // The camel-case names still bind on import, because ImportBackupAsync reads with
            // case-insensitive property matching.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            var json = JsonSerializer.Serialize(backup, options);
            await File.WriteAllTextAsync(filePath, json);

            // 更新备份历史
            await AddToBackupHistoryAsync(filePath, backup);

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Only parses the file; nothing is applied until the result is passed to RestoreBackupAsync.
    /// It returns null for a missing file, unreadable or malformed JSON, or a file holding the JSON
    /// literal null.
    /// </summary>
    public async Task<BackupData?> ImportBackupAsync(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(filePath);
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var backup = JsonSerializer.Deserialize<BackupData>(json, options);
            return backup;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes back, in order, settings, ratings and pins, each awaited one at a time. There is no
    /// rollback, so an exception partway leaves the earlier writes in place and returns false.
    /// Starred files are not re-starred here: their IDs are parked under the StarredFilesToRestore
    /// setting. An empty starred list writes nothing, so any value parked earlier stays.
    /// </summary>
    public async Task<bool> RestoreBackupAsync(BackupData backup)
    {
        try
        {
            // 恢复设置
            foreach (var setting in backup.Settings)
            {
                // Each value goes back under the same key CollectSettingsAsync read it from.
                await _settingsService.SaveSettingAsync(setting.Key, setting.Value);
            }

            // 恢复文件评分
            foreach (var rating in backup.FileRatings)
            {
                await _fileRatingService.SetRatingAsync(rating.Key, rating.Value);
            }

            // 恢复置顶文件
            foreach (var fileId in backup.PinnedFiles)
            {
                await _pinnedFilesService.PinFileAsync(fileId);
            }

            // 恢复星标文件（需要重新标记）
            if (backup.StarredFiles.Count > 0)
            {
                await _settingsService.SaveSettingAsync("StarredFilesToRestore", backup.StarredFiles);
            }


            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Loads the stored list and keeps only entries whose file still exists, saving the shorter
    /// list only when something was dropped. Example: 5 stored entries, 2 of them deleted from
    /// disk, returns 3 and saves those 3. A missing list or any error returns an empty list instead
    /// of throwing.
    /// </summary>
    public async Task<List<BackupInfo>> GetBackupHistoryAsync()
    {
        try
        {
            var history = await _settingsService.GetSettingAsync<List<BackupInfo>>(BackupHistoryKey);
            if (history == null)
            {
                return new List<BackupInfo>();
            }

            // 过滤掉不存在的文件
            var validHistory = history.Where(h => File.Exists(h.FilePath)).ToList();
            
            // 如果有文件被删除，更新历史记录
            if (validHistory.Count != history.Count)
            {
                await _settingsService.SaveSettingAsync(BackupHistoryKey, validHistory);
            }

            return validHistory;
        }
        catch (Exception)
        {
            return new List<BackupInfo>();
        }
    }

    /// <summary>
    /// Works on the already pruned list from GetBackupHistoryAsync, so an entry whose file is gone
    /// returns false even though it was stored. Paths match by exact ordinal string equality. Only
    /// the first match is removed; AddToBackupHistoryAsync keeps paths unique.
    /// </summary>
    public async Task<bool> RemoveBackupHistoryAsync(string filePath)
    {
        try
        {
            var history = await GetBackupHistoryAsync();
            var item = history.FirstOrDefault(h => h.FilePath == filePath);
            if (item != null)
            {
                history.Remove(item);
                await _settingsService.SaveSettingAsync(BackupHistoryKey, history);
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a fixed set of seven keys. Strings go in only when non-empty and the two concurrency
    /// counts only when positive, so an unset or zero value is left out and a restore will not
    /// overwrite it. The two booleans are always stored with whatever value the read returned. An
    /// exception stops collection but keeps the keys gathered before it.
    /// </summary>
    private async Task<Dictionary<string, object>> CollectSettingsAsync()
    {
        var settings = new Dictionary<string, object>();

        try
        {
            // 下载目录
            var downloadDir = await _settingsService.GetSettingAsync<string>("DownloadDirectory");
            if (!string.IsNullOrEmpty(downloadDir))
                settings["DownloadDirectory"] = downloadDir;

            // 并发下载数
            var maxDownloads = await _settingsService.GetSettingAsync<int>("MaxConcurrentDownloads");
            if (maxDownloads > 0)
                settings["MaxConcurrentDownloads"] = maxDownloads;

            // 并发上传数
            var maxUploads = await _settingsService.GetSettingAsync<int>("MaxConcurrentUploads");
            if (maxUploads > 0)
                settings["MaxConcurrentUploads"] = maxUploads;

            // 最小化到托盘
            var minimizeToTray = await _settingsService.GetSettingAsync<bool>("MinimizeToTray");
            settings["MinimizeToTray"] = minimizeToTray;

            // 自动检查更新
            var autoCheck = await _settingsService.GetSettingAsync<bool>("CheckUpdateOnStartup");
            settings["CheckUpdateOnStartup"] = autoCheck;

            // 主题
            var theme = await _settingsService.GetSettingAsync<string>("Theme");
            if (!string.IsNullOrEmpty(theme))
                settings["Theme"] = theme;

            // 语言
            var language = await _settingsService.GetSettingAsync<string>("Language");
            if (!string.IsNullOrEmpty(language))
                settings["Language"] = language;

        }
        catch (Exception)
        {
        }

        return settings;
    }

    /// <summary>
    /// Pages through starred files 1000 at a time, moving offset forward by the page size. The loop
    /// ends on an unsuccessful response, a null payload, an empty page or a short page. An
    /// exception keeps the IDs collected so far.
    /// </summary>
    private async Task<List<string>> CollectStarredFilesAsync()
    {
        var starredFileIds = new List<string>();

        try
        {
            // 获取所有星标文件（分页获取）
            int offset = 0;
            const int limit = 1000;
            bool hasMore = true;

            while (hasMore)
            {
                var response = await _fileService.GetStarredFilesAsync(offset, limit);
                if (response.Success && response.Data != null && response.Data.Files.Count > 0)
                {
                    starredFileIds.AddRange(response.Data.Files.Select(f => f.FileId));
                    offset += limit;
                    // Example: 2350 starred files take calls at offsets 0, 1000 and 2000, which
                    // return 1000, 1000 and 350; the short page ends the loop. With exactly 2000 a
                    // fourth call returns nothing and ends it.
                    hasMore = response.Data.Files.Count == limit;
                }
                else
                {
                    hasMore = false;
                }
            }

        }
        catch (Exception)
        {
        }

        return starredFileIds;
    }

    /// <summary>
    /// Replaces any entry for the same path with a new one carrying the snapshot's time, device and
    /// file size, so re-exporting to one path never adds a duplicate. Errors are caught and
    /// dropped, so a history failure never turns an export into a failure.
    /// </summary>
    private async Task AddToBackupHistoryAsync(string filePath, BackupData backup)
    {
        try
        {
            var history = await GetBackupHistoryAsync();
            
            // 移除相同路径的旧记录
            history.RemoveAll(h => h.FilePath == filePath);

            // 添加新记录
            var fileInfo = new FileInfo(filePath);
            // The size is read from the file ExportBackupAsync has just written. If the file
            // cannot be read, the exception skips the whole history update.
            history.Add(new BackupInfo
            {
                FilePath = filePath,
                CreatedAt = backup.CreatedAt,
                DeviceName = backup.DeviceName,
                FileSize = fileInfo.Length
            });

            // 只保留最近20条记录
            if (history.Count > 20)
            {
                // Trimming happens only above 20 entries. Example: 21 entries are sorted newest
                // first and the oldest is dropped. At 20 or fewer the list stays in insertion
                // order; after a trim it stays newest first.
                history = history.OrderByDescending(h => h.CreatedAt).Take(20).ToList();
            }

            await _settingsService.SaveSettingAsync(BackupHistoryKey, history);
        }
        catch (Exception)
        {
        }
    }

    #region 115云端备份API

    /// <summary>
    /// 获取备份设备信息
    /// </summary>
    public async Task<ApiResponse<CloudBackupDevice>> GetBackupDeviceAsync(BackupType backupType, string deviceId)
    {
        // The enum goes as its integer value in backup_type, and ApiService deserialises the reply
        // into CloudBackupDevice. Exceptions become a failed ApiResponse carrying the message, the
        // same pattern as the other cloud wrappers below.
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                ["backup_type"] = ((int)backupType).ToString(),
                ["device_id"] = deviceId
            };

            return await _apiService.GetAsync<CloudBackupDevice>("https://proapi.115.com/android/2.0/backup/device", queryParams);
        }
        catch (Exception ex)
        {
            return new ApiResponse<CloudBackupDevice> { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 保存备份设备信息
    /// </summary>
    public async Task<ApiResponse<object>> SaveBackupDeviceAsync(BackupType backupType, string deviceId, string deviceData)
    {
        // Same endpoint as the lookup above, posted as a form. deviceData is passed through as an
        // opaque string.
        try
        {
            var formData = new Dictionary<string, string>
            {
                ["backup_type"] = ((int)backupType).ToString(),
                ["device_id"] = deviceId,
                ["device_data"] = deviceData
            };

            return await _apiService.PostFormAsync<object>("https://proapi.115.com/android/2.0/backup/device", formData);
        }
        catch (Exception ex)
        {
            return new ApiResponse<object> { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 获取备份记录列表
    /// </summary>
    public async Task<ApiResponse<List<CloudBackupRecord>>> GetBackupRecordListAsync(BackupType backupType, int offset = 0, int limit = 20)
    {
        // Unlike the other record calls, this one takes the raw JObject and pulls out its data
        // field itself, then binds it to CloudBackupRecord with Json.NET. A missing data field is
        // an error. A data value that is JSON null converts to null and yields an empty list
        // marked as success.
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                ["action"] = "list",
                ["backup_type"] = ((int)backupType).ToString(),
                ["offset"] = offset.ToString(),
                ["limit"] = limit.ToString()
            };

            // Each caller in this class asks for offset 0 and at most 100 records, so the lookup,
            // sync and status methods see only that window.
            var response = await _apiService.GetAsync<JObject>("https://proapi.115.com/android/2.0/backup/record", queryParams);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<List<CloudBackupRecord>> { Success = false, ErrorMessage = response.ErrorMessage };
            }

            // 解析数据
            var dataArray = response.Data["data"];
            if (dataArray == null)
            {
                return new ApiResponse<List<CloudBackupRecord>> { Success = false, ErrorMessage = "响应中缺少data字段" };
            }

            var records = dataArray.ToObject<List<CloudBackupRecord>>();
            return new ApiResponse<List<CloudBackupRecord>> 
            { 
                Success = true, 
                Data = records ?? new List<CloudBackupRecord>() 
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<CloudBackupRecord>> { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 获取备份记录详情
    /// </summary>
    public async Task<ApiResponse<CloudBackupRecord>> GetBackupRecordDetailAsync(string recordId)
    {
        // Uses action=detail and lets ApiService bind the reply straight to CloudBackupRecord.
        // DownloadBackupFromCloudAsync reads RecordContent from the result.
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                ["action"] = "detail",
                ["record_id"] = recordId
            };

            return await _apiService.GetAsync<CloudBackupRecord>("https://proapi.115.com/android/2.0/backup/record", queryParams);
        }
        catch (Exception ex)
        {
            return new ApiResponse<CloudBackupRecord> { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 添加备份记录
    /// </summary>
    public async Task<ApiResponse<object>> AddBackupRecordAsync(BackupType backupType, long backupSize, int backupCount, string deviceName, bool isAuto, string recordContent)
    {
        // is_auto goes as 1 or 0; both callers in this class pass false. The server stores
        // recordContent as opaque text, but FindLatestFullBackupAsync,
        // DownloadBackupFromCloudAsync and the sync and status methods parse its JSON keys back,
        // so those keys are a contract with them.
        try
        {
            var formData = new Dictionary<string, string>
            {
                ["action"] = "add",
                ["backup_type"] = ((int)backupType).ToString(),
                ["backup_size"] = backupSize.ToString(),
                ["backup_count"] = backupCount.ToString(),
                ["device_name"] = deviceName,
                ["is_auto"] = isAuto ? "1" : "0",
                ["record_content"] = recordContent
            };

            return await _apiService.PostFormAsync<object>("https://proapi.115.com/android/2.0/backup/record", formData);
        }
        catch (Exception ex)
        {
            return new ApiResponse<object> { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 清空备份记录
    /// </summary>
    public async Task<ApiResponse<object>> ClearBackupRecordsAsync(BackupType backupType)
    {
        // Clears every record of the given type on the server. No local folder or setting is
        // touched.
        try
        {
            var formData = new Dictionary<string, string>
            {
                ["action"] = "clear",
                ["backup_type"] = ((int)backupType).ToString()
            };

            return await _apiService.PostFormAsync<object>("https://proapi.115.com/android/2.0/backup/record", formData);
        }
        catch (Exception ex)
        {
            return new ApiResponse<object> { Success = false, ErrorMessage = ex.Message };
        }
    }


    #endregion

    #region 文件夹备份方法

    #region 云端备份目录操作
    /// <summary>
    /// 获取或创建备份目录
    /// </summary>
    /// <param name="subPath">子目录名称</param>
    /// <returns>备份目录CID</returns>
    public async Task<string?> GetOrCreateBackupDirectoryAsync(string? subPath = null)
    {
        // Calls getpackage with the sys_dir value and is_create=1, adding path only when a
        // non-blank subPath is given. It returns the folder ID, or null on any failure: a failed
        // request, a non-success state, a missing ID, or -1.
        try
        {
            // 使用 sys_dir=70 参数获取备份目录
            var queryParams = new Dictionary<string, string>
            {
                ["sys_dir"] = "70",
                ["is_create"] = "1"
            };
            if (!string.IsNullOrWhiteSpace(subPath))
            {
                queryParams["path"] = subPath;
            }

            var response = await _apiService.GetAsync<JObject>(ApiServer.ProApi, "/android/1.0/files/getpackage", queryParams);

            if (!response.Success || response.Data == null)
            {
                return null;
            }

            // 检查响应状态
            var state = response.Data["state"];
            // state may come back as a boolean or a number. Comparing its text accepts true in any
            // letter case, or 1. A response with no state counts as success.
            if (state != null && state.ToString().ToLower() != "true" && state.ToString() != "1")
            {
                return null;
            }

            // 获取CID - 可能在根级别或在data字段中
            var cidToken = response.Data["cid"];
            // The ID is looked for at the root first and then under data.cid. An empty root value
            // also falls through to data.
            string? cid = cidToken?.ToString();
            if (string.IsNullOrEmpty(cid))
            {
                cid = response.Data["data"]?["cid"]?.ToString();
            }
            if (cid == "-1" || string.IsNullOrEmpty(cid))
            {
                return null;
            }

            return cid;
        }
        catch (Exception ex)
        {
            return null;
        }
    }
    #endregion

    /// <summary>
    /// 批量按SHA1值查询文件是否已存在（秒传）
    /// </summary>
    /// <param name="sha1List">SHA1值列表</param>
    /// <param name="cid">目标文件夹CID</param>
    /// <returns>已存在的文件字典（key=sha1, value=fileId）</returns>
    public async Task<Dictionary<string, string>> CheckFilesBySha1Async(List<string> sha1List, string cid)
    {
        // Returns a map from SHA1 to file ID for the hashes the server already has under cid. Null
        // or empty input returns an empty map without a request. A failed request, a non-success
        // state or an exception also returns an empty map, which the caller cannot tell from "no
        // matches".
        var result = new Dictionary<string, string>();

        if (sha1List == null || sha1List.Count == 0)
        {
            return result;
        }

        try
        {
            // 将SHA1列表拼接成逗号分隔的字符串
            var sha1s = string.Join(",", sha1List);

            // All hashes travel in one comma-separated form field. BackupFolderAsync keeps each
            // call to at most 100 hashes.
            var queryParams = new Dictionary<string, string>
            {
                ["sha1s"] = sha1s,
                ["cid"] = cid
            };

            var response = await _apiService.PostFormAsync<JObject>(ApiServer.ProApi, "/android/2.0/ufile/get_by_sha1s", queryParams);

            if (!response.Success || response.Data == null)
            {
                return result;
            }

            // 检查响应状态
            var state = response.Data["state"];
            if (state != null && state.ToString().ToLower() != "true" && state.ToString() != "1")
            {
                return result;
            }

            // 解析结果 - 返回的是JSON对象，key是sha1值，value是文件ID
            if (response.Data["data"] is JObject dataObject)
            {
                foreach (var prop in dataObject.Properties())
                {
                    // Each property name is a hash as the server spelled it. BackupFolderAsync
                    // looks up the uppercase hex from ComputeFileSha1 with ContainsKey, which is
                    // case-sensitive.
                    result[prop.Name] = prop.Value.ToString();
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            return result;
        }
    }

    /// <summary>
    /// Streams the file through SHA1 and formats the 20-byte digest as 40 uppercase hex characters:
    /// BitConverter gives pairs like 0A-1B, and removing the dashes gives 0A1B. It throws when the
    /// file cannot be opened, and BackupFolderAsync catches that per file.
    /// </summary>
    private static string ComputeFileSha1(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        using var sha1 = System.Security.Cryptography.SHA1.Create();
        var hash = sha1.ComputeHash(stream);
        return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
    }

    /// <summary>
    /// 检查API响应状态（root级state字段）
    /// </summary>
    private ApiResponse<List<BackupListItem>>? CheckApiState(JObject responseData, string apiName)
    {
        // Returns null when the response counts as a success, meaning state is missing, true or 1,
        // so callers carry on only on null. Otherwise the message is taken from error, then
        // message, then a fixed fallback, with errNo or errno in brackets in front when present.
        // Example: state false, errno 990 and error X give the message [990] X.
        var stateToken = responseData["state"];
        if (stateToken == null)
        {
            return null;
        }

        var stateValue = stateToken.ToString().ToLower();
        if (stateValue == "true" || stateValue == "1")
        {
            return null;
        }

        var error = responseData["error"]?.ToString() 
            ?? responseData["message"]?.ToString() 
            ?? "API返回错误";
        var errno = responseData["errNo"]?.ToString() 
            ?? responseData["errno"]?.ToString() 
            ?? "";
        
        return new ApiResponse<List<BackupListItem>>
        {
            Success = false,
            ErrorMessage = string.IsNullOrEmpty(errno) ? error : $"[{errno}] {error}"
        };
    }

    #region 线上备份入口

    /// <summary>
    /// 获取相册备份列表
    /// </summary>
    public async Task<ApiResponse<List<BackupListItem>>> GetPhotoAlbumsAsync(int albumType = 0)
    {
        // Asks for up to 200 albums from offset 0, ordered by update time. album_type is sent only
        // when it is positive, so the default 0 leaves it out.
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                ["offset"] = "0",
                ["limit"] = "200",
                ["order"] = "update_time"
            };
            if (albumType > 0)
            {
                queryParams["album_type"] = albumType.ToString();
            }

            var response = await _apiService.GetAsync<JObject>(ApiServer.ProApi, "/android/2.0/photo/albumlist", queryParams);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = response.ErrorMessage ?? "请求失败" };
            }

            var stateCheckResult = CheckApiState(response.Data, "GetPhotoAlbums");
            if (stateCheckResult != null) return stateCheckResult;

            var items = new List<BackupListItem>();
            var dataToken = response.Data["data"];

            if (dataToken != null)
            {
                // data 可能是数组 (新格式: meta.album_types[].albums[]) 或对象 (旧格式: list[])
                // 需要收集所有相册条目，跳过 album_types 等附属数组
                var albumList = new List<JToken>();
                
                // Three response shapes are accepted, in this order: data is itself an array;
                // data.list is an array; otherwise data is an object whose array properties and
                // album_id-bearing object properties are all gathered.
                if (dataToken is JArray outerArr)
                {
                    albumList.AddRange(outerArr);
                }
                else if (dataToken["list"] is JArray listArr)
                {
                    albumList.AddRange(listArr);
                }
                else if (dataToken is JObject dataObj)
                {
                    // data 是对象，遍历所有属性，找出数组类型的属性作为相册列表
                    // 跳过 album_types 等附属数组（meta.album_types 里的数组包含 type_id/type_name 而非 album_id）
                    foreach (var prop in dataObj.Properties())
                    {
                        // This branch runs only when list was not an array, so skipping it here
                        // drops a list value of any other shape.
                        if (prop.Name == "list") continue; // 已由 listArr 处理
                        // Every array property is taken, not only album arrays. Entries from side
                        // arrays that have neither album_id nor album_name are dropped by the
                        // check below.
                        if (prop.Value is JArray propArr)
                        {
                            albumList.AddRange(propArr);
                        }
                        else if (prop.Value is JObject propObj && propObj["album_id"] != null)
                        {
                            albumList.Add(propObj);
                        }
                    }
                }
                
                foreach (var album in albumList)
                {
                    var albumId = album["album_id"]?.ToString() ?? "";
                    var albumName = album["album_name"]?.ToString() ?? "";
                    
                    if (string.IsNullOrEmpty(albumId) && string.IsNullOrEmpty(albumName)) continue;
                    
                    // A missing or non-numeric photo_count parses to 0, which also picks the plain
                    // 相册 subtitle below.
                    int.TryParse(album["photo_count"]?.ToString() ?? "0", out int count);
                    
                    // album_cover 可能是字符串URL，也可能是对象 {width, height, image_uri}
                    var coverToken = album["album_cover"];
                    string? thumbUrl = "";
                    // An object cover gives image_uri, falling back to url. Any non-null scalar is
                    // taken as its text, and a JSON null leaves the thumbnail empty.
                    if (coverToken != null)
                    {
                        if (coverToken.Type == JTokenType.Object)
                            thumbUrl = coverToken["image_uri"]?.ToString() ?? coverToken["url"]?.ToString() ?? "";
                        else if (coverToken.Type != JTokenType.Null)
                            thumbUrl = coverToken.ToString();
                    }
                    
                    long unixTime = 0;
                    var updateTime = album["update_time"]?.ToString();
                    var createTime = album["create_time"]?.ToString();
                    // update_time wins over create_time. Values parse as double so fractional
                    // seconds are accepted, then are truncated. Example: 1700000000.9 becomes
                    // 1700000000 seconds, shown in local time. Zero or an unparseable value leaves
                    // Time null.
                    if (!string.IsNullOrEmpty(updateTime) && double.TryParse(updateTime, out var uDouble))
                        unixTime = (long)uDouble;
                    else if (!string.IsNullOrEmpty(createTime) && double.TryParse(createTime, out var cDouble))
                        unixTime = (long)cDouble;
                    var itemDate = unixTime > 0 ? 
                        (DateTime?)DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime : null;
                    
                    var name = string.IsNullOrEmpty(albumName) ? "未命名相册" : albumName;
                    var subText = count > 0 ? $"{count} 张照片/视频" : "相册";

                    items.Add(new BackupListItem
                    {
                        Id = albumId,
                        Name = name,
                        SubText = subText,
                        Count = count,
                        ThumbUrl = thumbUrl ?? "",
                        Time = itemDate
                    });
                }
            }

            return new ApiResponse<List<BackupListItem>> { Success = true, Data = items };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 获取通讯录备份列表
    /// </summary>
    /// <param name="start">起始位置，默认0</param>
    /// <param name="limit">限制数量，默认115</param>
    public async Task<ApiResponse<List<BackupListItem>>> GetContactsListAsync(int start = 0, int limit = 115)
    {
        // Queries the contacts server for the start and limit window. Records come from
        // data.contact; the total count in data is not used in the result.
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                ["start"] = start.ToString(),
                ["limit"] = limit.ToString()
            };
            
            var response = await _apiService.GetAsync<JObject>(
                ApiServer.Contacts, 
                "/app/1.1/web/1.2/snapshot/web_get_contacts", 
                queryParams);
            
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = response.ErrorMessage ?? "请求失败" };
            }
            
            var stateCheckResult = CheckApiState(response.Data, "GetContacts");
            if (stateCheckResult != null) return stateCheckResult;
            
            var items = new List<BackupListItem>();
            
            var dataToken = response.Data["data"];
            if (dataToken != null)
            {
                var contactArray = dataToken["contact"] as JArray;
                if (contactArray != null)
                {
                    foreach (var c in contactArray)
                    {
                        var phones = new List<string>();
                        var telArray = c["tel"] as JArray;
                        if (telArray != null)
                        {
                            foreach (var teltokId in telArray)
                            {
                                if (teltokId is JObject telObj)
                                {
                                    // The code takes the property names of each object in tel as
                                    // the phone numbers, and joins them with commas for the
                                    // subtitle. Example: two objects with one property each give
                                    // "a, b".
                                    foreach (var prop in telObj.Properties())
                                    {
                                        phones.Add(prop.Name);
                                    }
                                }
                            }
                        }
                        
                        items.Add(new BackupListItem
                        {
                            Id = c["id"]?.ToString() ?? "",
                            Name = c["name"]?.ToString() ?? "未知联系人",
                            SubText = phones.Count > 0 ? string.Join(", ", phones) : "无电话号码"
                        });
                    }
                }
                
                var countToken = dataToken["count"];
                var totalCount = countToken?.ToObject<int>() ?? items.Count;
            }
            
            return new ApiResponse<List<BackupListItem>> { Success = true, Data = items };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 获取短信备份列表（已归档的联系人短信会话）
    /// </summary>
    public async Task<ApiResponse<List<BackupListItem>>> GetSmsContactsListAsync(int start = 0, int limit = 50)
    {
        try
        {
            // Sends status 0 with the window, and reads conversations from data.list.
            var queryParams = new Dictionary<string, string>
            {
                ["status"] = "0",
                ["start"] = start.ToString(),
                ["limit"] = limit.ToString()
            };

            var response = await _apiService.GetAsync<JObject>(ApiServer.SmsBackup, "/api/1.0/web/1.0/sms/contacts", queryParams);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = response.ErrorMessage ?? "请求失败" };
            }

            var stateCheckResult = CheckApiState(response.Data, "GetSmsContacts");
            if (stateCheckResult != null) return stateCheckResult;

            var items = new List<BackupListItem>();

            var dataToken = response.Data["data"];
            if (dataToken != null)
            {
                var listArray = dataToken["list"] as JArray;
                if (listArray != null)
                {
                    foreach (var item in listArray)
                    {
                        // send_time 可能是数字（Unix 秒）或字符串
                        long unixTime = item["send_time"]?.ToObject<long>() ?? 0;

                        // send_time goes through ToObject<long>, which accepts a JSON number or
                        // numeric text; 0 or a missing field leaves Time null.
                        DateTime? sendTime = unixTime > 0 ?
                            DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime : null;

                        // The contact_addr fallback applies only when contact_name is absent from
                        // the entry; an empty name is kept as it is.
                        items.Add(new BackupListItem
                        {
                            Id = item["id"]?.ToString() ?? "",
                            Name = item["contact_name"]?.ToString() ?? item["contact_addr"]?.ToString() ?? "未知",
                            // content 是会话摘要（最后一条消息内容），不是会话内的消息
                            SubText = item["content"]?.ToString() ?? "",
                            // sms_count 是会话中的消息数量
                            Count = item["sms_count"]?.ToObject<int>() ?? 0,
                            Time = sendTime
                        });
                    }
                }
            }

            return new ApiResponse<List<BackupListItem>> { Success = true, Data = items };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 获取微信文件备份列表
    /// </summary>
    public async Task<ApiResponse<List<BackupListItem>>> GetWeChatFilesAsync(int offset = 0, int limit = 50)
    {
        try
        {
            // Only ordering parameters are sent: not ascending, ordered by upload_time. The list
            // is read from data.list.
            var queryParams = new Dictionary<string, string>
            {
                ["is_asc"] = "0",
                ["order"] = "upload_time"
            };

            var response = await _apiService.GetAsync<JObject>(ApiServer.ProApi, "/android/2.0/backup/wxlist", queryParams);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = response.ErrorMessage ?? "请求失败" };
            }

            var stateCheckResult = CheckApiState(response.Data, "GetWeChatFiles");
            if (stateCheckResult != null) return stateCheckResult;

            var items = new List<BackupListItem>();
            
            var dataToken = response.Data["data"];
            if (dataToken != null)
            {
                var listArray = dataToken["list"] as JArray;
                if (listArray != null)
                {
                    foreach (var item in listArray)
                    {
                        // file_size and user_ptime are parsed from their text, so a missing or
                        // non-numeric value gives size 0 and no time. The ico value becomes the
                        // subtitle as is.
                        long.TryParse(item["file_size"]?.ToString() ?? "0", out long size);
                        var uploadTime = item["user_ptime"]?.ToString() ?? "";
                        DateTime? itemDate = null;
                        if (long.TryParse(uploadTime, out long unixTime) && unixTime > 0)
                            itemDate = DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime;
                        
                        items.Add(new BackupListItem
                        {
                            Id = item["file_id"]?.ToString() ?? "",
                            Name = item["file_name"]?.ToString() ?? "未知文件",
                            SubText = item["ico"]?.ToString() ?? "",
                            Size = size,
                            Time = itemDate,
                            ThumbUrl = item["thumb_url"]?.ToString() ?? ""
                        });
                    }
                }
            }
            
            return new ApiResponse<List<BackupListItem>> { Success = true, Data = items };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = ex.Message };
        }
    }


    /// <summary>
    /// 获取书签备份列表
    /// </summary>
    public async Task<ApiResponse<List<BackupListItem>>> GetBookmarksAsync()
    {
        try
        {
            // Calls the bookmark server with no parameters. The entries sit one level deeper than
            // in the other lists, at data.data.
            var response = await _apiService.GetAsync<JObject>(ApiServer.Bookmark, "/api/bookmark_list.php");

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = response.ErrorMessage ?? "请求失败" };
            }

            var stateCheckResult = CheckApiState(response.Data, "GetBookmarks");
            if (stateCheckResult != null) return stateCheckResult;

            var items = new List<BackupListItem>();
            
            var dataToken = response.Data["data"];
            if (dataToken != null)
            {
                var listArray = dataToken["data"] as JArray;
                if (listArray != null)
                {
                    foreach (var item in listArray)
                    {
                        long unixTime = item["add_time"]?.ToObject<long>() ?? 0;
                        DateTime? itemTime = unixTime > 0 ? DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime : null;
                        
                        // A non-zero bookmark_folder marks a folder, whose subtitle is 文件夹 in
                        // place of its URL.
                        var isFolder = (item["bookmark_folder"]?.ToObject<int>() ?? 0) != 0;
                        
                        items.Add(new BackupListItem
                        {
                            Id = item["bookmark_id"]?.ToString() ?? "",
                            Name = item["bookmark_name"]?.ToString() ?? "未命名书签",
                            SubText = isFolder ? "文件夹" : (item["bookmark_url"]?.ToString() ?? ""),
                            Time = itemTime
                        });
                    }
                }
            }
            
            return new ApiResponse<List<BackupListItem>> { Success = true, Data = items };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = ex.Message };
        }
    }

    #endregion

    /// <summary>
    /// 获取应用备份文件夹中的文件列表
    /// 使用文件夹备份的sys_dir=70参数来获取备份目录下的文件
    /// </summary>
    /// <param name="offset">偏移量</param>
    /// <param name="limit">限制数量</param>
    /// <returns>文件列表</returns>
    public async Task<ApiResponse<List<BackupListItem>>> GetFolderBackupFilesAsync(int offset = 0, int limit = 50)
    {
        try
        {
            // Lists the backup system folder with directories included, newest first by
            // user_ptime, for the offset and limit window.
            var queryParams = new Dictionary<string, string>
            {
                ["sys_dir"] = "70",  // 应用备份文件夹ID
                ["offset"] = offset.ToString(),
                ["limit"] = limit.ToString(),
                ["show_dir"] = "1",
                ["asc"] = "0",
                ["o"] = "user_ptime"
            };

            var response = await _apiService.GetAsync<JObject>(ApiServer.ProApi, "/android/2.0/ufile/files", queryParams);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = response.ErrorMessage ?? "请求失败" };
            }

            var stateCheckResult = CheckApiState(response.Data, "GetFolderBackupFiles");
            if (stateCheckResult != null) return stateCheckResult;

            var items = new List<BackupListItem>();

            // 115云端API标准：文件列表的文件在 data 数组中（不是在 data.list 中）
            if (response.Data["data"] is JArray dataArray)
            {
                foreach (var item in dataArray)
                {
                    long size = item["s"]?.ToObject<long>() ?? 0;
                    DateTime? displayTime = null;
                    var dateStr = item["pt"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(dateStr))
                    {
                        // pt is tried as date text first and then as Unix seconds. A plain number
                        // such as 1700000000 fails the date parse and is read as seconds.
                        if (DateTime.TryParse(dateStr, out var parsedDate))
                        {
                            displayTime = parsedDate;
                        }
                        else
                        {
                            if (long.TryParse(dateStr, out long unixTime) && unixTime > 0)
                                displayTime = DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime;
                        }
                    }
                    
                    // 文件名：优先使用 n（文件名），其次 fn（备用字段）
                    var name = item["n"]?.ToString();
                    if (string.IsNullOrEmpty(name))
                        name = item["fn"]?.ToString() ?? item["file_name"]?.ToString() ?? item["name"]?.ToString() ?? "未知";
                    
                    // The folder flag is inferred, not read: no ico and size 0. Any entry meeting
                    // both, including an empty file without ico, is listed as 文件夹.
                    bool isFolder = string.IsNullOrEmpty(item["ico"]?.ToString()) && size == 0;

                    // Files carry fid and folders cid, and whichever is present becomes the Id.
                    items.Add(new BackupListItem
                    {
                        Id = item["fid"]?.ToString() ?? item["cid"]?.ToString() ?? "",
                        Name = name,
                        SubText = isFolder ? "文件夹" : (item["ico"]?.ToString() ?? ""),
                        Size = size,
                        Time = displayTime
                    });
                }
            }

            return new ApiResponse<List<BackupListItem>> { Success = true, Data = items };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<BackupListItem>> { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// 备份本地文件夹到云端
    /// </summary>
    /// <param name="localFolderPath">本地文件夹路径</param>
    /// <param name="targetCid">目标文件夹CID（留空则自动创建）</param>
    /// <param name="progress">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>备份结果（成功数量，总数量，总大小）</returns>
    public async Task<(int successCount, int totalCount, long totalSize)> BackupFolderAsync(string localFolderPath, string? targetCid = null, IProgress<(int current, int total, string currentFile)>? progress = null, CancellationToken cancellationToken = default)
    {
        // Uploads every file under a local folder to the cloud, recreating its subfolders. The
        // steps run in order: resolve the target folder, scan, hash every file, ask which hashes
        // already exist in the target, create cloud folders parents first, then upload the rest
        // one at a time. A file whose hash already exists is counted as a success without being
        // sent.
        if (_isFolderBackupInProgress)
        {
            throw new InvalidOperationException("文件夹备份正在进行中，请等待完成后再试");
        }

        // A picked folder may end in a separator; the folder mapping below is keyed by the parent
        // paths of the files, which never do.
        localFolderPath = Path.TrimEndingDirectorySeparator(localFolderPath);

        if (!Directory.Exists(localFolderPath))
        {
            throw new DirectoryNotFoundException($"本地文件夹不存在: {localFolderPath}");
        }

        // Set only after the checks above, so a bad path never leaves it stuck. The finally block
        // clears it whether the run returns or throws.
        _isFolderBackupInProgress = true;
        
        try
        {
            // 如果没有指定目标CID，创建一个备份专用文件夹
            string backupDirCid = targetCid;
            // With no target, a cloud folder named after the local folder is requested inside the
            // backup system folder. If that fails, the system folder itself is used.
            if (string.IsNullOrEmpty(backupDirCid))
            {
                // 使用本地文件夹名称作为云端备份目录名称
                var localFolderName = new DirectoryInfo(localFolderPath).Name;
                backupDirCid = await GetOrCreateBackupDirectoryAsync(localFolderName);

                // 如果按名称创建失败，尝试直接使用备份系统目录
                if (string.IsNullOrEmpty(backupDirCid))
                {
                    backupDirCid = await GetOrCreateBackupDirectoryAsync();
                }
            }

            if (string.IsNullOrEmpty(backupDirCid))
            {
                throw new InvalidOperationException("无法获取或创建云端备份目录");
            }

            // 扫描本地文件夹
            var scanResult = ScanLocalFolder(localFolderPath);
            var files = scanResult.files;
            var folders = scanResult.folders;
            
            var totalCount = files.Count;
            // The total covers every scanned file, whatever is later skipped or fails. Reading the
            // lengths can throw if a file vanished after the scan.
            long totalSize = files.Sum(f => new FileInfo(f).Length);
            int successCount = 0;
            int skippedCount = 0;
            int currentCount = 0;

            // 检查是否取消
            if (cancellationToken.IsCancellationRequested)
            {
                // Cancellation before hashing returns zero successes with the full counts, and
                // adds no record.
                return (0, totalCount, totalSize);
            }

            // 报告初始进度
            progress?.Report((0, totalCount, "正在计算文件校验值..."));

            // 计算所有文件的SHA1值
            var fileSha1Map = new Dictionary<string, string>();
            foreach (var filePath in files)
            {
                if (cancellationToken.IsCancellationRequested) break;
                try
                {
                    // A file that cannot be hashed gets no map entry. It is never treated as
                    // already present, and is still attempted in the upload loop.
                    var sha1 = ComputeFileSha1(filePath);
                    fileSha1Map[filePath] = sha1;
                }
                catch (Exception ex)
                {
                }
            }

            // 批量查询云端是否已存在相同SHA1的文件（秒传检查）
            var existingFiles = new Dictionary<string, string>();
            if (fileSha1Map.Count > 0)
            {
                // Duplicate hashes are sent once. Example: 250 distinct hashes go in three
                // requests of 100, 100 and 50.
                var sha1List = fileSha1Map.Values.Distinct().ToList();
                // 每批最多100个SHA1
                for (int i = 0; i < sha1List.Count; i += 100)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    var batch = sha1List.Skip(i).Take(100).ToList();
                    // The check is scoped to backupDirCid, so a copy stored elsewhere in the
                    // account does not count as present.
                    var batchResult = await CheckFilesBySha1Async(batch, backupDirCid);
                    foreach (var kvp in batchResult)
                    {
                        existingFiles[kvp.Key] = kvp.Value;
                    }
                }
            }

            // 创建文件夹映射（本地路径 -> 云端CID）
            // 本地根目录映射到备份目录CID
            var folderMapping = new Dictionary<string, string> { [localFolderPath] = backupDirCid };

            // 按层级顺序创建文件夹
            foreach (var localFolderFullPath in folders.OrderBy(f => f.Length)) // 按路径长度排序，父目录先创建
            {
                if (cancellationToken.IsCancellationRequested) break;

                var parentPath = Directory.GetParent(localFolderFullPath)?.FullName;
                // Sorting by length puts a parent before its children, since a child's path is
                // always longer. If a folder's parent is missing from the mapping because its
                // creation failed, that folder and all below it are left out, and the upload loop
                // skips their files.
                if (parentPath != null && folderMapping.TryGetValue(parentPath, out var parentCid))
                {
                    // 创建云端文件夹
                    var folderName = new DirectoryInfo(localFolderFullPath).Name;
                    try
                    {
                        // A failed or ID-less create leaves the folder unmapped, with the same
                        // effect on its subtree as above.
                        var createResult = await _fileService.CreateFolderAsync(parentCid, folderName);
                        if (createResult.Success && !string.IsNullOrEmpty(createResult.Data))
                        {
                            folderMapping[localFolderFullPath] = createResult.Data;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }

            // 逐个上传文件
            foreach (var localFilePath in files)
            {
                if (cancellationToken.IsCancellationRequested) break;

                currentCount++;
                var fileName = Path.GetFileName(localFilePath);
                var localParentPath = Path.GetDirectoryName(localFilePath);

                // 报告进度
                progress?.Report((currentCount, totalCount, fileName));

                // 检查文件是否已存在（秒传）
                if (fileSha1Map.TryGetValue(localFilePath, out string? sha1) && existingFiles.ContainsKey(sha1))
                {
                    // An instant-upload hit adds to both skippedCount and successCount, so the
                    // returned success count includes files never sent.
                    skippedCount++;
                    successCount++; // 秒传也算成功
                    continue;
                }

                // 上传文件
                if (localParentPath != null && folderMapping.TryGetValue(localParentPath, out var targetFolderCid))
                {
                    try
                    {
                        // Uploads are awaited one by one. An unsuccessful result or an exception
                        // leaves the file uncounted and the loop moves on.
                        var uploadResult = await _uploadService.UploadFileAsync(localFilePath, targetFolderCid);
                        if (uploadResult.Success)
                        {
                            successCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }

            // 记录备份历史
            if (successCount > 0 && !cancellationToken.IsCancellationRequested)
            {
                // A record is added only when something succeeded and the run was not cancelled.
                // Its JSON has no timestamp or backupType, so FindLatestFullBackupAsync and the
                // two sync methods pass over it. GetCloudSyncStatusAsync still counts it by name,
                // and DownloadBackupFromCloudAsync can use its cloudFolderCid.
                try
                {
                    // backupName and cloudFolderCid are what DownloadBackupFromCloudAsync reads back.
                    var record = new
                    {
                        total_files = totalCount,
                        success_files = successCount,
                        skipped_files = skippedCount,
                        backupName = new DirectoryInfo(localFolderPath).Name,
                        cloudFolderCid = backupDirCid
                    };
                    var recordContent = Newtonsoft.Json.JsonConvert.SerializeObject(record);
                    // The size sent is that of every scanned file, and the count is successCount.
                    await AddBackupRecordAsync(BackupType.Folder, totalSize, successCount, Environment.MachineName, false, recordContent);
                }
                catch (Exception ex)
                {
                }
            }

            return (successCount, totalCount, totalSize);
        }
        finally
        {
            _isFolderBackupInProgress = false;
        }
    }

    /// <summary>
    /// 检查文件夹备份是否正在进行中
    /// </summary>
    public bool IsFolderBackupInProgress()
    {
        return _isFolderBackupInProgress;
    }

    /// <summary>
    /// 扫描本地文件夹
    /// </summary>
    /// <param name="folderPath">文件夹路径</param>
    /// <returns>文件列表和文件夹列表</returns>
    private (List<string> files, List<string> folders) ScanLocalFolder(string folderPath)
    {
        var files = new List<string>();
        var folders = new List<string>();

        // Files are listed first, then folders, each in one call over the whole tree. If the file
        // call throws, both lists come back empty and the upload ends with zero files. If only the
        // folder call throws, no subfolders are mapped, so only files directly in the root get
        // uploaded.
        try
        {
            // 扫描所有文件
            files.AddRange(Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories));
            
            // 扫描所有子文件夹
            folders.AddRange(Directory.GetDirectories(folderPath, "*", SearchOption.AllDirectories));

        }
        catch (Exception ex)
        {
        }

        return (files, folders);
    }
    #endregion

    #region 文件备份方法

    /// <summary>
    /// 执行完整文件夹备份（复制指定文件夹到备份目录）
    /// </summary>
    /// <param name="sourcePath">源文件夹路径</param>
    /// <param name="backupName">备份名称（用于区分不同备份项目）</param>
    /// <param name="targetBasePath">备份目标目录（null则使用默认目录）</param>
    /// <param name="progress">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功及错误信息</returns>
    public async Task<(bool success, string errorMessage)> FullBackupAsync(
        string sourcePath,
        string backupName,
        string? targetBasePath = null,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!Directory.Exists(sourcePath))
            {
                return (false, $"源文件夹不存在: {sourcePath}");
            }

            // 确定备份目标目录
            var backupBasePath = GetBackupBasePath(targetBasePath);
            // Timestamps have one-second resolution. Two runs in the same second share a folder
            // name, which is why an existing folder is deleted first.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupDir = Path.Combine(backupBasePath, backupName, $"full_{timestamp}");

            // 如果目标目录已存在，清理后重新开始备份
            if (Directory.Exists(backupDir))
            {
                // 清理已存在的目录（避免新旧文件混合）
                Directory.Delete(backupDir, true);
            }

            // 获取所有文件
            var files = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);
            var totalFiles = files.Length;
            var currentFile = 0;

            // 创建备份目录
            Directory.CreateDirectory(backupDir);

            // 记录备份历史
            var metadata = await GetBackupMetadataAsync();
            // Metadata is loaded before copying and saved only at the end. A cancelled run returns
            // without saving any hash or time, and leaves its partial full_ folder on disk.
            if (!metadata.FileHashes.ContainsKey(backupName))
            {
                metadata.FileHashes[backupName] = new Dictionary<string, string>();
            }

            // 复制文件
            foreach (var file in files)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return (false, "备份已取消");
                }

                currentFile++;
                // The relative path, for example sub/a.txt, is the key shared by the copy
                // location, the hash map and the later incremental comparison.
                var relativePath = Path.GetRelativePath(sourcePath, file);
                var destPath = Path.Combine(backupDir, relativePath);

                progress?.Report(new BackupProgress
                {
                    Current = currentFile,
                    Total = totalFiles,
                    CurrentFile = relativePath,
                    BackupType = FileBackupType.Full
                });

                try
                {
                    // 确保目标目录存在
                    var destDir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    // 复制文件（覆盖已存在的文件）
                    File.Copy(file, destPath, overwrite: true);

                    // 记录文件哈希用于增量备份校验
                    var hash = CalculateFileHash(file);
                    // The hash is taken from the source after the copy. An unreadable file returns
                    // null and keeps its old entry. A failed copy skips the hash update too, yet
                    // the method still returns success.
                    if (hash != null)
                    {
                        metadata.FileHashes[backupName][relativePath] = hash;
                    }
                }
                catch (Exception ex)
                {
                    // 单个文件备份失败不中断整体备份
                }
            }

            // 更新备份时间
            metadata.LastBackupTime[backupName] = DateTime.Now;
            // IncrementalBackupAsync checks for this entry to decide whether a full backup has
            // been done for backupName.
            await SaveBackupMetadataAsync(metadata);

            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// 执行增量备份（只备份自上次备份后变化的文件）
    /// </summary>
    public async Task<(bool success, int changedFiles, int newFiles, string errorMessage)> IncrementalBackupAsync(
        string sourcePath,
        string backupName,
        string? targetBasePath = null,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Compares each source file's MD5 with the hash stored under its relative path, and
            // copies new or changed files into backupName/inc_<timestamp>. Files deleted from the
            // source are not recorded anywhere. With no LastBackupTime for backupName,
            // FullBackupAsync runs instead and the result reports 0 changed and 0 new.
            if (!Directory.Exists(sourcePath))
            {
                return (false, 0, 0, $"源文件夹不存在: {sourcePath}");
            }

            var metadata = await GetBackupMetadataAsync();

            // 如果是首次备份，执行完整备份
            if (!metadata.LastBackupTime.ContainsKey(backupName))
            {
                var fullResult = await FullBackupAsync(sourcePath, backupName, targetBasePath, progress, cancellationToken);
                return (fullResult.success, 0, 0, fullResult.errorMessage);
            }

            // 增量备份
            var backupBasePath = GetBackupBasePath(targetBasePath);
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupDir = Path.Combine(backupBasePath, backupName, $"inc_{timestamp}");

            var files = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);
            var totalFiles = files.Length;
            var currentFile = 0;
            var changedFiles = new List<string>();
            var newFiles = new List<string>();

            foreach (var file in files)
            {
                // Cancelling returns without saving metadata, so files already copied in this run
                // show up as changed again next time.
                if (cancellationToken.IsCancellationRequested)
                {
                    return (false, 0, 0, "备份已取消");
                }

                currentFile++;
                var relativePath = Path.GetRelativePath(sourcePath, file);

                progress?.Report(new BackupProgress
                {
                    Current = currentFile,
                    Total = totalFiles,
                    CurrentFile = relativePath,
                    BackupType = FileBackupType.Incremental
                });

                // 计算当前文件哈希
                var currentHash = CalculateFileHash(file);
                if (currentHash != null)
                {
                    // 检查是否是新文件或有变化
                    var previousHash = metadata.FileHashes[backupName].GetValueOrDefault(relativePath);
                    // Example: stored hash abc and current hash def put the path in changedFiles.
                    // A path missing from the map gives null and goes to newFiles. Equal hashes
                    // are skipped. A file whose hash cannot be computed is skipped altogether.
                    if (previousHash != currentHash)
                    {
                        if (previousHash == null)
                        {
                            newFiles.Add(relativePath);
                        }
                        else
                        {
                            changedFiles.Add(relativePath);
                        }

                        // The inc_ folder is created only when the first differing file is found,
                        // so a run with no changes leaves no folder. ExecuteAutoBackupAsync relies
                        // on this to see that nothing needs uploading.
                        var changedDestPath = Path.Combine(backupDir, relativePath);
                        var changedDestDir = Path.GetDirectoryName(changedDestPath);
                        if (!string.IsNullOrEmpty(changedDestDir))
                        {
                            Directory.CreateDirectory(changedDestDir);
                        }

                        try
                        {
                            File.Copy(file, changedDestPath, overwrite: true);
                            // The stored hash is updated only after a successful copy, so a failed
                            // copy shows up as changed again next run, though this run still
                            // counts it.
                            metadata.FileHashes[backupName][relativePath] = currentHash;
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }

            // 如果没有变化则返回
            if (changedFiles.Count == 0 && newFiles.Count == 0)
            {
                // With no differences, metadata is not saved and LastBackupTime keeps its earlier
                // value.
                return (true, 0, 0, "");
            }

            // 更新备份时间
            metadata.LastBackupTime[backupName] = DateTime.Now;
            await SaveBackupMetadataAsync(metadata);

            return (true, changedFiles.Count, newFiles.Count, "");
        }
        catch (Exception ex)
        {
            return (false, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// 启动定时备份任务
    /// </summary>
    public string StartScheduledBackup(string sourcePath, string backupName, int intervalMinutes, FileBackupType backupType, string? targetBasePath = null)
    {
        // Returns a new GUID that StopScheduledBackup needs. The timer fires at once (due time
        // zero) and then every intervalMinutes; with 0 it fires only once. Each tick runs a full
        // or incremental backup with no progress or cancellation, and errors are swallowed.
        var taskId = Guid.NewGuid().ToString();

        lock (_timerLock)
        {
            // The async lambda becomes an async void timer callback, so the timer never waits for
            // the backup to finish.
            var timer = new Timer(async _ =>
            {
                try
                {
                    if (backupType == FileBackupType.Full)
                    {
                        await FullBackupAsync(sourcePath, backupName, targetBasePath);
                    }
                    else
                    {
                        await IncrementalBackupAsync(sourcePath, backupName, targetBasePath);
                    }
                }
                catch (Exception ex)
                {
                }
            }, null, TimeSpan.Zero, TimeSpan.FromMinutes(intervalMinutes));

            _scheduledBackupTimers[taskId] = timer;
        }

        return taskId;
    }

    /// <summary>
    /// 停止定时备份任务
    /// </summary>
    public bool StopScheduledBackup(string taskId)
    {
        lock (_timerLock)
        {
            if (_scheduledBackupTimers.TryGetValue(taskId, out var timer))
            {
                // Disposing stops future ticks. A backup already started keeps running to the end.
                timer.Dispose();
                _scheduledBackupTimers.Remove(taskId);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 计算文件哈希
    /// </summary>
    private string? CalculateFileHash(string filePath)
    {
        try
        {
            // Returns the MD5 digest as 32 lowercase hex characters, or null when the file cannot
            // be read. These hashes are only ever compared with other MD5 values from this method,
            // never with the uppercase SHA1 strings.
            using var md5 = System.Security.Cryptography.MD5.Create();
            using var stream = File.OpenRead(filePath);
            var hash = md5.ComputeHash(stream);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// 获取备份元数据
    /// </summary>
    public async Task<BackupMetadata> GetBackupMetadataAsync()
    {
        try
        {
            var metadata = await _settingsService.GetSettingAsync<BackupMetadata>(BackupMetadataKey);
            // Nothing stored, or a failed read, gives a fresh empty BackupMetadata, so callers
            // always have an object to change and save.
            return metadata ?? new BackupMetadata();
        }
        catch (Exception ex)
        {
            return new BackupMetadata();
        }
    }

    /// <summary>
    /// 保存备份元数据
    /// </summary>
    private async Task SaveBackupMetadataAsync(BackupMetadata metadata)
    {
        try
        {
            // Errors are swallowed, so FullBackupAsync and IncrementalBackupAsync report success
            // even when their hashes were not saved.
            await _settingsService.SaveSettingAsync(BackupMetadataKey, metadata);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// 获取备份基础目录
    /// </summary>
    private string GetBackupBasePath(string? targetBasePath)
    {
        // A caller-supplied path is returned as is and not created here; later CreateDirectory
        // calls build it. With null or empty, a fixed folder under LocalApplicationData is used
        // and created if needed. The sync, status, download-by-sync and auto-backup paths all pass
        // null, so they only see backups in that default folder.
        if (!string.IsNullOrEmpty(targetBasePath))
        {
            return targetBasePath;
        }

        // 默认备份到应用数据目录
        var defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lanmeTro", "backups");
        if (!Directory.Exists(defaultPath))
        {
            Directory.CreateDirectory(defaultPath);
        }
        return defaultPath;
    }

    #region 云端备份上传/下载

    /// <summary>
    /// 查找云端最近的完整备份
    /// </summary>
    private async Task<(string? cloudFolderCid, Dictionary<string, string>? md5Hashes)> FindLatestFullBackupAsync(string backupName)
    {
        try
        {
            // 获取云端备份记录列表
            var response = await GetBackupRecordListAsync(BackupType.Folder, 0, 100);
            // Reads up to 100 folder-type records, newest first. It returns the first whose
            // content has this backupName, backupType Full, a non-empty cloudFolderCid and an
            // md5Hashes object. (null, null) means nothing qualified.
            if (!response.Success || response.Data == null || response.Data.Count == 0)
            {
                return (null, null);
            }

            // 按创建时间降序排序，找到最近的完整备份（Full类型）
            var sortedRecords = response.Data.OrderByDescending(r => r.CreatedAt).ToList();
            
            foreach (var record in sortedRecords)
            {
                try
                {
                    var contentJson = record.RecordContent;
                    if (string.IsNullOrEmpty(contentJson)) continue;
                    
                    // A record whose content is not valid JSON, or whose fields have the wrong
                    // JSON kind (GetString on a non-string, EnumerateObject on a non-object),
                    // throws, and the per-record catch moves on to the next record.
                    var content = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(contentJson);
                    
                    // 检查是否匹配当前备份名称且为完整备份
                    if (content.TryGetProperty("backupName", out var nameProp) 
                        && nameProp.GetString() == backupName 
                        && content.TryGetProperty("backupType", out var typeProp) 
                        && typeProp.GetString() == "Full")
                    {
                        if (!content.TryGetProperty("cloudFolderCid", out var cidProp))
                            continue;
                        var cid = cidProp.GetString();
                        
                        if (string.IsNullOrEmpty(cid)) continue;
                        
                        // 获取MD5哈希
                        if (!content.TryGetProperty("md5Hashes", out var md5Prop))
                            continue;
                        var md5Hashes = new Dictionary<string, string>();
                        foreach (var prop in md5Prop.EnumerateObject())
                        {
                            md5Hashes[prop.Name] = prop.Value.GetString() ?? "";
                        }
                        
                        return (cid, md5Hashes);
                    }
                }
                catch (Exception ex)
                {
                }
            }

            return (null, null);
        }
        catch (Exception ex)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// 批量备份文件到云端（支持文件夹结构）
    /// </summary>
    /// <param name="localBasePath">本地源路径</param>
    /// <param name="cloudFolderCid">云端目标文件夹CID</param>
    /// <param name="filesToUpload">要上传的文件列表（相对路径或完整路径）</param>
    /// <param name="progress">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>(成功数量, 总数量, 总大小)</returns>
    private async Task<(int successCount, int totalCount, long totalSize)> BackupFilesAsync(
        string localBasePath,
        string cloudFolderCid,
        List<string> filesToUpload,
        IProgress<(int current, int total, string currentFile)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Uploads the given absolute paths under cloudFolderCid, keeping each file's directory
        // relative to localBasePath. The mapping starts with the empty relative directory as the
        // root and grows through EnsureCloudFolderPathAsync, so each directory is created at most
        // once per call. Returns successes, the number requested, and bytes of successful files
        // only.
        int successCount = 0;
        long uploadedSize = 0;
        int currentIndex = 0;

        // 文件夹映射：相对路径 -> 云端CID
        var folderMapping = new Dictionary<string, string> { [""] = cloudFolderCid };

        foreach (var file in filesToUpload)
        {
            // 取消后不再上传其余文件，由调用方报告失败
            cancellationToken.ThrowIfCancellationRequested();
            currentIndex++;
            try
            {
                var fileName = Path.GetFileName(file);
                var relativePath = Path.GetRelativePath(localBasePath, file);
                // Example: base B and file B/x/y/f.txt give relative path x/y/f.txt and directory
                // x/y. A file directly in B gives an empty directory, which maps to the root.
                var relativeDir = Path.GetDirectoryName(relativePath) ?? "";
                
                // 报告进度
                progress?.Report((currentIndex, filesToUpload.Count, fileName));

                // 如果需要创建子文件夹
                if (!string.IsNullOrEmpty(relativeDir) && !folderMapping.ContainsKey(relativeDir))
                {
                    // 递归创建文件夹路径
                    var targetCid = await EnsureCloudFolderPathAsync(cloudFolderCid, relativeDir, folderMapping);
                    // If the folder chain can be neither created nor found, the file is skipped
                    // uncounted but still counts in the total.
                    if (string.IsNullOrEmpty(targetCid))
                    {
                        continue;
                    }
                }

                // 上传文件
                var targetCid2 = folderMapping.TryGetValue(relativeDir, out var cid) ? cid : cloudFolderCid;
                // The cancellation token is passed down so a long single upload can stop as well.
                var uploadResult = await _uploadService.UploadFileAsync(file, targetCid2, null, cancellationToken);
                
                if (uploadResult.Success)
                {
                    successCount++;
                    // The size added is the local file's length, read after the upload succeeds.
                    uploadedSize += new FileInfo(file).Length;
                }
            }
            catch (Exception ex)
            {
            }
        }

        return (successCount, filesToUpload.Count, uploadedSize);
    }

    /// <summary>
    /// 确保云端文件夹路径存在（递归创建）
    /// </summary>
    private async Task<string?> EnsureCloudFolderPathAsync(string rootCid, string relativePath, Dictionary<string, string> folderMapping)
    {
        // Walks the relative path one segment at a time, reusing any prefix already mapped and
        // creating the rest under the previous segment's ID. Example: for a/b/c with a mapped, it
        // creates b under a, then c under b, and records a/b and a/b/c. Returns the last segment's
        // ID, or null when a segment can neither be created nor found.
        var parts = relativePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        var currentPath = "";
        var currentCid = rootCid;

        foreach (var part in parts)
        {
            // Prefixes are built with Path.Combine, so they use the same separator as the
            // GetDirectoryName keys in BackupFilesAsync.
            currentPath = string.IsNullOrEmpty(currentPath) ? part : Path.Combine(currentPath, part);
            
            if (!folderMapping.TryGetValue(currentPath, out var cid))
            {
                // 需要创建文件夹
                var createResult = await _fileService.CreateFolderAsync(currentCid, part);
                // On a failed create, only an already-exists message leads to a search: the
                // parent's first 1150 entries are listed for a directory of that name. Any other
                // failure, or no match, returns null.
                if (!createResult.Success)
                {
                    // 增量备份上传到已有的完整备份文件夹时，子文件夹已存在，取用已有的同名文件夹
                    var existing = createResult.ErrorMessage?.Contains("已存在") == true
                        ? (await _fileService.GetFileListAsync(currentCid, 0, 1150, "user_utime", false)).Data?.Files.FirstOrDefault(f => f.IsDirectory && f.FileName == part)
                        : null;
                    if (existing == null)
                    {
                        return null;
                    }
                    createResult.Data = existing.FileId;
                }
                currentCid = createResult.Data ?? currentCid;
                // Mapping each prefix lets later files in the same directory skip the server
                // calls.
                folderMapping[currentPath] = currentCid;
            }
            else
            {
                currentCid = cid;
            }
        }

        return currentCid;
    }

    /// <summary>
    /// 将本地备份上传到云端
    /// </summary>
    /// <param name="localBackupPath">本地备份路径</param>
    /// <param name="backupName">备份名称</param>
    /// <param name="backupType">备份类型</param>
    /// <param name="targetCid">目标文件夹CID（null则自动创建）</param>
    /// <param name="progress">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>（成功, 文件数量, 总大小, 云端记录ID）</returns>
    public async Task<(bool success, int fileCount, long totalSize, string recordId, string errorMessage)> UploadBackupToCloudAsync(
        string localBackupPath,
        string backupName,
        FileBackupType backupType,
        string? targetCid = null,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Uploads one local backup folder and adds a cloud record describing it. Order: find
            // or create the Backups folder unless targetCid is given, pick the cloud destination,
            // choose files, upload, compute hashes for the next incremental, add the record. It
            // returns success even when some files failed; the counts show how many went through.
            if (!Directory.Exists(localBackupPath))
            {
                return (false, 0, 0, "", "本地备份路径不存在");
            }

            // 创建或获取云端备份文件夹
            if (string.IsNullOrEmpty(targetCid))
            {
                var createResult = await _fileService.CreateFolderAsync("0", "Backups");
                if (!createResult.Success)
                {
                    if (createResult.ErrorMessage != null && createResult.ErrorMessage.Contains("已存在"))
                    {
                        // An existing Backups folder is found by listing 115 entries under parent
                        // 0. If it is not among them, the upload fails with an error.
                        var fileList = await _fileService.GetFileListAsync("0", 0, 115, "user_utime", false);
                        if (fileList.Success && fileList.Data != null && fileList.Data.Files != null)
                        {
                            var backupsFolder = fileList.Data.Files.FirstOrDefault(f => f.IsDirectory && f.FileName == "Backups");
                            if (backupsFolder != null && !string.IsNullOrEmpty(backupsFolder.FileId))
                            {
                                targetCid = backupsFolder.FileId;
                            }
                            else
                            {
                                return (false, 0, 0, "", "无法创建或找到云端Backups文件夹");
                            }
                        }
                        else
                        {
                            return (false, 0, 0, "", $"获取云端文件列表失败: {fileList.ErrorMessage}");
                        }
                    }
                    else
                    {
                        return (false, 0, 0, "", $"创建云端Backups文件夹失败: {createResult.ErrorMessage}");
                    }
                }
                else
                {
                    // A successful create without an ID falls back to parent 0.
                    targetCid = createResult.Data ?? "0";
                }
            }

            // 为本次备份创建时间戳文件夹
            string? backupFolderCid = null;
            Dictionary<string, string>? previousHashes = null;
            
            // An incremental upload goes into the folder of the latest matching Full record and
            // uses its hashes as the baseline. Without such a record, it gets a new folder and an
            // empty baseline, so every file is sent.
            if (backupType == FileBackupType.Incremental)
            {
                // 增量备份：查找上一次完整备份
                var (lastFullCid, lastMd5Hashes) = await FindLatestFullBackupAsync(backupName);
                if (!string.IsNullOrEmpty(lastFullCid) && lastMd5Hashes != null && lastMd5Hashes.Count > 0)
                {
                    backupFolderCid = lastFullCid;
                    previousHashes = lastMd5Hashes;
                }
                else
                {
                    previousHashes = new Dictionary<string, string>();
                }
            }

            // 如果不是增量备份或没有找到完整备份，创建新文件夹
            if (string.IsNullOrEmpty(backupFolderCid))
            {
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Example: backupName docs with type Full gives docs_full_ followed by the
                // yyyyMMdd_HHmmss time.
                var backupFolderName = $"{backupName}_{(backupType == FileBackupType.Full ? "full" : "inc")}_{timestamp}";
                var createFolderResult = await _fileService.CreateFolderAsync(targetCid, backupFolderName);
                if (!createFolderResult.Success)
                {
                    return (false, 0, 0, "", $"创建云端备份文件夹失败: {createFolderResult.ErrorMessage}");
                }
                backupFolderCid = createFolderResult.Data;
            }

            // 扫描本地备份文件
            var allFiles = Directory.GetFiles(localBackupPath, "*", SearchOption.AllDirectories);
            
            // 过滤需要上传的文件（增量备份时）
            List<string> filesToUpload;
            // Files are compared by relative path: an equal hash is left out, while new, changed
            // or unhashable files are sent. A local inc_ folder holds only changed files at their
            // original relative paths, so they land at the same paths as in the full folder.
            if (backupType == FileBackupType.Incremental && previousHashes != null)
            {
                filesToUpload = new List<string>();
                foreach (var file in allFiles)
                {
                    var relativePath = Path.GetRelativePath(localBackupPath, file);
                    var currentHash = CalculateFileHash(file);
                    
                    if (currentHash == null)
                    {
                        // 无法计算hash，默认上传
                        filesToUpload.Add(file);
                        continue;
                    }
                    
                    if (previousHashes.TryGetValue(relativePath, out var prevHash))
                    {
                        if (prevHash != currentHash)
                        {
                            filesToUpload.Add(file);
                        }
                    }
                    else
                    {
                        filesToUpload.Add(file);
                    }
                }
            }
            else
            {
                filesToUpload = allFiles.ToList();
            }

            // The size and count describe the files chosen, not the ones that succeeded.
            var totalSize = filesToUpload.Sum(f => new FileInfo(f).Length);
            var fileCount = filesToUpload.Count;


            // 创建进度回调包装
            var progressWrapper = new Progress<(int current, int total, string currentFile)>(p =>
            {
                // The wrapper turns tuple progress into BackupProgress tagged with this upload's
                // type.
                progress?.Report(new BackupProgress
                {
                    Current = p.current,
                    Total = p.total,
                    CurrentFile = p.currentFile,
                    BackupType = backupType
                });
            });

            // 批量上传文件
            var (successCount, _, uploadedSize) = await BackupFilesAsync(
                localBackupPath,
                backupFolderCid!,
                filesToUpload,
                progressWrapper,
                cancellationToken);

            // 计算所有文件的MD5，用于下次增量比较
            var md5Hashes = new Dictionary<string, string>();
            // For incremental uploads the saved map is the baseline plus the files chosen this
            // time, even those that failed. For full uploads it covers every file in the folder.
            // FindLatestFullBackupAsync only searches records with backupType Full, so a map
            // written by an incremental record is not read back.
            if (backupType == FileBackupType.Incremental && previousHashes != null)
            {
                // 增量备份：保留之前的hash，只添加变化的文件hash
                md5Hashes = new Dictionary<string, string>(previousHashes);
                foreach (var file in filesToUpload)
                {
                    var relativePath = Path.GetRelativePath(localBackupPath, file);
                    var hash = CalculateFileHash(file);
                    if (hash != null)
                    {
                        md5Hashes[relativePath] = hash;
                    }
                }
            }
            else
            {
                // 完整备份：计算所有文件的hash
                foreach (var file in allFiles)
                {
                    var relativePath = Path.GetRelativePath(localBackupPath, file);
                    var hash = CalculateFileHash(file);
                    if (hash != null)
                    {
                        md5Hashes[relativePath] = hash;
                    }
                }
            }

            // 创建云端备份记录（时间戳取本地备份文件夹名中的时间，与同步时比较的形式相同）
            var folderParts = Path.GetFileName(localBackupPath).Split('_');
            var recordContent = new
            {
                localPath = localBackupPath,
                backupName = backupName,
                backupType = backupType.ToString(),
                timestamp = folderParts.Length >= 3 ? folderParts[1] + "_" + folderParts[2] : DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                fileCount = fileCount,
                successCount = successCount,
                totalSize = uploadedSize,
                cloudFolderCid = backupFolderCid,
                md5Hashes = md5Hashes
            };

            // The record is added even when nothing uploaded. A failed record call does not fail
            // the method; it only leaves recordId empty.
            var addResult = await AddBackupRecordAsync(
                BackupType.Folder,
                uploadedSize,
                successCount,
                Environment.MachineName,
                false,
                System.Text.Json.JsonSerializer.Serialize(recordContent));

            var recordId = "";
            if (addResult.Success && addResult.Data != null)
            {
                // The ID is read from data.record_id, and stays empty if Data is not a JObject.
                recordId = (addResult.Data as JObject)?["data"]?["record_id"]?.ToString() ?? "";
            }

            return (true, successCount, uploadedSize, recordId, "");
        }
        catch (Exception ex)
        {
            return (false, 0, 0, "", ex.Message);
        }
    }

    /// <summary>
    /// 从云端下载备份到本地
    /// </summary>
    /// <param name="cloudRecordId">云端备份记录ID</param>
    /// <param name="targetLocalPath">本地目标路径（null则使用默认路径）</param>
    /// <param name="progress">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>（成功, 文件数量, 本地路径, 错误信息）</returns>
    public async Task<(bool success, int fileCount, string localPath, string errorMessage)> DownloadBackupFromCloudAsync(
        string cloudRecordId,
        string? targetLocalPath = null,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Fetches the record, reads cloudFolderCid from its content, lists the cloud folder
        // breadth-first, and downloads files one by one into backupName/downloaded_<timestamp>. It
        // returns success with the count downloaded even after per-file failures or cancellation.
        // Only record, content or listing problems return false.
        try
        {
            // 获取云端备份记录详情
            var recordResponse = await GetBackupRecordDetailAsync(cloudRecordId);
            if (!recordResponse.Success || recordResponse.Data == null)
            {
                return (false, 0, "", $"获取云端记录失败: {recordResponse.ErrorMessage}");
            }

            var record = recordResponse.Data;
            Dictionary<string, object>? backupContent = null;
            
            try
            {
                if (!string.IsNullOrEmpty(record.RecordContent))
                {
                    // Values come back as JsonElement objects. ToString on a string element
                    // returns its text, which is how cloudFolderCid, backupName and timestamp are
                    // read below.
                    backupContent = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(record.RecordContent);
                }
            }
            catch (Exception ex)
            {
                return (false, 0, "", $"解析备份内容失败: {ex.Message}");
            }

            if (backupContent == null)
            {
                return (false, 0, "", "备份内容为空");
            }

            // 确定本地下载路径
            if (string.IsNullOrEmpty(targetLocalPath))
            {
                targetLocalPath = GetBackupBasePath(null);
            }

            // 获取云端文件夹CID
            if (!backupContent.TryGetValue("cloudFolderCid", out var cidObj) || cidObj == null)
            {
                return (false, 0, "", "备份记录中缺少云端文件夹信息");
            }

            var cloudFolderCid = cidObj.ToString();
            if (string.IsNullOrEmpty(cloudFolderCid))
            {
                return (false, 0, "", "云端文件夹CID为空");
            }

            // 获取云端文件夹中的文件列表（逐层进入子文件夹，记下各文件的相对目录）
            var cloudFiles = new List<(FileNode File, string Dir)>();
            // The queue starts at the backup folder with an empty relative path. Each subfolder is
            // queued with its name appended, so a file's dir is its path relative to the backup
            // root. A listing failure at any depth aborts the whole download.
            var folders = new Queue<(string Cid, string Dir)>(new[] { (cloudFolderCid, "") });
            while (folders.Count > 0)
            {
                var (cid, dir) = folders.Dequeue();
                // int.MaxValue is passed as the page size so each folder's contents are asked for
                // in a single call.
                var fileListResponse = await _fileService.GetFileListAsync(cid, 0, int.MaxValue, "user_utime", false);
                if (!fileListResponse.Success || fileListResponse.Data == null)
                {
                    return (false, 0, "", $"获取云端文件列表失败: {fileListResponse.ErrorMessage}");
                }
                foreach (var item in fileListResponse.Data.Files ?? new List<FileNode>())
                {
                    if (item.IsDirectory) folders.Enqueue((item.FileId, Path.Combine(dir, item.FileName)));
                    else cloudFiles.Add((item, dir));
                }
            }
            var totalFiles = cloudFiles.Count;

            // 构建本地下载子目录
            var backupName = backupContent.GetValueOrDefault("backupName", "unknown")?.ToString() ?? "unknown";
            // 以记录中的备份时间（yyyyMMdd_HHmmss）命名，同步时据此认出已下载的备份；旧记录的时间是别的格式，仍用当前时间
            var timestamp = backupContent.GetValueOrDefault("timestamp")?.ToString() is { Length: 15 } recorded ? recorded : DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // SyncCloudToLocalAsync later parses this folder name back to the same timestamp to
            // see that the record is already downloaded.
            var downloadDir = Path.Combine(targetLocalPath, backupName, $"downloaded_{timestamp}");
            Directory.CreateDirectory(downloadDir);

            int downloadedCount = 0;

            // 串行下载文件
            foreach (var (file, dir) in cloudFiles)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;
                
                progress?.Report(new BackupProgress
                {
                    Current = downloadedCount + 1,
                    Total = totalFiles,
                    CurrentFile = file.FileName,
                    BackupType = FileBackupType.Full
                });

                try
                {
                    // 获取文件下载URL
                    var downloadUrlResponse = await _fileService.GetDownloadUrlAsync(file.PickCode);
                    // Each file needs its own download URL, asked for by pick code. A file without
                    // one is skipped and not counted.
                    if (!downloadUrlResponse.Success || string.IsNullOrEmpty(downloadUrlResponse.Data))
                    {
                        continue;
                    }

                    var downloadUrl = downloadUrlResponse.Data;
                    if (string.IsNullOrEmpty(downloadUrl))
                    {
                        continue;
                    }

                    var localFilePath = Path.Combine(downloadDir, dir, file.FileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(localFilePath)!);

                    // 下载文件并保存
                    using var httpClient = new HttpClient();
                    // A new HttpClient per file with a ten-minute timeout. The whole file is held
                    // in memory before being written.
                    httpClient.Timeout = TimeSpan.FromMinutes(10);
                    var content = await httpClient.GetByteArrayAsync(downloadUrl, cancellationToken);
                    // A file already at that path is overwritten.
                    await File.WriteAllBytesAsync(localFilePath, content, cancellationToken);
                    downloadedCount++;
                }
                catch (Exception ex)
                {
                }
            }

            return (true, downloadedCount, downloadDir, "");
        }
        catch (Exception ex)
        {
            return (false, 0, "", ex.Message);
        }
    }

    /// <summary>
    /// 同步本地到云端（上传缺失的云端备份）
    /// </summary>
    public async Task<(bool success, int downloadedCount, int skippedCount, string errorMessage)> SyncLocalToCloudAsync(
        string backupName,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Uploads each local full_ or inc_ folder of backupName whose timestamp is not among this
        // name's cloud records. Returns the upload count in the second slot, named
        // downloadedCount, and the number of folders already present as skipped.
        try
        {
            var backupBasePath = GetBackupBasePath(null);
            var localBackupDir = Path.Combine(backupBasePath, backupName);

            if (!Directory.Exists(localBackupDir))
            {
                return (false, 0, 0, "本地备份项目不存在");
            }

            // 获取本地所有备份文件夹
            var localBackupDirs = Directory.GetDirectories(localBackupDir)
                .Where(d => Path.GetFileName(d).StartsWith("full_") || Path.GetFileName(d).StartsWith("inc_"))
                .OrderBy(d => d)
                .ToList();

            // Folders are sorted by path, which puts every full_ folder before every inc_ folder,
            // with earlier timestamps first within each prefix.
            if (localBackupDirs.Count == 0)
            {
                return (true, 0, 0, ""); // 没有需要上传的备份
            }

            // 获取云端备份记录
            var cloudRecordsResponse = await GetBackupRecordListAsync(BackupType.Folder, 0, 100);
            // If the record list fails, it is treated as empty and every local folder is uploaded.
            var cloudRecords = cloudRecordsResponse.Success && cloudRecordsResponse.Data != null 
                ? cloudRecordsResponse.Data 
                : new List<CloudBackupRecord>();

            // 创建云端备份项目映射
            var cloudBackupNames = new HashSet<string>();
            // The set holds the timestamps, not the names, of records belonging to this
            // backupName.
            foreach (var record in cloudRecords)
            {
                try
                {
                    if (!string.IsNullOrEmpty(record.RecordContent))
                    {
                        var content = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(record.RecordContent);
                        if (content != null && content.TryGetValue("backupName", out var nameObj) && nameObj != null)
                        {
                            if (nameObj.ToString() == backupName)
                            {
                                if (content.TryGetValue("timestamp", out var tsObj) && tsObj != null)
                                {
                                    cloudBackupNames.Add(tsObj.ToString() ?? "");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            int uploadedCount = 0;
            int skippedCount = 0;

            // 串行上传缺失的备份
            for (int i = 0; i < localBackupDirs.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                var localDir = localBackupDirs[i];
                var dirName = Path.GetFileName(localDir);
                var backupType = dirName.StartsWith("full_") ? FileBackupType.Full : FileBackupType.Incremental;
                
                // 从文件夹名解析时间戳
                var parts = dirName.Split('_');
                // Example: inc_<date>_<time> splits into three parts and rejoins as <date>_<time>,
                // the form UploadBackupToCloudAsync records.
                var backupTimestamp = parts.Length >= 2 ? parts[1] + "_" + parts[2] : "";

                // 检查是否已在云端存在
                bool existsInCloud = cloudBackupNames.Contains(backupTimestamp);

                if (existsInCloud)
                {
                    skippedCount++;
                    continue;
                }

                // 报告进度
                var localProgress = new Progress<BackupProgress>(p =>
                {
                    // Current and Total count backup folders, not files. The inner file name is
                    // prefixed with the folder name.
                    progress?.Report(new BackupProgress
                    {
                        Current = i + 1,
                        Total = localBackupDirs.Count,
                        CurrentFile = $"{dirName} - {p.CurrentFile}",
                        BackupType = backupType
                    });
                });

                // 上传单个备份
                var uploadResult = await UploadBackupToCloudAsync(localDir, backupName, backupType, null, localProgress, cancellationToken);
                // A failed upload is not counted. Its timestamp is still missing from the cloud,
                // so the next sync tries it again.
                if (uploadResult.success)
                {
                    uploadedCount++;
                }
            }

            return (true, uploadedCount, skippedCount, "");
        }
        catch (Exception ex)
        {
            return (false, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// 同步云端到本地（下载缺失的本地备份）
    /// </summary>
    public async Task<(bool success, int downloadedCount, int skippedCount, string errorMessage)> SyncCloudToLocalAsync(
        string backupName,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Collects timestamps from local full_, inc_ and downloaded_ folder names, then downloads
        // every cloud record of backupName whose timestamp is not among them. Records of other
        // names, without a timestamp, or with content that will not parse are ignored.
        try
        {
            var backupBasePath = GetBackupBasePath(null);
            var localBackupDir = Path.Combine(backupBasePath, backupName);

            // 获取本地备份记录
            var localBackupTimestamps = new HashSet<string>();
            if (Directory.Exists(localBackupDir))
            {
                foreach (var dir in Directory.GetDirectories(localBackupDir))
                {
                    var dirName = Path.GetFileName(dir);
                    if (dirName.StartsWith("full_") || dirName.StartsWith("inc_") || dirName.StartsWith("downloaded_"))
                    {
                        var parts = dirName.Split('_');
                        if (parts.Length >= 2)
                        {
                            var timestamp = parts[1] + "_" + parts[2];
                            localBackupTimestamps.Add(timestamp);
                        }
                    }
                }
            }

            // 获取云端备份记录
            var cloudRecordsResponse = await GetBackupRecordListAsync(BackupType.Folder, 0, 100);
            if (!cloudRecordsResponse.Success || cloudRecordsResponse.Data == null)
            {
                return (false, 0, 0, $"获取云端备份记录失败: {cloudRecordsResponse.ErrorMessage}");
            }

            // 找出本地不存在的云端备份
            var recordsToDownload = new List<CloudBackupRecord>();
            
            foreach (var record in cloudRecordsResponse.Data)
            {
                try
                {
                    if (!string.IsNullOrEmpty(record.RecordContent))
                    {
                        var content = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(record.RecordContent);
                        if (content != null && content.TryGetValue("backupName", out var nameObj) && nameObj != null)
                        {
                            if (nameObj.ToString() == backupName && content.TryGetValue("timestamp", out var tsObj) && tsObj != null)
                            {
                                var cloudTimestamp = tsObj.ToString() ?? "";
                                if (!localBackupTimestamps.Contains(cloudTimestamp))
                                {
                                    recordsToDownload.Add(record);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            if (recordsToDownload.Count == 0)
            {
                // The skip count is the number of every listed record, including those belonging
                // to other backup names.
                return (true, 0, cloudRecordsResponse.Data.Count, "");
            }

            int downloadedCount = 0;

            // 串行下载缺失的备份
            for (int i = 0; i < recordsToDownload.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                var record = recordsToDownload[i];
                
                // 报告进度
                var downloadProgress = new Progress<BackupProgress>(p =>
                {
                    progress?.Report(new BackupProgress
                    {
                        Current = i + 1,
                        Total = recordsToDownload.Count,
                        CurrentFile = $"备份 {i + 1} - {p.CurrentFile}",
                        BackupType = FileBackupType.Full
                    });
                });

                // 下载单个备份
                var downloadResult = await DownloadBackupFromCloudAsync(record.Id, null, downloadProgress, cancellationToken);
                // DownloadBackupFromCloudAsync saves under the default base path as
                // downloaded_<timestamp>, so a successful download is found by the next run.
                if (downloadResult.success)
                {
                    downloadedCount++;
                }
            }
            // As above, skipped counts all listed records that were not chosen, of any name.
            var skippedCount = cloudRecordsResponse.Data.Count - recordsToDownload.Count;
            return (true, downloadedCount, skippedCount, "");
        }
        catch (Exception ex)
        {
            return (false, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// 双向同步（确保本地和云端备份一致）
    /// </summary>
    public async Task<(bool success, int uploadedCount, int downloadedCount, int conflictCount, string errorMessage)> BidirectionalSyncAsync(
        string backupName,
        string conflictResolution = "newest",
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // 获取同步状态
            var syncStatus = await GetCloudSyncStatusAsync(backupName);

            // Decisions come from GetCloudSyncStatusAsync counts alone. NeedUploadCount and
            // NeedDownloadCount are each clamped at zero from the same difference, so at most one
            // of the two syncs below runs.
            int uploadedCount = 0;
            int downloadedCount = 0;
            int conflictCount = syncStatus.ConflictRecords.Count;

            // 处理冲突（根据策略）
            if (conflictCount > 0)
            {
                switch (conflictResolution.ToLower())
                {
                    case "local":
                        // 本地优先，上传
                        break;
                    case "cloud":
                        // 云端优先，下载
                        break;
                    case "newest":
                        // 以最新为准
                        if (syncStatus.LocalLastBackupTime.HasValue && 
                            syncStatus.CloudLastBackupTime.HasValue &&
                            syncStatus.LocalLastBackupTime.Value > syncStatus.CloudLastBackupTime.Value)
                        {
                            // 本地更新，上传
                        }
                        break;
                }
            }

            // 执行上传同步
            if (syncStatus.NeedUploadCount > 0)
            {
                var uploadProgress = new Progress<BackupProgress>(p =>
                {
                    progress?.Report(new BackupProgress
                    {
                        Current = p.Current,
                        Total = p.Total,
                        CurrentFile = $"[上传] {p.CurrentFile}",
                        BackupType = p.BackupType
                    });
                });

                var uploadResult = await SyncLocalToCloudAsync(backupName, uploadProgress, cancellationToken);
                if (uploadResult.success)
                {
                    // The upload sync returns its upload count in the slot named downloadedCount.
                    uploadedCount = uploadResult.downloadedCount;
                }
            }

            // 执行下载同步
            if (syncStatus.NeedDownloadCount > 0)
            {
                var downloadProgress = new Progress<BackupProgress>(p =>
                {
                    progress?.Report(new BackupProgress
                    {
                        Current = p.Current,
                        Total = p.Total,
                        CurrentFile = $"[下载] {p.CurrentFile}",
                        BackupType = p.BackupType
                    });
                });

                var downloadResult = await SyncCloudToLocalAsync(backupName, downloadProgress, cancellationToken);
                if (downloadResult.success)
                {
                    downloadedCount = downloadResult.downloadedCount;
                }
            }

            return (true, uploadedCount, downloadedCount, conflictCount, "");
        }
        catch (Exception ex)
        {
            return (false, 0, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// 获取云端备份同步状态
    /// </summary>
    public async Task<CloudSyncStatus> GetCloudSyncStatusAsync(string backupName)
    {
        // Counts local full_ and inc_ folders (downloaded_ ones are not counted) and cloud records
        // naming backupName, then sets the state from the two counts alone. Example: 3 local and 1
        // cloud give NeedUploadCount 2, NeedDownloadCount 0 and local_ahead. Equal non-zero counts
        // give synced even when the timestamps differ. An exception returns the fields set so far,
        // with SyncState still unknown.
        var status = new CloudSyncStatus
        {
            BackupName = backupName,
            SyncState = "unknown"
        };

        try
        {
            // 获取本地备份信息
            var backupBasePath = GetBackupBasePath(null);
            var localBackupDir = Path.Combine(backupBasePath, backupName);

            if (Directory.Exists(localBackupDir))
            {
                var localDirs = Directory.GetDirectories(localBackupDir)
                    .Where(d => Path.GetFileName(d).StartsWith("full_") || Path.GetFileName(d).StartsWith("inc_"))
                    .ToList();

                status.LocalBackupCount = localDirs.Count;
                if (localDirs.Count > 0)
                {
                    // The latest folder is chosen by name, but the time reported is the
                    // directory's creation time on disk, not the timestamp in its name.
                    var latestDir = localDirs.OrderByDescending(d => d).First();
                    var dirInfo = new DirectoryInfo(latestDir);
                    status.LocalLastBackupTime = dirInfo.CreationTime;
                }
            }

            // 获取云端备份信息
            var cloudResponse = await GetBackupRecordListAsync(BackupType.Folder, 0, 100);
            if (cloudResponse.Success && cloudResponse.Data != null)
            {
                var cloudRecords = new List<CloudBackupRecord>();
                foreach (var record in cloudResponse.Data)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(record.RecordContent))
                        {
                            var content = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(record.RecordContent);
                            if (content != null && content.TryGetValue("backupName", out var nameObj) && nameObj != null)
                            {
                                if (nameObj.ToString() == backupName)
                                {
                                    cloudRecords.Add(record);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                status.CloudBackupCount = cloudRecords.Count;
                if (cloudRecords.Count > 0)
                {
                    var latestRecord = cloudRecords.OrderByDescending(r => r.CreatedAt).First();
                    status.CloudLastBackupTime = latestRecord.CreatedAt;
                }
            }

            // 计算需要同步的数量
            status.NeedUploadCount = Math.Max(0, status.LocalBackupCount - status.CloudBackupCount);
            // Example: 1 local and 4 cloud give NeedUploadCount 0 and NeedDownloadCount 3.
            status.NeedDownloadCount = Math.Max(0, status.CloudBackupCount - status.LocalBackupCount);

            // 确定同步状态
            if (status.LocalBackupCount == 0 && status.CloudBackupCount == 0)
            {
                status.SyncState = "empty";
            }
            else if (status.LocalBackupCount == status.CloudBackupCount)
            {
                status.SyncState = "synced";
            }
            else if (status.LocalBackupCount > status.CloudBackupCount)
            {
                status.SyncState = "local_ahead";
            }
            else
            {
                status.SyncState = "cloud_ahead";
            }
        }
        catch (Exception ex)
        {
        }

        return status;
    }
    #endregion
    #region 自动备份
    /// <summary>
    /// 记录自动备份日志
    /// </summary>
    /// <param name="sid">书签sid（可选）</param>
    public async Task<ApiResponse<object>> AddAutoBackupLogAsync(string? sid = null)
    {
        try
        {
            var client_type = Helpers.PlatformHelper.GetClientType();
            // The route includes the client type from PlatformHelper.
            var route = $"/app/1.1/{client_type}/1.2/history/add_auto_sync_log";
            
            // 构建请求参数
            var postData = new Dictionary<string, string>();
            // sid is sent only when non-empty, so an empty record ID from an upload posts an empty
            // form.
            if (!string.IsNullOrEmpty(sid))
            {
                postData["sid"] = sid;
            }

            var response = await _apiService.PostAsync<object>(route, postData);

            return response;
        }
        catch (Exception ex)
        {
            return new ApiResponse<object> { Success = false, ErrorMessage = $"添加自动备份日志失败: {ex.Message}" };
        }
    }

    /// <summary>
    /// 获取自动备份统计信息
    /// </summary>
    public async Task<ApiResponse<AutoBackupStats>> GetAutoBackupStatsAsync()
    {
        try
        {
            // Uses the same client-type route pattern, with no query parameters.
            var client_type = Helpers.PlatformHelper.GetClientType();
            var route = $"/app/1.1/{client_type}/1.2/history/get_auto_sync_log_count";

            var response = await _apiService.GetAsync<AutoBackupStats>(route, null);

            return response;
        }
        catch (Exception ex)
        {
            return new ApiResponse<AutoBackupStats> { Success = false, ErrorMessage = $"获取自动备份统计信息失败: {ex.Message}" };
        }
    }
    #endregion

    #region 自动备份配置
    #region 自动备份执行
    /// <summary>
    /// 加载自动备份配置
    /// </summary>
    public async Task<AutoBackupConfig> LoadAutoBackupConfigAsync()
    {
        try
        {
            // The config lives as auto_backup_config.json in the default base path, not in
            // settings. A missing file, a file holding JSON null, or any read or parse error gives
            // a default config.
            var configPath = Path.Combine(GetBackupBasePath(null), "auto_backup_config.json");
            if (File.Exists(configPath))
            {
                var json = await File.ReadAllTextAsync(configPath);
                var config = System.Text.Json.JsonSerializer.Deserialize<AutoBackupConfig>(json);
                if (config != null)
                {
                    return config;
                }
            }
            return new AutoBackupConfig();
        }
        catch (Exception ex)
        {
            return new AutoBackupConfig();
        }
    }

    /// <summary>
    /// 保存自动备份配置
    /// </summary>
    public async Task<bool> SaveAutoBackupConfigAsync(AutoBackupConfig config)
    {
        try
        {
            var backupBasePath = GetBackupBasePath(null);
            if (!Directory.Exists(backupBasePath))
            {
                Directory.CreateDirectory(backupBasePath);
            }
            
            var configPath = Path.Combine(backupBasePath, "auto_backup_config.json");
            // Written with default System.Text.Json naming, matching the default options the
            // loader reads with.
            var json = System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(configPath, json);
            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// 执行自动备份
    /// </summary>
    public async Task<(bool success, int successCount, int failedCount, string errorMessage)> ExecuteAutoBackupAsync(
        AutoBackupConfig config,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Backs up each configured folder in turn, using its last path segment as backupName,
        // uploads the new local folder and logs it. Errors are gathered per folder and joined with
        // semicolons. Overall success means at least one folder succeeded. The config's times and
        // count are saved even when every folder failed or the run was cancelled.
        try
        {
            if (config.FolderPaths.Count == 0)
            {
                return (false, 0, 0, "没有配置要备份的文件夹");
            }

            int successCount = 0;
            int failedCount = 0;
            var errors = new List<string>();

            for (int i = 0; i < config.FolderPaths.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                var folderPath = config.FolderPaths[i];
                if (!Directory.Exists(folderPath))
                {
                    failedCount++;
                    errors.Add($"{folderPath}: 文件夹不存在");
                    continue;
                }

                var folderName = Path.GetFileName(folderPath);
                
                // 创建本次备份的进度回调（添加文件夹索引前缀）
                var backupProgress = new Progress<BackupProgress>(p =>
                {
                    // Each folder gets a band of 100 on a shared scale. Example: the second of
                    // three folders at inner step 7 reports 107 of 300.
                    progress?.Report(new BackupProgress
                    {
                        Current = i * 100 + p.Current,
                        Total = config.FolderPaths.Count * 100,
                        CurrentFile = $"[{i + 1}/{config.FolderPaths.Count}] {p.CurrentFile}",
                        BackupType = config.BackupType
                    });
                });

                // 执行备份
                if (config.BackupType == FileBackupType.Full)
                {
                    var result = await FullBackupAsync(folderPath, folderName, null, backupProgress, cancellationToken);
                    if (result.success)
                    {
                        // 上传到云端
                        var backupDir = Directory.GetDirectories(Path.Combine(GetBackupBasePath(null), folderName))
                            .Where(d => Path.GetFileName(d).StartsWith(config.BackupType == FileBackupType.Full ? "full_" : "inc_"))
                            .OrderByDescending(d => d)
                            .FirstOrDefault();
                        
                        // The newest full_ folder by name is taken as the one just written. If
                        // none is found, the folder counts as failed.
                        if (backupDir != null)
                        {
                            var uploadResult = await UploadBackupToCloudAsync(backupDir, folderName, config.BackupType, null, backupProgress, cancellationToken);
                            if (uploadResult.success)
                            {
                                successCount++;
                                // 记录自动备份日志（使用返回的recordId作为sid）
                                await AddAutoBackupLogAsync(uploadResult.recordId);
                            }
                            else
                            {
                                failedCount++;
                                errors.Add($"{folderName}: {uploadResult.errorMessage}");
                            }
                        }
                        else
                        {
                            failedCount++;
                            errors.Add($"{folderName}: 未找到本地备份文件夹");
                        }
                    }
                    else
                    {
                        failedCount++;
                        errors.Add($"{folderName}: {result.errorMessage}");
                    }
                }
                else
                {
                    // Taken before the incremental runs, so any folder this run creates has a
                    // timestamp suffix at or after this value.
                    var runStart = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    var result = await IncrementalBackupAsync(folderPath, folderName, null, backupProgress, cancellationToken);
                    if (result.success)
                    {
                        // 获取本次备份新建的文件夹并上传到云端（首次增量备份会改做完整备份，建的是 full_ 文件夹）
                        var backupDir = Directory.GetDirectories(Path.Combine(GetBackupBasePath(null), folderName))
                            .Where(d => Path.GetFileName(d).StartsWith("full_") || Path.GetFileName(d).StartsWith("inc_"))
                            .Where(d => string.CompareOrdinal(Path.GetFileName(d).Substring(Path.GetFileName(d).IndexOf('_') + 1), runStart) >= 0)
                            .FirstOrDefault();
                        
                        // Candidates are folders whose text after the first underscore sorts at or
                        // after runStart. Example: a folder stamped five seconds after runStart
                        // qualifies and an earlier one does not. full_ counts too, because a first
                        // incremental falls back to a full backup. No match means nothing changed,
                        // which counts as success.
                        if (backupDir != null)
                        {
                            // A full_ folder found here is uploaded as Full, so later incremental
                            // uploads can find its record through FindLatestFullBackupAsync.
                            var backupType = Path.GetFileName(backupDir).StartsWith("full_") ? FileBackupType.Full : config.BackupType;
                            var uploadResult = await UploadBackupToCloudAsync(backupDir, folderName, backupType, null, backupProgress, cancellationToken);
                            if (uploadResult.success)
                            {
                                successCount++;
                                // 记录自动备份日志（使用返回的recordId作为sid）
                                await AddAutoBackupLogAsync(uploadResult.recordId);
                            }
                            else
                            {
                                failedCount++;
                                errors.Add($"{folderName}: {uploadResult.errorMessage}");
                            }
                        }
                        else
                        {
                            // 没有变化的文件，本次未建文件夹，无需上传
                            successCount++;
                        }
                    }
                    else
                    {
                        failedCount++;
                        errors.Add($"{folderName}: {result.errorMessage}");
                    }
                }
            }

            // 更新配置中的备份时间
            config.LastBackupTime = DateTime.Now;
            config.TotalBackupCount++;
            // Computed from the time of this save, not from the previous NextBackupTime.
            config.NextBackupTime = CalculateNextBackupTime(config);
            await SaveAutoBackupConfigAsync(config);

            var errorMessage = errors.Count > 0 ? string.Join("; ", errors) : "";
            return (successCount > 0, successCount, failedCount, errorMessage);
        }
        catch (Exception ex)
        {
            // An unexpected exception reports every configured folder as failed.
            return (false, 0, config.FolderPaths.Count, ex.Message);
        }
    }

    /// <summary>
    /// 计算下次备份时间
    /// </summary>
    private DateTime CalculateNextBackupTime(AutoBackupConfig config)
    {
        // Finds the next moment after now at BackupHour:BackupMinute for the frequency. An unknown
        // frequency behaves as daily. A time equal to now counts as past and moves on.
        var now = DateTime.Now;
        DateTime nextBackup;

        switch (config.Frequency)
        {
            case BackupFrequency.Daily:
                nextBackup = new DateTime(now.Year, now.Month, now.Day, config.BackupHour, config.BackupMinute, 0);
                if (nextBackup <= now)
                {
                    nextBackup = nextBackup.AddDays(1);
                }
                break;

            case BackupFrequency.Weekly:
                nextBackup = new DateTime(now.Year, now.Month, now.Day, config.BackupHour, config.BackupMinute, 0);
                // DayOfWeek is cast to the enum, so 0 is Sunday. Example: on Monday at 10:00 with
                // target Monday 09:00, the loop stops at once and the past time adds 7 days,
                // giving next Monday 09:00.
                while (nextBackup.DayOfWeek != (DayOfWeek)config.DayOfWeek)
                {
                    nextBackup = nextBackup.AddDays(1);
                }
                if (nextBackup <= now)
                {
                    nextBackup = nextBackup.AddDays(7);
                }
                break;

            case BackupFrequency.Monthly:
                // DayOfMonth is clamped to the month's length. Example: 31 in a 28-day February
                // gives the 28th. Once that has passed, AddMonths gives March 28, and the clamp is
                // redone to give March 31.
                var targetDay = Math.Min(config.DayOfMonth, DateTime.DaysInMonth(now.Year, now.Month));
                nextBackup = new DateTime(now.Year, now.Month, targetDay, config.BackupHour, config.BackupMinute, 0);
                if (nextBackup <= now)
                {
                    nextBackup = nextBackup.AddMonths(1);
                    targetDay = Math.Min(config.DayOfMonth, DateTime.DaysInMonth(nextBackup.Year, nextBackup.Month));
                    nextBackup = new DateTime(nextBackup.Year, nextBackup.Month, targetDay, config.BackupHour, config.BackupMinute, 0);
                }
                break;

            default:
                nextBackup = new DateTime(now.Year, now.Month, now.Day, config.BackupHour, config.BackupMinute, 0);
                if (nextBackup <= now)
                {
                    nextBackup = nextBackup.AddDays(1);
                }
                break;
        }

        return nextBackup;
    }
    #endregion
    #endregion
    #endregion
}
