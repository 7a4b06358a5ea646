/*
 * Forwards media frames to a downstream write filter, either unchanged or with the video decoded,
 * processed and re-encoded according to a transcoding configuration. With a configuration, the
 * incoming header frame is not forwarded; it sets up a decoder, frame processor and encoder chain,
 * and a new header is built from the first encoded frame and written before it. Decoded video and
 * audio earlier than the start time are dropped, and audio is held back until some header has gone
 * out, tracked by one flag. Output must be set once before Start or Write, and Stop disposes
 * whatever chain was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Axis.Core.Contracts;
using Axis.Core.Extensions;
using Axis.Core.Logging;
using Axis.FrameDecoding;
using Axis.FrameDecoding.DirectXMediaObject;
using Axis.MediaStreaming;
using Axis.MediaStreaming.Codecs.H264;
using Axis.MediaStreaming.MediaExceptions;
using AcsCore.FrameEncoding;
using AcsCore.FrameProcessing;

namespace AcsCore.Transcoding
{
    /// <summary>
    /// This filter transcodes a video stream. It can also forward audio and video streams (without transcoding).
    /// </summary>
    public class MediaFrameTranscodingFilter : IWriteFilter<MediaFrame>
    {
        #region Properties

        /// <summary>
        /// Can be assigned only once; a second assignment fails the assertion. Start, Stop and
        /// Write call into it, so it must be set first.
        /// </summary>
        public IWriteFilter<MediaFrame> Output
        {
            get => output;
            set
            {
                Parameter.RequiresNotNull(value);
                Asserter.Requires(output == null, "Output filter already set.");
                output = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// A null transcoding configuration makes the filter pass headers, video and audio through
        /// unchanged.
        /// </summary>
        public MediaFrameTranscodingFilter(IAxisMediaTypeService axisMediaTypeService, DateTime startTime, TranscodingConfiguration transcodingConfiguration)
        {
            log.Debug("Constructing");
            this.axisMediaTypeService = axisMediaTypeService;
            this.startTime = startTime;
            this.transcodingConfiguration = transcodingConfiguration;
        }

        #endregion

        #region Implemented interfaces

        #region IWriteFilter

        public void Start()
        {
            log.Debug(nameof(Start));
            output.Start();
        }

        /// <summary>
        /// The decoder, processor and encoder exist only after a header arrived with a
        /// configuration present, hence the null-conditional disposal.
        /// </summary>
        public void Stop()
        {
            log.Debug(nameof(Stop));
            output.Stop();
            frameDecoder?.Dispose();
            frameProcessor?.Dispose();
            frameEncoder?.Dispose();
        }

        #endregion

        #region IWriteFilter<MediaFrame>

        /// <summary>
        /// Frames are routed by major format; without a configuration, media type, video and audio
        /// frames pass through unchanged.
        /// </summary>
        public void Write(MediaFrame mediaItem)
        {
            Parameter.RequiresNotNull(mediaItem);
            Asserter.Requires(output != null, "Output has not been set.");

            log.Trace(mediaItem);

            var frame = mediaItem;

            switch (mediaItem.MajorFormat)
            {
                case MajorFormat.MediaType:
                    // With a configuration the original header is consumed here, because the
                    // encoded stream needs a header describing the new format.
                    if (transcodingConfiguration != null)
                        InitializeVideoProcessing(frame);
                    else
                    {
                        // The header that passed through describes the audio, so audio may follow.
                        output.Write(frame);
                        isMediaTypeSent = true;
                    }
                    break;
                case MajorFormat.Video:
                    if (transcodingConfiguration != null)
                        TranscodeAndWriteFrame(frame);
                    else
                        output.Write(frame);
                    break;
                case MajorFormat.Audio:
                    // The start-time check comes first, so audio earlier than the start time is
                    // dropped without the warning below.
                    if (frame.StartTime >= startTime)
                    {
                        if (!isMediaTypeSent)
                        {
                            log.Warn("Audio frame arrived before header and was dropped.");
                            break;
                        }
                        output.Write(frame);
                    }
                    break;
                // Any other major format is forwarded regardless of configuration or start time.
                default:
                    output.Write(frame);
                    break;
            }
        }

        #endregion

        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo(nameof(MediaFrameTranscodingFilter), GetHashCode(), new[] {Output.GetFilterInfo()});
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reads the media types from the header payload, demands a video type and keeps the audio
        /// type for the later header. The decoder's RGB32 output type is the input for both the
        /// processor and the encoder. A media exception only logs, so fields set before the failure
        /// stay set while the encoder stays null.
        /// </summary>
        private void InitializeVideoProcessing(MediaFrame mediaFrame)
        {
            try
            {
                var byteArray = mediaFrame.GetData();
                IReadOnlyList<AxisMediaType> mediaTypes = axisMediaTypeService.GetMediaTypes(byteArray);
                AxisMediaType videoType = axisMediaTypeService.TryGetVideoType(mediaTypes);
                audioType = axisMediaTypeService.TryGetAudioType(mediaTypes);

                if (videoType == null)
                    throw new GeneralMediaException("This stream should have video.");

                frameDecoder = new FrameDecoder(axisMediaTypeService);
                frameDecoder.Initialize(videoType, FrameDecoderOutput.MediaBuffer);
                frameDecoder.SetToLowCpuUsage();

                videoInfo = axisMediaTypeService.GetVideoInformation(videoType);

                // The matching media type is disposed once the processor and encoder have been
                // built from it.
                using (var inputMediaType = frameDecoder.GetMatchingOutputMediaType(MediaSubtypes.Rgb32))
                {
                    frameProcessor = new FrameProcessor(inputMediaType, videoInfo.Resolution, transcodingConfiguration.VideoRedactionConfiguration);
                    outputMediaSubType = GetOutputMediaSubType(transcodingConfiguration.VideoEncodingFormat, videoInfo.DirectShowMediaSubtype);
                    frameEncoder = new FrameEncoder(inputMediaType, outputMediaSubType);
                }
            }
            catch (MediaException e)
            {
                Log.Warn("Unable to setup transcoding. {0}", e);
            }
        }

        private void TranscodeAndWriteFrame(MediaFrame mediaFrame)
        {
            Parameter.Requires(mediaFrame.MajorFormat == MajorFormat.Video);

            try
            {
                // The encoder is set last, so without it the setup failed.
                if (frameEncoder == null)
                    throw new GeneralMediaException("Transcoding is not set up.");
                // The decoder may hold frames back; when no buffer is ready the input is consumed
                // and nothing is written for it.
                frameDecoder.ProcessFrame(mediaFrame);
                if (!frameDecoder.TryReceiveBuffer(out IMediaBuffer outputBuffer, out DateTime decodedTime))
                    return;

                // Filtering uses the decoded timestamp, not the input frame's start time.
                if (decodedTime < startTime)
                    return;

                MediaFrame resultFrame = EncodeBuffer(mediaFrame, outputBuffer, decodedTime);
                // The header has to go out before the first transcoded frame, and for H.264 it is
                // built from that frame's parameter sets.
                WriteMediaTypeFrameIfNotWritten(resultFrame);
                output.Write(resultFrame);
            }
            catch (MediaException e)
            {
                Log.Warn("Unable to write transcoded video frame. {0}", e);
            }
        }

        private void WriteMediaTypeFrameIfNotWritten(MediaFrame frame)
        {
            if (isMediaTypeSent)
                return;

            AxisMediaType videoType = null;

            // Only H.264 and MJPEG outputs produce a video type; for any other subtype nothing is
            // written and the flag stays unset, so this is retried on the next frame.
            if (outputMediaSubType == MediaSubtypes.H264)
                videoType = GetVideoType(frame.Data.ToByteArray(), videoInfo.PictureAspectRatio, videoInfo.FrameRate);
            if (outputMediaSubType == MediaSubtypes.MJPEG)
                videoType = axisMediaTypeService.CreateMjpegVideoTypeWithPictureAspectRatio(videoInfo.Resolution, videoInfo.PictureAspectRatio, videoInfo.FrameRate);

            if (videoType == null)
                return;

            // The remembered audio type is carried into the new header, so forwarded audio stays
            // described.
            MediaFrame mediaTypeFrame = audioType != null
                ? axisMediaTypeService.CreateMediaTypeFrame(new[] {videoType, audioType})
                : axisMediaTypeService.CreateMediaTypeFrame(videoType);

            output.Write(mediaTypeFrame);
            // Setting the flag also lets audio frames through in Write.
            isMediaTypeSent = true;
        }

        /// <summary>
        /// The processor works on the decoded buffer, then the encoder's native output is copied
        /// into a managed array of exactly the reported length.
        /// </summary>
        private MediaFrame EncodeBuffer(MediaFrame mediaFrame, IMediaBuffer outputBuffer, DateTime decodedTime)
        {
            IMediaBuffer processedBuffer = frameProcessor.Process(mediaFrame, outputBuffer);
            frameEncoder.Encode(mediaFrame, processedBuffer).GetBufferAndLength(out IntPtr buffer, out uint bufferLength);
            var encodedData = new byte[bufferLength];
            Marshal.Copy(buffer, encodedData, 0, (int) bufferLength);

            // Every MJPEG frame counts as a key frame; an H.264 frame counts only if one of its
            // NAL units is an IDR slice. For example, a frame holding a sequence parameter set, a
            // picture parameter set and an IDR slice is a key frame, while one with only non-IDR
            // slices is not.
            bool isKeyFrame = outputMediaSubType != MediaSubtypes.H264 || IsIdrPicture(encodedData);
            // Major format and preroll come from the input frame, but the timestamp is the decoded
            // time.
            return new MediaFrame(mediaFrame.MajorFormat, isKeyFrame, mediaFrame.PreRoll, decodedTime, encodedData);
        }

        private static Guid GetOutputMediaSubType(TranscodingVideoEncodingFormat videoEncodingFormat, DirectShowMediaSubtype directShowMediaSubtype)
        {
            switch (videoEncodingFormat)
            {
                // Automatic and any unlisted value behave alike: a JPEG source becomes MJPEG, and
                // every other source becomes H.264.
                case TranscodingVideoEncodingFormat.Automatic:
                    return directShowMediaSubtype == DirectShowMediaSubtype.JPEG
                        ? MediaSubtypes.MJPEG
                        : MediaSubtypes.H264;
                case TranscodingVideoEncodingFormat.H264:
                    return MediaSubtypes.H264;
                case TranscodingVideoEncodingFormat.Mjpeg:
                    return MediaSubtypes.MJPEG;
                default:
                    return directShowMediaSubtype == DirectShowMediaSubtype.JPEG
                        ? MediaSubtypes.MJPEG
                        : MediaSubtypes.H264;
            }
        }

        private static bool IsIdrPicture(byte[] byteArray)
        {
            // Units are split on 32-bit big-endian prefixes, and each unit's first byte is its
            // header, from which the type is read.
            return NalUnitPrefixService.TryGetNalUnits(byteArray, NalUnitPrefixFormat.BigEndian32Bit)
                .Select(unit => H264NalUnitUtility.GetNalUnitTypeFromNalUnitHeader(unit[0u]))
                .Contains(H264NalUnitType.IdrSlice);
        }

        private AxisMediaType GetVideoType(byte[] byteArray, AspectRatio overrideAspectRatio, double? frameRate)
        {
            IReadOnlyList<DataSpan> nalUnits = NalUnitPrefixService.TryGetNalUnits(byteArray, NalUnitPrefixFormat.BigEndian32Bit);
            IEnumerable<DataSpan> sequenceParameterSets = nalUnits.Where(u => H264NalUnitUtility.GetNalUnitTypeFromNalUnitHeader(u[0u]) == H264NalUnitType.SeqParameterSet);
            IEnumerable<DataSpan> pictureParameterSet = nalUnits.Where(u => H264NalUnitUtility.GetNalUnitTypeFromNalUnitHeader(u[0u]) == H264NalUnitType.PicParameterSet);
            // Sequence parameter sets are placed before picture parameter sets in the array.
            var parameterSets = sequenceParameterSets.Concat(pictureParameterSet).ToArray();
            // The picture aspect ratio and frame rate come from the source video information, not
            // from the encoded data.
            return axisMediaTypeService.CreateH264VideoType(parameterSets, frameRate, DirectShowMediaSubtype.None, overrideAspectRatio);
        }

        #endregion

        #region Fields

        private readonly ILog log = Log.Create();

        private readonly DateTime startTime;
        private readonly IAxisMediaTypeService axisMediaTypeService;
        private readonly TranscodingConfiguration transcodingConfiguration;

        private FrameDecoder frameDecoder;
        private FrameEncoder frameEncoder;
        private FrameProcessor frameProcessor;
        private IWriteFilter<MediaFrame> output;
        private Guid outputMediaSubType;
        private AxisMediaType audioType;
        private VideoInformation videoInfo;
        private bool isMediaTypeSent;

        #endregion
    }
}
