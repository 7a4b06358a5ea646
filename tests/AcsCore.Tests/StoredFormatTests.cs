/*
 * Round-trips metadata frames through MetadataFileFormatHandler, reads damaged or unknown-version
 * records, and checks SimpleChecksumDigitalSignature. WriteMetadata serializes a frame into memory
 * and returns its bytes. The damage theory overwrites or cuts those bytes at fixed offsets before
 * reading them back. The checksum theory signs a 1000-byte video frame at Time, then verifies it
 * against a changed length, a changed time or a zero signature.
 */
using System;
using System.IO;
using System.Text;
using AcsCore.MediaFileFormat;
using AcsCore.MediaFileFormat.Metadata;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Xunit;

namespace AcsCore.Tests
{
    public class StoredFormatTests
    {
        /// <summary>
        /// The millisecond part checks that sub-second precision survives the round trip.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2024, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc);

        private static byte[] WriteMetadata(MediaFrame frame)
        {
            var stream = new MemoryStream();
            var count = MetadataFileFormatHandler.WriteMetadataFrame(frame, new BinaryWriter(stream));
            // The count that WriteMetadataFrame returns must equal the bytes it actually put in
            // the stream.
            Assert.Equal(stream.Length, count);
            return stream.ToArray();
        }

        [Fact]
        public void MetadataFrameWrittenThenReadIsTheSameFrame()
        {
            var frame = new MediaFrame(MajorFormat.MetadataXml, true, false, Time, Encoding.UTF8.GetBytes("<event/>"));
            var stream = new MemoryStream(WriteMetadata(frame));

            var read = MetadataFileFormatHandler.ReadMetadataFrame(new BinaryReader(stream), MetadataFileFormatHandler.CurrentVersion);

            Assert.Equal(frame, read);
            Assert.Equal(Time, read.StartTime);
            Assert.Equal(DateTimeKind.Utc, read.StartTime.Kind);
            Assert.True(read.IsSyncPoint);
            // The reader must stop exactly at the end of the record, neither short of it nor past
            // it.
            Assert.Equal(stream.Length, stream.Position);
        }

        /// <summary>
        /// The last case leaves the bytes intact and reads them as version 1, which the test
        /// expects to be refused as an unsupported version.
        /// </summary>
        [Theory]
        [InlineData("format", 0u, typeof(ParseMediaException))]
        [InlineData("time", 0u, typeof(ParseMediaException))]
        [InlineData("length", 0u, typeof(ParseMediaException))]
        [InlineData("data cut", 0u, typeof(ParseMediaException))]
        [InlineData("header cut", 0u, typeof(ParseMediaException))]
        [InlineData("", 1u, typeof(UnsupportedVersionMediaException))]
        public void DamagedOrUnknownMetadataFails(string fault, uint version, Type expected)
        {
            // A 10-byte payload; every case below damages this one record.
            var bytes = WriteMetadata(new MediaFrame(MajorFormat.MetadataXml, false, false, Time, new byte[10]));
            switch (fault)
            {
                case "format":
                    // MajorFormat.Metadata replaces MetadataXml in the first four bytes, and the
                    // reader must reject the record.
                    BitConverter.GetBytes((uint)MajorFormat.Metadata).CopyTo(bytes, 0);
                    break;
                case "time":
                    // long.MaxValue goes into the eight bytes from offset 5, the field the time
                    // case targets.
                    BitConverter.GetBytes(long.MaxValue).CopyTo(bytes, 5);
                    break;
                case "length":
                    // The declared length becomes 10 * 1024 * 1024 + 1 = 10485761 bytes, and the
                    // test expects the reader to refuse it.
                    BitConverter.GetBytes(10 * 1024 * 1024 + 1).CopyTo(bytes, 13);
                    break;
                case "data cut":
                    // Only the last payload byte is missing, so the header is complete but the
                    // data runs short.
                    Array.Resize(ref bytes, bytes.Length - 1);
                    break;
                case "header cut":
                    // Cutting to 10 bytes ends the record inside the eight bytes starting at
                    // offset 5.
                    Array.Resize(ref bytes, 10);
                    break;
            }

            // Record.Exception returns null when nothing throws, and Assert.IsType then fails, so
            // a read that wrongly succeeds also fails the test.
            var exception = Record.Exception(
                () => MetadataFileFormatHandler.ReadMetadataFrame(new BinaryReader(new MemoryStream(bytes)), version));
            Assert.IsType(expected, exception);
        }

        /// <summary>
        /// Length 999 or 1256, or one tick later, yields Corrupted; a zero signature yields
        /// NoResult.
        /// </summary>
        [Theory]
        [InlineData(1000, 0, true, DigitalSignatureResult.Verified)]
        [InlineData(999, 0, true, DigitalSignatureResult.Corrupted)]
        [InlineData(1256, 0, true, DigitalSignatureResult.Corrupted)]
        [InlineData(1000, 1, true, DigitalSignatureResult.Corrupted)]
        [InlineData(1000, 0, false, DigitalSignatureResult.NoResult)]
        public void ChecksumVerifiesOnlyTheSameLengthAndTime(int length, int ticks, bool signed, DigitalSignatureResult expected)
        {
            var signature = SimpleChecksumDigitalSignature.CalculateDigitalSignature(
                new MediaFrame(MajorFormat.Video, true, false, Time, new byte[1000]));

            // A nonzero signature keeps the zero passed in the unsigned case from being a real
            // checksum by chance.
            Assert.NotEqual(0u, signature);
            Assert.Equal(
                expected,
                SimpleChecksumDigitalSignature.VerifyDigitalSignature(new byte[length], Time.AddTicks(ticks), signed ? signature : 0));
        }
    }
}
