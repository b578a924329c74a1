/*
 * Collects timing and error statistics per operation name in memory and renders them as a text
 * report. A caller either brackets work with StartOperation and EndOperation, using the returned
 * id, or passes a delegate to Measure or MeasureAsync. Those two do the bracketing themselves and
 * also count a thrown exception as an error before rethrowing it. Finished timings and errors are
 * folded into one PerformanceStats entry per name under a shared lock. GetStats, GetAllStats and
 * GetPerformanceReport read those entries back as a single entry, an aggregate, a copied
 * dictionary or formatted text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Talrovik.Helpers;

namespace Talrovik.Services;

/// <summary>
/// 性能监控服务实现
/// </summary>
public class PerformanceMonitorService : IPerformanceMonitorService
{
    /// <summary>
    /// Operations that have started but not yet ended, keyed by the GUID string that StartOperation
    /// returns; an entry leaves on EndOperation or ClearStats.
    /// </summary>
    private readonly ConcurrentDictionary<string, PerformanceOperationRecord> _activeOperations = new();
    /// <summary>
    /// Holds one running aggregate per operation name. The dictionary itself is concurrent, but the
    /// field updates on each entry happen under _statsLock, and the aggregating readers take the
    /// same lock to see a consistent view.
    /// </summary>
    private readonly ConcurrentDictionary<string, PerformanceStats> _stats = new();
    private readonly object _statsLock = new();

    /// <summary>
    /// 开始监控一个操作
    /// </summary>
    public string StartOperation(string operationName)
    {
        // A fresh GUID per call, so two concurrent runs of the same operation name each get their
        // own record and stopwatch.
        var operationId = Guid.NewGuid().ToString();
        var record = new PerformanceOperationRecord
        {
            Id = operationId,
            Name = operationName,
            StartTime = DateTime.Now
        };
        record.Stopwatch.Start();
        
        // The key is a new GUID, so TryAdd does not collide. The returned id is the only handle to
        // the record, so if a caller never ends it, the entry stays here until ClearStats.
        _activeOperations.TryAdd(operationId, record);
        return operationId;
    }
    
    /// <summary>
    /// 结束监控一个操作
    /// </summary>
    public void EndOperation(string operationId)
    {
        // TryRemove makes ending idempotent: an unknown id, or a second EndOperation for the same
        // id, finds nothing and records no duration.
        if (_activeOperations.TryRemove(operationId, out var record))
        {
            record.Stopwatch.Stop();
            // Elapsed time comes from the stopwatch, not from StartTime, and is truncated to whole
            // milliseconds, so a 0.8 ms operation records 0.
            RecordDuration(record.Name, record.Stopwatch.ElapsedMilliseconds);
        }
    }
    
    /// <summary>
    /// 记录操作执行时间
    /// </summary>
    public void RecordDuration(string operationName, long durationMs)
    {
        // GetOrAdd only makes the insert atomic. The increment, sum and min/max below are separate
        // read-modify-write steps, and the lock keeps them from interleaving between threads.
        lock (_statsLock)
        {
            var stats = _stats.GetOrAdd(operationName, _ => new PerformanceStats { OperationName = operationName });
            
            stats.Count++;
            stats.TotalDurationMs += durationMs;
            // Example: after durations 120 and 80, Count is 2, TotalDurationMs is 200 and
            // MaxDurationMs is 120. The minimum also depends on the initial MinDurationMs that
            // PerformanceStats starts with.
            stats.MinDurationMs = Math.Min(stats.MinDurationMs, durationMs);
            stats.MaxDurationMs = Math.Max(stats.MaxDurationMs, durationMs);
            stats.LastExecutionTime = DateTime.Now;
        }
        
        // 如果执行时间过长,记录警告
        if (durationMs > 5000) // 5秒
        {
            // The check runs outside the lock and is strictly greater than 5000 ms, so exactly
            // 5000 ms logs nothing; the duration is counted either way.
            LogHelper.LogWarning($"性能警告: {operationName} 耗时 {durationMs}ms");
        }
    }
    
    /// <summary>
    /// 记录操作失败
    /// </summary>
    public void RecordError(string operationName, Exception exception)
    {
        lock (_statsLock)
        {
            var stats = _stats.GetOrAdd(operationName, _ => new PerformanceStats { OperationName = operationName });
            
            // Errors are counted apart from Count. Through Measure or MeasureAsync a failed call
            // is also ended first, so it adds to both Count and ErrorCount.
            stats.ErrorCount++;
            stats.LastErrorTime = DateTime.Now;
            stats.LastErrorMessage = exception.Message;
        }
        
        // Logged after the lock is released, so the logger call does not hold up other threads
        // recording stats.
        LogHelper.LogError($"操作错误: {operationName}", exception);
    }
    
    /// <summary>
    /// 记录自定义指标
    /// </summary>
    public void RecordMetric(string metricName, double value)
    {
        // 记录自定义指标，如内存占用、CPU使用率等
        LogHelper.LogDebug($"指标: {metricName} = {value}");
    }
    
    /// <summary>
    /// 获取特定操作的统计信息
    /// </summary>
    public PerformanceStats GetStats(string? operationName = null)
    {
        // A named lookup returns the stored object itself, read without the lock. An unknown name
        // yields a new empty entry that is not added to _stats.
        if (!string.IsNullOrEmpty(operationName))
        {
            if (_stats.TryGetValue(operationName, out var stats))
            {
                return stats;
            }
            return new PerformanceStats { OperationName = operationName };
        }
        
        // 返回所有统计的汇总
        lock (_statsLock)
        {
            var allStats = _stats.Values.ToList();
            if (allStats.Count == 0)
            {
                // With no data the aggregate is an empty entry named Total; returning here also
                // keeps Min and Max from running over an empty sequence, which LINQ throws on.
                return new PerformanceStats { OperationName = "Total" };
            }
            
            // The total sums counts, durations and errors, takes the smallest minimum and the
            // largest maximum, and keeps the latest timestamps; Max over nullable DateTime skips
            // nulls. LastErrorMessage is not carried into the total.
            return new PerformanceStats
            {
                OperationName = "Total",
                Count = allStats.Sum(s => s.Count),
                TotalDurationMs = allStats.Sum(s => s.TotalDurationMs),
                MinDurationMs = allStats.Min(s => s.MinDurationMs),
                MaxDurationMs = allStats.Max(s => s.MaxDurationMs),
                ErrorCount = allStats.Sum(s => s.ErrorCount),
                LastExecutionTime = allStats.Max(s => s.LastExecutionTime),
                LastErrorTime = allStats.Max(s => s.LastErrorTime)
            };
        }
    }
    
    /// <summary>
    /// 清除所有统计数据
    /// </summary>
    public void ClearStats()
    {
        // In-flight operations are dropped as well, so an EndOperation for an id issued before
        // this call finds nothing and records no duration.
        _stats.Clear();
        _activeOperations.Clear();
        LogHelper.LogInfo("性能统计数据已清除");
    }
    
    /// <summary>
    /// 测量异步操作的执行时间
    /// </summary>
    public async Task<T> MeasureAsync<T>(string operationName, Func<Task<T>> operation)
    {
        var operationId = StartOperation(operationName);
        try
        {
            var result = await operation();
            // EndOperation runs only after the awaited task completes, so the measured time covers
            // the whole asynchronous operation, not just the call that created the task.
            EndOperation(operationId);
            return result;
        }
        catch (Exception ex)
        {
            // The operation is ended before the error is recorded, so a failure still adds its
            // elapsed time to Count and the duration totals. A bare throw rethrows with the
            // original stack trace.
            EndOperation(operationId);
            RecordError(operationName, ex);
            throw;
        }
    }
    
    /// <summary>
    /// 测量同步操作的执行时间
    /// </summary>
    public T Measure<T>(string operationName, Func<T> operation)
    {
        var operationId = StartOperation(operationName);
        try
        {
            var result = operation();
            EndOperation(operationId);
            return result;
        }
        catch (Exception ex)
        {
            // Same order as in MeasureAsync: stop the timer first, then count the error, then
            // rethrow.
            EndOperation(operationId);
            RecordError(operationName, ex);
            throw;
        }
    }
    
    /// <summary>
    /// 获取所有统计数据
    /// </summary>
    public Dictionary<string, PerformanceStats> GetAllStats()
    {
        lock (_statsLock)
        {
            // The dictionary is copied under the lock, but its values are the same
            // PerformanceStats objects that the service keeps updating.
            return new Dictionary<string, PerformanceStats>(_stats);
        }
    }
    
    /// <summary>
    /// 生成性能报告
    /// </summary>
    public string GetPerformanceReport()
    {
        var report = new StringBuilder();
        report.AppendLine("========== 性能监控报告 ==========");
        report.AppendLine($"生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine();
        
        lock (_statsLock)
        {
            // Entries are ranked by total time, so an operation that is cheap per call but runs
            // often can rank above a single slow call.
            var sortedStats = _stats.Values
                .OrderByDescending(s => s.TotalDurationMs)
                .ToList();
            
            if (sortedStats.Count == 0)
            {
                report.AppendLine("暂无性能数据");
                return report.ToString();
            }
            
            // Counts distinct operation names, not executions.
            report.AppendLine($"总操作数: {sortedStats.Count}");
            report.AppendLine($"总执行次数: {sortedStats.Sum(s => s.Count)}");
            report.AppendLine($"总耗时: {sortedStats.Sum(s => s.TotalDurationMs)}ms");
            report.AppendLine($"总错误数: {sortedStats.Sum(s => s.ErrorCount)}");
            report.AppendLine();
            
            // Top 10 最耗时操作
            report.AppendLine("=== 耗时最长的操作 (Top 10) ===");
            foreach (var stat in sortedStats.Take(10))
            {
                report.AppendLine($"  {stat.OperationName}:");
                report.AppendLine($"    执行次数: {stat.Count}");
                report.AppendLine($"    平均耗时: {stat.AverageDurationMs:F2}ms");
                report.AppendLine($"    最小/最大: {stat.MinDurationMs}ms / {stat.MaxDurationMs}ms");
                report.AppendLine($"    错误次数: {stat.ErrorCount}");
                if (stat.LastExecutionTime.HasValue)
                {
                    report.AppendLine($"    最后执行: {stat.LastExecutionTime:yyyy-MM-dd HH:mm:ss}");
                }
                report.AppendLine();
            }
            
            // 错误最多的操作
            var errorStats = sortedStats.Where(s => s.ErrorCount > 0)
                .OrderByDescending(s => s.ErrorCount)
                .ToList();
            if (errorStats.Count > 0)
            {
                report.AppendLine("=== 错误最多的操作 ===");
                // errorStats is re-sorted by ErrorCount. OrderByDescending is stable, so ties keep
                // their total-time order from sortedStats.
                foreach (var stat in errorStats.Take(5))
                {
                    report.AppendLine($"  {stat.OperationName}:");
                    report.AppendLine($"    错误次数: {stat.ErrorCount}");
                    // Treats errors as failed executions out of Count; for example, Count 10 and
                    // ErrorCount 2 gives 80.00%.
                    report.AppendLine($"    成功率: {(double)(stat.Count - stat.ErrorCount) / stat.Count * 100:F2}%");
                    if (stat.LastErrorTime.HasValue)
                    {
                        report.AppendLine($"    最后错误: {stat.LastErrorTime:yyyy-MM-dd HH:mm:ss}");
                    }
                    if (!string.IsNullOrEmpty(stat.LastErrorMessage))
                    {
                        report.AppendLine($"    错误信息: {stat.LastErrorMessage}");
                    }
                    report.AppendLine();
                }
            }
        }
        
        report.AppendLine("========== 报告结束 ==========");
        return report.ToString();
    }
}
