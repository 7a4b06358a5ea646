using System;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Interface for limiting data rate.
    /// </summary>
    public interface IMediaFrameDataRateLimiter
    {
        /// <summary>
        /// Gets or sets the limit.
        /// </summary>
        /// <value>
        /// The limit.
        /// </value>
        uint Limit { get; set; }

        /// <summary>
        /// Gets a value indicating whether is data rate limited.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is data rate limited; otherwise, <c>false</c>.
        /// </value>
        bool IsDataRateLimited { get; }

        /// <summary>
        /// Includes the specified timestamp.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="isSyncPoint">if set to <c>true</c> [is sync point].</param>
        /// <param name="size">The size.</param>
        void Include(DateTime timestamp, bool isSyncPoint, int size);

        /// <summary>
        /// Excludes the specified timestamp.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="isSyncPoint">if set to <c>true</c> [is sync point].</param>
        /// <param name="size">The size.</param>
        void Exclude(DateTime timestamp, bool isSyncPoint, Int32 size);

        /// <summary>
        /// Determines whether [should include] [the specified timestamp].
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="isSyncPoint">if set to <c>true</c> [is sync point].</param>
        /// <param name="size">The size.</param>
        /// <returns>
        ///   <c>true</c> if [should include] [the specified timestamp]; otherwise, <c>false</c>.
        /// </returns>
        bool ShouldInclude(DateTime timestamp, bool isSyncPoint, int size);

        /// <summary>
        /// Resets this instance.
        /// </summary>
        void Reset();
    }
}
