namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Contains the configuration of a VAPIX media stream: which video, audio and analytics to request.
    /// </summary>
    public class VapixMediaStreamConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the VapixMediaStreamConfiguration class based on the parameters given.
        /// </summary>
        /// <param name="videoConfiguration">Optional. The video to request. If null, no video is requested.</param>
        /// <param name="audioRequest">Optional. Whether audio is requested.</param>
        /// <param name="analyticsRequest">Optional. Which analytics overlay is requested.</param>
        /// <param name="profile">Optional. The stream profile on the device. If null, no profile is requested.</param>
        /// <param name="isFailoverRecordingRequested">Optional. Whether failover recording on the device is requested.</param>
        public VapixMediaStreamConfiguration(
            VideoConfiguration videoConfiguration = null,
            AudioRequest audioRequest = AudioRequest.Unessential,
            AnalyticsRequest analyticsRequest = AnalyticsRequest.NoAnalytics,
            string profile = null,
            bool isFailoverRecordingRequested = false)
        {
            this.VideoConfiguration = videoConfiguration;
            this.AudioRequest = audioRequest;
            this.AnalyticsRequest = analyticsRequest;
            this.Profile = profile;
            this.IsFailoverRecordingRequested = isFailoverRecordingRequested;
        }

        /// <summary>
        /// Gets the configuration of the requested video. If null, no video is requested.
        /// </summary>
        public VideoConfiguration VideoConfiguration { get; private set; }

        /// <summary>
        /// Gets whether audio is requested.
        /// </summary>
        public AudioRequest AudioRequest { get; private set; }

        /// <summary>
        /// Gets which analytics overlay is requested.
        /// </summary>
        public AnalyticsRequest AnalyticsRequest { get; private set; }

        /// <summary>
        /// Gets the stream profile. If null, the device's default stream settings will be used.
        /// </summary>
        public string Profile { get; private set; }

        /// <summary>
        /// Gets a value indicating whether failover recording is requested.
        /// </summary>
        public bool IsFailoverRecordingRequested { get; private set; }
    }
}
