/*
 * Filter that returns a DataSpan on each Read call.
 */
using Axis.MediaStreaming;

namespace AcsCore.MediaStreaming
{
    public interface IUnsizedDataSpanReadFilter : IBaseFilter
    {
        DataSpan Read();
    }
}
