using System.IO;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Reads stored frames from a media file: a uint32 format version, then frames as
    /// <see cref="IMediaFileFormatHandler.WriteFrame"/> writes them. The version is read when the
    /// reader is built, so the stream must stand at the start of the file.
    /// </summary>
    public class MediaFormatReader : IMediaFormatReader
    {
        private readonly IMediaFileFormatHandler mediaFileFormatHandler;
        private readonly BinaryReader reader;
        private readonly MediaFileFormatVersion version;

        /// <summary>
        /// Reads the file's format version; the reader then stands at the first frame.
        /// </summary>
        public MediaFormatReader(IMediaFileFormatHandler mediaFileFormatHandler, BinaryReader reader)
        {
            this.mediaFileFormatHandler = mediaFileFormatHandler;
            this.reader = reader;
            version = (MediaFileFormatVersion)reader.ReadUInt32();
        }

        /// <summary>
        /// Gets or sets the position in the media file.
        /// </summary>
        public long Position
        {
            get { return reader.BaseStream.Position; }
            set { reader.BaseStream.Position = value; }
        }

        /// <summary>
        /// Reads the frame that starts at the offset in the media file.
        /// </summary>
        public StoredMediaFrame GetFrame(long offset)
        {
            Position = offset;
            return GetFrame();
        }

        /// <summary>
        /// Reads the frame at the current position.
        /// </summary>
        public StoredMediaFrame GetFrame()
        {
            return mediaFileFormatHandler.ReadFrame(reader, version);
        }
    }
}
