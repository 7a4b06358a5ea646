using System;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Interface for limiting framerate.
    /// </summary>
    public interface IMediaFrameRateLimiter
    {
        /// <summary>
        /// Gets or sets the limit.
        /// </summary>
        /// <value>
        /// The limit.
        /// </value>
        double Limit { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is frame rate limited.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is frame rate limited; otherwise, <c>false</c>.
        /// </value>
        bool IsFrameRateLimited { get; }

        /// <summary>
        /// Includes the specified timestamp.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="isSyncPoint">if set to <c>true</c> [is sync point].</param>
        void Include(DateTime timestamp, bool isSyncPoint);

        /// <summary>
        /// Excludes the specified timestamp.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="isSyncPoint">if set to <c>true</c> [is sync point].</param>
        void Exclude(DateTime timestamp, bool isSyncPoint);

        /// <summary>
        /// Determines whether [should include] [the specified timestamp].
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="isSyncPoint">if set to <c>true</c> [is sync point].</param>
        /// <returns>
        ///   <c>true</c> if [should include] [the specified timestamp]; otherwise, <c>false</c>.
        /// </returns>
        bool ShouldInclude(DateTime timestamp, bool isSyncPoint);

        /// <summary>
        /// Resets this instance.
        /// </summary>
        void Reset();
    }
}
