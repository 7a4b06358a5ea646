/*
 * Turns media frames into a stored form that carries a format version and a checksum, and writes
 * and reads that form as binary records: 4-byte major format, 1-byte sync flag, 8-byte
 * DateTime.ToBinary timestamp, 4-byte checksum, 4-byte length, then the payload. Writing goes
 * through ToStoredMediaFrame, which stamps Version4 and computes the checksum, and then
 * WriteFrame. Reading goes through ReadFrame, which picks a parser by file version, and then
 * ToMediaFrame, which verifies the checksum and upgrades older frames through the injected
 * conversion service. Versions 2, 3 and 4 share one record layout and differ in the major formats
 * they accept and how their payloads are converted.
 */
using System;
using System.IO;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.Core.Logging.Private;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace AcsCore.MediaFileFormat.Private
{
    internal class MediaFileFormatHandler : IMediaFileFormatHandler
    {
        private const int MajorFormatByteCount = 4;
        private const int IsSyncPointByteCount = 1;
        private const int TimestampByteCount = 8;
        private const int ChecksumByteCount = 4;
        private const int DataLengthByteCount = 4;

        /// <summary>
        /// 100 MiB (104,857,600 bytes), checked before writing and on each length read back; it
        /// keeps the int cast of a read length non-negative.
        /// </summary>
        private static readonly int MaxAllowedFrameSize = 100 * 1024 * 1024;
        private readonly IStoredFrameConversionService storedFrameConversionService;

        private readonly ILog log = Log.Create();

        /// <summary>
        /// Every frame built by ToStoredMediaFrame is stamped with this value, so records written
        /// by WriteFrame are read back through ReadVersion4.
        /// </summary>
        public MediaFileFormatVersion CurrentVersion { get; } = MediaFileFormatVersion.Version4;

        public MediaFileFormatHandler(IStoredFrameConversionService storedFrameConversionService)
        {
            this.storedFrameConversionService = storedFrameConversionService;
        }

        public MediaFrame ToMediaFrame(
            StoredMediaFrame storedMediaFrame,
            VideoEncoding videoEncoding,
            AudioEncoding audioEncoding)
        {
            var data = storedMediaFrame.Data;
            // The checksum is verified against the stored bytes before any repair or header
            // removal changes them.
            ThrowIfInvalidChecksum(storedMediaFrame, data);

            /* AppData-feature was disabled in version 4.
               Media type frames of version 3 and earlier are repaired. */
            if (storedMediaFrame.Version <= MediaFileFormatVersion.Version3
                && storedMediaFrame.MajorFormat == MajorFormat.MediaType)
            {
                // The repaired frame is returned exactly as the service builds it, so the AacHbr
                // branch and the MediaFrame construction below are skipped for these frames.
                return storedFrameConversionService.GetRepairedMediaTypeFrame(storedMediaFrame.Data);
            }

            /* Version 2 and earlier stored AacHbr audio with a leading AacHbrAuHeader,
             * which is removed here. */
            if (storedMediaFrame.Version <= MediaFileFormatVersion.Version2
                && storedMediaFrame.MajorFormat == MajorFormat.Audio
                && audioEncoding == AudioEncoding.AacHbr)
            {
                // Only Audio frames of version 2 or earlier change here, and only when the caller
                // passes AacHbr as the encoding.
                data = storedFrameConversionService.GetFrameDataWithoutAacHbrAuHeaderBytes(storedMediaFrame.Data);
            }

            return new MediaFrame(storedMediaFrame.MajorFormat, storedMediaFrame.IsSyncPoint, false, storedMediaFrame.Time, (DataSpan)data);
        }

        public StoredMediaFrame ToStoredMediaFrame(MediaFrame frame)
        {
            // The checksum is computed from the whole MediaFrame; ThrowIfInvalidChecksum later
            // verifies it against the payload and the time.
            var checksum = SimpleChecksumDigitalSignature.CalculateDigitalSignature(frame);
            return new StoredMediaFrame(
                CurrentVersion,
                frame.MajorFormat,
                frame.IsSyncPoint,
                frame.StartTime,
                checksum,
                frame.GetData());
        }

        public int WriteFrame(StoredMediaFrame frame, BinaryWriter writer)
        {
            Parameter.RequiresNotNull(frame);
            Parameter.RequiresNotNull(writer);
            // A frame without a checksum cannot be written, because every record of this format
            // holds a checksum field.
            Parameter.Requires(frame.Checksum.HasValue);

            // Size and major format are both checked before anything reaches the writer, so a
            // rejected frame leaves the stream untouched.
            ThrowIfWriteMoreThanAllowedFrameSize(frame.Data);

            // Only Audio, Video and MediaType are written; AppData and ApplicationData are
            // accepted only when reading version 3 and earlier.
            CheckMajorFormat(frame.MajorFormat);

            log.Trace("Write frame");

            try
            {
                writer.Write((uint)frame.MajorFormat);
                writer.Write(frame.IsSyncPoint);
                writer.Write(frame.Time.ToBinary());
                writer.Write(frame.Checksum.Value);
                writer.Write(frame.Data.Length);
                writer.Write(frame.Data);
            }
            catch (Exception e) when (e.IsNotFatal())
            {
                // Any non-fatal exception from the writer is wrapped, not only IOException.
                throw new GeneralMediaException("Could not write media frame to file format.", e);
            }

            // The header takes 21 bytes, so a 1000-byte payload returns 1021.
            int wroteByteCount = MajorFormatByteCount + IsSyncPointByteCount + TimestampByteCount
                + ChecksumByteCount + DataLengthByteCount + frame.Data.Length;

            log.Trace($"Wrote {wroteByteCount} bytes");

            return wroteByteCount;
        }


        public StoredMediaFrame ReadFrame(BinaryReader reader, MediaFileFormatVersion version)
        {
            Parameter.RequiresNotNull(reader);

            // Any version other than 2, 3 or 4 is rejected.
            switch (version)
            {
                case MediaFileFormatVersion.Version2:
                    return ReadVersion2(reader);
                case MediaFileFormatVersion.Version3:
                    return ReadVersion3(reader);
                case MediaFileFormatVersion.Version4:
                    return ReadVersion4(reader);
                default:
                    throw new UnsupportedVersionMediaException(
                        $"Reading from media file version {version} is not supported.");
            }
        }

        private static StoredMediaFrame ReadVersion2(BinaryReader reader)
        {
            uint checksum;
            uint dataLength;
            MajorFormat majorFormat;
            bool isSyncPoint;
            DateTime timeStamp;
            byte[] data;
            try
            {
                majorFormat = (MajorFormat) reader.ReadUInt32();
                // Version 2 and 3 records also allow AppData and ApplicationData. The check throws
                // GeneralMediaException, which the IOException handler does not catch, leaving the
                // reader just past the major format field.
                CheckMajorFormatVersion3AndEarlier(majorFormat);
                isSyncPoint = reader.ReadBoolean();
                try
                {
                    timeStamp = DateTime.FromBinary(reader.ReadInt64());
                }
                catch (ArgumentException e)
                {
                    throw new ParseMediaException("Found invalid time stamp.", e);
                }

                // The checksum is only read here; it is verified in ToMediaFrame.
                checksum = reader.ReadUInt32();
                dataLength = reader.ReadUInt32();
                if (dataLength > MaxAllowedFrameSize)
                    throw new ParseMediaException($"Found invalid data length: {dataLength}");
                // The length was capped at 100 MiB, so the cast cannot go negative; a short read
                // at the end of the stream is caught by ThrowIfIncorrectDataLength.
                data = reader.ReadBytes((int) dataLength);
            }
            catch (IOException e)
            {
                throw new ParseMediaException("Could not read media frame from file format.", e);
            }

            StoredMediaFrame readFrame = new StoredMediaFrame(MediaFileFormatVersion.Version2, majorFormat, isSyncPoint,
                timeStamp, checksum, data);
            // Checked after the frame is built, so a truncated record throws instead of being
            // returned with a short payload.
            ThrowIfIncorrectDataLength(data, dataLength);
            return readFrame;
        }

        /// <summary>
        /// Same layout and checks as ReadVersion2; only the version stamped on the frame differs,
        /// and ToMediaFrame's repair rules depend on that version.
        /// </summary>
        private static StoredMediaFrame ReadVersion3(BinaryReader reader)
        {
            uint checksum;
            uint dataLength;
            MajorFormat majorFormat;
            bool isSyncPoint;
            DateTime timeStamp;
            byte[] data;
            try
            {
                majorFormat = (MajorFormat) reader.ReadUInt32();
                CheckMajorFormatVersion3AndEarlier(majorFormat);
                isSyncPoint = reader.ReadBoolean();
                try
                {
                    timeStamp = DateTime.FromBinary(reader.ReadInt64());
                }
                catch (ArgumentException e)
                {
                    throw new ParseMediaException("Found invalid time stamp.", e);
                }

                checksum = reader.ReadUInt32();
                dataLength = reader.ReadUInt32();
                if (dataLength > MaxAllowedFrameSize)
                    throw new ParseMediaException($"Found invalid data length: {dataLength}");
                data = reader.ReadBytes((int) dataLength);
            }
            catch (IOException e)
            {
                throw new ParseMediaException("Could not read media frame from file format.", e);
            }

            StoredMediaFrame readFrame = new StoredMediaFrame(MediaFileFormatVersion.Version3, majorFormat, isSyncPoint,
                timeStamp, checksum, data);
            ThrowIfIncorrectDataLength(data, dataLength);
            return readFrame;
        }

        /// <summary>
        /// Stricter than the older readers: AppData and ApplicationData are rejected, and a bad
        /// timestamp or length raises ByteSerializationMediaException instead of
        /// ParseMediaException.
        /// </summary>
        private static StoredMediaFrame ReadVersion4(BinaryReader reader)
        {
            uint checksum;
            uint dataLength;
            MajorFormat majorFormat;
            bool isSyncPoint;
            DateTime timeStamp;
            byte[] data;
            try
            {
                majorFormat = (MajorFormat)reader.ReadUInt32();
                CheckMajorFormat(majorFormat);

                isSyncPoint = reader.ReadBoolean();
                try
                {
                    timeStamp = DateTime.FromBinary(reader.ReadInt64());
                }
                catch (ArgumentException e)
                {
                    throw new ByteSerializationMediaException("Found invalid time stamp.", e);
                }

                checksum = reader.ReadUInt32();
                dataLength = reader.ReadUInt32();
                if (dataLength > MaxAllowedFrameSize)
                    throw new ByteSerializationMediaException(
                        $"Found invalid data length: {dataLength}");
                data = reader.ReadBytes((int)dataLength);
            }
            catch (IOException e)
            {
                throw new ParseMediaException("Could not read media frame from file format.", e);
            }

            var readFrame = new StoredMediaFrame(
                MediaFileFormatVersion.Version4, majorFormat, isSyncPoint, timeStamp, checksum, data);
            ThrowIfIncorrectDataLength(readFrame.Data, dataLength);
            return readFrame;
        }

        private static void CheckMajorFormat(MajorFormat majorFormat)
        {
            if (majorFormat != MajorFormat.Audio
                && majorFormat != MajorFormat.Video
                && majorFormat != MajorFormat.MediaType)
                throw new GeneralMediaException($"Invalid MajorFormat found: {majorFormat}");
        }

        private static void CheckMajorFormatVersion3AndEarlier(MajorFormat majorFormat)
        {
            if (majorFormat != MajorFormat.Audio
                    && majorFormat != MajorFormat.Video
                    && majorFormat != MajorFormat.AppData
                    && majorFormat != MajorFormat.ApplicationData
                    && majorFormat != MajorFormat.MediaType)
                throw new GeneralMediaException($"Invalid MajorFormat found: {majorFormat}");
        }

        private static void ThrowIfIncorrectDataLength(byte[] frameData, uint dataLength)
        {
            // Only a shorter result is an error, since ReadBytes never returns more bytes than it
            // was asked for.
            if (frameData.Length < dataLength)
                throw new ByteSerializationMediaException($"Requested reading {dataLength} bytes frame data. " +
                                                          $"Result was {frameData.Length} bytes.");
        }

        private static void ThrowIfWriteMoreThanAllowedFrameSize(byte[] frameData)
        {
            if (frameData.Length > MaxAllowedFrameSize)
                throw new ByteSerializationMediaException($"Tried to write frame of size {frameData.Length}. " +
                                                          $"Maximum allowed size is {MaxAllowedFrameSize}");
        }

        private static void ThrowIfInvalidChecksum(StoredMediaFrame storedMediaFrame, byte[] data)
        {
            // Frames without a checksum are accepted without verification. A Corrupted result is
            // rejected; other verification results pass.
            if (storedMediaFrame.Checksum.HasValue)
            {
                // The signature is checked against both the payload and the timestamp of the
                // stored frame.
                var result = SimpleChecksumDigitalSignature.VerifyDigitalSignature(
                    data,
                    storedMediaFrame.Time,
                    storedMediaFrame.Checksum.Value);
                if (result == DigitalSignatureResult.Corrupted)
                    throw new GeneralMediaException("Found invalid digital signature.");
            }
        }
    }
}
