/*
 * Records a generated stream into numbered media and index files in a fresh temporary folder, then
 * reads a time interval back and prints each frame. The Autofac container supplies the media type
 * service and the file format handler that both the writer and the reader use. One Recordings
 * object links the two sides. While writing it hands out new files and notes when each file
 * starts. While reading it looks up those start times to open files. The folder is deleted in the
 * finally block even if recording or playback throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcsCore;
using AcsCore.MediaFileFormat;
using Autofac;
using Axis.MediaStreaming;

namespace Example
{
    /// <summary>
    /// Records a generated stream into split files in a temporary folder, then plays a part of it back.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var builder = new ContainerBuilder();
            // The module supplies the IMediaFileFormatHandler that is resolved below.
            builder.RegisterModule<AcsCoreModule>();
            // The module does not register IAxisMediaTypeService, so it is registered here.
            builder.RegisterType<AxisMediaTypeService>().As<IAxisMediaTypeService>();
            // The "N" format gives 32 hex digits with no dashes, so each run gets a folder of its
            // own.
            var folder = Path.Combine(Path.GetTempPath(), "acscore-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                using (var container = builder.Build())
                {
                    var mediaTypeService = container.Resolve<IAxisMediaTypeService>();
                    var handler = container.Resolve<IMediaFileFormatHandler>();
                    var recordings = new Recordings(folder);
                    // A fixed UTC start makes the recorded times and the playback interval repeat
                    // from run to run.
                    var start = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

                    // Record 3 s: H.264 video at 5 frames/s with a sync point each second, audio in between.
                    using (var writer = new MultipleFileWriter(recordings, new SplitBySize(1000), mediaTypeService, handler))
                    {
                        // The handler is attached before Start, so every file's start is recorded.
                        // Without it, both searcher methods of Recordings return null for every
                        // time.
                        writer.FileWritingStarted += (s, e) => recordings.Started(e.FileWriterId, e.Timestamp);
                        writer.Start();
                        // The MediaType frame goes first. It declares 640x480 H.264 video at 5
                        // frames/s and G.711 audio.
                        writer.Write(mediaTypeService.CreateMediaTypeFrame(
                            new AxisMediaType(MajorFormat.Video, VideoEncoding.H264, subtype: DirectShowMediaSubtype.H264,
                                resolution: new Resolution(640, 480), frameRate: 5),
                            new AxisMediaType(MajorFormat.Audio, audioEncoding: AudioEncoding.G711)));
                        // Fifteen steps of 200 ms cover 0 to 2.8 s. The condition i % 5 == 0 makes
                        // sync points at 0, 1 and 2 s, each with 600 bytes; the other frames have
                        // 150. One second of frame data alone is 600 + 4×150 + 5×40 = 1400 bytes,
                        // which is past the 1000-byte split size.
                        for (var i = 0; i < 15; i++)
                        {
                            var time = start.AddMilliseconds(200 * i);
                            writer.Write(new MediaFrame(MajorFormat.Video, i % 5 == 0, false, time, new byte[i % 5 == 0 ? 600 : 150]));
                            writer.Write(new MediaFrame(MajorFormat.Audio, true, false, time.AddMilliseconds(100), new byte[40]));
                        }

                        writer.Stop();
                    }

                    // Only the .acsm media files are counted, not their .acsi index files.
                    Console.WriteLine("Recorded {0} files", Directory.GetFiles(folder, "*.acsm").Length);

                    // Play back 1.3 s to 2.4 s; playback starts at the sync point before 1.3 s.
                    var reader = new MultipleFileReader(recordings, mediaTypeService, handler);
                    // The sync points are at 0, 1 and 2 s, so the one before 1.3 s is the video
                    // frame at 1 s.
                    reader.SetTimeInterval(start.AddSeconds(1.3), start.AddSeconds(2.4));
                    reader.Start();
                    MediaFrame frame;
                    do
                    {
                        frame = reader.Read();
                        // The first four bytes of an EndOfStream frame are read as an
                        // EndOfStreamDescription. A frame whose time is DateTime.MinValue prints a
                        // dash instead.
                        Console.WriteLine(frame.MajorFormat == MajorFormat.EndOfStream
                            ? $"{frame.MajorFormat} ({(EndOfStreamDescription)BitConverter.ToInt32(frame.GetData(), 0)})"
                            : $"{frame.MajorFormat,-9} {(frame.StartTime == DateTime.MinValue ? "-" : frame.StartTime.ToString("HH:mm:ss.fff")),-12} {frame.Data.Length} bytes");
                    }
                    while (frame.MajorFormat != MajorFormat.EndOfStream);

                    reader.EndStreaming();
                    reader.Dispose();
                }
            }
            finally
            {
                // The recursive delete removes every file the run created.
                Directory.Delete(folder, true);
            }
        }
    }

    /// <summary>
    /// Splits a file once its media part passes a size; the writer breaks it at the next sync point.
    /// </summary>
    internal class SplitBySize : IFileSplittingStrategyExtended
    {
        private readonly long size;

        public SplitBySize(long size)
        {
            this.size = size;
        }

        /// <summary>
        /// The split is advised once the writer's position passes the size, for example after 1001
        /// bytes with a size of 1000.
        /// </summary>
        public bool ShouldSplitFile(IMediaFormatWriter writer) => writer.CurrentPosition > size;

        /// <summary>
        /// The split is forced at ten times the size, for example 10000 bytes.
        /// </summary>
        public bool MustSplitFile(IMediaFormatWriter writer) => writer.CurrentPosition > 10 * size;
    }

    /// <summary>
    /// Numbered media and index files in a folder, with the start time of each as the writer reports it.
    /// </summary>
    internal class Recordings : IRecordingStreamProvider, IRecordingStreamSearcher
    {
        private readonly string folder;
        /// <summary>
        /// Holds the file number and start time of each file, in the order the writer reported
        /// them.
        /// </summary>
        private readonly List<Tuple<uint, DateTime>> starts = new List<Tuple<uint, DateTime>>();
        /// <summary>
        /// Starts at 0. It picks the name of the next files that are created.
        /// </summary>
        private uint number;

        public Recordings(string folder)
        {
            this.folder = folder;
        }

        public event EventHandler<EventArgs> RenewalRequested;

        public FileWriterId CurrentFileWriterId => new FileWriterId(DateTime.MinValue, number);

        /// <summary>
        /// Each call creates, or overwrites, a file named after the current number, for example
        /// "0.acsm".
        /// </summary>
        public Stream ProvideMediaStream() => File.Create(PathOf(number, ".acsm"));

        public Stream ProvideIndexStream() => File.Create(PathOf(number, ".acsi"));

        public Stream ProvideMetadataStream() => Stream.Null;

        /// <summary>
        /// The number is increased before the event is raised, so handlers that ask for streams get
        /// new files.
        /// </summary>
        public void RequestRenewal()
        {
            number++;
            RenewalRequested?.Invoke(this, EventArgs.Empty);
        }

        public void ResetStreams() => number++;

        /// <summary>
        /// Entries are keyed by FileVersion, which Open turns back into file names. It must match
        /// the number the files were created with.
        /// </summary>
        public void Started(FileWriterId id, DateTime time) => starts.Add(Tuple.Create(id.FileVersion, time));

        /// <summary>
        /// The search goes by list order, so starts must arrive in time order. With starts at 0 s
        /// and 2 s, a time of 1.3 s opens the first file.
        /// </summary>
        public RecordingStreamPair TryGetRecordingStreamPair(DateTime timestamp) =>
            Open(starts.LastOrDefault(s => s.Item2 <= timestamp));

        /// <summary>
        /// This finds the first file that starts strictly after the timestamp and no later than
        /// stopTime. It returns null if there is none.
        /// </summary>
        public RecordingStreamPair TryGetContinuedRecordingStreamPair(DateTime timestamp, DateTime stopTime) =>
            Open(starts.FirstOrDefault(s => s.Item2 > timestamp && s.Item2 <= stopTime));

        /// <summary>
        /// File.OpenRead throws if either file of the pair is missing.
        /// </summary>
        private RecordingStreamPair Open(Tuple<uint, DateTime> file) => file == null
            ? null
            : new RecordingStreamPair(File.OpenRead(PathOf(file.Item1, ".acsm")), File.OpenRead(PathOf(file.Item1, ".acsi")));

        private string PathOf(uint fileNumber, string suffix) => Path.Combine(folder, fileNumber + suffix);
    }
}
