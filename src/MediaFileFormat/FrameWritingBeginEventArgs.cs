using System;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Tells that a frame is about to be stored in a recording file.
    /// </summary>
    public class FrameWritingBeginEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="mediaFrame">The frame about to be stored.</param>
        public FrameWritingBeginEventArgs(MediaFrame mediaFrame)
        {
            MediaFrame = mediaFrame;
        }

        /// <summary>
        /// The frame about to be stored.
        /// </summary>
        public MediaFrame MediaFrame { get; }
    }
}
