// Stand-in for the Axis.MediaStreaming assembly: the media type service. A MediaType frame's data
// is this stand-in's own plain serialization of a list of AxisMediaTypes (see Serialize).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Axis.MediaStreaming.Codecs.H264;

namespace Axis.MediaStreaming
{
    public interface IAxisMediaTypeService
    {
        IReadOnlyList<AxisMediaType> GetMediaTypes(IReadOnlyList<byte> data);

        IReadOnlyList<AxisMediaType> GetMediaTypes(MediaFrame mediaTypeFrame);

        MediaFrame CreateMediaTypeFrame(params AxisMediaType[] mediaTypes);

        AxisMediaType GetVideoTypeWithRepairedSequenceHeader(AxisMediaType videoType);

        AxisMediaType TryGetVideoType(IReadOnlyList<AxisMediaType> mediaTypes);

        AxisMediaType TryGetAudioType(IReadOnlyList<AxisMediaType> mediaTypes);

        VideoInformation GetVideoInformation(AxisMediaType videoType);

        VideoInformation TryGetVideoInformation(IReadOnlyList<AxisMediaType> mediaTypes);

        AudioInformation TryGetAudioInformation(IReadOnlyList<AxisMediaType> mediaTypes);

        AxisMediaType CreateMjpegVideoTypeWithPictureAspectRatio(
            Resolution resolution, AspectRatio pictureAspectRatio, double? frameRate);

        AxisMediaType CreateH264VideoType(
            IReadOnlyList<DataSpan> parameterSets,
            double? frameRate,
            DirectShowMediaSubtype subtype,
            AspectRatio pictureAspectRatio);
    }

    public class AxisMediaTypeService : IAxisMediaTypeService
    {
        private const uint FormatMarker = 0x4D545950; // "MTYP"

        public IReadOnlyList<AxisMediaType> GetMediaTypes(MediaFrame mediaTypeFrame)
        {
            if (mediaTypeFrame == null || mediaTypeFrame.MajorFormat != MajorFormat.MediaType)
            {
                throw new ArgumentException("A MediaType frame is required.", nameof(mediaTypeFrame));
            }

            return this.GetMediaTypes(mediaTypeFrame.GetData());
        }

        /// <summary>
        /// Layout, little-endian: marker "MTYP", count; per type: major format, video encoding, audio
        /// encoding, subtype, width, height (uint32 each, 0 when unknown), frame rate (double, NaN
        /// when unknown), aspect numerator and denominator (uint32), codec data length and bytes.
        /// </summary>
        public IReadOnlyList<AxisMediaType> GetMediaTypes(IReadOnlyList<byte> data)
        {
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data as byte[] ?? data.ToArray())))
                {
                    if (reader.ReadUInt32() != FormatMarker)
                    {
                        throw new MediaExceptions.ParseMediaException("Not a media type list.");
                    }

                    var count = reader.ReadInt32();
                    var types = new List<AxisMediaType>();
                    for (var i = 0; i < count; i++)
                    {
                        var majorFormat = (MajorFormat)reader.ReadUInt32();
                        var videoEncoding = (VideoEncoding)reader.ReadUInt32();
                        var audioEncoding = (AudioEncoding)reader.ReadUInt32();
                        var subtype = (DirectShowMediaSubtype)reader.ReadUInt32();
                        var width = reader.ReadUInt32();
                        var height = reader.ReadUInt32();
                        var frameRate = reader.ReadDouble();
                        var numerator = reader.ReadUInt32();
                        var denominator = reader.ReadUInt32();
                        var codecData = reader.ReadBytes(reader.ReadInt32());
                        types.Add(new AxisMediaType(
                            majorFormat,
                            videoEncoding,
                            audioEncoding,
                            subtype,
                            width == 0 && height == 0 ? null : new Resolution(width, height),
                            double.IsNaN(frameRate) ? (double?)null : frameRate,
                            denominator == 0 ? null : new AspectRatio(numerator, denominator),
                            codecData));
                    }

                    return types;
                }
            }
            catch (Exception e) when (e is IOException || e is ArgumentException)
            {
                throw new MediaExceptions.ParseMediaException("Could not read media types.", e);
            }
        }

        public MediaFrame CreateMediaTypeFrame(params AxisMediaType[] mediaTypes)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(FormatMarker);
                writer.Write(mediaTypes.Length);
                foreach (var type in mediaTypes)
                {
                    writer.Write((uint)type.MajorFormat);
                    writer.Write((uint)type.VideoEncoding);
                    writer.Write((uint)type.AudioEncoding);
                    writer.Write((uint)type.Subtype);
                    writer.Write(type.Resolution?.Width ?? 0);
                    writer.Write(type.Resolution?.Height ?? 0);
                    writer.Write(type.FrameRate ?? double.NaN);
                    writer.Write(type.PictureAspectRatio?.Numerator ?? 0);
                    writer.Write(type.PictureAspectRatio?.Denominator ?? 0);
                    writer.Write(type.CodecData.Length);
                    writer.Write(type.CodecData);
                }
            }

            return new MediaFrame(MajorFormat.MediaType, true, false, DateTime.MinValue, stream.ToArray());
        }

        /// <summary>
        /// An H.264 type gets its sequence header rebuilt: SPS units, then PPS units, each once,
        /// other units dropped, and the resolution read again from the SPS. Other types come back
        /// unchanged.
        /// </summary>
        public AxisMediaType GetVideoTypeWithRepairedSequenceHeader(AxisMediaType videoType)
        {
            if (videoType.MajorFormat != MajorFormat.Video || videoType.VideoEncoding != VideoEncoding.H264)
            {
                return videoType;
            }

            var units = NalUnitPrefixService.TryGetNalUnits(videoType.CodecData, NalUnitPrefixFormat.BigEndian32Bit);
            return this.CreateH264VideoType(units, videoType.FrameRate, videoType.Subtype, videoType.PictureAspectRatio);
        }

        public AxisMediaType TryGetVideoType(IReadOnlyList<AxisMediaType> mediaTypes) =>
            mediaTypes.FirstOrDefault(t => t.MajorFormat == MajorFormat.Video);

        public AxisMediaType TryGetAudioType(IReadOnlyList<AxisMediaType> mediaTypes) =>
            mediaTypes.FirstOrDefault(t => t.MajorFormat == MajorFormat.Audio);

        public VideoInformation GetVideoInformation(AxisMediaType videoType)
        {
            if (videoType == null || videoType.MajorFormat != MajorFormat.Video)
            {
                throw new ArgumentException("A video type is required.", nameof(videoType));
            }

            return new VideoInformation(
                videoType.VideoEncoding,
                videoType.Subtype,
                videoType.Resolution,
                videoType.FrameRate,
                videoType.PictureAspectRatio);
        }

        public VideoInformation TryGetVideoInformation(IReadOnlyList<AxisMediaType> mediaTypes)
        {
            var videoType = this.TryGetVideoType(mediaTypes);
            return videoType == null ? null : this.GetVideoInformation(videoType);
        }

        public AudioInformation TryGetAudioInformation(IReadOnlyList<AxisMediaType> mediaTypes)
        {
            var audioType = this.TryGetAudioType(mediaTypes);
            return audioType == null ? null : new AudioInformation(audioType.AudioEncoding);
        }

        public AxisMediaType CreateMjpegVideoTypeWithPictureAspectRatio(
            Resolution resolution, AspectRatio pictureAspectRatio, double? frameRate)
        {
            return new AxisMediaType(
                MajorFormat.Video,
                VideoEncoding.Mjpeg,
                AudioEncoding.None,
                DirectShowMediaSubtype.JPEG,
                resolution,
                frameRate,
                pictureAspectRatio);
        }

        public AxisMediaType CreateH264VideoType(
            IReadOnlyList<DataSpan> parameterSets,
            double? frameRate,
            DirectShowMediaSubtype subtype,
            AspectRatio pictureAspectRatio)
        {
            var sequenceParameterSets = Distinct(parameterSets, H264NalUnitType.SeqParameterSet);
            var pictureParameterSets = Distinct(parameterSets, H264NalUnitType.PicParameterSet);
            if (sequenceParameterSets.Count == 0)
            {
                throw new MediaExceptions.ParseMediaException("An H.264 type needs a sequence parameter set.");
            }

            var codecData = new MemoryStream();
            foreach (var unit in sequenceParameterSets.Concat(pictureParameterSets))
            {
                codecData.Write(new[] { (byte)(unit.Length >> 24), (byte)(unit.Length >> 16), (byte)(unit.Length >> 8), (byte)unit.Length }, 0, 4);
                codecData.Write(unit, 0, unit.Length);
            }

            return new AxisMediaType(
                MajorFormat.Video,
                VideoEncoding.H264,
                AudioEncoding.None,
                subtype,
                H264SequenceParameterSet.ReadResolution(sequenceParameterSets[0]),
                frameRate,
                pictureAspectRatio,
                codecData.ToArray());
        }

        private static List<byte[]> Distinct(IReadOnlyList<DataSpan> units, H264NalUnitType type)
        {
            var result = new List<byte[]>();
            foreach (var unit in units.Where(u => u.Length > 0 && H264NalUnitUtility.GetNalUnitTypeFromNalUnitHeader(u[0u]) == type))
            {
                var bytes = unit.ToByteArray();
                if (!result.Any(r => r.SequenceEqual(bytes)))
                {
                    result.Add(bytes);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Reads the picture size from an H.264 sequence parameter set (ITU-T H.264, 7.3.2.1.1).
    /// </summary>
    internal class H264SequenceParameterSet
    {
        private static readonly int[] HighProfiles = { 100, 110, 122, 244, 44, 83, 86, 118, 128, 138, 139, 134, 135 };

        private readonly byte[] rbsp;
        private int bitPosition;

        private H264SequenceParameterSet(byte[] nalUnit)
        {
            // Drops the emulation prevention bytes (00 00 03) and the NAL header byte.
            var bytes = new List<byte>();
            var zeros = 0;
            for (var i = 1; i < nalUnit.Length; i++)
            {
                if (zeros >= 2 && nalUnit[i] == 3)
                {
                    zeros = 0;
                    continue;
                }

                zeros = nalUnit[i] == 0 ? zeros + 1 : 0;
                bytes.Add(nalUnit[i]);
            }

            this.rbsp = bytes.ToArray();
        }

        public static Resolution ReadResolution(byte[] nalUnit)
        {
            try
            {
                return new H264SequenceParameterSet(nalUnit).ReadResolution();
            }
            catch (IndexOutOfRangeException e)
            {
                throw new MediaExceptions.ParseMediaException("The sequence parameter set is truncated.", e);
            }
        }

        private Resolution ReadResolution()
        {
            var profileIdc = this.ReadBits(8);
            this.ReadBits(16); // constraint flags and level
            this.ReadUnsignedExpGolomb(); // seq_parameter_set_id
            var chromaFormatIdc = 1;
            var separateColourPlane = 0;
            if (HighProfiles.Contains(profileIdc))
            {
                chromaFormatIdc = this.ReadUnsignedExpGolomb();
                if (chromaFormatIdc == 3)
                {
                    separateColourPlane = this.ReadBits(1);
                }

                this.ReadUnsignedExpGolomb(); // bit_depth_luma_minus8
                this.ReadUnsignedExpGolomb(); // bit_depth_chroma_minus8
                this.ReadBits(1); // qpprime_y_zero_transform_bypass_flag
                if (this.ReadBits(1) == 1)
                {
                    this.SkipScalingLists(chromaFormatIdc != 3 ? 8 : 12);
                }
            }

            this.ReadUnsignedExpGolomb(); // log2_max_frame_num_minus4
            var picOrderCntType = this.ReadUnsignedExpGolomb();
            if (picOrderCntType == 0)
            {
                this.ReadUnsignedExpGolomb();
            }
            else if (picOrderCntType == 1)
            {
                this.ReadBits(1);
                this.ReadUnsignedExpGolomb();
                this.ReadUnsignedExpGolomb();
                var cycle = this.ReadUnsignedExpGolomb();
                for (var i = 0; i < cycle; i++)
                {
                    this.ReadUnsignedExpGolomb();
                }
            }

            this.ReadUnsignedExpGolomb(); // max_num_ref_frames
            this.ReadBits(1); // gaps_in_frame_num_value_allowed_flag
            var widthInMbs = this.ReadUnsignedExpGolomb() + 1;
            var heightInMapUnits = this.ReadUnsignedExpGolomb() + 1;
            var frameMbsOnly = this.ReadBits(1);
            if (frameMbsOnly == 0)
            {
                this.ReadBits(1); // mb_adaptive_frame_field_flag
            }

            this.ReadBits(1); // direct_8x8_inference_flag
            int left = 0, right = 0, top = 0, bottom = 0;
            if (this.ReadBits(1) == 1)
            {
                left = this.ReadUnsignedExpGolomb();
                right = this.ReadUnsignedExpGolomb();
                top = this.ReadUnsignedExpGolomb();
                bottom = this.ReadUnsignedExpGolomb();
            }

            var arrayType = separateColourPlane == 1 ? 0 : chromaFormatIdc;
            var cropUnitX = arrayType == 0 ? 1 : (arrayType == 3 ? 1 : 2);
            var cropUnitY = (arrayType == 0 ? 1 : (arrayType == 1 ? 2 : 1)) * (2 - frameMbsOnly);
            var width = widthInMbs * 16 - cropUnitX * (left + right);
            var height = (2 - frameMbsOnly) * heightInMapUnits * 16 - cropUnitY * (top + bottom);
            return new Resolution((uint)width, (uint)height);
        }

        private void SkipScalingLists(int count)
        {
            for (var i = 0; i < count; i++)
            {
                if (this.ReadBits(1) == 0)
                {
                    continue;
                }

                var size = i < 6 ? 16 : 64;
                int lastScale = 8, nextScale = 8;
                for (var j = 0; j < size && nextScale != 0; j++)
                {
                    var delta = this.ReadSignedExpGolomb();
                    nextScale = (lastScale + delta + 256) % 256;
                    lastScale = nextScale == 0 ? lastScale : nextScale;
                }
            }
        }

        private int ReadBits(int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++)
            {
                var bit = (this.rbsp[this.bitPosition >> 3] >> (7 - (this.bitPosition & 7))) & 1;
                value = (value << 1) | bit;
                this.bitPosition++;
            }

            return value;
        }

        private int ReadUnsignedExpGolomb()
        {
            var leadingZeros = 0;
            while (this.ReadBits(1) == 0)
            {
                leadingZeros++;
            }

            return (1 << leadingZeros) - 1 + this.ReadBits(leadingZeros);
        }

        private int ReadSignedExpGolomb()
        {
            var code = this.ReadUnsignedExpGolomb();
            return (code & 1) == 1 ? (code + 1) / 2 : -(code / 2);
        }
    }
}
