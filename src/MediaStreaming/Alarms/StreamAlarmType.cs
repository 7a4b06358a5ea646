using Axis.MediaStreaming.MediaExceptions;

namespace AcsCore.MediaStreaming.Alarms
{
    /// <summary>
    /// Kinds of stream alarm, one for each media exception that the library throws. The numbers
    /// are logged, so existing values must not change.
    /// </summary>
    public enum StreamAlarmType
    {
        /// <summary>
        /// No alarm.
        /// </summary>
        [AlwaysIgnoreSendAlarm]
        [SkipExtendedMessage]
        None = 0,

        [StreamAlarmTypeException(typeof(GeneralMediaException))]
        [StreamAlarmTypeResource("StreamAlarmType_General")]
        General = 1,

        [StreamAlarmTypeException(typeof(ParseMediaException))]
        [StreamAlarmTypeResource("StreamAlarmType_Parse")]
        Parse = 2,

        [StreamAlarmTypeException(typeof(ByteSerializationMediaException))]
        [StreamAlarmTypeResource("StreamAlarmType_ByteSerialization")]
        ByteSerialization = 3,

        [StreamAlarmTypeException(typeof(WriteMediaException))]
        [StreamAlarmTypeResource("StreamAlarmType_Write")]
        Write = 4,

        [StreamAlarmTypeException(typeof(UnauthorizedAccessMediaException))]
        [StreamAlarmTypeResource("StreamAlarmType_UnauthorizedAccess")]
        UnauthorizedAccess = 5,

        [StreamAlarmTypeException(typeof(UnsupportedVersionMediaException))]
        [StreamAlarmTypeResource("StreamAlarmType_UnsupportedVersion")]
        UnsupportedVersion = 6,

        /// <summary>
        /// A frame's time is out of order or out of range; the stream goes on.
        /// </summary>
        [StreamAlarmTypeException(typeof(TimeMediaException))]
        [StreamAlarmTypeResource("StreamAlarmType_Time")]
        [StreamAlarmTypeWarning]
        Time = 7,

        [StreamAlarmTypeException(typeof(AsfWriteMediaException))]
        [StreamAlarmTypeResource("StreamAlarmType_AsfWrite")]
        AsfWrite = 8
    }
}
