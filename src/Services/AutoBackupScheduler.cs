/*
 * Runs scheduled backups on a background task. StartAsync loads the auto-backup config from
 * IBackupService and, if it is enabled and lists at least one folder, starts SchedulerLoopAsync
 * with a new cancellation source. The loop works out the next backup time and waits in steps of at
 * most one hour. It reloads the config after each wait and each backup, and runs the backup once
 * it is due in under a minute. The public methods and the loop share _isRunning, _currentConfig,
 * the token source and the task; StopAsync cancels and awaits the loop, while Dispose only cancels
 * it.
 */
using System.Timers;
using Microsoft.Extensions.Logging;
using Talrovik.Models;
using Timer = System.Timers.Timer;

namespace Talrovik.Services;

/// <summary>
/// 自动备份调度器
/// </summary>
public class AutoBackupScheduler : IDisposable
{
    private readonly IBackupService _backupService;
    private readonly ILogger<AutoBackupScheduler>? _logger;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _schedulerTask;
    private AutoBackupConfig? _currentConfig;
    /// <summary>
    /// StartAsync sets this. StopAsync, Dispose and the loop clear it; the loop does so when the
    /// config becomes disabled or an exception escapes.
    /// </summary>
    private bool _isRunning;

    public AutoBackupScheduler(
        IBackupService backupService,
        ILogger<AutoBackupScheduler>? logger = null)
    {
        _backupService = backupService;
        _logger = logger;
    }

    public bool IsRunning => _isRunning;
    public AutoBackupConfig? CurrentConfig => _currentConfig;

    /// <summary>
    /// 启动自动备份调度器
    /// </summary>
    public async Task StartAsync()
    {

        // Start does nothing when already running, when the config is disabled, or when it has no
        // folders. In the last two cases the loaded config still stays in _currentConfig.
        if (_isRunning)
        {
            return;
        }

        _currentConfig = await _backupService.LoadAutoBackupConfigAsync();
        

        if (!_currentConfig.IsEnabled)
        {
            return;
        }

        if (_currentConfig.FolderPaths.Count == 0)
        {
            return;
        }

        _cancellationTokenSource = new CancellationTokenSource();
        _isRunning = true;

        // The loop runs on the thread pool, and StartAsync returns without waiting for it.
        _schedulerTask = Task.Run(async () => await SchedulerLoopAsync(_cancellationTokenSource.Token));
    }

    /// <summary>
    /// 停止自动备份调度器
    /// </summary>
    public async Task StopAsync()
    {

        if (!_isRunning)
        {
            return;
        }

        // The flag is cleared before cancelling. The loop task is then awaited; the token also
        // goes to ExecuteAutoBackupAsync, so a running backup receives the cancellation. Any
        // exception the task ends with is swallowed.
        _isRunning = false;
        _cancellationTokenSource?.Cancel();

        if (_schedulerTask != null)
        {
            try
            {
                await _schedulerTask;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        _schedulerTask = null;

    }

    /// <summary>
    /// 重新加载配置并重启调度器（如果之前在运行）
    /// </summary>
    public async Task ReloadConfigAsync()
    {
        // Only a scheduler that was running is restarted; a stopped one just gets _currentConfig
        // refreshed. StartAsync loads the config again itself, so the copy read here only decides
        // whether to restart.
        var wasRunning = _isRunning;

        if (wasRunning)
        {
            await StopAsync();
        }

        _currentConfig = await _backupService.LoadAutoBackupConfigAsync();

        if (wasRunning && _currentConfig.IsEnabled)
        {
            await StartAsync();
        }
    }

    /// <summary>
    /// 立即执行一次备份（不等待定时执行）
    /// </summary>
    public async Task<(bool success, int successCount, int totalCount, string message)> ExecuteNowAsync(IProgress<BackupProgress>? progress = null)
    {

        // Uses the config in memory and loads one only when none is held. It does not need the
        // scheduler to be running.
        if (_currentConfig == null)
        {
            _currentConfig = await _backupService.LoadAutoBackupConfigAsync();
        }

        return await _backupService.ExecuteAutoBackupAsync(_currentConfig, progress);
    }

    private async Task SchedulerLoopAsync(CancellationToken cancellationToken)
    {

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_currentConfig == null)
                {
                    break;
                }

                // 计算下一次备份时间
                var nextBackupTime = _currentConfig.NextBackupTime ?? CalculateNextBackupTime();
                // The computed time is only kept in memory here (the reload after the wait keeps it);
                // the reload after a backup is expected to bring the next time from storage.
                _currentConfig.NextBackupTime = nextBackupTime;

                // 计算等待时间
                var now = DateTime.Now;

                var delay = nextBackupTime - now;

                // Anything due within 60 seconds, including times already past, runs now.
                // Otherwise the delay is at least 60 seconds, so Task.Delay below never gets a
                // negative span.
                if (delay.TotalSeconds < 60)
                {
                    // 到了执行时间
                    try
                    {
                        await _backupService.ExecuteAutoBackupAsync(_currentConfig, null, cancellationToken);

                        // 重新加载配置以获取更新的 NextBackupTime
                        _currentConfig = await _backupService.LoadAutoBackupConfigAsync();
                        // After a successful backup the loop starts again at once with the
                        // reloaded config and skips the wait.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "执行自动备份失败");
                        delay = TimeSpan.MaxValue;
                    }
                    // On failure the loop waits one check interval and reloads the config before
                    // retrying.
                }

                // 等待到下次备份时间（或检查间隔）
                var checkInterval = TimeSpan.FromHours(1); // 每小时检查一次是否需要备份
                // Waits at most one hour at a time. E.g. a backup due in 5 hours takes five
                // one-hour waits with a config reload after each, and a failed backup's
                // TimeSpan.MaxValue becomes one hour here.
                var actualDelay = delay < checkInterval ? delay : checkInterval;

                try
                {
                    await Task.Delay(actualDelay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // 重新加载配置，确保配置是最新的
                var latestConfig = await _backupService.LoadAutoBackupConfigAsync();
                // A disabled config stops the loop when it next wakes, up to an hour later. The
                // loop clears _isRunning and ends without disposing the token source.
                if (!latestConfig.IsEnabled)
                {
                    // 配置已被禁用，停止调度器
                    _isRunning = false;
                    break;
                }
                // A time not yet stored would otherwise be worked out again once it has passed,
                // which moves it to the next day and the backup never runs.
                latestConfig.NextBackupTime ??= nextBackupTime;
                _currentConfig = latestConfig;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "自动备份调度器异常");
            _isRunning = false;
        }

    }

    /// <summary>
    /// Builds today's date at BackupHour:BackupMinute and moves it one day ahead if that moment has
    /// passed, then adjusts it for the frequency.
    /// </summary>
    private DateTime CalculateNextBackupTime()
    {
        if (_currentConfig == null)
        {
            return DateTime.Now.AddDays(1);
        }

        var now = DateTime.Now;
        var nextTime = new DateTime(now.Year, now.Month, now.Day, _currentConfig.BackupHour, _currentConfig.BackupMinute, 0);

        // 如果今天的时间已过，从明天开始计算
        if (nextTime <= now)
        {
            nextTime = nextTime.AddDays(1);
        }

        // 根据频率调整
        switch (_currentConfig.Frequency)
        {
            case BackupFrequency.Daily:
                // 每天执行，已经在上面处理
                break;
            // DayOfWeek is compared as an int, so 0 means Sunday and 6 Saturday. Days are added
            // until the date matches.
            case BackupFrequency.Weekly:
                // 每周执行，找到下一个匹配的星期
                while ((int)nextTime.DayOfWeek != _currentConfig.DayOfWeek)
                {
                    nextTime = nextTime.AddDays(1);
                }
                break;
            case BackupFrequency.Monthly:
                // 每月执行，找到下一个匹配的日期
                var day = Math.Min(_currentConfig.DayOfMonth, DateTime.DaysInMonth(nextTime.Year, nextTime.Month));
                nextTime = new DateTime(nextTime.Year, nextTime.Month, day, _currentConfig.BackupHour, _currentConfig.BackupMinute, 0);
                // Resetting the day can move the date back before now, so the code moves to the
                // next month and clamps again. E.g. day 5 with now Jan 20 gives Jan 5, then Feb 5.
                if (nextTime <= now)
                {
                    nextTime = nextTime.AddMonths(1);
                    day = Math.Min(_currentConfig.DayOfMonth, DateTime.DaysInMonth(nextTime.Year, nextTime.Month));
                    nextTime = new DateTime(nextTime.Year, nextTime.Month, day, _currentConfig.BackupHour, _currentConfig.BackupMinute, 0);
                }
                break;
        }

        return nextTime;
    }

    /// <summary>
    /// Cancels the loop without awaiting it, so a backup may still be stopping when the source is
    /// disposed. ObjectDisposedException and any other dispose exception are ignored.
    /// </summary>
    public void Dispose()
    {
        // 停止调度器但不等待完成
        if (_isRunning)
        {
            _isRunning = false;
            try
            {
                _cancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // 已经被 Dispose，忽略
            }
        }

        try
        {
            _cancellationTokenSource?.Dispose();
        }
        catch
        {
            // 忽略任何 Dispose 异常
        }

        _cancellationTokenSource = null;
        _schedulerTask = null;
    }
}
