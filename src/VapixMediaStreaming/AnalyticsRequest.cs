namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Which analytics overlay is requested in a VAPIX media stream.
    /// </summary>
    public enum AnalyticsRequest
    {
        /// <summary>
        /// No analytics are requested.
        /// </summary>
        NoAnalytics,

        /// <summary>
        /// Objects are outlined with bounding boxes.
        /// </summary>
        BoundingBox,

        /// <summary>
        /// Objects are outlined with polygons.
        /// </summary>
        Polygon
    }
}
