using System.Collections.Generic;
using System.Linq;
using Axis.MediaStreaming;

namespace AcsCore.MediaStreaming
{
    /// <summary>
    /// Keeps the frames from the latest video key frame onward so a new reader can start decoding
    /// at once.
    /// </summary>
    internal class PreRollBuffer : IPreRollBuffer
    {
        private readonly List<MediaFrame> mediaFrames;

        public PreRollBuffer()
        {
            this.mediaFrames = new List<MediaFrame>();
        }

        public uint Count => (uint)this.mediaFrames.Count;

        public void AddFrame(MediaFrame frame)
        {
            // Only video frames are kept; audio and metadata are ignored.
            if (frame.MajorFormat == MajorFormat.Video)
            {
                // Reset the buffer when we find a new sync point
                if (frame.IsSyncPoint)
                {
                    this.mediaFrames.Clear();
                }
                else
                {
                    // If no sync frame has been seen yet, we don't bother to save
                    // the frame as it cannot be the start of a segment
                    if (this.mediaFrames.Count == 0)
                        return;
                }

                this.mediaFrames.Add(frame);
            }
        }

        public IReadOnlyList<MediaFrame> GetPreRollFrames()
        {
            // Example: with key frame K and deltas D1 and D2 buffered, this returns K and D1
            // marked as pre-roll, then D2 unchanged.
            var preRollFrames = this.mediaFrames
                .Take(this.mediaFrames.Count - 1)
                .Select(GetAsPreRollFrame)
                .ToList();

            // Add the last frame as a normal frame to make
            // sure that new connections have at least one frame to decode
            var lastFrame = this.mediaFrames.LastOrDefault();
            if (lastFrame != null)
                preRollFrames.Add(lastFrame);

            return preRollFrames;
        }

        private static MediaFrame GetAsPreRollFrame(MediaFrame frame)
        {
            if (frame.MajorFormat == MajorFormat.Video)
            {
                // Copies the frame with the pre-roll flag set, so output sizes and counts leave it
                // out.
                return new MediaFrame(frame.MajorFormat, frame.IsSyncPoint, true, frame.StartTime, frame.Data);
            }

            return frame;
        }
    }
}
