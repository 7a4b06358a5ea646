using System;
using AcsCore.MediaFileFormat.Metadata;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Interface for an implementation to write to multiple media files and an index file (ie MultipleFileWriter).
    /// </summary>
    /// <seealso cref="IFlushableMediaFrameWriteFilter" />
    public interface IMultipleFileWriter : IFlushableMediaFrameWriteFilter
    {
        /// <summary>
        /// Need to listen to StreamClosed event to prevent renaming issues.
        /// </summary>
        event EventHandler<StreamClosedEventArgs> StreamClosed;

        /// <summary>
        /// Occurs when [file writing started].
        /// </summary>
        event EventHandler<FileWritingStartedEventArgs> FileWritingStarted;

        /// <summary>
        /// Occurs when [file writing stopped].
        /// </summary>
        event EventHandler<FileWritingStoppedEventArgs> FileWritingStopped;

        /// <summary>
        /// Occurs when [file closed].
        /// </summary>
        event EventHandler<FileClosedEventArgs> FileClosed;

        /// <summary>
        /// Occurs when [frame writing begin].
        /// </summary>
        event EventHandler<FrameWritingBeginEventArgs> FrameWritingBegin;

        /// <summary>
        /// Occurs when [frame writing end].
        /// </summary>
        event EventHandler<EventArgs> FrameWritingEnd;

        /// <summary>
        /// Releases all unmanaged resources (including the stream where the files are written). 
        /// Called by everyone that used this class as a clean up function.
        /// </summary>
        void Dispose();
    }
}
