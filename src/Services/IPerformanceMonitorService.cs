using System;
using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// 性能监控服务接口
    /// </summary>
    public interface IPerformanceMonitorService
    {
        /// <summary>
        /// 开始计时操作
        /// </summary>
        /// <param name="operationName">操作名称</param>
        /// <returns>操作ID</returns>
        string StartOperation(string operationName);

        /// <summary>
        /// 结束计时操作
        /// </summary>
        /// <param name="operationId">操作ID</param>
        void EndOperation(string operationId);

        /// <summary>
        /// 记录操作耗时
        /// </summary>
        /// <param name="operationName">操作名称</param>
        /// <param name="durationMs">耗时（毫秒）</param>
        void RecordDuration(string operationName, long durationMs);

        /// <summary>
        /// 记录错误
        /// </summary>
        /// <param name="operationName">操作名称</param>
        /// <param name="exception">异常</param>
        void RecordError(string operationName, Exception exception);

        /// <summary>
        /// 记录自定义指标
        /// </summary>
        /// <param name="metricName">指标名称</param>
        /// <param name="value">值</param>
        void RecordMetric(string metricName, double value);

        /// <summary>
        /// 获取统计数据
        /// </summary>
        /// <param name="operationName">操作名称（null表示获取所有）</param>
        /// <returns>统计数据</returns>
        PerformanceStats GetStats(string? operationName = null);

        /// <summary>
        /// 清除统计数据
        /// </summary>
        void ClearStats();

        /// <summary>
        /// 异步测量执行时间
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="operationName">操作名称</param>
        /// <param name="operation">操作</param>
        /// <returns>操作结果</returns>
        Task<T> MeasureAsync<T>(
            string operationName,
            Func<Task<T>> operation);

        /// <summary>
        /// 同步测量执行时间
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="operationName">操作名称</param>
        /// <param name="operation">操作</param>
        /// <returns>操作结果</returns>
        T Measure<T>(
            string operationName,
            Func<T> operation);
    }
}
