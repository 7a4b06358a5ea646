/*
 * Holds the default file name suffix for media files, .acsm.
 */
namespace AcsCore.MediaFileFormat
{
    public static class MediaFileFormatConstants
    {
        public const string DefaultFileNameSuffix = ".acsm";
    }
}
