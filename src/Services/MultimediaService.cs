/*
 * Wraps the multimedia web API for audio lists, video shelves, item details and related files.
 * Each method builds a dictionary of string query values and joins the endpoint path onto
 * WebApiBaseUrl, which is read from the config service on every call. It then sends a GET through
 * IApiService and gets back a typed response. The four audio list methods unwrap the nested list
 * into an ApiResponse and turn a missing list into a successful empty list. The rest return the
 * server's own envelope, or build one with State false when nothing was deserialized. Exceptions
 * inside each call are returned as failure results carrying the message, so callers check Success
 * or State instead of catching.
 */
using Talrovik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talrovik.Services;

public class MultimediaService : IMultimediaService
{
    private readonly IApiService _apiService;
    private readonly IAppConfigService _configService;

    public MultimediaService(IApiService apiService, IAppConfigService configService)
    {
        _apiService = apiService;
        _configService = configService;
    }

    /// <summary>
    /// Requests one page from recent_listen. Offset and limit are passed through unchecked, so
    /// paging arithmetic is the caller's job: offset 30 with limit 15 asks for the third page of
    /// fifteen.
    /// </summary>
    public async Task<ApiResponse<List<RecentListenItem>>> GetRecentListenAsync(int channelId = 1, int limit = 15, int offset = 0)
    {
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                { "channel_id", channelId.ToString() },
                { "limit", limit.ToString() },
                { "offset", offset.ToString() }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/recent_listen";
            var response = await _apiService.GetAsync<RecentListenResponse>(url, queryParams);

            // A transport-level failure is passed on with the API service's error text and no
            // data.
            if (!response.Success)
            {
                return new ApiResponse<List<RecentListenItem>>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            // 检查 data 是否存在
            if (response.Data?.Data?.List == null)
            {
                // A missing level anywhere in the envelope (outer data, inner data or list) is
                // treated as a successful empty result, so callers can bind the result without
                // null checks.
                return new ApiResponse<List<RecentListenItem>>
                {
                    Success = true,
                    Data = new List<RecentListenItem>()
                };
            }

            // The server's list is returned as-is, with no copying, filtering or paging on the
            // client.
            return new ApiResponse<List<RecentListenItem>>
            {
                Success = true,
                Data = response.Data.Data.List
            };
        }
        catch (Exception ex)
        {
            // Exceptions become failure results with a prefixed message instead of propagating to
            // the caller.
            return new ApiResponse<List<RecentListenItem>>
            {
                Success = false,
                ErrorMessage = $"获取最近在听列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Unwraps the result the same way as GetRecentListenAsync but calls the listen endpoint,
    /// forwarding sort and visit_type as given. No offset is sent, so this method cannot request
    /// later pages.
    /// </summary>
    public async Task<ApiResponse<List<RecentListenItem>>> GetUnplayedListAsync(int channelId = 1, int sort = 2, int visitType = 2, int limit = 15)
    {
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                { "channel_id", channelId.ToString() },
                { "sort", sort.ToString() },
                { "visit_type", visitType.ToString() },
                { "limit", limit.ToString() }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/listen";
            var response = await _apiService.GetAsync<RecentListenResponse>(url, queryParams);

            if (!response.Success)
            {
                return new ApiResponse<List<RecentListenItem>>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            // 检查 data 是否存在
            if (response.Data?.Data?.List == null)
            {
                return new ApiResponse<List<RecentListenItem>>
                {
                    Success = true,
                    Data = new List<RecentListenItem>()
                };
            }

            return new ApiResponse<List<RecentListenItem>>
            {
                Success = true,
                Data = response.Data.Data.List
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<RecentListenItem>>
            {
                Success = false,
                ErrorMessage = $"获取未听过列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Also calls the listen endpoint, with sort fixed to "1" and no visit_type or offset.
    /// Unwrapping and error handling match the other audio list methods.
    /// </summary>
    public async Task<ApiResponse<List<RecentListenItem>>> GetRecentlyAddedAsync(int channelId = 1, int limit = 15)
    {
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                { "channel_id", channelId.ToString() },
                { "sort", "1" },
                { "limit", limit.ToString() }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/listen";
            var response = await _apiService.GetAsync<RecentListenResponse>(url, queryParams);

            if (!response.Success)
            {
                return new ApiResponse<List<RecentListenItem>>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            // 检查 data 是否存在
            if (response.Data?.Data?.List == null)
            {
                return new ApiResponse<List<RecentListenItem>>
                {
                    Success = true,
                    Data = new List<RecentListenItem>()
                };
            }

            return new ApiResponse<List<RecentListenItem>>
            {
                Success = true,
                Data = response.Data.Data.List
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<RecentListenItem>>
            {
                Success = false,
                ErrorMessage = $"获取最近添加列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Reads collection_listen with paging values only; unlike the other audio list calls, no
    /// channel_id is sent.
    /// </summary>
    public async Task<ApiResponse<List<RecentListenItem>>> GetCollectionListenAsync(int offset = 0, int limit = 15)
    {
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                { "offset", offset.ToString() },
                { "limit", limit.ToString() }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/collection_listen";
            var response = await _apiService.GetAsync<RecentListenResponse>(url, queryParams);

            if (!response.Success)
            {
                return new ApiResponse<List<RecentListenItem>>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            if (response.Data?.Data?.List == null)
            {
                return new ApiResponse<List<RecentListenItem>>
                {
                    Success = true,
                    Data = new List<RecentListenItem>()
                };
            }

            return new ApiResponse<List<RecentListenItem>>
            {
                Success = true,
                Data = response.Data.Data.List
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<RecentListenItem>>
            {
                Success = false,
                ErrorMessage = $"获取自建听单失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Returns the server's envelope without unwrapping it, so the caller still sees the state and
    /// any paging totals it carries.
    /// </summary>
    public async Task<MyListenResponse> GetMyListenAsync(int channelId, int limit, int offset, int sort = 1, int visitType = 0)
    {
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                { "channel_id", channelId.ToString() },
                { "limit", limit.ToString() },
                { "offset", offset.ToString() },
                { "sort", sort.ToString() }
            };
            
            // visit_type is sent only when positive. With the default 0 the filter is left off
            // entirely instead of being sent as 0.
            if (visitType > 0)
            {
                queryParams.Add("visit_type", visitType.ToString());
            }

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/listen";
            var response = await _apiService.GetAsync<MyListenResponse>(url, queryParams);
            
            // A deserialized body is returned even if its State is false, so the server's own
            // error reaches the caller. A failure is built only when there is no body, using the
            // transport error or a fixed fallback text.
            var listenResponse = response.Data ?? new MyListenResponse { State = false, Error = response.ErrorMessage ?? "获取数据失败" };
            
            return listenResponse;
        }
        catch (Exception ex)
        {
            return new MyListenResponse
            {
                State = false,
                Error = $"获取我听列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Calls the same endpoint as GetCollectionListenAsync but returns the raw MyListenResponse
    /// envelope instead of the unwrapped list.
    /// </summary>
    public async Task<MyListenResponse> GetMyListenCollectionAsync(int limit, int offset)
    {
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                { "offset", offset.ToString() },
                { "limit", limit.ToString() }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/collection_listen";
            var response = await _apiService.GetAsync<MyListenResponse>(url, queryParams);
            
            var listenResponse = response.Data ?? new MyListenResponse { State = false, Error = response.ErrorMessage ?? "获取数据失败" };
            return listenResponse;
        }
        catch (Exception ex)
        {
            return new MyListenResponse
            {
                State = false,
                Error = $"获取自建听单失败: {ex.Message}"
            };
        }
    }

    public async Task<VideoShelfResponse> GetRecentWatchAsync(int limit = 15, int offset = 0)
    {
        try
        {
            // Every video call fixes the channel at 5 instead of taking it as a parameter.
            const int channelId = 5; // 视频频道 ID
            
            var queryParams = new Dictionary<string, string>
            {
                { "channel_id", channelId.ToString() },
                { "limit", limit.ToString() },
                { "offset", offset.ToString() }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/recent_watch";
            var response = await _apiService.GetAsync<VideoShelfResponse>(url, queryParams);

            var shelfResponse = response.Data ?? new VideoShelfResponse { State = false, Error = response.ErrorMessage ?? "获取数据失败" };

            return shelfResponse;
        }
        catch (Exception ex)
        {
            return new VideoShelfResponse
            {
                State = false,
                Error = $"获取最近观看列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// sort and asc are forwarded unchanged as integers; they default to 4 and 0.
    /// </summary>
    public async Task<VideoShelfResponse> GetVideoCollectionsAsync(int limit = 15, int offset = 0, int sort = 4, int asc = 0)
    {
        try
        {
            const int channelId = 5; // 视频频道 ID
            
            var queryParams = new Dictionary<string, string>
            {
                { "channel_id", channelId.ToString() },
                { "limit", limit.ToString() },
                { "offset", offset.ToString() },
                { "sort", sort.ToString() },
                { "asc", asc.ToString() }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/collection";
            var response = await _apiService.GetAsync<VideoShelfResponse>(url, queryParams);

            var shelfResponse = response.Data ?? new VideoShelfResponse { State = false, Error = response.ErrorMessage ?? "获取数据失败" };
            
            // 标记所有项目为合集（因为通过 collection 接口获取的都是合集）
            if (shelfResponse.Data?.List != null)
            {
                // Items are flagged in place on the returned objects, so any later reader of this
                // response sees IsCollection as 1 whatever the server sent. A failed or empty
                // response skips the loop.
                foreach (var item in shelfResponse.Data.List)
                {
                    item.IsCollection = 1;
                }
            }

            return shelfResponse;
        }
        catch (Exception ex)
        {
            // 获取自建合集失败
            return new VideoShelfResponse
            {
                State = false,
                Error = $"获取自建合集列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Calls the watch endpoint with sort fixed to "1" and returns the result without
    /// post-processing.
    /// </summary>
    public async Task<VideoShelfResponse> GetRecentAddVideoAsync(int limit = 15, int offset = 0)
    {
        try
        {
            const int channelId = 5; // 视频频道 ID
            
            var queryParams = new Dictionary<string, string>
            {
                { "channel_id", channelId.ToString() },
                { "limit", limit.ToString() },
                { "offset", offset.ToString() },
                { "sort", "1" }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/watch";
            var response = await _apiService.GetAsync<VideoShelfResponse>(url, queryParams);

            return response.Data ?? new VideoShelfResponse { State = false, Error = response.ErrorMessage ?? "获取数据失败" };
        }
        catch (Exception ex)
        {
            return new VideoShelfResponse
            {
                State = false,
                Error = $"获取最近添加列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Calls the same endpoint as GetRecentAddVideoAsync, with sort and visit_type both fixed to
    /// "2".
    /// </summary>
    public async Task<VideoShelfResponse> GetNotWatchedAsync(int limit = 15, int offset = 0)
    {
        try
        {
            const int channelId = 5; // 视频频道 ID
            
            var queryParams = new Dictionary<string, string>
            {
                { "channel_id", channelId.ToString() },
                { "limit", limit.ToString() },
                { "offset", offset.ToString() },
                { "sort", "2" },
                { "visit_type", "2" }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/watch";
            var response = await _apiService.GetAsync<VideoShelfResponse>(url, queryParams);

            return response.Data ?? new VideoShelfResponse { State = false, Error = response.ErrorMessage ?? "获取数据失败" };
        }
        catch (Exception ex)
        {
            return new VideoShelfResponse
            {
                State = false,
                Error = $"获取还未看过列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Sending multimedia_id to the watch endpoint fetches one item's detail instead of a list. The
    /// same path serves the video list calls above and this one, told apart only by the query.
    /// </summary>
    public async Task<VideoShelfDetailResponse> GetVideoShelfDetailAsync(int id)
    {
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                { "multimedia_id", id.ToString() }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/watch";
            var response = await _apiService.GetAsync<VideoShelfDetailResponse>(url, queryParams);

            var detailResponse = response.Data ?? new VideoShelfDetailResponse { State = false, Error = response.ErrorMessage ?? "获取数据失败" };
            return detailResponse;
        }
        catch (Exception ex)
        {
            // 获取视频详情失败
            return new VideoShelfDetailResponse
            {
                State = false,
                Error = $"获取视频详情失败: {ex.Message}"
            };
        }
    }

    public async Task<VideoShelfRelatedFilesResponse> GetVideoShelfRelatedFilesAsync(
        int id,
        int limit = 50,
        int offset = 0,
        string sort = "file_name",
        int asc = 1)
    {
        try
        {
            // 将 limit 限制在 20 到 100 之间
            var finalLimit = Math.Min(Math.Max(limit, 20), 100);

            // The sort field is sent under the key "o", and format is fixed to json.
            var queryParams = new Dictionary<string, string>
            {
                { "multimedia_id", id.ToString() },
                { "limit", finalLimit.ToString() },
                { "offset", offset.ToString() },
                { "o", sort },
                { "asc", asc.ToString() },
                { "format", "json" }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/relate_file";
            var response = await _apiService.GetAsync<VideoShelfRelatedFilesResponse>(url, queryParams);

            var filesResponse = response.Data ?? new VideoShelfRelatedFilesResponse { State = false, Error = response.ErrorMessage ?? "获取数据失败" };

            return filesResponse;
        }
        catch (Exception ex)
        {
            // 获取关联文件失败
            return new VideoShelfRelatedFilesResponse
            {
                State = false,
                Error = $"获取关联文件失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// The detail counterpart on the listen endpoint, selected by multimedia_id in the same way as
    /// the video detail call.
    /// </summary>
    public async Task<ListenDetailResponse> GetListenDetailAsync(int multimediaId)
    {
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                { "multimedia_id", multimediaId.ToString() }
            };

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/listen";
            var response = await _apiService.GetAsync<ListenDetailResponse>(url, queryParams);

            var detailResponse = response.Data ?? new ListenDetailResponse { State = false, Error = response.ErrorMessage ?? "获取数据失败" };

            return detailResponse;
        }
        catch (Exception ex)
        {
            // 获取音频合集详情失败
            return new ListenDetailResponse
            {
                State = false,
                Error = $"获取音频合集详情失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Unlike the video version, limit is sent as given without clamping. This method also writes
    /// its parameters, URL and response shape to debug output.
    /// </summary>
    public async Task<ListenRelatedFilesResponse> GetListenRelatedFilesAsync(int multimediaId, int limit = 50, int offset = 0, string sort = "file_name", int asc = 1)
    {
        try
        {
            // Debug: 输出请求信息
            System.Diagnostics.Debug.WriteLine($"[MultimediaService.GetListenRelatedFilesAsync] multimediaId: {multimediaId}, limit: {limit}, offset: {offset}, sort: {sort}, asc: {asc}");

            var queryParams = new Dictionary<string, string>
            {
                { "multimedia_id", multimediaId.ToString() },
                { "offset", offset.ToString() },
                { "limit", limit.ToString() },
                { "o", sort },
                { "asc", asc.ToString() },
                { "format", "json" }
            };

            // Logs the exact query as comma-separated key=value pairs, for example
            // multimedia_id=7, offset=0, limit=50, o=file_name, asc=1, format=json.
            System.Diagnostics.Debug.WriteLine($"[MultimediaService.GetListenRelatedFilesAsync] Query params: {string.Join(", ", queryParams.Select(kvp => $"{kvp.Key}={kvp.Value}"))}");

            var config = _configService.GetApiConfig();
            var url = $"{config.WebApiBaseUrl}/multimedia/relate_file";
            System.Diagnostics.Debug.WriteLine($"[MultimediaService.GetListenRelatedFilesAsync] Request URL: {url}");
            
            var response = await _apiService.GetAsync<ListenRelatedFilesResponse>(url, queryParams);

            System.Diagnostics.Debug.WriteLine($"[MultimediaService.GetListenRelatedFilesAsync] Response Success: {response.Success}, HasData: {response.Data != null}");
            
            if (response.Data != null)
            {
                // The logged counts fall back to 0 when the inner data or list is missing, so
                // logging cannot throw on a partial body.
                System.Diagnostics.Debug.WriteLine($"[MultimediaService.GetListenRelatedFilesAsync] Response State: {response.Data.State}, List count: {response.Data.Data?.List?.Count ?? 0}, Count: {response.Data.Data?.Count ?? 0}");
                if (!response.Data.State)
                {
                    System.Diagnostics.Debug.WriteLine($"[MultimediaService.GetListenRelatedFilesAsync] API Error: {response.Data.Error}");
                }
            }

            // As in the other methods, a body with State false is returned as-is; a failure is
            // built only when no body was deserialized.
            var filesResponse = response.Data ?? new ListenRelatedFilesResponse { State = false, Error = response.ErrorMessage ?? "获取数据失败" };

            return filesResponse;
        }
        catch (Exception ex)
        {
            return new ListenRelatedFilesResponse
            {
                State = false,
                Error = $"获取关联文件失败: {ex.Message}"
            };
        }
    }
}
