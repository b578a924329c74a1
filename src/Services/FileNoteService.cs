using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;
using Newtonsoft.Json.Linq;
namespace Talrovik.Services
{
    /// <summary>
    /// Service for managing file notes/remarks in 115 Cloud.
    /// </summary>
    public class FileNoteService : IFileNoteService
    {
        private readonly IApiService _apiService;
        private readonly IFileService _fileService;
        /// <summary>
        /// Initializes a new instance of the <see cref="FileNoteService"/> class.
        /// </summary>
        /// <param name="apiService">API service for network requests.</param>
        /// <param name="fileService">File service for file operations.</param>
        public FileNoteService(IApiService apiService, IFileService fileService)
        {
            _apiService = apiService;
            _fileService = fileService;
        }
        /// <summary>
        /// Asynchronously retrieves the note/remark for a specified file or folder.
        /// </summary>
        /// <param name="fileId">The file or folder ID.</param>
        /// <returns>A task that represents the asynchronous operation, containing the note with success/failure status.</returns>
        public async Task<ApiResponse<string>> GetFileNoteAsync(string fileId)
        {
            // Empty or whitespace IDs are rejected before any network call.
            if (string.IsNullOrWhiteSpace(fileId))
            {
                return new ApiResponse<string>
                {
                    Success = false,
                    ErrorMessage = "文件ID不能为空"
                };
            }
            try
            {
                var parameters = new Dictionary<string, string> { { "fid", fileId } };
                var response = await _apiService.GetAsync<JObject>("/category/get", parameters);
                // Transport-level failure: prefer the API layer's message, else a generic one.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "获取文件属性失败"
                    };
                }
                // The server reports logical failure in its "state" field even when the HTTP call
                // succeeded; a missing field counts as failure.
                var state = response.Data["state"]?.Value<bool>() ?? false;
                if (!state)
                {
                    var error = response.Data["error"]?.Value<string>() ?? "获取文件属性失败";
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = error
                    };
                }
                // A file with no note yields success with an empty string, not an error.
                var note = response.Data["desc"]?.Value<string>() ?? string.Empty;
                return new ApiResponse<string>
                {
                    Success = true,
                    Data = note
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<string>
                {
                    Success = false,
                    ErrorMessage = $"获取备注异常: {ex.Message}"
                };
            }
        }
        /// <summary>
        /// Asynchronously sets or updates the note/remark for a specified file or folder.
        /// </summary>
        /// <param name="fileId">The file or folder ID.</param>
        /// <param name="note">The note content (max 500 characters).</param>
        /// <returns>A task that represents the asynchronous operation, containing success/failure status.</returns>
        public async Task<ApiResponse<bool>> SetFileNoteAsync(string fileId, string note)
        {
            if (string.IsNullOrWhiteSpace(fileId))
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "文件ID不能为空"
                };
            }
            // Null is treated as an empty note, which clears the remark.
            note = note ?? string.Empty;
            // Length counts UTF-16 code units, so a character outside the basic plane counts as
            // two toward the 500 limit.
            if (note.Length > 500)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "备注内容不能超过500字"
                };
            }
            try
            {
                var formData = new Dictionary<string, string>
                {
                    { "fid", fileId },
                    { "file_desc", note }
                };
                var response = await _apiService.PostFormAsync<JObject>("/files/edit", formData);
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "设置备注失败"
                    };
                }
                var state = response.Data["state"]?.Value<bool>() ?? false;
                if (!state)
                {
                    var error = response.Data["error"]?.Value<string>() ?? "设置备注失败";
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = error
                    };
                }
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
                    ErrorMessage = $"设置备注异常: {ex.Message}"
                };
            }
        }
        /// <summary>
        /// Asynchronously deletes the note/remark for a specified file or folder.
        /// </summary>
        /// <param name="fileId">The file or folder ID.</param>
        /// <returns>A task that represents the asynchronous operation, containing success/failure status.</returns>
        public async Task<ApiResponse<bool>> DeleteFileNoteAsync(string fileId)
        {
            // Deleting is the same request as saving an empty note, so it shares
            // SetFileNoteAsync's validation and errors.
            return await SetFileNoteAsync(fileId, string.Empty);
        }
        /// <summary>
        /// Asynchronously searches for files that have notes/remarks.
        /// Note: This implementation searches for files with non-empty notes using a keyword filter.
        /// </summary>
        /// <param name="keyword">Optional search keyword.</param>
        /// <returns>A task that represents the asynchronous operation, containing the list of files with notes.</returns>
        public async Task<ApiResponse<List<FileNode>>> SearchFilesWithNotesAsync(string keyword = null)
        {
            try
            {
                // Without a keyword there is no search to filter, so the method fails rather than
                // listing every noted file.
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    // Only the first 100 matches starting at offset 0 are checked; noted files
                    // beyond that are not returned.
                    var searchResult = await _fileService.SearchFilesAsync(keyword, 0, 100);
                    if (!searchResult.Success || searchResult.Data == null)
                    {
                        return new ApiResponse<List<FileNode>>
                        {
                            Success = false,
                            ErrorMessage = searchResult.ErrorMessage ?? "搜索失败"
                        };
                    }
                    var filesWithNotes = new List<FileNode>();
                    foreach (var file in searchResult.Data)
                    {
                        // Files whose remark is empty or whitespace are dropped.
                        if (!string.IsNullOrWhiteSpace(file.Remarks))
                        {
                            filesWithNotes.Add(file);
                        }
                    }
                    return new ApiResponse<List<FileNode>>
                    {
                        Success = true,
                        Data = filesWithNotes
                    };
                }

                return new ApiResponse<List<FileNode>>
                {
                    Success = false,
                    ErrorMessage = "请提供搜索关键词"
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<List<FileNode>>
                {
                    Success = false,
                    ErrorMessage = $"搜索异常: {ex.Message}"
                };
            }
        }
        /// <summary>
        /// Asynchronously retrieves notes for multiple files (batch operation).
        /// </summary>
        /// <param name="fileIds">List of file IDs.</param>
        /// <returns>A task that represents the asynchronous operation, containing a dictionary of file IDs and their notes.</returns>
        public async Task<ApiResponse<Dictionary<string, string>>> GetFileNotesAsync(List<string> fileIds)
        {
            // Null or empty input is a success with an empty map, not an error.
            if (fileIds == null || fileIds.Count == 0)
            {
                return new ApiResponse<Dictionary<string, string>>
                {
                    Success = true,
                    Data = new Dictionary<string, string>()
                };
            }
            try
            {
                var notes = new Dictionary<string, string>();
                // Requests run one after another, one round trip per ID; a duplicate ID is fetched
                // again and writes the same key.
                foreach (var fileId in fileIds)
                {
                    var response = await GetFileNoteAsync(fileId);
                    // Files that fail or have no note are left out silently, so the result can be
                    // smaller than the input and still report success.
                    if (response.Success && !string.IsNullOrWhiteSpace(response.Data))
                    {
                        notes[fileId] = response.Data;
                    }
                }
                return new ApiResponse<Dictionary<string, string>>
                {
                    Success = true,
                    Data = notes
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<Dictionary<string, string>>
                {
                    Success = false,
                    ErrorMessage = $"批量获取备注异常: {ex.Message}"
                };
            }
        }
    }
}
