/*
 * Wraps the recycle-bin HTTP endpoints in typed results: listing pages of deleted items, restoring
 * chosen items, deleting chosen items and emptying the bin. Each public method calls the shared
 * API service and turns any thrown exception into a failed ApiResponse with a message, so callers
 * check Success rather than catch. Listing reads the raw JSON object field by field through
 * ParseRecycleBinItem and the lenient number parsers. The three modifying calls all hand their
 * reply to ProcessBoolResponse, which turns the server's state flag into the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 回收站服务实现
    /// </summary>
    public class RecycleBinService : IRecycleBinService
    {
        private readonly IApiService _apiService;

        public RecycleBinService(IApiService apiService)
        {
            _apiService = apiService;
        }

        /// <summary>
        /// Offset and limit are sent as query values and also copied unchanged into the result, so
        /// paging is driven entirely by the caller; format=json is added to every listing request.
        /// </summary>
        public async Task<ApiResponse<RecycleBinListResponse>> GetRecycleBinFilesAsync(int offset = 0, int limit = 40)
        {
            try
            {
                var queryParams = new Dictionary<string, string>
                {
                    ["offset"] = offset.ToString(),
                    ["limit"] = limit.ToString(),
                    ["format"] = "json"
                };

                var response = await _apiService.GetAsync<JObject>("/rb", queryParams);
                
                // A transport-level failure or an empty body ends here, before any JSON is
                // inspected, and keeps the API service's message when it has one.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<RecycleBinListResponse>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "获取回收站列表失败"
                    };
                }

                var result = new RecycleBinListResponse
                {
                    Offset = offset,
                    Limit = limit
                };

                // 解析响应数据
                if (response.Data["errno"] != null)
                {
                    // 有错误
                    return new ApiResponse<RecycleBinListResponse>
                    {
                        Success = false,
                        ErrorMessage = response.Data["error"]?.Value<string>() ?? "获取回收站列表失败"
                    };
                }

                // Only reached when the body has no errno key at all: any errno, whatever its
                // value, returns failure above with the body's error text or the fallback. Count
                // goes through SafeParseInt, so 37, "37" and 37.0 all give 37, and a missing count
                // gives 0.
                result.TotalCount = SafeParseInt(response.Data["count"]);
                // rb_pass is taken as the token's text form whatever its JSON type; a missing key
                // becomes an empty string.
                result.RbPass = response.Data["rb_pass"]?.ToString() ?? string.Empty;

                // 解析文件列表
                var dataArray = response.Data["data"] as JArray;
                // A missing or non-array data field still yields a successful result, just with no
                // items.
                if (dataArray != null)
                {
                    foreach (var item in dataArray)
                    {
                        var recycleBinItem = ParseRecycleBinItem(item);
                        result.Items.Add(recycleBinItem);
                    }
                }

                return new ApiResponse<RecycleBinListResponse>
                {
                    Success = true,
                    Data = result
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<RecycleBinListResponse>
                {
                    Success = false,
                    ErrorMessage = $"解析回收站列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Each id becomes its own repeated rid[] form field; a null or empty list is rejected
        /// before any request is made.
        /// </summary>
        public async Task<ApiResponse<bool>> RestoreFilesAsync(List<string> itemIds)
        {
            if (itemIds == null || itemIds.Count == 0)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "请选择要还原的文件"
                };
            }

            try
            {
                // 构造表单数据
                var formData = new List<KeyValuePair<string, string>>();
                foreach (var id in itemIds)
                {
                    formData.Add(new KeyValuePair<string, string>("rid[]", id));
                }

                var response = await _apiService.PostFormAsync<JObject>("/rb/revert", formData);
                // Success depends on the reply's state flag, not just on the HTTP call succeeding.
                return ProcessBoolResponse(response);
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = $"还原文件失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Sends the same repeated rid[] fields as RestoreFilesAsync, plus the password (null is
        /// sent as an empty string) and format=json, to the clean endpoint.
        /// </summary>
        public async Task<ApiResponse<bool>> DeletePermanentlyAsync(List<string> itemIds, string password)
        {
            if (itemIds == null || itemIds.Count == 0)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "请选择要删除的文件"
                };
            }

            try
            {
                // 构造表单数据
                var formData = new List<KeyValuePair<string, string>>();
                foreach (var id in itemIds)
                {
                    formData.Add(new KeyValuePair<string, string>("rid[]", id));
                }
                formData.Add(new KeyValuePair<string, string>("password", password ?? string.Empty));
                formData.Add(new KeyValuePair<string, string>("format", "json"));

                var response = await _apiService.PostFormAsync<JObject>("/rb/clean", formData);
                return ProcessBoolResponse(response);
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = $"删除文件失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Posts to the same clean endpoint as DeletePermanentlyAsync but with no rid[] fields,
        /// only password and format; there is no input check, so a null password is sent as empty.
        /// </summary>
        public async Task<ApiResponse<bool>> ClearRecycleBinAsync(string password)
        {
            try
            {
                var formData = new Dictionary<string, string>
                {
                    ["password"] = password ?? string.Empty,
                    ["format"] = "json"
                };

                var response = await _apiService.PostFormAsync<JObject>("/rb/clean", formData);
                return ProcessBoolResponse(response);
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = $"清空回收站失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 解析回收站项目
        /// </summary>
        private RecycleBinItem ParseRecycleBinItem(JToken item)
        {
            // Every missing string field falls back to a default (empty, "1" for type, or fixed
            // display text for name and path) so the item is never left with nulls; numeric fields
            // go through the lenient parsers and default to 0.
            return new RecycleBinItem
            {
                Id = item["id"]?.Value<string>() ?? string.Empty,
                FileId = item["fid"]?.Value<string>() ?? string.Empty,
                FileName = item["file_name"]?.Value<string>() ?? "未知文件",
                FileSize = SafeParseLong(item["file_size"]),
                Type = item["type"]?.Value<string>() ?? "1",
                Icon = item["ico"]?.Value<string>() ?? string.Empty,
                ParentId = item["cid"]?.Value<string>() ?? string.Empty,
                OriginalPath = item["parent_name"]?.Value<string>() ?? "根目录",
                DeleteTime = SafeParseLong(item["dtime"]),
                PickCode = item["pick_code"]?.Value<string>() ?? string.Empty,
                Sha1 = item["sha1"]?.Value<string>() ?? string.Empty,
                PlayLong = SafeParseInt(item["play_long"]),
                ThumbUrl = item["thumb_url"]?.Value<string>() ?? string.Empty
            };
        }

        /// <summary>
        /// 处理返回 bool 的响应
        /// </summary>
        private ApiResponse<bool> ProcessBoolResponse(ApiResponse<JObject> response)
        {
            // Failed or empty replies pass the API service's message through unchanged, which may
            // itself be null.
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            // 检查服务器返回的状态
            var state = response.Data["state"]?.Value<bool>() ?? false;
            
            // Success and Data both mirror state; a missing state counts as false. The conditional
            // groups as state ? null : (error ?? fallback), so a successful reply always carries a
            // null message.
            return new ApiResponse<bool>
            {
                Success = state,
                Data = state,
                ErrorMessage = state ? null : response.Data["error"]?.Value<string>() ?? "操作失败"
            };
        }

        /// <summary>
        /// 安全解析整数
        /// </summary>
        private int SafeParseInt(JToken? token)
        {
            // Never throws on a missing token or an unexpected JSON type; all such cases give 0.
            if (token == null) return 0;

            if (token.Type == JTokenType.Integer)
                return token.Value<int>();

            // Floats are truncated toward zero, so 3.9 gives 3 and -2.7 gives -2.
            if (token.Type == JTokenType.Float)
                return (int)token.Value<double>();

            if (token.Type == JTokenType.String)
            {
                var strValue = token.Value<string>();
                // Numeric text that int.TryParse rejects, such as "12.5", gives 0 here, unlike
                // SafeParseLong.
                return int.TryParse(strValue, out int result) ? result : 0;
            }

            return 0;
        }

        /// <summary>
        /// 安全解析长整数
        /// </summary>
        private long SafeParseLong(JToken? token)
        {
            // Same rules as SafeParseInt but on long, with one extra fallback for decimal text.
            if (token == null) return 0;

            if (token.Type == JTokenType.Integer)
                return token.Value<long>();

            if (token.Type == JTokenType.Float)
                return (long)token.Value<double>();

            if (token.Type == JTokenType.String)
            {
                var strValue = token.Value<string>();
                if (long.TryParse(strValue, out long result))
                    return result;
                
                // Text such as "1700000000.5" fails long.TryParse but passes double.TryParse and
                // is truncated to 1700000000.
                if (double.TryParse(strValue, out double doubleResult))
                    return (long)doubleResult;
                
                return 0;
            }

            return 0;
        }
    }
}
