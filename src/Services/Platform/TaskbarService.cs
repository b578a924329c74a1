using System;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 任务栏进度服务
    /// Linux 没有统一的任务栏进度接口，进度显示在主窗口标题前缀中（如 "[45%] "）
    /// </summary>
    public class TaskbarService : ITaskbarService
    {
        private static readonly Regex TitlePrefix = new(@"^\[[^\]]*\] ", RegexOptions.Compiled);

        private double _progress;
        private TaskbarState _state = TaskbarState.None;

        public bool IsSupported => true;

        public void SetProgress(double progress)
        {
            _progress = Math.Clamp(progress, 0.0, 1.0);
            if (_state == TaskbarState.None)
            {
                _state = TaskbarState.Normal;
            }
            UpdateTitle();
        }

        public void SetState(TaskbarState state)
        {
            _state = state;
            UpdateTitle();
        }

        private void UpdateTitle()
        {
            var percent = (int)Math.Round(_progress * 100);
            var prefix = _state switch
            {
                TaskbarState.Normal => $"[{percent}%] ",
                TaskbarState.Paused => $"[{percent}% 暂停] ",
                TaskbarState.Error => "[错误] ",
                TaskbarState.Indeterminate => "[…] ",
                _ => string.Empty
            };

            Dispatcher.UIThread.Post(() =>
            {
                if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
                    return;

                var baseTitle = TitlePrefix.Replace(window.Title ?? string.Empty, string.Empty);
                window.Title = prefix + baseTitle;
            });
        }
    }
}
