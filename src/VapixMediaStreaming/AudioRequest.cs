namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Whether audio is requested in a VAPIX media stream.
    /// </summary>
    public enum AudioRequest
    {
        /// <summary>
        /// The device's configured audio setting is used.
        /// </summary>
        Unessential,

        /// <summary>
        /// Audio is requested.
        /// </summary>
        AudioRequired,

        /// <summary>
        /// Audio is switched off.
        /// </summary>
        NoAudio
    }
}
