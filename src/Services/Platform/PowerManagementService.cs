using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 电源管理服务（Linux）
    /// 阻止睡眠使用 systemd-inhibit；恢复检测通过比较墙上时钟与单调时钟的差值（睡眠期间单调时钟不走）
    /// </summary>
    public class PowerManagementService : IPowerManagementService, IDisposable
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ResumeThreshold = TimeSpan.FromSeconds(15);

        private readonly object _lock = new();
        private Timer? _timer;
        private DateTime _lastWallClock;
        private long _lastTimestamp;
        private Process? _inhibitProcess;

        public event EventHandler<PowerModeChangedEventArgs>? PowerModeChanged;

        public bool IsPreventingSleep
        {
            get
            {
                lock (_lock)
                {
                    return _inhibitProcess != null && !_inhibitProcess.HasExited;
                }
            }
        }

        public bool IsSupported => FindInPath("systemd-inhibit") != null;

        public bool PreventSleep(string reason)
        {
            lock (_lock)
            {
                if (_inhibitProcess != null && !_inhibitProcess.HasExited) return true;

                var inhibit = FindInPath("systemd-inhibit");
                if (inhibit == null) return false;

                try
                {
                    var psi = new ProcessStartInfo(inhibit)
                    {
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    psi.ArgumentList.Add("--what=sleep:idle");
                    psi.ArgumentList.Add("--who=Talrovik");
                    psi.ArgumentList.Add($"--why={reason}");
                    psi.ArgumentList.Add("--mode=block");
                    // cat 在标准输入关闭前一直运行，抑制锁随之保持
                    psi.ArgumentList.Add("cat");
                    _inhibitProcess = Process.Start(psi);
                    return _inhibitProcess != null;
                }
                catch (Exception)
                {
                    _inhibitProcess = null;
                    return false;
                }
            }
        }

        public bool AllowSleep()
        {
            lock (_lock)
            {
                if (_inhibitProcess == null) return true;
                try
                {
                    if (!_inhibitProcess.HasExited)
                    {
                        _inhibitProcess.StandardInput.Close();
                        if (!_inhibitProcess.WaitForExit(2000))
                        {
                            _inhibitProcess.Kill(true);
                        }
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    _inhibitProcess.Dispose();
                    _inhibitProcess = null;
                }
            }
        }

        public void StartMonitoring()
        {
            lock (_lock)
            {
                if (_timer != null) return;
                _lastWallClock = DateTime.UtcNow;
                _lastTimestamp = Stopwatch.GetTimestamp();
                _timer = new Timer(CheckForResume, null, CheckInterval, CheckInterval);
            }
        }

        public void StopMonitoring()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void CheckForResume(object? state)
        {
            bool resumed;
            lock (_lock)
            {
                if (_timer == null) return;
                var now = DateTime.UtcNow;
                var timestamp = Stopwatch.GetTimestamp();
                var wallElapsed = now - _lastWallClock;
                var monotonicElapsed = Stopwatch.GetElapsedTime(_lastTimestamp, timestamp);
                _lastWallClock = now;
                _lastTimestamp = timestamp;
                resumed = wallElapsed - monotonicElapsed > ResumeThreshold;
            }

            if (resumed)
            {
                PowerModeChanged?.Invoke(this, new PowerModeChangedEventArgs(PowerModeChange.Resume));
            }
        }

        private static string? FindInPath(string fileName)
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(path)) return null;
            foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        public void Dispose()
        {
            StopMonitoring();
            AllowSleep();
        }
    }
}
