/*
 * Container formats with explicit numeric values; Asf, at 0, is the default.
 */
namespace AcsCore.Export
{
    public enum MediaContainerFormat
    {
        Asf = 0,
        Mp4 = 1,
        Mkv = 2
    }
}
