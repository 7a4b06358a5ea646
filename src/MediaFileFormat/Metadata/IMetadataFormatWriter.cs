using System;
using AcsCore.MediaFileFormat.Metadata;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat.Metadata
{
    /// <summary>
    /// Interface for writing data to a format for recorded metadata.
    /// </summary>
    public interface IMetadataFormatWriter
    {
        /// <summary>
        /// The time for the last media frame that was added.
        /// </summary>
        DateTime LastMediaFrameStartTime { get; }

        /// <summary>
        /// The current position in the file
        /// </summary>
        long CurrentPosition { get; }

        /// <summary>
        /// Adds a metadata frame.
        /// </summary>
        /// <param name="mediaFrame">The metadata frame.</param>
        /// <returns>The position where the metadata frame is written.</returns>
        long AddMetadataFrame(MediaFrame mediaFrame);

        /// <summary>
        /// Clears all internal buffers, causing any buffered data to be written to the underlying device.
        /// </summary>
        void Flush();
    }
}
