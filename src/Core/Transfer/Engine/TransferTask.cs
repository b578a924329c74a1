using System;

namespace Talrovik.Core.Transfer.Engine
{
    /// <summary>
    /// 传输任务基类
    /// </summary>
    public abstract class TransferTask
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskId { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// 任务优先级
        /// </summary>
        public abstract int Priority { get; }

        /// <summary>
        /// 是否待处理
        /// </summary>
        public abstract bool IsPending { get; }

        /// <summary>
        /// 是否进行中
        /// </summary>
        public abstract bool IsActive { get; }

        /// <summary>
        /// 取消任务
        /// </summary>
        public abstract void Cancel();
    }
}
