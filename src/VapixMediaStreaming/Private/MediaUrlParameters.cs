/*
 * Holds the query parameter names and values that VapixRtspUrlBuilder puts into axis-media RTSP
 * URLs, each written as name=value through UrlQueryParts.
 */
namespace AcsCore.VapixMediaStreaming.Private
{
    /// <summary>
    /// Contains names and values of query parameters for URLs requesting VAPIX media.
    /// See the VAPIX specification for reference.
    /// </summary>
    internal static class MediaUrlParameters
    {
        public static readonly string CameraParameter = "camera";
        public static readonly string FrameRateParameter = "fps";
        public static readonly string ResolutionParameter = "resolution";
        public static readonly string CompressionParameter = "compression";
        public static readonly string RotationParameter = "rotation";
        /// <summary>
        /// Its values are the four codec strings below, which
        /// VapixRtspUrlBuilder.GetVideoFormatString picks for each VideoEncoding.
        /// </summary>
        public static readonly string VideoCodecParameter = "videocodec";
        public static readonly string StreamProfileParameter = "streamprofile";
        public static readonly string MjpegVideoCodec = "jpeg";
        public static readonly string Mpeg4VideoCodec = "mpeg4";
        public static readonly string H264VideoCodec = "h264";
        public static readonly string H265VideoCodec = "h265";
        public static readonly string VideoKeyFrameIntervalParameter = "videokeyframeinterval";
        public static readonly string HasAudioParameter = "audio";
        /// <summary>
        /// Takes BoundingBoxValue or PolygonValue; nothing is sent when no analytics are requested.
        /// </summary>
        public static readonly string AnalyticsParameter = "analytics";
        public static readonly string BoundingBoxValue = "box";
        public static readonly string PolygonValue = "polygon";

        /// <summary>
        /// Each overlay parameter is sent only when its flag in VideoOverlayConfiguration is set.
        /// </summary>
        public static readonly string ShowClockParameter = "clock";
        public static readonly string ShowDateParameter = "date";
        public static readonly string ShowTextParameter = "text";
        public static readonly string ShowOverlayImageParameter = "overlayimage";

        /// <summary>
        /// These two flag values serve the audio parameter, the overlay switches and video=0 when a
        /// stream carries no video.
        /// </summary>
        public static readonly string DisabledValue = "0";
        public static readonly string EnabledValue = "1";
    }
}
