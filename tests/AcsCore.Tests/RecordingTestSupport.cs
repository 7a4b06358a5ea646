/*
 * Shared fixtures for recording tests: one Autofac container, built once when the class is first
 * used, supplies the media format handler and media type service that NewWriter wires into a
 * MultipleFileWriter. The frame factories stamp each frame at T0 plus a millisecond offset and
 * fill its payload with that offset, so a test can tell frames apart by their bytes.
 * TestRecordingStreamProvider creates files in its own temporary folder, each named from the
 * current FileWriterId. SizeSplittingStrategy answers the writer's split questions from its
 * current position alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcsCore.MediaFileFormat;
using Autofac;
using Axis.MediaStreaming;

namespace AcsCore.Tests
{
    /// <summary>Frame makers and library services for recording tests.</summary>
    public static class RecordingTestSupport
    {
        /// <summary>
        /// T0 is UTC, so every frame time derived from it keeps DateTimeKind.Utc.
        /// </summary>
        public static readonly DateTime T0 = new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A static initializer builds this container once, and every property below resolves from
        /// it.
        /// </summary>
        private static readonly IContainer Container = BuildContainer();

        /// <summary>
        /// This calls Resolve on every access; the property keeps no copy of the result.
        /// </summary>
        public static IMediaFileFormatHandler Handler => Container.Resolve<IMediaFileFormatHandler>();

        public static IAxisMediaTypeService MediaTypeService => Container.Resolve<IAxisMediaTypeService>();

        public static MultipleFileWriter NewWriter(IRecordingStreamProvider provider, IFileSplittingStrategyExtended strategy) =>
            new MultipleFileWriter(provider, strategy, MediaTypeService, Handler);

        /// <summary>MJPEG 640x480 video and G.711 audio; the frame's time is DateTime.MinValue.</summary>
        public static MediaFrame MediaType() => MediaTypeService.CreateMediaTypeFrame(
            new AxisMediaType(MajorFormat.Video, VideoEncoding.Mjpeg, resolution: new Resolution(640, 480)),
            new AxisMediaType(MajorFormat.Audio, audioEncoding: AudioEncoding.G711));

        /// <summary>A 100-byte video frame at T0 + ms, its bytes all (byte)ms.</summary>
        public static MediaFrame Video(int ms, bool sync) => Frame(MajorFormat.Video, ms, sync, 100);

        /// <summary>
        /// 20 bytes, never a sync point, every byte (byte)ms, like Video.
        /// </summary>
        public static MediaFrame Audio(int ms) => Frame(MajorFormat.Audio, ms, false, 20);

        /// <summary>
        /// The payload is a serialized transform that scales both axes by scale, with no shear and
        /// no offset; the frame is not a sync point.
        /// </summary>
        public static MediaFrame VideoMetadata(int ms, double scale) => new MediaFrame(MajorFormat.VideoMetadata, false, false,
            T0.AddMilliseconds(ms), new VideoMetadataInformation(new TransformationMatrix(scale, 0, 0, scale, 0, 0)).ToBytes());

        /// <summary>
        /// The byte fill wraps at 256: ms = 300 gives a frame at T0 + 300 ms whose bytes are all
        /// 44.
        /// </summary>
        public static MediaFrame Frame(MajorFormat format, int ms, bool sync, int size) =>
            new MediaFrame(format, sync, false, T0.AddMilliseconds(ms), Enumerable.Repeat((byte)ms, size).ToArray());

        private static IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<AcsCoreModule>();
            // This puts the concrete media type service under its interface, so MediaTypeService
            // and NewWriter can resolve it from this container.
            builder.RegisterType<AxisMediaTypeService>().As<IAxisMediaTypeService>();
            return builder.Build();
        }
    }

    /// <summary>
    /// Opens media and index files named after the current FileWriterId (start T0, version 1 up) in a
    /// temporary folder that Dispose deletes. RequestRenewal and ResetStreams move to the next version.
    /// </summary>
    public sealed class TestRecordingStreamProvider : IRecordingStreamProvider, IDisposable
    {
        /// <summary>
        /// It starts at 1 and only ever increases, so each file name after a renewal or reset
        /// differs from every earlier one.
        /// </summary>
        private uint version = 1;

        public event EventHandler<EventArgs> RenewalRequested;

        /// <summary>
        /// This runs once per instance: a new folder named by a GUID in "N" form (32 hex digits, no
        /// hyphens) under the temp path.
        /// </summary>
        public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Media paths in the order they were opened; the last one belongs to the current file.
        /// </summary>
        public List<string> MediaPaths { get; } = new List<string>();

        public List<string> IndexPaths { get; } = new List<string>();

        public int ResetCount { get; private set; }

        /// <summary>
        /// This is recomputed on each read, so it follows version at the moment of the call; the
        /// start time is always T0.
        /// </summary>
        public FileWriterId CurrentFileWriterId => new FileWriterId(RecordingTestSupport.T0, version);

        public Stream ProvideMediaStream() => Open(MediaPaths, MediaFileFormatConstants.DefaultFileNameSuffix);

        public Stream ProvideIndexStream() => Open(IndexPaths, ".acsi");

        /// <summary>
        /// The path goes into a throwaway list, so metadata files are created but never recorded.
        /// </summary>
        public Stream ProvideMetadataStream() => Open(new List<string>(), ".acsd");

        public void RequestRenewal()
        {
            // version goes up before the event is raised, so handlers that open new streams get
            // the next name.
            version++;
            RenewalRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unlike RequestRenewal, this raises no event; ResetCount lets tests count resets.
        /// </summary>
        public void ResetStreams()
        {
            version++;
            ResetCount++;
        }

        /// <summary>
        /// The recursive delete also removes every file the provider created in the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, true);

        private Stream Open(List<string> paths, string suffix)
        {
            paths.Add(Path.Combine(Folder, CurrentFileWriterId + suffix));
            // FileMode.CreateNew throws if the name already exists, so opening a second stream of
            // one kind needs a version bump first; FileShare.Read lets a test read the file while
            // the writer holds it.
            return new FileStream(paths.Last(), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        }
    }

    /// <summary>Should split past shouldSize media bytes, must split past mustSize.</summary>
    public sealed class SizeSplittingStrategy : IFileSplittingStrategyExtended
    {
        private readonly long shouldSize;
        private readonly long mustSize;

        /// <summary>
        /// With the MaxValue defaults neither check can ever be true, because no position can
        /// exceed long.MaxValue.
        /// </summary>
        public SizeSplittingStrategy(long shouldSize = long.MaxValue, long mustSize = long.MaxValue)
        {
            this.shouldSize = shouldSize;
            this.mustSize = mustSize;
        }

        /// <summary>
        /// The comparison is strict: at exactly shouldSize bytes this is false, and one byte more
        /// makes it true.
        /// </summary>
        public bool ShouldSplitFile(IMediaFormatWriter writer) => writer.CurrentPosition > shouldSize;

        public bool MustSplitFile(IMediaFormatWriter writer) => writer.CurrentPosition > mustSize;
    }
}
