using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrovik.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Talrovik.Services;

namespace Talrovik.Services
{
    /// <summary>
    /// 文件服务
    /// </summary>
    public class FileService : IFileService
    {
        /// <summary>
        /// Transport for almost every request here; besides GET and POST it also supplies the
        /// cookie string that the methods using their own HttpClient copy into their headers.
        /// </summary>
        private readonly IApiService _apiService;
        /// <summary>
        /// Read only by GetDownloadUrlAsync, to add the current user's id to the encoded payload;
        /// GetVideoPlayUrlProApiAsync resolves its own IAuthService from the App container instead.
        /// </summary>
        private readonly IAuthService _authService;
        /// <summary>
        /// Used only to time GetFileListAsync under one fixed measurement name; the other list
        /// methods are not timed.
        /// </summary>
        private readonly IPerformanceMonitorService _perfMonitor;
        /// <summary>
        /// Read only for the application Version, which goes into the pro-API play payload and into
        /// the User-Agent built for subtitle downloads.
        /// </summary>
        private readonly IAppConfigService _configService;
        /// <summary>
        /// Lower-case extensions without a leading dot, matched by IsCompressedFile after it
        /// lower-cases the file name's extension and trims the dot, so the entries must stay in
        /// this form to match.
        /// </summary>
        private static readonly string[] CompressedExtensions = new[] { "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "iso" };

        /// <summary>
        /// Stores the four dependencies without null checks, so a missing service only surfaces
        /// when a method that uses it runs.
        /// </summary>
        public FileService(IApiService apiService, IAuthService authService, IPerformanceMonitorService perfMonitor, IAppConfigService configService)
        {
            _apiService = apiService;
            _authService = authService;
            _perfMonitor = perfMonitor;
            _configService = configService;
        }

        /// <summary>
        /// 获取文件列表
        /// </summary>
        public async Task<ApiResponse<FileListResponse>> GetFileListAsync(
            string folderId = "0",
            int offset = 0,
            int limit = 115,
            string sortField = "user_utime",
            bool ascending = false,
            int? filterType = null)
        {
            // The whole request and parse runs inside the performance monitor's measurement, so
            // the time recorded covers both the network call and the JSON conversion, and the
            // lambda's ApiResponse is what the caller receives.
            return await _perfMonitor.MeasureAsync("FileService.GetFileList", async () =>
            {
                // cid picks the folder, where "0" is the root used by the defaults; o is the sort
                // field; asc is sent as "1" or "0"; show_dir is always sent as "1". The numbers go
                // out with ToString so offset 200 and limit 115 become "200" and "115".
                var parameters = new Dictionary<string, string>
                {
                    { "cid", folderId },
                    { "offset", offset.ToString() },
                    { "limit", limit.ToString() },
                    { "o", sortField },
                    { "asc", ascending ? "1" : "0" },
                    { "show_dir", "1" }
                };

                // The type filter is added only when a value is given, so a null filterType leaves
                // the key out of the request altogether rather than sending an empty field.
                if (filterType.HasValue)
                {
                    parameters.Add("type", filterType.Value.ToString());
                }

                var response = await _apiService.GetAsync<JObject>("/files", parameters);

                // Only the transport result is checked here; unlike the info and write calls, this
                // listing never looks at the JSON "state" field, so a reply whose state is false
                // but which parses still yields a successful, possibly empty, list.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<FileListResponse>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage
                    };
                }

                // Parsing is kept inside a try so a malformed entry, for example a non-numeric
                // size in one row, turns the whole page into a failed response carrying the
                // exception message instead of throwing to the caller.
                try
                {
                    var fileListResponse = new FileListResponse
                    {
                        Offset = offset,
                        Limit = limit
                    };

                    // A missing "data" field, or one that is not an array, leaves Files empty
                    // while the response still reports success.
                    var dataArray = response.Data["data"] as JArray;
                    if (dataArray != null)
                    {
                        foreach (var item in dataArray)
                        {
                            fileListResponse.Files.Add(ParseFileNode(item));
                        }
                    }

                    // TotalCount prefers the server's "count"; when it is absent the number of
                    // parsed entries is used, so a page without "count" holding 37 entries reports
                    // 37 even if more pages exist.
                    fileListResponse.TotalCount = response.Data["count"]?.Value<int>() ?? fileListResponse.Files.Count;

                    return new ApiResponse<FileListResponse>
                    {
                        Success = true,
                        Data = fileListResponse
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
            });
        }

        /// <summary>
        /// 获取星标文件列表（标记传输）
        /// </summary>
        public async Task<ApiResponse<FileListResponse>> GetStarredFilesAsync(int offset = 0, int limit = 100)
        {
            // Starred listing always targets the root (cid "0") with star "1" and aid "1", so only
            // the paging arguments vary between calls.
            var parameters = new Dictionary<string, string>
            {
                { "aid", "1" },
                { "cid", "0" },
                { "star", "1" },
                { "offset", offset.ToString() },
                { "limit", limit.ToString() },
                { "show_dir", "1" }
            };

            // Unlike GetFileListAsync this call is not wrapped in the performance monitor, but its
            // response handling below mirrors that method step by step, sharing ParseFileNode for
            // each entry.
            var response = await _apiService.GetAsync<JObject>("/files", parameters);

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
                var fileListResponse = new FileListResponse
                {
                    Offset = offset,
                    Limit = limit
                };

                var dataArray = response.Data["data"] as JArray;
                if (dataArray != null)
                {
                    foreach (var item in dataArray)
                    {
                        fileListResponse.Files.Add(ParseFileNode(item));
                    }
                }

                // Same fallback as the folder listing: without a server "count" the total equals
                // the entries on this page.
                fileListResponse.TotalCount = response.Data["count"]?.Value<int>() ?? fileListResponse.Files.Count;

                return new ApiResponse<FileListResponse>
                {
                    Success = true,
                    Data = fileListResponse
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FileListResponse>
                {
                    Success = false,
                    ErrorMessage = $"解析星标文件列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取最近上传文件列表
        /// </summary>
        public async Task<ApiResponse<FileListResponse>> GetRecentUploadFilesAsync(int offset = 0, int limit = 40)
        {
            var parameters = new Dictionary<string, string>
            {
                { "type", "4" }, // Type 4 表示上传记录
                { "offset", offset.ToString() },
                { "limit", limit.ToString() }
            };

            // History replies use different field names from the folder listing, so each entry is
            // parsed with ParseHistoryFileNode rather than ParseFileNode.
            var response = await _apiService.GetAsync<JObject>("/history/list", parameters);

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
                var fileListResponse = new FileListResponse
                {
                    Offset = offset,
                    Limit = limit
                };

                // History replies nest the entries one level deeper, under data.list; the
                // null-conditional chain makes a missing or non-object "data" yield an empty list
                // rather than an exception.
                var dataObj = response.Data["data"] as JObject;
                var listArray = dataObj?["list"] as JArray;
                if (listArray != null)
                {
                    foreach (var item in listArray)
                    {
                        fileListResponse.Files.Add(ParseHistoryFileNode(item));
                    }
                }

                // "total" sits inside the nested data object here, not at the top level; when it
                // is missing the count of parsed entries is used, so an empty reply reports 0.
                fileListResponse.TotalCount = dataObj?["total"] != null ? dataObj["total"].Value<int>() : fileListResponse.Files.Count;

                return new ApiResponse<FileListResponse>
                {
                    Success = true,
                    Data = fileListResponse
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FileListResponse>
                {
                    Success = false,
                    ErrorMessage = $"解析最近上传文件列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取最近接收文件列表
        /// </summary>
        public async Task<ApiResponse<FileListResponse>> GetRecentReceiveFilesAsync(int offset = 0, int limit = 40)
        {
            var parameters = new Dictionary<string, string>
            {
                { "offset", offset.ToString() },
                { "limit", limit.ToString() }
            };

            // The received-files history takes only paging fields, without the type selector the
            // upload history sends, and shares the same nested data.list reply shape.
            var response = await _apiService.GetAsync<JObject>("/history/receive_list", parameters);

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
                var fileListResponse = new FileListResponse
                {
                    Offset = offset,
                    Limit = limit
                };

                var dataObj = response.Data["data"] as JObject;
                var listArray = dataObj?["list"] as JArray;
                if (listArray != null)
                {
                    foreach (var item in listArray)
                    {
                        fileListResponse.Files.Add(ParseHistoryFileNode(item));
                    }
                }

                // Same total rule as the upload history: data.total when present, otherwise the
                // number of entries parsed from this page.
                fileListResponse.TotalCount = dataObj?["total"] != null ? dataObj["total"].Value<int>() : fileListResponse.Files.Count;

                return new ApiResponse<FileListResponse>
                {
                    Success = true,
                    Data = fileListResponse
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FileListResponse>
                {
                    Success = false,
                    ErrorMessage = $"解析最近接收文件列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取文件信息（先尝试作为文件夹CID获取，如果失败则尝试作为文件FID获取）
        /// </summary>
        public async Task<ApiResponse<FileNode>> GetFileInfoAsync(string fileId)
        {
            // 先尝试使用 cid 获取（文件夹）
            var response = await GetFileInfoByCidOrFidAsync(fileId, true);
            // Any failure of the folder lookup, whether transport error, a false state or a parse
            // error, triggers a second attempt with the same id sent as a file id. The second
            // result is returned as it is, so on a double failure the caller only sees the file
            // lookup's error message.
            if (!response.Success)
            {
                // 如果作为文件夹CID失败，尝试作为文件FID获取
                response = await GetFileInfoByCidOrFidAsync(fileId, false);
            }
            return response;
        }

        /// <summary>
        /// 根据 cid 或 fid 获取文件信息
        /// </summary>
        private async Task<ApiResponse<FileNode>> GetFileInfoByCidOrFidAsync(string id, bool isCid)
        {
            // Exactly one of cid or fid is sent, chosen by isCid, together with format "json", so
            // the same endpoint answers both folder and file lookups.
            var parameters = new Dictionary<string, string>();
            if (isCid)
            {
                parameters.Add("cid", id);
            }
            else
            {
                parameters.Add("fid", id);
            }
            parameters.Add("format", "json");

            var response = await _apiService.GetAsync<JObject>("/category/get", parameters);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<FileNode>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try
            {
                // 官方API响应格式：
                // {
                //   "state": true,
                //   "error": "",
                //   "cid": "...",
                //   "fid": "...",
                //   "aid": 1,
                //   "pid": "...",
                //   "file_name": "...",
                //   "sha1": "...",
                //   "file_size": "0", 或数字
                //   "size": "0B",
                //   "pick_code": "...",
                //   "file_type": "...",
                //   "file_category": "0" 或 1,
                //   "open_time": 1224048192,
                //   "ptime": "1685203355",
                //   "utime": "1701750874",
                //   "is_mark": "1" 或 "0",
                //   "is_private": 0,
                //   "play_long": 0,
                //   "file_number": null,
                //   "paths": [...]
                // }

                var state = response.Data["state"]?.Value<bool>();
                // A reply must carry state true; a missing or false state returns the "error" text
                // or a fixed message. After that the node is built with the passed-in id as
                // FileId, FileSize parsed from the human-readable "size" string by ParseFileSize,
                // a "0B" size shown as "-", file_category "0" meaning a directory and is_mark "1"
                // meaning starred. ptime and utime go through long.Parse, so a non-numeric time
                // throws and is turned into a failure by the catch below.
                if (state != true)
                {
                    var error = response.Data["error"]?.Value<string>() ?? "获取文件信息失败";
                    return new ApiResponse<FileNode>
                    {
                        Success = false,
                        ErrorMessage = error
                    };
                }

                // 构建FileNode
                var fileNode = new FileNode
                {
                    FileId = id, // 使用传入的ID
                    FileName = response.Data["file_name"]?.Value<string>() ?? string.Empty,
                    FileSize = ParseFileSize(response.Data["size"]?.Value<string>() ?? "0"),
                    FileSizeFormatted = (response.Data["size"]?.Value<string>() ?? string.Empty) == "0B" ? "-" : response.Data["size"]?.Value<string>() ?? string.Empty,
                    PickCode = response.Data["pick_code"]?.Value<string>() ?? string.Empty,
                    Sha1 = response.Data["sha1"]?.Value<string>() ?? string.Empty,
                    IsDirectory = response.Data["file_category"]?.Value<string>() == "0",
                    IsStarred = response.Data["is_mark"]?.Value<string>() == "1",
                    CreateTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(response.Data["ptime"]?.Value<string>() ?? "0")).LocalDateTime,
                    ModifyTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(response.Data["utime"]?.Value<string>() ?? "0")).LocalDateTime,
                    Duration = response.Data["play_long"]?.Value<int>() ?? 0,
                    Desc = response.Data["desc"]?.Value<string>() ?? string.Empty,
                    Rating = response.Data["score"]?.Value<int>() ?? 0,
                    FileCount = int.TryParse(response.Data["count"]?.Value<string>() ?? "0", out var fileCount) ? fileCount : 0, // Folder file count (直接文件数)
                    FolderCount = response.Data["folder_count"]?.Value<int>() ?? 0 // Folder subfolder count (子文件夹数)
                };

                // 获取父目录ID（从paths数组中获取最后一个）
                var paths = response.Data["paths"] as JArray;
                // The parent id is taken from the last element of the "paths" array; with no
                // paths, or an empty array, the node is treated as sitting directly under the root
                // "0".
                if (paths != null && paths.Count > 0)
                {
                    // paths数组格式：[{ "file_id": "0", "file_name": "根目录" }, { "file_id": "...", "file_name": "..." }, ...]
                    var parentFileIdToken = paths[paths.Count - 1]["file_id"];
                    long parentId = 0;
                    if (parentFileIdToken != null)
                    {
                        // The server may send file_id either as a JSON number or as a string; any
                        // other token type, or a string that fails to parse, leaves parentId at 0.
                        if (parentFileIdToken.Type == JTokenType.Integer)
                        {
                            parentId = parentFileIdToken.Value<long>();
                        }
                        else if (parentFileIdToken.Type == JTokenType.String)
                        {
                            long.TryParse(parentFileIdToken.Value<string>(), out parentId);
                        }
                    }
                    // Zero maps to the root id "0"; otherwise the parsed number is written back,
                    // so a string "123" becomes "123" and a value "abc" falls back to "0".
                    fileNode.ParentId = parentId == 0 ? "0" : parentId.ToString();
                }
                else
                {
                    fileNode.ParentId = "0";
                }

                return new ApiResponse<FileNode>
                {
                    Success = true,
                    Data = fileNode
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FileNode>
                {
                    Success = false,
                    ErrorMessage = $"解析文件信息失败: {ex.Message}"
                };
            }
        }
        
        /// <summary>
        /// 解析文件大小字符串（如"28.5MB"）
        /// </summary>
        private long ParseFileSize(string sizeStr)
        {
            // Null or empty size strings count as zero bytes without touching the regex.
            if (string.IsNullOrEmpty(sizeStr))
            {
                return 0;
            }
            
            // 转为大写并去除首尾空格
            sizeStr = sizeStr.ToUpper().Trim();
            
            // 提取数字和单位
            var numberMatch = System.Text.RegularExpressions.Regex.Match(sizeStr, @"([\d.]+)\s*([KMGT]?B)?");
            // The pattern is not anchored, so it takes the first run of digits and dots anywhere
            // in the upper-cased text with an optional unit right after it; text with no digit or
            // dot at all fails the match and yields 0.
            if (!numberMatch.Success)
            {
                return 0;
            }
            
            // Invariant culture keeps "28.5" parsing the same on systems whose decimal separator
            // is a comma; if TryParse fails, for example on "1.2.3", number stays 0 and so does
            // the result.
            double.TryParse(numberMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number);
            // Group 2 is empty when the text has no unit, for example "512", which falls through
            // to the byte multiplier of 1 below.
            var unit = numberMatch.Groups[2].Value;
            
            // 转换为字节
            double multiplier = unit switch
            {
                "TB" => 1024.0 * 1024.0 * 1024.0 * 1024.0,
                "GB" => 1024.0 * 1024.0 * 1024.0,
                "MB" => 1024.0 * 1024.0,
                "KB" => 1024.0,
                _ => 1 // 默认单位是字节
            };
            
            // Units are binary multiples of 1024 and the cast truncates any fraction: "28.5MB"
            // gives 28.5 × 1,048,576 = 29,884,416 bytes, "1.5 kb" becomes "1.5 KB" after
            // upper-casing and gives 1,536, and "0B" gives 0.
            return (long)(number * multiplier);
        }

        /// <summary>
        /// 创建文件夹
        /// </summary>
        public async Task<ApiResponse<string>> CreateFolderAsync(string parentId, string folderName)
        {
            // pid is the parent folder the new folder goes into and cname its name; both are sent
            // as given without trimming or validation.
            var parameters = new Dictionary<string, string>
            {
                { "pid", parentId },
                { "cname", folderName }
            };

            var response = await _apiService.PostFormAsync<JObject>("/files/add", parameters);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<string>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            // Creation is checked through a boolean "state"; on success the new folder's id comes
            // from "cid" and may be an empty string if the reply omits it.
            if (response.Data["state"]?.Value<bool>() == true)
            {
                var folderId = response.Data["cid"]?.Value<string>() ?? string.Empty;
                return new ApiResponse<string>
                {
                    Success = true,
                    Data = folderId
                };
            }

            // Any non-true state, including a missing one, becomes a failure carrying the server's
            // "error" text or a fixed message.
            return new ApiResponse<string>
            {
                Success = false,
                ErrorMessage = response.Data["error"]?.Value<string>() ?? "创建文件夹失败"
            };
        }

        /// <summary>
        /// 删除文件/文件夹（将文件移动到回收站）
        /// </summary>
        public async Task<ApiResponse<bool>> DeleteFilesAsync(List<string> fileIds)
        {
            var parameters = new Dictionary<string, string>();

            // Ids are sent as indexed form keys fid[0], fid[1] and so on, so duplicate ids in the
            // list still get distinct keys; a null list would throw here, since this overload has
            // no guard or try block.
            for (int i = 0; i < fileIds.Count; i++)
            {
                parameters.Add($"fid[{i}]", fileIds[i]);
            }
            // ignore_warn is always sent as "0" with the delete request.
            parameters.Add("ignore_warn", "0");

            var response = await _apiService.PostFormAsync<JObject>("/rb/delete", parameters);

            // Success requires the server's state to read as the integer 1; see
            // ProcessBoolResponse.
            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 重命名文件/文件夹
        /// </summary>
        public async Task<ApiResponse<bool>> RenameFileAsync(string fileId, string newName)
        {
            // Renaming goes through the shared edit endpoint keyed by fid; SetFileLabelsAsync and
            // SetFileRemarksAsync post to the same endpoint with other fields and, for labels, a
            // different id key.
            var parameters = new Dictionary<string, string>
            {
                { "fid", fileId },
                { "file_name", newName }
            };

            var response = await _apiService.PostFormAsync<JObject>("/files/edit", parameters);

            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 移动文件/文件夹
        /// </summary>
        public async Task<ApiResponse<bool>> MoveFilesAsync(List<string> fileIds, string targetFolderId)
        {
            // Move and copy share one request shape: the target folder as pid plus the indexed fid
            // keys, all sent in a single request.
            var parameters = new Dictionary<string, string>
            {
                { "pid", targetFolderId }
            };

            for (int i = 0; i < fileIds.Count; i++)
            {
                parameters.Add($"fid[{i}]", fileIds[i]);
            }

            var response = await _apiService.PostFormAsync<JObject>("/files/move", parameters);

            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 复制文件/文件夹
        /// </summary>
        public async Task<ApiResponse<bool>> CopyFilesAsync(List<string> fileIds, string targetFolderId)
        {
            var parameters = new Dictionary<string, string>
            {
                { "pid", targetFolderId }
            };

            for (int i = 0; i < fileIds.Count; i++)
            {
                parameters.Add($"fid[{i}]", fileIds[i]);
            }

            var response = await _apiService.PostFormAsync<JObject>("/files/copy", parameters);

            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 获取文件下载地址
        /// </summary>
        public async Task<ApiResponse<string>> GetDownloadUrlAsync(string pickCode)
        {
            // Every step below, including Base64 decoding and JSON parsing, runs inside this try,
            // so any exception becomes a failed response with the exception message.
            try
            {
                // 使用M115编码/解码，返回Base64编码的响应
                var payload = new Dictionary<string, object>
                {
                    { "pick_code", pickCode }
                };

                // 获取 user_id
                var user = _authService.GetCurrentUser();
                // user_id is added only when a current user with a non-empty id exists; otherwise
                // the payload holds just the pick code.
                if (user != null && !string.IsNullOrEmpty(user.UserId))
                {
                    payload["user_id"] = user.UserId;
                }

                // The payload is serialized to JSON and then to UTF-8 bytes before encoding, for
                // example {"pick_code":"abc","user_id":"42"} when a user is present.
                var payloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                var payloadBytes = System.Text.Encoding.UTF8.GetBytes(payloadJson);

                // A null result from the encoder stops the request before anything is sent.
                var encodedBytes = CryptoHelper.M115Encode(payloadBytes);
                if (encodedBytes == null)
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = "M115编码失败"
                    };
                }

                // The encoded bytes are Base64-encoded here and posted as the single form field
                // "data"; the play call further down instead sends its encoded bytes as UTF-8
                // text.
                var encodedData = Convert.ToBase64String(encodedBytes);

                var formData = new Dictionary<string, string>
                {
                    { "data", encodedData }
                };

                // 获取Cookie
                var cookie = _apiService.GetCookie();

                // This request goes to a fixed absolute address with its own HttpClient rather
                // than through _apiService, so only the cookie is carried over; no other headers
                // that _apiService may set are added.
                var requestUrl = "https://proapi.115.com/ios/2.0/ufile/download";

                // A new client is created per call and disposed when the method returns, because
                // of the using declaration.
                using var httpClient = new HttpClient();
                if (!string.IsNullOrEmpty(cookie))
                {
                    // The cookie header is added only when the API service holds a non-empty
                    // cookie.
                    httpClient.DefaultRequestHeaders.Add("Cookie", cookie);
                }

                var requestContent = new FormUrlEncodedContent(formData);
                var httpResponse = await httpClient.PostAsync(requestUrl, requestContent);
                // The reply is folded into an ApiResponse by HTTP status: on success the body is
                // parsed as a JSON object, where malformed JSON throws into the catch; otherwise
                // Data stays null and the message carries the status code, for example "HTTP
                // NotFound".
                var response = new ApiResponse<JObject>
                {
                    Success = httpResponse.IsSuccessStatusCode,
                    Data = httpResponse.IsSuccessStatusCode 
                        ? JObject.Parse(await httpResponse.Content.ReadAsStringAsync())
                        : null,
                    ErrorMessage = httpResponse.IsSuccessStatusCode 
                        ? null 
                        : $"HTTP {httpResponse.StatusCode}"
                };

                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "API请求失败"
                    };
                }

                // A non-true state fails with "error", then "msg", then a fixed fallback text.
                if (response.Data["state"]?.Value<bool>() != true)
                {
                    var errorMsg = response.Data["error"]?.Value<string>() ?? response.Data["msg"]?.Value<string>() ?? "获取下载地址失败";
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = errorMsg
                    };
                }

                // The useful data comes back as a Base64 string in "data"; an empty or missing
                // value fails before decoding.
                var encodedDataB64 = response.Data["data"]?.Value<string>();
                if (string.IsNullOrEmpty(encodedDataB64))
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = "响应中缺少数据"
                    };
                }

                // FromBase64String throws on invalid Base64, which the catch turns into a failure;
                // a null result from the decoder is reported separately.
                var decodedBytes = CryptoHelper.M115Decode(Convert.FromBase64String(encodedDataB64));
                if (decodedBytes == null)
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = "M115解码失败"
                    };
                }

                // The decoded bytes are read as UTF-8 JSON and only the "url" field is used; a
                // missing or empty url is reported as not found.
                var decodedJson = JsonConvert.DeserializeObject<JObject>(System.Text.Encoding.UTF8.GetString(decodedBytes));
                var downloadUrl = decodedJson?["url"]?.Value<string>();

                if (string.IsNullOrEmpty(downloadUrl))
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = "未找到下载地址"
                    };
                }

                return new ApiResponse<string>
                {
                    Success = true,
                    Data = downloadUrl
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<string>
                {
                    Success = false,
                    ErrorMessage = $"获取下载地址异常: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取视频播放信息（MP4格式）
        /// </summary>
        /// <param name="pickCode">文件pick_code</param>
        /// <param name="shareId">分享ID（0表示自有文件）</param>
        /// <param name="local">本地模式（0/1）</param>
        /// <param name="platform">平台标识（默认"weixin"）</param>
        /// <param name="definition">清晰度（不指定则使用默认）</param>
        /// <param name="audioTrack">音轨 ID（不指定则使用默认音轨）</param>
        public async Task<ApiResponse<VideoPlayInfo>> GetVideoPlayUrlAsync(
            string pickCode,
            int shareId = 0,
            int local = 0,
            string platform = null,
            int? definition = null,
            int? audioTrack = null)
        {
            // local is always sent as "1" and platform starts at a fixed default value; the local
            // argument itself is not read.
            var parameters = new Dictionary<string, string>
            {
                { "pick_code", pickCode },
                { "share_id", shareId.ToString() },
                { "local", "1" }, // 始终为1
                { "platform", "weixin" } // 默认平台（浏览器环境）
            };
            
            // 如果指定了平台，使用指定的平台
            if (!string.IsNullOrEmpty(platform) && platform != "weixin")
            {
                // The caller's platform replaces the default only when it is non-empty and differs
                // from it, so null or an empty string keeps the default.
                parameters["platform"] = platform;
            }
            
            // definition and audio are included only when given, so the server's defaults apply
            // otherwise.
            if (definition.HasValue)
            {
                parameters.Add("definition", definition.Value.ToString());
            }

            if (audioTrack.HasValue)
            {
                parameters.Add("audio", audioTrack.Value.ToString());
            }

            // This is the relative-path video endpoint sent through _apiService;
            // GetVideoPlayUrlProApiAsync below is the encoded variant.
            var response = await _apiService.GetAsync<JObject>("/files/video", parameters);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<VideoPlayInfo>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage ?? "获取视频播放地址失败"
                };
            }

            try
            {
                // Every field is read before state is checked, so a failed reply still yields its
                // Error text through the same object. FileSha1 falls back from "file_sha1" to
                // "sha1", and the numeric fields default to 0 when missing.
                var videoInfo = new VideoPlayInfo
                {
                    State = response.Data["state"]?.Value<bool>() ?? false,
                    Error = response.Data["error"]?.Value<string>(),
                    Errno = response.Data["errno"]?.Value<int>() ?? 0,
                    InlayPower = response.Data["inlay_power"]?.Value<int>() ?? 0,
                    FileId = response.Data["file_id"]?.Value<string>(),
                    ParentId = response.Data["parent_id"]?.Value<string>(),
                    FileName = response.Data["file_name"]?.Value<string>(),
                    FileSize = response.Data["file_size"]?.Value<string>(),
                    FileSha1 = response.Data["file_sha1"]?.Value<string>() ?? response.Data["sha1"]?.Value<string>(),
                    FileType = response.Data["file_type"]?.Value<string>(),
                    PlayLong = response.Data["play_long"]?.Value<string>(),
                    UserDef = response.Data["user_def"]?.Value<string>(),
                    UserRotate = response.Data["user_rotate"]?.Value<int>() ?? 0,
                    UserTurn = response.Data["user_turn"]?.Value<int>() ?? 0,
                    FileStatus = response.Data["file_status"]?.Value<int>() ?? 0,
                    QueueUrl = response.Data["queue_url"]?.Value<string>(),
                    ThumbUrl = response.Data["thumb_url"]?.Value<string>(),
                    Width = response.Data["width"]?.Value<string>(),
                    Height = response.Data["height"]?.Value<string>(),
                    Token = response.Data["token"]?.Value<string>(),
                    TokenTime = response.Data["token_time"]?.Value<long>(),
                    UserId = response.Data["user_id"]?.Value<string>(),
                    PickCode = response.Data["pick_code"]?.Value<string>(),
                    Sha1 = response.Data["sha1"]?.Value<string>()
                };

                // 解析清晰度列表
                var definitionList = response.Data["definition_list"] as JObject;
                // definition_list is read only when it is a JSON object; each property becomes a
                // key mapped to its value as a string, with a null value stored as "".
                if (definitionList != null)
                {
                    videoInfo.DefinitionList = new Dictionary<string, string>();
                    foreach (var prop in definitionList)
                    {
                        videoInfo.DefinitionList[prop.Key] = prop.Value?.Value<string>() ?? "";
                    }
                }

                // 解析多音轨列表
                var multitrackList = response.Data["multitrack_list"] as JArray;
                // The track list is created only when the array has at least one element, so
                // MultitrackList stays at its default for a missing or empty array; is_selected is
                // kept as the server's string.
                if (multitrackList != null && multitrackList.Count > 0)
                {
                    videoInfo.MultitrackList = new List<MultitrackInfo>();
                    foreach (var item in multitrackList)
                    {
                        videoInfo.MultitrackList.Add(new MultitrackInfo
                        {
                            Title = item["title"]?.Value<string>(),
                            IsSelected = item["is_selected"]?.Value<string>()
                        });
                    }
                }

                // 解析 video_url（官方API返回字符串，旧API可能返回数组或字符串）
                var videoUrl = response.Data["video_url"]?.Value<string>();
                // A non-empty "video_url" string wins and download_url is not read at all.
                if (!string.IsNullOrEmpty(videoUrl))
                {
                    // video_url 是字符串，直接使用
                    videoInfo.VideoUrl = videoUrl;
                }
                else
                {
                    // 兼容旧API：尝试 download_url
                    var downloadUrlToken = response.Data["download_url"];
                    if (downloadUrlToken != null)
                    {
                        // A string download_url is used both as the play address and as
                        // DownloadUrl.
                        if (downloadUrlToken.Type == JTokenType.String)
                        {
                            videoInfo.VideoUrl = downloadUrlToken.Value<string>();
                            videoInfo.DownloadUrl = downloadUrlToken.Value<string>();
                        }
                        else if (downloadUrlToken.Type == JTokenType.Array)
                        {
                            // For an array, DownloadUrl holds the whole array while the first
                            // element becomes the play address when it is a non-empty string.
                            var downloadUrlArray = downloadUrlToken as JArray;
                            if (downloadUrlArray != null && downloadUrlArray.Count > 0)
                            {
                                videoInfo.DownloadUrl = downloadUrlArray;
                                // 使用第一个URL作为默认播放地址
                                var firstUrlToken = downloadUrlArray.First;
                                var firstUrl = firstUrlToken?.Value<string>();
                                if (!string.IsNullOrEmpty(firstUrl))
                                {
                                    videoInfo.VideoUrl = firstUrl;
                                }
                            }
                        }
                    }
                }

                // State is checked only after parsing, so a false state returns the server's error
                // text or a fixed message instead of the parsed info.
                if (!videoInfo.State)
                {
                    return new ApiResponse<VideoPlayInfo>
                    {
                        Success = false,
                        ErrorMessage = videoInfo.Error ?? "视频播放地址获取失败"
                    };
                }

                return new ApiResponse<VideoPlayInfo>
                {
                    Success = true,
                    Data = videoInfo
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<VideoPlayInfo>
                {
                    Success = false,
                    ErrorMessage = $"解析视频播放信息失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取视频播放地址 - GeneralProApi
        /// </summary>
        /// <param name="pickCode">文件pick_code</param>
        /// <param name="shareId">分享ID（可选）</param>
        /// <param name="audioTrack">音轨 ID（可选）</param>
        /// <param name="definition">清晰度（可选，如 "1", "2", "3"）</param>
        public async Task<ApiResponse<VideoPlayInfo>> GetVideoPlayUrlProApiAsync(string pickCode, string shareId = null, int? audioTrack = null, string definition = null)
        {
            // An empty pick code fails at once, before any service lookup or request.
            if (string.IsNullOrEmpty(pickCode))
            {
                return new ApiResponse<VideoPlayInfo>
                {
                    Success = false,
                    ErrorMessage = "pickCode不能为空"
                };
            }

            try
            {
                // 获取认证服务
                var authService = App.GetService<IAuthService>();
                // The auth service is resolved from the App container at call time rather than
                // from the injected field, and a missing registration becomes a failure response.
                if (authService == null)
                {
                    return new ApiResponse<VideoPlayInfo>
                    {
                        Success = false,
                        ErrorMessage = "系统错误：AuthService未找到"
                    };
                }

                // 获取用户ID
                var userIdResponse = await authService.GetUserIdAsync();
                // A failed lookup or an empty user id stops the request, because the payload needs
                // the id.
                if (!userIdResponse.Success || string.IsNullOrEmpty(userIdResponse.Data))
                {
                    return new ApiResponse<VideoPlayInfo>
                    {
                        Success = false,
                        ErrorMessage = "用户未登录或无法获取用户信息"
                    };
                }

                var userId = userIdResponse.Data;
                // 去掉用户ID中"_"之后的后缀
                if (userId.Contains('_'))
                {
                    // Only the part before the first underscore is kept, so "12345_2" becomes
                    // "12345"; an id without an underscore is unchanged.
                    userId = userId.Split('_')[0];
                }

                // 获取应用版本
                var appVersion = _configService.GetApplicationConfig().Version;

                // 构建请求参数
                var reqData = new Dictionary<string, object>
                {
                    { "format", "app" }, // 固定值，视频和图片使用app格式
                    { "user_id", userId },
                    { "pickcode", pickCode },
                    { "definition_filter", "1" }, // 固定值，视频和图片使用1
                    { "appversion", appVersion }
                };

                // audio is added only for a non-negative track and stays an int in the dictionary,
                // so it serializes as a JSON number while definition serializes as a string.
                if (audioTrack.HasValue && audioTrack.Value >= 0)
                {
                    reqData["audio"] = audioTrack.Value;
                }

                if (!string.IsNullOrEmpty(definition))
                {
                    reqData["definition"] = definition;
                }

                // 序列化为JSON
                var jsonData = JsonConvert.SerializeObject(reqData);

                // M115Encode加密
                var encodedBytes = CryptoHelper.M115Encode(System.Text.Encoding.UTF8.GetBytes(jsonData));
                // A null or zero-length encoding result fails before the request is built.
                if (encodedBytes == null || encodedBytes.Length == 0)
                {
                    return new ApiResponse<VideoPlayInfo>
                    {
                        Success = false,
                        ErrorMessage = "参数编码失败"
                    };
                }

                // 编码结果转为字符串
                var base64Str = System.Text.Encoding.UTF8.GetString(encodedBytes);

                // multipart/form-data 格式：字段 data=<encoded>
                var boundary = $"Boundary-{Guid.NewGuid()}";
                // The multipart body is written by hand with a random boundary: one part named
                // "data" holding the encoded text, then the closing boundary with its trailing
                // "--". The same boundary must appear in the content type passed to PostAsync.
                var bodyBuilder = new StringBuilder();
                bodyBuilder.Append($"--{boundary}\r\n");
                bodyBuilder.Append("Content-Disposition: form-data; name=\"data\"\r\n\r\n");
                bodyBuilder.Append(base64Str);
                bodyBuilder.Append("\r\n");
                bodyBuilder.Append($"--{boundary}--\r\n");
                // The whole body is converted to UTF-8 bytes so it can be posted as raw content.
                var bodyContent = System.Text.Encoding.UTF8.GetBytes(bodyBuilder.ToString());

                // 发送请求
                var platform = Helpers.PlatformHelper.GetClientType();
                // The path segment comes from PlatformHelper.GetClientType, so the endpoint
                // changes with the client type reported by the helper.
                var requestUrl = $"https://proapi.115.com/{platform}/video/play";
                // The raw bytes are posted with a content type that names the boundary; without
                // that boundary value the server could not split the parts.
                var postResponse = await _apiService.PostAsync<JObject>(requestUrl, bodyContent, "multipart/form-data; boundary=" + boundary);

                if (!postResponse.Success || postResponse.Data == null)
                {
                    return new ApiResponse<VideoPlayInfo>
                    {
                        Success = false,
                        ErrorMessage = postResponse.ErrorMessage ?? "获取视频播放地址失败"
                    };
                }

                // 检查 state 字段
                var state = postResponse.Data["state"]?.Value<bool>();
                // A non-true state fails with the server's "error" text or a fixed message; the
                // errno read on the next line does not reach the result.
                if (state != true)
                {
                    // 响应失败
                    var errorMsg = postResponse.Data["error"]?.Value<string>() ?? "获取视频播放地址失败";
                    var errorCode = postResponse.Data["errno"]?.Value<int>();
                    return new ApiResponse<VideoPlayInfo>
                    {
                        Success = false,
                        ErrorMessage = errorMsg
                    };
                }

                // 获取data字段
                var encodedData = postResponse.Data["data"]?.Value<string>();
                // The encoded payload arrives as the "data" string; missing or empty data is
                // reported before decoding.
                if (string.IsNullOrEmpty(encodedData))
                {
                    return new ApiResponse<VideoPlayInfo>
                    {
                        Success = false,
                        ErrorMessage = "响应数据为空"
                    };
                }

                // M115Decode解密
                var decodedBytes = CryptoHelper.M115Decode(System.Text.Encoding.UTF8.GetBytes(encodedData));
                // The data string's UTF-8 bytes go straight to M115Decode, with no Base64 step
                // here, unlike GetDownloadUrlAsync; a null or empty result fails.
                if (decodedBytes == null || decodedBytes.Length == 0)
                {
                    return new ApiResponse<VideoPlayInfo>
                    {
                        Success = false,
                        ErrorMessage = "解码播放数据失败"
                    };
                }

                // JObject.Parse throws on text that is not a JSON object, and the catch turns that
                // into a failure.
                var decodedJson = JObject.Parse(System.Text.Encoding.UTF8.GetString(decodedBytes));

                // 构建VideoPlayInfo
                var videoInfo = new VideoPlayInfo
                {
                    State = true,
                    // 保存pickCode
                    PickCode = pickCode,
                    Token = decodedJson["token"]?.Value<string>(),
                    TokenTime = decodedJson["token_time"]?.Value<long>(),
                    UserId = decodedJson["user_id"]?.Value<string>(),
                    UserDef = decodedJson["user_def"]?.Value<string>(),
                    FileStatus = decodedJson["file_status"]?.Value<int>() ?? 0
                };

                // 解析清晰度列表和视频URL
                // 优先处理video_url数组
                var videoUrlArray = decodedJson["video_url"] as JArray;
                // With a non-empty video_url array, DefinitionList maps each definition code to
                // its display title and VideoUrlByDefinition maps it to its URL, so a caller can
                // switch quality without another request.
                if (videoUrlArray != null && videoUrlArray.Count > 0)
                {
                    // 构建清晰度列表
                    videoInfo.DefinitionList = new Dictionary<string, string>();
                    // 构建所有清晰度的URL映射（用于切换时直接使用）
                    videoInfo.VideoUrlByDefinition = new Dictionary<string, string>();
                    string? defaultVideoUrl = null;
                    
                    // Each item contributes only the maps whose values are present: a title
                    // without a url fills DefinitionList only, and a url without a definition code
                    // is skipped in both maps.
                    foreach (JToken item in videoUrlArray)
                    {
                        var urlDefinition = item["definition"]?.Value<string>();
                        var title = item["title"]?.Value<string>();
                        var url = item["url"]?.Value<string>();
                        
                        // 构建DefinitionList：definition -> title显示名称（如 "1" -> "标清"）
                        if (!string.IsNullOrEmpty(urlDefinition) && !string.IsNullOrEmpty(title))
                        {
                            // A repeated definition code overwrites the earlier entry, so the last
                            // item with that code wins in both maps.
                            videoInfo.DefinitionList[urlDefinition] = title;
                        }
                        
                        // 构建VideoUrlByDefinition：definition -> url（用于切换时直接使用，不调用API）
                        if (!string.IsNullOrEmpty(urlDefinition) && !string.IsNullOrEmpty(url))
                        {
                            videoInfo.VideoUrlByDefinition[urlDefinition] = url;
                            
                            // 如果指定了清晰度，使用指定清晰度的URL
                            if (!string.IsNullOrEmpty(definition) && urlDefinition == definition)
                            {
                                // The requested definition is matched by exact string equality
                                // against each item's code; with duplicate codes the last matching
                                // url is kept.
                                defaultVideoUrl = url;
                            }
                        }
                    }
                    
                    // 如果找到指定清晰度的URL，使用它；否则使用第一个
                    if (!string.IsNullOrEmpty(defaultVideoUrl))
                    {
                        // Example: items with codes "1" → u1 and "3" → u3; asking for "3" plays
                        // u3, while asking for "2", or for nothing, falls back to the first item's
                        // url u1.
                        videoInfo.VideoUrl = defaultVideoUrl;
                    }
                    else
                    {
                        // 如果没有指定清晰度或未找到，使用第一个URL作为默认值
                        var firstItem = videoUrlArray[0] as Newtonsoft.Json.Linq.JObject;
                        // The first element is used only when it is a JSON object; otherwise
                        // VideoUrl stays empty and the check after the track list reports no
                        // playable address.
                        if (firstItem != null)
                        {
                            videoInfo.VideoUrl = firstItem["url"]?.Value<string>();
                        }
                    }
                }
                else
                {
                    // 如果没有video_url数组，尝试download_url作为备选
                    var downloadUrlArray = decodedJson["download_url"] as JArray;
                    // Without a video_url array only the first download_url entry is used and
                    // neither definition map is built.
                    if (downloadUrlArray != null && downloadUrlArray.Count > 0)
                    {
                        videoInfo.VideoUrl = downloadUrlArray[0]?.Value<string>();
                    }
                }
                
                // 解析多音轨列表（multitrack_list字段表示音轨，不是字幕）
                var multitrackList = decodedJson["multitrack_list"] as JArray;
                if (multitrackList != null && multitrackList.Count > 0)
                {
                    videoInfo.MultitrackList = new List<MultitrackInfo>();
                    for (int i = 0; i < multitrackList.Count; i++)
                    {
                        // Non-object items are skipped, but i still counts them, so the "1"
                        // selection mark goes to position 0 only when that first item is an
                        // object; every other track gets "0", whatever the server sent.
                        var item = multitrackList[i] as JObject;
                        if (item != null)
                        {
                            var multitrack = new MultitrackInfo
                            {
                                Title = item["title"]?.Value<string>(),
                                IsSelected = i == 0 ? "1" : "0" // 默认第一个音轨为选中
                            };
                            videoInfo.MultitrackList.Add(multitrack);
                        }
                    }
                }

                // The call succeeds only when some address was found through either array; an
                // empty VideoUrl is reported as a failure even though state was true.
                if (string.IsNullOrEmpty(videoInfo.VideoUrl))
                {
                    return new ApiResponse<VideoPlayInfo>
                    {
                        Success = false,
                        ErrorMessage = "未找到有效的播放地址"
                    };
                }

                return new ApiResponse<VideoPlayInfo>
                {
                    Success = true,
                    Data = videoInfo
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<VideoPlayInfo>
                {
                    Success = false,
                    ErrorMessage = $"获取视频播放地址失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取文档预览地址
        /// </summary>
        /// <param name="pickCode">文件pick_code</param>
        /// <param name="shareId">分享ID（0表示自有文件）</param>
        /// <returns>文档预览信息</returns>
        public async Task<ApiResponse<DocumentPreviewInfo>> GetDocumentPreviewUrlAsync(string pickCode, int shareId = 0)
        {
            // The field is spelled "pickcode" here, while the image and audio calls use
            // "pick_code".
            var parameters = new Dictionary<string, string>
            {
                { "pickcode", pickCode }
            };

            // share_id is sent only for a non-zero share, so the default 0 leaves it out.
            if (shareId != 0)
            {
                parameters.Add("share_id", shareId.ToString());
            }

            // This method has no try block, so an exception raised by the API service or while
            // reading the reply reaches the caller.
            var response = await _apiService.PostFormAsync<JObject>("/files/preview", parameters);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<DocumentPreviewInfo>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage ?? "获取文档预览地址失败"
                };
            }

            // On a non-true state this endpoint's message is read from "msg" rather than "error".
            if (response.Data["state"]?.Value<bool>() != true)
            {
                return new ApiResponse<DocumentPreviewInfo>
                {
                    Success = false,
                    ErrorMessage = response.Data["msg"]?.Value<string>() ?? "文档预览失败"
                };
            }

            var data = response.Data["data"];
            if (data == null)
            {
                return new ApiResponse<DocumentPreviewInfo>
                {
                    Success = false,
                    ErrorMessage = "文档预览数据为空"
                };
            }

            var url = data["url"]?.Value<string>() ?? string.Empty;
            var token = data["token"]?.Value<string>() ?? string.Empty;
            
            // token需要添加到URL作为_w_token参数
            var finalUrl = url;
            // The token is appended as _w_token with "&" when the URL already has a query string,
            // otherwise "?": "view?id=1" with token "t" becomes "view?id=1&_w_token=t", and "view"
            // becomes "view?_w_token=t". An empty token leaves the URL unchanged.
            if (!string.IsNullOrEmpty(token))
            {
                var separator = url.Contains("?") ? "&" : "?";
                finalUrl = $"{url}{separator}_w_token={token}";
            }

            // EditFlag keeps the server's string and defaults to "0" when the field is absent.
            var previewInfo = new DocumentPreviewInfo
            {
                Url = finalUrl,
                EditFlag = data["edit_flag"]?.Value<string>() ?? "0"
            };

            return new ApiResponse<DocumentPreviewInfo>
            {
                Success = true,
                Data = previewInfo
            };
        }

        /// <summary>
        /// 获取图片预览地址
        /// </summary>
        /// <param name="pickCode">文件pick_code</param>
        /// <param name="shareId">分享ID（可选）</param>
        public async Task<ApiResponse<ImageInfo>> GetImageUrlAsync(string pickCode, int shareId = 0)
        {
            // share_id is always sent here, as "0" for the caller's own files.
            var parameters = new Dictionary<string, string>
            {
                { "pick_code", pickCode },
                { "share_id", shareId.ToString() }
            };

            // 使用GET请求，URL是 /files/image
            var response = await _apiService.GetAsync<ImageInfo>("/files/image", parameters);

            // The reply is deserialized straight into ImageInfo, so the state check below reads
            // its typed State property rather than a JSON token.
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<ImageInfo>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage ?? "获取图片地址失败"
                };
            }

            // 检查响应中的state字段
            if (!response.Data.State)
            {
                // A false state gives a fixed message, since ImageInfo's error text is not read
                // here.
                return new ApiResponse<ImageInfo>
                {
                    Success = false,
                    ErrorMessage = "图片地址获取失败"
                };
            }

            return new ApiResponse<ImageInfo>
            {
                Success = true,
                Data = response.Data
            };
        }

        /// <summary>
        /// 获取音频播放地址
        /// </summary>
        /// <param name="pickCode">文件pick_code</param>
        /// <param name="shareId">分享ID（0表示自有文件）</param>
        public async Task<ApiResponse<AudioPlayInfo>> GetAudioPlayUrlAsync(string pickCode, int shareId = 0)
        {
            // format is fixed to "json" and platform to a constant value; share_id is always sent,
            // as "0" for the caller's own files.
            var parameters = new Dictionary<string, string>
            {
                { "pick_code", pickCode },
                { "share_id", shareId.ToString() },
                { "format", "json" },
                { "platform", "apple_tv" }
            };

            var response = await _apiService.GetAsync<AudioPlayInfo>("/files/music", parameters);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<AudioPlayInfo>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage ?? "获取音频播放地址失败"
                };
            }

            if (response.Data.State != true)
            {
                var errorMsg = response.Data.Error ?? "音频播放地址获取失败";
                // A non-zero errno is prefixed to the message: Errno 5 with Error "busy" gives
                // "[errno:5] busy", while errno 0 leaves the text as it is.
                if (response.Data.Errno != 0)
                {
                    errorMsg = $"[errno:{response.Data.Errno}] {errorMsg}";
                }
                return new ApiResponse<AudioPlayInfo>
                {
                    Success = false,
                    ErrorMessage = errorMsg
                };
            }

            return new ApiResponse<AudioPlayInfo>
            {
                Success = true,
                Data = response.Data
            };
        }

        /// <summary>
        /// 上报视频播放记录
        /// </summary>
        /// <param name="pickCode">文件pick_code（移除-Completed后缀）</param>
        /// <param name="playTime">播放时间（秒）</param>
        /// <param name="definition">清晰度编号</param>
        /// <param name="isFinished">是否播放完成</param>
        public async Task<ApiResponse<bool>> ReportVideoPlayAsync(string pickCode, long playTime, long definition = 0, bool isFinished = false)
        {
            // The whole report, including pick-code cleanup and the request, sits inside the try
            // so a failure is returned, not thrown.
            try
            {
                // 移除-Completed后缀
                var cleanPickCode = pickCode.Replace("-Completed", "");

                // 构建请求参数
                var platform = Helpers.PlatformHelper.GetClientType();
                // "-Completed" is removed anywhere in the pick code. An unfinished report sends at
                // least 1 second, so playTime 0 becomes "1" and 125 stays "125"; a finished one
                // sends time "0" with watch_end "1".
                var parameters = new Dictionary<string, string>
                {
                    { "pick_code", cleanPickCode },
                    { "action", "update" },
                    { "from", "1" },
                    { "category", "1" }, // 视频分类
                    { "time", isFinished ? "0" : Math.Max(playTime, 1).ToString() }, // 未完成时time至少为1
                    { "watch_end", isFinished ? "1" : "0" }
                };

                // The history path starts with the client-type segment from PlatformHelper, as in
                // the subtitle request.
                var response = await _apiService.GetAsync<JObject>($"/{platform}/1.0/history", parameters);

                // state is read even when the transport failed; a null Data then gives false
                // through the null-conditional chain instead of throwing.
                var state = response.Data?["state"]?.Value<bool>() == true;
                var errorMsg = response.Data?["error"]?.Value<string>();

                // Success needs both a good transport result and state true; the message prefers
                // the server's error over the transport's.
                return new ApiResponse<bool>
                {
                    Success = response.Success && state,
                    Data = state,
                    ErrorMessage = !state ? (errorMsg ?? response.ErrorMessage) : null
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    Data = false,
                    ErrorMessage = $"上报视频播放记录失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 上报音频播放记录
        /// </summary>
        /// <param name="pickCode">文件pick_code</param>
        /// <param name="playTime">播放时间（秒）</param>
        public async Task<ApiResponse<bool>> ReportAudioPlayAsync(string pickCode, long playTime)
        {
            // The whole report sits inside the try, so a transport or parsing exception comes back
            // as a failed response.
            try
            {
                // 构建请求参数
                var parameters = new Dictionary<string, string>
                {
                    { "pick_code", pickCode },
                    { "play_time", playTime.ToString() }
                };

                // The report posts to the same path that GetAudioPlayUrlAsync reads with GET,
                // carrying the position in play_time.
                var response = await _apiService.PostFormAsync<JObject>("/files/music", parameters);

                // As with the video report, a missing Data gives state false rather than an
                // exception.
                var state = response.Data?["state"]?.Value<bool>() == true;
                var errorMsg = response.Data?["error"]?.Value<string>();

                return new ApiResponse<bool>
                {
                    Success = response.Success && state,
                    Data = state,
                    ErrorMessage = !state ? (errorMsg ?? response.ErrorMessage) : null
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    Data = false,
                    ErrorMessage = $"上报音频播放记录失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取字幕列表
        /// </summary>
        /// <param name="pickCode">文件pick_code</param>
        /// <returns>字幕列表信息</returns>
        public async Task<ApiResponse<SubtitleListResponse>> GetSubtitleListAsync(string pickCode)
        {
            // Everything below, including the JSON conversion of the subtitle list, runs inside
            // this try.
            try
            {
                // 移除audio_前缀和-Completed后缀
                var cleanPickCode = pickCode.Replace("audio_", "").Replace("-Completed", "");

                // 构建请求参数（根据platform动态切换）
                var platform = Helpers.PlatformHelper.GetClientType();
                // Both markers are removed wherever they occur, not just at the ends:
                // "audio_abc-Completed" becomes "abc".
                var parameters = new Dictionary<string, string>
                {
                    { "pickcode", cleanPickCode }
                };

                // The path varies with the client type reported by PlatformHelper.
                var response = await _apiService.GetAsync<JObject>($"/{platform}/2.0/video/subtitle", parameters);

                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<SubtitleListResponse>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "获取字幕列表失败"
                    };
                }

                // 解析响应
                var subtitleResponse = new SubtitleListResponse();
                
                // Data嵌套在data字段中
                var data = response.Data["data"];
                // A reply without "data" still returns success, with an empty Subtitles list and
                // no autoload subtitle.
                if (data != null)
                {
                    // 解析list字段
                    var list = data["list"]?.ToObject<Newtonsoft.Json.Linq.JArray>();
                    // ToObject converts the list token into a JArray before iterating; a missing
                    // "list" leaves Subtitles empty.
                    if (list != null)
                    {
                        foreach (var item in list)
                        {
                            var subtitle = new SubtitleInfo
                            {
                                Sid = item["sid"]?.Value<string>(),
                                Title = item["title"]?.Value<string>(),
                                Language = item["language"]?.Value<string>(),
                                Url = item["url"]?.Value<string>(),
                                FileId = item["file_id"]?.Value<string>(),
                                PickCode = item["pick_code"]?.Value<string>(),
                                Sha1 = item["sha1"]?.Value<string>(),
                                IsExternal = false // list中的字幕是API原始返回，非外挂
                            };

                            // 根据URL识别格式
                            if (!string.IsNullOrEmpty(subtitle.Url))
                            {
                                // The format is guessed from the lower-cased URL, first by a type=
                                // query value, then by extension, tested in the order srt, ass,
                                // ssa; ".../sub?type=ASS" gives "ass", and a URL matching none
                                // leaves Format unset.
                                var url = subtitle.Url.ToLowerInvariant();
                                if (url.Contains("type=srt") || url.EndsWith(".srt"))
                                {
                                    subtitle.Format = "srt";
                                }
                                else if (url.Contains("type=ass") || url.EndsWith(".ass"))
                                {
                                    subtitle.Format = "ass";
                                }
                                else if (url.Contains("type=ssa") || url.EndsWith(".ssa"))
                                {
                                    subtitle.Format = "ssa";
                                }
                            }

                            // Entries are added even when their URL is missing, so callers may
                            // receive subtitles without an address.
                            subtitleResponse.Subtitles.Add(subtitle);
                        }
                    }

                    // 解析autoload字段
                    var autoload = data["autoload"];
                    // The autoload entry is kept only when it carries a non-null sid; Format is
                    // not derived for it, unlike the list entries.
                    if (autoload != null && autoload["sid"]?.Value<string>() != null)
                    {
                        subtitleResponse.AutoloadSubtitle = new SubtitleInfo
                        {
                            Sid = autoload["sid"]?.Value<string>(),
                            Title = autoload["title"]?.Value<string>(),
                            Language = autoload["language"]?.Value<string>(),
                            Url = autoload["url"]?.Value<string>(),
                            FileId = autoload["file_id"]?.Value<string>(),
                            PickCode = autoload["pick_code"]?.Value<string>(),
                            Sha1 = autoload["sha1"]?.Value<string>(),
                            IsExternal = false
                        };
                    }
                }

                return new ApiResponse<SubtitleListResponse>
                {
                    Success = true,
                    Data = subtitleResponse
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<SubtitleListResponse>
                {
                    Success = false,
                    ErrorMessage = $"获取字幕列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取字幕文件内容
        /// </summary>
        /// <param name="url">字幕文件URL</param>
        /// <returns>字幕文件内容</returns>
        public async Task<ApiResponse<string>> GetSubtitleContentAsync(string url)
        {
            try
            {
                // An empty URL fails before any client is created.
                if (string.IsNullOrEmpty(url))
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = "字幕URL为空"
                    };
                }

                // 直接请求字幕文件URL，需要设置User-Agent和Cookie
                using var httpClient = new HttpClient();
                // A fresh client per call gets the User-Agent built from the configured
                // application version plus the API service's cookie, if there is one.
                var userAgent = Helpers.PlatformHelper.GetUserAgent(_configService.GetApplicationConfig().Version);
                httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);
                
                var cookie = _apiService.GetCookie();
                if (!string.IsNullOrEmpty(cookie))
                {
                    httpClient.DefaultRequestHeaders.Add("Cookie", cookie);
                }

                // GetStringAsync throws on a non-success HTTP status, and the catch turns that
                // into a failure carrying the exception message.
                var content = await httpClient.GetStringAsync(url);

                return new ApiResponse<string>
                {
                    Success = true,
                    Data = content
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<string>
                {
                    Success = false,
                    ErrorMessage = $"获取字幕内容失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 搜索文件/文件夹
        /// </summary>
        public async Task<ApiResponse<List<FileNode>>> SearchFilesAsync(
            string keyword,
            int offset = 0,
            int limit = 100)
        {
            // Only the keyword and paging go out; there is no folder or type filter, so the search
            // covers whatever the endpoint searches by default.
            var parameters = new Dictionary<string, string>
            {
                { "search_value", keyword },
                { "offset", offset.ToString() },
                { "limit", limit.ToString() }
            };

            var response = await _apiService.GetAsync<JObject>("/files/search", parameters);

            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<List<FileNode>>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try
            {
                // 搜索结果JSON格式和普通文件列表的格式完全相同
                var fileNodes = new List<FileNode>();
                var dataArray = response.Data["data"] as JArray;
                if (dataArray != null)
                {
                    foreach (var item in dataArray)
                    {
                        // Names in search results pass through StripHtmlTags, so a name returned
                        // as "<b>a</b>&amp;b" ends up as "a&b"; no total count is returned to the
                        // caller.
                        var fileNode = ParseFileNode(item);
                        // 清理HTML标签和HTML实体
                        fileNode.FileName = StripHtmlTags(fileNode.FileName);
                        fileNodes.Add(fileNode);
                    }
                }

                return new ApiResponse<List<FileNode>>
                {
                    Success = true,
                    Data = fileNodes
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<List<FileNode>>
                {
                    Success = false,
                    ErrorMessage = $"解析搜索结果失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 标记文件/文件夹星标
        /// </summary>
        public async Task<ApiResponse<bool>> StarFileAsync(string fileId, bool star)
        {
            // Starring and pinning use "file_id" with "1" or "0", and both replies go through
            // ProcessBoolResponse.
            var parameters = new Dictionary<string, string>
            {
                { "file_id", fileId },
                { "star", star ? "1" : "0" }
            };

            var response = await _apiService.PostFormAsync<JObject>("/files/star", parameters);

            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 设置文件/文件夹置顶
        /// </summary>
        public async Task<ApiResponse<bool>> SetFileTopAsync(string fileId, bool top)
        {
            var parameters = new Dictionary<string, string>
            {
                { "file_id", fileId },
                { "top", top ? "1" : "0" }
            };

            var response = await _apiService.PostFormAsync<JObject>("/files/top", parameters);

            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 设置文件/文件夹标签
        /// </summary>
        /// <param name="fileId">文件/文件夹ID（多个ID用逗号分隔）</param>
        /// <param name="labelIds">标签ID（多个标签用逗号分隔）</param>
        public async Task<ApiResponse<bool>> SetFileLabelsAsync(string fileId, string labelIds)
        {
            // Both strings are forwarded as given, so the comma-separated id and label lists
            // described above must already be joined by the caller.
            var parameters = new Dictionary<string, string>
            {
                { "file_id", fileId },
                { "file_label", labelIds }
            };

            var response = await _apiService.PostFormAsync<JObject>("/files/edit", parameters);

            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 设置文件/文件夹备注
        /// </summary>
        public async Task<ApiResponse<bool>> SetFileRemarksAsync(string fileId, string remarks)
        {
            // Remarks go to the same edit endpoint as labels but keyed by "fid" instead of
            // "file_id".
            var parameters = new Dictionary<string, string>
            {
                { "fid", fileId },
                { "file_desc", remarks }
            };

            var response = await _apiService.PostFormAsync<JObject>("/files/edit", parameters);

            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 设置文件/文件夹评分
        /// </summary>
        /// <param name="fileId">文件/文件夹ID</param>
        /// <param name="rating">评分（0-5）</param>
        public async Task<ApiResponse<bool>> SetFileRatingAsync(string fileId, int rating)
        {
            // The rating is sent as given; this method does not check it against the 0–5 range in
            // its summary.
            var parameters = new Dictionary<string, string>
            {
                { "file_id", fileId },
                { "score", rating.ToString() }
            };

            var response = await _apiService.PostFormAsync<JObject>("/files/score", parameters);

            return ProcessBoolResponse(response);
        }

        /// <summary>
        /// 解析文件节点（从 /files 接口返回的JSON）
        /// 官方API响应字段：
        /// - fid: 文件ID（文件才有此字段）
        /// - cid: 文件夹ID（文件夹才有此字段）
        /// - n: 文件名
        /// - pid: 父目录ID
        /// - s: 文件大小
        /// - pc: pick_code
        /// - sha: SHA1
        /// - star: 是否星标（0或1）
        /// - te: 创建时间
        /// - tp: 修改时间
        /// </summary>
        private FileNode ParseFileNode(JToken item)
        {
            // 判断是文件还是文件夹：有fid的是文件，有cid的是文件夹
            var fid = item["fid"]?.Value<string>();
            // The presence of a non-empty "fid" alone decides the type: {"fid":"9","cid":"5"} is a
            // file with FileId "9", while {"cid":"5"} with no fid is a folder with FileId "5".
            var cid = item["cid"]?.Value<string>();
            var isFile = !string.IsNullOrEmpty(fid);

            // fileId: 文件使用fid，文件夹使用cid
            // 优先使用fid，如果没有则使用cid
            var fileId = !string.IsNullOrEmpty(fid) ? fid : cid;
            var fileName = item["n"]?.Value<string>() ?? string.Empty;
            var parentId = item["pid"]?.Value<string>() ?? string.Empty;
            // CategoryId is copied from "cid" for files as well as folders, so for a file it holds
            // whatever cid the server sent with it.
            var categoryId = item["cid"]?.Value<string>() ?? string.Empty;
            // "s" is read as a long; a value that cannot convert throws, and the calling list
            // method's catch fails the whole page.
            var fileSize = item["s"]?.Value<long>() ?? 0;
            var pickCode = item["pc"]?.Value<string>() ?? string.Empty;
            var sha1 = item["sha"]?.Value<string>() ?? string.Empty;
            var isDirectory = !isFile;
            // Only the integer 1 counts as starred or pinned; a missing field compares null with 1
            // and gives false.
            var isStarred = item["star"]?.Value<int>() == 1;
            var isPinned = item["is_top"]?.Value<int>() == 1;
            // "te" and "tp" are Unix seconds shown in local time; a missing value becomes the
            // epoch, 1 January 1970 UTC, in local time.
            var createTime = DateTimeOffset.FromUnixTimeSeconds(item["te"]?.Value<long>() ?? 0).LocalDateTime;
            var modifyTime = DateTimeOffset.FromUnixTimeSeconds(item["tp"]?.Value<long>() ?? 0).LocalDateTime;
            // The "ico" value is stored as FileExtension without a leading dot or any other
            // change.
            var icon = item["ico"]?.Value<string>() ?? string.Empty;

            // 获取缩略图URL
            var thumbnailUrl = item["u"]?.Value<string>() ?? string.Empty;

            // 获取视频时长
            var duration = item["play_long"]?.Value<int>() ?? 0;

            // 评分和备注（备注即 file_desc，详情窗口读 Desc，侧栏读 Note）
            var remarks = item["fdesc"]?.Value<string>() ?? string.Empty;

            // The same remark text fills both Desc and Note, so both readers see one value; FileId
            // falls back to "" when neither fid nor cid is present.
            var fileNode = new FileNode
            {
                FileId = fileId ?? string.Empty,
                FileName = fileName,
                ParentId = parentId,
                CategoryId = categoryId,
                FileSize = fileSize,
                PickCode = pickCode,
                Sha1 = sha1,
                IsDirectory = isDirectory,
                IsStarred = isStarred,
                IsPinned = isPinned,
                CreateTime = createTime,
                ModifyTime = modifyTime,
                FileExtension = icon,
                ThumbnailUrl = thumbnailUrl,
                Duration = duration,
                Rating = item["score"]?.Value<int>() ?? 0,
                Desc = remarks,
                Note = remarks
            };

            return fileNode;
        }

        /// <summary>
        /// 解析历史记录文件节点（从/history/list接口返回的JSON）
        /// 历史记录接口的文件格式与文件列表接口的格式不同
        /// </summary>
        private FileNode ParseHistoryFileNode(JToken item)
        {
            // A missing file_category defaults to 1, so entries without it are treated as files;
            // only 0 marks a directory.
            var fileCategory = item["file_category"]?.Value<int>() ?? 1;
            var isDirectory = fileCategory == 0;

            // Only directories get a CategoryId, equal to their file_id. Starring reads is_mark,
            // then ism; the creation time reads create_time, then receive_time, so upload and
            // receive entries both fill it. Duration truncates a fractional play_long, so 95.7
            // becomes 95.
            var fileNode = new FileNode
            {
                FileId = item["file_id"]?.Value<string>() ?? string.Empty,
                FileName = item["file_name"]?.Value<string>() ?? string.Empty,
                ParentId = item["parent_id"]?.Value<string>() ?? string.Empty,
                CategoryId = isDirectory ? (item["file_id"]?.Value<string>() ?? string.Empty) : string.Empty,
                FileSize = item["file_size"]?.Value<long>() ?? 0,
                PickCode = item["pick_code"]?.Value<string>() ?? string.Empty,
                Sha1 = item["sha1"]?.Value<string>() ?? string.Empty,
                IsDirectory = isDirectory,
                IsStarred = (item["is_mark"]?.Value<int>() ?? item["ism"]?.Value<int>() ?? 0) == 1,
                CreateTime = DateTimeOffset.FromUnixTimeSeconds(item["create_time"]?.Value<long>() ?? item["receive_time"]?.Value<long>() ?? 0).LocalDateTime,
                ModifyTime = DateTimeOffset.FromUnixTimeSeconds(item["update_time"]?.Value<long>() ?? 0).LocalDateTime,
                FileExtension = item["ico"]?.Value<string>() ?? string.Empty,
                ThumbnailUrl = item["thumb"]?.Value<string>() ?? string.Empty,
                Duration = (int)(item["play_long"]?.Value<double>() ?? 0)
            };

            return fileNode;
        }

        /// <summary>
        /// 清理HTML标签和HTML实体（用于搜索结果中的文件名）
        /// </summary>
        private static string StripHtmlTags(string input)
        {
            // Null or empty input is returned unchanged, so a null name stays null.
            if (string.IsNullOrEmpty(input))
                return input;
            
            // 移除HTML标签
            var cleanText = System.Text.RegularExpressions.Regex.Replace(input, "<[^>]+>", string.Empty);
            
            // 解码HTML实体
            var decoded = System.Net.WebUtility.HtmlDecode(cleanText);
            
            // Tags are removed first and entities decoded afterwards, so an encoded "&lt;i&gt;" in
            // a name survives as the literal text "<i>" rather than being stripped.
            return decoded;
        }

        /// <summary>
        /// 处理布尔响应
        /// </summary>
        private ApiResponse<bool> ProcessBoolResponse(ApiResponse<JObject> response)
        {
            // Transport failures pass the API service's message through unchanged, with Data left
            // at false.
            if (!response.Success || response.Data == null)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage
                };
            }

            // state is read as an integer; a missing field becomes 0, and only the value 1 counts
            // as success.
            var state = response.Data["state"]?.Value<int>() ?? 0;

            // 只检查 state == 1
            var result = state == 1;

            // Success and Data carry the same flag; on failure the server's "error" text is used,
            // or "操作失败" when absent.
            return new ApiResponse<bool>
            {
                Success = result,
                Data = result,
                ErrorMessage = result ? null : (response.Data["error"]?.Value<string>() ?? "操作失败")
            };
        }

        /// <summary>
        /// 获取空间信息（包括总容量、已用空间、空间分配情况等）
        /// </summary>
        /// <param name="countSpaceNums">是否统计图片/视频数量（0: 不统计, 1: 统计）</param>
        /// <returns>空间信息</returns>
        public async Task<ApiResponse<SpaceInfoData>> GetSpaceInfoAsync(bool countSpaceNums = true)
        {
            try
            {
                var parameters = new Dictionary<string, string>
                {
                    { "count_space_nums", countSpaceNums ? "1" : "0" }
                };

                // An absolute address is passed to GetAsync here, as in the extraction calls, and
                // the reply is deserialized straight into SpaceInfoResponse.
                var response = await _apiService.GetAsync<SpaceInfoResponse>(
                    "https://webapi.115.com/files/index_info",
                    parameters);

                if (!response.Success)
                {
                    return new ApiResponse<SpaceInfoData>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage
                    };
                }

                var spaceResponse = response.Data;
                // A null body or a false State fails with the body's Error or a fixed message; on
                // success only the inner Data object is returned.
                if (spaceResponse == null || !spaceResponse.State)
                {
                    var errorMsg = spaceResponse?.Error ?? "获取空间信息失败";
                    return new ApiResponse<SpaceInfoData>
                    {
                        Success = false,
                        ErrorMessage = errorMsg
                    };
                }

                return new ApiResponse<SpaceInfoData>
                {
                    Success = true,
                    Data = spaceResponse.Data
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<SpaceInfoData>
                {
                    Success = false,
                    ErrorMessage = $"获取空间信息失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取Cookie（供HTTP流转服务使用）
        /// </summary>
        public string GetCookie()
        {
            // Returns the API service's current cookie as it is, with no caching in this class.
            return _apiService.GetCookie();
        }

        /// <summary>
        /// 判断文件是否为压缩包
        /// </summary>
        public bool IsCompressedFile(Models.FileNode fileNode)
        {
            // Directories are never treated as archives, whatever their name.
            if (fileNode.IsDirectory)
                return false;

            // Only the last extension counts, lower-cased without its dot: "Movie.Part1.RAR" gives
            // "rar" and "archive.tar.gz" gives "gz", both matching the list.
            var extension = System.IO.Path.GetExtension(fileNode.FileName)?.ToLowerInvariant().TrimStart('.');
            // A name with no extension yields an empty string and is not an archive.
            return !string.IsNullOrEmpty(extension) && CompressedExtensions.Contains(extension);
        }

        /// <summary>
        /// 推送解压任务
        /// </summary>
        public async Task<ApiResponse<Models.ExtractStatus>> PushExtractTaskAsync(string pickCode, string? password = null)
        {
            try
            {
                // The password is added as "secret" only when it is non-empty, so null and "" push
                // the task without one.
                var parameters = new Dictionary<string, string>
                {
                    ["pick_code"] = pickCode
                };

                if (!string.IsNullOrEmpty(password))
                {
                    parameters["secret"] = password;
                }

                // The form is posted to an absolute address and deserialized into
                // PushExtractResponse.
                var response = await _apiService.PostAsync<Models.PushExtractResponse>(
                    "https://webapi.115.com/files/push_extract",
                    parameters);

                if (!response.Success)
                {
                    return new ApiResponse<Models.ExtractStatus>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "推送解压任务失败"
                    };
                }

                // A false State or a missing inner data object fails with the server's Message or
                // a fixed text.
                if (!response.Data.State || response.Data.Data == null)
                {
                    return new ApiResponse<Models.ExtractStatus>
                    {
                        Success = false,
                        ErrorMessage = response.Data.Message ?? "推送解压任务失败"
                    };
                }

                // The server's numeric unzip status is cast straight into the ExtractStatus enum,
                // so an unknown number still produces a value, just without a named member.
                var status = (Models.ExtractStatus)response.Data.Data.UnzipStatus;
                return new ApiResponse<Models.ExtractStatus>
                {
                    Success = true,
                    Data = status
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<Models.ExtractStatus>
                {
                    Success = false,
                    ErrorMessage = $"推送解压任务失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 检查解压进度和状态
        /// </summary>
        public async Task<ApiResponse<(Models.ExtractStatus status, int progress)>> CheckExtractStatusAsync(string pickCode)
        {
            try
            {
                // The pick code is URL-escaped into the query string by hand, which is why no
                // parameter dictionary is passed below.
                var url = $"https://webapi.115.com/files/push_extract?pick_code={Uri.EscapeDataString(pickCode)}";
                var response = await _apiService.GetAsync<Models.CheckExtractStatusResponse>(
                    url, null);

                if (!response.Success)
                {
                    return new ApiResponse<(Models.ExtractStatus, int)>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "检查解压状态失败"
                    };
                }

                // The nested status object must exist; a missing one is reported with the server's
                // Message or a fixed text.
                if (!response.Data.State || response.Data.Data?.ExtractStatus == null)
                {
                    return new ApiResponse<(Models.ExtractStatus, int)>
                    {
                        Success = false,
                        ErrorMessage = response.Data.Message ?? "检查解压状态失败"
                    };
                }

                var extractStatusInfo = response.Data.Data.ExtractStatus;
                // Status and progress are returned together from the same reply so a poller sees a
                // consistent pair.
                var status = (Models.ExtractStatus)extractStatusInfo.UnzipStatus;
                var progress = extractStatusInfo.Progress;

                return new ApiResponse<(Models.ExtractStatus, int)>
                {
                    Success = true,
                    Data = (status, progress)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<(Models.ExtractStatus, int)>
                {
                    Success = false,
                    ErrorMessage = $"检查解压状态失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取解压文件列表
        /// </summary>
        public async Task<ApiResponse<List<Models.ExtractFileInfo>>> GetExtractFileListAsync(string pickCode, string? path = null)
        {
            try
            {
                // Each call asks for at most 100 entries through page_count; the optional inner
                // path is escaped and appended, so an empty or null path lists the archive's top
                // level.
                var url = $"https://webapi.115.com/files/extract_info?pick_code={Uri.EscapeDataString(pickCode)}&page_count=100";
                if (!string.IsNullOrEmpty(path))
                {
                    url += $"&path={Uri.EscapeDataString(path)}";
                }

                var response = await _apiService.GetAsync<Models.GetExtractFileListResponse>(
                    url, null);

                if (!response.Success)
                {
                    return new ApiResponse<List<Models.ExtractFileInfo>>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "获取文件列表失败"
                    };
                }

                if (!response.Data.State || response.Data.Data?.List == null)
                {
                    return new ApiResponse<List<Models.ExtractFileInfo>>
                    {
                        Success = false,
                        ErrorMessage = response.Data.Message ?? "获取文件列表失败"
                    };
                }

                // 构建当前路径字符串（用于FullPath）
                var currentPath = string.Empty;
                // Paths[0] is skipped and the remaining names are joined with "/": [root, "docs",
                // "img"] gives "docs/img", while a single-element array leaves the prefix empty.
                if (response.Data.Data.Paths != null && response.Data.Data.Paths.Length > 1)
                {
                    // 跳过根目录，从第二个路径开始构建
                    for (int i = 1; i < response.Data.Data.Paths.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(currentPath))
                        {
                            currentPath += "/";
                        }
                        // Names are used as they are, so a name containing "/" would be
                        // indistinguishable from deeper nesting in the joined path.
                        currentPath += response.Data.Data.Paths[i].FileName;
                    }
                }

                var files = new List<Models.ExtractFileInfo>();
                foreach (var item in response.Data.Data.List)
                {
                    // FullPath prefixes the current path when there is one: "docs/img" plus
                    // "a.png" gives "docs/img/a.png", and with no prefix it is just the name.
                    var file = new Models.ExtractFileInfo
                    {
                        FileName = item.FileName ?? string.Empty,
                        Ico = item.Ico ?? string.Empty,
                        Size = item.Size,
                        FileCategory = item.FileCategory,
                        FullPath = !string.IsNullOrEmpty(currentPath) 
                            ? currentPath + "/" + item.FileName 
                            : item.FileName ?? string.Empty
                    };
                    files.Add(file);
                }

                return new ApiResponse<List<Models.ExtractFileInfo>>
                {
                    Success = true,
                    Data = files
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<List<Models.ExtractFileInfo>>
                {
                    Success = false,
                    ErrorMessage = $"获取文件列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 添加解压文件到网盘
        /// </summary>
        /// <param name="pickCode">压缩包pick_code</param>
        /// <param name="selectedFiles">要添加的文件列表</param>
        /// <param name="destinationPid">目标目录ID</param>
        /// <param name="paths">压缩包内路径</param>
        /// <returns>返回extract_id（任务ID），用于跟踪和查询提取任务的执行状态或结果</returns>
        public async Task<ApiResponse<string>> AddExtractFilesToDiskAsync(string pickCode, List<Models.ExtractFileInfo> selectedFiles, string destinationPid, string paths = "/")
        {
            try
            {
                // The destination is trimmed and an empty paths value becomes "/"; a null
                // destination throws inside the try and is returned as a failure.
                var parameters = new Dictionary<string, string>
                {
                    ["pick_code"] = pickCode,
                    ["to_pid"] = destinationPid.Trim(),
                    ["paths"] = string.IsNullOrEmpty(paths) ? "/" : paths
                };

                // 构建extract_file和extract_dir数组
                var fileIndex = 0;
                var dirIndex = 0;
                // Directories and files get separate counters, so [dir d1, file f1, file f2, dir
                // d2] produces extract_dir[0]=d1, extract_file[0]=f1, extract_file[1]=f2 and
                // extract_dir[1]=d2. Any FileCategory other than 0 counts as a file.
                foreach (var file in selectedFiles)
                {
                    // 注意：这里使用文件名而不是完整路径，因为paths参数已经包含了路径
                    // FileCategory: 0 = 目录, 1 = 文件
                    if (file.FileCategory == 0)
                    {
                        // 目录
                        parameters[$"extract_dir[{dirIndex}]"] = file.FileName;
                        dirIndex++;
                    }
                    else
                    {
                        // 文件（FileCategory != 0 都视为文件）
                        parameters[$"extract_file[{fileIndex}]"] = file.FileName;
                        fileIndex++;
                    }
                }

                // All selected names go out in a single request together with the archive's pick
                // code and target folder.
                var response = await _apiService.PostAsync<Models.AddExtractFilesResponse>(
                    "https://webapi.115.com/files/add_extract_file",
                    parameters);

                if (!response.Success)
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "添加文件到网盘失败"
                    };
                }

                if (!response.Data.State)
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = response.Data.Message ?? "添加文件到网盘失败"
                    };
                }

                // A successful reply without an extract id still succeeds, returning "".
                var extractId = response.Data.Data?.ExtractId ?? "";
                return new ApiResponse<string>
                {
                    Success = true,
                    Data = extractId
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<string>
                {
                    Success = false,
                    ErrorMessage = $"添加文件到网盘失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 删除文件/文件夹（将文件移动到回收站，带进度报告）
        /// </summary>
        public async Task<ApiResponse<bool>> DeleteFilesAsync(List<string> fileIds, IProgress<(int Processed, int Total)>? progress)
        {
            // An empty or null list succeeds at once without a request, unlike the overload
            // without progress.
            if (fileIds == null || fileIds.Count == 0)
            {
                return new ApiResponse<bool> { Success = true, Data = true };
            }

            var total = fileIds.Count;
            var processed = 0;

            try
            {
                var parameters = new Dictionary<string, string>();
                for (int i = 0; i < fileIds.Count; i++)
                {
                    parameters.Add($"fid[{i}]", fileIds[i]);
                }
                parameters.Add("ignore_warn", "0");

                // All ids go in one request, so progress jumps straight from (0, total) to (total,
                // total); if the request throws, only the first report is made.
                progress?.Report((0, total));
                var response = await _apiService.PostFormAsync<JObject>("/rb/delete", parameters);
                processed = total;
                progress?.Report((processed, total));
                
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
        /// 移动文件/文件夹（带进度报告）
        /// </summary>
        public async Task<ApiResponse<bool>> MoveFilesAsync(List<string> fileIds, string targetFolderId, IProgress<(int Processed, int Total)>? progress)
        {
            // Same early success for an empty or null list as the delete overload, with no request
            // made.
            if (fileIds == null || fileIds.Count == 0)
            {
                return new ApiResponse<bool> { Success = true, Data = true };
            }

            var total = fileIds.Count;
            var processed = 0;

            try
            {
                var parameters = new Dictionary<string, string>
                {
                    { "pid", targetFolderId }
                };

                for (int i = 0; i < fileIds.Count; i++)
                {
                    parameters.Add($"fid[{i}]", fileIds[i]);
                }

                // Progress brackets the single move request: (0, total) before it and (total,
                // total) after it, whatever the outcome.
                progress?.Report((0, total));
                var response = await _apiService.PostFormAsync<JObject>("/files/move", parameters);
                processed = total;
                progress?.Report((processed, total));

                return ProcessBoolResponse(response);
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = $"移动文件失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 复制文件/文件夹（带进度报告）
        /// </summary>
        public async Task<ApiResponse<bool>> CopyFilesAsync(List<string> fileIds, string targetFolderId, IProgress<(int Processed, int Total)>? progress)
        {
            // Copy follows the same pattern as the move overload: early success on an empty list,
            // then one request bracketed by two progress reports.
            if (fileIds == null || fileIds.Count == 0)
            {
                return new ApiResponse<bool> { Success = true, Data = true };
            }

            var total = fileIds.Count;
            var processed = 0;

            try
            {
                var parameters = new Dictionary<string, string>
                {
                    { "pid", targetFolderId }
                };

                for (int i = 0; i < fileIds.Count; i++)
                {
                    parameters.Add($"fid[{i}]", fileIds[i]);
                }

                progress?.Report((0, total));
                var response = await _apiService.PostFormAsync<JObject>("/files/copy", parameters);
                processed = total;
                progress?.Report((processed, total));

                return ProcessBoolResponse(response);
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = $"复制文件失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取文件夹完整结构（通过pickcode，递归获取所有文件和子文件夹）
        /// </summary>
        public async Task<ApiResponse<FolderStructure>> GetFolderCompleteStructureAsync(string pickCode, IProgress<int>? progress = null)
        {
            try
            {
                // 先通过搜索API获取文件夹信息
                var searchResponse = await SearchFilesAsync(pickCode, 0, 1);
                // The pick code is used as a search keyword with limit 1, and the first hit is
                // taken as the folder; no check ties that hit's pick code back to the argument.
                if (!searchResponse.Success || searchResponse.Data == null || searchResponse.Data.Count == 0)
                {
                    return new ApiResponse<FolderStructure>
                    {
                        Success = false,
                        ErrorMessage = "无法找到指定的文件夹"
                    };
                }

                var folderInfo = searchResponse.Data[0];
                // A first hit that is a file ends the call with a failure before any listing.
                if (!folderInfo.IsDirectory)
                {
                    return new ApiResponse<FolderStructure>
                    {
                        Success = false,
                        ErrorMessage = "指定的不是文件夹"
                    };
                }

                // The root id comes from the hit's FileId, falling back to CategoryId and then "0"
                // only when those are null.
                var structure = new FolderStructure
                {
                    RootFolderId = folderInfo.FileId ?? folderInfo.CategoryId ?? "0"
                };

                var processedCount = 0;
                // Progress starts at 0 and is later reported only at multiples of 100 processed
                // entries.
                progress?.Report(0);

                // 递归获取文件夹内容
                await RecursivelyGetFolderContentsAsync(structure.RootFolderId, structure, processedCount, progress);

                // The count returned by the recursion is not used, so success is reported even if
                // some folder listings failed and were skipped.
                return new ApiResponse<FolderStructure>
                {
                    Success = true,
                    Data = structure
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<FolderStructure>
                {
                    Success = false,
                    ErrorMessage = $"获取文件夹结构失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 递归获取文件夹内容
        /// </summary>
        /// <param name="folderId">文件夹ID</param>
        /// <param name="structure">文件夹结构对象</param>
        /// <param name="processedCount">已处理数量</param>
        /// <param name="progress">进度报告</param>
        /// <returns>处理后的数量</returns>
        private async Task<int> RecursivelyGetFolderContentsAsync(
            string folderId,
            FolderStructure structure,
            int processedCount,
            IProgress<int>? progress)
        {
            // Pages of 1000 entries are read until one comes back shorter than 1000, empty or
            // failed.
            var offset = 0;
            var hasMore = true;

            while (hasMore)
            {
                // Each page goes through GetFileListAsync, so every request is timed by the
                // performance monitor and parsed by ParseFileNode.
                var response = await GetFileListAsync(folderId, offset, 1000);
                
                if (!response.Success || response.Data == null)
                {
                    // A failed page ends this folder's walk silently, keeping whatever was already
                    // collected in the shared structure.
                    break;
                }

                var files = response.Data.Files;
                if (files.Count == 0)
                {
                    break;
                }

                foreach (var file in files)
                {
                    // The walk is depth-first: a subfolder's whole subtree is collected before the
                    // next entry on this page.
                    if (file.IsDirectory)
                    {
                        structure.AllDirectories.Add(file);
                        
                        // 递归处理子文件夹
                        // 文件夹的id是cid（FileId），如果FileId为空则使用CategoryId
                        var subFolderId = file.FileId ?? file.CategoryId ?? "0";
                        // The running count is threaded through the recursion and returned, so
                        // descendants are counted before the folder itself.
                        processedCount = await RecursivelyGetFolderContentsAsync(subFolderId, structure, processedCount, progress);
                    }
                    else
                    {
                        structure.AllFiles.Add(file);
                        // Only files add to TotalSize; directories are recorded in AllDirectories
                        // but add nothing to the size.
                        structure.TotalSize += file.FileSize;
                    }

                    processedCount++;
                    // Progress fires only when the count lands exactly on a multiple of 100 at
                    // this increment; counts reached inside a nested call are reported there.
                    if (processedCount % 100 == 0)
                    {
                        progress?.Report(processedCount);
                    }
                }

                offset += 1000;
                // Example: 2,300 entries read as pages of 1000, 1000 and 300, and stops after the
                // short third page; exactly 2,000 needs a third request that returns empty and
                // exits through the break above.
                hasMore = files.Count >= 1000;
            }

            return processedCount;
        }

        /// <summary>
        /// 获取文件夹总大小（通过pickcode）
        /// </summary>
        public async Task<ApiResponse<(long totalSize, int totalFileCount)>> GetFolderSizeAsync(string folderId)
        {
            try
            {
                // The folder id is passed on as the search keyword of
                // GetFolderCompleteStructureAsync, so sizing depends on that search finding the
                // folder.
                var structureResponse = await GetFolderCompleteStructureAsync(folderId);
                if (!structureResponse.Success || structureResponse.Data == null)
                {
                    return new ApiResponse<(long, int)>
                    {
                        Success = false,
                        ErrorMessage = structureResponse.ErrorMessage
                    };
                }

                return new ApiResponse<(long, int)>
                {
                    Success = true,
                    Data = (
                        structureResponse.Data.TotalSize,
                        structureResponse.Data.TotalFileCount
                    )
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<(long, int)>
                {
                    Success = false,
                    ErrorMessage = $"获取文件夹大小失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取文件列表（带路径导航信息）
        /// </summary>
        /// <param name="folderId">文件夹ID</param>
        /// <param name="offset">偏移量</param>
        /// <param name="limit">限制数量</param>
        /// <param name="sortField">排序字段</param>
        /// <param name="ascending">是否升序</param>
        /// <returns>文件列表和路径导航</returns>
        public async Task<ApiResponse<(List<FileNode> files, List<FileNode> path, int totalCount)>> GetFileListWithPathAsync(
            string folderId = "0",
            int offset = 0,
            int limit = 115,
            string sortField = "user_utime",
            bool ascending = false)
        {
            try
            {
                // The file list is fetched first; if it fails, no path lookup is made and its
                // error is returned.
                var filesResponse = await GetFileListAsync(folderId, offset, limit, sortField, ascending);
                if (!filesResponse.Success || filesResponse.Data == null)
                {
                    return new ApiResponse<(List<FileNode>, List<FileNode>, int)>
                    {
                        Success = false,
                        ErrorMessage = filesResponse.ErrorMessage
                    };
                }

                // 构建完整的路径导航
                var pathNodes = new List<FileNode>();
                
                // Breadcrumbs are built only below the root; for the root, pathNodes stays empty
                // until the root node is added.
                if (folderId != "0")
                {
                    // 直接查询文件夹信息构建路径
                    pathNodes = await BuildPathNodesAsync(folderId);
                }

                // 添加根目录节点（根目录CID是"0"）
                pathNodes.Insert(0, new FileNode 
                { 
                    FileId = "0", 
                    CategoryId = "0", 
                    FileName = "根目录", 
                    IsDirectory = true 
                });

                // The root node is always inserted at index 0, so a folder C under B under A
                // yields [root, A, B, C].
                return new ApiResponse<(List<FileNode>, List<FileNode>, int)>
                {
                    Success = true,
                    Data = (filesResponse.Data.Files, pathNodes, filesResponse.Data.TotalCount)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<(List<FileNode>, List<FileNode>, int)>
                {
                    Success = false,
                    ErrorMessage = $"获取文件列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 构建路径节点列表
        /// </summary>
        private async Task<List<FileNode>> BuildPathNodesAsync(string folderId)
        {
            // Nodes are collected from the leaf upwards and inserted at the front, so the list
            // ends up ordered from the top-most ancestor to the folder itself.
            var pathNodes = new List<FileNode>();
            var currentId = folderId;
            // Remembering visited ids stops the walk if a parent chain leads back to an id already
            // seen.
            var visitedIds = new HashSet<string>();

            // 向上追溯获取所有父级文件夹
            while (currentId != "0" && !string.IsNullOrEmpty(currentId))
            {
                // 防止循环引用
                if (visitedIds.Contains(currentId))
                {
                    // The walk stops at root "0", an empty id, a repeated id or a failed lookup,
                    // keeping the nodes gathered so far.
                    break;
                }
                visitedIds.Add(currentId);

                // 获取当前文件夹信息
                var folderInfo = await GetFolderInfoByIdAsync(currentId);
                if (folderInfo == null)
                {
                    break;
                }

                pathNodes.Insert(0, folderInfo);
                // The next id comes from the node's ParentId, which GetFileInfoAsync sets from the
                // last "paths" entry, or "0".
                currentId = folderInfo.ParentId;
                
                // 限制最大深度，防止异常情况
                if (pathNodes.Count >= 20)
                {
                    // At most 20 nodes are collected, so a deeper folder shows only its nearest 20
                    // ancestors including itself.
                    break;
                }
            }

            return pathNodes;
        }

        /// <summary>
        /// 根据文件夹ID获取文件夹信息
        /// </summary>
        private async Task<FileNode?> GetFolderInfoByIdAsync(string folderId)
        {
            try
            {
                // 方法1：在目标文件夹中取一个文件，再到其父级列表中查找目标文件夹
                var searchResponse = await GetFileListAsync(folderId, 0, 1);
                // The first step lists one entry of the folder; an empty folder or a failed list
                // goes straight to the info call below.
                if (searchResponse.Success && searchResponse.Data != null && searchResponse.Data.Files.Count > 0)
                {
                    // 如果在目标文件夹中能找到文件，说明文件夹ID有效
                    // 现在我们需要找到这个文件夹本身的信息
                    var firstFile = searchResponse.Data.Files[0];
                    if (!string.IsNullOrEmpty(firstFile.ParentId))
                    {
                        // Up to 1000 entries of the folder named by that entry's ParentId are
                        // listed, and a directory is searched for whose FileId or CategoryId
                        // equals the requested id.
                        var parentResponse = await GetFileListAsync(firstFile.ParentId, 0, 1000);
                        if (parentResponse.Success && parentResponse.Data != null)
                        {
                            // 在父文件夹中找到目标文件夹
                            var folderNode = parentResponse.Data.Files.FirstOrDefault(f => 
                                f.IsDirectory && (f.FileId == folderId || f.CategoryId == folderId));
                            if (folderNode != null)
                            {
                                return folderNode;
                            }
                        }
                    }
                }

                // 方法2：尝试使用/category/get接口（如果之前的方法失败）
                var response = await GetFileInfoAsync(folderId);
                // The fallback uses GetFileInfoAsync, which itself tries the id as a folder id and
                // then as a file id.
                if (response.Success && response.Data != null)
                {
                    return response.Data;
                }

                return null;
            }
            catch (Exception)
            {
                // Any exception returns null, which BuildPathNodesAsync treats as the end of the
                // path.
                return null;
            }
        }

        /// <summary>
        /// 获取用户隐藏模式设置
        /// </summary>
        /// <returns>隐藏模式设置（safe_pwd和show）</returns>
        public async Task<ApiResponse<(string safePwd, int show)>> GetUserHiddenModeSettingAsync()
        {
            try
            {
                // The setting is read with no parameters, and both values sit under the reply's
                // "data" object.
                var response = await _apiService.GetAsync<JObject>("/user/setting");

                // Success depends only on transport and the presence of "data"; the reply's state
                // field is not checked here.
                if (response.Success && response.Data != null)
                {
                    var data = response.Data["data"];
                    if (data != null)
                    {
                        var safePwd = data["safe_pwd"]?.Value<string>() ?? "";
                        var show = data["show"]?.Value<int>() ?? 0;

                        return new ApiResponse<(string, int)>
                        {
                            Success = true,
                            Data = (safePwd, show)
                        };
                    }
                }

                // A missing "data" falls through to this failure, with the server's "error" or a
                // fixed message.
                return new ApiResponse<(string, int)>
                {
                    Success = false,
                    ErrorMessage = response.Data?["error"]?.Value<string>() ?? "获取隐藏模式设置失败"
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<(string, int)>
                {
                    Success = false,
                    ErrorMessage = $"获取隐藏模式设置失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 验证密码并获取token
        /// </summary>
        /// <param name="password">隐藏模式密码</param>
        /// <returns>token</returns>
        public async Task<ApiResponse<string>> VerifySecurityPasswordAsync(string password)
        {
            try
            {
                var parameters = new Dictionary<string, string>
                {
                    { "safe_pwd", password }
                };

                // The plain password is posted as safe_pwd; the token returned on success is what
                // SwitchHiddenModeAsync and CheckHiddenModeStatusAsync later send in that same
                // field.
                var response = await _apiService.PostFormAsync<JObject>("/user/check_safe_pwd", parameters);

                if (response.Success && response.Data != null)
                {
                    var state = response.Data["state"]?.Value<int>();
                    // Only an integer state of 1 counts; the token may still be "" when the reply
                    // has no data.token.
                    if (state == 1)
                    {
                        var token = response.Data["data"]?["token"]?.Value<string>() ?? "";
                        return new ApiResponse<string>
                        {
                            Success = true,
                            Data = token
                        };
                    }
                }

                return new ApiResponse<string>
                {
                    Success = false,
                    ErrorMessage = response.Data?["error"]?.Value<string>() ?? "密码验证失败"
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<string>
                {
                    Success = false,
                    ErrorMessage = $"密码验证失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 切换隐藏模式
        /// </summary>
        /// <param name="enable">true开启，false关闭</param>
        /// <param name="token">验证token</param>
        /// <returns>切换结果</returns>
        public async Task<ApiResponse<bool>> SwitchHiddenModeAsync(bool enable, string token)
        {
            try
            {
                // The token from VerifySecurityPasswordAsync goes in safe_pwd, so verification has
                // to run first; hidden is "1" to enable and "0" to disable.
                var parameters = new Dictionary<string, string>
                {
                    { "hidden", enable ? "1" : "0" },
                    { "safe_pwd", token }
                };

                var response = await _apiService.PostFormAsync<JObject>("/user/hidden", parameters);

                return ProcessBoolResponse(response);
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = $"切换隐藏模式失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 检查隐藏模式状态
        /// </summary>
        /// <param name="token">验证token</param>
        /// <returns>检查结果（true表示data.show为0）</returns>
        public async Task<ApiResponse<bool>> CheckHiddenModeStatusAsync(string token)
        {
            try
            {
                var parameters = new Dictionary<string, string>
                {
                    { "safe_pwd", token }
                };

                // The status is read with GET on the same path that SwitchHiddenModeAsync posts
                // to, passing the same token.
                var response = await _apiService.GetAsync<JObject>("/user/hidden", parameters);

                if (response.Success && response.Data != null)
                {
                    var state = response.Data["state"]?.Value<int>();
                    if (state == 1)
                    {
                        // 检查show是否为0
                        var show = response.Data["data"]?["show"]?.Value<int>();
                        // Data is true only when data.show is exactly 0; a missing show gives null
                        // and therefore false, while still reporting success.
                        return new ApiResponse<bool>
                        {
                            Success = true,
                            Data = show == 0
                        };
                    }
                }

                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = response.Data?["error"]?.Value<string>() ?? "检查隐藏模式状态失败"
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = $"检查隐藏模式状态失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 切换文件/文件夹隐藏状态
        /// </summary>
        /// <param name="fileIds">文件/文件夹ID列表</param>
        /// <param name="hidden">true设置为隐藏，false取消隐藏</param>
        /// <returns>切换结果</returns>
        public async Task<ApiResponse<bool>> SwitchFileHiddenStatusAsync(List<string> fileIds, bool hidden)
        {
            try
            {
                // Ids are joined with commas into a single fid field, so ["1","2"] becomes "1,2"
                // and an empty list sends an empty string.
                var parameters = new Dictionary<string, string>
                {
                    { "hidden", hidden ? "1" : "0" },
                    { "fid", string.Join(",", fileIds) }
                };

                var response = await _apiService.PostFormAsync<JObject>("/files/hiddenfiles", parameters);

                return ProcessBoolResponse(response);
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = $"切换文件隐藏状态失败: {ex.Message}"
                };
            }
        }
    }
}
