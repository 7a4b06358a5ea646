/*
 * Start position relative to a start time, with explicit values 0 and 1.
 */
namespace AcsCore.MediaFileFormat
{
    public enum StartPosition {
        BeforeOrAtStartTime = 0,
        AfterStartTime = 1,
    }
}
