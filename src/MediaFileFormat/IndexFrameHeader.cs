using System;
using System.IO;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Index entry of one stored frame: its time, its position in the media file, its sync flag and
    /// its major format. Stored as int64 time (DateTime binary), int64 position, 1-byte sync flag
    /// and uint32 major format: <see cref="Size"/> bytes.
    /// </summary>
    public class IndexFrameHeader
    {
        public const int Size = 8 + 8 + 1 + 4;

        public IndexFrameHeader(DateTime time, long position, bool isSyncPoint, MajorFormat majorFormat)
        {
            Time = time;
            Position = position;
            IsSyncPoint = isSyncPoint;
            MajorFormat = majorFormat;
        }

        public DateTime Time { get; }

        public long Position { get; }

        public bool IsSyncPoint { get; }

        public MajorFormat MajorFormat { get; }

        public static IndexFrameHeader Read(BinaryReader reader)
        {
            var time = DateTime.FromBinary(reader.ReadInt64());
            var position = reader.ReadInt64();
            var isSyncPoint = reader.ReadBoolean();
            return new IndexFrameHeader(time, position, isSyncPoint, (MajorFormat)reader.ReadUInt32());
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Time.ToBinary());
            writer.Write(Position);
            writer.Write(IsSyncPoint);
            writer.Write((uint)MajorFormat);
        }
    }
}
