/*
 * Writes a stream of media frames to an ASF file through a COM file writer, which Start creates
 * and Stop finalizes and releases. Write checks that the first frame is a MediaType frame
 * (Disconnected frames aside) and that any later MediaType frame equals it. It then holds frames
 * in a queue until the first video, audio or gap frame arrives, whose start time becomes time zero
 * for every sample; at that moment the export attributes are stored, once per recording. The
 * queue, including that frame, is written on the next Write or on Stop. Queued MediaType frames
 * begin the recording, video and audio frames become stream samples, and gap and status frames are
 * dropped.
 */
using Axis.Core.Contracts;
using Axis.Core.Logging;
using CA.Core.OS;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using AXISFILEWRITERLib;
using CA.Core.Text;

namespace AcsCore.Export.Asf
{
    /// <summary>
    /// Can be started again after Stop, because Start builds a new COM writer and clears the queue
    /// and timing fields.
    /// </summary>
    public class AsfWriter : IWriteFilter<MediaFrame>
    {
        /// <summary>
        /// Seven fractional digits match DateTime tick precision, so no resolution is lost; the
        /// trailing Z is a literal, which is why FormatUtcDateTime insists on UTC kind.
        /// </summary>
        private const string DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff'Z'";

        private readonly ILog log = Log.Create();
        private readonly string filePath;
        private readonly AxisExportAttributes exportAttributes;
        private readonly AsfDigitalSignatureAttributes digitalSignatureAttributes;
        private readonly IAxisMediaTypeService axisMediaTypeService;
        /// <summary>
        /// Holds frames received before time zero is known; they cannot be written earlier because
        /// sample times are offsets from firstFrameTime.
        /// </summary>
        private readonly Queue<MediaFrame> frameQueue = new Queue<MediaFrame>();

        private State state;
        private AxisFileWriter axisFileWriter;
        /// <summary>
        /// Time zero of the sample clock; null until the first video, audio or gap frame, and the
        /// test for whether frames are still being queued.
        /// </summary>
        private DateTime? firstFrameTime;
        /// <summary>
        /// First MediaType frame since Start; every later MediaType frame must equal it.
        /// </summary>
        private MediaFrame mediaTypeFrame;
        /// <summary>
        /// Refreshed from each accepted MediaType frame and read by TrySetAttributes for resolution
        /// and frame rate.
        /// </summary>
        private VideoInformation videoInformation;
        /// <summary>
        /// Null until the first video frame since Start, which is what makes
        /// ThrowIfInvalidContentFrame demand a sync point for that frame.
        /// </summary>
        private DateTime? lastVideoTime;
        private DateTime? lastAudioTime;

        #region Public Methods

        /// <summary>
        /// Writes Asf-file for Axis File Format Files and Axi-dumps.
        /// </summary>
        public AsfWriter(IAxisMediaTypeService axisMediaTypeService, string filePath, AxisExportAttributes exportAttributes = null,
            AsfDigitalSignatureAttributes digitalSignatureAttributes = null)
        {
            log.Debug("Constructing");
            this.axisMediaTypeService = axisMediaTypeService;
            this.filePath = filePath;
            this.exportAttributes = exportAttributes;
            this.digitalSignatureAttributes = digitalSignatureAttributes;
            this.state = State.Stopped;
        }

        #endregion

        #region Private Runtime States

        private enum State
        {
            Stopped,
            Started
        }

        private static bool DoNotUseFileBuffering
        {
            // In Windows, there is a known issue with lower bandwidth/latency when writing using buffered I/O in older systems than Vista.
            // Fix by using unbuffered I/O instead. No change when using unbuffered I/O.
            get { return Environment.OSVersion.Version < WindowsVersion.WindowsVistaVersion; }
        }

        #endregion

        /// <summary>
        /// Gets information about Windows Media Format Runtime
        /// </summary>
        public static bool CheckRecordingCapability()
        {
            // A separate COM instance serves only this check and is released at once, so no writer
            // state is left behind.
            var fileWriter = new AxisFileWriterClass();
            bool canRecord = fileWriter.CheckRecordingCapability();
            Marshal.FinalReleaseComObject(fileWriter);
            return canRecord;
        }

        #region IStreamWriter Members

        public void Start()
        {
            log.Debug("Start");

            if (state != State.Stopped)
            {
                throw new InvalidOperationException("Cannot start when state is " + state);
            }

            state = State.Started;
            // A new COM writer for each Start, since Stop releases the previous one.
            axisFileWriter = new AxisFileWriterClass();

            if (!axisFileWriter.CheckRecordingCapability())
            {
                throw new InvalidOperationException("Windows Media Format Runtime is not available.");
            }

            // Signing is enabled only when signature attributes are given; a null or empty
            // password leaves the writer's password unset.
            if (digitalSignatureAttributes != null)
            {
                axisFileWriter.AddSignature = true;
                if (!string.IsNullOrEmpty(digitalSignatureAttributes.Password))
                {
                    axisFileWriter.SignaturePassword = digitalSignatureAttributes.Password;
                }
            }

            if (DoNotUseFileBuffering)
            {
                Log.Info("Do not use file buffering since OS is older then Vista");
                axisFileWriter.Options = 2;
            }

            // Reset so a restarted writer again queues frames and again requires a MediaType frame
            // first and a sync point as the first video frame.
            firstFrameTime = null;
            mediaTypeFrame = null;
            lastVideoTime = null;
            lastAudioTime = null;
            frameQueue.Clear();
        }

        public void Stop()
        {
            log.Debug("Stop");

            // A second Stop, or a Stop before Start, only logs.
            if (state != State.Started)
            {
                log.Debug("Ignoring stop because state is {0}", state);
                return;
            }

            state = State.Stopped;

            // Frames still queued behind the first content frame are written before the file ends.
            if (IsStreamStartTimeSet())
            {
                WriteFrameQueue();
            }

            log.Debug("FileWriter end record");
            // A COMException while ending is logged instead of thrown, so the COM object is still
            // released below.
            try
            {
                axisFileWriter.EndRecording();
            }
            catch (COMException ex)
            {
                log.Warn("Error when finalizing file. {0}", ex);
            }
            Marshal.FinalReleaseComObject(axisFileWriter);
        }

        public void Write(MediaFrame mediaItem)
        {
            Parameter.RequiresNotNull(mediaItem);

            log.Trace(mediaItem);

            // Frames arriving while stopped are dropped without validation.
            if (state != State.Started)
            {
                log.Debug("Ignoring write because state is {0}", state);
                return;
            }

            // Validation runs before RetrieveMediaTypeInformation so a differing MediaType frame
            // is rejected before it can replace videoInformation.
            ThrowIfInvalidMediaType(mediaItem);

            RetrieveMediaTypeInformation(mediaItem);

            // Older queued frames go out first, so the file keeps arrival order.
            if (IsStreamStartTimeSet())
            {
                WriteFrameQueue();
                WriteMediaFrame(mediaItem);
            }
            else
            {
                // The content frame is queued too and is written only by the next Write or by
                // Stop.
                AddToFrameQueue(mediaItem);
                if (IsContentFrame(mediaItem))
                {
                    SetStreamStartTime(mediaItem);
                    // Called right after time zero is set so Axis/StartTime gets a value; with a
                    // start time set this branch is never reached again.
                    TrySetAttributes(exportAttributes, axisFileWriter);
                }
            }
        }

        public FilterInfo GetFilterInfo()
        {
            // A null file path is reported as an empty string.
            var parameters = new Dictionary<string, string>
            {
                {"filePath", (filePath ?? "")}
            };
            return new FilterInfo(nameof(AsfWriter), GetHashCode(), parameters);
        }

        #endregion

        private void WriteMediaFrame(MediaFrame mediaFrame)
        {
            // Runs before dispatch, so a first video frame that is not a sync point throws before
            // anything is written.
            ThrowIfInvalidContentFrame(mediaFrame);
            switch (mediaFrame.MajorFormat)
            {
                case MajorFormat.MediaType:
                    WriteMediaType(mediaFrame);
                    break;
                case MajorFormat.Video:
                    WriteVideo(mediaFrame);
                    break;
                case MajorFormat.Audio:
                    WriteAudio(mediaFrame);
                    break;
                // Gap and status frames carry no samples and are skipped without error; a gap may
                // still have fixed time zero as the first content frame.
                case MajorFormat.Gap:
                case MajorFormat.Alert:
                case MajorFormat.Connected:
                case MajorFormat.Disconnected:
                    break;
                default:
                    throw new AsfWriteMediaException("Unexpected major format in file: " +
                                                     MajorFormatDescription.GetDescription(
                                                         mediaFrame.MajorFormat));
            }
        }

        /// <summary>
        /// Without export attributes nothing is stored. Trigger name, video port, frame rate,
        /// fisheye data, transform table and notes are skipped when absent; StartTime comes from
        /// firstFrameTime, while a missing StopTime is written as an empty string.
        /// </summary>
        private void TrySetAttributes(AxisExportAttributes attributes, AxisFileWriter fileWriter)
        {
            if (exportAttributes == null)
            {
                return;
            }

            // Content frames need a MediaType frame before them, so videoInformation has been read
            // by the time this runs.
            Resolution resolution = videoInformation.Resolution;
            IAxisAttributeStore attributeStore = fileWriter.AttributeStore;
            attributeStore.Set("Axis/StartTime", FormatUtcDateTime(firstFrameTime));
            attributeStore.Set("WM/ToolName", "AXIS Camera Station");
            attributeStore.Set("Axis/CameraId", attributes.CameraId);
            attributeStore.Set("Axis/CameraName", attributes.CameraName);
            attributeStore.Set("Axis/StopTime", FormatUtcDateTime(attributes.StopTime));
            if (!String.IsNullOrWhiteSpace(attributes.TriggerName))
            {
                attributeStore.Set("Axis/TriggerName", attributes.TriggerName);
            }
            attributeStore.Set("Axis/TiltOrientation", attributes.TiltOrientation);
            attributeStore.Set("Axis/FrameWidth", resolution.Width);
            attributeStore.Set("Axis/FrameHeight", resolution.Height);
            if (attributes.VideoPort != null)
            {
                attributeStore.Set("Axis/VideoPort", attributes.VideoPort);
            }

            string frameRate = AsfFrameRateUtility.GetFrameRateAttribute(videoInformation.FrameRate);
            if (frameRate != null)
            {
                attributeStore.Set("Axis/FrameRate", frameRate);
            }

            // Fisheye values are written only when the dewarp attributes are of the file player
            // type.
            if (attributes.DewarpAttributes is FilePlayerDewarpAttributes dewarpAttributes)
            {
                attributeStore.Set("Axis/IsFisheye", true);
                attributeStore.Set("Axis/LensProfile", dewarpAttributes.NormalizedLensParameters);
            }

            byte[] transformTable = attributes.GetTransformTable();
            if (transformTable != null)
            {
                WritePartitionedTransformTable(attributeStore, transformTable);
            }

            if (!String.IsNullOrWhiteSpace(attributes.Notes))
            {
                attributeStore.Set("Axis/BookmarkNotes0", attributes.Notes);
            }
        }

        private void RetrieveMediaTypeInformation(MediaFrame mediaFrame)
        {
            // Only the first MediaType frame is kept for comparison, but video information is read
            // again from every one.
            if (mediaFrame.MajorFormat == MajorFormat.MediaType)
            {
                if (mediaTypeFrame == null)
                {
                    mediaTypeFrame = mediaFrame;
                }

                RetrieveVideoInformation(mediaFrame);
            }
        }

        private void AddToFrameQueue(MediaFrame mediaFrame)
        {
            frameQueue.Enqueue(mediaFrame);
        }

        private void WriteFrameQueue()
        {
            // Drains in arrival order; if a write throws, the failing frame is already dequeued
            // and the rest stay queued.
            while (frameQueue.Any())
            {
                MediaFrame currentMediaFrame = frameQueue.Dequeue();
                WriteMediaFrame(currentMediaFrame);
            }
        }

        private static string FormatUtcDateTime(DateTime? date)
        {
            // An unset time, such as a missing stop time, becomes an empty string instead of an
            // error.
            if (!date.HasValue)
            {
                return string.Empty;
            }
            // UTC kind is required because the format appends a literal Z.
            Parameter.Requires(date.Value.Kind == DateTimeKind.Utc);
            return date.Value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used only in error messages, so no UTC check is made.
        /// </summary>
        private static string FormatDateTime(DateTime date)
        {
            return date.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        }

        private void RetrieveVideoInformation(MediaFrame mediaFrame)
        {
            var axisMediaTypes = axisMediaTypeService.GetMediaTypes(mediaFrame);
            videoInformation = axisMediaTypeService.TryGetVideoInformation(axisMediaTypes);
        }

        private void WriteMediaType(MediaFrame mediaFrame)
        {
            log.Debug("FileWriter begin record to {0}", filePath);

            try
            {
                // BeginRecord receives the path and the MediaType frame's raw data; a COM failure
                // is rethrown as AsfWriteMediaException.
                axisFileWriter.BeginRecord(filePath, mediaFrame.GetData());
            }
            catch (COMException ex)
            {
                throw new AsfWriteMediaException("Could not start writing to AXIS File Writer.", ex);
            }
        }

        private void WriteVideo(MediaFrame mediaFrame)
        {
            Parameter.Requires(mediaFrame.MajorFormat == MajorFormat.Video);
            // Set before the write, so even a failed write lifts the sync-point requirement for
            // later video frames.
            lastVideoTime = mediaFrame.StartTime;

            try
            {
                // Video samples go to stream 1, timed in 100 ns ticks from time zero.
                axisFileWriter.WriteStreamSample(1, GetSampleTime(mediaFrame), 0, mediaFrame.GetData());
            }
            catch (COMException ex)
            {
                throw new AsfWriteMediaException("Could not write video frame to AXIS File Writer.", ex);
            }
        }

        private void WriteAudio(MediaFrame mediaFrame)
        {
            Parameter.Requires(mediaFrame.MajorFormat == MajorFormat.Audio);
            lastAudioTime = mediaFrame.StartTime;

            try
            {
                // Audio samples go to stream 2, timed like video.
                axisFileWriter.WriteStreamSample(2, GetSampleTime(mediaFrame), 0, mediaFrame.GetData());
            }
            catch (COMException ex)
            {
                throw new AsfWriteMediaException("Could not write audio frame to AXIS File Writer.", ex);
            }
        }

        private void ThrowIfInvalidContentFrame(MediaFrame mediaFrame)
        {
            // Only the first video frame since Start is checked; audio and later video frames
            // pass.
            if (mediaFrame.MajorFormat == MajorFormat.Video && !lastVideoTime.HasValue && !mediaFrame.IsSyncPoint)
            {
                throw new AsfWriteMediaException(
                    Txt.I($"First video frame must be sync point: {mediaFrame}"));
            }
        }

        private void ThrowIfInvalidMediaType(MediaFrame mediaFrame)
        {
            if (mediaFrame.MajorFormat == MajorFormat.Disconnected)
            {
                // MediaType not required before or after device disconnected.
                return;
            }

            // Any other frame before the first MediaType frame throws, naming the format found.
            if (!IsMediaTypeReceived() && mediaFrame.MajorFormat != MajorFormat.MediaType)
            {
                throw new AsfWriteMediaException(
                    "MajorFormat of first frame must be MediaType. Found " +
                    MajorFormatDescription.GetDescription(mediaFrame.MajorFormat));
            }

            // A repeated MediaType frame passes only if Equals reports it equal to the stored one.
            if (mediaFrame.MajorFormat == MajorFormat.MediaType && IsMediaTypeReceived() &&
                !mediaTypeFrame.Equals(mediaFrame))
            {
                throw new AsfWriteMediaException("Different MediaType received.");
            }
        }

        /// <summary>
        /// Returns ticks since firstFrameTime: a frame at firstFrameTime plus 40 ms gives 400000.
        /// Frames earlier than time zero throw here, which also keeps a negative tick count from
        /// reaching the unsigned conversion.
        /// </summary>
        private ulong GetSampleTime(MediaFrame mediaFrame)
        {
            Parameter.Requires(firstFrameTime.HasValue);

            DateTime startTime = firstFrameTime.Value;
            if (mediaFrame.StartTime < startTime)
            {
                throw new AsfWriteMediaException("The media frame time " + FormatDateTime(mediaFrame.StartTime) +
                                                 " is less than the start time of the recording " +
                                                 FormatDateTime(startTime) + ". MajorFormat: " +
                                                 MajorFormatDescription.GetDescription(mediaFrame.MajorFormat));
            }

            var duration = mediaFrame.StartTime - startTime;
            return Convert.ToUInt64(duration.Ticks);
        }


        private void SetStreamStartTime(MediaFrame mediaFrame)
        {
            firstFrameTime = mediaFrame.StartTime;
        }

        private bool IsStreamStartTimeSet()
        {
            return firstFrameTime.HasValue;
        }

        /// <summary>
        /// Gap counts alongside video and audio, while MediaType and status frames never start the
        /// clock.
        /// </summary>
        private static bool IsContentFrame(MediaFrame mediaFrame)
        {
            return mediaFrame.MajorFormat == MajorFormat.Video ||
                   mediaFrame.MajorFormat == MajorFormat.Audio ||
                   mediaFrame.MajorFormat == MajorFormat.Gap;
        }

        private bool IsMediaTypeReceived()
        {
            return mediaTypeFrame != null;
        }

        /// <summary>
        /// Parts are named TransformTable0, TransformTable1 and so on; a 140000-byte table gives 3
        /// parts of 65535, 65535 and 8930 bytes, and an empty table writes nothing.
        /// </summary>
        private static void WritePartitionedTransformTable(IAxisAttributeStore attributeStore, byte[] transformTable)
        {
            Parameter.RequiresNotNull(transformTable);

            // Partition the array into arrays of maximum size 65535
            var partitions = (int)Math.Ceiling(transformTable.Length / (double)ushort.MaxValue);
            var rest = transformTable.Length;
            for (var i = 0; i < partitions; i++)
            {
                var size = Math.Min(rest, ushort.MaxValue);
                var array = new byte[size];
                // Source offset is i times 65535 because every part before the last is full.
                Array.Copy(transformTable, ushort.MaxValue * i, array, 0, size);
                attributeStore.Set(string.Format(CultureInfo.InvariantCulture, "Axis/TransformTable{0}", i), array);
                rest -= size;
            }
        }
    }
}
