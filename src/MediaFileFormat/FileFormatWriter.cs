using System;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Writes the frames of one recording file to its media file and indexes them in its index file.
    /// MediaType, Video and Audio frames are stored (see <see cref="MediaFormatWriter"/> for the media
    /// file layout), each with one <see cref="IndexFrameHeader"/> holding the frame's own time (a
    /// media type frame made without a time keeps DateTime.MinValue there), its media-file position,
    /// its sync flag and its major format. A VideoMetadata frame is not stored but sets
    /// <see cref="VideoInfo"/>; other frames are dropped. <see cref="Start"/> opens one index section
    /// (see <see cref="IndexFormatWriter"/>) and <see cref="Stop"/> closes it with the number of
    /// media-file bytes written since <see cref="Start"/>.
    /// </summary>
    public class FileFormatWriter
    {
        private readonly IMediaFormatWriter mediaFormatWriter;
        private readonly IIndexFormatWriter indexFormatWriter;
        private long sectionMediaStartPosition;

        /// <summary>
        /// Initializes a writer for one recording file.
        /// </summary>
        /// <param name="fileWriterId">Identifies the recording file.</param>
        /// <param name="mediaFormatWriter">Writes the media file.</param>
        /// <param name="indexFormatWriter">Writes the index file.</param>
        public FileFormatWriter(FileWriterId fileWriterId, IMediaFormatWriter mediaFormatWriter,
            IIndexFormatWriter indexFormatWriter)
        {
            FileWriterId = fileWriterId;
            this.mediaFormatWriter = mediaFormatWriter;
            this.indexFormatWriter = indexFormatWriter;
        }

        /// <summary>
        /// Raised with <see cref="StartTime"/> when the first video or audio frame is stored.
        /// </summary>
        public event EventHandler<FileWritingEventArgs> FileWritingStarted;

        /// <summary>
        /// Raised with <see cref="StopTime"/> at <see cref="Stop"/>, if writing had started.
        /// </summary>
        public event EventHandler<FileWritingEventArgs> FileWritingStopped;

        /// <summary>
        /// Raised before a frame is stored.
        /// </summary>
        public event EventHandler<FrameWritingBeginEventArgs> FrameWritingBegin;

        /// <summary>
        /// Raised after a frame is stored.
        /// </summary>
        public event EventHandler<EventArgs> FrameWritingEnd;

        /// <summary>
        /// Identifies the recording file.
        /// </summary>
        public FileWriterId FileWriterId { get; }

        /// <summary>
        /// The time of the first stored video or audio frame; null before it.
        /// </summary>
        public DateTime? StartTime { get; private set; }

        /// <summary>
        /// The time of the last stored video or audio frame; null before the first.
        /// </summary>
        public DateTime? StopTime { get; private set; }

        /// <summary>
        /// The information of the last VideoMetadata frame; null before it.
        /// </summary>
        public VideoMetadataInformation VideoInfo { get; private set; }

        /// <summary>
        /// The number of stored video frames.
        /// </summary>
        public int VideoFrameCounter { get; private set; }

        /// <summary>
        /// Starts the index section that the frames are added to.
        /// </summary>
        public void Start()
        {
            sectionMediaStartPosition = mediaFormatWriter.CurrentPosition;
            indexFormatWriter.StartSection();
        }

        /// <summary>
        /// Closes the index section and raises <see cref="FileWritingStopped"/> if writing had started.
        /// An <see cref="IndexFormatWriter"/> is first told the section's media size, since
        /// <see cref="IIndexFormatWriter.CloseSection"/> takes none.
        /// </summary>
        public void Stop()
        {
            (indexFormatWriter as IndexFormatWriter)?.SetSectionMediaSize(
                mediaFormatWriter.CurrentPosition - sectionMediaStartPosition);
            indexFormatWriter.CloseSection();
            if (StopTime.HasValue)
            {
                FileWritingStopped?.Invoke(this, new FileWritingEventArgs(StopTime.Value));
            }
        }

        /// <summary>
        /// Stores a MediaType, Video or Audio frame, takes <see cref="VideoInfo"/> from a
        /// VideoMetadata frame and drops any other frame.
        /// </summary>
        public void Write(MediaFrame mediaFrame)
        {
            switch (mediaFrame.MajorFormat)
            {
                case MajorFormat.VideoMetadata:
                    VideoInfo = VideoMetadataInformation.Parse(mediaFrame.GetData());
                    return;
                case MajorFormat.MediaType:
                    break;
                case MajorFormat.Video:
                case MajorFormat.Audio:
                    if (!StartTime.HasValue)
                    {
                        StartTime = mediaFrame.StartTime;
                        FileWritingStarted?.Invoke(this, new FileWritingEventArgs(mediaFrame.StartTime));
                    }
                    StopTime = mediaFrame.StartTime;
                    break;
                default:
                    return;
            }

            FrameWritingBegin?.Invoke(this, new FrameWritingBeginEventArgs(mediaFrame));
            long position = mediaFormatWriter.AddMediaFrame(mediaFrame);
            indexFormatWriter.AddFrame(new IndexFrameHeader(mediaFrame.StartTime, position, mediaFrame.IsSyncPoint,
                mediaFrame.MajorFormat));
            if (mediaFrame.MajorFormat == MajorFormat.Video)
            {
                VideoFrameCounter++;
            }
            FrameWritingEnd?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes buffered data of both files to their streams.
        /// </summary>
        public void Flush()
        {
            mediaFormatWriter.Flush();
            indexFormatWriter.Flush();
        }
    }
}
