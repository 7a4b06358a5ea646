using System;
using Axis.MediaStreaming;

namespace AcsCore.MediaStreaming
{
    /// <summary>
    /// One output of a media frame splitter: its reader reads the frames, and the splitter writes
    /// them, disconnects it or aborts it.
    /// </summary>
    public interface IMediaFrameSplitterOutput : IMediaFrameReader, IDisposable
    {
        /// <summary>
        /// Gets the number of bytes of the queued frames that are not pre-roll frames.
        /// </summary>
        long FrameSize { get; }

        /// <summary>
        /// Gets the number of queued frames that are not pre-roll frames.
        /// </summary>
        int FrameCount { get; }

        /// <summary>
        /// Queues a frame for the reader.
        /// </summary>
        /// <returns>False when the output takes no more frames.</returns>
        bool TryWrite(MediaFrame frame);

        /// <summary>
        /// Ends the output after the queued frames and an end-of-stream frame.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Ends the output at once; the queued frames are not read.
        /// </summary>
        void Abort();
    }
}
