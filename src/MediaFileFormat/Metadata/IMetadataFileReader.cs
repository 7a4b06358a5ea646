using System;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat.Metadata
{
    /// <summary>
    /// Reads stored metadata frames, limited to a time interval set with SetTimeInterval.
    /// </summary>
    public interface IMetadataFileReader : IMediaFrameReader, IBaseFilter, IDisposable
    {
        /// <summary>
        /// Sets start and stop time for metadata.
        /// </summary>
        /// <param name="startTime">The start time.</param>
        /// <param name="stopTime">The stop time.</param>
        void SetTimeInterval(DateTime startTime, DateTime stopTime);
    }
}
