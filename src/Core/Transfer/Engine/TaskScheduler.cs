/*
 * Keeps named task queues of any task type in one lock-guarded dictionary, so they can be found,
 * stopped and reported on together. A queue is started as soon as it is registered. A later lookup
 * must use the same task type to get the queue back, while stopping and statistics go through the
 * non-generic interface.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talrovik.Core.Transfer.Engine
{
    /// <summary>
    /// 任务调度器
    /// </summary>
    public class TaskScheduler
    {
        /// <summary>
        /// Values are stored as object because the task type differs from one queue to the next.
        /// </summary>
        private readonly Dictionary<string, object> _queues = [];
        private readonly object _lock = new();

        /// <summary>
        /// 注册队列
        /// </summary>
        public void RegisterQueue<T>(string name, TaskQueue<T> queue) where T : TransferTask
        {
            lock (_lock)
            {
                if (_queues.ContainsKey(name))
                    throw new InvalidOperationException($"Queue already registered: {name}");

                _queues[name] = queue;
                // Starts while the lock is held. Entries are never removed, so a name stays taken
                // even after its queue stops.
                queue.Start();
            }
        }

        /// <summary>
        /// 获取队列
        /// </summary>
        public TaskQueue<T>? GetQueue<T>(string name) where T : TransferTask
        {
            lock (_lock)
            {
                if (_queues.TryGetValue(name, out object? queue))
                {
                    // Returns null both when the name is unknown and when T differs from the type
                    // used at registration.
                    return queue as TaskQueue<T>;
                }
                return null;
            }
        }

        /// <summary>
        /// 停止所有队列
        /// </summary>
        public async Task StopAllAsync()
        {
            List<Task> stopTasks = [];
            lock (_lock)
            {
                foreach (object queue in _queues.Values)
                {
                    if (queue is ITaskQueue taskQueue)
                    {
                        // Each StopAsync is begun under the lock but awaited after the lock is
                        // released, so the queues stop in parallel and other scheduler calls are
                        // not blocked meanwhile.
                        stopTasks.Add(taskQueue.StopAsync());
                    }
                }
            }

            await Task.WhenAll(stopTasks);
        }

        /// <summary>
        /// 获取所有统计信息
        /// </summary>
        public Dictionary<string, (int PendingCount, int ActiveCount, int TotalCount)> GetAllStats()
        {
            lock (_lock)
            {
                Dictionary<string, (int PendingCount, int ActiveCount, int TotalCount)> stats = [];

                foreach (KeyValuePair<string, object> kvp  in _queues)
                {
                    if (kvp.Value is ITaskQueue queue)
                    {
                        // One entry per registered name, taken at the moment of the call.
                        stats[kvp.Key] = queue.GetStats();
                    }
                }

                return stats;
            }
        }
    }
}
