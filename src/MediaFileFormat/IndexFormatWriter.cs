using System.IO;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Writes a recording's index file. Layout: a 4-byte header holding the index format version 1
    /// as uint32, written by the constructor; then sections, the first at offset 4. A section is an
    /// <see cref="IndexSectionHeader"/> (frame count, media-file bytes of the section's frames)
    /// followed by one <see cref="IndexFrameHeader"/> per frame; the next section starts right after
    /// the last frame header of the previous one.
    /// </summary>
    public class IndexFormatWriter : IIndexFormatWriter
    {
        private const uint FormatVersion = 1;

        private readonly BinaryWriter writer;
        private long sectionHeaderPosition;
        private uint frameCount;
        private long sectionMediaSize;

        /// <summary>
        /// Writes the file header at the writer's position.
        /// </summary>
        /// <param name="writer">Writes to the index file's stream, which must be seekable.</param>
        public IndexFormatWriter(BinaryWriter writer)
        {
            this.writer = writer;
            writer.Write(FormatVersion);
        }

        /// <summary>
        /// Writes a placeholder section header (no frames, no media bytes) to be filled in by
        /// <see cref="CloseSection"/>.
        /// </summary>
        public void StartSection()
        {
            sectionHeaderPosition = writer.BaseStream.Position;
            frameCount = 0;
            sectionMediaSize = 0;
            new IndexSectionHeader(0, 0).Write(writer);
        }

        /// <summary>
        /// Appends the frame's header to the current section.
        /// </summary>
        public void AddFrame(IndexFrameHeader frame)
        {
            frame.Write(writer);
            frameCount++;
        }

        /// <summary>
        /// Sets the number of media-file bytes written for the current section; written to the
        /// section header by <see cref="CloseSection"/>. The caller that writes the media file knows it.
        /// </summary>
        public void SetSectionMediaSize(long mediaSize)
        {
            sectionMediaSize = mediaSize;
        }

        /// <summary>
        /// Rewrites the current section's header with its frame count and media size, then moves
        /// back to the end of the file.
        /// </summary>
        public void CloseSection()
        {
            long endPosition = writer.BaseStream.Position;
            writer.BaseStream.Position = sectionHeaderPosition;
            new IndexSectionHeader(frameCount, sectionMediaSize).Write(writer);
            writer.BaseStream.Position = endPosition;
        }

        /// <inheritdoc />
        public void Flush()
        {
            writer.Flush();
        }
    }
}
