/*
 * Turns a StartPosition value into a short text, usable as an extension method on StartPosition.
 * Any value other than the two handled ones throws ArgumentException.
 */
using System;

namespace AcsCore.MediaFileFormat
{
    public static class StartPositionConverter
    {
        public static String ToText(this StartPosition startPosition)
        {
            switch (startPosition)
            {
                case StartPosition.BeforeOrAtStartTime:
                    return "Before or at start time.";
                case StartPosition.AfterStartTime:
                    return "After start time";
                default:
                    throw new ArgumentException("Unknown enum value: " + startPosition, nameof(startPosition));
            }
        }
    }
}
