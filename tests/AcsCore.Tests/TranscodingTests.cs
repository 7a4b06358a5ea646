/*
 * Drives MediaFrameTranscodingFilter from end to end. Run builds a filter from a JSON
 * configuration that names a target video encoding and redacts the top left quarter, feeds it
 * frames and returns what comes out. MjpegStream makes a media type header followed by identical
 * solid orange JPEG frames. AssertRedacted checks BGRA pixels against black in the redacted area
 * and orange elsewhere, within a tolerance. The tests cover MJPEG kept as MJPEG, MJPEG to H264
 * decoded back with FrameDecoder, H264 back to MJPEG from a start time, audio handling,
 * pass-through with no configuration and logged failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AcsCore.Transcoding;
using Axis.FrameDecoding;
using Axis.FrameDecoding.DirectXMediaObject;
using Axis.MediaStreaming;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace AcsCore.Tests
{
    public class TranscodingTests
    {
        private static readonly AxisMediaTypeService Service = new AxisMediaTypeService();
        private static readonly DateTime T0 = new DateTime(2024, 1, 1);
        private static readonly AxisMediaType Audio = new AxisMediaType(MajorFormat.Audio, audioEncoding: AudioEncoding.G711);

        private class Collector : IWriteFilter<MediaFrame>
        {
            public readonly List<MediaFrame> Frames = new List<MediaFrame>();
            public void Start() { }
            public void Stop() { }
            public void Write(MediaFrame frame) => Frames.Add(frame);
            public FilterInfo GetFilterInfo() => new FilterInfo("collector", 0);
        }

        // Writes the frames through a filter that redacts the top left quarter (no configuration
        // when format is null) and returns what came out.
        private static List<MediaFrame> Run(IEnumerable<MediaFrame> frames, string format, DateTime start = default(DateTime))
        {
            // Json.NET accepts the single-quoted JSON; the rectangle's sizes are fractions of the
            // frame, so 0.5 by 0.5 from 0,0 covers 32x24 pixels of a 64x48 frame.
            var configuration = format == null ? null : JsonConvert.DeserializeObject<TranscodingConfiguration>(
                "{'VideoEncodingFormat':'" + format + "','VideoRedactionConfiguration':{'Rectangles':[{'X':0,'Y':0,'Width':0.5,'Height':0.5}]}}");
            var collector = new Collector();
            // The default start, DateTime.MinValue, is no later than any frame, so no frame falls
            // before it.
            var filter = new MediaFrameTranscodingFilter(Service, start, configuration) { Output = collector };
            filter.Start();
            foreach (var frame in frames)
                filter.Write(frame);
            // Stop runs before the collector is read.
            filter.Stop();
            return collector.Frames;
        }

        // A header with MJPEG video and audio, then 64x48 orange JPEG frames 40 ms apart.
        private static List<MediaFrame> MjpegStream(int count)
        {
            var stream = new MemoryStream();
            // ImageSharp's Bgra32 constructor takes red, green, blue, alpha, so the stored bytes
            // are 30, 160, 220, 255, the order AssertRedacted expects.
            using (var image = new Image<Bgra32>(64, 48, new Bgra32(220, 160, 30, 255)))
                image.SaveAsJpeg(stream);
            var videoType = Service.CreateMjpegVideoTypeWithPictureAspectRatio(new Resolution(64, 48), new AspectRatio(4, 3), 25);
            // Every video frame carries the same JPEG bytes and is a sync point, at 0, 40, 80 ms
            // and so on after T0.
            return new[] { Service.CreateMediaTypeFrame(videoType, Audio) }.Concat(Enumerable.Range(0, count)
                .Select(i => new MediaFrame(MajorFormat.Video, true, false, T0.AddMilliseconds(40 * i), stream.ToArray()))).ToList();
        }

        // The top left quarter black, the rest orange, allowing for lossy coding.
        private static void AssertRedacted(byte[] bgra)
        {
            // 64 * 48 pixels at 4 bytes each is 12288 bytes.
            Assert.Equal(64 * 48 * 4, bgra.Length);
            for (var i = 0; i < bgra.Length; i++)
            {
                // A row is 64 * 4 = 256 bytes, so i = 1030 is pixel 257: x = 1, y = 4, channel 2
                // (red).
                int x = i / 4 % 64, y = i / 256, channel = i % 4;
                // Alpha must stay 255; pixels with x < 32 and y < 24 must be black, and all others
                // the source orange.
                var expected = channel == 3 ? 255 : x < 32 && y < 24 ? 0 : new[] { 30, 160, 220 }[channel];
                // The ±24 tolerance absorbs JPEG and H264 coding error.
                Assert.InRange(bgra[i], expected - 24, expected + 24);
            }
        }

        private static void AssertRedactedJpeg(MediaFrame frame)
        {
            using (var image = Image.Load<Bgra32>(frame.GetData()))
            {
                var pixels = new byte[image.Width * image.Height * 4];
                image.CopyPixelDataTo(pixels);
                AssertRedacted(pixels);
            }
        }

        [Fact]
        public void MjpegStaysMjpegWithKeyFramesAndTheRectangleRedacted()
        {
            var input = MjpegStream(3);
            var output = Run(input, "Automatic");
            // The header is a new frame instance but describes the same types, so the video stays
            // MJPEG.
            Assert.NotSame(input[0], output[0]);
            Assert.Equal(Service.GetMediaTypes(input[0]), Service.GetMediaTypes(output[0]));
            // One header plus the three video frames.
            Assert.Equal(4, output.Count);
            Assert.All(output.Skip(1), frame => Assert.True(frame.IsSyncPoint));
            output.Skip(1).ToList().ForEach(AssertRedactedJpeg);
        }

        [Fact]
        public void MjpegBecomesH264DescribedByTheEncodersParameterSets()
        {
            var output = Run(MjpegStream(3), "H264");
            var types = Service.GetMediaTypes(output[0]);
            Assert.Equal(VideoEncoding.H264, types[0].VideoEncoding);
            Assert.Equal(new Resolution(64, 48), types[0].Resolution);
            // The codec data holds NAL units with 4-byte big-endian length prefixes; the low five
            // bits of each unit's first byte are its H.264 type, and 7 and 8 are the sequence and
            // picture parameter sets.
            Assert.Equal(new[] { 7, 8 }, NalUnitPrefixService.TryGetNalUnits(types[0].CodecData, NalUnitPrefixFormat.BigEndian32Bit).Select(u => u[0] & 31));
            Assert.Equal(Audio, types[1]);
            // Only the first video frame is a key frame; the two after it depend on earlier
            // frames.
            Assert.Equal(new[] { true, false, false }, output.Skip(1).Select(f => f.IsSyncPoint));
            using (var decoder = new FrameDecoder(Service))
            {
                decoder.Initialize(types[0], FrameDecoderOutput.MediaBuffer);
                foreach (var frame in output.Skip(1))
                {
                    decoder.ProcessFrame(frame);
                    // Each frame must yield a decoded buffer as soon as it is processed; the
                    // buffer is then checked as BGRA pixels.
                    Assert.True(decoder.TryReceiveBuffer(out IMediaBuffer buffer, out _));
                    buffer.GetBufferAndLength(out IntPtr data, out uint length);
                    var pixels = new byte[length];
                    Marshal.Copy(data, pixels, 0, pixels.Length);
                    AssertRedacted(pixels);
                }
            }
        }

        // The frames at 80 and 120 ms are P frames: they decode only because the earlier frames did.
        [Fact]
        public void H264BecomesMjpegFromTheStartTimeOn()
        {
            // Four MJPEG frames become H264, then go back to MJPEG with the start at 80 ms, so
            // only the frames at 80 and 120 ms come out.
            var output = Run(Run(MjpegStream(4), "H264"), "Mjpeg", T0.AddMilliseconds(80));
            Assert.Equal(VideoEncoding.Mjpeg, Service.GetMediaTypes(output[0])[0].VideoEncoding);
            Assert.Equal(new[] { T0.AddMilliseconds(80), T0.AddMilliseconds(120) }, output.Skip(1).Select(f => f.StartTime));
            output.Skip(1).ToList().ForEach(AssertRedactedJpeg);
        }

        [Fact]
        public void AutomaticKeepsH264AsH264()
        {
            // Automatic keeps the incoming encoding, so H264 input stays H264.
            var output = Run(Run(MjpegStream(1), "H264"), "Automatic");
            Assert.Equal(VideoEncoding.H264, Service.GetMediaTypes(output[0])[0].VideoEncoding);
        }

        [Fact]
        public void AudioBeforeTheNewHeaderIsDroppedAndAfterItPassedOn()
        {
            var input = MjpegStream(1);
            var audio = new MediaFrame(MajorFormat.Audio, true, false, T0, new byte[] { 1 });
            // Audio before the header is dropped, and the string shows that only the rebuilt
            // header, the video frame and the later audio frame came out.
            var output = Run(new[] { input[0], audio, input[1], audio }, "Mjpeg");
            Assert.Equal("MediaType Video Audio", string.Join(" ", output.Select(f => f.MajorFormat)));
            // The audio after the header is forwarded as the same instance.
            Assert.Same(audio, output[2]);
        }

        // Fault 5: the header passed through must let the audio after it pass too.
        [Fact]
        public void WithoutConfigurationEveryFramePassesUnchanged()
        {
            var input = MjpegStream(1).Append(new MediaFrame(MajorFormat.Audio, true, false, T0, new byte[] { 1 })).ToList();
            // With a null configuration the output must equal the input frame for frame, header
            // and audio included.
            Assert.Equal(input, Run(input, null));
        }

        /// <summary>
        /// An audio-only header fails at setup; a real MJPEG header followed by three bytes that
        /// are not a JPEG fails when the frame is written; either way nothing is output.
        /// </summary>
        [Theory]
        [InlineData(false, "Unable to setup transcoding")]
        [InlineData(true, "Unable to write transcoded video frame")]
        public void FailuresAreLoggedAndNothingIsWritten(bool headerWithVideo, string message)
        {
            var video = new MediaFrame(MajorFormat.Video, true, false, T0, new byte[] { 1, 2, 3 });
            var input = new[] { headerWithVideo ? MjpegStream(0)[0] : Service.CreateMediaTypeFrame(Audio), video };
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // Trace listeners are process-wide, so this one is removed in finally to keep other
            // tests from writing into it.
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Empty(Run(input, "H264"));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains(message, log.ToString());
        }
    }
}
