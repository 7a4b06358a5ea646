using System;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Limits video to <see cref="Limit"/> frames per second of frame time: a frame is included
    /// while fewer frames than the limit were included during the last second (a sync point counts
    /// only the sync points included, so sync points pass whenever the limit leaves room for them).
    /// </summary>
    public class MediaFrameRateLimiter : IMediaFrameRateLimiter
    {
        private readonly RateLimiterWindow window = new RateLimiterWindow();

        /// <summary>
        /// Gets or sets the limit in frames per second; 0 means no limit.
        /// </summary>
        public double Limit { get; set; }

        /// <summary>
        /// Gets a value indicating whether a limit is set.
        /// </summary>
        public bool IsFrameRateLimited => Limit > 0;

        /// <summary>
        /// Records that the frame at the timestamp was included.
        /// </summary>
        public void Include(DateTime timestamp, bool isSyncPoint)
        {
            window.Record(timestamp, isSyncPoint, 1, true);
        }

        /// <summary>
        /// Records that the frame at the timestamp was left out.
        /// </summary>
        public void Exclude(DateTime timestamp, bool isSyncPoint)
        {
            window.Record(timestamp, isSyncPoint, 1, false);
        }

        /// <summary>
        /// Determines whether the frame at the timestamp keeps the rate within the limit.
        /// </summary>
        public bool ShouldInclude(DateTime timestamp, bool isSyncPoint)
        {
            return !IsFrameRateLimited || window.IsBelowLimit(timestamp, isSyncPoint, Limit);
        }

        /// <summary>
        /// Forgets the recorded frames.
        /// </summary>
        public void Reset()
        {
            window.Clear();
        }
    }
}
