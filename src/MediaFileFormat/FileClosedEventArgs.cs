using System;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Tells that the media and index streams of a recording file were closed.
    /// </summary>
    public class FileClosedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="fileWriterId">The file that was closed.</param>
        public FileClosedEventArgs(FileWriterId fileWriterId)
        {
            FileWriterId = fileWriterId;
        }

        /// <summary>
        /// The file that was closed.
        /// </summary>
        public FileWriterId FileWriterId { get; }
    }
}
