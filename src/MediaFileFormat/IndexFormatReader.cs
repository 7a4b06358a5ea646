using System.IO;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Reads an index file: a uint32 format version, then sections from offset 4, each an
    /// <see cref="IndexSectionHeader"/> followed by its <see cref="IndexFrameHeader"/>s. The version
    /// is read when the reader is built.
    /// </summary>
    public class IndexFormatReader : IIndexFormatReader
    {
        private readonly BinaryReader reader;

        /// <summary>
        /// Reads the index format version from the start of the stream.
        /// </summary>
        public IndexFormatReader(BinaryReader reader)
        {
            this.reader = reader;
            FormatVersion = reader.ReadUInt32();
        }

        /// <summary>
        /// Sections start right after the version.
        /// </summary>
        public long FirstSectionHeaderOffset => sizeof(uint);

        /// <summary>
        /// The version of the index format.
        /// </summary>
        public uint FormatVersion { get; }

        /// <summary>
        /// Reads the frame header at the offset; throws EndOfStreamException past the end.
        /// </summary>
        public IndexFrameHeader GetFrameHeader(long offset)
        {
            reader.BaseStream.Position = offset;
            return IndexFrameHeader.Read(reader);
        }

        /// <summary>
        /// Reads the section header at the offset; throws EndOfStreamException past the end.
        /// </summary>
        public IndexSectionHeader GetSectionHeader(long offset)
        {
            reader.BaseStream.Position = offset;
            return IndexSectionHeader.Read(reader);
        }
    }
}
