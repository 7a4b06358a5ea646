/*
 * Holds one stored media frame that cannot be changed after construction. The constructor sets
 * every property once and keeps the data array reference as given.
 */
using System;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Media frames are stored and exported in this format.
    /// </summary>
    public class StoredMediaFrame
    {
        public StoredMediaFrame(
            MediaFileFormatVersion version, MajorFormat majorFormat, bool isSyncPoint, DateTime time,
            uint? checksum, byte[] data)
        {
            Version = version;
            MajorFormat = majorFormat;
            IsSyncPoint = isSyncPoint;
            Time = time;
            Checksum = checksum;
            Data = data;
        }

        public MediaFileFormatVersion Version { get; }

        public MajorFormat MajorFormat { get; }

        public bool IsSyncPoint { get; }

        public DateTime Time { get; }

        /// <summary>
        /// Null when the frame carries no checksum.
        /// </summary>
        public uint? Checksum { get; }

        public byte[] Data { get; }
    }
}
