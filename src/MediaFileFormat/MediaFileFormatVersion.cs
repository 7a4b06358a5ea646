/*
 * Media file format versions 0 to 4, each with an explicit value.
 */
namespace AcsCore.MediaFileFormat
{
    public enum MediaFileFormatVersion
    {
        Version0 = 0,
        Version1 = 1,
        Version2 = 2,
        Version3 = 3,
        Version4 = 4
    }
}
