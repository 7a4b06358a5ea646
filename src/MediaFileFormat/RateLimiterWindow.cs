using System;
using System.Collections.Generic;
using System.Linq;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// The decisions of a rate limiter during the last second of frame times, with an amount per
    /// frame (1 for a frame count, the size for a data rate).
    /// </summary>
    internal class RateLimiterWindow
    {
        private static readonly TimeSpan Length = TimeSpan.FromSeconds(1);

        private readonly Queue<Decision> decisions = new Queue<Decision>();

        /// <summary>
        /// Records one decision. Timestamps are expected in ascending order.
        /// </summary>
        public void Record(DateTime timestamp, bool isSyncPoint, long amount, bool isIncluded)
        {
            Forget(timestamp);
            decisions.Enqueue(new Decision(timestamp, isSyncPoint, amount, isIncluded));
        }

        /// <summary>
        /// True when the amount included during the second up to the timestamp is below the limit.
        /// A sync point is measured only against the sync points included, so a limit that leaves
        /// room for the sync points never drops one; other frames against everything included.
        /// </summary>
        public bool IsBelowLimit(DateTime timestamp, bool isSyncPoint, double limit)
        {
            Forget(timestamp);
            var included = decisions
                .Where(d => d.IsIncluded && (d.IsSyncPoint || !isSyncPoint))
                .Sum(d => d.Amount);
            return included < limit;
        }

        /// <summary>
        /// Forgets every decision.
        /// </summary>
        public void Clear()
        {
            decisions.Clear();
        }

        private void Forget(DateTime timestamp)
        {
            while (decisions.Count > 0 && decisions.Peek().Timestamp <= timestamp - Length)
            {
                decisions.Dequeue();
            }
        }

        private struct Decision
        {
            public Decision(DateTime timestamp, bool isSyncPoint, long amount, bool isIncluded)
            {
                Timestamp = timestamp;
                IsSyncPoint = isSyncPoint;
                Amount = amount;
                IsIncluded = isIncluded;
            }

            public DateTime Timestamp { get; }

            public bool IsSyncPoint { get; }

            public long Amount { get; }

            public bool IsIncluded { get; }
        }
    }
}
