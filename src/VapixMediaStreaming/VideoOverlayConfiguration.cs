namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Contains video overlay configuration.
    /// </summary>
    public class VideoOverlayConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the VideoOverlayConfiguration class based on the parameters given.
        /// </summary>
        /// <param name="showClock">Optional. Whether to show clock in the video. If not set or null, CAM settings will be used.</param>
        /// <param name="showDate">Optional. Whether to show date in the video. If not set or null, CAM settings will be used.</param>
        /// <param name="showText">Optional. Whether to show text in the video. If not set or null, CAM settings will be used.</param>
        /// <param name="showImage">Optional. Whether to show image in the video. If not set or null, CAM settings will be used.</param>
        public VideoOverlayConfiguration(
            bool? showClock = null,
            bool? showDate = null,
            bool? showText = null,
            bool? showImage = null)
        {
            this.ShowClock = showClock;
            this.ShowDate = showDate;
            this.ShowText = showText;
            this.ShowImage = showImage;
        }

        /// <summary>
        /// Gets a value indicating whether clock should be shown or not.
        /// If null, the device's configured value will be used.
        /// </summary>
        public bool? ShowClock { get; private set; }

        /// <summary>
        /// Gets a value indicating whether date should be shown or not.
        /// If null, the device's configured value will be used.
        /// </summary>
        public bool? ShowDate { get; private set; }

        /// <summary>
        /// Gets a value indicating whether text should be shown or not.
        /// If null, the device's configured value will be used.
        /// </summary>
        public bool? ShowText { get; private set; }

        /// <summary>
        /// Gets a value indicating whether image should be shown or not.
        /// If null, the device's configured value will be used.
        /// </summary>
        public bool? ShowImage { get; private set; }
    }
}
