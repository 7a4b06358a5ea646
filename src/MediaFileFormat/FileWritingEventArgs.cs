using System;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Tells that writing of a recording file started or stopped, and at what frame time.
    /// </summary>
    public class FileWritingEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance with the frame time at which writing started or stopped.
        /// </summary>
        public FileWritingEventArgs(DateTime timestamp)
        {
            Timestamp = timestamp;
        }

        /// <summary>
        /// The time of the first (started) or last (stopped) video or audio frame of the file.
        /// </summary>
        public DateTime Timestamp { get; }
    }
}
