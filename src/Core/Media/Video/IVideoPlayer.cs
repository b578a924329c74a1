using System;
using System.Threading.Tasks;

namespace Talrovik.Core.Media.Video
{
    /// <summary>
    /// 视频播放器接口
    /// </summary>
    public interface IVideoPlayer : IDisposable
    {
        /// <summary>
        /// 是否正在播放
        /// </summary>
        bool IsPlaying { get; }

        /// <summary>
        /// 当前播放位置
        /// </summary>
        double Position { get; set; }

        /// <summary>
        /// 音量
        /// </summary>
        double Volume { get; set; }

        /// <summary>
        /// 总时长
        /// </summary>
        TimeSpan Duration { get; }

        /// <summary>
        /// 播放状态改变事件
        /// </summary>
        event EventHandler<bool> PlayingChanged;

        /// <summary>
        /// 播放位置改变事件
        /// </summary>
        event EventHandler<double> PositionChanged;

        /// <summary>
        /// 时长改变事件
        /// </summary>
        event EventHandler<TimeSpan> DurationChanged;

        /// <summary>
        /// 播放结束事件
        /// </summary>
        event EventHandler EndReached;

        /// <summary>
        /// 错误事件
        /// </summary>
        event EventHandler<string> Error;

        /// <summary>
        /// 加载媒体
        /// </summary>
        Task LoadMediaAsync(string url);

        /// <summary>
        /// 开始播放
        /// </summary>
        void Play();

        /// <summary>
        /// 暂停播放
        /// </summary>
        void Pause();

        /// <summary>
        /// 停止播放
        /// </summary>
        void Stop();

        /// <summary>
        /// 获取原生窗口句柄
        /// </summary>
        IntPtr GetNativeHandle();
    }
}
