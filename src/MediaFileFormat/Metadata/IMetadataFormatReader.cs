using System;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat.Metadata
{
    /// <summary>
    /// Interface for reading data from a format for recorded metadata.
    /// </summary>
    public interface IMetadataFormatReader
    {
        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <remarks>Should only be used if the IMetadataFormatReader was created with an offset parameter, otherwise the exact position is not known.</remarks>
        long Position { get; set; }

        /// <summary>
        /// Gets a metadata frame at the current position.
        /// </summary>
        /// <returns>The metadata frame.</returns>
        MediaFrame GetFrame();

        /// <summary>
        /// If the first metadata frame has a start time after the supplied start timestamp, the position is set to point in the middle of that frame
        /// (that is, any of the only three metadata frames that this timestamp can refer to).
        /// </summary>
        /// <param name="startTime">The start time</param>
        void SetStartTime(DateTime startTime);
    }
}
