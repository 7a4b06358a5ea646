namespace AcsCore.Transcoding
{
    /// <summary>
    /// The encoding of transcoded video.
    /// </summary>
    public enum TranscodingVideoEncodingFormat
    {
        /// <summary>
        /// JPEG sources stay Motion JPEG; every other source becomes H.264.
        /// </summary>
        Automatic = 0,

        H264 = 1,

        Mjpeg = 2
    }
}
