// Stand-in for the Axis.FrameDecoding assembly: the frame decoder that wraps the platform's video
// decoders. JPEG is decoded with SixLabors.ImageSharp, H.264 with libopenh264; both into RGB32.
using System;
using System.IO;
using Axis.FrameDecoding.DirectXMediaObject;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Axis.FrameDecoding
{
    /// <summary>
    /// Where a frame decoder puts its decoded pictures.
    /// </summary>
    public enum FrameDecoderOutput
    {
        MediaBuffer = 0
    }

    /// <summary>
    /// Decodes video frames into RGB32 pictures (see <see cref="MediaSubtypes.Rgb32"/>) of the
    /// video type's resolution. A decoded picture stays in the decoder's buffer until the next frame.
    /// </summary>
    public sealed class FrameDecoder : IDisposable
    {
        private static readonly byte[] StartCode = { 0, 0, 0, 1 };

        private readonly IAxisMediaTypeService axisMediaTypeService;
        private readonly MediaBuffer outputBuffer = new MediaBuffer();
        private Configuration jpegConfiguration;
        private OpenH264Decoder h264Decoder;
        private byte[] parameterSets;
        private Resolution resolution;
        private bool hasOutput;
        private DateTime outputTime;

        public FrameDecoder(IAxisMediaTypeService axisMediaTypeService)
        {
            this.axisMediaTypeService = axisMediaTypeService;
        }

        /// <summary>
        /// Prepares the decoder for a JPEG, Motion JPEG or H.264 video type with a resolution.
        /// </summary>
        public void Initialize(AxisMediaType videoType, FrameDecoderOutput output)
        {
            var information = this.axisMediaTypeService.GetVideoInformation(videoType);
            this.resolution = information.Resolution ?? throw new GeneralMediaException("The video type has no resolution.");
            switch (information.VideoEncoding)
            {
                case VideoEncoding.Jpeg:
                case VideoEncoding.Mjpeg:
                    this.jpegConfiguration = Configuration.Default.Clone();
                    break;
                case VideoEncoding.H264:
                    // The SPS and PPS of the type go to the decoder ahead of the first frame.
                    this.parameterSets = ToAnnexB(videoType.CodecData);
                    this.h264Decoder = new OpenH264Decoder();
                    break;
                default:
                    throw new GeneralMediaException($"Decoding {information.VideoEncoding} is not supported.");
            }
        }

        /// <summary>
        /// JPEG decoding then runs on one thread; the H.264 decoder runs on one thread anyway.
        /// </summary>
        public void SetToLowCpuUsage()
        {
            if (this.jpegConfiguration != null)
            {
                this.jpegConfiguration.MaxDegreeOfParallelism = 1;
            }
        }

        public DmoMediaType GetMatchingOutputMediaType(Guid subtype)
        {
            if (subtype != MediaSubtypes.Rgb32)
            {
                throw new GeneralMediaException("The decoder only puts out RGB32.");
            }

            return new DmoMediaType(subtype, (int)this.resolution.Width, (int)this.resolution.Height);
        }

        /// <summary>
        /// Decodes one frame; its picture, if one came out, can then be received with the frame's
        /// start time.
        /// </summary>
        public void ProcessFrame(MediaFrame frame)
        {
            this.hasOutput = false;
            byte[] pixels = this.h264Decoder != null ? this.DecodeH264(frame.GetData()) : this.DecodeJpeg(frame.GetData());
            if (pixels == null)
            {
                return;
            }

            if (pixels.Length != this.resolution.Width * this.resolution.Height * 4)
            {
                throw new GeneralMediaException($"The decoded picture is not {this.resolution}.");
            }

            this.outputBuffer.SetData(pixels, pixels.Length);
            this.outputTime = frame.StartTime;
            this.hasOutput = true;
        }

        public bool TryReceiveBuffer(out IMediaBuffer buffer, out DateTime time)
        {
            buffer = this.hasOutput ? this.outputBuffer : null;
            time = this.hasOutput ? this.outputTime : DateTime.MinValue;
            var received = this.hasOutput;
            this.hasOutput = false;
            return received;
        }

        public void Dispose()
        {
            this.h264Decoder?.Dispose();
            this.h264Decoder = null;
            this.outputBuffer.Dispose();
        }

        private static byte[] ToAnnexB(byte[] lengthPrefixedUnits)
        {
            var stream = new MemoryStream();
            foreach (var unit in NalUnitPrefixService.TryGetNalUnits(lengthPrefixedUnits, NalUnitPrefixFormat.BigEndian32Bit))
            {
                stream.Write(StartCode, 0, StartCode.Length);
                stream.Write(unit.ToByteArray(), 0, unit.Length);
            }

            return stream.ToArray();
        }

        private byte[] DecodeJpeg(byte[] data)
        {
            try
            {
                using (var image = Image.Load<Bgra32>(this.jpegConfiguration, data))
                {
                    var pixels = new byte[image.Width * image.Height * 4];
                    image.CopyPixelDataTo(pixels);
                    return pixels;
                }
            }
            catch (ImageFormatException e)
            {
                throw new GeneralMediaException("The JPEG frame could not be decoded.", e);
            }
        }

        /// <summary>
        /// One frame is one access unit; it is handed over in Annex-B form.
        /// </summary>
        private byte[] DecodeH264(byte[] data)
        {
            var accessUnit = ToAnnexB(data);
            if (this.parameterSets != null)
            {
                var withParameterSets = new byte[this.parameterSets.Length + accessUnit.Length];
                Buffer.BlockCopy(this.parameterSets, 0, withParameterSets, 0, this.parameterSets.Length);
                Buffer.BlockCopy(accessUnit, 0, withParameterSets, this.parameterSets.Length, accessUnit.Length);
                accessUnit = withParameterSets;
                this.parameterSets = null;
            }

            var state = this.h264Decoder.Decode(accessUnit, out I420Picture picture);
            if (picture == null)
            {
                if (state != 0)
                {
                    throw new GeneralMediaException($"The H.264 frame could not be decoded (state {state}).");
                }

                return null;
            }

            return ToRgb32(picture);
        }

        /// <summary>
        /// BT.601 limited-range YUV to RGB.
        /// </summary>
        private static byte[] ToRgb32(I420Picture picture)
        {
            var pixels = new byte[picture.Width * picture.Height * 4];
            for (var y = 0; y < picture.Height; y++)
            {
                for (var x = 0; x < picture.Width; x++)
                {
                    var c = 298 * (picture.Y[y * picture.Width + x] - 16);
                    var chroma = (y / 2) * picture.ChromaWidth + x / 2;
                    var d = picture.U[chroma] - 128;
                    var e = picture.V[chroma] - 128;
                    var pixel = (y * picture.Width + x) * 4;
                    pixels[pixel] = Clip((c + 516 * d + 128) >> 8);
                    pixels[pixel + 1] = Clip((c - 100 * d - 208 * e + 128) >> 8);
                    pixels[pixel + 2] = Clip((c + 409 * e + 128) >> 8);
                    pixels[pixel + 3] = 255;
                }
            }

            return pixels;
        }

        private static byte Clip(int value) => (byte)Math.Max(0, Math.Min(255, value));
    }
}
