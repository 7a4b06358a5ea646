/*
 * Serializes metadata XML frames to and from a flat binary record: a 4-byte major format, a 1-byte
 * sync flag, an 8-byte timestamp from DateTime.ToBinary, a 4-byte payload length, then the
 * payload. WriteMetadataFrame writes one record and returns its size so a caller can track
 * offsets. ReadMetadataFrame hands the file version to ReadVersion0, which reads the fields in the
 * same order, checks each one and turns IO failures into media exceptions. The record carries no
 * checksum.
 */
using System;
using System.IO;
using Axis.Core.Contracts;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace AcsCore.MediaFileFormat.Metadata
{
    /// <summary>
    /// Supports saving media frames of MajorFormat MetadataXml into a file.
    /// </summary>
    public static class MetadataFileFormatHandler
    {
        /// <summary>
        /// Only version 0 exists, and ReadMetadataFrame accepts no other value.
        /// </summary>
        public static readonly uint CurrentVersion = 0;

        public const string DefaultFileNameSuffix = ".acsmd";

        /// <summary>
        /// Upper bound on a payload length read back, 10 MiB (10,485,760 bytes); it also keeps the
        /// later cast of that length to int from going negative.
        /// </summary>
        private const int MaxAllowedFrameSize = 10 * 1024 * 1024;

        /// <summary>
        /// Field sizes of the record, summed by WriteMetadataFrame for its return value; they must
        /// match the types passed to writer.Write.
        /// </summary>
        private const int MajorFormatByteCount = 4;
        private const int IsSyncPointByteCount = 1;
        private const int TimestampByteCount = 8;
        private const int DataLengthByteCount = 4;

        /// <summary>
        /// Writes a metadata frame to writer.
        /// </summary>
        public static int WriteMetadataFrame(MediaFrame frame, BinaryWriter writer)
        {
            Parameter.RequiresNotNull(frame, nameof(frame));
            Parameter.RequiresNotNull(writer, nameof(writer));

            try
            {
                writer.Write((uint)MajorFormat.MetadataXml);
                writer.Write(frame.IsSyncPoint);
                writer.Write(frame.StartTime.ToBinary());
                writer.Write(frame.Data.Length);
                writer.Write(frame.GetData());
            }
            catch (IOException e)
            {
                throw new WriteMediaException(
                    "Could not write media frame to file format.", e);
            }

            // For a 100-byte payload: 4 + 1 + 8 + 4 + 100 = 117.
            return MajorFormatByteCount + IsSyncPointByteCount + TimestampByteCount
                   + DataLengthByteCount + frame.Data.Length;
        }

        /// <summary>
        /// Reads a media frame from a reader.
        /// </summary>
        public static MediaFrame ReadMetadataFrame(BinaryReader reader, uint version)
        {
            Parameter.RequiresNotNull(reader);

            if (version == 0)
                return ReadVersion0(reader);

            throw new UnsupportedVersionMediaException(
                $"Reading from metadata file version {version} is not supported.");
        }

        private static MediaFrame ReadVersion0(BinaryReader reader)
        {
            uint dataLength;
            MediaFrame frame;
            try
            {
                var majorFormat = (MajorFormat) reader.ReadUInt32();
                // A record of any major format other than MetadataXml is rejected before the rest
                // of it is read.
                CheckMajorFormat(majorFormat);
                bool isSyncPoint = reader.ReadBoolean();

                DateTime timeStamp;
                try
                {
                    // An out-of-range binary value makes FromBinary throw ArgumentException,
                    // reported here as a parse error.
                    timeStamp = DateTime.FromBinary(reader.ReadInt64());
                }
                catch (ArgumentException e)
                {
                    throw new ParseMediaException("Found invalid time stamp.", e);
                }

                dataLength = reader.ReadUInt32();
                if (dataLength > MaxAllowedFrameSize)
                    throw new ParseMediaException($"Found invalid data length: {dataLength}");

                // At the end of the stream ReadBytes returns fewer bytes instead of throwing, so a
                // truncated payload is caught after the try by ThrowIfIncorrectDataLength.
                byte[] data = reader.ReadBytes((int)dataLength);
                frame = new MediaFrame(majorFormat, isSyncPoint, false, timeStamp, data);

            }
            catch (IOException e)
            {
                throw new ParseMediaException("Could not read media frame from file format.", e);
            }
            ThrowIfIncorrectDataLength(frame, dataLength);
            return frame;
        }

        private static void CheckMajorFormat(MajorFormat majorFormat)
        {
            if (majorFormat != MajorFormat.MetadataXml)
                throw new ParseMediaException($"Invalid MajorFormat found: {majorFormat}");
        }

        private static void ThrowIfIncorrectDataLength(MediaFrame frame, uint dataLength)
        {
            if (frame.Data.Length < dataLength)
                throw new ParseMediaException(
                    $"Requested reading {dataLength} bytes frame data. " +
                    $"Result was {frame.Data.Length} bytes.");
        }
    }
}
