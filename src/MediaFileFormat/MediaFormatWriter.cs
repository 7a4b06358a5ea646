using System;
using System.IO;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Writes a recording's media file. Layout: a 4-byte header holding the format version as uint32
    /// (<see cref="IMediaFileFormatHandler.CurrentVersion"/>), written by the constructor, then the
    /// frames one after another, each exactly as <see cref="IMediaFileFormatHandler.WriteFrame"/>
    /// writes its stored form.
    /// </summary>
    public class MediaFormatWriter : IMediaFormatWriter
    {
        private readonly IMediaFileFormatHandler mediaFileFormatHandler;
        private readonly BinaryWriter writer;

        /// <summary>
        /// Writes the file header at the writer's position.
        /// </summary>
        /// <param name="mediaFileFormatHandler">Converts and writes the frames.</param>
        /// <param name="writer">Writes to the media file's stream.</param>
        public MediaFormatWriter(IMediaFileFormatHandler mediaFileFormatHandler, BinaryWriter writer)
        {
            this.mediaFileFormatHandler = mediaFileFormatHandler;
            this.writer = writer;
            writer.Write((uint)mediaFileFormatHandler.CurrentVersion);
        }

        /// <inheritdoc />
        public DateTime LastMediaFrameStartTime { get; private set; }

        /// <inheritdoc />
        public long CurrentPosition => writer.BaseStream.Position;

        /// <inheritdoc />
        public long AddMediaFrame(MediaFrame mediaFrame)
        {
            long position = CurrentPosition;
            mediaFileFormatHandler.WriteFrame(mediaFileFormatHandler.ToStoredMediaFrame(mediaFrame), writer);
            LastMediaFrameStartTime = mediaFrame.StartTime;
            return position;
        }

        /// <inheritdoc />
        public void Flush()
        {
            writer.Flush();
        }
    }
}
