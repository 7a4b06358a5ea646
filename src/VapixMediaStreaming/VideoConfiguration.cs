using Axis.Core.Contracts;

namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Contains configuration for video that should be requested for a VAPIX media stream.
    /// </summary>
    public class VideoConfiguration
    {
        /// <summary>
        /// The target frame rate value that requests the maximum frame rate.
        /// </summary>
        public static readonly double MaxTargetFrameRate;

        /// <summary>
        /// Initializes a new instance of the VideoConfiguration class based on the parameters given.
        /// </summary>
        /// <param name="source">Which video view and channel to fetch video from.</param>
        /// <param name="encodingConfiguration">The encoding configuration for the video.</param>
        /// <param name="targetFrameRate">
        /// Optional. The maximum framerate the video should have, in frames per second. The actual observed
        /// framerate may be lower, but never higher. Use the static field MaxTargetFrameRate to retrieve the
        /// the maximum framerate. If not specified or null, the device's default framerate will be used.
        /// </param>
        /// <param name="overlayConfiguration">
        /// Specifies whether to enable or disable overlays in the video.
        /// If not specified or null, the device's configured overlay options will be used.
        /// </param>
        public VideoConfiguration(
            VideoView source,
            VideoEncodingConfiguration encodingConfiguration,
            double? targetFrameRate = null,
            VideoOverlayConfiguration overlayConfiguration = null)
        {
            // Source and encoding are required because the URL builder reads both without null
            // checks.
            Parameter.RequiresNotNull(source, nameof(source));
            Parameter.RequiresNotNull(encodingConfiguration, nameof(encodingConfiguration));

            this.Source = source;
            this.EncodingConfiguration = encodingConfiguration;
            // The frame rate is stored unchecked; non-positive values other than
            // MaxTargetFrameRate only fail later, when the URL is built.
            this.TargetFrameRate = targetFrameRate;
            // Null overlay configuration adds no overlay parameters at all.
            this.OverlayConfiguration = overlayConfiguration;
        }

        /// <summary>
        /// Gets the source of the video.
        /// </summary>
        public VideoView Source { get; private set; }

        /// <summary>
        /// Gets the encoding configuration for the video.
        /// </summary>
        public VideoEncodingConfiguration EncodingConfiguration { get; private set; }

        /// <summary>
        /// Gets max target frame rate for the video, in frames per second. If null, CAM settings will be used.
        /// </summary>
        public double? TargetFrameRate { get; private set; }

        /// <summary>
        /// Gets the configuration for any overlays on the video. If null, CAM settings will be used.
        /// </summary>
        public VideoOverlayConfiguration OverlayConfiguration { get; private set; }
    }
}
