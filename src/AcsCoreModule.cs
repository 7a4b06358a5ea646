/*
 * Adds three service registrations to a caller's Autofac container; it does not register an
 * IAxisMediaTypeService.
 */
using AcsCore.MediaFileFormat;
using AcsCore.MediaFileFormat.Private;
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
            // No lifetime is set, so Autofac creates a new instance for each resolve.
            builder.RegisterType<StoredFrameConversionService>().As<IStoredFrameConversionService>();
            builder.RegisterType<MediaFileFormatHandler>().As<IMediaFileFormatHandler>();
            builder.RegisterType<StreamAlarmLogKeyTranslator>().As<ILogKeyTranslator>();
        }
    }
}
