using System.Collections.Generic;

namespace Talrovik.Models
{
    /// <summary>
    /// 浏览记录操作类型（All 也用作未识别类型）
    /// </summary>
    public enum OperationType
    {
        All,
        Image,
        Video,
        Audio,
        Document
    }

    /// <summary>
    /// 记录分组（按小时）
    /// </summary>
    public class OperationTimeGroup
    {
        /// <summary>
        /// 时间（HH:mm）
        /// </summary>
        public string TimeString { get; set; } = string.Empty;

        /// <summary>
        /// 设备平台
        /// </summary>
        public string Platform { get; set; } = string.Empty;

        /// <summary>
        /// 摘要描述
        /// </summary>
        public string SummaryDescription { get; set; } = string.Empty;

        /// <summary>
        /// 该时间段的记录
        /// </summary>
        public List<OperationRecord> Records { get; set; } = new();
    }
}
