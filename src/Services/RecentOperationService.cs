/*
 * Fetches the user's recent-browse history from the Life API server and turns it into records
 * grouped by day and then by hour, with a short count summary for each hour; it can also clear
 * that history. GetOperationListAsync sends the request, checks the transport result and then the
 * JSON "state" flag, and parses each list item with ParseOperationRecord. It filters the records
 * by type and passes the kept ones to GroupRecordsByDate, which uses FormatDateTitle for day
 * headings. ClearOperationHistoryAsync posts an empty form and passes the reply to
 * ProcessBoolResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talrovik.Models;
using Talrovik.Helpers;
using Newtonsoft.Json.Linq;

namespace Talrovik.Services
{
    /// <summary>
    /// 最近操作服务实现
    /// </summary>
    public class RecentOperationService : IRecentOperationService
    {
        /// <summary>
        /// Injected transport for all requests; this class keeps no other state, so its calls don't
        /// depend on each other.
        /// </summary>
        private readonly IApiService _apiService;

        /// <summary>
        /// 构造函数
        /// </summary>
        public RecentOperationService(IApiService apiService)
        {
            _apiService = apiService;
        }

        /// <summary>
        /// 获取最近操作列表
        ///
        /// - 限制量参数最多20条
        /// - 按日期和小时分组
        /// </summary>
        public async Task<ApiResponse<OperationListResponse>> GetOperationListAsync(
            int start = 0,
            int limit = 30,
            OperationType operationType = OperationType.All)
        {
            // 构建查询参数
            var queryParams = new Dictionary<string, string>
            {
                { "start", start.ToString() },
                { "limit", Math.Min(limit, 20).ToString() } // 最多20条
            };

            // The client type is part of the URL path, so list and clear requests go to
            // platform-specific endpoints.
            var clientType = PlatformHelper.GetClientType();
            var response = await _apiService.GetAsync<JObject>(
                ApiServer.Life,
                $"/api/1.0/{clientType}/1.0/life/recent_browse",
                queryParams
            );

            // A transport failure or an empty body is passed on with the transport's own error
            // message, before any JSON is read.
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<OperationListResponse>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            // Parsing runs inside try so that a malformed field becomes a failed response with the
            // exception text instead of an exception for the caller.
            try
            {
                var result = new OperationListResponse();

                // A missing "state" counts as false, so a reply without it is reported as a
                // failure, using the server's "message" or the default text.
                var state = response.Data["state"]?.Value<bool>() ?? false;
                if (!state)
                {
                    return new ApiResponse<OperationListResponse>
                    {
                        Success = false,
                        ErrorMessage = response.Data["message"]?.Value<string>() ?? "获取操作记录失败"
                    };
                }

                // 获取列表数据
                var dataObj = response.Data["data"] as JObject;
                // A missing "data" or "list" leaves listArray null; the result is then a success
                // with no records, no groups and HasMore false.
                var listArray = dataObj?["list"] as JArray;

                // 解析记录
                if (listArray != null)
                {
                    foreach (var item in listArray)
                    {
                        // Every item is parsed before filtering, because the type is only known
                        // after MapTypeToOperationType has run.
                        var record = ParseOperationRecord(item);

                        // 根据操作类型筛选
                        if (operationType == OperationType.All || record.OperationType == operationType)
                        {
                            // Items whose type id has no mapping come out as All, so they are kept
                            // only when the caller asks for All.
                            result.Records.Add(record);
                        }
                    }
                }

                // TotalCount counts the records kept after filtering on this page, not a server
                // total.
                result.TotalCount = result.Records.Count;
                // HasMore compares the raw page size with the same clamp of 20 sent in the
                // request, so filtered-out items still count; for example, 20 items returned with
                // 5 videos kept under a Video filter still gives HasMore true.
                result.HasMore = listArray != null && listArray.Count >= Math.Min(limit, 20);

                // Grouping runs on the filtered records, so the groups hold exactly the records in
                // Records.
                result.Groups = GroupRecordsByDate(result.Records);

                return new ApiResponse<OperationListResponse>
                {
                    Success = true,
                    Data = result
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<OperationListResponse>
                {
                    Success = false,
                    ErrorMessage = "解析操作记录失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 清空操作历史
        ///
        /// POST /api/1.0/{clientType}/1.0/life/life_clear
        /// </summary>
        public async Task<ApiResponse<bool>> ClearOperationHistoryAsync()
        {
            // The clear request carries no form fields; the endpoint and client type alone select
            // what is cleared.
            var parameters = new Dictionary<string, string>();

            var clientType = PlatformHelper.GetClientType();
            var response = await _apiService.PostFormAsync<JObject>(
                ApiServer.Life,
                $"/api/1.0/{clientType}/1.0/life/life_clear",
                parameters
            );

            // Success here depends on the server's "state" being 1, not only on the HTTP call
            // working.
            return ProcessBoolResponse(response);
        }

        #region 辅助方法

        /// <summary>
        /// 解析操作记录
        /// </summary>
        private OperationRecord ParseOperationRecord(JToken item)
        {
            // A missing type reads as 0, which maps to All.
            var type = item["type"]?.Value<int>() ?? 0;

            // Missing text fields become empty strings, and missing numbers become 0. A missing
            // create_time becomes Unix time 0 shown in local time, so such records sort into the
            // oldest day group.
            var record = new OperationRecord
            {
                RecordId = item["id"]?.Value<string>() ?? string.Empty,
                FileId = item["file_id"]?.Value<string>() ?? string.Empty,
                ParentId = item["parent_id"]?.Value<string>() ?? string.Empty,
                FileName = item["file_name"]?.Value<string>() ?? string.Empty,
                ParentName = item["parent_name"]?.Value<string>() ?? string.Empty,
                FileCategory = item["file_category"]?.Value<int>() ?? 0,
                FileType = item["file_type"]?.Value<int>() ?? 0,
                FileSize = item["file_size"]?.Value<long>() ?? 0,
                Sha1 = item["sha1"]?.Value<string>() ?? string.Empty,
                PickCode = item["pick_code"]?.Value<string>() ?? string.Empty,
                Ico = item["ico"]?.Value<string>() ?? string.Empty,
                OperationType = MapTypeToOperationType(type),
                BehaviorType = item["behavior_type"]?.Value<string>() ?? string.Empty,
                UserId = item["user_id"]?.Value<int>() ?? 0,
                CreateTime = DateTimeOffset.FromUnixTimeSeconds(item["create_time"]?.Value<long>() ?? 0).LocalDateTime,
                Thumb = item["thumb"]?.Value<string>(),
                ThumbL = item["thumb_l"]?.Value<string>(),
            };

            // 视频相关字段
            record.DImg = item["d_img"]?.Value<string>();
            // The video fields are read for every item whatever its type, and are null or 0 when
            // absent.
            record.Muc = item["muc"]?.Value<string>();
            record.CurrentTime = item["current_time"]?.Value<int>() ?? 0;
            record.PlayedEnd = item["played_end"]?.Value<bool>() ?? false;
            record.LastTime = item["last_time"]?.Value<long>() ?? 0;
            record.PlayLong = item["play_long"]?.Value<int>() ?? 0;
            record.Vdi = item["vdi"]?.Value<int>() ?? 0;

            return record;
        }

        /// <summary>
        /// 映射类型ID到操作类型
        /// </summary>
        private OperationType MapTypeToOperationType(int typeId)
        {
            // Only ids 7 to 10 give a specific type; any other id, including 0, falls back to All.
            return typeId switch
            {
                7 => OperationType.Image,
                8 => OperationType.Video,
                9 => OperationType.Audio,
                10 => OperationType.Document,
                _ => OperationType.All
            };
        }

        /// <summary>
        /// 按日期分组记录
        /// </summary>
        private List<OperationRecordGroup> GroupRecordsByDate(List<OperationRecord> records)
        {
            // Days are ordered newest first, and hours within a day newest first. Records inside
            // an hour keep the order they had in the server list, since GroupBy preserves source
            // order.
            var groups = new List<OperationRecordGroup>();

            // 按日期分组
            var dateGroups = records
                .GroupBy(r => r.CreateTime.Date)
                .OrderByDescending(g => g.Key);

            foreach (var dateGroup in dateGroups)
            {
                var group = new OperationRecordGroup
                {
                    Date = dateGroup.Key,
                    DateTitle = FormatDateTitle(dateGroup.Key)
                };

                // 按小时分组
                var hourGroups = dateGroup
                    .GroupBy(r => new DateTime(
                        r.CreateTime.Year,
                        r.CreateTime.Month,
                        r.CreateTime.Day,
                        r.CreateTime.Hour,
                        0,
                        0
                    ))
                    .OrderByDescending(g => g.Key);

                foreach (var hourGroup in hourGroups)
                {
                    // The hour key drops minutes and seconds, so records at 14:05 and 14:58 share
                    // the TimeString "14:00". Every time group gets the same fixed Platform label.
                    var timeGroup = new OperationTimeGroup
                    {
                        TimeString = hourGroup.Key.ToString("HH:mm"),
                        Platform = "Windows客户端",
                        Records = hourGroup.ToList()
                    };

                    // 生成摘要描述
                    var videoCount = timeGroup.Records.Count(r => r.OperationType == OperationType.Video);
                    // Records mapped to All are in the group but are not counted in any of the
                    // four totals.
                    var audioCount = timeGroup.Records.Count(r => r.OperationType == OperationType.Audio);
                    var imageCount = timeGroup.Records.Count(r => r.OperationType == OperationType.Image);
                    var documentCount = timeGroup.Records.Count(r => r.OperationType == OperationType.Document);

                    // Phrases are added in a fixed order: video, audio, image, document. Types
                    // with a zero count are skipped.
                    var descriptions = new List<string>();
                    if (videoCount > 0)
                        descriptions.Add($"播放了{videoCount}个视频");
                    if (audioCount > 0)
                        descriptions.Add($"播放了{audioCount}个音频");
                    if (imageCount > 0)
                        descriptions.Add($"查看了{imageCount}张图片");
                    if (documentCount > 0)
                        descriptions.Add($"浏览了{documentCount}个文档");

                    // The phrases are joined with a full-width comma, for example two videos and
                    // one image give "播放了2个视频，查看了1张图片". A group holding only All records gets an
                    // empty summary.
                    timeGroup.SummaryDescription = string.Join("，", descriptions);

                    group.TimeGroups.Add(timeGroup);
                }

                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// 格式化日期标题
        /// </summary>
        private string FormatDateTitle(DateTime date)
        {
            // Labels are relative to the local date at the moment of formatting, so the same day
            // can be titled "今天" on one call and "昨天" on a later one.
            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);

            if (date.Date == today)
                return "今天";
            if (date.Date == yesterday)
                return "昨天";

            // Days older than yesterday fall back to an ISO-style date such as 2000-01-31.
            return date.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// 处理布尔类型响应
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

            // Unlike the list reply, here "state" is read as an integer, and only the value 1
            // counts as success; a missing value reads as 0.
            var state = response.Data["state"]?.Value<int>() ?? 0;

            // Data mirrors Success. On failure, the server's "error" text is used, or "操作失败" when
            // that field is missing.
            return new ApiResponse<bool>
            {
                Success = state == 1,
                Data = state == 1,
                ErrorMessage = state == 1 ? null : (response.Data["error"]?.Value<string>() ?? "操作失败")
            };
        }

        #endregion
    }
}
