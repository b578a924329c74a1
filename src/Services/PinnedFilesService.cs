/*
 * Keeps the set of pinned file ids in memory, mirrored to a settings entry as a JSON array. A
 * file's pinned state is changed through a form POST to /files/top. The constructor starts loading
 * the saved set without awaiting it, so reads made before that load finishes see the initial empty
 * set. Pin and unpin change the local set and save it only after the server reports success, while
 * the query methods answer from memory.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Talrovik.Services;

/// <summary>
/// 置顶文件服务实现
/// </summary>
public class PinnedFilesService : IPinnedFilesService
{
    private readonly ISettingsService _settingsService;
    private readonly IApiService _apiService;
    private const string PinnedFilesKey = "PinnedFiles";
    /// <summary>
    /// Replaced wholesale when loading and changed in place by pin and unpin.
    /// </summary>
    private HashSet<string> _pinnedFileIds = new();

    public PinnedFilesService(ISettingsService settingsService, IApiService apiService)
    {
        _settingsService = settingsService;
        _apiService = apiService;
        
        // 初始化时加载置顶文件列表
        _ = LoadPinnedFilesAsync();
    }

    /// <summary>
    /// 加载置顶文件列表
    /// </summary>
    private async Task LoadPinnedFilesAsync()
    {
        try
        {
            var json = await _settingsService.GetSettingAsync<string>(PinnedFilesKey);
            if (!string.IsNullOrEmpty(json))
            {
                // A null result, such as from the JSON literal null, falls back to an empty set; a
                // parse failure is caught below and also leaves an empty set.
                _pinnedFileIds = JsonSerializer.Deserialize<HashSet<string>>(json) ?? new HashSet<string>();
            }
        }
        catch (Exception)
        {
            _pinnedFileIds = new HashSet<string>();
        }
    }

    /// <summary>
    /// 获取所有置顶文件ID
    /// </summary>
    public async Task<HashSet<string>> GetPinnedFileIdsAsync()
    {
        // Returns a copy so callers cannot change the service's own set. Task.FromResult means the
        // method completes synchronously.
        return await Task.FromResult(new HashSet<string>(_pinnedFileIds));
    }

    /// <summary>
    /// 置顶文件
    /// </summary>
    public async Task PinFileAsync(string fileId)
    {
        try
        {
            var form = new Dictionary<string, string>
            {
                { "file_id", fileId },
                { "top", "1" }
            };

            var response = await _apiService.PostFormAsync<Newtonsoft.Json.Linq.JObject>("/files/top", form);
            if (response.Success && response.Data != null)
            {
                // A missing state field counts as failure, so the local set changes only when the
                // server explicitly returns true.
                bool state = response.Data["state"]?.Value<bool>() ?? false;
                if (state)
                {
                    _pinnedFileIds.Add(fileId);
                    // SaveAsync swallows its own errors, so a pin that succeeded on the server
                    // stays successful even if saving the set fails.
                    await SaveAsync();
                }
                else
                {
                    var error = response.Data["error"]?.Value<string>() ?? "置顶失败";
                    throw new Exception(error);
                }
            }
            else
            {
                // A failed request, or a response with no data, surfaces as an exception carrying
                // the service's error message or a default text.
                throw new Exception(response.ErrorMessage ?? "置顶失败");
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 取消置顶文件
    /// </summary>
    public async Task UnpinFileAsync(string fileId)
    {
        try
        {
            var form = new Dictionary<string, string>
            {
                { "file_id", fileId },
                { "top", "0" }
            };

            var response = await _apiService.PostFormAsync<Newtonsoft.Json.Linq.JObject>("/files/top", form);
            if (response.Success && response.Data != null)
            {
                bool state = response.Data["state"]?.Value<bool>() ?? false;
                if (state)
                {
                    // Removing an id that is not in the set does nothing, so unpinning a file the
                    // local set never held still succeeds once the server confirms.
                    _pinnedFileIds.Remove(fileId);
                    await SaveAsync();
                }
                else
                {
                    var error = response.Data["error"]?.Value<string>() ?? "取消置顶失败";
                    throw new Exception(error);
                }
            }
            else
            {
                throw new Exception(response.ErrorMessage ?? "取消置顶失败");
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 检查文件是否已置顶
    /// </summary>
    public async Task<bool> IsFilePinnedAsync(string fileId)
    {
        return await Task.FromResult(_pinnedFileIds.Contains(fileId));
    }

    /// <summary>
    /// 保存置顶文件列表到本地
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            // System.Text.Json writes the HashSet as a plain JSON array of strings, the same form
            // that LoadPinnedFilesAsync reads back.
            var json = JsonSerializer.Serialize(_pinnedFileIds);
            await _settingsService.SaveSettingAsync(PinnedFilesKey, json);
        }
        catch (Exception)
        {
        }
    }
}
