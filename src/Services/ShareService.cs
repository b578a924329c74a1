/*
 * Wraps the share endpoints for managing the user's own shares and for receiving others' shares,
 * returning typed ApiResponse results. Each method packs its arguments into a string dictionary,
 * sends it through IApiService as a GET query or form POST, and reads the returned JObject: a
 * transport failure or empty body passes the API service's ErrorMessage through, otherwise the
 * state field decides success. Management calls compare state with the number 1, receive calls
 * read it as a boolean, and CreateShareAsync accepts either. IAuthService supplies the user id for
 * calls that send user_id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrovik.Models;

namespace Talrovik.Services;

/// <summary>
/// 分享列表响应
/// </summary>
public class ShareListResponse
{
    public List<ShareItem> Shares { get; set; } = new();
    /// <summary>
    /// Filled from the reply's count field, or from the number of parsed shares when count is
    /// absent.
    /// </summary>
    public int TotalCount { get; set; }
    /// <summary>
    /// Offset and Limit echo the request arguments rather than anything the server returns.
    /// </summary>
    public int Offset { get; set; }
    public int Limit { get; set; }
}

/// <summary>
/// 分享预检查结果
/// </summary>
public class SharePreCheckResult
{
    /// <summary>
    /// Carries the server's verdict (state 1); the enclosing ApiResponse is successful whenever the
    /// reply parsed, even when this is false.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Entries of warning_file as strings, null entries turned into empty strings; stays empty when
    /// the field is missing.
    /// </summary>
    public List<string> WarningFiles { get; set; } = new();
}

/// <summary>
/// 分享详情
/// </summary>
public class ShareDetail
{
    /// <summary>
    /// Remains a default ShareItem when the detail reply has no data object.
    /// </summary>
    public ShareItem ShareInfo { get; set; } = new();
    public List<FileNode> FileList { get; set; } = new();
}

/// <summary>
/// 访问用户
/// </summary>
public class AccessUser
{
    public string UserId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Avatar { get; set; } = string.Empty;
    /// <summary>
    /// Converted from Unix seconds to clock time at offset zero, not to local time; a missing value
    /// gives the Unix epoch.
    /// </summary>
    public DateTime AccessTime { get; set; }
}

/// <summary>
/// 分享服务实现
/// </summary>
public class ShareService : IShareService
{
    private readonly IApiService _apiService;
    /// <summary>
    /// Used only to read the signed-in user's id; when there is none, an empty user_id is still
    /// sent.
    /// </summary>
    private readonly IAuthService _authService;

    public ShareService(IApiService apiService, IAuthService authService)
    {
        _apiService = apiService;
        _authService = authService;
    }

    // ==================== 分享管理 ====================

    /// <summary>
    /// 获取分享列表
    /// API: GET /share/slist
    /// </summary>
    public async Task<ApiResponse<ShareListResponse>> GetShareListAsync(int offset = 0, int limit = 20)
    {
        var userId = _authService.GetCurrentUser()?.UserId ?? string.Empty;
        var parameters = new Dictionary<string, string>
        {
            { "user_id", userId },
            { "offset", offset.ToString() },
            { "limit", limit.ToString() }
        };

        var response = await _apiService.GetAsync<JObject>("/share/slist", parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<ShareListResponse>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        try
        {
            var result = new ShareListResponse
            {
                Offset = offset,
                Limit = limit
            };

            var state = response.Data["state"]?.Value<int>() ?? 0;
            // Only state 1 succeeds; a missing state reads as 0, and the error text comes from the
            // error key, not message.
            if (state != 1)
            {
                return new ApiResponse<ShareListResponse>
                {
                    Success = false,
                    ErrorMessage = response.Data["error"]?.Value<string>() ?? "获取分享列表失败"
                };
            }

            // 解析分享列表
            var shareArray = response.Data["list"] as JArray;
            // The share list sits at the top level, not under data; a missing or non-array list
            // gives an empty page that still succeeds.
            if (shareArray != null)
            {
                foreach (var item in shareArray)
                {
                    result.Shares.Add(ParseShareItem(item));
                }
            }

            // With five parsed shares and no count field, TotalCount becomes 5.
            result.TotalCount = response.Data["count"]?.Value<int>() ?? result.Shares.Count;

            return new ApiResponse<ShareListResponse>
            {
                Success = true,
                Data = result
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<ShareListResponse>
            {
                Success = false,
                ErrorMessage = $"解析分享列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 分享预检查
    /// API: POST /share/send
    /// </summary>
    public async Task<ApiResponse<SharePreCheckResult>> PreCheckShareAsync(List<string> fileIds)
    {
        var userId = _authService.GetCurrentUser()?.UserId ?? string.Empty;
        // ignore_warn is 0 here, whereas CreateShareAsync sends 1; is_asc and order are fixed, and
        // file ids are joined with commas, so a and b become a,b.
        var parameters = new Dictionary<string, string>
        {
            { "user_id", userId },
            { "file_ids", string.Join(",", fileIds) },
            { "ignore_warn", "0" },
            { "is_asc", "0" },
            { "order", "user_ptime" }
        };

        var response = await _apiService.PostFormAsync<JObject>("/share/send", parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<SharePreCheckResult>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        try
        {
            var state = response.Data["state"]?.Value<int>() ?? 0;
            // The server verdict goes into the result, with its text from the message key rather
            // than error.
            var result = new SharePreCheckResult
            {
                Success = state == 1,
                Message = response.Data["message"]?.Value<string>() ?? string.Empty
            };

            // 解析警告文件
            var warningArray = response.Data["warning_file"] as JArray;
            if (warningArray != null)
            {
                result.WarningFiles = warningArray.Select(f => f.Value<string>() ?? string.Empty).ToList();
            }

            // Success here only means the reply parsed; callers check Data.Success for the
            // server's answer.
            return new ApiResponse<SharePreCheckResult>
            {
                Success = true,
                Data = result
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<SharePreCheckResult>
            {
                Success = false,
                ErrorMessage = $"预检查失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 创建分享（预检查+创建）
    /// </summary>
    public async Task<ApiResponse<Models.ShareItem>> CreateShareAsync(
        List<string> fileIds, 
        string receiveCode, 
        int shareDuration = 7,
        bool autoRenewal = false,
        List<string> accessUserIds = null,
        int receiveUserLimit = 0)
    {
        // 1. 使用原始API进行预检查，可以忽略警告
        var owner = _authService.GetCurrentUser()?.UserId ?? string.Empty;
        
        // ignore_warn=1 makes this single /share/send call create the share even when files carry
        // warnings. Unlike PreCheckShareAsync, it omits is_asc and order. autoRenewal is sent the
        // way UpdateShareAsync sends it; accessUserIds is not sent, since user_id here is the owner.
        var precheckParams = new Dictionary<string, string>
        {
            { "user_id", owner },
            { "file_ids", string.Join(",", fileIds) },
            { "ignore_warn", "1" }, // 忽略警告
            { "receive_code", receiveCode },
            { "share_duration", shareDuration.ToString() },
            { "receive_user_limit", receiveUserLimit.ToString() }
        };
        // auto_renewal is sent only when true; false omits the field rather than sending 0.
        if (autoRenewal)
            precheckParams.Add("auto_renewal", "1");

        var precheckResponse = await _apiService.PostFormAsync<JObject>("/share/send", precheckParams);

        if (!precheckResponse.Success || precheckResponse.Data == null)
        {
            return new ApiResponse<Models.ShareItem>
            {
                Success = false,
                ErrorMessage = precheckResponse.ErrorMessage
            };
        }

        // 检查创建结果
        var precheckState = precheckResponse.Data["state"];
        // state may arrive as a JSON boolean or a number: true or 1 count as success, and any
        // other value or a missing state takes the error branch.
        bool isValid = false;
                
        if (precheckState != null)
        {
            isValid = precheckState.Type == JTokenType.Boolean 
                ? precheckState.Value<bool>() 
                : precheckState.Value<int>() == 1;
        }

        // Conversions in this method are not wrapped in try, so a malformed field throws to the
        // caller.
        if (isValid)
        {
            // 成功创建分享
            var dataObj = precheckResponse.Data["data"] as JObject;
            var shareCode = dataObj?["share_code"]?.Value<string>() ?? string.Empty;
            var shareUrl = dataObj?["share_url"]?.Value<string>() ?? string.Empty;
            var returnedReceiveCode = dataObj?["receive_code"]?.Value<string>() ?? string.Empty;

            // A successful state without share_code is still reported as a failure.
            if (string.IsNullOrEmpty(shareCode))
            {
                return new ApiResponse<Models.ShareItem>
                {
                    Success = false,
                    ErrorMessage = "创建分享失败: 服务器未返回分享码"
                };
            }

            // 解析过期时间
            var shareExTime = dataObj?["share_ex_time"]?.Value<long?>() ?? 0;
            // A positive share_ex_time is read as Unix seconds at offset zero; zero or a missing
            // value falls back to seven days from the local now.
            var expireTime = shareExTime > 0 
                ? DateTimeOffset.FromUnixTimeSeconds(shareExTime).DateTime 
                : DateTime.Now.AddDays(7);

            // Only fields present in the create reply are filled; ShareState is set to 1 and
            // CreateTime to the local now, while size, counts and options keep their defaults.
            var shareItem = new Models.ShareItem
            {
                ShareCode = shareCode,
                ShareUrl = shareUrl,
                ReceiveCode = returnedReceiveCode,
                FileName = dataObj?["share_title"]?.Value<string>() ?? string.Empty,
                ShareState = 1,
                CreateTime = DateTime.Now,
                ExpireTime = expireTime
            };

            return new ApiResponse<Models.ShareItem>
            {
                Success = true,
                Data = shareItem
            };
        }
        else
        {
            // 预检查失败
            var errorCode = precheckResponse.Data["errno"]?.Value<int>() ?? 0;
            // That one errno gets a fixed prompt to accept the sharing agreement; otherwise the
            // text comes from error, then message, then a generic fallback.
            var errorMessage = errorCode == 4100001
                ? "请先同意《115生活用户分享服务协议》"
                : precheckResponse.Data["error"]?.Value<string>() 
                  ?? precheckResponse.Data["message"]?.Value<string>() 
                  ?? "创建分享失败";

            return new ApiResponse<Models.ShareItem>
            {
                Success = false,
                ErrorMessage = errorMessage
            };
        }
    }

    /// <summary>
    /// 获取分享详情
    /// API: GET /share/snap
    /// </summary>
    public async Task<ApiResponse<ShareDetail>> GetShareDetailAsync(string shareCode)
    {
        var parameters = new Dictionary<string, string>
        {
            { "share_code", shareCode }
        };

        var response = await _apiService.GetAsync<JObject>("/share/snap", parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<ShareDetail>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        try
        {
            var state = response.Data["state"]?.Value<int>() ?? 0;
            // Only state 1 succeeds, and a failure gets a fixed message without the server's text.
            if (state != 1)
            {
                return new ApiResponse<ShareDetail>
                {
                    Success = false,
                    ErrorMessage = "获取分享详情失败"
                };
            }

            var result = new ShareDetail();
            var data = response.Data["data"];

            // A reply with state 1 but no data still succeeds, with a default share and an empty
            // file list.
            if (data != null)
            {
                // The share fields and the list array are both read from the same data object.
                result.ShareInfo = ParseShareItem(data);

                // 解析文件列表
                var fileArray = data["list"] as JArray;
                if (fileArray != null)
                {
                    foreach (var item in fileArray)
                    {
                        result.FileList.Add(ParseFileNode(item));
                    }
                }
            }

            return new ApiResponse<ShareDetail>
            {
                Success = true,
                Data = result
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<ShareDetail>
            {
                Success = false,
                ErrorMessage = $"解析分享详情失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 获取可访问用户列表
    /// API: GET /share/access_users
    /// </summary>
    public async Task<ApiResponse<List<AccessUser>>> GetAccessUserListAsync(string shareCode)
    {
        var parameters = new Dictionary<string, string>
        {
            { "share_code", shareCode }
        };

        var response = await _apiService.GetAsync<JObject>("/share/access_users", parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<List<AccessUser>>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        try
        {
            var result = new List<AccessUser>();
            // The user list sits at the top level and state is not checked, so any parsed reply
            // with a missing list succeeds with an empty list.
            var userArray = response.Data["list"] as JArray;

            if (userArray != null)
            {
                foreach (var item in userArray)
                {
                    // Each entry maps its keys with empty-string defaults; access_time is Unix
                    // seconds.
                    result.Add(new AccessUser
                    {
                        UserId = item["user_id"]?.Value<string>() ?? string.Empty,
                        UserName = item["user_name"]?.Value<string>() ?? string.Empty,
                        Avatar = item["avatar"]?.Value<string>() ?? string.Empty,
                        AccessTime = DateTimeOffset.FromUnixTimeSeconds(item["access_time"]?.Value<long>() ?? 0).DateTime
                    });
                }
            }

            return new ApiResponse<List<AccessUser>>
            {
                Success = true,
                Data = result
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<AccessUser>>
            {
                Success = false,
                ErrorMessage = $"解析访问用户列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 更新分享配置
    /// API: POST /share/update
    /// </summary>
    public async Task<ApiResponse<bool>> UpdateShareAsync(
        string shareCode,
        string? receiveCode = null,
        int? shareDuration = null,
        bool? autoRenewal = null,
        List<string>? accessUserIds = null,
        int? receiveUserLimit = null)
    {
        // Only share_code is always sent; each optional argument adds its field only when
        // supplied, so a call with just a share code posts a single field.
        var parameters = new Dictionary<string, string>
        {
            { "share_code", shareCode }
        };

        // An empty string is still sent as receive_code; only null leaves it out.
        if (receiveCode != null)
            parameters.Add("receive_code", receiveCode);

        if (shareDuration.HasValue)
            parameters.Add("share_duration", shareDuration.Value.ToString());

        // true becomes 1 and false becomes 0.
        if (autoRenewal.HasValue)
            parameters.Add("auto_renewal", autoRenewal.Value ? "1" : "0");

        if (receiveUserLimit.HasValue)
            parameters.Add("receive_user_limit", receiveUserLimit.Value.ToString());

        // The access list goes into the user_id field as comma-joined ids; an empty list is
        // treated like null and sends nothing.
        if (accessUserIds != null && accessUserIds.Count > 0)
            parameters.Add("user_id", string.Join(",", accessUserIds));

        var response = await _apiService.PostFormAsync<JObject>("/share/update", parameters);

        return ProcessBoolResponse(response);
    }

    /// <summary>
    /// 更新访问码
    /// API: POST /share/updateCode
    /// </summary>
    public async Task<ApiResponse<bool>> UpdateReceiveCodeAsync(string shareCode, string newReceiveCode)
    {
        var parameters = new Dictionary<string, string>
        {
            { "share_code", shareCode },
            { "receive_code", newReceiveCode }
        };

        var response = await _apiService.PostFormAsync<JObject>("/share/updateCode", parameters);

        return ProcessBoolResponse(response);
    }

    /// <summary>
    /// 设置免登录下载
    /// API: POST /share/skip_login
    /// </summary>
    public async Task<ApiResponse<SkipLoginResult>> SetSkipLoginDownloadAsync(string shareCode, bool skipLogin)
    {
        // The wanted setting is sent as state 1 or 0.
        var parameters = new Dictionary<string, string>
        {
            { "share_code", shareCode },
            { "state", skipLogin ? "1" : "0" }
        };

        var response = await _apiService.PostFormAsync<JObject>("/share/skip_login", parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<SkipLoginResult>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        try
        {
            var state = response.Data["state"]?.Value<int>() ?? 0;
            // Only state 1 succeeds, and a failure gets a fixed message.
            if (state != 1)
            {
                return new ApiResponse<SkipLoginResult>
                {
                    Success = false,
                    ErrorMessage = "设置免登录下载失败"
                };
            }

            // The quota fields are read from the top level, not from a data object; skip_state
            // must be the number 1 to read as on.
            var result = new SkipLoginResult
            {
                SkipState = response.Data["skip_state"]?.Value<int>() == 1,
                SkipQuota = response.Data["skip_quota"]?.Value<long>() ?? 0,
                UsedQuota = response.Data["used_quota"]?.Value<long>() ?? 0
            };

            return new ApiResponse<SkipLoginResult>
            {
                Success = true,
                Data = result
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<SkipLoginResult>
            {
                Success = false,
                ErrorMessage = $"解析结果失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 取消分享
    /// API: POST /share/cancel
    /// </summary>
    public async Task<ApiResponse<bool>> CancelShareAsync(string shareCode)
    {
        var parameters = new Dictionary<string, string>
        {
            { "share_code", shareCode }
        };

        var response = await _apiService.PostFormAsync<JObject>("/share/cancel", parameters);

        return ProcessBoolResponse(response);
    }

    /// <summary>
    /// 重新分享
    /// API: POST /share/reshare
    /// </summary>
    public async Task<ApiResponse<Models.ShareItem>> ReShareAsync(string shareCode)
    {
        var parameters = new Dictionary<string, string>
        {
            { "share_code", shareCode }
        };

        var response = await _apiService.PostFormAsync<JObject>("/share/reshare", parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<Models.ShareItem>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        // 检查响应格式
        var state = response.Data["state"]?.Value<int>() ?? 0;
        
        // State 1 with a data object is the only success; state 1 without data falls through to
        // the failure below. ParseShareItem's conversion errors are not caught here and reach the
        // caller.
        if (state == 1)
        {
            // 操作成功
            var data = response.Data["data"];
            if (data != null)
            {
                var shareItem = ParseShareItem(data);
                return new ApiResponse<Models.ShareItem>
                {
                    Success = true,
                    Data = shareItem
                };
            }
        }
        
        // 操作失败
        return new ApiResponse<Models.ShareItem>
        {
            Success = false,
            ErrorMessage = response.Data["error"]?.Value<string>() ?? "重新分享失败"
        };
    }

    // ==================== 分享接收 ====================

    /// <summary>
    /// 获取分享信息
    /// API: GET /share/shareinfo
    /// </summary>
    public async Task<ApiResponse<ShareInfo>> GetShareInfoAsync(string shareCode)
    {
        var parameters = new Dictionary<string, string>
        {
            { "share_code", shareCode }
        };

        var response = await _apiService.GetAsync<JObject>("/share/shareinfo", parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<ShareInfo>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage ?? "获取分享信息失败"
            };
        }

        try
        {
            // Here state is read as a boolean; a missing state counts as false.
            var state = response.Data["state"]?.Value<bool>() ?? false;
            if (!state)
            {
                // Error text prefers error, then message, then a generic fallback.
                var errorMessage = response.Data["error"]?.Value<string>() 
                                ?? response.Data["message"]?.Value<string>() 
                                ?? "获取分享信息失败";
                return new ApiResponse<ShareInfo>
                {
                    Success = false,
                    ErrorMessage = errorMessage
                };
            }

            var data = response.Data["data"];
            // A successful state without data is reported as a failure.
            if (data == null)
            {
                return new ApiResponse<ShareInfo>
                {
                    Success = false,
                    ErrorMessage = "分享信息数据为空"
                };
            }

            // bind_receive_code may be a JSON boolean or a number; a non-boolean counts as
            // required only when it equals 1.
            var bindReceiveCode = data["bind_receive_code"];

            // total_size is read as text and parsed with long.Parse, so a JSON number and a
            // numeric string both work, while a non-numeric string throws into the catch below.
            // ShareCode falls back to the requested code, and ReceiveCode stays null when absent.
            var result = new ShareInfo
            {
                ShareCode = data["share_code"]?.Value<string>() ?? shareCode,
                ShareTitle = data["share_title"]?.Value<string>() ?? string.Empty,
                TotalSize = data["total_size"]?.Value<string>() != null 
                    ? long.Parse(data["total_size"].Value<string>()!) 
                    : 0,
                FileCategory = data["file_category"]?.Value<int>() ?? 1,
                ShareState = data["share_state"]?.Value<int>() ?? 0,
                ShareUrl = data["share_url"]?.Value<string>() ?? string.Empty,
                ReceiveCode = data["receive_code"]?.Value<string>(),
                ReceiveCount = data["receive_count"]?.Value<int>() ?? 0,
                ShareDuration = data["share_ex_duration"]?.Value<string>() ?? string.Empty,
                RequireReceiveCode = bindReceiveCode != null && bindReceiveCode.Type == JTokenType.Boolean
                    ? bindReceiveCode.Value<bool>()
                    : data["bind_receive_code"]?.Value<int>() == 1
            };

            // 解析过期时间
            var shareExTime = data["share_ex_time"]?.Value<long>() ?? 0;
            // -1, zero, other negative values and a missing field all give DateTime.MaxValue; only
            // a positive value becomes a date, as Unix seconds at offset zero.
            if (shareExTime == -1)
            {
                result.ExpireTime = DateTime.MaxValue;
            }
            else if (shareExTime > 0)
            {
                result.ExpireTime = DateTimeOffset.FromUnixTimeSeconds(shareExTime).DateTime;
            }
            else
            {
                result.ExpireTime = DateTime.MaxValue;
            }

            return new ApiResponse<ShareInfo>
            {
                Success = true,
                Data = result
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<ShareInfo>
            {
                Success = false,
                ErrorMessage = $"解析分享信息失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 检查分享（验证提取码）
    /// API: POST /share/receive (is_check=1)
    /// </summary>
    public async Task<ApiResponse<ShareInfo>> CheckReceiveShareAsync(string shareCode, string receiveCode)
    {
        var userId = _authService.GetCurrentUser()?.UserId ?? string.Empty;
        // is_check 1 sets this call apart from ReceiveShareAsync, which posts to the same endpoint
        // without it and with a target folder.
        var parameters = new Dictionary<string, string>
        {
            { "user_id", userId },
            { "share_code", shareCode },
            { "is_check", "1" }
        };

        // A null or empty receive code omits the field.
        if (!string.IsNullOrEmpty(receiveCode))
        {
            parameters.Add("receive_code", receiveCode);
        }

        var response = await _apiService.PostFormAsync<JObject>("/share/receive", parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<ShareInfo>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage ?? "检查分享失败"
            };
        }

        try
        {
            if (response.Data == null)
                return new ApiResponse<ShareInfo> { Success = false, ErrorMessage = "响应数据为空" };
                
            // The serialized reply is used only in the format error message below.
            var rawResponse = response.Data.ToString();
            
            // 检查响应是否为 JSON 对象
            if (response.Data.Type != JTokenType.Object)
            {
                return new ApiResponse<ShareInfo>
                {
                    Success = false,
                    ErrorMessage = $"响应格式错误: {rawResponse}"
                };
            }

            // state is read as a boolean; a missing state counts as false.
            var state = response.Data["state"]?.Value<bool>() ?? false;
            if (!state)
            {
                var errorMessage = response.Data["error"]?.Value<string>() 
                              ?? response.Data["message"]?.Value<string>() 
                              ?? "无法接收此分享";
                // errno defaults to 0, which keeps the server's text.
                var errno = response.Data["errno"]?.Value<int>() ?? 0;
                
                // The four listed errno values replace the server text with fixed prompts; any
                // other keeps the error or message text.
                string displayMessage = errno switch
                {
                    20004 => "提取码错误，请重新输入访问码",
                    20006 => "请输入访问码",
                    20009 => "分享已取消",
                    20010 => "分享已过期",
                    _ => errorMessage
                };
                return new ApiResponse<ShareInfo>
                {
                    Success = false,
                    ErrorMessage = displayMessage
                };
            }

            // 检查是否有 data 字段
            JToken? data = null;
            try
            {
                data = response.Data["data"];
            }
            catch (Exception)
            {
                // data 字段不存在或无法访问
            }
            
            // These stay null and 0 unless data is a JSON object; the title then falls back to a
            // fixed default.
            string? receiveTitle = null;
            long receiveSize = 0;
            
            if (data != null && data.Type == JTokenType.Object)
            {
                receiveTitle = data["receive_title"]?.Value<string>();
                receiveSize = data["receive_size"]?.Value<long>() ?? 0;
            }

            // 授权验证通过，构建 ShareInfo 返回
            var result = new ShareInfo
            {
                ShareCode = shareCode,
                ShareTitle = receiveTitle ?? "分享文件",
                TotalSize = receiveSize,
                FileCategory = 1,
                ShareState = 1,
                RequireReceiveCode = !string.IsNullOrEmpty(receiveCode),
                ExpireTime = DateTime.MaxValue
            };

            // The ShareInfo is built locally: RequireReceiveCode only reflects whether the caller
            // passed a code, ExpireTime is always DateTime.MaxValue, and ShareUrl and ReceiveCode
            // are left unset.
            return new ApiResponse<ShareInfo>
            {
                Success = true,
                Data = result
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<ShareInfo>
            {
                Success = false,
                ErrorMessage = $"检查分享失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 转存分享文件
    /// API: POST /share/receive
    /// </summary>
    public async Task<ApiResponse<ReceiveResult>> ReceiveShareAsync(
        string shareCode,
        string receiveCode,
        string saveDirectoryId)
    {
        var userId = _authService.GetCurrentUser()?.UserId ?? string.Empty;
        // cid carries the id of the folder the shared files go into.
        var parameters = new Dictionary<string, string>
        {
            { "user_id", userId },
            { "share_code", shareCode },
            { "cid", saveDirectoryId }
        };

        // A null or empty receive code omits the field.
        if (!string.IsNullOrEmpty(receiveCode))
        {
            parameters.Add("receive_code", receiveCode);
        }

        var response = await _apiService.PostFormAsync<JObject>("/share/receive", parameters);

        if (!response.Success || response.Data == null)
        {
            // Failures also fill Data with a ReceiveResult repeating the message, so callers can
            // read Data without a null check.
            return new ApiResponse<ReceiveResult>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage ?? "转存失败",
                Data = new ReceiveResult { Success = false, Message = response.ErrorMessage ?? "转存失败" }
            };
        }

        try
        {
            // state is read as a boolean; the same value sets ReceiveResult.Success and the outer
            // Success below.
            var state = response.Data["state"]?.Value<bool>() ?? false;
            var receiveResult = new ReceiveResult { Success = state };

            receiveResult.Message = state 
                ? "转存成功" 
                : (response.Data["error"]?.Value<string>() ?? "转存失败");

            if (state)
            {
                var data = response.Data["data"];
                // Details come only from a data object on success; pid becomes TargetFolderId and
                // the counts default to 0.
                if (data != null)
                {
                    receiveResult.TargetFolderId = data["pid"]?.Value<string>() ?? string.Empty;
                    receiveResult.ReceivedFileCount = data["recv_file_count"]?.Value<int>() ?? 0;
                    receiveResult.ReceivedFolderCount = data["recv_folder_count"]?.Value<int>() ?? 0;
                    receiveResult.ReceiveTitle = data["receive_title"]?.Value<string>() ?? string.Empty;
                    receiveResult.ReceiveSize = data["receive_size"]?.Value<long>() ?? 0;
                }
            }

            // ErrorMessage is null on success and repeats the result message on failure.
            return new ApiResponse<ReceiveResult>
            {
                Success = state,
                Data = receiveResult,
                ErrorMessage = state ? null : receiveResult.Message
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<ReceiveResult>
            {
                Success = false,
                ErrorMessage = $"转存失败: {ex.Message}",
                Data = new ReceiveResult { Success = false, Message = $"转存失败: {ex.Message}" }
            };
        }
    }

    /// <summary>
    /// 获取接收的分享列表
    /// API: GET /share/rlist
    /// </summary>
    public async Task<ApiResponse<List<ReceiveItem>>> GetReceiveListAsync(int offset = 0, int limit = 20)
    {
        // Unlike the share list, no user_id is sent.
        var parameters = new Dictionary<string, string>
        {
            { "offset", offset.ToString() },
            { "limit", limit.ToString() }
        };

        var response = await _apiService.GetAsync<JObject>("/share/rlist", parameters);

        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<List<ReceiveItem>>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        try
        {
            var result = new List<ReceiveItem>();
            // There is no state check: any parsed reply succeeds, and a missing or non-array list
            // gives an empty list.
            var dataArray = response.Data["list"] as JArray;

            if (dataArray != null)
            {
                foreach (var item in dataArray)
                {
                    // receive_time is Unix seconds read at offset zero; a missing value gives the
                    // epoch.
                    result.Add(new ReceiveItem
                    {
                        ReceiveId = item["receive_id"]?.Value<string>() ?? string.Empty,
                        FileName = item["file_name"]?.Value<string>() ?? string.Empty,
                        ShareCode = item["share_code"]?.Value<string>() ?? string.Empty,
                        ReceiveTime = DateTimeOffset.FromUnixTimeSeconds(item["receive_time"]?.Value<long>() ?? 0).DateTime,
                        FromUser = item["from_user"]?.Value<string>() ?? string.Empty
                    });
                }
            }

            return new ApiResponse<List<ReceiveItem>>
            {
                Success = true,
                Data = result
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<List<ReceiveItem>>
            {
                Success = false,
                ErrorMessage = $"解析接收列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 清空接收列表
    /// API: POST /share/rclear
    /// </summary>
    public async Task<ApiResponse<bool>> ClearReceiveListAsync()
    {
        // The clear call posts an empty form.
        var parameters = new Dictionary<string, string>();
        var response = await _apiService.PostFormAsync<JObject>("/share/rclear", parameters);

        return ProcessBoolResponse(response);
    }

    // ==================== 辅助方法 ====================

    /// <summary>
    /// 解析分享项
    /// </summary>
    private Models.ShareItem ParseShareItem(JToken item)
    {
        // receive_user_limit and share_duration are read as text and parsed with int.Parse,
        // defaulting to 0 and 7 when missing; a non-numeric value throws to the calling method's
        // catch, or out of ReShareAsync. file_size, receive_count and create_time default to 0,
        // the last giving the epoch.
        var shareItem = new Models.ShareItem
        {
            ShareCode = item["share_code"]?.Value<string>() ?? string.Empty,
            ShareUrl = item["share_url"]?.Value<string>() ?? string.Empty,
            ReceiveCode = item["receive_code"]?.Value<string>() ?? string.Empty,
            FileName = item["share_title"]?.Value<string>() ?? string.Empty,
            FileSize = item["file_size"]?.Value<long>() ?? 0,
            FileCategory = item["file_category"]?.Value<int>() ?? 1,
            ShareState = item["share_state"]?.Value<int>() ?? 0,
            ShareStateText = item["share_state_text"]?.Value<string>() ?? string.Empty,
            CreateTime = DateTimeOffset.FromUnixTimeSeconds(item["create_time"]?.Value<long>() ?? 0).DateTime,
            ReceivedCount = item["receive_count"]?.Value<int>() ?? 0,
            ReceiveUserLimit = int.Parse(item["receive_user_limit"]?.Value<string>() ?? "0"),
            AutoRenewal = item["auto_renewal"]?.Value<int>() == 1,
            ShareDuration = int.Parse(item["share_duration"]?.Value<string>() ?? "7")
        };

        // 解析过期时间
        var shareExTime = item["share_ex_time"]?.Value<long>() ?? 0;
        // -1 gives DateTime.MaxValue; any other value, including 0 for a missing field, is read as
        // Unix seconds, so a missing expiry yields the epoch rather than MaxValue as in
        // GetShareInfoAsync.
        if (shareExTime == -1)
        {
            shareItem.ExpireTime = DateTime.MaxValue;
        }
        else
        {
            shareItem.ExpireTime = DateTimeOffset.FromUnixTimeSeconds(shareExTime).DateTime;
        }

        // 解析免登录下载
        var skipLoginState = item["skip_login_state"]?.Value<string>();
        // Read as text, so both the string 1 and the number 1 turn it on.
        shareItem.SkipLoginDown = skipLoginState == "1";
        shareItem.SkipLoginFlow = item["skip_login_down_flow"]?.Value<string>() ?? string.Empty;

        // 解析访问用户
        var accessUserIds = item["access_user_ids"]?.Value<string>();
        if (!string.IsNullOrEmpty(accessUserIds))
        {
            // The comma-separated ids are split with empty pieces dropped, so a,,b gives two ids;
            // with no ids the list keeps its model default.
            shareItem.AccessUserList = accessUserIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        
        return shareItem;
    }

    /// <summary>
    /// 解析文件节点
    /// </summary>
    private FileNode ParseFileNode(JToken item)
    {
        // Unlike LabelService's parser, FileId always comes from fid and no starred flag is read;
        // times are Unix seconds converted to local time.
        var node = new FileNode
        {
            FileId = item["fid"]?.Value<string>() ?? string.Empty,
            FileName = item["n"]?.Value<string>() ?? string.Empty,
            ParentId = item["pid"]?.Value<string>() ?? string.Empty,
            CategoryId = item["cid"]?.Value<string>() ?? string.Empty,
            FileSize = item["s"]?.Value<long>() ?? 0,
            PickCode = item["pc"]?.Value<string>() ?? string.Empty,
            Sha1 = item["sha"]?.Value<string>() ?? string.Empty,
            IsDirectory = item["fid"]?.Value<string>()?.EndsWith("d") == true, // 目录的fid通常以"d"结尾
            CreateTime = DateTimeOffset.FromUnixTimeSeconds(item["te"]?.Value<long>() ?? 0).LocalDateTime,
            ModifyTime = DateTimeOffset.FromUnixTimeSeconds(item["tp"]?.Value<long>() ?? 0).LocalDateTime,
            FileExtension = item["ico"]?.Value<string>() ?? string.Empty,
            ThumbnailUrl = item["u"]?.Value<string>() ?? string.Empty
        };

        return node;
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

        // state is read as a number and only 1 succeeds, with error text from the error key; a
        // reply with state 0 and error x gives Success false, Data false and ErrorMessage x.
        var state = response.Data["state"]?.Value<int>() ?? 0;

        return new ApiResponse<bool>
        {
            Success = state == 1,
            Data = state == 1,
            ErrorMessage = state == 1 ? null : (response.Data["error"]?.Value<string>() ?? "操作失败")
        };
    }
}
