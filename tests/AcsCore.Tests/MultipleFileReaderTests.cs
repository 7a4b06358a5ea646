/*
 * Records a three-second stream through MultipleFileWriter into several media and index files,
 * then plays it back through MultipleFileReader. It checks frames, times, end-of-stream reasons
 * and filtering. TestRecordingSearcher listens to the writer's FileWritingStarted events and opens
 * the media and index file pair covering a requested time, which lets the reader move from file to
 * file. Record must run before NewReader, because it creates the searcher the reader is given. The
 * rate limiters stay null unless a test sets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcsCore.MediaFileFormat;
using Axis.MediaStreaming;
using Xunit;
using static AcsCore.Tests.RecordingTestSupport;

namespace AcsCore.Tests
{
    public sealed class MultipleFileReaderTests : IDisposable
    {
        /// <summary>
        /// Holds the recorded files for the test and is disposed with the test class.
        /// </summary>
        private readonly TestRecordingStreamProvider provider = new TestRecordingStreamProvider();
        private TestRecordingSearcher searcher;
        private MediaFrameRateLimiter frameRateLimiter;
        private MediaFrameDataRateLimiter dataRateLimiter;

        public void Dispose() => provider.Dispose();

        [Theory]
        [InlineData(true)]
        [InlineData(false)] // the last index section is left unclosed
        public void PlaysTheWholeSpanAcrossFilesInOrder(bool stopWriter)
        {
            // Files split at the next sync point after 1000 bytes, and there is one sync point per
            // second, which gives three files.
            Record(stopWriter: stopWriter);
            var frames = Play(NewReader(), 0, null);

            Assert.Equal(3, provider.MediaPaths.Count);
            // Playback opens with the recording's media type frame and ends with an end-of-stream
            // frame; the slice below excludes both.
            Assert.Equal(MediaType(), frames[0]);
            // Thirty video frames 100 ms apart with a sync point every 1000 ms, each followed by
            // audio 50 ms later.
            var expected = Enumerable.Range(0, 30).SelectMany(i => new[] { Video(i * 100, i % 10 == 0), Audio(i * 100 + 50) }).ToList();
            var played = frames.Skip(1).Take(frames.Count - 2).ToList();
            Assert.Equal(expected, played);
            // Times and sync flags are compared separately from the frames themselves.
            Assert.Equal(expected.Select(f => f.StartTime), played.Select(f => f.StartTime));
            Assert.Equal(expected.Select(f => f.IsSyncPoint), played.Select(f => f.IsSyncPoint));
            Assert.Equal(EndOfStreamDescription.EndOfMediaRecording, EndOf(frames));
        }

        /// <summary>
        /// From 1250 ms, BeforeOrAtStartTime backs up to the sync point at 1000 and AfterStartTime
        /// moves on to the one at 2000. A stop at 2420 ends with the video frame at 2400, since its
        /// audio falls at 2450. Starting at -500 finds no file started at or before that time, so
        /// nothing plays and the reason is NoMoreRecordings.
        /// </summary>
        [Theory]
        [InlineData(1250, StartPosition.BeforeOrAtStartTime, 1000, EndOfStreamDescription.EndOfRange)]
        [InlineData(1250, StartPosition.AfterStartTime, 2000, EndOfStreamDescription.EndOfRange)]
        [InlineData(-500, StartPosition.BeforeOrAtStartTime, null, EndOfStreamDescription.NoMoreRecordings)]
        public void PlaysASubSpanFromAVideoSyncPoint(int startMs, StartPosition position, int? firstMs, EndOfStreamDescription end)
        {
            Record();
            var frames = Play(NewReader(), startMs, 2420, position);

            // From 1000 to 2400 in 50 ms steps gives (2400 - 1000) / 50 + 1 = 29 times. Times
            // leaves out the media type and end-of-stream frames.
            var expected = firstMs.HasValue ? Enumerable.Range(0, (2400 - firstMs.Value) / 50 + 1).Select(i => firstMs.Value + 50 * i) : new int[0];
            Assert.Equal(expected, Times(frames));
            Assert.Equal(end, EndOf(frames));
        }

        /// <summary>
        /// Limits of 0 let all 30 video frames through. At 5 frames/s or 500 bytes/s, half pass,
        /// which is 15. With a sync point every 500 ms at 5 frames/s, all six sync points pass,
        /// giving 16 video frames in all. In every row audio, when requested, keeps all 30 frames.
        /// </summary>
        [Theory]
        [InlineData(true, false, 0, 0u, 1000, 30)]
        [InlineData(false, true, 0, 0u, 1000, 0)]
        [InlineData(true, true, 5.0, 0u, 1000, 15)] // half the recorded 10 frames/s
        [InlineData(true, true, 0, 500u, 1000, 15)] // half the recorded 1000 video bytes/s
        [InlineData(true, true, 5.0, 0u, 500, 16)] // sync points pass a full second; deltas wait for one
        public void LeavesOutVideoOrAudioNotRequestedOrOverTheLimit(bool video, bool audio, double fps, uint bytesPerSecond, int syncMs, int videoCount)
        {
            Record(syncMs: syncMs);
            frameRateLimiter = new MediaFrameRateLimiter { Limit = fps };
            dataRateLimiter = new MediaFrameDataRateLimiter { Limit = bytesPerSecond };
            var reader = NewReader();
            reader.IsVideoRequested = video;
            reader.IsAudioRequested = audio;
            var frames = Play(reader, 0, null);

            var videoFrames = frames.Where(f => f.MajorFormat == MajorFormat.Video).ToList();
            Assert.Equal(videoCount, videoFrames.Count);
            Assert.Equal(audio ? 30 : 0, frames.Count(f => f.MajorFormat == MajorFormat.Audio));
            // Every sync point passes whenever video is requested, 3000 / syncMs of them: 3, or 6
            // at 500 ms.
            Assert.Equal(video ? 3000 / syncMs : 0, videoFrames.Count(f => f.IsSyncPoint));
            // What passes stays decodable: each delta frame follows the video frame recorded before it.
            Assert.All(videoFrames.Skip(1).Zip(videoFrames, (f, previous) => f.IsSyncPoint || f.StartTime - previous.StartTime == TimeSpan.FromMilliseconds(100)), Assert.True);
        }

        [Fact]
        public void PlaysAgainToTheEndAfterEndStreaming()
        {
            Record();
            var reader = NewReader();
            // Playing 0 to 500 ms ends with EndOfRange.
            Assert.Equal(EndOfStreamDescription.EndOfRange, EndOf(Play(reader, 0, 500)));
            // After EndStreaming, the same reader takes a new interval and starts again.
            reader.EndStreaming();

            var frames = Play(reader, 1000, null);
            // The last timed frame is the audio at 2950 ms, after the video at 2900.
            Assert.Equal(2950, Times(frames).Last());
            Assert.Equal(EndOfStreamDescription.EndOfMediaRecording, EndOf(frames));
        }

        /// <summary>
        /// The stream from 2 s on uses the given type. At width 640 playback carries on into it up
        /// to 2950 ms; at 320 it stops after the audio at 1950 ms. Both end with
        /// EndOfMediaRecording.
        /// </summary>
        [Theory]
        [InlineData(640u, 2950)]
        [InlineData(320u, 1950)]
        public void ContinuesIntoTheNextStreamOnlyWithTheSameMediaType(uint width, int lastMs)
        {
            Record(MediaTypeService.CreateMediaTypeFrame(
                new AxisMediaType(MajorFormat.Video, VideoEncoding.Mjpeg, resolution: new Resolution(width, 480)),
                new AxisMediaType(MajorFormat.Audio, audioEncoding: AudioEncoding.G711)));
            var frames = Play(NewReader(), 0, null);

            Assert.Equal(lastMs, Times(frames).Last());
            Assert.Equal(EndOfStreamDescription.EndOfMediaRecording, EndOf(frames));
        }

        /// <summary>
        /// Records 3 s of video at 10 frames/s (a sync point each syncMs) with audio 50 ms after each video
        /// frame; files break at the next sync point past 1000 bytes. nextStreamType starts a new stream at 2 s.
        /// </summary>
        private void Record(MediaFrame nextStreamType = null, bool stopWriter = true, int syncMs = 1000)
        {
            // Files split at the next sync point once 1000 bytes are written.
            using (var writer = NewWriter(provider, new SizeSplittingStrategy(1000)))
            {
                // The searcher subscribes before Start so it sees the first FileWritingStarted
                // event.
                searcher = new TestRecordingSearcher(provider.Folder, writer);
                writer.Start();
                writer.Write(MediaType());
                for (var ms = 0; ms < 3000; ms += 100)
                {
                    if (ms == 2000 && nextStreamType != null)
                    {
                        // Ends the first stream so the new media type frame may follow.
                        writer.Write(MediaFrame.CreateEndOfStreamFrame());
                        writer.Write(nextStreamType);
                    }

                    writer.Write(Video(ms, ms % syncMs == 0));
                    writer.Write(Audio(ms + 50));
                }

                // Without Stop the writer is only disposed, which leaves the last index section
                // unclosed.
                if (stopWriter)
                {
                    writer.Stop();
                }
            }
        }

        private MultipleFileReader NewReader() =>
            new MultipleFileReader(searcher, MediaTypeService, Handler, dataRateLimiter, frameRateLimiter);

        /// <summary>
        /// Sets the interval, with a null stopMs meaning no stop time. It then reads until an
        /// end-of-stream frame or 1000 frames, whichever comes first.
        /// </summary>
        private static List<MediaFrame> Play(MultipleFileReader reader, int startMs, int? stopMs, StartPosition position = StartPosition.BeforeOrAtStartTime)
        {
            reader.SetTimeInterval(T0.AddMilliseconds(startMs), stopMs.HasValue ? T0.AddMilliseconds(stopMs.Value) : (DateTime?)null, position);
            reader.Start();
            var frames = new List<MediaFrame> { reader.Read() };
            // The 1000-frame cap keeps a reader that never ends the stream from looping forever.
            while (frames.Last().MajorFormat != MajorFormat.EndOfStream && frames.Count < 1000)
            {
                frames.Add(reader.Read());
            }

            return frames;
        }

        /// <summary>
        /// The reason sits in the first four bytes of the last frame's data.
        /// </summary>
        private static EndOfStreamDescription EndOf(List<MediaFrame> frames) =>
            (EndOfStreamDescription)BitConverter.ToInt32(frames.Last().GetData(), 0);

        /// <summary>
        /// Drops frames whose StartTime is DateTime.MinValue and returns the rest as milliseconds
        /// after T0.
        /// </summary>
        private static IEnumerable<int> Times(List<MediaFrame> frames) =>
            frames.Where(f => f.StartTime != DateTime.MinValue).Select(f => (int)(f.StartTime - T0).TotalMilliseconds);
    }

    /// <summary>
    /// Finds the files a writer records through a TestRecordingStreamProvider by the start times it reports.
    /// </summary>
    public sealed class TestRecordingSearcher : IRecordingStreamSearcher
    {
        private readonly string folder;
        /// <summary>
        /// Start events, in the order the writer raised them.
        /// </summary>
        private readonly List<FileWritingStartedEventArgs> files = new List<FileWritingStartedEventArgs>();

        public TestRecordingSearcher(string folder, MultipleFileWriter writer)
        {
            this.folder = folder;
            writer.FileWritingStarted += (sender, e) => files.Add(e);
        }

        /// <summary>
        /// The latest file started at or before timestamp, or null when none did, as for a time
        /// before the first file.
        /// </summary>
        public RecordingStreamPair TryGetRecordingStreamPair(DateTime timestamp) =>
            Open(files.LastOrDefault(f => f.Timestamp <= timestamp));

        /// <summary>
        /// The first file started strictly after timestamp and no later than stopTime, so the
        /// reader can carry on into the next file.
        /// </summary>
        public RecordingStreamPair TryGetContinuedRecordingStreamPair(DateTime timestamp, DateTime stopTime) =>
            Open(files.FirstOrDefault(f => f.Timestamp > timestamp && f.Timestamp <= stopTime));

        /// <summary>
        /// Opens the media file named by the writer id plus the default suffix, and its index with
        /// ".acsi", for reading. With no file it returns null.
        /// </summary>
        private RecordingStreamPair Open(FileWritingStartedEventArgs file) => file == null ? null : new RecordingStreamPair(
            File.OpenRead(Path.Combine(folder, file.FileWriterId + MediaFileFormatConstants.DefaultFileNameSuffix)),
            File.OpenRead(Path.Combine(folder, file.FileWriterId + ".acsi")));
    }
}
