using System;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Tells that a recording file got its first video or audio frame, and what the file holds.
    /// </summary>
    public class FileWritingStartedEventArgs : FileWritingEventArgs
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="fileWriterId">The file that started.</param>
        /// <param name="timestamp">The time of the file's first video or audio frame.</param>
        /// <param name="videoEncoding">The video encoding of the stream.</param>
        /// <param name="isFirst">Whether this is the first file of the stream (not opened by a file break).</param>
        /// <param name="width">The video width in pixels.</param>
        /// <param name="height">The video height in pixels.</param>
        /// <param name="audioEncoding">The audio encoding of the stream, None without audio.</param>
        /// <param name="transformationMatrix">The metadata to video transformation, null when unknown.</param>
        public FileWritingStartedEventArgs(FileWriterId fileWriterId, DateTime timestamp, VideoEncoding videoEncoding,
            bool isFirst, int width, int height, AudioEncoding audioEncoding, TransformationMatrix transformationMatrix)
            : base(timestamp)
        {
            FileWriterId = fileWriterId;
            VideoEncoding = videoEncoding;
            IsFirst = isFirst;
            Width = width;
            Height = height;
            AudioEncoding = audioEncoding;
            TransformationMatrix = transformationMatrix;
        }

        /// <summary>
        /// The file that started.
        /// </summary>
        public FileWriterId FileWriterId { get; }

        /// <summary>
        /// The video encoding of the stream.
        /// </summary>
        public VideoEncoding VideoEncoding { get; }

        /// <summary>
        /// True for the first file of a stream, false for a file opened by a file break.
        /// </summary>
        public bool IsFirst { get; }

        /// <summary>
        /// The video width in pixels.
        /// </summary>
        public int Width { get; }

        /// <summary>
        /// The video height in pixels.
        /// </summary>
        public int Height { get; }

        /// <summary>
        /// The audio encoding of the stream, None without audio.
        /// </summary>
        public AudioEncoding AudioEncoding { get; }

        /// <summary>
        /// The transformation from metadata to video coordinates, null when no video metadata was seen.
        /// </summary>
        public TransformationMatrix TransformationMatrix { get; }
    }
}
