/*
 * Turns the label endpoints into typed ApiResponse results: each public method builds a string
 * dictionary of query or form fields, sends it through IApiService as a GET or a form POST, and
 * reads the returned JObject. A transport failure or empty body passes the API service's
 * ErrorMessage straight through; otherwise the boolean state field decides success and message
 * supplies the server's error text. ParseLabel and ParseFileNode map raw JSON items with defaults
 * for missing fields, and ProcessBoolResponse handles the edit and delete replies. AddLabelsAsync
 * builds on AddLabelAsync, one request per label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Talrovik.Models;

namespace Talrovik.Services;

/// <summary>
/// 标签服务
/// </summary>
public class LabelService : ILabelService
{
    private readonly IApiService _apiService;

    public LabelService(IApiService apiService)
    {
        _apiService = apiService;
    }

    /// <summary>
    /// 获取标签列表
    /// </summary>
    /// <param name="keyword">关键字筛选</param>
    /// <param name="offset">偏移量</param>
    /// <param name="limit">每页数量</param>
    /// <returns>标签列表响应</returns>
    public async Task<ApiResponse<List<Label>>> GetLabelListAsync(string? keyword = null, int offset = 0, int limit = 100)
    {
        // offset and limit are always sent; keyword only when it is non-empty.
        var additionalParams = new Dictionary<string, string>
        {
            { "offset", offset.ToString() },
            { "limit", limit.ToString() }
        };

        if (!string.IsNullOrEmpty(keyword))
        {
            additionalParams.Add("keyword", keyword);
        }

        var response = await _apiService.GetAsync<JObject>("/label/list", additionalParams);
        
        // On a transport failure or empty body the API service's message is passed through
        // unchanged.
        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<List<Label>>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        try
        {
            var labels = new List<Label>();
            
            // Success needs state to be true; a missing or false state takes the error branch with
            // the server's message or a generic fallback.
            if (response.Data["state"]?.Value<bool>() == true)
            {
                // Labels sit under data.list; if either level is missing or of another type, the
                // call still succeeds with an empty list.
                if (response.Data["data"] is JObject data && data["list"] is JArray labelList)
                {
                    foreach (var item in labelList)
                    {
                        labels.Add(ParseLabel(item));
                    }
                }
            }
            else
            {
                return new ApiResponse<List<Label>>
                {
                    Success = false,
                    ErrorMessage = response.Data["message"]?.Value<string>() ?? "获取标签列表失败"
                };
            }

            return new ApiResponse<List<Label>>
            {
                Success = true,
                Data = labels
            };
        }
        catch (Exception ex)
        {
            // Conversion errors while reading fields, such as a non-numeric count, end up here as
            // a failed response carrying the exception message.
            return new ApiResponse<List<Label>>
            {
                Success = false,
                ErrorMessage = $"解析标签列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 添加标签
    /// </summary>
    /// <param name="name">标签名称（多个标签用逗号分隔）</param>
    /// <param name="color">标签颜色（十六进制）</param>
    /// <returns>添加的标签</returns>
    public async Task<ApiResponse<Label>> AddLabelAsync(string name, string color)
    {
        // Name and color are posted exactly as given.
        var formData = new Dictionary<string, string>
        {
            { "name", name },
            { "color", color }
        };

        var response = await _apiService.PostFormAsync<JObject>("/label/add", formData);
        
        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<Label>
            {
                Success = false,
                ErrorMessage = response.ErrorMessage
            };
        }

        // Field conversions in this method are not wrapped in try, so a malformed reply throws to
        // the caller.
        if (response.Data["state"]?.Value<bool>() == true)
        {
            var labelData = response.Data["data"];
            // With a data payload the label is parsed from it; without one, a label is assembled
            // from the arguments and the top-level id, which stays empty when absent.
            if (labelData != null)
            {
                var label = ParseLabel(labelData);
                return new ApiResponse<Label>
                {
                    Success = true,
                    Data = label
                };
            }
            else
            {
                var newLabel = new Label
                {
                    Id = response.Data["id"]?.Value<string>() ?? string.Empty,
                    Name = name,
                    Color = color,
                    Count = 0,
                    Sort = 0
                };
                
                return new ApiResponse<Label>
                {
                    Success = true,
                    Data = newLabel
                };
            }
        }
        else
        {
            return new ApiResponse<Label>
            {
                Success = false,
                ErrorMessage = response.Data["message"]?.Value<string>() ?? "添加标签失败"
            };
        }
    }

    /// <summary>
    /// 批量添加标签
    /// </summary>
    /// <param name="labels">标签列表</param>
    /// <returns>添加的标签列表</returns>
    public async Task<ApiResponse<List<Label>>> AddLabelsAsync(List<LabelCreateRequest> labels)
    {
        // Requests run one after another, each awaited before the next, and a failed label does
        // not stop the rest.
        var createdLabels = new List<Label>();
        var errors = new List<string>();

        // A null list throws from the foreach.
        foreach (var labelRequest in labels)
        {
            var response = await AddLabelAsync(labelRequest.Name, labelRequest.Color);
            if (response.Success && response.Data != null)
            {
                createdLabels.Add(response.Data);
            }
            else
            {
                errors.Add($"{labelRequest.Name}: {response.ErrorMessage}");
            }
        }

        // Any created label makes the batch a success, with the failed names listed in
        // ErrorMessage; three requests with one failure give two labels and one error entry. An
        // empty input list creates nothing and so reports failure with an empty error list.
        if (createdLabels.Count > 0)
        {
            return new ApiResponse<List<Label>>
            {
                Success = true,
                Data = createdLabels,
                ErrorMessage = errors.Count > 0 ? $"部分标签添加失败: {string.Join("; ", errors)}" : null
            };
        }
        else
        {
            return new ApiResponse<List<Label>>
            {
                Success = false,
                ErrorMessage = $"所有标签添加失败: {string.Join("; ", errors)}"
            };
        }
    }

    /// <summary>
    /// 更新标签
    /// </summary>
    /// <param name="labelId">标签ID</param>
    /// <param name="name">标签名称</param>
    /// <param name="color">标签颜色</param>
    /// <returns>更新结果</returns>
    public async Task<ApiResponse<bool>> UpdateLabelAsync(string labelId, string name, string color)
    {
        var formData = new Dictionary<string, string>
        {
            { "id", labelId },
            { "name", name },
            { "color", color }
        };

        var response = await _apiService.PostFormAsync<JObject>("/label/edit", formData);
        
        // The edit reply carries no label; ProcessBoolResponse turns its state into the boolean
        // result, as it does for delete.
        return ProcessBoolResponse(response);
    }

    /// <summary>
    /// 删除标签
    /// </summary>
    /// <param name="labelId">标签ID</param>
    /// <returns>删除结果</returns>
    public async Task<ApiResponse<bool>> DeleteLabelAsync(string labelId)
    {
        var formData = new Dictionary<string, string>
        {
            { "id", labelId }
        };

        var response = await _apiService.PostFormAsync<JObject>("/label/delete", formData);
        
        return ProcessBoolResponse(response);
    }

    /// <summary>
    /// 按标签获取文件列表
    /// </summary>
    /// <param name="labelId">标签ID</param>
    /// <param name="offset">偏移量</param>
    /// <param name="limit">每页数量</param>
    /// <returns>文件列表响应</returns>
    public async Task<ApiResponse<FileListResponse>> GetFilesByLabelAsync(string labelId, int offset = 0, int limit = 100)
    {
        // label_id selects the label; offset and limit are also echoed into the result.
        var additionalParams = new Dictionary<string, string>
        {
            { "label_id", labelId },
            { "offset", offset.ToString() },
            { "limit", limit.ToString() }
        };

        var response = await _apiService.GetAsync<JObject>("/label/files", additionalParams);
        
        if (!response.Success || response.Data == null)
        {
            return new ApiResponse<FileListResponse>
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

            // 检查 API 是否成功返回数据
            if (response.Data["state"]?.Value<bool>() != true)
            {
                return new ApiResponse<FileListResponse>
                {
                    Success = false,
                    ErrorMessage = response.Data["message"]?.Value<string>() ?? "获取文件列表失败"
                };
            }

            // 解析文件列表
            if (response.Data["data"] is JArray fileList)
            {
                // Here data itself is the file array, unlike the label list where items sit under
                // data.list; TotalCount below uses the top-level count, or the number of files
                // parsed when count is missing.
                foreach (var item in fileList)
                {
                    result.Files.Add(ParseFileNode(item));
                }
            }

            // 解析总数
            result.TotalCount = response.Data["count"]?.Value<int>() ?? result.Files.Count;

            return new ApiResponse<FileListResponse>
            {
                Success = true,
                Data = result
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse<FileListResponse>
            {
                Success = false,
                ErrorMessage = $"解析文件列表失败: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// 解析标签数据
    /// </summary>
    /// <param name="item">标签 JSON 项</param>
    /// <returns>标签</returns>
    private Label ParseLabel(JToken item)
    {
        // Missing fields get defaults: empty id and name, color #FF0000, count and sort 0.
        return new Label
        {
            Id = item["id"]?.Value<string>() ?? string.Empty,
            Name = item["name"]?.Value<string>() ?? string.Empty,
            Color = item["color"]?.Value<string>() ?? "#FF0000",
            Count = item["count"]?.Value<int>() ?? 0,
            Sort = item["sort"]?.Value<int>() ?? 0
        };
    }

    /// <summary>
    /// 解析文件节点
    /// </summary>
    /// <param name="item">文件 JSON 项</param>
    /// <returns>文件节点</returns>
    private FileNode ParseFileNode(JToken item)
    {
        // fc equal to 1 marks a file; any other value, including a missing fc, is treated as a
        // directory, whose FileId then comes from cid.
        bool isFile = item["fc"]?.Value<int>() == 1;
        // CategoryId is cid in both cases, so for a directory it equals FileId. Times are Unix
        // seconds converted to local time, a missing value giving the epoch, and m equal to 1 sets
        // IsStarred.
        return new FileNode
        {
            FileId = isFile ? (item["fid"]?.Value<string>() ?? string.Empty) : (item["cid"]?.Value<string>() ?? string.Empty),
            FileName = item["n"]?.Value<string>() ?? string.Empty,
            ParentId = item["pid"]?.Value<string>() ?? string.Empty,
            CategoryId = item["cid"]?.Value<string>() ?? string.Empty,
            FileSize = item["s"]?.Value<long>() ?? 0,
            PickCode = item["pc"]?.Value<string>() ?? string.Empty,
            Sha1 = item["sha"]?.Value<string>() ?? string.Empty,
            IsDirectory = !isFile,
            IsStarred = item["m"]?.Value<int>() == 1,
            CreateTime = DateTimeOffset.FromUnixTimeSeconds(item["te"]?.Value<long>() ?? 0).LocalDateTime,
            ModifyTime = DateTimeOffset.FromUnixTimeSeconds(item["tp"]?.Value<long>() ?? 0).LocalDateTime,
            FileExtension = item["ico"]?.Value<string>() ?? string.Empty,
            ThumbnailUrl = item["u"]?.Value<string>() ?? string.Empty
        };
    }

    /// <summary>
    /// 处理布尔响应
    /// </summary>
    /// <param name="response">API响应</param>
    /// <returns>布尔响应</returns>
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

        // Success requires state to be exactly true; Data mirrors it, and failure text comes from
        // message with a generic fallback.
        var success = response.Data["state"]?.Value<bool>() == true;
        
        return new ApiResponse<bool>
        {
            Success = success,
            ErrorMessage = success ? null : (response.Data["message"]?.Value<string>() ?? "操作失败"),
            Data = success
        };
    }
}
