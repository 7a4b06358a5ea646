/*
 * Internal conversions on stored frame bytes: rebuilding a MediaType frame and removing AAC HBR AU
 * header bytes from frame data.
 */
using System.Collections.Generic;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat.Private
{
    internal interface IStoredFrameConversionService
    {
        MediaFrame GetRepairedMediaTypeFrame(IReadOnlyList<byte> data);
        byte[] GetFrameDataWithoutAacHbrAuHeaderBytes(IReadOnlyList<byte> frameData);
    }
}
