/*
 * Rewrites payloads of frames stored by older media file versions: media type frames get their
 * video types rebuilt with a repaired sequence header, and AacHbr audio loses its leading AU
 * header. The injected service does all parsing and building of media types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat.Private
{
    internal class StoredFrameConversionService : IStoredFrameConversionService
    {
        private readonly IAxisMediaTypeService axisMediaTypeService;

        // AacHbrAuHeader is 4 bytes long in Axis media framework.
        private const int AacHbrAuHeaderLength = 4;

        /// <summary>
        /// Constructor injection
        /// </summary>
        public StoredFrameConversionService(IAxisMediaTypeService axisMediaTypeService)
        {
            this.axisMediaTypeService = axisMediaTypeService;
        }

        public MediaFrame GetRepairedMediaTypeFrame(IReadOnlyList<byte> data)
        {
            var mediaTypes = axisMediaTypeService.GetMediaTypes(data);
            // Materialized so that Except below compares against one fixed set of video types.
            var videoMediaTypes = mediaTypes.Where(t => t.MajorFormat == MajorFormat.Video).ToArray();
            var repairedVideoTypes = videoMediaTypes.Select(t => axisMediaTypeService.GetVideoTypeWithRepairedSequenceHeader(t));
            var nonVideoMediaTypes = mediaTypes.Except(videoMediaTypes);
            // Repaired video types come first and the rest follow, so the original order is not
            // kept; Except also drops duplicate non-video types.
            var allMediaTypes = repairedVideoTypes.Concat(nonVideoMediaTypes).ToArray();
            return axisMediaTypeService.CreateMediaTypeFrame(allMediaTypes);
        }

        public byte[] GetFrameDataWithoutAacHbrAuHeaderBytes(IReadOnlyList<byte> frameData)
        {
            // The input must hold at least 4 bytes, or the array size goes negative and the
            // allocation throws. A 10-byte input gives a 6-byte array copied from index 4 onward.
            var frameDataWithoutAauLength = new byte[frameData.Count - AacHbrAuHeaderLength];
            Array.Copy(frameData.ToArray(), AacHbrAuHeaderLength, frameDataWithoutAauLength, 0, frameDataWithoutAauLength.Length);
            return frameDataWithoutAauLength;
        }
    }
}
