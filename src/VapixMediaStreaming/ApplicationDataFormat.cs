namespace AcsCore.VapixMediaStreaming
{
    /// <summary>
    /// Formats of application data that a device can send.
    /// </summary>
    public enum ApplicationDataFormat
    {
        /// <summary>
        /// Analytics metadata and events.
        /// </summary>
        Metadata,

        /// <summary>
        /// Data of an application running on the device.
        /// </summary>
        ApplicationSpecific
    }

    /// <summary>
    /// Converts application data formats to text.
    /// </summary>
    public static class ApplicationDataFormatConverter
    {
        /// <summary>
        /// Gets the text that names the format.
        /// </summary>
        /// <param name="format">The application data format.</param>
        /// <returns>The name of the format.</returns>
        public static string ToText(ApplicationDataFormat format)
        {
            switch (format)
            {
                case ApplicationDataFormat.Metadata:
                    return "metadata";

                case ApplicationDataFormat.ApplicationSpecific:
                    return "application specific";

                default:
                    return format.ToString();
            }
        }
    }
}
