using System;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// A media frame write filter whose buffered frames can be pushed to their destination on demand.
    /// </summary>
    public interface IFlushableMediaFrameWriteFilter : IWriteFilter<MediaFrame>, IDisposable
    {
        /// <summary>
        /// Writes any buffered frames to the underlying destination.
        /// </summary>
        void Flush();
    }
}
