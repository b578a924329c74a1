using System;
using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// 视频本地代理服务接口
    /// 通过本地 HTTP 代理转发请求，解决微信等浏览器内核无法播放 115 视频的问题
    /// </summary>
    public interface IVideoProxyService : IDisposable
    {
        /// <summary>
        /// 启动本地代理服务
        /// </summary>
        Task StartAsync();

        /// <summary>
        /// 停止本地代理服务
        /// </summary>
        void Stop();

        /// <summary>
        /// 获取本地代理 URL
        /// 将实际视频 URL 转换为本地代理地址
        /// </summary>
        /// <param name="actualUrl">实际视频 URL（115 云端播放地址）</param>
        /// <returns>本地代理 URL，如 http://localhost:11511/video?url=xxx</returns>
        string GetProxyUrl(string actualUrl);
        
        /// <summary>
        /// 获取代理服务是否正在运行
        /// </summary>
        bool IsRunning { get; }
        
        /// <summary>
        /// 设置音频轨道
        /// -1 = 自动选择最佳音轨
        /// 0-999 = 按顺序选择第 N 个音轨（使用 -map 0:a:N）
        /// </summary>
        void SetAudioTrack(int trackIndex);
    }
}
