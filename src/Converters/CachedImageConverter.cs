using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Talrovik.Services;

namespace Talrovik.Converters
{
    /// <summary>
    /// 缓存图片转换器
    /// 同步加载 + 缓存 + WeakReference
    /// </summary>
    public class CachedImageConverter : IValueConverter
    {
        /// <summary>
        /// Static, so every converter instance shares one cache and one set of counters, and a
        /// concurrent dictionary lets bindings on different threads use it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WeakReference<Bitmap>> _imageCache = new();
        private static long _cacheHits = 0;
        private static long _cacheMisses = 0;

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null, non-string or empty values yield no image.
            if (value is not string uri || string.IsNullOrEmpty(uri))
                return null;

            try
            {
                // 尝试从缓存获取
                if (_imageCache.TryGetValue(uri, out var weakRef))
                {
                    // A live target means the bitmap is still referenced elsewhere, so it is
                    // reused without loading it again.
                    if (weakRef.TryGetTarget(out var cached))
                    {
                        System.Threading.Interlocked.Increment(ref _cacheHits);
                        return cached;
                    }
                    // WeakReference被GC回收，清除缓存
                    _imageCache.TryRemove(uri, out _);
                }

                // Counted as a miss both for URIs never seen and for entries whose bitmap has been
                // collected.
                System.Threading.Interlocked.Increment(ref _cacheMisses);

                // 同步加载图片
                var bitmap = LoadImageFromUri(uri);
                
                // Failed loads are not cached, so the same URI is tried again on every conversion.
                if (bitmap != null)
                {
                    // 缓存图片（使用WeakReference防止内存泄漏）
                    _imageCache[uri] = new WeakReference<Bitmap>(bitmap);
                    
                    // 定期计算缓存统计
                    LogCacheStatistics();
                }

                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("CachedImageConverter is a one-way converter.");
        }

        /// <summary>
        /// 从URI加载图片（支持avares://和本地文件系统）
        /// </summary>
        private Bitmap? LoadImageFromUri(string uri)
        {
            try
            {
                // 处理 avares:// URI（Avalonia资源）
                if (uri.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
                {
                    var assetUri = new Uri(uri);
                    // The using disposes the asset stream once the Bitmap has been constructed
                    // from it.
                    using var stream = AssetLoader.Open(assetUri);
                    return new Bitmap(stream);
                }
                // 处理本地文件路径
                else if (File.Exists(uri))
                {
                    // Any other string is treated as a file path and loaded only if that file
                    // exists; strings that are neither, such as http URLs, give null.
                    return new Bitmap(uri);
                }
                // 其他路径不支持
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                // Any exception while opening or decoding becomes null, which Convert then leaves
                // out of the cache.
                return null;
            }
        }

        /// <summary>
        /// 计算缓存统计信息
        /// </summary>
        private void LogCacheStatistics()
        {
            var total = _cacheHits + _cacheMisses;
            if (total % 1000 == 0 && total > 0)
            {
                double hitRate = (_cacheHits * 100.0) / total;
                int cacheSize = _imageCache.Count;
            }
        }

        /// <summary>
        /// 手动清空缓存（可用于内存管理）
        /// </summary>
        public static void ClearCache()
        {
            // Drops every entry, so later conversions reload from source, while bitmaps already
            // handed to bindings stay usable and the counters keep their values.
            _imageCache.Clear();
        }

        /// <summary>
        /// 获取缓存统计信息
        /// </summary>
        public static (long Hits, long Misses, double HitRate, int CacheSize) GetStatistics()
        {
            var total = _cacheHits + _cacheMisses;
            // The hit rate is a percentage and is 0 when nothing has been converted; e.g. 3 hits
            // and 1 miss give 75.0.
            double hitRate = total > 0 ? (_cacheHits * 100.0) / total : 0;
            return (_cacheHits, _cacheMisses, hitRate, _imageCache.Count);
        }
    }
}
