/*
 * Write filter that holds each frame back until its StartTime, then passes it to the next filter.
 * Start and Stop are forwarded unchanged.
 */
using System;
using System.Threading;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;

namespace AcsCore.MediaStreaming
{
    public class MediaFrameStartTimeWaitFilter : IWriteFilter<MediaFrame>
    {
        private IWriteFilter<MediaFrame> output;

        public IWriteFilter<MediaFrame> Output
        {
            get => output;

            set
            {
                // The output can be set only once; a second assignment fails the assertion.
                Asserter.Requires(output == null, "Output filter already set.");

                output = value;
            }
        }

        public void Start()
        {
            Log.Debug("Start");
            output.Start();
        }

        public void Stop()
        {
            Log.Debug("Stop");
            output.Stop();
        }

        public void Write(MediaFrame mediaItem)
        {
            WaitUntilFrameStartTime(mediaItem);
            output.Write(mediaItem);
        }

        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo(nameof(MediaFrameStartTimeWaitFilter), GetHashCode(), new[] { Output.GetFilterInfo() });
        }

        private static void WaitUntilFrameStartTime(MediaFrame mediaItem)
        {
            // StartTime is compared with DateTime.UtcNow, so it is read as UTC. Example: a frame
            // due 250 ms from now blocks the writing thread for 250 ms, and a late frame passes at
            // once.
            var timeToFrameStart = mediaItem.StartTime - DateTime.UtcNow;
            if (timeToFrameStart <= TimeSpan.Zero)
                return;

            Thread.Sleep(timeToFrameStart);
        }
    }
}
