// Stand-in for the CA.Core assemblies' text, date and operating system helpers.
using System;
using System.Globalization;

namespace CA.Core.Text
{
    public static class Txt
    {
        /// <summary>
        /// Formats an interpolated string with the invariant culture.
        /// </summary>
        public static string I(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }
}

namespace CA.Core.Extensions.System
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The time to the tick with its kind, for logs.
        /// </summary>
        public static string ToDetailedString(this DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + " " + time.Kind;
        }
    }
}

namespace CA.Core.OS
{
    public static class WindowsVersion
    {
        public static readonly Version WindowsVistaVersion = new Version(6, 0);
    }
}
