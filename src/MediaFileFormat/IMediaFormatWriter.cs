using System;
using AcsCore.MediaFileFormat.Metadata;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Interface for writing data to a format for recording of media (ACS MF).
    /// </summary>
    public interface IMediaFormatWriter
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
        /// Adds a media frame.
        /// </summary>
        /// <param name="mediaFrame">The media frame.</param>
        /// <returns>The position where the media frame is written.</returns>
        long AddMediaFrame(MediaFrame mediaFrame);

        /// <summary>
        /// Clears all internal buffers, causing any buffered data to be written to the underlying device.
        /// </summary>
        void Flush();
    }
}
