/*
 * Loads images for Avalonia Image controls from a URL set through the attached Source property,
 * sharing one HttpClient and process-wide caches across all controls. Setting Source calls
 * OnSourceChanged, which shows a cached bitmap at once, blanks the image for a URL that failed
 * within the last five minutes, or records the control as waiting and starts LoadImageAsync. The
 * loader downloads the bytes off the UI thread, then builds the Bitmap on the UI thread. It caches
 * the bitmap and hands it to each waiting control still bound to that URL.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Talrovik.Converters
{
    /// <summary>
    /// 异步图片加载服务
    /// 统一处理图片URL加载，支持缓存和自动更新
    /// </summary>
    public static class AsyncImageLoader
    {
        /// <summary>
        /// Ten-second client timeout; the per-request token in LoadImageAsync also cancels after
        /// ten seconds.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Bitmaps that loaded are kept by URL for the life of the process and shared by every
        /// control showing that URL.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Bitmap> _imageCache = new();
        /// <summary>
        /// Failure time per URL, stored in UTC and compared with DateTime.UtcNow to hold off
        /// retries for five minutes.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _failedUrls = new();
        /// <summary>
        /// Used as a concurrent set (the byte value is ignored) so one download runs per URL at a
        /// time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _loadingUrls = new();
        /// <summary>
        /// Controls waiting on a URL, held weakly so a pending download does not keep a closed view
        /// alive.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentBag<WeakReference<Image>>> _pendingImages = new();

        public static readonly AttachedProperty<string?> SourceProperty =
            AvaloniaProperty.RegisterAttached<Image, string?>(
                "Source",
                typeof(AsyncImageLoader),
                default,
                false,
                Avalonia.Data.BindingMode.OneWay);

        static AsyncImageLoader()
        {
            // Registering in the static constructor routes each Image that receives a Source value
            // through OnSourceChanged.
            SourceProperty.Changed.AddClassHandler<Image>(OnSourceChanged);
        }

        public static string? GetSource(Image image)
            => image.GetValue(SourceProperty);

        public static void SetSource(Image image, string? value)
            => image.SetValue(SourceProperty, value);

        private static void OnSourceChanged(Image image, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is not string url || string.IsNullOrEmpty(url))
            {
                image.Source = null;
                return;
            }

            if (_imageCache.TryGetValue(url, out var cachedBitmap))
            {
                image.Source = cachedBitmap;
                return;
            }

            // Example: a URL that failed at 10:00 is skipped at 10:04, but at 10:06 the stale
            // entry is removed and a new download starts.
            if (_failedUrls.TryGetValue(url, out var failedTime))
            {
                if ((DateTime.UtcNow - failedTime).TotalMinutes < 5)
                {
                    image.Source = null;
                    return;
                }
                else
                {
                    _failedUrls.TryRemove(url, out _);
                }
            }

            // Cleared first so the control does not keep showing the previous URL's bitmap while
            // the new one loads.
            image.Source = null;
            var bag = _pendingImages.GetOrAdd(url, _ => new ConcurrentBag<WeakReference<Image>>());
            bag.Add(new WeakReference<Image>(image));
            // If a download for this URL is already running, this call returns at once and the
            // control is served from that download's pending list.
            LoadImageAsync(url);
        }

        private static async void LoadImageAsync(string url)
        {
            if (!_loadingUrls.TryAdd(url, 0)) return;

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);

                response.EnsureSuccessStatusCode();

                // The whole body is buffered into a MemoryStream under the token and rewound to 0,
                // so Bitmap decodes from the start on the UI thread.
                using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                var memoryStream = new System.IO.MemoryStream();
                await stream.CopyToAsync(memoryStream, cts.Token).ConfigureAwait(false);
                memoryStream.Position = 0;

                // Bitmap creation and Image.Source updates happen on the UI thread; a decode
                // failure there marks the URL as failed like a network error.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        var bitmap = new Bitmap(memoryStream);
                        _imageCache[url] = bitmap;
                        memoryStream.Dispose();

                        // Controls already collected or rebound to another URL are skipped; the
                        // others all get the same cached bitmap instance.
                        if (_pendingImages.TryRemove(url, out var bag))
                        {
                            while (bag.TryTake(out var weakRef))
                            {
                                if (weakRef.TryGetTarget(out var image) && GetSource(image) == url)
                                {
                                    image.Source = bitmap;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        _failedUrls[url] = DateTime.UtcNow;
                        memoryStream.Dispose();
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Token or client timeouts land here and start the five-minute failure window.
                _failedUrls[url] = DateTime.UtcNow;
            }
            catch (Exception)
            {
                _failedUrls[url] = DateTime.UtcNow;
            }
            finally
            {
                // Runs on every outcome, so a later Source change can start a fresh download once
                // any failure window has passed.
                _loadingUrls.TryRemove(url, out _);
            }
        }
    }
}
