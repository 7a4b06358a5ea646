/*
 * Answers questions about a StreamAlarmType value by reading, through reflection, the attributes
 * placed on its enum field: its localized extended message, whether it maps to a media exception
 * or is a warning, and whether its alarm or message is suppressed. Each lookup finds the field by
 * the value's name, so a value with no named member has no attributes. GetStreamAlarmType goes the
 * other way, from exception type to alarm type. The LogHandling part stores an alarm type as a log
 * key entry, which StreamAlarmLogKeyTranslator turns back into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using JetBrains.Annotations;
using WindowsClientApi.Common.LogHandling.Dtos;

namespace AcsCore.MediaStreaming.Alarms
{
    public static class StreamAlarmTypeExtensions
    {
        public static string GetAlarmTypeExtendedMessage(this StreamAlarmType value)
        {
            // The skip marker is checked first, so a field with both markers returns empty without
            // logging the warning.
            if (value.SkipExtendedMessage())
            {
                return string.Empty;
            }

            if (value.AlwaysIgnoreSendAlarm())
            {
                Log.Warn($"Stream alarm type '{value}' should not send an alarm");
                return string.Empty;
            }

            // A missing resource attribute and a resource name with no string both end as an empty
            // string.
            return value.GetAlarmTypeResourceAttribute()?.GetResourceString() ?? string.Empty;
        }

        [CanBeNull]
        public static StreamAlarmTypeResourceAttribute GetAlarmTypeResourceAttribute(this StreamAlarmType value)
        {
            // An integer with no named member, for example (StreamAlarmType)999, formats as 999,
            // finds no field and yields null.
            var fieldInfo = typeof(StreamAlarmType).GetField(value.ToString());
            if (fieldInfo == null)
            {
                return null;
            }

            return fieldInfo.GetCustomAttribute<StreamAlarmTypeResourceAttribute>(inherit: false);
        }

        public static bool IsExceptionType(this StreamAlarmType value)
        {
            return typeof(StreamAlarmType).GetField(value.ToString())
                .GetCustomAttribute<StreamAlarmTypeExceptionAttribute>(inherit: false) != null;
        }

        public static bool IsWarningType(this StreamAlarmType value)
        {
            return typeof(StreamAlarmType).GetField(value.ToString())
                .GetCustomAttribute<StreamAlarmTypeWarningAttribute>(inherit: false) != null;
        }

        public static StreamAlarmType GetStreamAlarmType([NotNull] this MediaException mediaException)
        {
            return GetStreamAlarmType(mediaException.GetType());
        }

        public static StreamAlarmType GetStreamAlarmType([NotNull] Type mediaExceptionType)
        {
            // Compares the ExceptionType on each field's exception attribute; fields without the
            // attribute give null and never match. The match is exact, so a subclass of a mapped
            // exception does not match. SingleOrDefault throws InvalidOperationException if two
            // fields name the same type.
            var streamAlarmTypeField = typeof(StreamAlarmType)
                .GetFields()
                .SingleOrDefault(fi => fi.GetCustomAttribute<StreamAlarmTypeExceptionAttribute>(inherit: false)
                ?.ExceptionType == mediaExceptionType);

            if (streamAlarmTypeField != null)
            {
                // The field name is a member name of the enum, so parsing it gives back that
                // member.
                if (Enum.TryParse(streamAlarmTypeField.Name, out StreamAlarmType value))
                {
                    return value;
                }
            }

            // Reached when no field maps this exact type; callers get an exception rather than a
            // default alarm type.
            throw new ArgumentException(
                $"{nameof(StreamAlarmType)} is missing for media exception: {mediaExceptionType}",
                nameof(mediaExceptionType));
        }

        public static bool AlwaysIgnoreSendAlarm(this StreamAlarmType value)
        {
            // The null-conditional makes a value with no named member return false.
            return typeof(StreamAlarmType).GetField(value.ToString())
                ?.GetCustomAttribute<AlwaysIgnoreSendAlarmAttribute>(inherit: false) != null;
        }

        public static bool SkipExtendedMessage(this StreamAlarmType value)
        {
            return typeof(StreamAlarmType).GetField(value.ToString())
                ?.GetCustomAttribute<SkipExtendedMessageAttribute>(inherit: false) != null;
        }

        #region LogHandling

        [NotNull]
        public static Dictionary<LogKey, string> ToAlarmKeysDictionary(this StreamAlarmType streamAlarmType)
        {
            // The value is stored as its integer text, for example 7 as "7", which
            // StreamAlarmLogKeyTranslator parses back with int.TryParse.
            return new Dictionary<LogKey, string>
            {
                [LogKey.StreamAlarmType] = streamAlarmType.ToIntegerString()
            };
        }

        private static string ToIntegerString(this StreamAlarmType streamAlarmType)
        {
            // InvariantCulture keeps the digits free of culture-specific formatting so that
            // parsing them back works.
            return ((int)streamAlarmType).ToString(CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
