/*
 * Write filter that forwards every frame unchanged and calls OnFirstVideoFrame once, for the first
 * video frame.
 */
using System;
using Axis.Core.Contracts;
using Axis.MediaStreaming;

namespace AcsCore.MediaStreaming
{
    public class OnFirstVideoFrameWriteFilter : IWriteFilter<MediaFrame>
    {
        private bool hasSeenVideo;

        public IWriteFilter<MediaFrame> Output { get; set; }

        public Action<MediaFrame> OnFirstVideoFrame { get; set; }

        public void Write(MediaFrame mediaItem)
        {
            if (mediaItem.MajorFormat == MajorFormat.Video && !hasSeenVideo)
            {
                // The flag is set after the callback, so if the callback throws, the frame is not
                // forwarded and the next video frame calls it again.
                OnFirstVideoFrame?.Invoke(mediaItem);
                hasSeenVideo = true;
            }

            Output.Write(mediaItem);
        }

        public void Start()
        {
            Output.Start();
        }

        public void Stop()
        {
            Output.Stop();
        }

        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo(nameof(OnFirstVideoFrameWriteFilter), GetHashCode(), new[] { Output.GetFilterInfo() });
        }
    }
}
