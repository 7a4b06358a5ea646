/*
 * Formats byte counts as readable text using binary units, where each unit is 1024 times the
 * previous one. The largest unit not above the size is chosen, and the precision falls as the
 * value grows. For example, 1536 gives "1.50 KB", 15360 gives "15.0 KB", 157286400 gives "150 MB"
 * and 500 gives "500 B". The invariant culture always puts a period before the decimals.
 */
namespace AcsCore.MediaStreaming {
    using System.Globalization;

    internal static class DataSize {
        public const long Kilobyte = 1024;
        public const long Megabyte = DataSize.Kilobyte * 1024;
        public const long Gigabyte = DataSize.Megabyte * 1024;
        public const long Terabyte = DataSize.Gigabyte * 1024;

        public static string GetByteSizeText(long size) => GetByteSizeText((ulong)size);

        public static string GetByteSizeText(int size) => GetByteSizeText((ulong)size);

        public static string GetByteSizeText(ulong size) {
            if (size >= DataSize.Terabyte) {
                var temp = size / (double)DataSize.Terabyte;
                return string.Format(CultureInfo.InvariantCulture, "{0} TB", GetFractionString(temp));
            }

            if (size >= DataSize.Gigabyte) {
                var temp = size / (double)DataSize.Gigabyte;
                return string.Format(CultureInfo.InvariantCulture, "{0} GB", GetFractionString(temp));
            }

            if (size >= DataSize.Megabyte) {
                var temp = size / (double)DataSize.Megabyte;
                return string.Format(CultureInfo.InvariantCulture, "{0} MB", GetFractionString(temp));
            }

            if (size >= DataSize.Kilobyte) {
                var temp = size / (double)DataSize.Kilobyte;
                return string.Format(CultureInfo.InvariantCulture, "{0} KB", GetFractionString(temp));
            }

            // Sizes below one kilobyte are printed as whole bytes with no decimals.
            return string.Format(CultureInfo.InvariantCulture, "{0} B", size);
        }

        private static string GetFractionString(double d) {
            return d.ToString(GetFractionFormatString(d), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two decimals below 10, one below 100 and none from 100 on, so the text stays at about
        /// three significant digits.
        /// </summary>
        private static string GetFractionFormatString(double d) {
            if (d >= 100) {
                return "F0";
            }

            if (d >= 10) {
                return "F1";
            }

            return "F2";
        }
    }
}
