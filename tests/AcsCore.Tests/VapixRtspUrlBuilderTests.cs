/*
 * Checks the RTSP addresses that VapixRtspUrlBuilder produces for live, playback and metadata
 * streams against exact expected strings. Each test builds a VapixMediaStreamConfiguration or
 * ApplicationDataConfiguration, pairs it with an AxisCamera address and optional firmware
 * generation, and compares the built Uri text or the exception type. The camera's address becomes
 * the URL host, and each request option either adds a query parameter or is left out.
 */
using System;
using AcsCore.VapixMediaStreaming;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Xunit;

namespace AcsCore.Tests
{
    public class VapixRtspUrlBuilderTests
    {
        /// <summary>
        /// Expected start of every live URL for host cam.local; each case's query is appended right
        /// after the question mark.
        /// </summary>
        private const string Live = "rtsp://cam.local/axis-media/media.amp?";

        /// <summary>
        /// Fixes the resolution at 640x480 and leaves the third encoding argument null, so the
        /// variant cases expect no compression parameter.
        /// </summary>
        private static VideoConfiguration Video(VideoEncoding encoding, double? fps, int? keyFrameInterval = null, int view = 0) =>
            new VideoConfiguration(new VideoView(view), new VideoEncodingConfiguration(encoding, "640x480", null, keyFrameInterval), fps);

        [Fact]
        public void LiveUrlCarriesEveryRequestedOption()
        {
            var video = new VideoConfiguration(
                new VideoView(1),
                new VideoEncodingConfiguration(VideoEncoding.H264, "1280x720", 30, 32),
                12.5,
                new VideoOverlayConfiguration(true, false, null, true));
            // The traced result below shows view 1 becoming camera=2, frame rate 12.5 rounding to
            // fps=13, and the profile "quality" leading the query as streamprofile.
            var configuration = new VapixMediaStreamConfiguration(video, AudioRequest.AudioRequired, AnalyticsRequest.Polygon, "quality", true);

            Assert.Equal(
                "rtsp://10.0.0.5:8554/axis-media/media.amp?streamprofile=quality&camera=2&videocodec=h264&fps=13"
                + "&videokeyframeinterval=32&resolution=1280x720&compression=30&clock=1&date=0&overlayimage=1"
                + "&audio=1&analytics=polygon&failoverrecordinglength=0",
                VapixRtspUrlBuilder.GetLiveUrl(configuration, new AxisCamera("10.0.0.5:8554", 5)).ToString());
        }

        [Theory]
        [InlineData(VideoEncoding.Jpeg, 0.0, AudioRequest.NoAudio, AnalyticsRequest.BoundingBox, null, "camera=1&fps=0&resolution=640x480&audio=0&analytics=box")]
        [InlineData(VideoEncoding.Mjpeg, 10.0, AudioRequest.Unessential, AnalyticsRequest.NoAnalytics, (short)3, "camera=1&videocodec=jpeg&fps=10&resolution=640x480")]
        [InlineData(VideoEncoding.H265, null, AudioRequest.Unessential, AnalyticsRequest.NoAnalytics, (short)5, "camera=1&videocodec=h265&resolution=640x480")]
        [InlineData(VideoEncoding.Mpeg4, 10.0, AudioRequest.Unessential, AnalyticsRequest.NoAnalytics, (short)5, "camera=1&videocodec=mpeg4")]
        [InlineData(null, null, AudioRequest.AudioRequired, AnalyticsRequest.NoAnalytics, null, "video=0&audio=1")]
        public void LiveUrlVariants(
            VideoEncoding? encoding, double? fps, AudioRequest audio, AnalyticsRequest analytics, short? generation, string query)
        {
            // A null encoding means no video configuration, which the builder expresses as
            // video=0.
            var video = encoding == null ? null : Video(encoding.Value, fps);
            var configuration = new VapixMediaStreamConfiguration(video, audio, analytics);

            Assert.Equal(Live + query, VapixRtspUrlBuilder.GetLiveUrl(configuration, new AxisCamera("cam.local", generation)).ToString());
        }

        [Fact]
        public void FirmwareGenerationFourGetsTheOlderMpeg4FormOnlyForMpeg4()
        {
            var camera = new AxisCamera("cam.local", 4);
            var mpeg4 = new VapixMediaStreamConfiguration(Video(VideoEncoding.Mpeg4, 10, null, 2), AudioRequest.AudioRequired);

            // Generation 4 uses a path form with no query, where view 2 appears as 3; any other
            // codec, or no video at all, throws.
            Assert.Equal("rtsp://cam.local/mpeg4/3/media.amp", VapixRtspUrlBuilder.GetLiveUrl(mpeg4, camera).ToString());
            Assert.Throws<GeneralMediaException>(
                () => VapixRtspUrlBuilder.GetLiveUrl(new VapixMediaStreamConfiguration(Video(VideoEncoding.H264, 10)), camera));
            Assert.Throws<GeneralMediaException>(() => VapixRtspUrlBuilder.GetLiveUrl(new VapixMediaStreamConfiguration(), camera));
        }

        /// <summary>
        /// A negative or NaN frame rate is rejected, and so is a key frame interval on Mjpeg or
        /// Jpeg.
        /// </summary>
        [Theory]
        [InlineData(VideoEncoding.H264, -1.0, null)]
        [InlineData(VideoEncoding.H264, double.NaN, null)]
        [InlineData(VideoEncoding.Mjpeg, null, 10)]
        [InlineData(VideoEncoding.Jpeg, null, 10)]
        public void InvalidVideoRequestsThrow(VideoEncoding encoding, double? fps, int? keyFrameInterval)
        {
            var configuration = new VapixMediaStreamConfiguration(Video(encoding, fps, keyFrameInterval));

            Assert.Throws<GeneralMediaException>(() => VapixRtspUrlBuilder.GetLiveUrl(configuration, new AxisCamera("cam.local", 5)));
        }

        [Fact]
        public void PlaybackAndMetadataUrls()
        {
            var camera = new AxisCamera("cam.local");

            // Playback reuses the live path, with the recording id and pull=1 as its only
            // parameters.
            Assert.Equal(Live + "recordingid=20240101_1&pull=1", VapixRtspUrlBuilder.GetPlaybackUrl("20240101_1", camera).ToString());
            // The configuration's extra query text is appended unchanged after event=on.
            Assert.Equal(
                Live + "video=0&audio=0&metadata=1&event=on&eventtopic=motion",
                VapixRtspUrlBuilder.GetMetadataUrl(new ApplicationDataConfiguration(ApplicationDataFormat.Metadata, "eventtopic=motion"), camera).ToString());
            // ApplicationSpecific data is refused with ArgumentException rather than
            // GeneralMediaException.
            Assert.Throws<ArgumentException>(
                () => VapixRtspUrlBuilder.GetMetadataUrl(new ApplicationDataConfiguration(ApplicationDataFormat.ApplicationSpecific), camera));
        }
    }
}
