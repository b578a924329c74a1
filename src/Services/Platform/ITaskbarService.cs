namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 任务栏服务接口
    /// </summary>
    public interface ITaskbarService
    {
        /// <summary>
        /// 设置进度
        /// </summary>
        /// <param name="progress">进度值 (0.0 - 1.0)</param>
        void SetProgress(double progress);

        /// <summary>
        /// 设置状态
        /// </summary>
        /// <param name="state">进度状态</param>
        void SetState(TaskbarState state);

        /// <summary>
        /// 是否支持
        /// </summary>
        bool IsSupported { get; }
    }

    /// <summary>
    /// 任务栏进度状态
    /// </summary>
    public enum TaskbarState
    {
        /// <summary>
        /// 无状态
        /// </summary>
        None,

        /// <summary>
        /// 正常状态
        /// </summary>
        Normal,

        /// <summary>
        /// 暂停状态
        /// </summary>
        Paused,

        /// <summary>
        /// 错误状态
        /// </summary>
        Error,

        /// <summary>
        /// 不确定状态（加载中）
        /// </summary>
        Indeterminate
    }
}
