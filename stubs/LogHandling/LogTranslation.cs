// Stand-in for the LogTranslation and WindowsClientApi.Common.LogHandling.Dtos assemblies:
// log keys and the translators that turn a logged key value into text.
namespace WindowsClientApi.Common.LogHandling.Dtos
{
    public enum LogKey
    {
        StreamAlarmType = 0,
        StreamAlarmBufferType = 1
    }
}

namespace LogTranslation
{
    using WindowsClientApi.Common.LogHandling.Dtos;

    public interface ILogKeyTranslator
    {
        bool TryGetValue(LogKey key, string value, out string description);
    }
}
