/*
 * Converts an image URL into a Bitmap for bindings, using its own static cache, failure list and
 * HTTP client. Convert returns a cached bitmap when there is one and otherwise returns null,
 * starting a background download unless the URL failed within the last five minutes. When the
 * download finishes, the bitmap is cached and set straight on any Image controls registered for
 * that URL through RegisterPendingImage. A later Convert call for the same URL then finds it in
 * the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Talrovik.Converters
{
    /// <summary>
    /// 图片URL转换器 - 将URL转换为Bitmap
    /// 带缓存和异步加载支持
    /// </summary>
    public class UrlToImageConverter : IValueConverter
    {
        /// <summary>
        /// Ten-second timeout, matched by the per-request cancellation token in LoadImageAsync.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Static, so all converter instances share one cache; entries are not removed anywhere
        /// here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Bitmap> _imageCache = new();
        /// <summary>
        /// UTC times, compared with DateTime.UtcNow in Convert.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _failedUrls = new(); // 记录失败的URL及其失败时间
        private static readonly ConcurrentDictionary<string, byte> _loadingUrls = new(); // 正在加载的URL
        /// <summary>
        /// Weak references let waiting controls be collected while a download is in flight.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentBag<WeakReference<Image>>> _pendingImages = new(); // 等待更新的Image控件

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is string url && !string.IsNullOrEmpty(url))
            {
                // 先检查缓存
                if (_imageCache.TryGetValue(url, out var cachedBitmap))
                {
                    return cachedBitmap;
                }

                // 检查是否失败过（失败记录保留5分钟）
                if (_failedUrls.TryGetValue(url, out var failedTime))
                {
                    // Example: failed at 10:00, a Convert at 10:03 returns null without
                    // downloading; at 10:05 or later the record is dropped and a new download
                    // starts.
                    if ((DateTime.UtcNow - failedTime).TotalMinutes < 5)
                    {
                        return null; // 5分钟内不再重试
                    }
                    else
                    {
                        _failedUrls.TryRemove(url, out _); // 清除过期的失败记录
                    }
                }

                // 异步加载图片
                LoadImageAsync(url);
                // Null leaves the target empty until the bitmap arrives through
                // UpdatePendingImages or a later conversion hits the cache.
                return null;
            }
            return null;
        }

        /// <summary>
        /// 注册等待更新的Image控件
        /// </summary>
        public static void RegisterPendingImage(string url, Image image)
        {
            // Null or empty URLs and null controls are ignored.
            if (string.IsNullOrEmpty(url) || image == null)
                return;

            // GetOrAdd creates the bag once per URL, so several controls may wait on the same URL.
            var bag = _pendingImages.GetOrAdd(url, _ => new ConcurrentBag<WeakReference<Image>>());
            bag.Add(new WeakReference<Image>(image));
        }

        /// <summary>
        /// 异步加载图片
        /// </summary>
        private async void LoadImageAsync(string url)
        {
            // 防止同一URL被重复加载
            if (!_loadingUrls.TryAdd(url, 0)) return;

            // The TryAdd marker lets only one call per URL reach here until finally removes it;
            // other calls return without waiting.
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);

                response.EnsureSuccessStatusCode();

                using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                // The full body is buffered in memory and rewound so Bitmap reads it from the
                // start on the UI thread.
                var memoryStream = new MemoryStream();
                await stream.CopyToAsync(memoryStream, cts.Token).ConfigureAwait(false);
                memoryStream.Position = 0;

                // 在UI线程创建Bitmap
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        // Built on the UI thread; a decode failure records the URL as failed, the
                        // same as a network or status error.
                        var bitmap = new Bitmap(memoryStream);
                        _imageCache[url] = bitmap;
                        memoryStream.Dispose();

                        // 通知等待更新的Image控件
                        UpdatePendingImages(url, bitmap);
                    }
                    catch (Exception)
                    {
                        _failedUrls[url] = DateTime.UtcNow; // 记录失败
                        memoryStream.Dispose();
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Covers both the ten-second token and the client timeout.
                _failedUrls[url] = DateTime.UtcNow; // 记录失败
            }
            catch (Exception)
            {
                _failedUrls[url] = DateTime.UtcNow; // 记录失败
            }
            finally
            {
                // Cleared on every outcome so the URL can be loaded again later.
                _loadingUrls.TryRemove(url, out _); // 移除加载标记
            }
        }

        /// <summary>
        /// 更新等待中的Image控件
        /// </summary>
        private static void UpdatePendingImages(string url, Bitmap bitmap)
        {
            // TryRemove takes the whole list at once, so controls registered after this point wait
            // for a later download.
            if (_pendingImages.TryRemove(url, out var bag))
            {
                while (bag.TryTake(out var weakRef))
                {
                    // Controls already garbage-collected are skipped.
                    if (weakRef.TryGetTarget(out var image))
                    {
                        // Image是视觉控件，直接更新
                        image.Source = bitmap;
                    }
                }
            }
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // One-way only; binding back throws.
            throw new NotSupportedException("UrlToImageConverter is a one-way converter.");
        }
    }
}
