using Axis.Core.Contracts;
using Axis.MediaStreaming;

namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Contains video encoding configuration.
    /// </summary>
    public class VideoEncodingConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the VideoEncodingConfiguration class based on the parameters given.
        /// </summary>
        /// <param name="encoding">Video format.</param>
        /// <param name="resolution">Optional. The resolution of the video. If not specified or null, CAM settings will be used.</param>
        /// <param name="compression">Optional. The compression of the video. Value between 0 and 100. If not specified or null, CAM settings will be used.</param>
        /// <param name="keyFrameInterval">Optional. The key frame interval of the video. Value of 0 or bigger. If not specified or null, no key frame interval is requested from VAPIX.</param>
        public VideoEncodingConfiguration(
            VideoEncoding encoding = VideoEncoding.Jpeg,
            string resolution = null,
            int? compression = null,
            int? keyFrameInterval = null)
        {
            // Undefined is rejected here; Jpeg is the default, which makes the builder add no
            // codec parameter.
            Parameter.Requires(encoding != VideoEncoding.Undefined);
            if (compression != null)
            {
                // Compression must lie in 0 to 100 inclusive; the value is sent to the camera
                // unchanged.
                Parameter.Requires(compression >= 0 && compression <= 100);
            }

            if (keyFrameInterval != null)
            {
                // Zero is accepted; whether the codec allows an interval at all is checked only
                // when the URL is built.
                Parameter.Requires(keyFrameInterval.Value >= 0);
            }

            this.Encoding = encoding;
            // Resolution is free text, passed into the URL as given with no format check.
            this.Resolution = resolution;
            this.Compression = compression;
            this.KeyFrameInterval = keyFrameInterval;
        }

        /// <summary>
        /// Gets the video encoding format.
        /// </summary>
        public VideoEncoding Encoding { get; private set; }

        /// <summary>
        /// Gets the video resolution. If null, the device's configured resolution will be used.
        /// </summary>
        public string Resolution { get; private set; }

        /// <summary>
        /// Gets the video compression.
        /// Null for MPEG-4 video which has no compression setting.
        /// If not set or null, the device's configured compression will be used.
        /// </summary>
        public int? Compression { get; private set; }

        /// <summary>
        /// Gets the video key frame interval.
        /// Null for no signal specifing the key frame interval from VAPIX. Vapix will then handle this parameter.
        /// Only supported for H.264 and H.265.
        /// </summary>
        public int? KeyFrameInterval { get; private set; }
    }
}
