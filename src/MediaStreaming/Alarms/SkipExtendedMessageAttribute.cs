/*
 * Marker on a StreamAlarmType field that makes its extended message empty.
 */
using System;

namespace AcsCore.MediaStreaming.Alarms
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SkipExtendedMessageAttribute : Attribute
    {
    }
}
