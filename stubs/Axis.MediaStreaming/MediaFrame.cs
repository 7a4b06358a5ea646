// Stand-in for the Axis.MediaStreaming assembly: the media frame and its formats.
using System;
using System.Globalization;
using System.Linq;

namespace Axis.MediaStreaming
{
    /// <summary>
    /// Kinds of frame. The numbers are stored in files as uint, so they never change.
    /// </summary>
    public enum MajorFormat
    {
        Unknown = 0,
        Video = 1,
        Audio = 2,
        MediaType = 3,
        MediaInformation = 4,
        Metadata = 5,
        MetadataXml = 6,
        AppData = 7,
        ApplicationData = 8,
        VideoMetadata = 9,
        StartInformation = 10,
        EndOfStream = 11,
        EndOfFile = 12,
        Gap = 13,
        Connected = 14,
        Disconnected = 15,
        Alert = 16
    }

    /// <summary>
    /// Why a stream ended; carried as the data of an end-of-stream frame (4 bytes, little-endian).
    /// </summary>
    public enum EndOfStreamDescription
    {
        Unspecified = 0,
        DisconnectOutput = 1,
        EndOfMediaRecording = 2,
        EndOfRange = 3,
        NoMoreRecordings = 4
    }

    public static class MajorFormatDescription
    {
        public static string GetDescription(MajorFormat majorFormat)
        {
            return Enum.IsDefined(typeof(MajorFormat), majorFormat)
                ? majorFormat.ToString()
                : string.Format(CultureInfo.InvariantCulture, "Undefined major format {0}", (int)majorFormat);
        }
    }

    /// <summary>
    /// One frame of a media stream: video, audio, media type or a status frame.
    /// </summary>
    public class MediaFrame
    {
        public MediaFrame(MajorFormat majorFormat, bool isSyncPoint, bool preRoll, DateTime startTime, DataSpan data)
        {
            this.MajorFormat = majorFormat;
            this.IsSyncPoint = isSyncPoint;
            this.PreRoll = preRoll;
            this.StartTime = startTime;
            this.Data = data ?? new DataSpan(new byte[0]);
        }

        public MajorFormat MajorFormat { get; }

        public bool IsSyncPoint { get; }

        /// <summary>
        /// A frame that is sent only so that the next frames can be decoded.
        /// </summary>
        public bool PreRoll { get; }

        public DateTime StartTime { get; }

        public DataSpan Data { get; }

        public static MediaFrame CreateEndOfStreamFrame(
            EndOfStreamDescription description = EndOfStreamDescription.Unspecified)
        {
            return new MediaFrame(
                MajorFormat.EndOfStream, false, false, DateTime.MinValue, BitConverter.GetBytes((int)description));
        }

        /// <summary>
        /// Copies the frame's bytes.
        /// </summary>
        public byte[] GetData() => this.Data.ToByteArray();

        /// <summary>
        /// Frames are equal when their major format and data bytes are; times are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is MediaFrame other
                   && other.MajorFormat == this.MajorFormat
                   && other.Data.SequenceEqual(this.Data);
        }

        public override int GetHashCode()
        {
            return ((int)this.MajorFormat * 397) ^ this.Data.Length;
        }

        public override string ToString()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} {1:O} sync: {2} pre-roll: {3} {4} bytes",
                this.MajorFormat,
                this.StartTime,
                this.IsSyncPoint,
                this.PreRoll,
                this.Data.Length);
        }
    }

    public enum DigitalSignatureResult
    {
        NoResult = 0,
        Verified = 1,
        Corrupted = 2,
        Invalid = 3
    }

    public enum VideoEncoding
    {
        Undefined = 0,
        Jpeg = 1,
        Mjpeg = 2,
        Mpeg4 = 3,
        H264 = 4,
        H265 = 5
    }

    public enum AudioEncoding
    {
        None = 0,
        G711 = 1,
        G726 = 2,
        Aac = 3,
        AacHbr = 4
    }

    public static class VideoEncodingConverter
    {
        /// <summary>
        /// The name of an encoding as it is shown to a person.
        /// </summary>
        public static string ToText(VideoEncoding encoding)
        {
            switch (encoding)
            {
                case VideoEncoding.Jpeg:
                    return "JPEG";
                case VideoEncoding.Mjpeg:
                    return "Motion JPEG";
                case VideoEncoding.Mpeg4:
                    return "MPEG-4";
                case VideoEncoding.H264:
                    return "H.264";
                case VideoEncoding.H265:
                    return "H.265";
                default:
                    return encoding.ToString();
            }
        }
    }
}
