/*
 * Throttles byte transfers with a token bucket. Each byte costs one token, tokens build up at the
 * configured rate, and a caller waits until enough are available. ConsumeAsync and Consume share
 * one refill routine and a one-slot semaphore, so only one caller at a time reads or changes the
 * token count and refill time. Changing BytesPerSecond leaves the token count as it was, while
 * ResetAsync or Reset refill the bucket to capacity. GlobalRateLimiter lazily creates one shared
 * instance for downloads and one for uploads, and settings code reconfigures these in place.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Core.Transfer
{
    /// <summary>
    /// 令牌桶限速器 - 用于控制下载/上传速度
    /// 使用平滑令牌桶算法，提供稳定的限速效果
    /// 优化: 使用 SemaphoreSlim 替代 lock，避免线程池饥饿
    /// </summary>
    public class RateLimiter : IDisposable
    {
        /// <summary>
        /// Holds long.MaxValue rather than 0 when unlimited; IsEnabled, not this field, tells
        /// whether limiting is on.
        /// </summary>
        private long _bytesPerSecond;         // 每秒允许的字节数（0表示无限制）
        /// <summary>
        /// May go negative, because a request is charged in full after waiting for at most one
        /// bucket's worth; later calls then wait off the debt.
        /// </summary>
        private double _tokens;               // 当前令牌数（可以是分数）
        private DateTime _lastRefillTime;     // 上次填充时间
        private bool _disposed;               // 是否已释放
        
        // 优化: 使用 SemaphoreSlim 替代 lock，支持异步等待
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        
        // 性能监控
        private readonly Stopwatch _stopwatch = new Stopwatch();
        
        // 最小限速值（100KB/s）
        private const long MinBytesPerSecond = 100 * 1024;

        // 令牌桶容量 = 速度限制 × 2（允许突发）
        private long BucketCapacity => _bytesPerSecond * 2;

        /// <summary>
        /// 速度限制是否启用
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// 每秒允许传输的字节数
        /// 0 = 无限制
        /// </summary>
        public long BytesPerSecond
        {
            get => _bytesPerSecond;
            set
            {
                // Nonzero values below 100 KB/s are raised to that minimum, so 50000 becomes
                // 102400, and 0 stores long.MaxValue and turns limiting off.
                if (value < 0)
                    throw new ArgumentException("Speed limit cannot be negative");
                
                // 如果设置为0，表示无限制
                _bytesPerSecond = value == 0 ? long.MaxValue : Math.Max(value, MinBytesPerSecond);
                IsEnabled = value > 0;
                // 注意: _tokens 的更新由 ResetAsync() 方法在需要时显式调用
            }
        }

        /// <summary>
        /// 初始化限速器
        /// </summary>
        /// <param name="bytesPerSecond">每秒允许的字节数（0表示无限制）</param>
        public RateLimiter(long bytesPerSecond = 0)
        {
            // Goes through the property so the same validation and clamping apply, and the
            // capacity read on the next line depends on the value just stored.
            BytesPerSecond = bytesPerSecond;
            _tokens = BucketCapacity; // 初始令牌桶满载
            _lastRefillTime = DateTime.UtcNow;
            _stopwatch.Start();
        }

        /// <summary>
        /// 异步消耗令牌
        /// </summary>
        public async Task ConsumeAsync(long bytes, CancellationToken cancellationToken = default)
        {
            // Unlimited or non-positive requests return at once without touching the semaphore.
            if (!IsEnabled || bytes <= 0)
                return;
            
            await _semaphore.WaitAsync(cancellationToken);
            try
            {
                RefillTokens();
                
                // 需要的令牌数不超过桶容量，否则永远无法满足
                double needed = Math.Min(bytes, BucketCapacity);
                
                // 如果令牌不足，计算需要等待的时间；限速取消后不再等待（无限制时桶容量溢出为负，令牌永远不足）
                while (IsEnabled && _tokens < needed)
                {
                    // Example: at 102400 B/s the capacity is 204800, so a 300000-byte request
                    // needs 204800 tokens. From an empty bucket this computes 2000 ms, which is
                    // cut to 1000, and the loop then refills and checks again. Once it exits, the
                    // full 300000 is subtracted, leaving about -95200.
                    int waitTime = (int)((needed - _tokens) * 1000 / _bytesPerSecond);
                    waitTime = Math.Min(waitTime, 1000);
                    
                    // Rounds down to zero when the shortfall is under one millisecond's worth of
                    // tokens, and the loop then just refills again.
                    if (waitTime > 0)
                    {
                        // Cancellation during the delay throws out of the loop without charging
                        // tokens, and the finally still releases the semaphore.
                        await Task.Delay(waitTime, cancellationToken);
                    }
                    RefillTokens();
                }
                
                _tokens -= bytes;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// 消耗令牌（同步方法，建议使用 ConsumeAsync）
        /// </summary>
        /// <param name="bytes">要消耗的字节数</param>
        public void Consume(long bytes)
        {
            if (!IsEnabled || bytes <= 0)
                return;
            
            // If the semaphore is not acquired within 5 seconds, the call returns without charging
            // any tokens, so those bytes pass unthrottled.
            if (!_semaphore.Wait(5000))
                return;
            
            try
            {
                RefillTokens();
                
                // 需要的令牌数不超过桶容量，否则永远无法满足
                double needed = Math.Min(bytes, BucketCapacity);
                
                // 如果令牌不足，阻塞等待；限速取消后不再等待
                while (IsEnabled && _tokens < needed)
                {
                    int waitTime = (int)((needed - _tokens) * 1000 / _bytesPerSecond);
                    waitTime = Math.Min(waitTime, 1000);
                    
                    if (waitTime > 0)
                    {
                        // Blocks the calling thread while holding the semaphore, so other callers
                        // queue behind it.
                        Thread.Sleep(waitTime);
                    }
                    RefillTokens();
                }
                
                _tokens -= bytes;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// 重新填充令牌（应在持有信号量时调用）
        /// </summary>
        private void RefillTokens()
        {
            // Caller must hold the semaphore. Example: 0.5 s elapsed at 102400 B/s adds 51200
            // tokens, capped at twice the rate. If the clock reads earlier than the last refill,
            // nothing is added and the old timestamp stays.
            var now = DateTime.UtcNow;
            var elapsed = (now - _lastRefillTime).TotalSeconds;
            
            if (elapsed > 0)
            {
                // 计算应该填充的令牌数
                var tokensToAdd = elapsed * _bytesPerSecond;
                
                // 更新令牌数（不超过容量）
                _tokens = Math.Min(_tokens + tokensToAdd, BucketCapacity);
                _lastRefillTime = now;
            }
        }

        /// <summary>
        /// 异步重置令牌桶
        /// </summary>
        public async Task ResetAsync(CancellationToken cancellationToken = default)
        {
            await _semaphore.WaitAsync(cancellationToken);
            try
            {
                // Refills to full capacity and restarts the refill clock, so a newly set rate's
                // capacity applies at once.
                _tokens = BucketCapacity;
                _lastRefillTime = DateTime.UtcNow;
                _stopwatch.Restart();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// 重置令牌桶
        /// </summary>
        public void Reset()
        {
            // Gives up silently after 3 seconds without the semaphore, leaving the bucket
            // unchanged.
            if (!_semaphore.Wait(3000))
                return;
            
            try
            {
                _tokens = BucketCapacity;
                _lastRefillTime = DateTime.UtcNow;
                _stopwatch.Restart();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// 格式化速度显示
        /// </summary>
        public static string FormatSpeed(long bytesPerSecond)
        {
            // The setter stores long.MaxValue for 0, so both mean no limit. Units are binary: 1536
            // formats as "1.50 KB/s" and 1048576 as "1.00 MB/s".
            if (bytesPerSecond == long.MaxValue || bytesPerSecond == 0)
                return "无限制";
            
            if (bytesPerSecond >= 1024 * 1024 * 1024)
                return $"{bytesPerSecond / (1024.0 * 1024 * 1024):F2} GB/s";
            if (bytesPerSecond >= 1024 * 1024)
                return $"{bytesPerSecond / (1024.0 * 1024):F2} MB/s";
            if (bytesPerSecond >= 1024)
                return $"{bytesPerSecond / 1024.0:F2} KB/s";
            return $"{bytesPerSecond} B/s";
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed)
                return;
            
            _semaphore?.Dispose();
            _stopwatch?.Stop();
            _disposed = true;
        }
    }

    /// <summary>
    /// 全局限速器实例
    /// </summary>
    public static class GlobalRateLimiter
    {
        /// <summary>
        /// A single lock guards creation of both limiters.
        /// </summary>
        private static readonly object _lock = new object();
        private static RateLimiter _downloadLimiter;
        private static RateLimiter _uploadLimiter;

        public static RateLimiter DownloadLimiter
        {
            get
            {
                // The field is checked first without the lock and again inside it via ??=, so
                // concurrent first readers still get one instance. Both limiters start unlimited.
                if (_downloadLimiter == null)
                {
                    lock (_lock)
                    {
                        _downloadLimiter ??= new RateLimiter();
                    }
                }
                return _downloadLimiter;
            }
        }

        public static RateLimiter UploadLimiter
        {
            get
            {
                if (_uploadLimiter == null)
                {
                    lock (_lock)
                    {
                        _uploadLimiter ??= new RateLimiter();
                    }
                }
                return _uploadLimiter;
            }
        }

        /// <summary>
        /// 设置全局下载速度限制
        /// </summary>
        public static void SetDownloadLimit(long bytesPerSecond)
        {
            // Changes the shared instance in place, so every holder of DownloadLimiter sees the
            // new rate. Tokens keep their old count until a reset, or until a refill clamps them
            // to the new capacity.
            DownloadLimiter.BytesPerSecond = bytesPerSecond;
        }

        /// <summary>
        /// 设置全局上传速度限制
        /// </summary>
        public static void SetUploadLimit(long bytesPerSecond)
        {
            UploadLimiter.BytesPerSecond = bytesPerSecond;
        }

        /// <summary>
        /// 从设置加载限速配置
        /// </summary>
        public static void LoadFromSettings(long downloadLimitKBps, long uploadLimitKBps)
        {
            // Settings are in KB/s, so 50 becomes 51200 B/s and is then raised to the 102400 B/s
            // minimum, while 0 stays unlimited.
            SetDownloadLimit(downloadLimitKBps * 1024);
            SetUploadLimit(uploadLimitKBps * 1024);
        }
    }
}
