/*
 * Wraps the family-share endpoints under /usershare as typed async calls: each builds a query or
 * form dictionary, sends it through the injected API service and turns the returned JObject into a
 * model. Every reading method checks transport success first, then the body's state field, and
 * only then parses inside a try block, so a value that cannot be converted becomes a failed
 * ApiResponse with a prefixed message instead of an exception. Write operations share
 * ProcessBoolResponse for the same two checks. Private Parse helpers map raw JSON keys to model
 * properties with empty-string or zero defaults. ParseInt and ParseLong accept numbers sent as
 * integers, floats or text. The only state is the API service reference set in the constructor, so
 * the methods depend on no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talrovik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrovik.Services
{
    /// <summary>
    /// Every public method returns an ApiResponse rather than throwing for server or parse
    /// failures. Success is false and ErrorMessage is filled whenever Data should not be used.
    /// </summary>
    public class FamilyShareService : IFamilyShareService
    {
        /// <summary>
        /// Single transport for every call here; GET requests use GetAsync with query parameters
        /// and POST requests use PostFormAsync with form fields, both typed as JObject.
        /// </summary>
        private readonly IApiService _apiService;

        public FamilyShareService(IApiService apiService)
        {
            // Stored as given; nothing here checks it for null, so a null service would only fail
            // on the first request.
            _apiService = apiService;
        }

        #region 共享管理

        /// <summary>
        /// Fetches one page of shares filtered by tab. It sends offset, limit and a type string,
        /// requires state == 1, and parses data.list into items with ParseFamilyShareItem. The
        /// returned Offset and Limit echo the arguments instead of being read from the server.
        /// </summary>
        public async Task<ApiResponse<FamilyShareListResponse>> GetShareListAsync(FamilyShareTabType tabType = FamilyShareTabType.All, int offset = 0, int limit = 20)
        {
            // Offset and limit are sent as decimal text with no range check, so negative or zero
            // values reach the server unchanged.
            var queryParams = new Dictionary<string, string>
            {
                ["offset"] = offset.ToString(),
                ["limit"] = limit.ToString()
            };

            // 根据tabType添加参数
            string typeStr = tabType switch
            {
                FamilyShareTabType.All => "all",
                FamilyShareTabType.Others => "others",
                FamilyShareTabType.Mine => "mine",
                _ => "all"
            };
            // Any tab value outside the three known ones falls back to "all", so an unexpected
            // enum value still produces a valid request.
            queryParams["type"] = typeStr;

            var response = await _apiService.GetAsync<JObject>("/usershare/list", queryParams);
            // A transport failure or an empty body is passed on with the service's own
            // ErrorMessage, before any JSON is inspected.
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<FamilyShareListResponse>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            // Everything that reads the body sits inside this try, so a field of the wrong JSON
            // type (for example a non-numeric state) ends up in the catch below as a failed
            // response.
            try
            {
                var result = new FamilyShareListResponse
                {
                    Offset = offset,
                    Limit = limit
                };

                // 检查响应状态
                var state = response.Data["state"]?.Value<int>() ?? 0;
                // Only the integer 1 counts as success. A missing state reads as 0, and the
                // server's "error" text is used when present, otherwise the fixed fallback
                // message.
                if (state != 1)
                {
                    return new ApiResponse<FamilyShareListResponse>()
                    {
                        Success = false,
                        ErrorMessage = response.Data["error"]?.Value<string>() ?? "获取家庭共享列表失败"
                    };
                }

                // data是一个对象，包含list数组
                var data = response.Data["data"] as JObject;
                // The list sits in data.list. If data is not an object or list is absent, the page
                // comes back successful with no items rather than failing.
                var list = data?["list"] as JArray;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        var shareItem = ParseFamilyShareItem(item);
                        result.Items.Add(shareItem);
                    }
                }

                // 总数在data.count中
                var totalCountStr = data?["count"]?.Value<string>();
                // The count is read as text and parsed. For example, a count of "37" gives
                // TotalCount 37. When count is missing or non-numeric, TotalCount falls back to
                // the number of items on this page.
                result.TotalCount = int.TryParse(totalCountStr, out int count) ? count : result.Items.Count;
                // More pages are assumed whenever the page is full. With limit 20, 20 items give
                // HasMore true and 19 give false, so a last page of exactly 20 still reports true
                // and the next request returns an empty page.
                result.HasMore = result.Items.Count >= limit;

                return new ApiResponse<FamilyShareListResponse>()
                {
                    Success = true,
                    Data = result
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FamilyShareListResponse>()
                {
                    Success = false,
                    ErrorMessage = $"解析家庭共享列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取分享详情
        /// API: GET /usershare/detail
        /// </summary>
        public async Task<ApiResponse<FamilyShareDetail>> GetShareDetailAsync(string shareId)
        {
            // The share id is sent as-is, including when it is null or empty.
            var queryParams = new Dictionary<string, string>
            {
                ["share_id"] = shareId
            };

            var response = await _apiService.GetAsync<JObject>("/usershare/detail", queryParams);
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<FamilyShareDetail>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try
            {
                // 检查响应状态
                var state = response.Data["state"]?.Value<int>() ?? 0;
                // Unlike the other readers, this one ignores the server's "error" field and always
                // reports its fixed message when state is not 1.
                if (state != 1)
                {
                    return new ApiResponse<FamilyShareDetail>()
                    {
                        Success = false,
                        ErrorMessage = "获取家庭共享详情失败"
                    };
                }

                var detail = new FamilyShareDetail();
                var data = response.Data["data"];

                // A missing data node still returns success, with an empty detail whose ShareInfo
                // and FileList keep their default values.
                if (data != null)
                {
                    // 解析分享基本信息
                    detail.ShareInfo = ParseFamilyShareItem(data);

                    // 解析文件列表
                    var fileList = data["file_list"] as JArray;
                    // Files come from data.file_list and are parsed with the same ParseFileNode
                    // used for folder listings, so both screens get identical FileNode fields.
                    if (fileList != null)
                    {
                        foreach (var item in fileList)
                        {
                            var file = ParseFileNode(item);
                            detail.FileList.Add(file);
                        }
                    }
                }

                return new ApiResponse<FamilyShareDetail>()
                {
                    Success = true,
                    Data = detail
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FamilyShareDetail>()
                {
                    Success = false,
                    ErrorMessage = $"解析家庭共享详情失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取共享信息
        /// API: GET /usershare/shareinfo
        /// </summary>
        public async Task<ApiResponse<Models.FamilyShareDetail>> GetShareInfoAsync(string shareId)
        {
            var queryParams = new Dictionary<string, string>
            {
                ["share_id"] = shareId
            };

            // Returns only the share's header fields, read directly from data, without the file
            // list that the detail endpoint supplies.
            var response = await _apiService.GetAsync<JObject>("/usershare/shareinfo", queryParams);
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<Models.FamilyShareDetail>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try
            {
                // 检查响应状态
                var state = response.Data["state"]?.Value<int>() ?? 0;
                if (state != 1)
                {
                    return new ApiResponse<Models.FamilyShareDetail>()
                    {
                        Success = false,
                        ErrorMessage = response.Data["error"]?.Value<string>() ?? "获取共享信息失败"
                    };
                }

                var data = response.Data["data"];
                // Each field falls back to an empty string or zero when data or the key is
                // missing. share_ctime, file_count and share_count_limit are converted strictly,
                // so a non-numeric string there throws and becomes the catch failure.
                var detail = new Models.FamilyShareDetail
                {
                    ShareID = data?["share_id"]?.Value<string>() ?? string.Empty,
                    ShareUID = data?["share_uid"]?.Value<string>() ?? string.Empty,
                    ShareFID = data?["share_fid"]?.Value<string>() ?? string.Empty,
                    ShareCTime = data?["share_ctime"]?.Value<long>() ?? 0,
                    FileName = data?["file_name"]?.Value<string>() ?? string.Empty,
                    FileCount = data?["file_count"]?.Value<int>() ?? 0,
                    ShareCountLimit = data?["share_count_limit"]?.Value<int>() ?? 0
                };

                return new ApiResponse<Models.FamilyShareDetail>()
                {
                    Success = true,
                    Data = detail
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<Models.FamilyShareDetail>()
                {
                    Success = false,
                    ErrorMessage = $"解析共享信息失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取文件列表
        /// API: GET /usershare/files
        /// </summary>
        public async Task<ApiResponse<FileListResponse>> GetShareFolderFilesAsync(string shareId, string folderId = "0", int offset = 0, int limit = 100)
        {
            // Lists one folder inside a share. The folder is passed as cid and defaults to "0"
            // when the caller gives none. The default page size here is 100, not 20 as in the
            // share list.
            var queryParams = new Dictionary<string, string>
            {
                ["share_id"] = shareId,
                ["cid"] = folderId,
                ["offset"] = offset.ToString(),
                ["limit"] = limit.ToString()
            };

            var response = await _apiService.GetAsync<JObject>("/usershare/files", queryParams);
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<FileListResponse>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try
            {
                var result = new FileListResponse
                {
                    Offset = offset,
                    Limit = limit
                };

                // 检查响应状态
                var state = response.Data["state"]?.Value<int>() ?? 0;
                if (state != 1)
                {
                    return new ApiResponse<FileListResponse>()
                    {
                        Success = false,
                        ErrorMessage = response.Data["error"]?.Value<string>() ?? "获取文件列表失败"
                    };
                }

                // Here the files are the data node itself as an array, unlike the share list,
                // where they sit in data.list; any other shape yields an empty Files list.
                var files = response.Data["data"] as JArray;
                if (files != null)
                {
                    foreach (var item in files)
                    {
                        var file = ParseFileNode(item);
                        result.Files.Add(file);
                    }
                }

                // The total comes from a top-level count, not data.count. When count is absent,
                // the number of parsed files is used instead.
                result.TotalCount = response.Data["count"]?.Value<int>() ?? result.Files.Count;

                return new ApiResponse<FileListResponse>()
                {
                    Success = true,
                    Data = result
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FileListResponse>()
                {
                    Success = false,
                    ErrorMessage = $"解析文件列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 设置共享
        /// API: POST /usershare/set
        /// </summary>
        public async Task<ApiResponse<bool>> SetShareAsync(string fileId, List<string> userIds)
        {
            // Recipients go as one comma-joined field. For example, ["7","9"] becomes "7,9", and
            // an empty list sends an empty string. A null list makes string.Join throw before any
            // request, and nothing here catches it.
            var data = new Dictionary<string, string>
            {
                ["fid"] = fileId,
                ["user_id"] = string.Join(",", userIds)
            };

            var response = await _apiService.PostFormAsync<JObject>("/usershare/set", data);
            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 取消共享
        /// API: POST /usershare/cancel
        /// </summary>
        public async Task<ApiResponse<bool>> CancelShareAsync(string shareId)
        {
            // Only the share id is sent; the outcome is interpreted by ProcessBoolResponse.
            var data = new Dictionary<string, string>
            {
                ["share_id"] = shareId
            };

            var response = await _apiService.PostFormAsync<JObject>("/usershare/cancel", data);
            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 复制共享文件
        /// API: POST /usershare/copy
        /// </summary>
        public async Task<ApiResponse<bool>> CopySharedFilesAsync(List<string> fileIds, string targetFolderId, string shareId)
        {
            // Copies the listed files from a share into targetFolderId (sent as pid); file ids are
            // comma-joined in the same way as SetShareAsync.
            var data = new Dictionary<string, string>
            {
                ["fid"] = string.Join(",", fileIds),
                ["pid"] = targetFolderId,
                ["share_id"] = shareId
            };

            var response = await _apiService.PostFormAsync<JObject>("/usershare/copy", data);
            return ProcessBoolResponse(response);
        }
        #endregion

        #region 辅助方法

        /// <summary>
        /// Turns one share entry into a FamilyShareItem. Text fields default to empty strings, and
        /// numeric fields go through ParseInt and ParseLong so that numbers sent as strings are
        /// still accepted.
        /// </summary>
        private FamilyShareItem ParseFamilyShareItem(JToken item)
        {
            // share_type is lower-cased before matching, so "Mine" and "MINE" both count as mine.
            var shareType = item["share_type"]?.Value<string>()?.ToLower() ?? string.Empty;
            // Anything other than "mine", including a missing or empty value, is classified as
            // Others.
            var shareTypeEnum = shareType switch
            {
                "mine" => FamilyShareType.Mine,
                "others" => FamilyShareType.Others,
                _ => FamilyShareType.Others
            };

            // FileType is the only field with a non-empty default ("file"); every other missing
            // string becomes an empty string and every missing number becomes 0.
            return new FamilyShareItem
            {
                ShareID = item["share_id"]?.Value<string>() ?? string.Empty,
                ShareUID = item["share_uid"]?.Value<string>() ?? string.Empty,
                ShareFID = item["share_fid"]?.Value<string>() ?? string.Empty,
                ShareState = ParseInt(item["share_state"]),
                ShareUserName = item["share_user_name"]?.Value<string>() ?? string.Empty,
                JoinTime = ParseLong(item["join_time"]),
                FileName = item["file_name"]?.Value<string>() ?? string.Empty,
                PickCode = item["pick_code"]?.Value<string>() ?? string.Empty,
                FileType = item["file_type"]?.Value<string>() ?? "file",
                ShareType = shareTypeEnum,
                FileCount = ParseInt(item["file_count"]),
                TotalSize = ParseLong(item["total_size"])
            };
        }

        /// <summary>
        /// Maps the server's short keys (n, s, pc, te, tp, ico, u) onto FileNode. IsDirectory is
        /// true only when fid ends with "d". A missing te or tp becomes the Unix epoch converted to
        /// local time, not a null date. Star counts as set only when star is exactly 1.
        /// </summary>
        private FileNode ParseFileNode(JToken item)
        {
            return new FileNode
            {
                FileId = item["fid"]?.Value<string>() ?? string.Empty,
                FileName = item["n"]?.Value<string>() ?? string.Empty,
                ParentId = item["pid"]?.Value<string>() ?? string.Empty,
                CategoryId = item["cid"]?.Value<string>() ?? string.Empty,
                FileSize = item["s"]?.Value<long>() ?? 0,
                PickCode = item["pc"]?.Value<string>() ?? string.Empty,
                Sha1 = item["sha"]?.Value<string>() ?? string.Empty,
                IsDirectory = item["fid"]?.Value<string>()?.EndsWith("d") ?? false,
                IsStarred = item["star"]?.Value<int>() == 1,
                CreateTime = DateTimeOffset.FromUnixTimeSeconds(item["te"]?.Value<long>() ?? 0).LocalDateTime,
                ModifyTime = DateTimeOffset.FromUnixTimeSeconds(item["tp"]?.Value<long>() ?? 0).LocalDateTime,
                FileExtension = item["ico"]?.Value<string>() ?? string.Empty,
                ThumbnailUrl = item["u"]?.Value<string>() ?? string.Empty
            };
        }

        /// <summary>
        /// Lenient integer reader used by ParseFamilyShareItem; it never throws for missing or
        /// unexpected token types and returns 0 instead.
        /// </summary>
        internal static int ParseInt(JToken? token)
        {
            if (token == null)
            {
                return 0;
            }

            // Integer tokens convert directly; a value beyond int range is still handed to
            // Value<int>, which does the conversion.
            if (token.Type == JTokenType.Integer)
            {
                return token.Value<int>();
            }

            if (token.Type == JTokenType.Float)
            {
                // Floats are truncated toward zero by the cast, so 3.9 gives 3 and -3.9 gives -3.
                return (int)token.Value<double>();
            }

            if (token.Type == JTokenType.String)
            {
                // Numeric text parses normally, so "12" gives 12. Text such as "abc", "", or a
                // decimal string like "1.5" gives 0. Booleans, nulls and objects also end up as 0.
                return int.TryParse(token.Value<string>(), out var result) ? result : 0;
            }

            return 0;
        }

        /// <summary>
        /// Long counterpart of ParseInt used for times and sizes, with one extra step for text:
        /// decimal strings are accepted by going through double.
        /// </summary>
        internal static long ParseLong(JToken? token)
        {
            if (token == null)
            {
                return 0L;
            }

            if (token.Type == JTokenType.Integer)
            {
                // Integer tokens are read as long, so sizes above the int range survive intact.
                return token.Value<long>();
            }

            if (token.Type == JTokenType.Float)
            {
                return (long)token.Value<double>();
            }

            if (token.Type == JTokenType.String)
            {
                var s = token.Value<string>();
                // Plain integer text is tried first so that large values are not rounded through
                // double.
                if (long.TryParse(s, out var l))
                {
                    return l;
                }
                // Decimal or exponent text is the fallback. For example, "1.5e3" gives 1500 and
                // "2.7" gives 2, truncated by the cast; any text double cannot parse gives 0.
                if (double.TryParse(s, out var d))
                {
                    return (long)d;
                }
                return 0L;
            }

            return 0L;
        }

        /// <summary>
        /// 获取成员列表
        /// API: GET /usershare/member (action=member_list)
        /// </summary>
        public async Task<ApiResponse<List<FamilyShareMember>>> GetMembersAsync(string shareId)
        {
            // Members are fetched from the shared /usershare/member endpoint, selected by
            // action=member_list; the POST methods below reuse the same path with other actions.
            var queryParams = new Dictionary<string, string>
            {
                ["action"] = "member_list",
                ["share_id"] = shareId
            };

            var response = await _apiService.GetAsync<JObject>("/usershare/member", queryParams);
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<List<FamilyShareMember>>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try
            {
                var members = new List<FamilyShareMember>();

                // 检查state
                var state = response.Data["state"]?.Value<bool>() ?? false;
                // This endpoint's state is read as a boolean, not compared with 1. A missing state
                // counts as false and is reported with the server's error text or the fallback
                // message.
                if (!state)
                {
                    var error = response.Data["error"]?.Value<string>() ?? "获取成员列表失败";
                    return new ApiResponse<List<FamilyShareMember>>()
                    {
                        Success = false,
                        ErrorMessage = error
                    };
                }

                // 解析data.list
                var dataList = response.Data["data"] as JObject;
                // Members come from data.list. A missing or non-object data, or a missing list,
                // gives a successful empty list.
                if (dataList != null)
                {
                    var list = dataList["list"] as JArray;
                    if (list != null)
                    {
                        foreach (var item in list)
                        {
                            // 解析成员信息
                            var member = ParseFamilyShareMember(item);
                            members.Add(member);
                        }
                    }
                }

                return new ApiResponse<List<FamilyShareMember>>()
                {
                    Success = true,
                    Data = members
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<List<FamilyShareMember>>()
                {
                    Success = false,
                    ErrorMessage = $"解析成员列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 修改成员权限
        /// API: POST /usershare/member (action=priviset)
        /// </summary>
        public async Task<ApiResponse<bool>> UpdateMemberPermissionsAsync(string shareId, string userId, List<int> permissions)
        {
            // The form key embeds the user id. For example, user "42" with permissions [1,4] sends
            // privi_set[42]=1,4. An empty permission list sends an empty value.
            var data = new Dictionary<string, string>
            {
                ["action"] = "priviset",
                ["share_id"] = shareId,
                [$"privi_set[{userId}]"] = string.Join(",", permissions)
            };

            var response = await _apiService.PostFormAsync<JObject>("/usershare/member", data);
            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 移除成员
        /// API: POST /usershare/member (action=remove)
        /// </summary>
        public async Task<ApiResponse<bool>> RemoveMemberAsync(string shareId, string userId, bool deleteFiles = false)
        {
            // delete_file is sent as "1" or "0"; by default the member is removed with deleteFiles
            // false.
            var data = new Dictionary<string, string>
            {
                ["action"] = "remove",
                ["share_id"] = shareId,
                ["member_uid"] = userId,
                ["delete_file"] = deleteFiles ? "1" : "0"
            };

            var response = await _apiService.PostFormAsync<JObject>("/usershare/member", data);
            return ProcessBoolResponse(response);
        }

        /// <summary>
        ///获取家庭共享统计信息
        ///API: GET /usershare/statistics
        /// </summary>
        public async Task<ApiResponse<FamilyShareStatistics>> GetStatisticsAsync(string shareId)
        {
            // Requires state == 1 like the share list, then hands data to
            // ParseFamilyShareStatistics, which accepts a null node.
            var queryParams = new Dictionary<string, string>
            {
                ["share_id"] = shareId
            };

            var response = await _apiService.GetAsync<JObject>("/usershare/statistics", queryParams);
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<FamilyShareStatistics>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try
            {
                // 检查响应状态
                var state = response.Data["state"]?.Value<int>() ?? 0;
                if (state != 1)
                {
                    return new ApiResponse<FamilyShareStatistics>()
                    {
                        Success = false,
                        ErrorMessage = response.Data["error"]?.Value<string>() ?? "获取统计信息失败"
                    };
                }

                // If data is missing, the result is a zero-filled FamilyShareStatistics reported
                // as success, not a failure.
                var stats = ParseFamilyShareStatistics(response.Data["data"]);

                return new ApiResponse<FamilyShareStatistics>()
                {
                    Success = true,
                    Data = stats
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FamilyShareStatistics>()
                {
                    Success = false,
                    ErrorMessage = $"解析统计信息失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        ///POST /usershare/invite
        /// </summary>
        public async Task<ApiResponse<FamilyShareInviteInfo>> CreateInviteLinkAsync(string shareId)
        {
            // Creates an invite for the given share by POST; GetInviteLinkInfoAsync uses the same
            // path with GET to look an invite up.
            var data = new Dictionary<string, string>
            {
                ["share_id"] = shareId
            };

            var response = await _apiService.PostFormAsync<JObject>("/usershare/invite", data);
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<FamilyShareInviteInfo>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try
            {
                // 检查响应状态
                var state = response.Data["state"]?.Value<bool>() ?? false;
                // State is read as a boolean here, and a missing value counts as failure.
                if (!state)
                {
                    return new ApiResponse<FamilyShareInviteInfo>()
                    {
                        Success = false,
                        ErrorMessage = response.Data["error"]?.Value<string>() ?? "创建邀请链接失败"
                    };
                }

                // 解析邀请信息（API直接返回data）
                var data2 = response.Data["data"];
                // InviteCode and InviteUrl come from the response, while ShareId is copied from
                // the argument because it is not read from the response.
                var inviteInfo = new FamilyShareInviteInfo
                {
                    InviteCode = data2?["invite_code"]?.Value<string>() ?? string.Empty,
                    InviteUrl = data2?["invite_url"]?.Value<string>() ?? string.Empty,
                    ShareId = shareId  // 使用传入的shareId
                };

                return new ApiResponse<FamilyShareInviteInfo>()
                {
                    Success = true,
                    Data = inviteInfo
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FamilyShareInviteInfo>()
                {
                    Success = false,
                    ErrorMessage = $"解析邀请链接失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取邀请链接信息
        /// API: GET /usershare/invite
        /// </summary>
        public async Task<ApiResponse<FamilyShareInviteInfo>> GetInviteLinkInfoAsync(string inviteCode)
        {
            // Looks up an invite by its code; the share id is not needed, and ShareId in the
            // result is left at its default.
            var queryParams = new Dictionary<string, string>
            {
                ["invite_code"] = inviteCode
            };

            var response = await _apiService.GetAsync<JObject>("/usershare/invite", queryParams);
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<FamilyShareInviteInfo>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try
            {
                // 检查响应状态
                var state = response.Data["state"]?.Value<bool>() ?? false;
                if (!state)
                {
                    return new ApiResponse<FamilyShareInviteInfo>()
                    {
                        Success = false,
                        ErrorMessage = response.Data["error"]?.Value<string>() ?? "获取邀请链接信息失败"
                    };
                }

                var data = response.Data["data"];
                // The share's display name comes from file_name, and the folder id from share_fid.
                // InviteUrl is not filled by this lookup.
                var inviteInfo = new FamilyShareInviteInfo
                {
                    InviteCode = data?["invite_code"]?.Value<string>() ?? string.Empty,
                    ShareFid = data?["share_fid"]?.Value<string>() ?? string.Empty,
                    ShareName = data?["file_name"]?.Value<string>() ?? string.Empty
                };

                return new ApiResponse<FamilyShareInviteInfo>()
                {
                    Success = true,
                    Data = inviteInfo
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FamilyShareInviteInfo>()
                {
                    Success = false,
                    ErrorMessage = $"解析邀请链接信息失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Reads one page of the share's activity log from /usershare/action. State is treated as a
        /// boolean, and entries come from data.list. Unlike the share list, no total or has-more
        /// flag is computed, so callers can only tell the end by a short or empty page.
        /// </summary>
        public async Task<ApiResponse<List<FamilyShareActivity>>> GetActivitiesAsync(string shareId, int offset = 0, int limit = 50)
        {
            var queryParams = new Dictionary<string, string>
            {
                ["share_id"] = shareId,
                ["offset"] = offset.ToString(),
                ["limit"] = limit.ToString()
            };

            var response = await _apiService.GetAsync<JObject>("/usershare/action", queryParams);
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<List<FamilyShareActivity>>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try
            {
                var activities = new List<FamilyShareActivity>();

                // 检查响应状态
                var state = response.Data["state"]?.Value<bool>() ?? false;
                if (!state)
                {
                    return new ApiResponse<List<FamilyShareActivity>>()
                    {
                        Success = false,
                        ErrorMessage = response.Data["error"]?.Value<string>() ?? "获取活动日志失败"
                    };
                }

                var data = response.Data["data"] as JObject;
                var list = data?["list"] as JArray;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        var activity = ParseFamilyShareActivity(item);
                        activities.Add(activity);
                    }
                }

                return new ApiResponse<List<FamilyShareActivity>>()
                {
                    Success = true,
                    Data = activities
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<List<FamilyShareActivity>>()
                {
                    Success = false,
                    ErrorMessage = $"解析活动日志失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Builds a member from one list entry and normalises three things: the permission string
        /// into a list of ints, the avatar scheme to https, and role, notice and join time from
        /// text with defaults.
        /// </summary>
        private FamilyShareMember ParseFamilyShareMember(JToken item)
        {
            // user_privi是字符串"1,2,4"或"all"，需要转换为List<int>
            var userPriviStr = item["user_privi"]?.Value<string>() ?? string.Empty;
            var permissions = new List<int>();
            // Only the exact lower-case "all" expands, to the four values 1, 2, 4 and 8; "ALL"
            // takes the comma branch below, where no piece parses, so it yields an empty list.
            if (userPriviStr == "all")
            {
                // "all"表示所有权限
                permissions.AddRange(new[] { 1, 2, 4, 8 });
            }
            else if (!string.IsNullOrEmpty(userPriviStr))
            {
                // Pieces are trimmed and unparsable ones are skipped. For example, "1, 2,x" gives
                // [1, 2]. An empty or missing string leaves the list empty.
                foreach (var perm in userPriviStr.Split(','))
                {
                    if (int.TryParse(perm.Trim(), out int p))
                    {
                        permissions.Add(p);
                    }
                }
            }

            // 获取头像URL并转换为HTTPS
            var faceUrl = item["face"]?.Value<string>() ?? string.Empty;
            if (faceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                faceUrl = "https://" + faceUrl.Substring(7);
            }

            // user_role defaults to 2 when missing or non-numeric, whereas notice_set and
            // join_time default to 0. All three are read as text and then parsed.
            return new FamilyShareMember
            {
                UserId = item["user_id"]?.Value<string>() ?? string.Empty,
                UserName = item["user_name"]?.Value<string>() ?? string.Empty,
                Face = faceUrl,
                UserRole = int.TryParse(item["user_role"]?.Value<string>(), out int role) ? role : 2,
                UserPrivi = permissions,
                Notice = int.TryParse(item["notice_set"]?.Value<string>(), out int notice) ? notice : 0,
                JoinTime = long.TryParse(item["join_time"]?.Value<string>(), out long jt) ? jt : 0
            };
        }

        /// <summary>
        /// A null node gives an all-default statistics object. Otherwise each field is converted
        /// strictly, so a non-numeric string in any of them throws to the caller's catch.
        /// </summary>
        private FamilyShareStatistics ParseFamilyShareStatistics(JToken item)
        {
            if (item == null)
            {
                return new FamilyShareStatistics();
            }

            return new FamilyShareStatistics
            {
                TotalSpace = item["total_space"]?.Value<long>() ?? 0,
                UsedSpace = item["used_space"]?.Value<long>() ?? 0,
                MemberCount = item["member_count"]?.Value<int>() ?? 0,
                TotalFileCount = item["total_file_count"]?.Value<int>() ?? 0,
                TotalFolderCount = item["total_folder_count"]?.Value<int>() ?? 0,
                TodayUploadCount = item["today_upload_count"]?.Value<int>() ?? 0,
                TodayDownloadCount = item["today_download_count"]?.Value<int>() ?? 0
            };
        }

        /// <summary>
        /// Maps a full invite record, including expiry, use counts and default permission, with
        /// empty or zero defaults; a null node returns a default FamilyShareInvite.
        /// </summary>
        private FamilyShareInvite ParseFamilyShareInvite(JToken item)
        {
            if (item == null)
            {
                return new FamilyShareInvite();
            }

            return new FamilyShareInvite
            {
                InviteId = item["invite_id"]?.Value<string>() ?? string.Empty,
                ShareId = item["share_id"]?.Value<string>() ?? string.Empty,
                InviteCode = item["invite_code"]?.Value<string>() ?? string.Empty,
                InviteUrl = item["invite_url"]?.Value<string>() ?? string.Empty,
                QrCodeUrl = item["qrcode_url"]?.Value<string>() ?? string.Empty,
                ExpireTime = item["expire_time"]?.Value<long>() ?? 0,
                CreateTime = item["create_time"]?.Value<long>() ?? 0,
                MaxUseCount = item["max_use_count"]?.Value<int>() ?? 0,
                UsedCount = item["used_count"]?.Value<int>() ?? 0,
                DefaultPermission = item["default_permission"]?.Value<int>() ?? 0
            };
        }

        /// <summary>
        /// Action type and time are parsed from text with 0 as the fallback; the time comes from
        /// create_time, and the avatar URL is kept as sent, without the https rewrite applied to
        /// members.
        /// </summary>
        private FamilyShareActivity ParseFamilyShareActivity(JToken item)
        {
            return new FamilyShareActivity
            {
                UserId = item["user_id"]?.Value<string>() ?? string.Empty,
                UserName = item["user_name"]?.Value<string>() ?? string.Empty,
                Face = item["face"]?.Value<string>() ?? string.Empty,
                ActionType = int.TryParse(item["action_type"]?.Value<string>(), out int actionType) ? actionType : 0,
                ActionDetail = item["action_detail"]?.Value<string>() ?? string.Empty,
                ActionTime = long.TryParse(item["create_time"]?.Value<string>(), out long ct) ? ct : 0
            };
        }

        /// <summary>
        /// Shared outcome handling for every POST that only reports success. Transport failures
        /// keep the service's message; otherwise the body's boolean state decides the result.
        /// </summary>
        private ApiResponse<bool> ProcessBoolResponse(ApiResponse<JObject> response)
        {
            // 检查HTTP响应是否成功
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<bool>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            // 检查API返回的state字段
            var state = response.Data["state"]?.Value<bool>() ?? false;
            // Data mirrors Success, so callers can read either. ErrorMessage is null on success;
            // on failure it is the server's "error" text, or "操作失败" when that is absent.
            var result = new ApiResponse<bool>()
            {
                Success = state,
                Data = state,
                ErrorMessage = state ? null : response.Data["error"]?.Value<string>() ?? "操作失败"
            };

            return result;
        }
        #endregion
    }
}
