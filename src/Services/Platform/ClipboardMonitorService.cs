using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 剪切板监控服务（轮询 Avalonia 剪切板，见 PlatformCapabilities.SupportsNativeClipboardMonitoring）
    /// </summary>
    public class ClipboardMonitorService : IClipboardMonitorService
    {
        private readonly ClipboardLinkHandler _linkHandler = new();
        private DispatcherTimer? _timer;
        private string? _lastText;
        private bool _hasBaseline;
        private bool _isChecking;
        private int _monitorInterval = 1000;

        public event EventHandler<ClipboardChangedEventArgs>? ClipboardChanged;
        public event EventHandler<LinkDetectedEventArgs>? LinkDetected;

        public ClipboardMonitorService()
        {
            _linkHandler.LinkDetected += (s, e) => LinkDetected?.Invoke(this, e);
        }

        public bool IsMonitoring => _timer?.IsEnabled == true;

        public int MonitorInterval
        {
            get => _monitorInterval;
            set
            {
                _monitorInterval = Math.Max(100, value);
                if (_timer != null)
                {
                    _timer.Interval = TimeSpan.FromMilliseconds(_monitorInterval);
                }
            }
        }

        public void Start()
        {
            if (IsMonitoring) return;

            // 启动时的剪切板内容只作为基准，不触发事件
            _hasBaseline = false;
            _timer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(_monitorInterval), DispatcherPriority.Background, OnTick);
            _timer.Start();
            OnTick(null, EventArgs.Empty);
        }

        public void Stop()
        {
            _timer?.Stop();
        }

        public string? GetCurrentText() => _lastText;

        public void SetText(string text)
        {
            // 自己写入的内容不当作新内容处理
            _lastText = text;
            var clipboard = GetClipboard();
            if (clipboard != null)
            {
                _ = clipboard.SetTextAsync(text);
            }
        }

        public void Clear()
        {
            _lastText = null;
            var clipboard = GetClipboard();
            if (clipboard != null)
            {
                _ = clipboard.ClearAsync();
            }
        }

        private async void OnTick(object? sender, EventArgs e)
        {
            if (_isChecking) return;
            _isChecking = true;
            try
            {
                var clipboard = GetClipboard();
                if (clipboard == null) return;

                var text = await clipboard.TryGetTextAsync();
                if (!_hasBaseline)
                {
                    _hasBaseline = true;
                    _lastText = text;
                    return;
                }

                if (string.IsNullOrEmpty(text) || text == _lastText) return;

                _lastText = text;
                ClipboardChanged?.Invoke(this, new ClipboardChangedEventArgs(text));
                _linkHandler.ProcessClipboardText(text);
            }
            catch (Exception)
            {
                // 剪切板暂时不可读时等待下一次轮询
            }
            finally
            {
                _isChecking = false;
            }
        }

        private static IClipboard? GetClipboard()
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                return null;

            var window = desktop.MainWindow;
            if (window == null && desktop.Windows.Count > 0)
            {
                window = desktop.Windows[0];
            }
            return window?.Clipboard;
        }
    }
}
