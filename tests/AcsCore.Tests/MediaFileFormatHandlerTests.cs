/*
 * Exercises the media file format handler, resolved from an Autofac container, on frames that pass
 * through storage form, binary writing and reading, and conversion back. Round trips start from a
 * MediaFrame and go through ToStoredMediaFrame and WriteFrame. The other tests build frame bytes
 * by hand with Raw, so every header field can be set, including a wrong length, time or checksum.
 * Those bytes go to ReadFrame for a chosen format version and then to ToMediaFrame. The cases
 * cover version 3 media type repair, version 2 AAC-HBR header stripping, checksum checks and the
 * exceptions raised for unsupported or damaged input.
 */
using System;
using System.IO;
using System.Linq;
using AcsCore.MediaFileFormat;
using Autofac;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Xunit;

namespace AcsCore.Tests
{
    public class MediaFileFormatHandlerTests
    {
        /// <summary>
        /// Fixed UTC time. Raw stores it with ToBinary, which keeps the DateTimeKind, so tests can
        /// check that Utc survives reading.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        // Baseline SPS (profile 66, level 3.0, POC type 2, 40x30 macroblocks, frame_mbs_only): 640x480.
        private static readonly byte[] Sps = { 0x67, 0x42, 0xC0, 0x1E, 0xDA, 0x02, 0x80, 0xF6, 0x40 };
        private static readonly byte[] Pps = { 0x68, 0xCE, 0x3C, 0x80 };

        private readonly IMediaFileFormatHandler handler;

        public MediaFileFormatHandlerTests()
        {
            // The container gets the module's registrations plus the media type service bound to
            // its interface before the handler is resolved. Each test instance gets its own
            // handler.
            var builder = new ContainerBuilder();
            builder.RegisterModule<AcsCoreModule>();
            builder.RegisterType<AxisMediaTypeService>().As<IAxisMediaTypeService>();
            this.handler = builder.Build().Resolve<IMediaFileFormatHandler>();
        }

        [Fact]
        public void FrameSurvivesStoreWriteReadAndConvert()
        {
            var stream = new MemoryStream();
            var frame = new MediaFrame(MajorFormat.Video, true, false, Time, new byte[] { 1, 2, 3 });
            // WriteFrame returns the number of bytes it wrote, which must equal everything now in
            // the stream.
            var written = this.handler.WriteFrame(this.handler.ToStoredMediaFrame(frame), new BinaryWriter(stream));
            Assert.Equal(stream.Length, written);

            // Reads the written bytes back as format version 4 and converts them with H264 as the
            // video encoding.
            var read = this.handler.ToMediaFrame(this.Read(stream.ToArray(), 4), VideoEncoding.H264, AudioEncoding.None);
            Assert.Equal(MajorFormat.Video, read.MajorFormat);
            Assert.True(read.IsSyncPoint);
            Assert.Equal(Time, read.StartTime);
            // Kind is checked apart from the value because DateTime equality compares ticks only.
            Assert.Equal(DateTimeKind.Utc, read.StartTime.Kind);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.GetData());
        }

        [Fact]
        public void Version3MediaTypeFrameComesBackWithRepairedSequenceHeader()
        {
            var service = new AxisMediaTypeService();
            var audio = new AxisMediaType(MajorFormat.Audio, audioEncoding: AudioEncoding.Aac);
            // The video type lists PPS, SPS, PPS as length-prefixed units and gives no resolution.
            var video = new AxisMediaType(
                MajorFormat.Video, VideoEncoding.H264, subtype: DirectShowMediaSubtype.H264, frameRate: 25,
                pictureAspectRatio: new AspectRatio(4, 3), codecData: Units(Pps, Sps, Pps));

            // Stores the media type frame by hand as version 3 and converts it back.
            var frame = this.Convert(3, MajorFormat.MediaType, service.CreateMediaTypeFrame(audio, video).GetData(), AudioEncoding.None);

            // The expected repaired type gains a 640x480 resolution from the SPS, keeps a single
            // SPS followed by the PPS in its codec data, and states AudioEncoding.None explicitly.
            var repaired = new AxisMediaType(
                MajorFormat.Video, VideoEncoding.H264, AudioEncoding.None, DirectShowMediaSubtype.H264,
                new Resolution(640, 480), 25, new AspectRatio(4, 3), Units(Sps, Pps));
            // The types come back video first, then the unchanged audio type, although the frame
            // was created with audio first.
            Assert.Equal(new[] { repaired, audio }, service.GetMediaTypes(frame));
        }

        /// <summary>
        /// Six bytes go through Convert. Only version 2 audio frames converted with AAC-HBR lose
        /// their first four bytes, so 9,8,7,6,5,4 becomes 5,4. Version 3 with the same encoding,
        /// plain AAC, video, app data and version 4 media type frames all come back whole.
        /// </summary>
        [Theory]
        [InlineData(2, MajorFormat.Audio, AudioEncoding.AacHbr, 4)]
        [InlineData(3, MajorFormat.Audio, AudioEncoding.AacHbr, 0)]
        [InlineData(2, MajorFormat.Audio, AudioEncoding.Aac, 0)]
        [InlineData(2, MajorFormat.Video, AudioEncoding.AacHbr, 0)]
        [InlineData(3, MajorFormat.AppData, AudioEncoding.None, 0)]
        [InlineData(4, MajorFormat.MediaType, AudioEncoding.None, 0)]
        public void OnlyVersion2AacHbrAudioLosesItsAuHeader(int version, MajorFormat format, AudioEncoding encoding, int removed)
        {
            var data = new byte[] { 9, 8, 7, 6, 5, 4 };
            var frame = this.Convert(version, format, data, encoding);
            Assert.Equal(format, frame.MajorFormat);
            Assert.Equal(data.Skip(removed), frame.GetData());
        }

        [Fact]
        public void FrameWithMismatchedChecksumIsRejectedAndOneWithoutChecksumPasses()
        {
            var data = new byte[] { 1, 2, 3, 4, 5 };
            // A checksum taken over a four-byte frame, which the test expects not to match the
            // five bytes stored with it.
            var checksumOfShorterFrame = this.handler.ToStoredMediaFrame(new MediaFrame(MajorFormat.Audio, false, false, Time, new byte[4])).Checksum;
            var mismatched = new StoredMediaFrame(MediaFileFormatVersion.Version4, MajorFormat.Audio, false, Time, checksumOfShorterFrame, data);
            // Version 4 conversion checks the stored checksum and throws GeneralMediaException on
            // a mismatch.
            Assert.Throws<GeneralMediaException>(() => this.handler.ToMediaFrame(mismatched, VideoEncoding.Undefined, AudioEncoding.Aac));

            // A stored frame with a null checksum converts without the check failing.
            var withoutChecksum = new StoredMediaFrame(MediaFileFormatVersion.Version4, MajorFormat.Audio, false, Time, null, data);
            Assert.Equal(data, this.handler.ToMediaFrame(withoutChecksum, VideoEncoding.Undefined, AudioEncoding.Aac).GetData());
            // A checksum field of 0 in raw version 4 bytes is accepted as well.
            var zeroChecksum = this.Read(Raw(MajorFormat.Audio, Time.ToBinary(), 0, 5, data), 4);
            Assert.Equal(data, this.handler.ToMediaFrame(zeroChecksum, VideoEncoding.Undefined, AudioEncoding.Aac).GetData());
        }

        /// <summary>
        /// Raw writes a 21-byte header (4 format, 1 sync flag, 8 time, 4 checksum, 4 length) plus 4
        /// data bytes, 25 in all. keptBytes 25 keeps everything, while 10 cuts inside the time
        /// field. Versions 0 and 1 are unsupported. An oversized length or a time of long.MaxValue
        /// throws ParseMediaException in version 2 or 3 but ByteSerializationMediaException in
        /// version 4, as does a length of 8 over 4 data bytes. A header cut at 10 bytes throws
        /// ParseMediaException even in version 4. App data in version 4 throws
        /// GeneralMediaException.
        /// </summary>
        [Theory]
        [InlineData(0, MajorFormat.Video, 0L, 4u, 25, typeof(UnsupportedVersionMediaException))]
        [InlineData(1, MajorFormat.Video, 0L, 4u, 25, typeof(UnsupportedVersionMediaException))]
        [InlineData(2, MajorFormat.Video, 0L, 104857601u, 25, typeof(ParseMediaException))]
        [InlineData(4, MajorFormat.Video, 0L, 104857601u, 25, typeof(ByteSerializationMediaException))]
        [InlineData(4, MajorFormat.Video, 0L, 8u, 25, typeof(ByteSerializationMediaException))]
        [InlineData(4, MajorFormat.Video, 0L, 4u, 10, typeof(ParseMediaException))]
        [InlineData(3, MajorFormat.Video, long.MaxValue, 4u, 25, typeof(ParseMediaException))]
        [InlineData(4, MajorFormat.Video, long.MaxValue, 4u, 25, typeof(ByteSerializationMediaException))]
        [InlineData(4, MajorFormat.AppData, 0L, 4u, 25, typeof(GeneralMediaException))]
        public void ReadRejectsUnsupportedOrDamagedFrames(int version, MajorFormat format, long time, uint length, int keptBytes, Type expected)
        {
            // Truncates the hand-built frame to keptBytes, so the reader meets the end of the
            // stream early.
            var bytes = Raw(format, time, 0, length, new byte[4]).Take(keptBytes).ToArray();
            Assert.Throws(expected, () => this.Read(bytes, version));
        }

        [Fact]
        public void WriteRejectsInvalidMajorFormatBeforeWritingAnything()
        {
            var stream = new MemoryStream();
            // Metadata is accepted when converting to the stored form; only WriteFrame refuses it.
            var stored = this.handler.ToStoredMediaFrame(new MediaFrame(MajorFormat.Metadata, true, false, Time, new byte[4]));
            Assert.Throws<GeneralMediaException>(() => this.handler.WriteFrame(stored, new BinaryWriter(stream)));
            // The stream stays empty, so the format check runs before any byte is written.
            Assert.Equal(0, stream.Length);
        }

        /// <summary>
        /// Prefixes each unit with a 4-byte big-endian length of which only the low byte is set, so
        /// units must be shorter than 256 bytes. For example, a 4-byte unit becomes 0,0,0,4
        /// followed by its bytes.
        /// </summary>
        private static byte[] Units(params byte[][] units) =>
            units.SelectMany(u => new byte[] { 0, 0, 0, (byte)u.Length }.Concat(u)).ToArray();

        /// <summary>
        /// Writes one frame header and its data with BinaryWriter's little-endian integers. The
        /// length is passed separately from data so the two can disagree.
        /// </summary>
        private static byte[] Raw(MajorFormat format, long time, uint checksum, uint length, byte[] data)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((uint)format);
            // The sync flag is always set.
            writer.Write(true);
            writer.Write(time);
            writer.Write(checksum);
            writer.Write(length);
            writer.Write(data);
            return stream.ToArray();
        }

        /// <summary>
        /// Casts the plain version number to the enum, so values such as 0 and 1 reach ReadFrame
        /// unchanged.
        /// </summary>
        private StoredMediaFrame Read(byte[] bytes, int version) =>
            this.handler.ReadFrame(new BinaryReader(new MemoryStream(bytes)), (MediaFileFormatVersion)version);

        // Stores the frame by hand with the checksum of its stored bytes, reads it back and converts it.
        private MediaFrame Convert(int version, MajorFormat format, byte[] data, AudioEncoding audioEncoding)
        {
            // The checksum is computed over a MediaFrame with the same format and data, so a
            // checksum check on conversion has nothing to reject.
            var checksum = SimpleChecksumDigitalSignature.CalculateDigitalSignature(new MediaFrame(format, true, false, Time, data));
            var stored = this.Read(Raw(format, Time.ToBinary(), checksum, (uint)data.Length, data), version);
            return this.handler.ToMediaFrame(stored, VideoEncoding.H264, audioEncoding);
        }
    }
}
