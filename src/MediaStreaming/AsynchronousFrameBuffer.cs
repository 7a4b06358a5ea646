/*
 * Decouples the caller's writes from a downstream write filter: Write queues media frames in a
 * bounded Buffer, and a background thread started by Start takes them one at a time and forwards
 * them to Output. The Buffer's semaphores make Write block while the queue is full, for at most
 * frameBufferTimeout, and make the output thread block while it is empty; its cancellation token
 * wakes both sides. Stop raises isStopping under lockObject, cancels the buffer, joins the thread
 * and then stops Output. A MediaException thrown by Output on the output thread is stored and
 * rethrown, wrapped, by the next Write.
 */
namespace AcsCore.MediaStreaming {
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Axis.Core.Contracts;
    using Axis.Core.Logging;
    using Axis.MediaStreaming;
    using Axis.MediaStreaming.MediaExceptions;

    public class AsynchronousFrameBuffer : IWriteFilter<MediaFrame> {
        /// <summary>
        /// By default a writer waits up to 60 seconds for free space, and Stop waits 1 minute, then
        /// a further 10, before aborting the output thread.
        /// </summary>
        private static readonly TimeSpan FrameBufferTimeoutDefault = TimeSpan.FromSeconds(60.0);
        private static readonly TimeSpan ThreadWaitWarnTimeoutDefault = TimeSpan.FromMinutes(1.0);
        private static readonly TimeSpan ThreadWaitErrorTimeoutDefault = TimeSpan.FromMinutes(10.0);

        private readonly ILog log = Log.Create();
        private readonly int maxNumberFrames;
        private readonly bool doFlushOnStop;
        private readonly TimeSpan frameBufferTimeout;
        private readonly TimeSpan threadWaitWarnTimeout;
        private readonly TimeSpan threadWaitErrorTimeout;

        private readonly object lockObject = new object();

        /// <summary>
        /// Shared between the caller's thread and the output thread, so every read and write goes
        /// through lockObject; the output loop checks it before taking each frame.
        /// </summary>
        private bool isStopping;

        private Buffer buffer;

        private ManualResetEvent outputThreadStartedEvent;
        private ManualResetEvent outputThreadStoppedEvent;

        private IWriteFilter<MediaFrame> output;
        private Thread outputThread;

        /// <summary>
        /// Set by the output thread when Output throws a MediaException and reset only by Start, so
        /// every Write after a failure keeps throwing until the next Start.
        /// </summary>
        private MediaException outputException;

        public AsynchronousFrameBuffer(
            int maxNumberFrames,
            bool doFlushOnStop = false,
            TimeSpan? frameBufferTimeout = null,
            TimeSpan? threadWaitWarnTimeout = null,
            TimeSpan? threadWaitErrorTimeout = null) {
            Parameter.Requires(maxNumberFrames >= 0);

            this.log.Debug($"Creating instance using max number of frames: {maxNumberFrames}");
            this.maxNumberFrames = maxNumberFrames;
            this.doFlushOnStop = doFlushOnStop;
            this.frameBufferTimeout = frameBufferTimeout ?? FrameBufferTimeoutDefault;
            this.threadWaitWarnTimeout = threadWaitWarnTimeout ?? ThreadWaitWarnTimeoutDefault;
            this.threadWaitErrorTimeout = threadWaitErrorTimeout ?? ThreadWaitErrorTimeoutDefault;
        }

        public event EventHandler OutputThreadStarted;

        public event EventHandler OutputThreadStopped;

        /// <summary>
        /// May be assigned only once; a second assignment throws even after Stop, so a restarted
        /// instance always feeds the same filter.
        /// </summary>
        public IWriteFilter<MediaFrame> Output {
            get => this.output;

            set {
                if (this.output != null) {
                    throw new InvalidOperationException("Output filter already set.");
                }

                this.output = value;
            }
        }

        /// <summary>
        /// Needs Output to be set and the instance not running; Stop clears outputThread, so Start
        /// can run again with a fresh buffer, events and stored exception.
        /// </summary>
        public void Start() {
            if (this.output == null) {
                throw new InvalidOperationException("Missing output filter.");
            }

            if (this.outputThread != null) {
                throw new InvalidOperationException("The filter is already started.");
            }

            this.log.Debug("Start");

            lock (this.lockObject) {
                this.isStopping = false;
            }

            this.buffer = new Buffer(this.maxNumberFrames, this.frameBufferTimeout);
            this.outputThreadStartedEvent = new ManualResetEvent(false);
            this.outputThreadStoppedEvent = new ManualResetEvent(false);
            this.outputException = null;
            this.outputThread = new Thread(this.OutputThread);
            this.outputThread.Name = this.outputThread.ManagedThreadId + "_AsynchronousFrameBufferOutput";
            this.outputThread.IsBackground = true;
            this.outputThread.Start();

            // Blocks until the output thread has reached InternalStart, so Output is started only
            // once its consumer thread is running.
            this.outputThreadStartedEvent.WaitOne();

            this.log.Info("Start output");
            this.output.Start();

            // Output.Start may have let the output thread fail already, so a stored failure is
            // reported to the caller of Start.
            this.ThrowIfOutputException();
        }

        /// <summary>
        /// Does nothing when not started; otherwise the order matters: the flag makes the loop
        /// exit, and the cancel wakes a GetNextFrame blocked on an empty queue so the thread can
        /// see the flag.
        /// </summary>
        public void Stop() {
            this.log.Debug("Stop");

            if (this.outputThread == null) {
                return;
            }

            lock (this.lockObject) {
                this.isStopping = true;
            }

            this.buffer.Cancel();

            this.WaitForOutputThreadToStop();

            this.outputThread = null;
            this.outputThreadStartedEvent.Dispose();
            this.outputThreadStartedEvent = null;
            this.buffer.Dispose();
            this.buffer = null;

            // The thread has already ended here, so this only confirms that InternalStop signalled
            // before the event is disposed; Output is stopped last, after any flushed frames
            // reached it.
            this.outputThreadStoppedEvent.WaitOne();
            this.outputThreadStoppedEvent.Dispose();
            this.outputThreadStoppedEvent = null;

            this.log.Info("Stop output");
            this.output.Stop();
        }

        /// <summary>
        /// Can block for up to frameBufferTimeout while the queue is full, and then throws a
        /// GeneralMediaException.
        /// </summary>
        public void Write(MediaFrame mediaItem) {
            Parameter.RequiresNotNull(mediaItem);
            this.log.Trace("Write {0}", mediaItem);

            this.ThrowIfOutputException();

            try {
                this.buffer.Add(mediaItem);
            }
            catch (OperationCanceledException) {
                this.ThrowIfOutputException();
            }
        }

        public FilterInfo GetFilterInfo() {
            return new FilterInfo(
                nameof(AsynchronousFrameBuffer),
                this.GetHashCode(),
                new Dictionary<string, string> {
                    {
                        nameof(this.maxNumberFrames), $"{this.maxNumberFrames}"
                    }, {
                        nameof(this.frameBufferTimeout), $"{this.frameBufferTimeout}"
                    }, {
                        nameof(this.doFlushOnStop), $"{this.doFlushOnStop}"
                    }
                },
                new[] {this.Output.GetFilterInfo()});
        }

        /// <summary>
        /// Runs on the background thread. A MediaException is stored for the writer; any other
        /// non-fatal exception is only logged when it happens during Stop and otherwise escapes
        /// this thread. The finally block still signals outputThreadStoppedEvent in every case.
        /// </summary>
        private void OutputThread() {
            try {
                this.InternalStart();

                while (this.ShouldRun()) {
                    this.OutputThreadIteration();
                }

                if (this.doFlushOnStop) {
                    this.FlushRemainingFrames();
                }
            }
            catch (MediaException e) {
                this.log.Warn("Exception in output thread: {0}", e);

                // isStopping is cleared under the same lock that publishes the exception, so
                // callers see one consistent state.
                lock (this.lockObject) {
                    this.isStopping = false;
                    this.outputException = e;
                }

                // Wakes any Write blocked on a full queue so that it reaches
                // ThrowIfOutputException instead of waiting for the timeout.
                this.buffer.Cancel();
            }
            catch (Exception e) when (e.IsNotFatal()) {
                lock (this.lockObject) {
                    if (this.isStopping) {
                        this.log.Warn("An error occurred while trying to stop output thread: {0}", e);
                    }
                    else {
                        throw;
                    }
                }
            }
            finally {
                this.InternalStop();
            }
        }

        private void OutputThreadIteration() {
            try {
                // Waits with no timeout until a frame is queued or the buffer is cancelled.
                var frame = this.buffer.GetNextFrame();
                this.WriteToOutput(frame);
            }
            catch (OperationCanceledException) {
                this.log.Debug("Getting next frame from buffer cancelled.");
            }
        }

        private void InternalStart() {
            // Releases the Start call waiting on this event; the OutputThreadStarted handlers run
            // on the output thread.
            this.outputThreadStartedEvent.Set();
            this.OutputThreadStarted?.Invoke(this, EventArgs.Empty);
        }

        private void InternalStop() {
            this.outputThreadStoppedEvent.Set();
            this.OutputThreadStopped?.Invoke(this, EventArgs.Empty);
        }

        private bool ShouldRun() {
            lock (this.lockObject) {
                return !this.isStopping;
            }
        }

        private void WriteToOutput(MediaFrame mediaFrame) {
            this.log.Trace("Write to output {0}", mediaFrame);

            this.output.Write(mediaFrame);
        }

        private void FlushRemainingFrames() {
            // Runs only after the loop has ended, and writes the frames still queued in arrival
            // order, because GetAllFrames takes them without waiting on the semaphores.
            foreach (var frame in this.buffer.GetAllFrames()) {
                this.WriteToOutput(frame);
            }
        }

        /// <summary>
        /// Waits in two steps so a slow stop is logged as a warning first; with the defaults the
        /// thread is aborted only after 11 minutes in total.
        /// </summary>
        private void WaitForOutputThreadToStop() {
            if (this.outputThread.Join(this.threadWaitWarnTimeout)) {
                return;
            }

            this.log.Warn("Expected output thread to have stopped.");

            if (this.outputThread.Join(this.threadWaitErrorTimeout)) {
                return;
            }

            this.log.Error(
                "Timeout while waiting for output thread {0} - '{1}' to stop. Aborting thread.",
                this.outputThread.ManagedThreadId,
                this.outputThread.Name);

            this.outputThread.Abort();
        }

        /// <summary>
        /// Wraps the stored exception in a new GeneralMediaException each time, keeping the output
        /// thread's exception as the inner one.
        /// </summary>
        private void ThrowIfOutputException() {
            lock (this.lockObject) {
                if (this.outputException != null) {
                    throw new GeneralMediaException("Exception occurred in output thread.", this.outputException);
                }
            }
        }

        /// <summary>
        /// Bounded FIFO queue: freeSpace counts empty slots and availableFrames counts queued
        /// frames, so their counts add up to size except during an Add or GetNextFrame. The queue
        /// itself is guarded by its own lock.
        /// </summary>
        private class Buffer : IDisposable {
            private readonly CancellationTokenSource cts = new CancellationTokenSource();
            private readonly object lockObject = new object();
            private readonly Queue<MediaFrame> frameQueue;
            private readonly Semaphore availableFrames;
            private readonly Semaphore freeSpace;
            private readonly TimeSpan frameBufferTimeout;

            /// <summary>
            /// freeSpace starts full and availableFrames empty; for a size of 3 that is three free
            /// slots and no frames.
            /// </summary>
            public Buffer(int size, TimeSpan frameBufferTimeout) {
                this.frameQueue = new Queue<MediaFrame>(size);
                this.availableFrames = new Semaphore(0, size);
                this.freeSpace = new Semaphore(size, size);
                this.frameBufferTimeout = frameBufferTimeout;
            }

            public void Add(MediaFrame mediaFrame) {
                // Takes a free slot before enqueuing and signals a queued frame after it, so a
                // reader woken by availableFrames always finds an item to dequeue.
                this.WaitFor(this.freeSpace, this.frameBufferTimeout);

                lock (this.lockObject) {
                    this.frameQueue.Enqueue(mediaFrame);
                }

                Notify(this.availableFrames);
            }

            public MediaFrame GetNextFrame() {
                // Mirrors Add: takes a queued frame, dequeues it, then returns a free slot to any
                // blocked writer.
                this.WaitFor(this.availableFrames);

                MediaFrame mediaFrame;
                lock (this.lockObject) {
                    mediaFrame = this.frameQueue.Dequeue();
                }

                Notify(this.freeSpace);

                return mediaFrame;
            }

            public IReadOnlyList<MediaFrame> GetAllFrames() {
                lock (this.lockObject) {
                    var frames = this.frameQueue.ToArray();
                    // The copy is taken before the queue is cleared, under one lock, so no frame
                    // is lost between the two.
                    this.ClearQueue();

                    return frames;
                }
            }

            public void Cancel() {
                this.cts.Cancel();
            }

            public void Dispose() {
                this.cts.Dispose();

                this.availableFrames?.Dispose();
                this.freeSpace?.Dispose();
            }

            /// <summary>
            /// WaitAny reports the lowest signalled index, so when a slot or frame is available it
            /// is taken even if the buffer is already cancelled; cancellation surfaces only while
            /// the semaphore is empty.
            /// </summary>
            private void WaitFor(Semaphore semaphore, TimeSpan? timeout = default) {
                var waitResult = WaitHandle.WaitAny(
                    new WaitHandle[] {
                        semaphore, this.cts.Token.WaitHandle
                    },
                    timeout ?? Timeout.InfiniteTimeSpan);

                switch (waitResult) {
                    // Only Add passes a timeout; GetNextFrame waits without limit.
                    case WaitHandle.WaitTimeout:
                        throw new GeneralMediaException("Waiting for buffer timed out.");
                    case 0:
                        break;
                    case 1:
                        throw new OperationCanceledException(this.cts.Token);
                    default:
                        throw Asserter.FailException($"Unknown signal index {waitResult}");
                }
            }

            private static void Notify(Semaphore semaphore) => semaphore.Release();

            /// <summary>
            /// Keeps the semaphores in step with the now empty queue: for three queued frames it
            /// takes three counts from availableFrames, which are all there, and returns three to
            /// freeSpace. The Count does not change inside the loop because the queue is cleared
            /// only afterwards.
            /// </summary>
            private void ClearQueue() {
                for (var i = 0; i < this.frameQueue.Count; i++) {
                    this.availableFrames.WaitOne();
                    this.freeSpace.Release();
                }

                this.frameQueue.Clear();
            }
        }
    }
}
