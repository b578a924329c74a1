/*
 * Keeps values in an in-memory dictionary keyed by string, each with an optional absolute expiry
 * time. Expired entries are dropped only when a read finds them, and every method finishes
 * synchronously and returns an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// 缓存服务
    /// </summary>
    public class CacheService : ICacheService
    {
        /// <summary>
        /// Holds boxed values of any type; GetAsync casts them back to the caller's type.
        /// </summary>
        private readonly Dictionary<string, CacheItem> _cache = new();

        public Task<T?> GetAsync<T>(string key)
        {
            // A null expiry never expires; otherwise the entry counts as live only while its
            // expiry is strictly later than now.
            if (_cache.TryGetValue(key, out var item))
            {
                // 检查是否过期
                if (item.Expiration == null || item.Expiration > DateTime.Now)
                {
                    // If the stored value is not a T, this cast throws, and the exception reaches
                    // the caller directly rather than through a faulted task.
                    return Task.FromResult((T?)item.Value);
                }
                else
                {
                    // Lazy cleanup: the expired entry is removed here and the read returns
                    // default, just like a missing key.
                    _cache.Remove(key);
                }
            }
            return Task.FromResult<T?>(default);
        }

        public Task SetAsync<T>(string key, T value, TimeSpan? expiration = null)
        {
            // Replaces any entry under the same key. Expiry is now plus the span, so a 10-minute
            // span set at 09:00 expires at 09:10, and TimeSpan.Zero is already expired on the next
            // read.
            _cache[key] = new CacheItem
            {
                Value = value,
                Expiration = expiration.HasValue ? DateTime.Now.Add(expiration.Value) : null
            };
            return Task.CompletedTask;
        }

        public Task RemoveAsync(string key)
        {
            _cache.Remove(key);
            return Task.CompletedTask;
        }

        public Task ClearAsync()
        {
            _cache.Clear();
            return Task.CompletedTask;
        }

        private class CacheItem
        {
            public object? Value { get; set; }
            public DateTime? Expiration { get; set; }
        }
    }
}
