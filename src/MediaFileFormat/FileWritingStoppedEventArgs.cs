using System;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Tells that writing of a recording file stopped.
    /// </summary>
    public class FileWritingStoppedEventArgs : FileWritingEventArgs
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="fileWriterId">The file that stopped.</param>
        /// <param name="timestamp">The time of the file's last video or audio frame.</param>
        public FileWritingStoppedEventArgs(FileWriterId fileWriterId, DateTime timestamp)
            : base(timestamp)
        {
            FileWriterId = fileWriterId;
        }

        /// <summary>
        /// The file that stopped.
        /// </summary>
        public FileWriterId FileWriterId { get; }
    }
}
