/*
 * Marker on a StreamAlarmType field that IsWarningType reports as present.
 */
using System;

namespace AcsCore.MediaStreaming.Alarms
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StreamAlarmTypeWarningAttribute : Attribute
    {
    }
}
