using System;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Limits video to <see cref="Limit"/> bytes per second of frame time: a frame is included
    /// while the bytes included during the last second are below the limit (a sync point counts only
    /// the sync points' bytes, so sync points pass whenever the limit leaves room for them).
    /// </summary>
    public class MediaFrameDataRateLimiter : IMediaFrameDataRateLimiter
    {
        private readonly RateLimiterWindow window = new RateLimiterWindow();

        /// <summary>
        /// Gets or sets the limit in bytes per second; 0 means no limit.
        /// </summary>
        public uint Limit { get; set; }

        /// <summary>
        /// Gets a value indicating whether a limit is set.
        /// </summary>
        public bool IsDataRateLimited => Limit > 0;

        /// <summary>
        /// Records that the frame at the timestamp was included.
        /// </summary>
        public void Include(DateTime timestamp, bool isSyncPoint, int size)
        {
            window.Record(timestamp, isSyncPoint, size, true);
        }

        /// <summary>
        /// Records that the frame at the timestamp was left out.
        /// </summary>
        public void Exclude(DateTime timestamp, bool isSyncPoint, int size)
        {
            window.Record(timestamp, isSyncPoint, size, false);
        }

        /// <summary>
        /// Determines whether the frame at the timestamp keeps the data rate within the limit.
        /// </summary>
        public bool ShouldInclude(DateTime timestamp, bool isSyncPoint, int size)
        {
            return !IsDataRateLimited || window.IsBelowLimit(timestamp, isSyncPoint, Limit);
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
