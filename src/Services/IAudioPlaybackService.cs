using System;
using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// 音频播放服务接口
    /// </summary>
    public interface IAudioPlaybackService
    {
        event EventHandler? PlaybackEnded;
        event EventHandler<string>? PlaybackError;
        event EventHandler<TimeSpan>? DurationChanged;
        event EventHandler<TimeSpan>? TimeChanged;

        Task<bool> InitializeAsync();
        Task<bool> LoadAsync(string url);
        void Play();
        void Pause();
        void Stop();
        void SetVolume(double volume);
        void SetPosition(double position);
        TimeSpan GetDuration();
    }
}
