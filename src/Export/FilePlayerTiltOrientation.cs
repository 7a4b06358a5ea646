/*
 * Tilt orientations; Undefined is first, so the default value is undefined.
 */
namespace AcsCore.Export
{
    public enum FilePlayerTiltOrientation
    {
        Undefined,
        Wall,
        Ceiling,
        Desk
    }
}
