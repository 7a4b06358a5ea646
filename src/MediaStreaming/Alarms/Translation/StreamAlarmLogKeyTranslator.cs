/*
 * Turns logged stream alarm values back into readable text for two log keys. The alarm type key
 * holds the enum's integer text, and the buffer type key holds a MajorFormat integer.
 */
using System;
using AcsCore.MediaStreaming.Alarms;
using AcsCore.Properties;
using Axis.MediaStreaming;
using LogTranslation;
using WindowsClientApi.Common.LogHandling.Dtos;

namespace AcsCore.MediaStreaming.Alarms.Translation
{
    internal class StreamAlarmLogKeyTranslator : ILogKeyTranslator
    {
        public bool TryGetValue(LogKey key, string value, out string description)
        {
            // Any other key, or text that is not an integer, returns false with no description.
            if ((key != LogKey.StreamAlarmType && key != LogKey.StreamAlarmBufferType) ||
                !int.TryParse(value, out var intValue))
            {
                description = null;
                return false;
            }

            if (key == LogKey.StreamAlarmType)
            {
                var enumValue = (StreamAlarmType)intValue;
                // Integers outside the named members are declined. A defined member returns true
                // even when its message is empty, as it is for skipped or ignored types.
                if (!Enum.IsDefined(typeof(StreamAlarmType), enumValue))
                {
                    description = null;
                    return false;
                }

                description = enumValue.GetAlarmTypeExtendedMessage();
                return true;
            }

            var majorFormat = (MajorFormat)intValue;
            switch (majorFormat)
            {
                case MajorFormat.Audio:
                    description = AcsCore.Properties.Resources.StreamingAlarmBufferType_Audio;
                    return true;

                case MajorFormat.Metadata:
                    description = AcsCore.Properties.Resources.StreamingAlarmBufferType_Metadata;
                    return true;

                // Any buffer format other than audio and metadata, video included, still succeeds,
                // with the unknown text.
                default:
                    description = AcsCore.Properties.Resources.StreamingAlarmBufferType_Unknown;
                    return true;
            }
        }
    }
}
