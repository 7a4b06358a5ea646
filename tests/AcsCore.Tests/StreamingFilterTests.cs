/*
 * Exercises the streaming filters: AES block encryption and decryption, the asynchronous frame
 * buffer, the start-time wait filter, the first-video-frame callback filter and PushStreamContent.
 * Sink is the output for both frame filters and byte filters; it records frames, the IDs of the
 * threads that delivered them and the bytes it received, and OnWrite lets a test make it block or
 * throw. ByteSource feeds a byte array to the decryption filter in pieces. Bound caps every wait,
 * so a hang fails the test instead of blocking the run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AcsCore.MediaStreaming;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using CA.Core.Security.Cryptography;
using Xunit;

namespace AcsCore.Tests
{
    public class StreamingFilterTests
    {
        private static readonly TimeSpan Bound = TimeSpan.FromMinutes(2);
        /// <summary>
        /// A 16-byte key holding the values 1 to 16.
        /// </summary>
        private static readonly EncryptionKey Key = new EncryptionKey(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray());

        /// <summary>
        /// A sync-point frame stamped with the current time whose one-byte payload is i.
        /// </summary>
        private static MediaFrame Frame(int i, MajorFormat format = MajorFormat.Video) =>
            new MediaFrame(format, true, false, DateTime.UtcNow, new[] { (byte)i });

        [Theory]
        [InlineData(4096)]
        [InlineData(5)]
        public void EncryptedBlocksDecryptToTheOriginalData(int pieceSize)
        {
            var aes = new AesEncryptionService();
            var sink = new Sink();
            var encryption = new ByteArrayEncryptionFilter(aes, Key) { Output = sink };
            var data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            // Two writes of different span types (60 and 40 bytes) should produce two separate
            // encrypted blocks.
            encryption.Write(new DataSpan(data, 0, 60));
            encryption.Write(new ByteArraySpan(data, 60, 40));

            var written = sink.Bytes.ToArray();
            var blocks = 0;
            for (var position = 0; position < written.Length; blocks++)
            {
                // Each block is a 4-byte length, read with BitConverter in machine byte order,
                // followed by that many bytes, so the loop hops from block to block and counts
                // them.
                position += 4 + BitConverter.ToInt32(written, position);
            }

            Assert.Equal(2, blocks);
            var decryption = new ByteArrayDecryptionFilter(aes, Key) { Input = new ByteSource(written) };
            decryption.Start();
            var result = new List<byte>();
            // The buffer is one byte longer because reads start at offset 1, which checks that
            // Read honours its offset.
            var buffer = new byte[pieceSize + 1];
            while (result.Count < data.Length)
            {
                var count = decryption.Read(buffer, 1, pieceSize);
                // Every read before the end must return at least one byte and never more than
                // asked; with pieceSize 5 the 100 bytes take at least 20 reads.
                Assert.InRange(count, 1, pieceSize);
                result.AddRange(buffer.Skip(1).Take(count));
            }

            Assert.Equal(data, result);
        }

        [Fact]
        public void DecryptionReadsZeroAtTheEndOfTheData()
        {
            var aes = new AesEncryptionService();
            var sink = new Sink();
            new ByteArrayEncryptionFilter(aes, Key) { Output = sink }.Write(new byte[] { 1, 2, 3 });
            var decryption = new ByteArrayDecryptionFilter(aes, Key) { Input = new ByteSource(sink.Bytes.ToArray()) };
            decryption.Start();
            var buffer = new byte[8];

            Assert.Equal(3, decryption.Read(buffer, 0, 8));
            // Once the three bytes are used up, the next Read returns 0 instead of blocking or
            // throwing.
            Assert.Equal(0, decryption.Read(buffer, 0, 8));
        }

        [Fact]
        public void EncryptionWrapsOutputFailuresAndDecryptionNeedsInput()
        {
            // The output throws IOException, and the encryption filter must wrap it in
            // GeneralMediaException with the original as its inner exception.
            var sink = new Sink { OnWrite = () => throw new IOException("disk") };
            var encryption = new ByteArrayEncryptionFilter(new AesEncryptionService(), Key) { Output = sink };
            var e = Assert.Throws<GeneralMediaException>(() => encryption.Write(new byte[3]));
            Assert.IsType<IOException>(e.InnerException);

            var decryption = new ByteArrayDecryptionFilter(new AesEncryptionService(), Key);
            // Start without an Input throws; Read with offset 2 and count 3 on a 4-byte buffer
            // overruns it (2 + 3 > 4) and throws ArgumentException.
            Assert.Throws<InvalidOperationException>(() => decryption.Start());
            Assert.Throws<ArgumentException>(() => decryption.Read(new byte[4], 2, 3));
        }

        [Fact]
        public void BufferHandsFramesToItsOutputOnItsOwnThreadInOrder()
        {
            var sink = new Sink();
            var buffer = new AsynchronousFrameBuffer(10) { Output = sink };
            buffer.Start();
            var frames = Enumerable.Range(0, 5).Select(i => Frame(i)).ToList();
            frames.ForEach(buffer.Write);

            // SpinUntil returns false on timeout, so a buffer that never delivers fails here.
            Assert.True(SpinWait.SpinUntil(() => sink.Frames.Count == 5, Bound));
            buffer.Stop();
            Assert.Equal(frames, sink.Frames);
            // Sink logged the thread of each delivery, and the test thread is not among them, so
            // the buffer delivered on its own thread.
            Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, sink.Threads);
        }

        [Theory]
        [InlineData(true, 3)]
        [InlineData(false, 1)]
        public void FramesQueuedAtStopReachTheOutputOnlyWhenFlushing(bool doFlushOnStop, int expected)
        {
            var gate = new ManualResetEventSlim();
            // Every output write waits on the gate, so frame 0 holds the output thread while later
            // frames queue.
            var sink = new Sink { OnWrite = () => gate.Wait(Bound) };
            var buffer = new AsynchronousFrameBuffer(2, doFlushOnStop) { Output = sink };
            buffer.Start();
            for (var i = 0; i < 3; i++)
            {
                buffer.Write(Frame(i));
            }

            // The output holds frame 0 and 1, 2 fill the buffer: this write returns once Stop cancels.
            var stopper = new Thread(buffer.Stop);
            stopper.Start();
            buffer.Write(Frame(3));
            // The gate opens only after the cancelled Write returns, so whatever Stop decided
            // about queued frames has already happened.
            gate.Set();

            Assert.True(stopper.Join(Bound));
            Assert.Equal(Enumerable.Range(0, expected).Select(i => Frame(i)), sink.Frames);
        }

        [Fact]
        public void AMediaExceptionOfTheOutputSurfacesFromTheNextWrite()
        {
            var sink = new Sink { OnWrite = () => throw new ParseMediaException("bad") };
            var buffer = new AsynchronousFrameBuffer(4) { Output = sink };
            var stopped = new ManualResetEventSlim();
            // OutputThreadStopped fires once the sink's exception has ended the output thread;
            // waiting for it makes sure the failure is recorded before the next Write.
            buffer.OutputThreadStopped += (s, a) => stopped.Set();
            buffer.Start();
            buffer.Write(Frame(0));

            Assert.True(stopped.Wait(Bound));
            // The output's ParseMediaException comes back from the caller's next Write, wrapped in
            // GeneralMediaException.
            var e = Assert.Throws<GeneralMediaException>(() => buffer.Write(Frame(1)));
            Assert.IsType<ParseMediaException>(e.InnerException);
            buffer.Stop();
        }

        [Fact]
        public void WaitFilterHoldsAFrameUntilItsStartTimeAndPassesPastFramesAtOnce()
        {
            var sink = new Sink();
            var filter = new MediaFrameStartTimeWaitFilter { Output = sink };
            var watch = Stopwatch.StartNew();
            filter.Write(new MediaFrame(MajorFormat.Video, true, false, DateTime.UtcNow.AddMilliseconds(300), new byte[1]));
            // 250 ms rather than 300 leaves room for timer resolution.
            Assert.True(watch.ElapsedMilliseconds >= 250, $"{watch.ElapsedMilliseconds} ms");

            // A wait for a past time would be negative, which Thread.Sleep rejects.
            filter.Write(new MediaFrame(MajorFormat.Video, true, false, DateTime.UtcNow.AddHours(-1), new byte[1]));
            // The end-of-stream frame passes too, so all three frames reach the output.
            filter.Write(MediaFrame.CreateEndOfStreamFrame());
            Assert.Equal(3, sink.Frames.Count);
        }

        [Fact]
        public void FirstVideoFrameCallbackRunsOnceAndEveryFramePasses()
        {
            var sink = new Sink();
            var seen = new List<MediaFrame>();
            var filter = new OnFirstVideoFrameWriteFilter { Output = sink, OnFirstVideoFrame = seen.Add };
            var frames = new[] { Frame(0, MajorFormat.Audio), Frame(1), Frame(2), Frame(3, MajorFormat.Audio) };
            foreach (var frame in frames)
            {
                filter.Write(frame);
            }

            // Assert.Single returns the one callback argument: the first video frame, not the
            // audio frame before it.
            Assert.Same(frames[1], Assert.Single(seen));
            Assert.Equal(frames, sink.Frames);
        }

        [Fact]
        public void AFailedFirstVideoCallbackRunsAgainForTheNextVideoFrame()
        {
            var sink = new Sink();
            var calls = 0;
            var filter = new OnFirstVideoFrameWriteFilter
            {
                Output = sink,
                OnFirstVideoFrame = f =>
                {
                    // Only the first call throws; every later call returns normally.
                    if (++calls == 1)
                    {
                        throw new InvalidOperationException();
                    }
                }
            };

            // The callback's exception propagates out of Write, and frame 0 never reaches the
            // output.
            Assert.Throws<InvalidOperationException>(() => filter.Write(Frame(0)));
            filter.Write(Frame(1));
            filter.Write(Frame(2));
            // Frame 1 retries the callback and it succeeds; frame 2 makes no call, so the count
            // ends at 2.
            Assert.Equal(2, calls);
            Assert.Equal(new[] { Frame(1), Frame(2) }, sink.Frames);
        }

        [Fact]
        public async Task PushContentReadsWhatTheCallbackWroteWithUnknownLength()
        {
            var content = new PushStreamContent(s => s.WriteAsync(new byte[] { 1, 2, 3 }, 0, 3));
            // No Content-Length is set, because the length is known only after the callback has
            // written.
            Assert.Null(content.Headers.ContentLength);
            Assert.Equal(new byte[] { 1, 2, 3 }, await content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task PushContentEndsOnCancellationAndSurfacesOtherFailures()
        {
            var cancelled = new PushStreamContent(async s =>
            {
                await s.WriteAsync(new byte[] { 7 }, 0, 1);
                // Cancellation after a write ends the content normally, and the byte already
                // written is still returned.
                throw new OperationCanceledException();
            });
            Assert.Equal(new byte[] { 7 }, await cancelled.ReadAsByteArrayAsync());

            var failing = new PushStreamContent(s => throw new InvalidOperationException("x"));
            // Any other exception from the callback propagates out of the read.
            await Assert.ThrowsAsync<InvalidOperationException>(() => failing.ReadAsByteArrayAsync());
        }

        private sealed class Sink : IWriteFilter<MediaFrame>, IWriteFilter<ByteArraySpan>
        {
            /// <summary>
            /// The buffer's thread enqueues while the test thread reads, hence the concurrent
            /// queues.
            /// </summary>
            public readonly ConcurrentQueue<MediaFrame> Frames = new ConcurrentQueue<MediaFrame>();
            public readonly ConcurrentQueue<int> Threads = new ConcurrentQueue<int>();
            public readonly List<byte> Bytes = new List<byte>();
            public Action OnWrite;

            public void Start() { }

            public void Stop() { }

            public void Write(MediaFrame mediaItem)
            {
                this.Threads.Enqueue(Thread.CurrentThread.ManagedThreadId);
                // OnWrite runs before the frame is recorded, so a blocking or throwing hook keeps
                // the frame out of Frames.
                this.OnWrite?.Invoke();
                this.Frames.Enqueue(mediaItem);
            }

            public void Write(ByteArraySpan mediaItem)
            {
                this.OnWrite?.Invoke();
                this.Bytes.AddRange(mediaItem.ToByteArray());
            }

            public FilterInfo GetFilterInfo() => new FilterInfo("sink", 0);
        }

        private sealed class ByteSource : IDataSpanReadFilter
        {
            private readonly byte[] data;
            private int position;

            public ByteSource(byte[] data) => this.data = data;

            public void Start() { }

            public DataSpan Read(uint size)
            {
                // This returns up to size bytes, then an empty span once all the data has been
                // read.
                var length = Math.Min((int)size, this.data.Length - this.position);
                var span = new DataSpan(this.data, this.position, length);
                this.position += length;
                return span;
            }

            public FilterInfo GetFilterInfo() => new FilterInfo("source", 0);
        }
    }
}
