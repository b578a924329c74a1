/*
 * Wraps an offline-download task API behind IOfflineService: each public method builds a form
 * dictionary, posts it through the injected IApiService to GetLixianBasePath plus a ct/ac query,
 * and turns the returned JObject into an ApiResponse. A response counts as successful only when
 * its "state" field equals 1, and transport failures pass the IApiService error message through
 * unchanged. Task-list entries are converted by ParseOfflineTask, which relies on MapTaskStatus
 * and DetermineTaskType, while delete and clear calls share ProcessBoolResponse. The batch add
 * simply repeats the single add, one request after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talrovik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrovik.Services;

public class OfflineService : IOfflineService
{
    /// <summary>
    /// The only collaborator; every request in this class goes through its PostFormAsync, so it
    /// must be non-null when any method runs.
    /// </summary>
    private readonly IApiService _apiService;

    private const string BaseUrl = "https://115.com";
    
    // 中国区现在使用的路径
    private string GetLixianBasePath()
    {
        // Each request appends its own query to this path, giving for example
        // "/web/lixian/?ct=lixian&ac=task_lists".
        return "/web/lixian/";
    }

    public OfflineService(IApiService apiService)
    {
        _apiService = apiService;
    }

    /// <summary>
    /// 获取离线下载任务列表
    /// </summary>
    public async Task<ApiResponse<OfflineTaskListResponse>> GetTaskListAsync(int page = 1)
    {
        // The page number is sent as a string; callers that omit it get page 1.
        var parameters = new Dictionary<string, string>
        {
            { "page", page.ToString() }
        };

        var response = await _apiService.PostFormAsync<JObject>(
            GetLixianBasePath() + "?ct=lixian&ac=task_lists", 
            parameters);

        // A transport-level failure or an empty body returns early with the service's own error
        // text, before any JSON field is read.
        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<OfflineTaskListResponse>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        try
        {
            var data = response.Data;
            // PageSize is fixed at 40 here and is not read from the response.
            var listResponse = new OfflineTaskListResponse
            {
                CurrentPage = page,
                PageSize = 40
            };

            // 实际的任务在 tasks 字段中
            if (data["state"]?.Value<int>() != 1)
            {
                // A missing state yields a null int?, and null != 1 is true, so an absent state is
                // treated as a failure just like any other value.
                return new ApiResponse<OfflineTaskListResponse>
                {
                    Success = false,
                    ErrorMessage = data["error"]?.Value<string>() ?? "获取任务列表失败"
                };
            }

            // The as-cast gives null when "tasks" is absent or not an array, which leaves Tasks
            // empty rather than throwing.
            var tasksArray = data["tasks"] as JArray;
            if (tasksArray != null)
            {
                foreach (var item in tasksArray)
                {
                    // A malformed field inside an entry throws from ParseOfflineTask and is
                    // reported by the catch below.
                    listResponse.Tasks.Add(ParseOfflineTask(item));
                }
            }

            // 获取总数
            listResponse.TotalCount = data["count"]?.Value<int>() ?? listResponse.Tasks.Count;

            // TotalCount set just above falls back to the number of parsed tasks when "count" is
            // missing, e.g. 12 entries and no count gives 12.
            return new ApiResponse<OfflineTaskListResponse>
            {
                Success = true,
                Data = listResponse
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<OfflineTaskListResponse>
            {
                Success = false,
                ErrorMessage = $"解析任务列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 添加 URL 离线下载任务
    /// </summary>
    public async Task<ApiResponse<OfflineTask>> AddUrlTaskAsync(string url, string saveDirectoryId)
    {
        // The target directory travels as "wp_path_id"; both values are sent as given, without
        // validation.
        var parameters = new Dictionary<string, string>
        {
            { "url", url },
            { "wp_path_id", saveDirectoryId }
        };

        var response = await _apiService.PostFormAsync<JObject>(
            GetLixianBasePath() + "?ct=lixian&ac=add_task_url", 
            parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<OfflineTask>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        // A missing state becomes 0 and so takes the failure branch; a non-numeric state throws
        // out of this method, since no try block surrounds it.
        var state = response.Data["state"]?.Value<int>() ?? 0;
        if (state == 1)
        {
            // TaskId comes from "info_hash" and is empty when that field is absent; CreateTime is
            // the local clock at this moment, not a server time.
            var task = new OfflineTask
            {
                TaskId = response.Data["info_hash"]?.Value<string>() ?? string.Empty,
                Name = response.Data["name"]?.Value<string>() ?? string.Empty,
                Url = url,
                Status = OfflineTaskStatus.Pending,
                CreateTime = DateTime.Now,
                SavePath = saveDirectoryId,
                Type = DetermineTaskType(url)
            };

            return new ApiResponse<OfflineTask>
            {
                Success = true,
                Data = task
            };
        }
        else
        {
            // The error text prefers "error_msg", then "errcode", then a fixed message.
            return new ApiResponse<OfflineTask>
            {
                Success = false,
                ErrorMessage = response.Data["error_msg"]?.Value<string>() 
                    ?? response.Data["errcode"]?.Value<string>() 
                    ?? "添加任务失败"
            };
        }
    }

    /// <summary>
    /// 批量添加 URL 离线下载任务
    /// </summary>
    public async Task<ApiResponse<List<OfflineTask>>> AddUrlTasksAsync(List<string> urls, string saveDirectoryId)
    {
        var tasks = new List<OfflineTask>();
        var errors = new List<string>();

        // URLs are added one at a time, each awaited before the next starts, so N URLs cost N
        // requests in order.
        foreach (var url in urls)
        {
            var result = await AddUrlTaskAsync(url, saveDirectoryId);
            if (result.Success && result.Data != null)
            {
                tasks.Add(result.Data);
            }
            else
            {
                errors.Add($"{url}: {result.ErrorMessage}");
            }
        }

        // Any single success makes the whole call succeed: with 3 URLs and 1 failure, Data holds 2
        // tasks and ErrorMessage lists the failed URL with its reason.
        if (tasks.Count > 0)
        {
            return new ApiResponse<List<OfflineTask>>
            {
                Success = true,
                Data = tasks,
                ErrorMessage = errors.Count > 0 ? $"部分任务添加失败: {string.Join("; ", errors)}" : null
            };
        }
        else
        {
            // An empty URL list also ends here, with the failure prefix followed by an empty
            // joined list.
            return new ApiResponse<List<OfflineTask>>
            {
                Success = false,
                ErrorMessage = $"所有任务添加失败: {string.Join("; ", errors)}"
            };
        }
    }

    /// <summary>
    /// 添加磁力链接离线下载任务
    /// </summary>
    public async Task<ApiResponse<OfflineTask>> AddMagnetTaskAsync(string magnetLink, string saveDirectoryId)
    {
        // Uses the same endpoint and form fields as AddUrlTaskAsync; only the result mapping
        // differs.
        var parameters = new Dictionary<string, string>
        {
            { "url", magnetLink },
            { "wp_path_id", saveDirectoryId }
        };

        var response = await _apiService.PostFormAsync<JObject>(
            GetLixianBasePath() + "?ct=lixian&ac=add_task_url", 
            parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<OfflineTask>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        var state = response.Data["state"]?.Value<int>() ?? 0;
        if (state == 1)
        {
            // Type is set to Magnet whatever the link looks like; when the response has no name,
            // the first 50 characters of the link are used, e.g. a 30-character link is used
            // whole.
            var task = new OfflineTask
            {
                TaskId = response.Data["info_hash"]?.Value<string>() ?? string.Empty,
                InfoHash = response.Data["info_hash"]?.Value<string>() ?? string.Empty,
                Name = response.Data["name"]?.Value<string>() 
                    ?? magnetLink.Substring(0, Math.Min(50, magnetLink.Length)),
                Url = magnetLink,
                Type = OfflineTaskType.Magnet,
                Status = OfflineTaskStatus.Pending,
                CreateTime = DateTime.Now,
                SavePath = saveDirectoryId
            };

            return new ApiResponse<OfflineTask>
            {
                Success = true,
                Data = task
            };
        }
        else
        {
            return new ApiResponse<OfflineTask>
            {
                Success = false,
                ErrorMessage = response.Data["error_msg"]?.Value<string>() 
                    ?? response.Data["errcode"]?.Value<string>() 
                    ?? "添加磁力任务失败"
            };
        }
    }

    /// <summary>
    /// 添加 BT 种子文件离线下载任务
    /// </summary>
    public async Task<ApiResponse<OfflineTask>> AddTorrentTaskAsync(byte[] torrentData, string saveDirectoryId)
    {
        return new ApiResponse<OfflineTask>
        {
            Success = false,
            ErrorMessage = "BT种子上传功能需要在实际使用时完善MultipartFormDataContent实现"
        };
    }

    /// <summary>
    /// 删除任务
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteTaskAsync(string taskId)
    {
        // A single id is sent under the same indexed key that DeleteTasksAsync uses for its first
        // entry.
        var parameters = new Dictionary<string, string>
        {
            { "hash[0]", taskId }
        };

        var response = await _apiService.PostFormAsync<JObject>(
            GetLixianBasePath() + "?ct=lixian&ac=task_del", 
            parameters);

        return ProcessBoolResponse(response);
    }

    /// <summary>
    /// 批量删除任务
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteTasksAsync(List<string> taskIds)
    {
        var parameters = new Dictionary<string, string>();
        // Keys run hash[0], hash[1] and so on in list order; an empty list sends an empty form,
        // and duplicate ids are sent as separate entries.
        for (int i = 0; i < taskIds.Count; i++)
        {
            parameters[$"hash[{i}]"] = taskIds[i];
        }

        var response = await _apiService.PostFormAsync<JObject>(
            GetLixianBasePath() + "?ct=lixian&ac=task_del", 
            parameters);

        return ProcessBoolResponse(response);
    }

    /// <summary>
    /// 清空已完成的任务
    /// </summary>
    public async Task<ApiResponse<bool>> ClearCompletedTasksAsync()
    {
        var parameters = new Dictionary<string, string>
        {
            { "flag", "1" }
        };

        var response = await _apiService.PostFormAsync<JObject>(
            GetLixianBasePath() + "?ct=lixian&ac=task_clear", 
            parameters);

        return ProcessBoolResponse(response);
    }

    /// <summary>
    /// 获取配额信息
    /// </summary>
    public async Task<ApiResponse<QuotaInfo>> GetQuotaInfoAsync()
    {
        // The quota request carries no form fields.
        var parameters = new Dictionary<string, string>();

        var response = await _apiService.PostFormAsync<JObject>(
            GetLixianBasePath() + "?ct=lixian&ac=get_quota_package_info", 
            parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<QuotaInfo>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        try
        {
            var data = response.Data;
            
            // Unlike the task list, this failure ignores any error text from the server and
            // returns a fixed message.
            if (data["state"]?.Value<int>() != 1)
            {
                return new ApiResponse<QuotaInfo>
                {
                    Success = false,
                    ErrorMessage = "获取配额信息失败"
                };
            }

            // Missing fields default to zero quota, a fixed package name and non-VIP.
            var quotaInfo = new QuotaInfo
            {
                TotalQuota = data["quota"]?.Value<long>() ?? 0,
                UsedQuota = data["quota_use"]?.Value<long>() ?? 0,
                PackageName = data["package"]?.Value<string>() ?? "免费用户",
                IsVip = data["is_vip"]?.Value<bool>() ?? false
            };

            return new ApiResponse<QuotaInfo>
            {
                Success = true,
                Data = quotaInfo
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<QuotaInfo>
            {
                Success = false,
                ErrorMessage = $"解析配额信息失败: {ex.Message}"
            };
        }
    }

    #region 辅助方法

    /// <summary>
    /// 解析离线任务
    /// </summary>
    private OfflineTask ParseOfflineTask(JToken item)
    {
        // Missing status and progress default to 0, which MapTaskStatus turns into Pending.
        var status = item["status"]?.Value<int>() ?? 0;
        var percentDone = item["percentDone"]?.Value<double>() ?? 0;
        
        // DownloadedSize is size times percentDone divided by 100, truncated: size 1000 at 33.3
        // gives 333; add_time is read as Unix seconds and a missing value becomes the epoch in
        // local time.
        return new OfflineTask
        {
            TaskId = item["info_hash"]?.Value<string>() ?? string.Empty,
            InfoHash = item["info_hash"]?.Value<string>() ?? string.Empty,
            Name = item["name"]?.Value<string>() ?? string.Empty,
            Url = item["url"]?.Value<string>() ?? string.Empty,
            Type = DetermineTaskType(item["url"]?.Value<string>() ?? string.Empty),
            Status = MapTaskStatus(status, percentDone),
            TotalSize = item["size"]?.Value<long>() ?? 0,
            DownloadedSize = (long)((item["size"]?.Value<long>() ?? 0) * percentDone / 100),
            Speed = item["rateDownload"]?.Value<long>() ?? 0,
            Peers = item["peers"]?.Value<int>() ?? 0,
            CreateTime = DateTimeOffset.FromUnixTimeSeconds(item["add_time"]?.Value<long>() ?? 0).LocalDateTime,
            SavePath = item["wp_path_id"]?.Value<string>() ?? string.Empty,
            FileId = item["file_id"]?.Value<string>() ?? string.Empty,
            ErrorMessage = item["errtype"]?.Value<string>() ?? string.Empty
        };
    }

    /// <summary>
    /// 映射任务状态
    /// </summary>
    private OfflineTaskStatus MapTaskStatus(int status, double percentDone)
    {
        // Codes -1 and 3 both map to Failed; any other unlisted code falls back on progress, e.g.
        // 7 at 100 gives Completed and 7 at 50 gives Downloading.
        return status switch
        {
            -1 => OfflineTaskStatus.Failed,      // 下载失败
            0 => OfflineTaskStatus.Pending,      // 等待中
            1 => OfflineTaskStatus.Downloading,  // 下载中
            2 => OfflineTaskStatus.Completed,    // 已完成
            3 => OfflineTaskStatus.Failed,       // 下载失败
            4 => OfflineTaskStatus.Paused,       // 已暂停
            _ => percentDone >= 100 ? OfflineTaskStatus.Completed : OfflineTaskStatus.Downloading
        };
    }

    /// <summary>
    /// 判断任务类型
    /// </summary>
    private OfflineTaskType DetermineTaskType(string url)
    {
        // Null or empty input is treated as Http, which ParseOfflineTask hits when an entry has no
        // url.
        if (string.IsNullOrEmpty(url))
            return OfflineTaskType.Http;

        // Prefixes are checked before the suffix, so a link starting with "magnet:" and ending in
        // ".torrent" is Magnet; all comparisons ignore case.
        if (url.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
            return OfflineTaskType.Magnet;
        
        if (url.StartsWith("ed2k:", StringComparison.OrdinalIgnoreCase))
            return OfflineTaskType.Ed2k;

        if (url.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
            return OfflineTaskType.BitTorrent;

        return OfflineTaskType.Http;
    }

    /// <summary>
    /// 处理布尔响应
    /// </summary>
    private ApiResponse<bool> ProcessBoolResponse(ApiResponse<JObject> response)
    {
        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<bool>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        // A missing state counts as 0 and thus as failure; Data simply mirrors Success.
        var state = response.Data["state"]?.Value<int>() ?? 0;

        // The error text here is read from "error", not from the "error_msg" field the add methods
        // use.
        return new ApiResponse<bool>
        {
            Success = state == 1,
            Data = state == 1,
            ErrorMessage = state == 1 
                ? null 
                : (response.Data["error"]?.Value<string>() ?? "操作失败")
        };
    }

    #endregion
}
