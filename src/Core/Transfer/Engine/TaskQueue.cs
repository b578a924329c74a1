/*
 * Holds transfer tasks in a pending list and an active list and moves them between the two under
 * one shared lock, choosing by priority, with at most a set number active at once. Start launches
 * a single background loop. The loop takes a semaphore slot, picks the highest-priority pending
 * task, moves it to the active list and hands it to a watcher. The watcher does no transfer work
 * itself: it polls the task until the task stops reporting active, then removes it, raises an
 * event and gives the slot back. Enqueue, Cancel and the query methods may be called from other
 * threads while the loop runs, and StopAsync cancels the shared token and waits for the loop to
 * finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Core.Transfer.Engine
{
    /// <summary>
    /// 非泛型队列接口（供调度器统一管理）
    /// </summary>
    public interface ITaskQueue
    {
        /// <summary>
        /// Lets a caller stop a queue or read its counts without knowing its task type;
        /// TaskScheduler relies on this because it stores queues as plain objects.
        /// </summary>
        Task StopAsync();
        (int PendingCount, int ActiveCount, int TotalCount) GetStats();
    }

    /// <summary>
    /// 任务队列
    /// </summary>
    public class TaskQueue<T> : ITaskQueue where T : TransferTask
    {
        /// <summary>
        /// Tasks waiting for a slot. ProcessQueueAsync uses a stable sort, so insertion order
        /// breaks ties between tasks of equal priority.
        /// </summary>
        private readonly List<T> _pendingTasks = [];
        /// <summary>
        /// Tasks holding a slot. A task leaves this list only when its watcher sees that it is no
        /// longer active, even after Cancel has been called on it.
        /// </summary>
        private readonly List<T> _activeTasks = [];
        private readonly object _lock = new();
        private readonly int _maxConcurrent;
        /// <summary>
        /// Counts free slots. A slot is taken in ProcessQueueAsync and given back either in
        /// ProcessTaskAsync's finally block or at once when nothing can be picked.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        /// <summary>
        /// Created once and never replaced. After StopAsync cancels it, a later Start runs a loop
        /// whose first WaitAsync throws on the cancelled token, so that loop ends straight away.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private Task? _processingTask;
        private bool _isRunning;

        /// <summary>
        /// 任务开始事件
        /// </summary>
        public event EventHandler<T>? TaskStarted;

        /// <summary>
        /// 任务完成事件
        /// </summary>
        public event EventHandler<T>? TaskCompleted;

        /// <summary>
        /// 任务失败事件
        /// </summary>
        public event EventHandler<T>? TaskFailed;

        /// <summary>
        /// 任务取消事件
        /// </summary>
        public event EventHandler<T>? TaskCancelled;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="maxConcurrent">最大并发数</param>
        public TaskQueue(int maxConcurrent = 3)
        {
            // A semaphore with zero slots would never hand out a task, so zero and negative values
            // are rejected.
            if (maxConcurrent <= 0)
                throw new ArgumentException("maxConcurrent must be greater than 0", nameof(maxConcurrent));

            _maxConcurrent = maxConcurrent;
            _semaphore = new SemaphoreSlim(maxConcurrent, maxConcurrent);
            _cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// 启动队列
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                // Repeated Start calls return here, so only one processing loop exists at a time.
                if (_isRunning)
                    return;

                _isRunning = true;
                _processingTask = Task.Run(ProcessQueueAsync);
            }
        }

        /// <summary>
        /// 停止队列
        /// </summary>
        public async Task StopAsync()
        {
            lock (_lock)
            {
                if (!_isRunning)
                    return;

                // The loop and every watcher poll this flag. Clearing it makes watchers stop
                // waiting and finish through the TaskCompleted path.
                _isRunning = false;
            }

            _cancellationTokenSource.Cancel();

            if (_processingTask != null)
            {
                // Only the loop is awaited, so watchers may still be removing their tasks and
                // raising events when this returns.
                await _processingTask;
            }
        }

        /// <summary>
        /// 添加任务
        /// </summary>
        public void Enqueue(T task)
        {
            lock (_lock)
            {
                // A task whose TaskId is already pending or active is dropped without notice.
                // Enqueue works before Start; the task simply waits in the list until the loop
                // runs.
                if (_pendingTasks.Any(t => t.TaskId == task.TaskId) ||
                    _activeTasks.Any(t => t.TaskId == task.TaskId))
                {
                    return;
                }

                _pendingTasks.Add(task);
            }
        }

        /// <summary>
        /// 批量添加任务
        /// </summary>
        public void EnqueueRange(IEnumerable<T> tasks)
        {
            // Each item takes the lock separately, so the loop can start early items before later
            // ones are added.
            foreach (T task in tasks)
            {
                Enqueue(task);
            }
        }

        /// <summary>
        /// 取消任务
        /// </summary>
        public bool Cancel(string taskId)
        {
            lock (_lock)
            {
                // 先在等待队列中查找
                T? pendingTask = _pendingTasks.FirstOrDefault(t => t.TaskId == taskId);
                // The event is raised while the lock is held. Other threads that call into the
                // queue wait until the handlers return.
                if (pendingTask != null)
                {
                    _pendingTasks.Remove(pendingTask);
                    pendingTask.Cancel();
                    TaskCancelled?.Invoke(this, pendingTask);
                    return true;
                }

                // 再在执行队列中查找（会异步中断）
                T? activeTask = _activeTasks.FirstOrDefault(t => t.TaskId == taskId);
                if (activeTask != null)
                {
                    // The task keeps its place in the active list and its slot until its watcher
                    // sees IsActive become false.
                    activeTask.Cancel();
                    TaskCancelled?.Invoke(this, activeTask);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// 取消所有任务
        /// </summary>
        public void CancelAll()
        {
            // The loops run over copies, so a handler may call back into the queue on the same
            // thread (the lock is reentrant) without breaking the iteration. Pending tasks are
            // then cleared, while active tasks stay until their watchers remove them.
            lock (_lock)
            {
                // 取消所有等待中的任务
                foreach (T task in _pendingTasks.ToList())
                {
                    task.Cancel();
                    TaskCancelled?.Invoke(this, task);
                }
                _pendingTasks.Clear();

                // 取消所有执行中的任务（异步中断）
                foreach (T task in _activeTasks.ToList())
                {
                    task.Cancel();
                    TaskCancelled?.Invoke(this, task);
                }
            }
        }

        /// <summary>
        /// 获取任务
        /// </summary>
        public T? GetTask(string taskId)
        {
            lock (_lock)
            {
                // The pending list is searched first; null is returned when neither list holds the
                // id.
                return _pendingTasks.FirstOrDefault(t => t.TaskId == taskId) ??
                       _activeTasks.FirstOrDefault(t => t.TaskId == taskId);
            }
        }

        /// <summary>
        /// 获取所有任务
        /// </summary>
        public List<T> GetAllTasks()
        {
            lock (_lock)
            {
                // Builds a new list on every call, pending tasks first, so changing the list does
                // not affect the queue. The task objects themselves are shared, not copied.
                List<T> allTasks = [];
                allTasks.AddRange(_pendingTasks);
                allTasks.AddRange(_activeTasks);
                return allTasks;
            }
        }

        /// <summary>
        /// 获取统计信息
        /// </summary>
        public (int PendingCount, int ActiveCount, int TotalCount) GetStats()
        {
            lock (_lock)
            {
                return (_pendingTasks.Count, _activeTasks.Count, _pendingTasks.Count + _activeTasks.Count);
            }
        }

        /// <summary>
        /// 处理队列
        /// </summary>
        private async Task ProcessQueueAsync()
        {
            // This flag is read without the lock; StopAsync clearing it ends the loop at the next
            // pass.
            while (_isRunning)
            {
                try
                {
                    // Waits until a slot is free. When StopAsync cancels the token, this throws
                    // OperationCanceledException, which ends the loop below.
                    await _semaphore.WaitAsync(_cancellationTokenSource.Token);

                    // Only tasks whose IsPending is true are picked; the rest stay in the list and
                    // are skipped on every pass. For tasks with priorities 1, 5 and 5 enqueued in
                    // that order, the first 5 wins.
                    T? task = null;
                    lock (_lock)
                    {
                        // 按优先级获取任务
                        task = _pendingTasks
                            .Where(t => t.IsPending)
                            .OrderByDescending(t => t.Priority)
                            .FirstOrDefault();

                        if (task != null)
                        {
                            _pendingTasks.Remove(task);
                            _activeTasks.Add(task);
                        }
                    }

                    if (task != null)
                    {
                        // Not awaited: the watcher runs on its own and releases the slot itself.
                        _ = ProcessTaskAsync(task);
                    }
                    else
                    {
                        // Nothing to pick, so the slot goes back at once and the loop sleeps 100
                        // ms before looking again. A cancel during the sleep ends the loop.
                        _semaphore.Release();
                        await Task.Delay(100, _cancellationTokenSource.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // This pause is not tied to the token, so StopAsync can wait up to a second
                    // longer.
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// 异步处理任务
        /// </summary>
        private async Task ProcessTaskAsync(T task)
        {
            try
            {
                // Raised on the watcher. If a handler throws, the task takes the catch path and
                // TaskFailed is raised instead.
                TaskStarted?.Invoke(this, task);

                // 等待任务完成（由具体传输器处理）
                while (task.IsActive && _isRunning)
                {
                    // Polls every 100 ms and stops when the task is no longer active or the queue
                    // has stopped.
                    await Task.Delay(100);
                }

                lock (_lock)
                {
                    _activeTasks.Remove(task);
                }

                // Raised however the poll ends: the task finished, was cancelled, or the queue
                // stopped. If a handler throws here, TaskFailed follows for the same task.
                TaskCompleted?.Invoke(this, task);
            }
            catch (Exception)
            {
                // 异常：任务执行失败

                lock (_lock)
                {
                    _activeTasks.Remove(task);
                }

                TaskFailed?.Invoke(this, task);
            }
            finally
            {
                // Runs on every path, balancing the WaitAsync in ProcessQueueAsync.
                _semaphore.Release();
            }
        }
    }
}
