using System;
using System.Collections.Generic;
using System.Linq;
using Axis.Core.Logging;
using Axis.MediaStreaming;

namespace AcsCore.MediaStreaming
{
    /// <summary>
    /// Hands every written frame to each of its outputs, so several readers can read one live
    /// stream. A new output starts with the latest media type frame and, when asked, the frames
    /// since the latest video key frame.
    /// </summary>
    public class MediaFrameSplitter : IMediaFrameSplitter
    {
        private readonly ILog log = Log.Create();

        private readonly IAxisMediaTypeService mediaTypeService;
        private readonly IPreRollBuffer preRollBuffer = new PreRollBuffer();
        private readonly List<IMediaFrameSplitterOutput> outputs = new List<IMediaFrameSplitterOutput>();
        private readonly object outputsLock = new object();

        private MediaFrame mediaTypeFrame;

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaFrameSplitter"/> class.
        /// </summary>
        /// <param name="mediaTypeService">Reads the media types of the media type frame.</param>
        public MediaFrameSplitter(IAxisMediaTypeService mediaTypeService)
        {
            this.mediaTypeService = mediaTypeService;
        }

        /// <summary>
        /// Tells whether an output holds too much to take a frame.
        /// </summary>
        /// <param name="frameCount">The number of frames the output holds, pre-roll frames left out.</param>
        /// <param name="frameSize">The bytes the output holds, pre-roll frames left out, plus the new frame's.</param>
        /// <returns>True when the output must refuse the frame.</returns>
        public delegate bool IsSplitterBufferOverflown(uint frameCount, ulong frameSize);

        /// <summary>
        /// Starts the splitter.
        /// </summary>
        public void Start()
        {
            this.log.Debug("Start");
        }

        /// <summary>
        /// Disconnects every output: its reader reads the queued frames and then the end of the stream.
        /// </summary>
        public void Stop()
        {
            this.log.Debug("Stop");

            lock (this.outputsLock)
            {
                foreach (var output in this.outputs)
                {
                    output.Disconnect();
                }
            }
        }

        /// <summary>
        /// Hands the frame to every output. An output that refuses it gets no more frames.
        /// </summary>
        /// <param name="mediaItem">The frame.</param>
        public void Write(MediaFrame mediaItem)
        {
            lock (this.outputsLock)
            {
                if (mediaItem.MajorFormat == MajorFormat.MediaType)
                {
                    this.mediaTypeFrame = mediaItem;
                }

                this.preRollBuffer.AddFrame(mediaItem);

                foreach (var output in this.outputs.Where(o => !o.TryWrite(mediaItem)).ToList())
                {
                    this.log.Debug("Splitter output refused a frame and is removed");
                    this.outputs.Remove(output);
                }
            }
        }

        /// <summary>
        /// Makes a new output that gets every frame written from now on.
        /// </summary>
        /// <param name="doIncludePreRollFrames">Whether the output starts with the frames since the latest video key frame.</param>
        /// <param name="availableFrameTimeout">How long a read waits for a frame; null waits without end.</param>
        /// <param name="isBufferOverflown">Tells when the output must refuse frames.</param>
        /// <returns>The output.</returns>
        public IMediaFrameSplitterOutput GetSplitterOutput(
            bool doIncludePreRollFrames,
            TimeSpan? availableFrameTimeout,
            IsSplitterBufferOverflown isBufferOverflown)
        {
            lock (this.outputsLock)
            {
                var initialFrames = new List<MediaFrame>();
                var mediaTypes = new List<AxisMediaType>();
                if (this.mediaTypeFrame != null)
                {
                    initialFrames.Add(this.mediaTypeFrame);
                    mediaTypes.AddRange(this.mediaTypeService.GetMediaTypes(this.mediaTypeFrame));
                }

                if (doIncludePreRollFrames)
                {
                    initialFrames.AddRange(this.preRollBuffer.GetPreRollFrames());
                }

                var output = new MediaFrameSplitterOutput(
                    this, isBufferOverflown, initialFrames, mediaTypes, availableFrameTimeout);
                this.outputs.Add(output);

                return output;
            }
        }

        /// <summary>
        /// Describes the splitter.
        /// </summary>
        /// <returns>The filter information.</returns>
        public FilterInfo GetFilterInfo()
        {
            // The outputs are left out: each names the splitter as its own connected filter.
            return new FilterInfo(nameof(MediaFrameSplitter), this.GetHashCode());
        }

        /// <summary>
        /// Disposes every output.
        /// </summary>
        public void Dispose()
        {
            this.log.Debug("Dispose");

            lock (this.outputsLock)
            {
                foreach (var output in this.outputs)
                {
                    output.Dispose();
                }

                this.outputs.Clear();
            }
        }
    }
}
