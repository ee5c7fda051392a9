/*
 * A TaskScheduler that runs its queued tasks in order on thread-pool threads, with at most the
 * given number of them running at once. Each worker takes tasks off the queue until it is empty;
 * a new worker starts only while fewer than the maximum are running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectorWFMV3
{
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        // True on the threads that are running this scheduler's work
        [ThreadStatic]
        private static bool _current_thread_is_worker;

        private readonly LinkedList<Task> _tasks = new LinkedList<Task>(); // locked over itself
        private readonly int _max_concurrency;
        private int _running_workers = 0;

        public LimitedConcurrencyLevelTaskScheduler(int max_concurrency)
        {
            if (max_concurrency < 1)
                throw new ArgumentOutOfRangeException(nameof(max_concurrency));
            _max_concurrency = max_concurrency;
        }

        public override int MaximumConcurrencyLevel
        {
            get { return _max_concurrency; }
        }

        protected override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                if (_running_workers < _max_concurrency)
                {
                    _running_workers++;
                    ThreadPool.UnsafeQueueUserWorkItem(_ => RunWorker(), null);
                }
            }
        }

        private void RunWorker()
        {
            _current_thread_is_worker = true;
            try
            {
                while (true)
                {
                    Task task;
                    lock (_tasks)
                    {
                        if (_tasks.Count == 0)
                        {
                            _running_workers--;
                            return;
                        }
                        task = _tasks.First.Value;
                        _tasks.RemoveFirst();
                    }
                    TryExecuteTask(task);
                }
            }
            finally
            {
                _current_thread_is_worker = false;
            }
        }

        // Only a worker thread may run a task inline, so the limit still holds
        protected override bool TryExecuteTaskInline(Task task, bool task_was_previously_queued)
        {
            if (!_current_thread_is_worker)
                return false;
            if (task_was_previously_queued && !TryDequeue(task))
                return false;
            return TryExecuteTask(task);
        }

        protected override bool TryDequeue(Task task)
        {
            lock (_tasks)
                return _tasks.Remove(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_tasks)
                return _tasks.ToArray();
        }
    }
}
