using Axis.Core.Contracts;

namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Represents a video view.
    /// </summary>
    public class VideoView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VideoView"/> class.
        /// </summary>
        /// <param name="videoViewIndex">
        /// Zero-based video view index. Defaults to 0. For single-channel devices, this
        /// parameter can be omitted and default to the single channel.
        /// </param>
        public VideoView(int videoViewIndex = 0)
        {
            // Negative indexes are rejected because the builder adds one to form the one-based
            // camera number.
            Parameter.Requires(videoViewIndex >= 0);

            this.VideoViewIndex = videoViewIndex;
        }

        /// <summary>
        /// Gets the index of the video view represented.
        /// </summary>
        /// <remarks>Zero-based index.</remarks>
        public int VideoViewIndex { get; private set; }
    }
}
