/*
 * String constants for media streaming URIs: mode values, query parameter names, a timestamp
 * format and quality level values.
 */
namespace AcsCore.MediaStreaming
{
    public static class MediaStreamingUriConstants
    {
        /// <summary>
        /// Values for the mode parameter.
        /// </summary>
        public const string LiveViewMode = "liveview";
        public const string PlaybackMode = "playback";
        public const string AnalyticsMode = "analytics";
        public const string AudioTransmitMode = "audiotransmit";

        /// <summary>
        /// Query parameter names, all lowercase except dataRateLimit, frameRateLimit and
        /// recordingId.
        /// </summary>
        public const string ModeParameter = "mode";
        public const string SessionParameter = "session";
        public const string TokenParameter = "token";
        public const string PositionParameter = "position"; // Playback start position
        public const string DurationParameter = "duration"; // Playback duration
        public const string CameraIdParameter = "camera";
        public const string QualityLevelParameter = "quality";
        public const string UseAudioIfAvailableParameter = "audio";
        public const string SequenceParameter = "sequence";
        public const string StartTimeParameter = "start";
        public const string EndTimeParameter = "end";
        public const string UseFramePrerollingParameter = "prerolling";
        public const string RateParameter = "rate";
        public const string DataRateLimitParameter = "dataRateLimit";
        public const string FrameRateLimitParameter = "frameRateLimit";
        public const string RecordingIdParameter = "recordingId";
        /// <summary>
        /// Unlike the other names, this one ends in an underscore and is a prefix.
        /// </summary>
        public const string XAxisParameterBeginning = "X_AXIS_";

        /// <summary>
        /// Compact timestamp with no separators inside the time, seven fractional digits and a
        /// literal Z; a time of 13:05:09.1234567 renders as the segment 130509-1234567Z after the
        /// date.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd-HHmmss-fffffffZ";

        /// <summary>
        /// Lowercase quality level values, three named levels followed by two available-based ones.
        /// </summary>
        public const string QualityLevelHighValue = "high";
        public const string QualityLevelMediumValue = "medium";
        public const string QualityLevelLowValue = "low";
        public const string QualityLevelHighestAvailableValue = "highestavailable";
        public const string QualityLevelLowestAvailableValue = "lowestavailable";

        public const string QualityLevelExternal = "external";
        public const string UseMetadataIfAvailable = "metadata";
    }
}
