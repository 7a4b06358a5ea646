using System;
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
        private static ILogKeyTranslator ResolveTranslator()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<AcsCoreModule>();
            return builder.Build().Resolve<ILogKeyTranslator>();
        }

        [Fact]
        public void MediaExceptionMapsToAlarmWhoseLoggedKeyTranslatesToItsMessage()
        {
            var alarmType = new ParseMediaException("bad").GetStreamAlarmType();
            Assert.Equal(StreamAlarmType.Parse, alarmType);
            Assert.True(alarmType.IsExceptionType());

            var keys = alarmType.ToAlarmKeysDictionary();
            Assert.True(ResolveTranslator().TryGetValue(LogKey.StreamAlarmType, keys[LogKey.StreamAlarmType], out var text));
            Assert.Equal("Media data could not be parsed.", text);
        }
    }
}
