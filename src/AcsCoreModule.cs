using AcsCore.MediaStreaming.Alarms.Translation;
using Autofac;
using LogTranslation;

namespace AcsCore
{
    /// <summary>
    /// Registers the library's internal services for a caller's Autofac container.
    /// </summary>
    public class AcsCoreModule : Module
    {
        /// <inheritdoc />
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<StreamAlarmLogKeyTranslator>().As<ILogKeyTranslator>();
        }
    }
}
