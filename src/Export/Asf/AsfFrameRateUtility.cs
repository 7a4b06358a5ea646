using System.Globalization;

namespace AcsCore.Export.Asf
{
    /// <summary>
    /// Formats the frame rate attribute of an ASF file.
    /// </summary>
    public static class AsfFrameRateUtility
    {
        /// <summary>
        /// Gets the frame rate in frames per second as invariant text, e.g. "29.97", or null when
        /// the frame rate is unknown.
        /// </summary>
        public static string GetFrameRateAttribute(double? frameRate)
        {
            return frameRate?.ToString(CultureInfo.InvariantCulture);
        }
    }
}
