/*
 * Asynchronous contract for writing a container file at a path, fed by a download action that
 * receives a MediaFrame write filter and a cancellation token.
 */
using Axis.MediaStreaming;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AcsCore.Export
{
    public interface IMediaContainerWriter
    {
        Task WriteContainerAsync(
            string filePath,
            Func<IWriteFilter<MediaFrame>, CancellationToken, Task> downloadAction,
            CancellationToken ct);
    }
}
