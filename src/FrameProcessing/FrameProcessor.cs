using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Axis.FrameDecoding.DirectXMediaObject;
using Axis.MediaStreaming;

namespace AcsCore.FrameProcessing
{
    /// <summary>
    /// Applies redaction to decoded RGB32 pictures.
    /// </summary>
    public sealed class FrameProcessor : IDisposable
    {
        /// <summary>
        /// The picture layout is taken from the RGB32 media type; the redaction rectangles are
        /// mapped onto the given resolution. A null configuration redacts nothing.
        /// </summary>
        public FrameProcessor(DmoMediaType inputMediaType, Resolution resolution, VideoRedactionConfiguration videoRedactionConfiguration)
        {
            stride = inputMediaType.Width * 4;
            pixels = new byte[stride * inputMediaType.Height];
            areas = new List<Rectangle>();
            foreach (RectangleF rectangle in videoRedactionConfiguration?.Rectangles ?? new RectangleF[0])
            {
                // Rounded outwards, so partly covered pixels are painted too.
                var area = Rectangle.FromLTRB(
                    (int) Math.Floor(rectangle.Left * resolution.Width),
                    (int) Math.Floor(rectangle.Top * resolution.Height),
                    (int) Math.Ceiling(rectangle.Right * resolution.Width),
                    (int) Math.Ceiling(rectangle.Bottom * resolution.Height));
                area.Intersect(new Rectangle(0, 0, inputMediaType.Width, inputMediaType.Height));
                areas.Add(area);
            }
        }

        /// <summary>
        /// Returns the picture with the redaction rectangles painted black; the input buffer is not
        /// changed. The returned buffer belongs to the processor and is reused by the next call.
        /// </summary>
        public IMediaBuffer Process(MediaFrame frame, IMediaBuffer buffer)
        {
            buffer.GetBufferAndLength(out IntPtr data, out uint length);
            Marshal.Copy(data, pixels, 0, Math.Min((int) length, pixels.Length));

            foreach (Rectangle area in areas)
            {
                for (int y = area.Top; y < area.Bottom; y++)
                {
                    for (int x = area.Left; x < area.Right; x++)
                    {
                        int pixel = y * stride + x * 4;
                        pixels[pixel] = 0;
                        pixels[pixel + 1] = 0;
                        pixels[pixel + 2] = 0;
                        pixels[pixel + 3] = 255;
                    }
                }
            }

            outputBuffer.SetData(pixels, pixels.Length);
            return outputBuffer;
        }

        public void Dispose()
        {
            outputBuffer.Dispose();
        }

        private readonly int stride;
        private readonly byte[] pixels;
        private readonly List<Rectangle> areas;
        private readonly MediaBuffer outputBuffer = new MediaBuffer();
    }
}
