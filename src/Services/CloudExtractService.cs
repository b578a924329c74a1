/*
 * Drives archive extraction for files in the cloud drive. It decides by extension whether a file
 * counts as an archive and opens the decompress dialog owned by the main window. It also wraps the
 * remote extraction endpoints: pushing a task, polling its status, listing the archive's entries,
 * and copying chosen entries into a folder. Each endpoint is keyed by the file's pick code and
 * sent through the injected IApiService. Every API method catches its own exceptions and reports
 * failure as an ApiResponse with Success false and a message, keeping transport errors apart from
 * replies whose state flag is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using Talrovik.Views;
using Newtonsoft.Json.Linq;

namespace Talrovik.Services
{
    /// <summary>
    /// 云解压服务实现
    /// </summary>
    public class CloudExtractService : ICloudExtractService
    {
        /// <summary>
        /// The single gateway for every HTTP call here; supplied by the constructor and never
        /// replaced.
        /// </summary>
        private readonly IApiService _apiService;

        public CloudExtractService(IApiService apiService)
        {
            _apiService = apiService;
        }

        // 支持的压缩文件扩展名
        private static readonly string[] CompressedExtensions = new[]
        {
            "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "iso"
        };

        // 云解压支持的格式
        private static readonly string[] CloudExtractSupportedExtensions = new[] { "zip", "rar" };

        /// <summary>
        /// 检查文件是否为压缩文件
        /// </summary>
        public bool IsCompressedFile(FileNode fileNode)
        {
            // Directories never count, whatever their name.
            if (fileNode.IsDirectory)
                return false;

            // Only the last extension counts and case is ignored, e.g. "Backup.TAR.GZ" gives
            // ".GZ", then "gz", which is in the list. A name without a dot gives an empty string
            // and is rejected.
            string ext = System.IO.Path.GetExtension(fileNode.FileName).ToLowerInvariant().TrimStart('.');
            return CompressedExtensions.Contains(ext);
        }

        /// <summary>
        /// 检查文件是否支持云解压缩
        /// </summary>
        public bool SupportsCloudExtract(FileNode fileNode)
        {
            if (fileNode.IsDirectory)
                return false;

            string ext = System.IO.Path.GetExtension(fileNode.FileName).ToLowerInvariant().TrimStart('.');
            // Narrower than IsCompressedFile: only zip and rar pass, so a .7z file is an archive
            // there but not cloud-extractable here.
            return CloudExtractSupportedExtensions.Contains(ext);
        }

        /// <summary>
        /// 开始解压流程
        /// </summary>
        public async Task StartExtractProcessAsync(FileNode fileNode)
        {
            // Gated by the broader archive list rather than SupportsCloudExtract, so every listed
            // archive type reaches the dialog. Files without a pick code stop here, because every
            // API call below is keyed by it.
            if (!IsCompressedFile(fileNode))
                return;

            if (string.IsNullOrEmpty(fileNode.PickCode))
            {
                return;
            }

            // 显示解压对话框
            await ShowDecompressDialogAsync(fileNode);
        }

        /// <summary>
        /// 显示解压对话框
        /// </summary>
        private async Task ShowDecompressDialogAsync(FileNode fileNode)
        {
            // Any exception from building or showing the dialog is swallowed, so
            // StartExtractProcessAsync completes normally either way.
            try
            {
                // The dialog needs an owner window; outside a classic desktop lifetime, or before
                // a main window exists, nothing is shown.
                var mainWindow = GetMainWindow();
                if (mainWindow == null)
                    return;

                // The view model comes from the app's service container; if it yields none, the
                // dialog is skipped.
                DecompressDialogViewModel? viewModel = App.GetService<DecompressDialogViewModel>();

                if (viewModel == null)
                    return;

                // 创建并显示对话框
                var dialog = new DecompressDialog();
                // Initialization is awaited first, so the dialog opens with the file and view
                // model already loaded; ShowDialog then completes only when the dialog closes.
                await dialog.InitializeAsync(fileNode, viewModel);
                await dialog.ShowDialog(mainWindow);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取主窗口
        /// </summary>
        private Avalonia.Controls.Window? GetMainWindow()
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                return desktop.MainWindow;
            }
            return null;
        }

        /// <summary>
        /// 推送解压任务
        /// </summary>
        public async Task<ApiResponse<ExtractStatus>> PushExtractTaskAsync(string pickCode, string? password = null)
        {
            try
            {
                var parameters = new Dictionary<string, string>
                {
                    {"pick_code", pickCode}
                };

                // The secret field is added only for a non-empty password, so an archive without
                // one is pushed with just pick_code.
                if (!string.IsNullOrEmpty(password))
                {
                    parameters["secret"] = password;
                }

                var response = await _apiService.PostFormAsync<PushExtractResponse>("https://webapi.115.com/files/push_extract", parameters);

                // A transport-level failure keeps the message from IApiService, with a fallback
                // text.
                if (!response.Success)
                {
                    return new ApiResponse<ExtractStatus>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "推送解压任务失败"
                    };
                }

                // The request got through but the server refused it or sent no data; the server's
                // own message is passed on.
                if (!response.Data.State || response.Data.Data == null)
                {
                    return new ApiResponse<ExtractStatus>
                    {
                        Success = false,
                        ErrorMessage = response.Data.Message ?? "推送解压任务失败"
                    };
                }

                // The numeric unzip status is cast straight to ExtractStatus; C# accepts any
                // integer in such a cast, so an unlisted value passes through as a bare number.
                var extractStatus = (ExtractStatus)response.Data.Data.UnzipStatus;

                return new ApiResponse<ExtractStatus>
                {
                    Success = true,
                    Data = extractStatus
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<ExtractStatus>
                {
                    Success = false,
                    ErrorMessage = $"推送解压任务失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 检查解压任务状态
        /// </summary>
        public async Task<ApiResponse<(ExtractStatus Status, int Progress)>> CheckExtractStatusAsync(string pickCode)
        {
            try
            {
                // Uses the same endpoint path as the push, read by GET, with the pick code escaped
                // into the query string.
                string url = $"https://webapi.115.com/files/push_extract?pick_code={Uri.EscapeDataString(pickCode)}";
                var response = await _apiService.GetAsync<CheckExtractStatusResponse>(url, null);

                if (!response.Success)
                {
                    return new ApiResponse<(ExtractStatus, int)>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "检查解压状态失败"
                    };
                }

                // Both the state flag and the nested extract-status object must be present; a
                // missing level counts as failure instead of throwing.
                if (!response.Data.State || response.Data.Data?.ExtractStatus == null)
                {
                    return new ApiResponse<(ExtractStatus, int)>
                    {
                        Success = false,
                        ErrorMessage = response.Data.Message ?? "检查解压状态失败"
                    };
                }

                var statusInfo = response.Data.Data.ExtractStatus;
                var extractStatus = (ExtractStatus)statusInfo.UnzipStatus;
                // Returned together with the status, so a poller can show progress until the
                // status changes.
                int progress = statusInfo.Progress;

                return new ApiResponse<(ExtractStatus, int)>
                {
                    Success = true,
                    Data = (extractStatus, progress)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<(ExtractStatus, int)>
                {
                    Success = false,
                    ErrorMessage = $"检查解压状态失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取文件列表
        /// </summary>
        public async Task<ApiResponse<List<ExtractFileInfo>>> GetExtractFileListAsync(string pickCode)
        {
            try
            {
                int pageSize = 100;
                // One request with page_count=100 is sent and no further pages are fetched, so the
                // result holds only the entries of that one reply.
                string url = $"https://webapi.115.com/files/extract_info?pick_code={Uri.EscapeDataString(pickCode)}&page_count={pageSize}";

                var response = await _apiService.GetAsync<GetExtractFileListResponse>(url, null);

                if (!response.Success)
                {
                    return new ApiResponse<List<ExtractFileInfo>>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "获取文件列表失败"
                    };
                }

                // A false state or a missing list is a failure; an empty list passes and gives an
                // empty result.
                if (!response.Data.State || response.Data.Data?.List == null)
                {
                    return new ApiResponse<List<ExtractFileInfo>>
                    {
                        Success = false,
                        ErrorMessage = response.Data.Message ?? "获取文件列表失败"
                    };
                }

                var extractData = response.Data.Data;

                if (extractData.List != null)
                {
                    // Each reply entry is copied into a fresh ExtractFileInfo. Null names and
                    // icons become empty strings, and FullPath is prefixed with the folder the
                    // reply describes.
                    var filteredItems = new List<ExtractFileInfo>();
                    
                    // 构建当前路径（从paths数组中提取）
                    string currentPath = BuildCurrentPath(extractData.Paths);

                    // 遍历原始文件列表并创建新的数据项
                    foreach (var oldItem in extractData.List)
                    {
                        // With paths [root, "docs", "img"] the prefix is "docs/img", so entry
                        // "a.png" gets "docs/img/a.png"; at the archive root the prefix is empty
                        // and FullPath is just the name.
                        var fileItem = new ExtractFileInfo
                        {
                            FileName = oldItem.FileName ?? string.Empty,
                            Ico = oldItem.Ico ?? string.Empty,
                            Size = oldItem.Size,
                            FileCategory = oldItem.FileCategory,
                            FullPath = !string.IsNullOrEmpty(currentPath) 
                                ? $"{currentPath}/{oldItem.FileName}" 
                                : oldItem.FileName ?? string.Empty
                        };

                        filteredItems.Add(fileItem);
                    }

                    return new ApiResponse<List<ExtractFileInfo>>
                    {
                        Success = true,
                        Data = filteredItems
                    };
                }
                else
                {
                    return new ApiResponse<List<ExtractFileInfo>>
                    {
                        Success = false,
                        ErrorMessage = "获取文件列表失败：返回数据为空"
                    };
                }
            }
            catch (Exception ex)
            {
                return new ApiResponse<List<ExtractFileInfo>>
                {
                    Success = false,
                    ErrorMessage = $"获取文件列表失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 提取文件到网盘
        /// </summary>
        public async Task<ApiResponse<bool>> AddExtractFilesToDiskAsync(string pickCode, List<ExtractFileInfo> selectedFiles, string destinationPid, string paths = "/")
        {
            try
            {
                // to_pid is trimmed of surrounding whitespace, and an empty paths value falls back
                // to "/", the archive root.
                var payload = new Dictionary<string, string>
                {
                    { "pick_code", pickCode },
                    { "to_pid", destinationPid.Trim() },
                    { "paths", string.IsNullOrEmpty(paths) ? "/" : paths }
                };

                // 添加选中的文件
                // 文件 → extract_file 要传文件名  文件夹 → extract_dir 传文件夹名
                int fileIndex = 0;
                // Files and folders keep separate counters, so both index lists start at 0: a
                // folder "x" and files "a", "b" become extract_dir[0]=x, extract_file[0]=a,
                // extract_file[1]=b.
                int dirIndex = 0;
                foreach (var file in selectedFiles)
                {
                    // FileCategory 0 marks a folder; any other value is sent as a file.
                    if (file.FileCategory == 0) // 文件夹
                    {
                        payload[$"extract_dir[{dirIndex}]"] = file.FileName;
                        dirIndex++;
                    }
                    else // 文件
                    {
                        payload[$"extract_file[{fileIndex}]"] = file.FileName;
                        fileIndex++;
                    }
                }

                // The reply is read as a raw JObject rather than a typed response, so its fields
                // are looked up by name below.
                var response = await _apiService.PostFormAsync<JObject>("https://webapi.115.com/files/add_extract_file", payload);

                if (!response.Success)
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "提取文件失败"
                    };
                }

                // 检查响应中的 state 字段
                var result = response.Data;
                // A missing or null state field counts as false, so an unexpected reply is
                // reported as a failure with the server's message or a fallback text.
                bool state = result["state"]?.ToObject<bool>() ?? false;
                if (!state)
                {
                    string? message = result["message"]?.ToObject<string>() ?? "提取文件失败";
                    string? code = result["code"]?.ToObject<string>();

                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = message
                    };
                }

                var data = result["data"];
                if (data != null && data.Type == JTokenType.Object)
                {
                    string? extractId = data["extract_id"]?.ToObject<string>();
                }

                // Success carries only true; nothing from the reply's data is returned to the
                // caller.
                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// 从paths数组中构建当前路径
        /// </summary>
        private string BuildCurrentPath(PathItem[]? paths)
        {
            // No paths gives an empty prefix, which GetExtractFileListAsync treats as the archive
            // root.
            if (paths == null || paths.Length == 0)
                return string.Empty;

            var pathParts = new List<string>();
            // 跳过第一个元素（根目录标识）
            for (int i = 1; i < paths.Length; i++)
            {
                // Index 0 is the root marker and is skipped. Empty names are dropped too, so no
                // doubled "/" appears in the result.
                if (!string.IsNullOrEmpty(paths[i].FileName))
                {
                    pathParts.Add(paths[i].FileName);
                }
            }

            // Joined without a leading or trailing slash, e.g. "docs/img", so callers add the
            // separator themselves.
            return string.Join("/", pathParts);
        }
    }
}
