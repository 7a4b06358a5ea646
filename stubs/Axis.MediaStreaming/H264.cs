// Stand-in for the Axis.MediaStreaming assembly: H.264 NAL unit helpers.
using System.Collections.Generic;

namespace Axis.MediaStreaming
{
    public enum NalUnitPrefixFormat
    {
        /// <summary>
        /// Each NAL unit stands behind its length as a 4-byte big-endian number.
        /// </summary>
        BigEndian32Bit = 0
    }

    public static class NalUnitPrefixService
    {
        /// <summary>
        /// Splits length-prefixed NAL units; stops at the first length that runs past the data.
        /// </summary>
        public static IReadOnlyList<DataSpan> TryGetNalUnits(byte[] data, NalUnitPrefixFormat format)
        {
            var units = new List<DataSpan>();
            var position = 0;
            while (position + 4 <= data.Length)
            {
                var length = (data[position] << 24) | (data[position + 1] << 16) | (data[position + 2] << 8) | data[position + 3];
                position += 4;
                if (length <= 0 || length > data.Length - position)
                {
                    break;
                }

                units.Add(new DataSpan(data, position, length));
                position += length;
            }

            return units;
        }
    }
}

namespace Axis.MediaStreaming.Codecs.H264
{
    public enum H264NalUnitType
    {
        Unspecified = 0,
        NonIdrSlice = 1,
        SliceDataPartitionA = 2,
        SliceDataPartitionB = 3,
        SliceDataPartitionC = 4,
        IdrSlice = 5,
        Sei = 6,
        SeqParameterSet = 7,
        PicParameterSet = 8,
        AccessUnitDelimiter = 9,
        EndOfSequence = 10,
        EndOfStream = 11,
        FillerData = 12
    }

    public static class H264NalUnitUtility
    {
        /// <summary>
        /// The type is the low five bits of a NAL unit's first byte.
        /// </summary>
        public static H264NalUnitType GetNalUnitTypeFromNalUnitHeader(byte header) => (H264NalUnitType)(header & 0x1F);
    }
}
