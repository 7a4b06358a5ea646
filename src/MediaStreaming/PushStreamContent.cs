/*
 * HttpContent whose body is written by a caller-supplied delegate straight into the outgoing
 * stream, with no length known in advance.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Axis.Core.Logging;

namespace AcsCore.MediaStreaming
{
    public class PushStreamContent : HttpContent
    {
        private readonly Func<Stream, Task> serializeToStreamAsync;

        public PushStreamContent(Func<Stream, Task> serializeToStreamAsync)
        {
            this.serializeToStreamAsync = serializeToStreamAsync;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            Log.Debug("Begin serialize to stream");

            try
            {
                await serializeToStreamAsync(stream);
            }
            catch (OperationCanceledException)
            {
                Log.Debug("Stream task canceled");
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                // Other non-fatal exceptions are logged and rethrown; fatal ones bypass this
                // filter.
                Log.Debug(ex);
                throw;
            }
            finally
            {
                Log.Debug("Ended serialize to stream");
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // Reports the length as unknown, so no Content-Length is computed from this content.
            length = -1;
            return false;
        }
    }
}
