/*
 * Drives MultipleFileWriter with frame sequences and checks both the media and index files it
 * leaves and the events it raises. Log turns the file, stream and optional frame events into
 * strings with times in ms after T0, so each test compares the whole event order at once.
 * AssertFile reads a media file back with the format handler and checks its index against the same
 * frames, entry by entry. Each test starts the writer, feeds a media type frame first and stops
 * it. Splitting follows the SizeSplittingStrategy it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcsCore.MediaFileFormat;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Xunit;
using static AcsCore.Tests.RecordingTestSupport;

namespace AcsCore.Tests
{
    public class MultipleFileWriterTests
    {
        /// <summary>
        /// Each row lists frames written first, then one Write expected to throw
        /// GeneralMediaException. The rejected cases are video before any media type, a second
        /// media type in a row, a first video frame that is no sync point after audio, and a delta
        /// video frame opening the stream after an end of stream.
        /// </summary>
        public static IEnumerable<object[]> OutOfOrder => new[]
        {
            new object[] { new MediaFrame[0], Video(0, true) },
            new object[] { new[] { MediaType() }, MediaType() },
            new object[] { new[] { MediaType(), Audio(0) }, Video(10, false) },
            new object[] { new[] { MediaType(), Video(0, true), MediaFrame.CreateEndOfStreamFrame(), MediaType() }, Video(10, false) }
        };

        [Fact]
        public void RecordsStreamIntoOneMediaAndOneIndexFile()
        {
            using (var provider = new TestRecordingStreamProvider())
            using (var writer = NewWriter(provider, new SizeSplittingStrategy()))
            {
                var log = Log(writer, true);
                var stored = new[] { MediaType(), Video(0, true), Audio(10), Video(40, false) };
                writer.Start();
                // The video metadata and gap frames are not stored and raise no frame events. The
                // metadata's matrix value 2 shows up in the file's start event.
                Write(writer, stored[0], VideoMetadata(0, 2), stored[1], stored[2], Frame(MajorFormat.Gap, 20, false, 4), stored[3]);
                writer.Stop();

                Assert.Single(provider.MediaPaths);
                AssertFile(provider, 0, stored);
                // The file's start event fires after the media type frame is written and before
                // the first video frame, carrying that frame's time 0. The stop time 40 is the
                // last frame's.
                Assert.Equal(new[] { "<MediaType", ">", "started 1 @0 True 640x480 Mjpeg G711 2", "<Video", ">", "<Audio", ">",
                    "<Video", ">", "stopped 1 @40", "closed 1", "stream closed @40" }, log);
                Assert.Equal(1, provider.ResetCount);
            }
        }

        [Fact]
        public void SplitsFilesAtNextVideoSyncPointWhenStrategySaysShould()
        {
            using (var provider = new TestRecordingStreamProvider())
            using (var writer = NewWriter(provider, new SizeSplittingStrategy(300)))
            {
                var log = Log(writer);
                var first = new[] { MediaType(), Video(0, true), Video(40, false), Audio(50), Video(80, false) };
                writer.Start();
                // The metadata at 90 ms goes with the file starting at 120 ms, whose start event
                // shows its value 3.
                Write(writer, first.Concat(new[] { VideoMetadata(90, 3), Video(120, true) }).ToArray());
                writer.Stop();

                AssertFile(provider, 0, first);
                // The new file starts with a copy of the media type frame.
                AssertFile(provider, 1, MediaType(), Video(120, true));
                // The first file shows no matrix value and the second has IsFirst False. There is
                // no stream closed event between them, since the stream goes on.
                Assert.Equal(new[] { "started 1 @0 True 640x480 Mjpeg G711 ", "stopped 1 @80", "closed 1",
                    "started 2 @120 False 640x480 Mjpeg G711 3", "stopped 2 @120", "closed 2", "stream closed @120" }, log);
            }
        }

        [Fact]
        public void EndOfStreamAndMustSplitWithoutSyncPointEndTheStream()
        {
            using (var provider = new TestRecordingStreamProvider())
            using (var writer = NewWriter(provider, new SizeSplittingStrategy(300, 350)))
            {
                var log = Log(writer);
                writer.Start();
                Write(writer, MediaType(), Video(0, true), Audio(10), MediaFrame.CreateEndOfStreamFrame());
                // The end-of-stream frame closes the file and the stream; one provider reset has
                // been counted by then.
                Assert.Equal(1, provider.ResetCount);
                Write(writer, MediaType(), Video(100, true), Video(140, false));
                // Video(180) would need a split with no sync point to land on, so Write throws and
                // the stream ends, with file 2 holding frames up to 140 ms.
                Assert.Throws<GeneralMediaException>(() => writer.Write(Video(180, false)));
                // The forced split ended the stream, so the next one starts with a media type.
                Assert.Throws<GeneralMediaException>(() => writer.Write(Video(200, true)));
                Write(writer, MediaType(), Video(220, true));
                writer.Stop();

                AssertFile(provider, 0, MediaType(), Video(0, true), Audio(10));
                AssertFile(provider, 1, MediaType(), Video(100, true), Video(140, false));
                AssertFile(provider, 2, MediaType(), Video(220, true));
                Assert.Equal(new[] { "started 1 @0 True 640x480 Mjpeg G711 ", "stopped 1 @10", "closed 1", "stream closed @10",
                    "started 2 @100 True 640x480 Mjpeg G711 ", "stopped 2 @140", "closed 2", "stream closed @140",
                    "started 3 @220 True 640x480 Mjpeg G711 ", "stopped 3 @220", "closed 3", "stream closed @220" }, log);
            }
        }

        [Theory]
        [MemberData(nameof(OutOfOrder))]
        public void WriteRejectsFramesOutOfOrder(MediaFrame[] before, MediaFrame frame)
        {
            using (var provider = new TestRecordingStreamProvider())
            using (var writer = NewWriter(provider, new SizeSplittingStrategy()))
            {
                writer.Start();
                Write(writer, before);
                Assert.Throws<GeneralMediaException>(() => writer.Write(frame));
            }
        }

        [Fact]
        public void WritesAfterStopAreDropped()
        {
            using (var provider = new TestRecordingStreamProvider())
            using (var writer = NewWriter(provider, new SizeSplittingStrategy()))
            {
                var log = Log(writer);
                writer.Start();
                writer.Write(MediaType());
                writer.Stop();
                // Both frames are dropped without an exception, though the first would otherwise
                // be out of order.
                Write(writer, Video(0, false), MediaType());

                Assert.Single(provider.MediaPaths);
                AssertFile(provider, 0, MediaType());
                // With no video written, no start or stop event fires, and the stream closes with
                // no stop time.
                Assert.Equal(new[] { "closed 1", "stream closed @-" }, log);
            }
        }

        private static void Write(MultipleFileWriter writer, params MediaFrame[] frames)
        {
            foreach (var frame in frames)
            {
                writer.Write(frame);
            }
        }

        private static List<string> Log(MultipleFileWriter writer, bool frames = false)
        {
            var log = new List<string>();
            // Formats a time as milliseconds after T0, or "@-" for null.
            string At(DateTime? t) => t.HasValue ? "@" + (t.Value - T0).TotalMilliseconds : "@-";
            // Logs the file number, start time, IsFirst, resolution, encodings and the
            // transformation matrix's M11 value, which is empty when there is no matrix.
            writer.FileWritingStarted += (s, e) => log.Add($"started {e.FileWriterId.FileVersion} {At(e.Timestamp)} {e.IsFirst} " +
                $"{e.Width}x{e.Height} {e.VideoEncoding} {e.AudioEncoding} {e.TransformationMatrix?.M11}");
            writer.FileWritingStopped += (s, e) => log.Add($"stopped {e.FileWriterId.FileVersion} {At(e.Timestamp)}");
            writer.FileClosed += (s, e) => log.Add($"closed {e.FileWriterId.FileVersion}");
            writer.StreamClosed += (s, e) => log.Add($"stream closed {At(e.StopTime)}");
            if (frames)
            {
                writer.FrameWritingBegin += (s, e) => log.Add("<" + e.MediaFrame.MajorFormat);
                writer.FrameWritingEnd += (s, e) => log.Add(">");
            }
            return log;
        }

        /// <summary>
        /// Reads a media file and its index back; the frames, their times and the index entries
        /// (time, media position, sync flag, format) must match the expected frames.
        /// </summary>
        private static void AssertFile(TestRecordingStreamProvider provider, int file, params MediaFrame[] expected)
        {
            var handler = Handler;
            var read = new List<MediaFrame>();
            var positions = new List<long>();
            using (var media = new BinaryReader(File.OpenRead(provider.MediaPaths[file])))
            using (var index = new BinaryReader(File.OpenRead(provider.IndexPaths[file])))
            {
                // A media file opens with a uint 4, matching the Version4 used to read its frames.
                Assert.Equal(4u, media.ReadUInt32());
                while (media.BaseStream.Position < media.BaseStream.Length)
                {
                    // Records each frame's offset to compare with the index entries.
                    positions.Add(media.BaseStream.Position);
                    read.Add(handler.ToMediaFrame(handler.ReadFrame(media, MediaFileFormatVersion.Version4),
                        VideoEncoding.Mjpeg, AudioEncoding.G711));
                }
                Assert.Equal(expected, read);
                Assert.Equal(expected.Select(Describe), read.Select(Describe));

                // The index opens with a uint 1, then one section header.
                Assert.Equal(1u, index.ReadUInt32());
                var section = IndexSectionHeader.Read(index);
                Assert.Equal((uint)expected.Length, section.FrameCount);
                // The section's media size counts the media file without its leading 4-byte value.
                Assert.Equal(media.BaseStream.Length - 4, section.MediaSize);
                var entries = expected.Select(f => IndexFrameHeader.Read(index)).ToList();
                // One section's entries fill the whole index file.
                Assert.Equal(index.BaseStream.Length, index.BaseStream.Position);
                // Each entry must match its frame's format, sync flag and time, and give the
                // offset where that frame starts.
                Assert.Equal(expected.Select((f, i) => Describe(f) + " " + positions[i]),
                    entries.Select(e => $"{e.MajorFormat} {e.IsSyncPoint} {e.Time:O} {e.Position}"));
            }
        }

        /// <summary>
        /// The round-trip "O" format keeps every tick and the Kind, so time comparisons are exact.
        /// </summary>
        private static string Describe(MediaFrame frame) => $"{frame.MajorFormat} {frame.IsSyncPoint} {frame.StartTime:O}";
    }
}
