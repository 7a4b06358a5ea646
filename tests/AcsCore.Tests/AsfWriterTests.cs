/*
 * Checks the ASF export writer by feeding it frames built from short tokens and comparing the text
 * lines it leaves in a temporary file. Each test makes a writer through Start, which hands it the
 * shared media type service, the per-test path and optional export and signature attributes and
 * then starts it. Write turns a token string into frames and writes them in order, and StopAndRead
 * stops the writer and returns the file's lines. The media type frames, T0 and the service are
 * static and shared by all tests, while each test instance has its own file, which Dispose
 * deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using AcsCore.Export;
using AcsCore.Export.Asf;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Xunit;

namespace AcsCore.Tests
{
    public class AsfWriterTests : IDisposable
    {
        /// <summary>
        /// The extra 1234567 ticks give every token time a seven-digit fraction of a second, so the
        /// StartTime and StopTime attributes show that all seven digits are written.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc).AddTicks(1234567);
        private static readonly AxisMediaTypeService Types = new AxisMediaTypeService();
        /// <summary>
        /// Video comes before audio here, matching the expected samples, which put video on stream
        /// 1 and audio on stream 2; the 800x600 resolution and 12.5 frame rate reappear as
        /// FrameWidth, FrameHeight and FrameRate attributes.
        /// </summary>
        private static readonly MediaFrame MediaType = Types.CreateMediaTypeFrame(
            new AxisMediaType(MajorFormat.Video, VideoEncoding.Mjpeg, resolution: new Resolution(800, 600), frameRate: 12.5),
            new AxisMediaType(MajorFormat.Audio, audioEncoding: AudioEncoding.G711));
        /// <summary>
        /// Differs from MediaType in resolution and has neither a frame rate nor an audio stream.
        /// </summary>
        private static readonly MediaFrame OtherMediaType = Types.CreateMediaTypeFrame(
            new AxisMediaType(MajorFormat.Video, VideoEncoding.Mjpeg, resolution: new Resolution(640, 480)));

        /// <summary>
        /// xUnit builds one instance per test, so each test writes its own file.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".asf");

        public void Dispose() => File.Delete(this.path);

        [Fact]
        public void WritesMediaTypeThenVideoAndAudioSamplesTimedFromFirstContentFrame()
        {
            var writer = this.Start();
            // Sample times are ticks after time zero: V10 lies 10 x 1000000 = 10000000 ticks after
            // A0, and the gap G17 writes no sample line.
            Write(writer, "M A0 V10 v15 G17 v20");
            // The audio frame fixed time zero and waited in the queue behind the media type.
            // No export attributes: no Set lines at all.
            Assert.Equal(
                new[]
                {
                    "BeginRecord " + Hex(MediaType.GetData()), Sample(2, 0, "A0"), Sample(1, 10000000, "V10"),
                    Sample(1, 15000000, "v15"), Sample(1, 20000000, "v20"), "EndRecording"
                },
                this.StopAndRead(writer));
        }

        [Fact]
        public void GapAsFirstContentFrameFixesTimeZero()
        {
            var writer = this.Start();
            // The gap at T0 fixes time zero without writing a sample, so A5 lands at 5 x 1000000 =
            // 5000000 ticks.
            Write(writer, "M G0 A5 V10");
            Assert.Equal(
                new[] { "BeginRecord " + Hex(MediaType.GetData()), Sample(2, 5000000, "A5"), Sample(1, 10000000, "V10"), "EndRecording" },
                this.StopAndRead(writer));
        }

        [Fact]
        public void StopWritesQueuedFramesAndARestartedWriterStartsWithAnEmptyQueue()
        {
            var writer = this.Start();
            Write(writer, "M V0");
            Assert.Equal(new[] { "BeginRecord " + Hex(MediaType.GetData()), Sample(1, 0, "V0"), "EndRecording" }, this.StopAndRead(writer));

            // A media type alone fixes no time zero, so it is still queued when this recording stops.
            writer.Start();
            Write(writer, "M");
            Assert.Throws<ArgumentException>(writer.Stop);
            writer.Start();
            Write(writer, "M V10");
            // Only this recording's lines are in the file, and V10 is at time 0 as the first
            // content frame of a fresh recording; a media type left over from the previous
            // recording would add lines and break the match.
            Assert.Equal(new[] { "BeginRecord " + Hex(MediaType.GetData()), Sample(1, 0, "V10"), "EndRecording" }, this.StopAndRead(writer));
        }

        [Fact]
        public void WritesExportAttributesAndSignaturePassword()
        {
            // Longer than 65535 bytes, so the expected table splits into TransformTable0 with the
            // first 65535 bytes and TransformTable1 with the other 4465.
            var table = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            var writer = this.Start(
                new AxisExportAttributes("cam-1", "Front door", T0.AddMinutes(5), FilePlayerTiltOrientation.Ceiling, "Motion", 2,
                    new FilePlayerDewarpAttributes("0.5,0.5,1.2"), table, "Checked by guard"),
                new AsfDigitalSignatureAttributes("secret"));
            Write(writer, "M A3 V5");
            var lines = this.StopAndRead(writer);
            // The signature lines must come first in the file, ahead of every Set line.
            Assert.Equal(new[] { "AddSignature True", "SignaturePassword secret" }, lines.Take(2));
            // StartTime is the time of A3, the first content frame, T0 plus 3 x 1000000 ticks, so
            // its fraction reads .4234567; StopTime is the given stop time, five minutes after T0.
            Assert.Equal(
                new Dictionary<string, string>
                {
                    ["Axis/StartTime"] = "String 2020-01-02T03:04:05.4234567Z",
                    ["Axis/CameraId"] = "String cam-1",
                    ["Axis/CameraName"] = "String Front door",
                    ["Axis/StopTime"] = "String 2020-01-02T03:09:05.1234567Z",
                    ["Axis/TriggerName"] = "String Motion",
                    ["Axis/TiltOrientation"] = "Int32 2",
                    ["Axis/FrameWidth"] = "UInt32 800",
                    ["Axis/FrameHeight"] = "UInt32 600",
                    ["Axis/VideoPort"] = "Int32 2",
                    ["Axis/FrameRate"] = "String 12.5",
                    ["Axis/IsFisheye"] = "Boolean True",
                    ["Axis/LensProfile"] = "String 0.5,0.5,1.2",
                    ["Axis/TransformTable0"] = "Bytes " + Hex(table.Take(65535)),
                    ["Axis/TransformTable1"] = "Bytes " + Hex(table.Skip(65535)),
                    ["Axis/BookmarkNotes0"] = "String Checked by guard"
                },
                Attributes(lines).Where(a => a.Key != "WM/ToolName"));
            // WM/ToolName is kept out of the comparison above and only checked to be present, so
            // its value is not pinned.
            Assert.Contains("WM/ToolName", Attributes(lines).Keys);
        }

        [Fact]
        public void LeavesOutMissingOptionalAttributesAndEmptyPassword()
        {
            // A whitespace trigger name and whitespace notes count as missing, so neither
            // attribute is written.
            var writer = this.Start(
                new AxisExportAttributes("cam-1", "Hall", T0, FilePlayerTiltOrientation.Wall, " ", notes: " "),
                new AsfDigitalSignatureAttributes(""));
            Write(writer, "N V0 v5");
            var lines = this.StopAndRead(writer);
            Assert.Equal("AddSignature True", lines[0]);
            Assert.DoesNotContain(lines, l => l.StartsWith("SignaturePassword"));
            // OtherMediaType has no frame rate, so no FrameRate key appears, and none of the
            // optional keys from the previous test are written either.
            Assert.Equal(
                new[] { "Axis/StartTime", "WM/ToolName", "Axis/CameraId", "Axis/CameraName", "Axis/StopTime", "Axis/TiltOrientation", "Axis/FrameWidth", "Axis/FrameHeight" },
                Attributes(lines).Keys);
        }

        [Theory]
        [InlineData("V0", false, "first frame must be MediaType")]
        [InlineData("M N", false, "Different MediaType")]
        [InlineData("M v0 v5", false, "must be sync point")]
        [InlineData("M V0 V-5", false, "less than the start time")]
        [InlineData("M V0", true, "Parameter requirement failed")]
        public void RejectsInvalidStreamsOnTheLastFrame(string tokens, bool localStopTime, string message)
        {
            // Only a stop time of Local kind turns the failure into an ArgumentException; every
            // other case keeps T0, which is UTC.
            var stopTime = localStopTime ? DateTime.SpecifyKind(T0, DateTimeKind.Local) : T0;
            var writer = this.Start(new AxisExportAttributes("cam-1", "Hall", stopTime, FilePlayerTiltOrientation.Wall));
            var frames = tokens.Split(' ').Select(Frame).ToList();
            // These writes run outside Record.Exception, so an early throw fails the test: for "M
            // v0 v5" the first delta frame must be accepted, and with a local stop time neither
            // Start nor the media type may throw.
            frames.Take(frames.Count - 1).ToList().ForEach(writer.Write);
            // Record.Exception gives null when nothing is thrown, and Assert.IsType then fails.
            var e = Record.Exception(() => writer.Write(frames.Last()));
            Assert.IsType(localStopTime ? typeof(ArgumentException) : typeof(AsfWriteMediaException), e);
            Assert.Contains(message, e.Message);
        }

        private AsfWriter Start(AxisExportAttributes attributes = null, AsfDigitalSignatureAttributes signature = null)
        {
            var writer = new AsfWriter(Types, this.path, attributes, signature);
            writer.Start();
            return writer;
        }

        /// <summary>
        /// Stops the writer and reads the stand-in's record, leaving out the Options line, which
        /// depends on the host's OS version. Marshal.FinalReleaseComObject needs the Windows COM
        /// runtime and throws for the stand-in, after EndRecording has finished the file.
        /// </summary>
        private string[] StopAndRead(AsfWriter writer)
        {
            var e = Assert.Throws<ArgumentException>(writer.Stop);
            // Checking where the exception came from keeps an ArgumentException thrown by the
            // writer's own checks from passing as the expected Marshal failure.
            Assert.Equal(typeof(Marshal), e.TargetSite.DeclaringType);
            return File.ReadAllLines(this.path).Where(l => !l.StartsWith("Options ")).ToArray();
        }

        /// <summary>
        /// Splitting into at most three parts keeps a value with spaces, such as "String Front
        /// door", whole; ToDictionary throws on a key set twice, which fails the test.
        /// </summary>
        private static Dictionary<string, string> Attributes(IEnumerable<string> lines) =>
            lines.Where(l => l.StartsWith("Set ")).Select(l => l.Split(new[] { ' ' }, 3)).ToDictionary(p => p[1], p => p[2]);

        private static void Write(AsfWriter writer, string tokens) => tokens.Split(' ').Select(Frame).ToList().ForEach(writer.Write);

        /// <summary>
        /// M and N are media types; V, v, A and G are sync video, delta video, audio and gap at
        /// T0 plus the tenths of a second that follow. The frame's data is the token.
        /// </summary>
        private static MediaFrame Frame(string token)
        {
            if (token == "M" || token == "N")
            {
                return token == "M" ? MediaType : OtherMediaType;
            }

            var format = token[0] == 'A' ? MajorFormat.Audio : token[0] == 'G' ? MajorFormat.Gap : MajorFormat.Video;
            // The number counts tenths of a second at 1000000 ticks each, so "V-5" lies 0.5 s
            // before T0; every letter but v gives a sync point.
            return new MediaFrame(format, token[0] != 'v', false, T0.AddTicks(long.Parse(token.Substring(1)) * 1000000), Encoding.ASCII.GetBytes(token));
        }

        private static string Sample(int stream, long time, string token) => $"WriteStreamSample {stream} {time} 0 {Hex(Encoding.ASCII.GetBytes(token))}";

        /// <summary>
        /// Two uppercase hex digits per byte with no separator, the form the expected lines use for
        /// frame data and byte attributes.
        /// </summary>
        private static string Hex(IEnumerable<byte> bytes) => string.Concat(bytes.Select(b => b.ToString("X2")));
    }
}
