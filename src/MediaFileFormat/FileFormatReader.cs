using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Reads one recording (a media file and its index). <see cref="Read"/> gives the file's
    /// MediaType frame first, then the indexed frames from the start position, then EndOfFile
    /// frames. Video or audio that is not requested is left out, and so is video that a limiter
    /// excludes; after a dropped video frame the delta frames are dropped up to the next sync
    /// point, so what passes stays decodable.
    /// </summary>
    public class FileFormatReader
    {
        private readonly ILog log = Log.Create();
        private readonly IMediaFormatReader mediaFormatReader;
        private readonly IIndexFormatReader indexFormatReader;
        private readonly IAxisMediaTypeService axisMediaTypeService;
        private readonly IMediaFileFormatHandler mediaFileFormatHandler;
        private readonly IMediaFrameDataRateLimiter videoDataRateLimiter;
        private readonly IMediaFrameRateLimiter videoFrameRateLimiter;

        private List<IndexFrameHeader> frameHeaders;
        private int nextFrameHeader;
        private bool isMediaTypeRead;
        private bool isWaitingForSyncPoint;
        private VideoEncoding videoEncoding;
        private AudioEncoding audioEncoding;

        /// <summary>
        /// Either limiter may be null.
        /// </summary>
        public FileFormatReader(
            IMediaFormatReader mediaFormatReader,
            IIndexFormatReader indexFormatReader,
            IAxisMediaTypeService axisMediaTypeService,
            IMediaFileFormatHandler mediaFileFormatHandler,
            IMediaFrameDataRateLimiter videoDataRateLimiter,
            IMediaFrameRateLimiter videoFrameRateLimiter)
        {
            this.mediaFormatReader = mediaFormatReader;
            this.indexFormatReader = indexFormatReader;
            this.axisMediaTypeService = axisMediaTypeService;
            this.mediaFileFormatHandler = mediaFileFormatHandler;
            this.videoDataRateLimiter = videoDataRateLimiter;
            this.videoFrameRateLimiter = videoFrameRateLimiter;
            IsVideoRequested = true;
            IsAudioRequested = true;
        }

        /// <summary>
        /// Gets or sets whether video frames are read.
        /// </summary>
        public bool IsVideoRequested { get; set; }

        /// <summary>
        /// Gets or sets whether audio frames are read.
        /// </summary>
        public bool IsAudioRequested { get; set; }

        /// <summary>
        /// Loads the index and places the reader at the first frame.
        /// </summary>
        public void Start()
        {
            frameHeaders = ReadFrameHeaders();
            nextFrameHeader = 0;
            isMediaTypeRead = false;
            isWaitingForSyncPoint = false;
        }

        /// <summary>
        /// Places the reader at a video sync point: for BeforeOrAtStartTime the last one at or
        /// before the time (the first one if none is before), for AfterStartTime the first one at
        /// or after it (the end of the file if none is). Without video sync points the reader
        /// stays at the first frame. The limiters start over.
        /// </summary>
        public void SetStartTime(DateTime startTime, StartPosition startPosition)
        {
            var syncPoints = Enumerable.Range(0, frameHeaders.Count)
                .Where(i => frameHeaders[i].MajorFormat == MajorFormat.Video && frameHeaders[i].IsSyncPoint)
                .ToList();
            if (startPosition == StartPosition.AfterStartTime)
            {
                nextFrameHeader = syncPoints.Where(i => frameHeaders[i].Time >= startTime)
                    .DefaultIfEmpty(frameHeaders.Count).First();
            }
            else
            {
                nextFrameHeader = syncPoints.Where(i => frameHeaders[i].Time <= startTime)
                    .DefaultIfEmpty(syncPoints.DefaultIfEmpty(0).First()).Last();
            }

            log.Debug("Start time {0:O} ({1}) is at index entry {2} of {3}", startTime, startPosition,
                nextFrameHeader, frameHeaders.Count);
            isWaitingForSyncPoint = false;
            videoFrameRateLimiter?.Reset();
            videoDataRateLimiter?.Reset();
        }

        /// <summary>
        /// Reads the next frame: the MediaType frame on the first call, EndOfFile past the last
        /// frame.
        /// </summary>
        public MediaFrame Read()
        {
            if (!isMediaTypeRead)
            {
                return ReadMediaType();
            }

            while (nextFrameHeader < frameHeaders.Count)
            {
                var frameHeader = frameHeaders[nextFrameHeader++];
                if (frameHeader.MajorFormat == MajorFormat.MediaType
                    || (frameHeader.MajorFormat == MajorFormat.Video && !IsVideoRequested)
                    || (frameHeader.MajorFormat == MajorFormat.Audio && !IsAudioRequested))
                {
                    continue;
                }

                var storedFrame = mediaFormatReader.GetFrame(frameHeader.Position);
                if (storedFrame.MajorFormat == MajorFormat.Video && !ShouldIncludeVideo(storedFrame))
                {
                    continue;
                }

                return mediaFileFormatHandler.ToMediaFrame(storedFrame, videoEncoding, audioEncoding);
            }

            return new MediaFrame(MajorFormat.EndOfFile, false, false, DateTime.MinValue, new byte[0]);
        }

        private MediaFrame ReadMediaType()
        {
            var mediaTypeHeader = frameHeaders.FirstOrDefault(h => h.MajorFormat == MajorFormat.MediaType);
            if (mediaTypeHeader == null)
            {
                throw new GeneralMediaException("The recording has no media type frame.");
            }

            var mediaTypeFrame = mediaFileFormatHandler.ToMediaFrame(
                mediaFormatReader.GetFrame(mediaTypeHeader.Position), VideoEncoding.Undefined, AudioEncoding.None);
            var mediaTypes = axisMediaTypeService.GetMediaTypes(mediaTypeFrame);
            videoEncoding = axisMediaTypeService.TryGetVideoInformation(mediaTypes)?.VideoEncoding
                ?? VideoEncoding.Undefined;
            audioEncoding = axisMediaTypeService.TryGetAudioInformation(mediaTypes)?.AudioEncoding
                ?? AudioEncoding.None;
            isMediaTypeRead = true;
            return mediaTypeFrame;
        }

        private bool ShouldIncludeVideo(StoredMediaFrame frame)
        {
            var size = frame.Data.Length;
            var isIncluded = (frame.IsSyncPoint || !isWaitingForSyncPoint)
                && (videoFrameRateLimiter == null || videoFrameRateLimiter.ShouldInclude(frame.Time, frame.IsSyncPoint))
                && (videoDataRateLimiter == null || videoDataRateLimiter.ShouldInclude(frame.Time, frame.IsSyncPoint, size));
            isWaitingForSyncPoint = !isIncluded;
            if (isIncluded)
            {
                videoFrameRateLimiter?.Include(frame.Time, frame.IsSyncPoint);
                videoDataRateLimiter?.Include(frame.Time, frame.IsSyncPoint, size);
            }
            else
            {
                videoFrameRateLimiter?.Exclude(frame.Time, frame.IsSyncPoint);
                videoDataRateLimiter?.Exclude(frame.Time, frame.IsSyncPoint, size);
            }

            return isIncluded;
        }

        /// <summary>
        /// Reads every section. A section header with frame count 0 is taken as an unclosed section
        /// (the last one), whose frame headers run to the end of the index file.
        /// </summary>
        private List<IndexFrameHeader> ReadFrameHeaders()
        {
            var headers = new List<IndexFrameHeader>();
            var offset = indexFormatReader.FirstSectionHeaderOffset;
            try
            {
                while (true)
                {
                    var sectionHeader = indexFormatReader.GetSectionHeader(offset);
                    offset += IndexSectionHeader.Size;
                    for (var i = 0; sectionHeader.FrameCount == 0 || i < sectionHeader.FrameCount; i++)
                    {
                        headers.Add(indexFormatReader.GetFrameHeader(offset));
                        offset += IndexFrameHeader.Size;
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // The index ends here; a frame header cut short is left out.
            }

            return headers;
        }
    }
}
