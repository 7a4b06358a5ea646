/*
 * Marker on a StreamAlarmType field; AlwaysIgnoreSendAlarm reports whether it is present.
 */
using System;

namespace AcsCore.MediaStreaming.Alarms
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class AlwaysIgnoreSendAlarmAttribute : Attribute
    {
    }
}
