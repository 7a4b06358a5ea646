using System;
using System.IO;
using System.Runtime.InteropServices;
using Axis.Core.Extensions;
using Axis.FrameDecoding.DirectXMediaObject;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace AcsCore.FrameEncoding
{
    /// <summary>
    /// Encodes RGB32 pictures as JPEG images (Motion JPEG) or as H.264 frames.
    /// </summary>
    public sealed class FrameEncoder : IDisposable
    {
        /// <summary>
        /// The picture size is taken from the RGB32 media type; the output subtype is
        /// <see cref="MediaSubtypes.MJPEG"/> or <see cref="MediaSubtypes.H264"/>.
        /// </summary>
        public FrameEncoder(DmoMediaType inputMediaType, Guid outputMediaSubtype)
        {
            width = inputMediaType.Width;
            height = inputMediaType.Height;
            pixels = new byte[width * height * 4];
            if (outputMediaSubtype == MediaSubtypes.H264)
                h264Encoder = new OpenH264Encoder(width, height, MaxFrameRate);
            else if (outputMediaSubtype != MediaSubtypes.MJPEG)
                throw new GeneralMediaException($"Encoding to subtype {outputMediaSubtype} is not supported.");
        }

        /// <summary>
        /// Returns one encoded frame: a JPEG image, or H.264 NAL units each behind its length as a
        /// 4-byte big-endian number, the first frame with SPS and PPS. An H.264 frame that the
        /// encoder skipped is empty. The returned buffer belongs to the encoder and is reused by
        /// the next call.
        /// </summary>
        public IMediaBuffer Encode(MediaFrame frame, IMediaBuffer buffer)
        {
            buffer.GetBufferAndLength(out IntPtr data, out uint length);
            Marshal.Copy(data, pixels, 0, Math.Min((int) length, pixels.Length));

            var encoded = new MemoryStream();
            if (h264Encoder != null)
            {
                long timeStamp = frame.StartTime.Ticks / TimeSpan.TicksPerMillisecond;
                foreach (byte[] unit in h264Encoder.Encode(ToI420(), timeStamp))
                {
                    encoded.Write(unit.Length.ToBigEndianBytes(), 0, 4);
                    encoded.Write(unit, 0, unit.Length);
                }
            }
            else
            {
                using (var image = Image.LoadPixelData<Bgra32>(pixels, width, height))
                {
                    image.SaveAsJpeg(encoded);
                }
            }

            outputBuffer.SetData(encoded.GetBuffer(), (int) encoded.Length);
            return outputBuffer;
        }

        public void Dispose()
        {
            h264Encoder?.Dispose();
            outputBuffer.Dispose();
        }

        /// <summary>
        /// BT.601 limited-range RGB to YUV; each chroma sample is the mean of its 2x2 pixels.
        /// </summary>
        private I420Picture ToI420()
        {
            var picture = new I420Picture(width, height);
            var u = new int[picture.U.Length];
            var v = new int[picture.V.Length];
            var count = new int[picture.U.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int pixel = (y * width + x) * 4;
                    int b = pixels[pixel], g = pixels[pixel + 1], r = pixels[pixel + 2];
                    picture.Y[y * width + x] = (byte) (((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                    int chroma = y / 2 * picture.ChromaWidth + x / 2;
                    u[chroma] += ((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128;
                    v[chroma] += ((112 * r - 94 * g - 18 * b + 128) >> 8) + 128;
                    count[chroma]++;
                }
            }

            for (int i = 0; i < count.Length; i++)
            {
                picture.U[i] = (byte) (u[i] / count[i]);
                picture.V[i] = (byte) (v[i] / count[i]);
            }

            return picture;
        }

        private const float MaxFrameRate = 30;

        private readonly int width;
        private readonly int height;
        private readonly byte[] pixels;
        private readonly OpenH264Encoder h264Encoder;
        private readonly MediaBuffer outputBuffer = new MediaBuffer();
    }
}
