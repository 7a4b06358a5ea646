using System.IO;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Header of one index section: the number of frame headers that follow it and the number of
    /// bytes the section's frames take in the media file. Stored as uint32 frame count and int64
    /// media size: <see cref="Size"/> bytes.
    /// </summary>
    public class IndexSectionHeader
    {
        public const int Size = 4 + 8;

        public IndexSectionHeader(uint frameCount, long mediaSize)
        {
            FrameCount = frameCount;
            MediaSize = mediaSize;
        }

        public uint FrameCount { get; }

        public long MediaSize { get; }

        public static IndexSectionHeader Read(BinaryReader reader)
        {
            var frameCount = reader.ReadUInt32();
            return new IndexSectionHeader(frameCount, reader.ReadInt64());
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(FrameCount);
            writer.Write(MediaSize);
        }
    }
}
