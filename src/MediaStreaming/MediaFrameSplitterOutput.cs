/*
 * Per-consumer branch of a media frame splitter: the owner pushes frames in with TryWrite and a
 * consumer thread pulls them with Read, through a concurrent queue whose length a semaphore
 * counts. Each enqueue releases the semaphore once, and each successful wait dequeues once. Abort
 * and Dispose cancel a token that wakes a blocked reader. Disconnect instead appends an
 * end-of-stream frame, so the reader first drains what is already queued. Overflow, judged by the
 * owner's callback, is sticky: afterwards writes fail and reads throw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace AcsCore.MediaStreaming
{
    internal sealed class MediaFrameSplitterOutput : IMediaFrameSplitterOutput
    {
        private readonly ILog log = Log.Create();

        private readonly IMediaFrameSplitter owner;
        private readonly ConcurrentQueue<MediaFrame> frameQueue;

        /// <summary>
        /// Given the current frame count and the byte total including the incoming frame; true
        /// rejects the write and marks this output overflown.
        /// </summary>
        private readonly MediaFrameSplitter.IsSplitterBufferOverflown isBufferOverflown;

        private CancellationTokenSource cts;
        /// <summary>
        /// Its count tracks queued frames, starting at the number of initial frames; Dispose sets
        /// it to null.
        /// </summary>
        private Semaphore frameSemaphore;

        /// <summary>
        /// True when any output media type is video; frames are then held back until a video sync
        /// point arrives.
        /// </summary>
        private readonly bool waitUntilSyncPoint;
        /// <summary>
        /// Serializes semaphore releases, cancellation and disposal, so a release never reaches a
        /// disposed semaphore.
        /// </summary>
        private readonly object disposeLock = new object();
        private readonly TimeSpan? frameReadTimeout;
        private bool hasSeenSyncFrame;

        private bool aborted;
        private bool disconnected;
        private bool isDisposed;
        /// <summary>
        /// Never cleared once set, so every later write fails and every later Read throws.
        /// </summary>
        private bool hasBufferOverflown;

        public MediaFrameSplitterOutput(
            IMediaFrameSplitter owner, 
            MediaFrameSplitter.IsSplitterBufferOverflown isBufferOverflown,
            IReadOnlyList<AxisMediaType> mediaTypes, 
            TimeSpan? frameReadTimeout = null) : 
            this(owner, isBufferOverflown, new MediaFrame[0], 
                mediaTypes, frameReadTimeout)
        { }

        public MediaFrameSplitterOutput(
            IMediaFrameSplitter owner,
            MediaFrameSplitter.IsSplitterBufferOverflown isBufferOverflown,
            IReadOnlyList<MediaFrame> initialFrames,
            IReadOnlyList<AxisMediaType> mediaTypes, 
            TimeSpan? frameReadTimeout = null)
        {
            this.owner = owner;
            this.isBufferOverflown = isBufferOverflown;
            this.frameReadTimeout = frameReadTimeout;
            this.waitUntilSyncPoint = mediaTypes.Any(t => t.MajorFormat == MajorFormat.Video);
            // Initial frames that already contain a video sync point end the gating at once, so
            // live frames queue right behind them.
            hasSeenSyncFrame = initialFrames.Any(f => f.IsSyncPoint && f.MajorFormat == MajorFormat.Video);
            frameQueue = new ConcurrentQueue<MediaFrame>(initialFrames);

            // Starting at the initial frame count lets Read return those frames without waiting
            // for a write.
            frameSemaphore = new Semaphore(initialFrames.Count, int.MaxValue);
            cts = new CancellationTokenSource();
        }

        public long FrameSize
        {
            get 
            {
                // Enumerates a snapshot of the queue on each call and leaves out pre-roll frames,
                // so pre-roll data never counts toward the overflow limit.
                return frameQueue.Where(f => !f.PreRoll).Sum(f => f.Data.Length);
            }
        }

        public int FrameCount
        {
            get 
            {
                return frameQueue.Count(f => !f.PreRoll);
            }
        }

        public void Start()
        {
            log.Debug("Start");
        }

        public bool TryWrite(MediaFrame frame)
        {
            // After Abort, Dispose or Disconnect, every write is refused.
            if (aborted || disconnected)
                return false;

            // Checked before the new frame is added, so it sees the current count plus the
            // incoming frame's bytes.
            if (isBufferOverflown((uint)this.FrameCount, (ulong)(FrameSize + frame.Data.Length)))
            {
                // Example: with 3 queued frames totalling 3000 bytes and a 1000-byte frame
                // arriving, the callback gets (3, 4000). A true result rejects this frame and
                // every later one.
                hasBufferOverflown = true;
                return false;
            }

            // Frames of Unknown format bypass the gate. Before the first video sync point, every
            // other frame, audio included, is dropped.
            if (waitUntilSyncPoint && !hasSeenSyncFrame && frame.MajorFormat != MajorFormat.Unknown)
            {
                if (frame.MajorFormat == MajorFormat.Video && frame.IsSyncPoint)
                {
                    hasSeenSyncFrame = true;
                }
                else
                {
                    // The dropped frame still reports success but is never queued.
                    return true;
                }
            }

            // The frame is enqueued before the release, so a woken reader always finds it.
            frameQueue.Enqueue(frame);

            lock (disposeLock)
            {
                // After Dispose the semaphore is null and the release is skipped. The lock keeps
                // Dispose from closing the semaphore between the null check and the release.
                frameSemaphore?.Release();
            }
                
            return true;
        }

        public MediaFrame Read()
        {
            // Overflow is checked first, so the consumer gets the exception even while frames are
            // still queued.
            ThrowOnBufferOverflown();

            if (aborted)
            {
                // Don't throw here, since it is possible that the file stream
                // is still being closed on the DiskWrite thread after the output has been aborted.
                // See: RecordService.DiskWrite for more info.
                return null;
            }

            // A disconnected output still returns its remaining frames, the end-of-stream frame
            // last; only when the queue is empty does Read return null.
            if (disconnected && frameQueue.Count == 0)
            {
                Log.Debug("Tried to read new frame from disconnected splitter output");
                return null;
            }

            if (WaitForNextMediaFrame())
            {
                // Each semaphore unit matches one queued frame, so this dequeue pairs with the
                // wait that just succeeded.
                frameQueue.TryDequeue(out var frame);

                return frame;
            }

            return null;
        }

        public void EndStreaming()
        {
            log.Debug("End streaming");
            // Same effect as AbortStreaming: queued frames are abandoned and a waiting Read
            // returns null.
            Abort();

            // Don't throw here, for backwards compatibility reasons.
            // For example if an exception is thrown in middle of a SendVideoMediaFrames
            // loop the RecordService in V5 will throw an exception as well.
        }

        public void AbortStreaming()
        {
            log.Debug("Abort streaming");
            Abort();
        }

        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo(nameof(MediaFrameSplitterOutput), GetHashCode(), new[] {owner.GetFilterInfo()});
        }

        public void Disconnect()
        {
            lock (disposeLock)
            {
                // An aborted output gets no end-of-stream frame, because Read already returns null
                // for it.
                if (aborted)
                    return;

                Log.Debug("Stopping splitter output");
                disconnected = true;
                // Queued behind any pending frames and counted by the semaphore like them.
                frameQueue.Enqueue(MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.DisconnectOutput));
                frameSemaphore?.Release();
            }
        }

        public void Abort()
        {
            Log.Debug("Closing splitter output");

            lock(disposeLock)
            {
                aborted = true;
                // Cancelling signals the token's wait handle, which wakes a Read blocked in
                // WaitForNextMediaFrame; the queue is left as it is.
                cts?.Cancel();
            }
        }

        public void Dispose()
        {
            Log.Debug("Disposing");
            lock (disposeLock)
            {
                // Calls after the first do nothing.
                if (!isDisposed)
                {
                    aborted = true;
                    // Cancels before disposing so a blocked Read wakes, as after Abort.
                    cts?.Cancel();

                    frameSemaphore?.Dispose();
                    frameSemaphore = null;

                    cts?.Dispose();
                    cts = null;

                    isDisposed = true;
                }
            }
        }

        private bool WaitForNextMediaFrame()
        {
            // Dispose clears the semaphore and cts together, so a null semaphore stops the check
            // before cts is read.
            if (frameSemaphore == null || cts.IsCancellationRequested)
            {
                Log.Debug("Waiting for new frame was cancelled");
                return false;
            }

            var waitHandles = new WaitHandle[]
            {
                frameSemaphore,
                cts.Token.WaitHandle
            };

            // A null timeout waits forever. WaitAny returns the lowest signaled index, so a queued
            // frame wins over a cancellation signaled at the same moment.
            var index = WaitHandle.WaitAny(waitHandles, frameReadTimeout ?? Timeout.InfiniteTimeSpan);

            switch (index) {

                case 0:
                    return true;

                case 1:
                // The guarded case also catches a timeout that coincides with cancellation, so it
                // returns false instead of throwing.
                case int _ when cts.IsCancellationRequested:
                    // If cts is cancelled, wait handle will be signaled and waiting has to be aborted.
                    // Closing the semaphore signals nothing, so Dispose cancels cts before closing it.
                    Log.Debug("Waiting for new frame was cancelled");
                    // A reader woken after an overflow gets the overflow exception rather than an
                    // empty result.
                    ThrowOnBufferOverflown();
                    return false;

                case WaitHandle.WaitTimeout:
                    // Only a non-null timeout can lead here.
                    throw new GeneralMediaException($"Waiting for new frame timed out after {frameReadTimeout}");

                default:
                    return false;
            }
        }

        private void ThrowOnBufferOverflown()
        {
            if (hasBufferOverflown)
            {
                throw new GeneralMediaException("Splitter buffer overflown");
            }
        }
    }
}
