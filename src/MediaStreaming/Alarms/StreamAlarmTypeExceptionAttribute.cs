/*
 * Ties a StreamAlarmType field to one MediaException subclass, so GetStreamAlarmType can map an
 * exception type back to its alarm.
 */
using System;
using Axis.Core.Contracts;
using Axis.MediaStreaming;

namespace AcsCore.MediaStreaming.Alarms
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StreamAlarmTypeExceptionAttribute : Attribute
    {
        public StreamAlarmTypeExceptionAttribute(Type exceptionType)
        {
            Parameter.RequiresNotNull(exceptionType);
            // IsSubclassOf is false for MediaException itself, so only derived types are accepted.
            Parameter.Requires(exceptionType.IsSubclassOf(typeof(MediaException)));
            ExceptionType = exceptionType;
        }

        public Type ExceptionType { get; }
    }
}
