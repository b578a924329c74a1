/*
 * Runs keyword searches against the files search endpoint and keeps a most-recent-first keyword
 * history that is persisted as a JSON array in the user's application-data folder. The constructor
 * creates that folder and loads the history synchronously, so the list is filled before any method
 * runs. Each successful search parses each result row into a FileNode and then records its
 * keyword, and every history change rewrites the whole file. Failures of search, parsing or file
 * access are written to the debug output and swallowed, so callers get empty results rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrovik.Models;

namespace Talrovik.Services
{
    public class SearchService : ISearchService
    {
        private readonly IApiService _apiService;
        
        /// <summary>
        /// Holds the history in memory, newest keyword at index 0; it is the source written to disk
        /// on each change.
        /// </summary>
        private readonly ObservableCollection<string> _searchHistory;
        
        private const int MaxHistoryCount = 20;
        
        private readonly string _historyFilePath;

        public SearchService(IApiService apiService)
        {
            _apiService = apiService;
            _searchHistory = new ObservableCollection<string>();
            
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "115Life");
            Directory.CreateDirectory(appDataPath);
            _historyFilePath = Path.Combine(appDataPath, "search_history.json");
            
            LoadSearchHistory();
        }

        /// <summary>
        /// Any failure (blank keyword, transport error, state false, exception) returns an empty
        /// list with count 0, so callers cannot tell it apart from a search with no hits. The count
        /// returned is the server's total, not the number of rows on this page.
        /// </summary>
        public async Task<(List<FileNode> files, int totalCount)> SearchAsync(
            string keyword, 
            int offset = 0, 
            int limit = 100, 
            string sortField = "user_utime",
            bool ascending = false,
            string? directoryId = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(keyword))
                {
                    return (new List<FileNode>(), 0);
                }

                var queryParams = new Dictionary<string, string>
                {
                    ["search_value"] = keyword,
                    ["offset"] = offset.ToString(),
                    ["limit"] = limit.ToString(),
                    ["o"] = sortField,
                    ["asc"] = ascending ? "1" : "0",
                    ["show_dir"] = "1"
                };

                // Adding cid limits the search to one directory; a null or empty id searches
                // without it.
                if (!string.IsNullOrEmpty(directoryId))
                {
                    queryParams["cid"] = directoryId;
                }

                var response = await _apiService.GetAsync<JObject>("/files/search", queryParams);

                if (!response.Success || response.Data == null)
                {
                    return (new List<FileNode>(), 0);
                }

                var data = response.Data;
                // A missing state flag is treated as failure.
                var success = data["state"]?.Value<bool>() ?? false;
                
                if (!success)
                {
                    var error = data["error"]?.Value<string>();
                    System.Diagnostics.Debug.WriteLine($"搜索失败: {error}");
                    return (new List<FileNode>(), 0);
                }

                var totalCount = data["count"]?.Value<int>() ?? 0;
                var fileList = data["data"];
                
                if (fileList == null)
                {
                    // A successful reply with no data field keeps the server's total but returns
                    // no rows.
                    return (new List<FileNode>(), totalCount);
                }

                var files = new List<FileNode>();
                
                // Each row is parsed on its own so a malformed entry is dropped without losing the
                // rest of the page.
                foreach (var info in fileList)
                {
                    try
                    {
                        var fileNode = ParseFileNode(info);
                        if (fileNode != null)
                        {
                            files.Add(fileNode);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"解析文件信息失败: {ex.Message}");
                    }
                }

                System.Diagnostics.Debug.WriteLine($"搜索 '{keyword}' 找到 {totalCount} 个结果，当前页 {files.Count} 个");
                
                // History is recorded only after a successful reply, never for failed or blank
                // searches.
                AddSearchHistory(keyword);

                return (files, totalCount);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"搜索失败: {ex.Message}");
                return (new List<FileNode>(), 0);
            }
        }

        private FileNode? ParseFileNode(JToken item)
        {
            try
            {
                // Rows without fid, or with fid "0", are treated as directories and take their id
                // from cid; e.g. a row with only cid "42" gives FileId "42", IsDirectory true and,
                // absent pid, ParentId "42". Missing te or t give time 0 shown in local time.
                var node = new FileNode
                {
                    FileId = item["fid"]?.Value<string>() ?? item["cid"]?.Value<string>() ?? "",
                    FileName = item["n"]?.Value<string>() ?? "",
                    FileSize = item["s"]?.Value<long>() ?? 0,
                    IsDirectory = item["fid"] == null || item["fid"]?.Value<string>() == "0",
                    PickCode = item["pc"]?.Value<string>() ?? "",
                    Sha1 = item["sha"]?.Value<string>() ?? "",
                    ParentId = item["pid"]?.Value<string>() ?? item["cid"]?.Value<string>() ?? "",
                    CreateTime = DateTimeOffset.FromUnixTimeSeconds(item["te"]?.Value<long>() ?? 0).LocalDateTime,
                    ModifyTime = DateTimeOffset.FromUnixTimeSeconds(item["t"]?.Value<long>() ?? 0).LocalDateTime,
                    ThumbnailUrl = item["ico"]?.Value<string>() ?? "",
                    IsStarred = item["m"]?.Value<int>() == 1,
                    IsHidden = item["hdf"]?.Value<int>() == 1
                };

                return node;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"解析文件节点失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns a copy, so changes to the returned list do not alter the stored history.
        /// </summary>
        public List<string> GetSearchHistory()
        {
            return _searchHistory.ToList();
        }

        public void AddSearchHistory(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
                return;

            // Trimming happens before the duplicate check, so " abc " and "abc" count as the same
            // entry.
            keyword = keyword.Trim();

            // An existing keyword moves to the front instead of appearing twice: with ["a", "b"],
            // adding "b" gives ["b", "a"].
            if (_searchHistory.Contains(keyword))
            {
                _searchHistory.Remove(keyword);
            }

            _searchHistory.Insert(0, keyword);

            // Drops the oldest entries from the end until at most MaxHistoryCount remain.
            while (_searchHistory.Count > MaxHistoryCount)
            {
                _searchHistory.RemoveAt(_searchHistory.Count - 1);
            }

            SaveSearchHistory();
        }

        public void ClearSearchHistory()
        {
            _searchHistory.Clear();
            SaveSearchHistory();
        }

        /// <summary>
        /// Matching is exact and untrimmed, and the file is rewritten only when something was
        /// actually removed.
        /// </summary>
        public void RemoveSearchHistory(string keyword)
        {
            if (_searchHistory.Contains(keyword))
            {
                _searchHistory.Remove(keyword);
                SaveSearchHistory();
            }
        }

        private void LoadSearchHistory()
        {
            try
            {
                // A missing file, unreadable JSON or null content leaves the history empty without
                // raising an error.
                if (File.Exists(_historyFilePath))
                {
                    var json = File.ReadAllText(_historyFilePath);
                    var history = JsonConvert.DeserializeObject<List<string>>(json);
                    if (history != null)
                    {
                        _searchHistory.Clear();
                        // Only the first MaxHistoryCount entries of the file are loaded, keeping
                        // the cap even if the file holds more.
                        foreach (var item in history.Take(MaxHistoryCount))
                        {
                            _searchHistory.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"加载搜索历史失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the full list each time; a failed write is only logged, so memory and disk can
        /// differ until the next successful save.
        /// </summary>
        private void SaveSearchHistory()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_searchHistory, Formatting.Indented);
                File.WriteAllText(_historyFilePath, json);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"保存搜索历史失败: {ex.Message}");
            }
        }
    }
}
