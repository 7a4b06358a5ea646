/*
 * Checks how media exceptions map to StreamAlarmType values and how the log key translator turns
 * alarm key values into text. The translator comes from a container configured like the one in
 * RecordingTestSupport. One test uses reflection to require an exception alarm with a message for
 * every MediaException subclass in that exception's assembly. Others cover the None alarm, an
 * undefined value, the rule that only exact exception types map, and a table of translator inputs.
 */
using System;
using System.Linq;
using AcsCore.MediaStreaming.Alarms;
using Autofac;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using LogTranslation;
using WindowsClientApi.Common.LogHandling.Dtos;
using Xunit;

namespace AcsCore.Tests
{
    public class StreamAlarmTests
    {
        /// <summary>
        /// This builds a new container on every call, so no state is shared between tests.
        /// </summary>
        private static ILogKeyTranslator ResolveTranslator()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<AcsCoreModule>();
            builder.RegisterType<AxisMediaTypeService>().As<IAxisMediaTypeService>();
            return builder.Build().Resolve<ILogKeyTranslator>();
        }

        [Fact]
        public void MediaExceptionMapsToAlarmWhoseLoggedKeyTranslatesToItsMessage()
        {
            var alarmType = new ParseMediaException("bad").GetStreamAlarmType();
            Assert.Equal(StreamAlarmType.Parse, alarmType);
            Assert.True(alarmType.IsExceptionType());

            // The dictionary holds the logged form of the alarm, and that value is fed straight
            // back to the translator.
            var keys = alarmType.ToAlarmKeysDictionary();
            Assert.True(ResolveTranslator().TryGetValue(LogKey.StreamAlarmType, keys[LogKey.StreamAlarmType], out var text));
            Assert.Equal("Media data could not be parsed.", text);
        }

        [Fact]
        public void EveryMediaExceptionTypeHasAnExceptionAlarmWithAMessage()
        {
            // IsSubclassOf excludes MediaException itself, so only derived types are checked.
            var exceptionTypes = typeof(MediaException).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(MediaException))).ToList();
            // This stops the loop below from passing without checking anything if no subclasses
            // were found.
            Assert.NotEmpty(exceptionTypes);
            foreach (var exceptionType in exceptionTypes)
            {
                var alarmType = StreamAlarmTypeExtensions.GetStreamAlarmType(exceptionType);
                Assert.True(alarmType.IsExceptionType());
                Assert.NotEmpty(alarmType.GetAlarmTypeExtendedMessage());
            }

            Assert.True(StreamAlarmType.Time.IsWarningType());
            Assert.False(StreamAlarmType.Parse.IsWarningType());
        }

        [Fact]
        public void AlarmsWithoutAnExceptionOrFieldHaveNoMessage()
        {
            Assert.False(StreamAlarmType.None.IsExceptionType());
            Assert.True(StreamAlarmType.None.AlwaysIgnoreSendAlarm());
            Assert.Equal(string.Empty, StreamAlarmType.None.GetAlarmTypeExtendedMessage());
            // C# allows casting 99 to the enum even though no member has that value.
            Assert.Equal(string.Empty, ((StreamAlarmType)99).GetAlarmTypeExtendedMessage());
        }

        /// <summary>
        /// Both the base type and a subclass of ParseMediaException throw, so the lookup matches
        /// the exact type and ignores inheritance.
        /// </summary>
        [Theory]
        [InlineData(typeof(MediaException))]
        [InlineData(typeof(DerivedParseMediaException))]
        public void OnlyExactExceptionTypesMapToAlarms(Type exceptionType)
        {
            Assert.Throws<ArgumentException>(() => StreamAlarmTypeExtensions.GetStreamAlarmType(exceptionType));
        }

        /// <summary>
        /// Buffer types are numeric strings, and "1" translates to "Unknown"; an alarm type of "0"
        /// succeeds with empty text, while "99", the name "Parse" and an empty string all fail and
        /// leave null.
        /// </summary>
        [Theory]
        [InlineData(LogKey.StreamAlarmBufferType, "2", "Audio")]
        [InlineData(LogKey.StreamAlarmBufferType, "5", "Metadata")]
        [InlineData(LogKey.StreamAlarmBufferType, "1", "Unknown")]
        [InlineData(LogKey.StreamAlarmType, "0", "")]
        [InlineData(LogKey.StreamAlarmType, "99", null)]
        [InlineData(LogKey.StreamAlarmType, "Parse", null)]
        [InlineData(LogKey.StreamAlarmBufferType, "", null)]
        public void TranslatorTurnsKeyValuesIntoText(LogKey key, string value, string expected)
        {
            // A null expected value means TryGetValue must return false.
            Assert.Equal(expected != null, ResolveTranslator().TryGetValue(key, value, out var text));
            Assert.Equal(expected, text);
        }

        /// <summary>
        /// It is nested in this test assembly, so the reflection scan of MediaException's assembly
        /// never finds it.
        /// </summary>
        private class DerivedParseMediaException : ParseMediaException
        {
            public DerivedParseMediaException()
                : base("derived")
            {
            }
        }
    }
}
