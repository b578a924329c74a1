/*
 * Declares keyword search over files, returning one page of results together with a total count,
 * plus a list of past search keywords that can be added, removed or cleared.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    public interface ISearchService
    {
        /// <summary>
        /// The total count beside the page lets a caller step offset by limit, for example offset
        /// 100 for the second page of 100.
        /// </summary>
        Task<(List<FileNode> files, int totalCount)> SearchAsync(
            string keyword,
            int offset = 0,
            int limit = 100,
            string sortField = "user_utime",
            bool ascending = false,
            string? directoryId = null);

        List<string> GetSearchHistory();
        void AddSearchHistory(string keyword);
        void ClearSearchHistory();
        void RemoveSearchHistory(string keyword);
    }
}
