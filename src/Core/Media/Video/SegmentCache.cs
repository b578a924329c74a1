/*
 * Keeps downloaded segment bytes in memory by URL and evicts in least-recently-used order once the
 * entry count reaches a fixed capacity. A dictionary gives lookup by URL, and a linked list of the
 * same URLs keeps recency order, with the newest at the front and the eviction victim at the back.
 * Each entry holds its own list node, so a hit or a removal updates both structures without a
 * search. Every public method locks one shared object, and the private Remove and
 * RemoveLeastRecentlyUsed rely on their callers already holding that lock.
 */
namespace Talrovik.Core.Media.Video;

/// <summary>
/// 分片缓存（LRU淘汰策略）
/// </summary>
public class SegmentCache
{
    /// <summary>
    /// The capacity is counted in entries, not bytes. The byte total is only tracked for the
    /// statistics.
    /// </summary>
    private readonly int _maxCapacity;
    /// <summary>
    /// This is the sum of Size over all current entries. It is kept up to date by Put and Remove
    /// and reset by Clear.
    /// </summary>
    private long _totalSize;
    /// <summary>
    /// Every key here also appears exactly once in _lruList, so the two structures must always be
    /// changed together.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> _cache = new();
    private readonly LinkedList<string> _lruList = new();
    /// <summary>
    /// Guards the dictionary, the list and _totalSize as one unit across threads.
    /// </summary>
    private readonly object _lock = new();

    public SegmentCache(int maxCapacity = 100)
    {
        _maxCapacity = maxCapacity;
    }

    /// <summary>
    /// 获取缓存的分片数据（命中时移到最近使用）
    /// </summary>
    public byte[]? Get(string url)
    {
        // The lock covers the move-to-front as well, because a read also changes the recency
        // order.
        lock (_lock)
        {
            if (_cache.TryGetValue(url, out var entry))
            {
                // The node is taken from the entry, so the move costs O(1) instead of a search
                // through the list.
                _lruList.Remove(entry.ListNode!);
                entry.ListNode = _lruList.AddFirst(url);
                entry.LastAccessTime = DateTime.Now;
                return entry.Data;
            }
            return null;
        }
    }

    /// <summary>
    /// 添加分片到缓存（超出容量时淘汰最久未使用的分片）
    /// </summary>
    public void Put(string url, byte[] data)
    {
        lock (_lock)
        {
            if (_cache.ContainsKey(url))
            {
                // Replacing an existing URL removes the old entry first, so its size leaves the
                // total and its list node is dropped.
                Remove(url);
            }

            // This evicts from the back until there is room for one more entry. The Count > 0
            // guard ends the loop on an empty cache, so a capacity of 0 or less still keeps the
            // newest single entry.
            while (_cache.Count > 0 && _cache.Count >= _maxCapacity)
            {
                RemoveLeastRecentlyUsed();
            }

            // New entries go to the front as the most recently used.
            var node = _lruList.AddFirst(url);
            var entry = new CacheEntry
            {
                Url = url,
                Data = data,
                Size = data.Length,
                CreateTime = DateTime.Now,
                LastAccessTime = DateTime.Now,
                ListNode = node
            };
            _cache[url] = entry;
            _totalSize += data.Length;
        }
    }

    /// <summary>
    /// 移除指定分片
    /// </summary>
    private void Remove(string url)
    {
        // No lock is taken here, so this may only run inside Put's lock, either directly or
        // through RemoveLeastRecentlyUsed.
        if (_cache.TryGetValue(url, out var entry))
        {
            _lruList.Remove(entry.ListNode!);
            _cache.Remove(url);
            _totalSize -= entry.Size;
        }
    }

    /// <summary>
    /// 移除最久未使用的分片
    /// </summary>
    private void RemoveLeastRecentlyUsed()
    {
        // The back of the list is the entry touched longest ago, through Get or Put.
        if (_lruList.Last != null)
        {
            var url = _lruList.Last.Value;
            Remove(url);
        }
    }

    /// <summary>
    /// 清空缓存
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            // Both structures and the byte total are reset together to keep them in step.
            _cache.Clear();
            _lruList.Clear();
            _totalSize = 0;
        }
    }

    /// <summary>
    /// 获取缓存统计
    /// </summary>
    public CacheStats GetStats()
    {
        lock (_lock)
        {
            // The statistics are read under the lock, so they are consistent with each other.
            // Average uses integer division: 3 entries totalling 10 bytes give 3.
            return new CacheStats
            {
                Count = _cache.Count,
                TotalSize = _totalSize,
                Capacity = _maxCapacity,
                AverageSize = _cache.Count > 0 ? _totalSize / _cache.Count : 0,
                OldestEntry = _lruList.Last?.Value,
                NewestEntry = _lruList.First?.Value
            };
        }
    }

    /// <summary>
    /// 获取需要预加载的分片（从当前位置开始，跳过已缓存的）
    /// </summary>
    public List<string> GetSegmentsToPreload(List<string> allSegments, int currentIndex, int preloadCount = 5)
    {
        var result = new List<string>();
        lock (_lock)
        {
            // The window runs from currentIndex over preloadCount items, cut off at the end of the
            // list: index 8 with 10 segments and a count of 5 checks only 8 and 9.
            for (int i = currentIndex; i < Math.Min(currentIndex + preloadCount, allSegments.Count); i++)
            {
                var segment = allSegments[i];
                // Only presence is checked, and the lookup does not change the LRU order.
                if (!_cache.ContainsKey(segment))
                {
                    result.Add(segment);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// 获取URL的简短形式（最多保留最后60个字符）
    /// </summary>
    private string GetShortUrl(string url)
    {
        // A 100-character URL becomes "..." followed by its last 60 characters.
        if (url.Length > 60)
        {
            return "..." + url.Substring(url.Length - 60);
        }
        return url;
    }

    /// <summary>
    /// 格式化文件大小
    /// </summary>
    private string FormatSize(long bytes)
    {
        // Uses binary units with one decimal place: 1536 gives "1.5KB".
        if (bytes < 1024)
            return $"{bytes}B";
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:F1}KB";
        if (bytes < 1024L * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024):F1}MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F1}GB";
    }
}

/// <summary>
/// 缓存条目
/// </summary>
internal class CacheEntry
{
    public string Url { get; set; } = string.Empty;

    public byte[] Data { get; set; } = Array.Empty<byte>();

    public long Size { get; set; }

    public DateTime CreateTime { get; set; }

    public DateTime LastAccessTime { get; set; }

    /// <summary>
    /// This is the entry's node in the recency list, so Get and Remove can unlink it directly.
    /// </summary>
    public LinkedListNode<string>? ListNode { get; set; }
}

/// <summary>
/// 缓存统计信息
/// </summary>
public class CacheStats
{
    public int Count { get; set; }

    public long TotalSize { get; set; }

    public int Capacity { get; set; }

    /// <summary>
    /// The integer average filled in by GetStats, in bytes.
    /// </summary>
    public long AverageSize { get; set; }

    public string? OldestEntry { get; set; }

    public string? NewestEntry { get; set; }

    public override string ToString()
    {
        // Formats the counts and byte sizes as something like "Count: 3/100, TotalSize: 1.5MB,
        // AvgSize: 512.0KB".
        return $"Count: {Count}/{Capacity}, TotalSize: {FormatSize(TotalSize)}, AvgSize: {FormatSize(AverageSize)}";
    }

    /// <summary>
    /// 格式化文件大小
    /// </summary>
    private string FormatSize(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes}B";
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:F1}KB";
        if (bytes < 1024L * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024):F1}MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F1}GB";
    }
}
