/*
 * Disposable MediaFrame write filter that hands out outputs, each set up with preroll inclusion,
 * an optional timeout and an overflow check.
 */
using System;
using Axis.MediaStreaming;

namespace AcsCore.MediaStreaming
{
    public interface IMediaFrameSplitter : IWriteFilter<MediaFrame>, IDisposable
    {
        IMediaFrameSplitterOutput GetSplitterOutput(bool doIncludePreRollFrames, TimeSpan? availableFrameTimeout, MediaFrameSplitter.IsSplitterBufferOverflown isBufferOverflown);
    }
}
