/*
 * Builds RTSP URLs for live, playback and metadata streams from a camera address and a query
 * string. For live streams it checks the camera's firmware generation and picks one of two forms.
 * The legacy form puts the video view number in the path. The axis-media form collects name=value
 * pairs in a UrlQueryParts in a fixed order: stream profile, video, audio, analytics, then
 * failover. Playback and metadata build their query strings directly. All members are static and
 * share no state, so every call depends only on its arguments.
 */
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using System;
using System.Globalization;
using System.Linq;
using AcsCore.VapixMediaStreaming.Private;

namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Builds RTSP URLs for VAPIX media streaming.
    /// </summary>
    public static class VapixRtspUrlBuilder
    {
        /// <summary>
        /// {0} is the camera address and {1} the one-based video view number, for example
        /// ".../mpeg4/1/media.amp" for view index 0.
        /// </summary>
        private const string Mpeg4UrlFormat = "rtsp://{0}/mpeg4/{1}/media.amp";
        /// <summary>
        /// {1} is the whole query string without a leading '?', since the format supplies it.
        /// </summary>
        private const string AxisMediaUrlFormat = "rtsp://{0}/axis-media/media.amp?{1}";
        /// <summary>
        /// Cameras reporting this generation get only the legacy MPEG-4 path form.
        /// </summary>
        private const short VapixTwoCameraGeneration = 4;

        /// <summary>
        /// Gets the URL for the requested RTSP media streaming stream.
        /// Note that this method does not have any side effects and will only create a valid URL for the media streaming
        /// stream requested, but it will not verify that the camera is actually capable of producing this stream.
        /// </summary>
        /// <param name="configuration">The configuration for the media streaming.</param>
        /// <param name="camera">The camera to request the stream from.</param>
        /// <returns>An RTSP URI to use to request the RTSP stream.</returns>
        public static Uri GetLiveUrl(VapixMediaStreamConfiguration configuration, AxisCamera camera)
        {
            Parameter.RequiresNotNull(configuration, nameof(configuration));
            Parameter.RequiresNotNull(camera, nameof(camera));

            // The legacy form throws unless video is configured with MPEG-4 encoding.
            if (!SupportsAxisMediaUrl(camera))
            {
                // On this path profile, audio, analytics, overlay and failover settings do not
                // reach the URL; only the video view number does.
                return GetMpeg4Url(camera, configuration.VideoConfiguration);
            }

            return GetAxisMediaUrl(configuration, camera);
        }

        /// <summary>
        /// Gets the URL for the requested playback RTSP media streaming stream.
        /// </summary>
        /// <param name="recordingId">The recording id.</param>
        /// <param name="camera">The camera to request the stream from.</param>
        /// <returns>An RTSP URI to use to request the RTSP stream.</returns>
        public static Uri GetPlaybackUrl(string recordingId, AxisCamera camera)
        {
            // The recording id is inserted as given, and pull=1 is always appended.
            var playbackQueryString = $"recordingid={recordingId}&pull=1";
            return GetAxisMediaUrl(camera, playbackQueryString);
        }

        /// <summary>
        /// Gets the URL for the requested metadata stream to get the set of supported metadata analytics.
        /// </summary>
        /// <param name="applicationDataConfiguration">The configuration for the application data.</param>
        /// <param name="camera">The camera to request the stream from.</param>
        /// <returns>An RTSP URI to use to request the metadata stream.</returns>
        public static Uri GetMetadataUrl(ApplicationDataConfiguration applicationDataConfiguration, AxisCamera camera)
        {
            // Only the Metadata format is accepted; any other format throws ArgumentException
            // naming that format's text.
            if (applicationDataConfiguration.ApplicationDataFormat != ApplicationDataFormat.Metadata)
            {
                throw new ArgumentException($"Format {ApplicationDataFormatConverter.ToText(applicationDataConfiguration.ApplicationDataFormat)} " +
                    $"is not supported. The Metadata URL can only be used by the metadata format.", nameof(applicationDataConfiguration));
            }

            // Turns off video and audio and turns on metadata and events, then appends the
            // subscription filters as given; empty filters leave a trailing '&'.
            var metadataQueryString = "video=0&audio=0&metadata=1&event=on&" + applicationDataConfiguration.SubscriptionFilters;
            return GetAxisMediaUrl(camera, metadataQueryString);
        }

        /// <summary>
        /// Returns false only when the generation is known and equals 4, for example 5 gives true
        /// and 4 gives false.
        /// </summary>
        private static bool SupportsAxisMediaUrl(AxisCamera camera)
        {
            if (camera.FirmwareGeneration == null)
            {
                // We have no information about the firmware version. new or old format.
                Log.Warn("Unknown firmware version");
                // An unknown generation falls back to the axis-media form rather than the legacy
                // one.
                return true;
            }

            return camera.FirmwareGeneration != VapixTwoCameraGeneration;
        }

        private static Uri GetMpeg4Url(AxisCamera camera, VideoConfiguration videoConfiguration)
        {
            // A null video configuration also ends in the exception below, because the legacy form
            // has no way to request a stream without video.
            if (videoConfiguration != null && videoConfiguration.EncodingConfiguration.Encoding == VideoEncoding.Mpeg4)
            {
                // The zero-based VideoViewIndex becomes a one-based number in the path.
                return new Uri(string.Format(
                       CultureInfo.InvariantCulture,
                       Mpeg4UrlFormat,
                       camera.Address,
                       videoConfiguration.Source.VideoViewIndex + 1));
            }

            throw new GeneralMediaException("The Vapix 2 RTSP URL type can only be used with MPEG-4");
        }

        /// <summary>
        /// The parameters are added in a fixed order, so URLs built from equal configurations come
        /// out identical.
        /// </summary>
        private static Uri GetAxisMediaUrl(VapixMediaStreamConfiguration configuration, AxisCamera camera)
        {
            var subscriptions = new UrlQueryParts();

            if (configuration.Profile != null)
            {
                // The profile is added first and only when set, with its text used as given.
                subscriptions.Add(MediaUrlParameters.StreamProfileParameter, configuration.Profile);
            }

            // Always adds at least one part, either video=0 or camera=..., so the list is never
            // empty when joined.
            AddVideoParameters(subscriptions, configuration.VideoConfiguration);

            AddAudioParameters(subscriptions, configuration.AudioRequest);

            AddAnalyticsParameters(subscriptions, configuration.AnalyticsRequest);

            if (configuration.IsFailoverRecordingRequested)
            {
                AddFailoverParameter(subscriptions);
            }

            // UrlQueryParts.ToString joins with an unseeded Aggregate, which throws on an empty
            // list; the video step above prevents that.
            return GetAxisMediaUrl(camera, subscriptions.ToString());
        }

        private static void AddAudioParameters(UrlQueryParts queryParts, AudioRequest audioRequest)
        {
            // Unessential adds nothing, so the URL leaves audio unspecified; any value outside the
            // three cases throws through Asserter.FailException.
            switch (audioRequest)
            {
                case AudioRequest.AudioRequired:
                    queryParts.Add(MediaUrlParameters.HasAudioParameter, MediaUrlParameters.EnabledValue);
                    break;

                case AudioRequest.NoAudio:
                    queryParts.Add(MediaUrlParameters.HasAudioParameter, MediaUrlParameters.DisabledValue);
                    break;

                case AudioRequest.Unessential:
                    // Do nothing.
                    break;

                default:
                    throw Asserter.FailException("Invalid audio request: {0}", audioRequest);
            }
        }

        private static void AddAnalyticsParameters(UrlQueryParts queryParts, AnalyticsRequest analyticsRequest)
        {
            // NoAnalytics adds nothing; values outside the three cases throw.
            switch (analyticsRequest)
            {
                case AnalyticsRequest.BoundingBox:
                    queryParts.Add(MediaUrlParameters.AnalyticsParameter, MediaUrlParameters.BoundingBoxValue);
                    break;

                case AnalyticsRequest.Polygon:
                    queryParts.Add(MediaUrlParameters.AnalyticsParameter, MediaUrlParameters.PolygonValue);
                    break;

                case AnalyticsRequest.NoAnalytics:
                    // Do nothing.
                    break;

                default:
                    throw Asserter.FailException("Invalid analytics request: {0}", analyticsRequest);
            }
        }

        private static void AddVideoParameters(
            UrlQueryParts queryParts,
            VideoConfiguration videoConfiguration)
        {
            if (videoConfiguration == null)
            {
                // A missing video configuration becomes video=0, so the stream carries no video.
                queryParts.Add("video", MediaUrlParameters.DisabledValue);
                return;
            }

            AddVideoEnabledParameters(queryParts, videoConfiguration);
        }

        private static void AddVideoEnabledParameters(
            UrlQueryParts queryParts,
            VideoConfiguration videoConfiguration)
        {
            Parameter.RequiresNotNull(videoConfiguration);
            // The camera number is one-based, for example view index 2 gives camera=3.
            queryParts.Add(MediaUrlParameters.CameraParameter, videoConfiguration.Source.VideoViewIndex + 1);

            // MPEG-4 sends only videocodec=mpeg4, so its frame rate, key frame interval,
            // resolution and compression never reach the URL.
            if (videoConfiguration.EncodingConfiguration.Encoding == VideoEncoding.Mpeg4)
            {
                queryParts.Add(MediaUrlParameters.VideoCodecParameter, GetVideoFormatString(VideoEncoding.Mpeg4));
            }
            else
            {
                AddVideoConfigParameters(queryParts, videoConfiguration);
            }

            // Overlay switches are added for every encoding, MPEG-4 included.
            if (videoConfiguration.OverlayConfiguration != null)
            {
                AddOverlayParameters(queryParts, videoConfiguration.OverlayConfiguration);
            }
        }

        /// <summary>
        /// Shared by the live, playback and metadata paths.
        /// </summary>
        private static Uri GetAxisMediaUrl(AxisCamera camera, string queryString)
        {
            return new Uri(string.Format(
                       CultureInfo.InvariantCulture,
                       AxisMediaUrlFormat,
                       camera.Address,
                       queryString));
        }

        private static void AddVideoConfigParameters(UrlQueryParts queryParts, VideoConfiguration configuration)
        {
            Parameter.RequiresNotNull(configuration);
            VideoEncodingConfiguration encodingConfiguration = configuration.EncodingConfiguration;

            // JPEG sends no videocodec parameter; each other encoding is mapped through
            // GetVideoFormatString.
            if (encodingConfiguration.Encoding != VideoEncoding.Jpeg)
            {
                queryParts.Add(MediaUrlParameters.VideoCodecParameter, GetVideoFormatString(encodingConfiguration.Encoding));
            }

            if (configuration.TargetFrameRate != null)
            {
                int targetFrameRate;
                // A rate equal to MaxTargetFrameRate is sent as fps=0.
                if (configuration.TargetFrameRate == VideoConfiguration.MaxTargetFrameRate)
                {
                    targetFrameRate = 0;
                }
                else if (configuration.TargetFrameRate > 0)
                {
                    // Fractional rates round up, for example 12.5 gives fps=13.
                    targetFrameRate = (int)Math.Ceiling(configuration.TargetFrameRate.Value);
                }
                else
                {
                    // Any other rate not above zero, such as a negative one, is rejected.
                    throw new GeneralMediaException(
                        $"Invalid target frame rate requested: {configuration.TargetFrameRate}");
                }

                queryParts.Add(MediaUrlParameters.FrameRateParameter, targetFrameRate);
            }

            // Runs after the frame rate, so an invalid key frame request throws only once the rate
            // has passed its checks.
            SetVideoKeyFrameParameters(queryParts, encodingConfiguration);

            // Null or empty resolution is left out, and any other text is sent unchanged.
            if (!string.IsNullOrEmpty(encodingConfiguration.Resolution))
            {
                queryParts.Add(MediaUrlParameters.ResolutionParameter, encodingConfiguration.Resolution);
            }

            if (encodingConfiguration.Compression != null)
            {
                // The constructor of VideoEncodingConfiguration already limits this to 0 through
                // 100.
                queryParts.Add(MediaUrlParameters.CompressionParameter, encodingConfiguration.Compression.Value);
            }
        }

        private static void SetVideoKeyFrameParameters(UrlQueryParts queryParts, VideoEncodingConfiguration encodingConfiguration)
        {
            // Nothing is added when no interval is set, whatever the encoding.
            if (encodingConfiguration.KeyFrameInterval.HasValue)
            {
                switch (encodingConfiguration.Encoding)
                {
                    // MJPEG and MPEG-4 reject an explicit interval with an exception that names
                    // the encoding.
                    case VideoEncoding.Mjpeg:
                    case VideoEncoding.Mpeg4:
                        throw new GeneralMediaException("Video key frame interval cannot be set for video encoding "
                            + VideoEncodingConverter.ToText(encodingConfiguration.Encoding) + ". Use VapixMediaConfiguration.DefaultVideoKeyFrameInterval.");
                    case VideoEncoding.H264:
                    case VideoEncoding.H265:
                        queryParts.Add(MediaUrlParameters.VideoKeyFrameIntervalParameter, encodingConfiguration.KeyFrameInterval.Value);
                        return;
                    // Any encoding other than the four listed throws.
                    default:
                        throw new GeneralMediaException(
                            $"Unknown video encoding: {encodingConfiguration.Encoding}");
                }
            }
        }

        private static void AddOverlayParameters(UrlQueryParts queryParts, VideoOverlayConfiguration configuration)
        {
            // Each flag is sent only when set, true as 1 and false as 0, for example ShowClock
            // false gives clock=0.
            if (configuration.ShowClock != null)
            {
                queryParts.Add(MediaUrlParameters.ShowClockParameter, GetEnabledOrDisabledValue(configuration.ShowClock.Value));
            }

            if (configuration.ShowDate != null)
            {
                queryParts.Add(MediaUrlParameters.ShowDateParameter, GetEnabledOrDisabledValue(configuration.ShowDate.Value));
            }

            if (configuration.ShowText != null)
            {
                queryParts.Add(MediaUrlParameters.ShowTextParameter, GetEnabledOrDisabledValue(configuration.ShowText.Value));
            }

            if (configuration.ShowImage != null)
            {
                queryParts.Add(MediaUrlParameters.ShowOverlayImageParameter, GetEnabledOrDisabledValue(configuration.ShowImage.Value));
            }
        }

        private static void AddFailoverParameter(UrlQueryParts queryParts)
        {
            // Always sends failoverrecordinglength=0, with the name written here instead of taken
            // from MediaUrlParameters.
            queryParts.Add("failoverrecordinglength", 0);
        }

        private static string GetVideoFormatString(VideoEncoding encoding)
        {
            switch (encoding)
            {
                case VideoEncoding.Mjpeg:
                    return MediaUrlParameters.MjpegVideoCodec;

                case VideoEncoding.Mpeg4:
                    return MediaUrlParameters.Mpeg4VideoCodec;

                case VideoEncoding.H264:
                    return MediaUrlParameters.H264VideoCodec;

                case VideoEncoding.H265:
                    return MediaUrlParameters.H265VideoCodec;

                // Encodings without a codec string here, for example Undefined, throw through
                // Asserter.FailException.
                default:
                    throw Asserter.FailException("Unsupported video encoding: {0}", encoding);
            }
        }

        private static string GetEnabledOrDisabledValue(bool value)
        {
            return value ? MediaUrlParameters.EnabledValue : MediaUrlParameters.DisabledValue;
        }
    }
}
