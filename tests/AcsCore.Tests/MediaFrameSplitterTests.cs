/*
 * Checks MediaFrameSplitter, which copies every written frame to each output made by
 * GetSplitterOutput, where it can be read in order. Each output is created with a pre-roll flag, a
 * read timeout and an overflow predicate. The tests write frames, create outputs at chosen points
 * and read them back. They cover what a reader joining mid-stream receives, what an overflowing
 * reader gets, and how Stop, Abort, AbortStreaming, Dispose and timeouts end a Read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AcsCore.MediaStreaming;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Xunit;

namespace AcsCore.Tests
{
    public class MediaFrameSplitterTests
    {
        /// <summary>
        /// xUnit builds a new test class instance per test, so each test gets a fresh splitter.
        /// </summary>
        private readonly MediaFrameSplitter splitter = new MediaFrameSplitter(new AxisMediaTypeService());

        /// <summary>
        /// The single data byte identifies the frame; its time is the current UTC time.
        /// </summary>
        private static MediaFrame Frame(MajorFormat format, byte id, bool key = false) =>
            new MediaFrame(format, key, false, DateTime.UtcNow, new[] { id });

        private static MediaFrame V(byte id, bool key = false) => Frame(MajorFormat.Video, id, key);

        private static MediaFrame TypeFrame(MajorFormat format) =>
            new AxisMediaTypeService().CreateMediaTypeFrame(new AxisMediaType(format));

        /// <summary>
        /// Without a predicate the output never counts as overflown.
        /// </summary>
        private IMediaFrameSplitterOutput Output(
            bool preRoll = false, MediaFrameSplitter.IsSplitterBufferOverflown full = null, double timeoutSeconds = 30) =>
            this.splitter.GetSplitterOutput(preRoll, TimeSpan.FromSeconds(timeoutSeconds), full ?? ((c, s) => false));

        private void Write(params MediaFrame[] frames)
        {
            foreach (var frame in frames)
            {
                this.splitter.Write(frame);
            }
        }

        /// <summary>
        /// Each Read may block until a frame arrives or the timeout runs out.
        /// </summary>
        private static MediaFrame[] Read(IMediaFrameSplitterOutput output, int count) =>
            Enumerable.Range(0, count).Select(i => output.Read()).ToArray();

        [Fact]
        public void TwoReadersGetTheSameFramesInOrder()
        {
            // The media type frame is written before either output exists and still reaches both
            // first.
            var frames = new[] { TypeFrame(MajorFormat.Video), V(1, true), Frame(MajorFormat.Audio, 2), V(3) };
            this.Write(frames[0]);
            var first = this.Output();
            var second = this.Output();
            this.Write(frames.Skip(1).ToArray());

            Assert.Equal(frames, Read(first, 4));
            Assert.Equal(frames, Read(second, 4));
        }

        [Fact]
        public void ReaderAddedMidStreamGetsLatestMediaTypeThenPreRollFramesOrWaitsForKeyFrame()
        {
            var audioType = TypeFrame(MajorFormat.Audio);
            this.Write(audioType);
            var audioOnly = this.Output();
            var videoType = TypeFrame(MajorFormat.Video);
            // The last key frame before the new readers join is V(3); audio frame 5 lies between
            // it and V(6).
            var stream = new[] { videoType, V(1, true), V(2), V(3, true), V(4), Frame(MajorFormat.Audio, 5), V(6) };
            this.Write(stream);
            // Both outputs are made after the stream: one replays from the last key frame, the
            // other waits for the next key frame.
            var withPreRoll = this.Output(preRoll: true);
            var withoutPreRoll = this.Output();
            this.Write(V(7), V(8, true));

            var frames = Read(withPreRoll, 6);
            // The pre-roll reader gets the latest media type, then the video from V(3) on without
            // audio frame 5, then the live frames.
            Assert.Equal(new[] { videoType, V(3), V(4), V(6), V(7), V(8) }, frames);
            // Only the replayed V(3) and V(4) carry PreRoll. The media type, the newest buffered
            // frame V(6) and the live frames do not.
            Assert.Equal(new[] { false, true, true, false, false, false }, frames.Select(f => f.PreRoll));
            // Without pre-roll the reader skips the delta frame V(7) and starts at key frame V(8).
            Assert.Equal(new[] { videoType, V(8) }, Read(withoutPreRoll, 2));
            // Its media type frame names no video, so it waits for no key frame.
            Assert.Equal(new[] { audioType, videoType }, Read(audioOnly, 2));
        }

        [Fact]
        public void OverflownReaderThrowsAndGetsNoMoreFramesWhileOthersGoOn()
        {
            var full = false;
            var asked = new List<Tuple<uint, ulong>>();
            // The predicate logs each (count, size) pair it is asked about and answers with the
            // current value of full.
            var overflowing = this.Output(full: (c, s) =>
            {
                asked.Add(Tuple.Create(c, s));
                return full;
            });
            var other = this.Output();

            this.Write(V(1, true));
            // Only V(2) meets a full buffer.
            full = true;
            this.Write(V(2));
            full = false;
            this.Write(V(3));

            // The predicate is asked before V(1) with (0, 1) and before V(2) with (1, 2). Once it
            // answers true it is not asked again for V(3).
            Assert.Equal(new[] { Tuple.Create(0u, 1ul), Tuple.Create(1u, 2ul) }, asked);
            // V(1) stays queued, but the overflown output refuses to hand it out.
            Assert.Equal(1, overflowing.FrameCount);
            Assert.Throws<GeneralMediaException>(() => overflowing.Read());
            // The other output is unaffected and gets all three frames.
            Assert.Equal(new[] { V(1), V(2), V(3) }, Read(other, 3));
        }

        [Fact]
        public void StopLetsReaderDrainThenEndOfStreamThenNull()
        {
            var output = this.Output();
            this.Write(V(1, true));
            this.splitter.Stop();
            // Written after Stop, V(2) never reaches the output.
            this.Write(V(2));

            Assert.Equal(V(1), output.Read());
            var end = output.Read();
            Assert.Equal(MajorFormat.EndOfStream, end.MajorFormat);
            // The end-of-stream frame's first four bytes hold the reason as an Int32.
            Assert.Equal((int)EndOfStreamDescription.DisconnectOutput, BitConverter.ToInt32(end.GetData(), 0));
            // After the end-of-stream frame, Read returns null.
            Assert.Null(output.Read());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AbortedOrDisposedReaderReadsNullThoughFramesAreQueued(bool disposeSplitter)
        {
            var output = this.Output();
            this.Write(V(1, true));
            if (disposeSplitter)
            {
                this.splitter.Dispose();
            }
            else
            {
                output.Abort();
            }

            // Abort or Dispose makes Read return null even with V(1) still queued.
            Assert.Null(output.Read());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AbortOrDisposeWakesBlockedReader(bool disposeSplitter)
        {
            // The long timeout keeps the blocked Read from ending by timeout before it is woken.
            var output = this.Output(timeoutSeconds: 60);
            var read = Task.Run(() => output.Read());
            // Gives the task time to enter Read and block there.
            Thread.Sleep(100);
            if (disposeSplitter)
            {
                this.splitter.Dispose();
            }
            else
            {
                // Ends streaming on this output while its Read is waiting.
                output.AbortStreaming();
            }

            Assert.Null(await Within30Seconds(read));
        }

        [Fact]
        public async Task ReadThrowsWhenNoFrameCameInTime()
        {
            // Nothing is written, so Read waits 0.1 s and then throws.
            var output = this.Output(timeoutSeconds: 0.1);

            await Assert.ThrowsAsync<GeneralMediaException>(() => Within30Seconds(Task.Run(() => output.Read())));
        }

        /// <summary>
        /// Races the read against a 30 s delay. Assert.Same fails the test if the delay wins, so a
        /// hung Read fails instead of blocking the run. Awaiting read then returns its frame or
        /// rethrows its exception.
        /// </summary>
        private static async Task<MediaFrame> Within30Seconds(Task<MediaFrame> read)
        {
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(30))));
            return await read;
        }
    }
}
