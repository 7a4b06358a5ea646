/*
 * TaskScheduler that starts a new background thread for each queued task; the thread dequeues one
 * task and runs it. Nothing runs inline, so every task executes on a thread of its own. Dispose
 * only sets a flag. After it, new tasks are not queued, and threads that have not yet reached
 * their check return without running a task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Axis.Core.Contracts;

namespace AcsCore.MediaStreaming
{
    /// <summary> Task scheduler that runs each queued task on its own background thread</summary>
    /// <remarks> Inspired by https://msdn.microsoft.com/en-us/library/system.threading.tasks.taskscheduler.aspx </remarks>
    internal sealed class StreamingTaskScheduler : TaskScheduler, IDisposable
    {
        private const string PoolName = "StreamPool";

        private readonly ConcurrentQueue<Task> queuedTasks = new ConcurrentQueue<Task>();
        private readonly object syncRoot = new object();

        private bool isDisposed;

        public void Dispose()
        {
            lock (this.syncRoot)
            {
                if (this.isDisposed) return;
                this.isDisposed = true;
            }
        }

        protected override void QueueTask(Task task)
        {
            lock (this.syncRoot)
            {
                // A task queued after Dispose is dropped without running, so it never completes.
                if (this.isDisposed) return;
            }

            this.queuedTasks.Enqueue(task);
            // One thread per enqueue keeps the numbers of threads and queued tasks equal, which
            // the worker's assertion relies on.
            this.StartThread();
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Refusing inline execution means waiting on a task never runs it on the waiting
            // thread.
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (this.syncRoot)
            {
                return this.queuedTasks.ToArray();
            }
        }

        private void StartThread()
        {
            var thread = new Thread(this.WorkerThread) { IsBackground = true };
            // ManagedThreadId is available before Start and gives names such as 12_StreamPool.
            thread.Name = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", thread.ManagedThreadId, PoolName);
            thread.Start();
        }

        private void WorkerThread()
        {
            lock (this.syncRoot)
            {
                // A thread that starts after Dispose leaves its task queued and unrun.
                if (this.isDisposed) return;
            }

            // The queue is first-in first-out, so a thread may run a task queued by another call;
            // the counts still match.
            Asserter.Requires(queuedTasks.TryDequeue(out var task));
            this.TryExecuteTask(task);
        }
    }
}
