/*
 * Collects media frames and returns the preroll frames as a read-only list.
 */
using System.Collections.Generic;
using Axis.MediaStreaming;

namespace AcsCore.MediaStreaming
{
    public interface IPreRollBuffer
    {
        void AddFrame(MediaFrame frame);
        IReadOnlyList<MediaFrame> GetPreRollFrames();
    }
}
