/*
 * Writes a stream of media frames into a series of media and index file pairs and starts new files
 * only at video sync points. Between Start and Stop, Write takes frames under syncRoot. The first
 * frame of each stream must be a MediaType frame, which opens a media stream and an index stream
 * from the recording stream provider and wraps them in a FileFormatWriter. After each write the
 * splitting strategy may mark a break as pending; the next video sync point then calls
 * RequestRenewal, and the provider's RenewalRequested event closes the current pair and opens a
 * new one. Events from the current FileFormatWriter are raised again with this object as sender,
 * and EndOfStream or Stop closes the files and raises StreamClosed.
 */
using System;
using System.Globalization;
using System.IO;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using JetBrains.Annotations;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// An instance can be reused: calling Start after Stop begins a fresh stream, because Start
    /// clears mediaTypeFrame and EndCurrentStream clears the rest of the per-stream state.
    /// </summary>
    public sealed class MultipleFileWriter : IMultipleFileWriter
    {
        private readonly ILog log = Log.Create();

        /// <summary>
        /// Write, Flush and Stop act only in Started and otherwise log and return, while Start
        /// throws unless the state is Stopped.
        /// </summary>
        private enum State
        {
            Stopped,
            Started
        }

        /// <summary>
        /// Write, Flush, Start and Stop take this lock; Dispose and the RenewalRequested handler do
        /// not.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly IRecordingStreamProvider recordingStreamProvider;
        private readonly IFileSplittingStrategyExtended fileSplittingStrategy;
        private readonly IAxisMediaTypeService axisMediaTypeService;
        private readonly IMediaFileFormatHandler mediaFileFormatHandler;
        private bool isDisposed;

        private State state;

        /// <summary>
        /// Non-null only while a file pair is open: StartFileWriters assigns it and StopFileWriters
        /// sets it back to null.
        /// </summary>
        [CanBeNull] private FileFormatWriter fileFormatWriter;
        /// <summary>
        /// Both binary writers must be null when StartFileWriters runs, or it throws;
        /// CloseMediaBinaryWriter and CloseIndexBinaryWriter set them back to null after closing.
        /// </summary>
        [CanBeNull] private BinaryWriter mediaBinaryWriter;
        [CanBeNull] private IMediaFormatWriter mediaFormatWriter;

        [CanBeNull] private BinaryWriter indexBinaryWriter;
        [CanBeNull] private IIndexFormatWriter indexFormatWriter;

        /// <summary>
        /// First received frame determines media type information for the entire stream.
        /// </summary>
        [CanBeNull] private MediaFrame mediaTypeFrame;

        /// <summary>
        /// Holds the latest VideoMetadata frame of the current stream so that BreakFilesIfNecessary
        /// can write it again after a break.
        /// </summary>
        [CanBeNull] private MediaFrame videoInfoFrame;

        /// <summary>
        /// Start time of the last written video frame. It stays null until the stream's first video
        /// frame, which is how ThrowIfInvalidTimestamp finds the frame that must be a sync point.
        /// </summary>
        private DateTime? lastVideoTime;

        /// <summary>
        /// Set when the strategy says the file should be split. The break itself waits for the next
        /// video sync point, and a successful StartFileWriters clears the flag.
        /// </summary>
        private bool isFileBreakPending;

        /// <summary>
        /// False for the first file pair of a stream and true after any BreakFiles;
        /// FileWritingStartedHandler passes its negation to FileWritingStartedEventArgs.
        /// </summary>
        private bool anyFileBreakSinceStreamStart;

        public MultipleFileWriter([NotNull] IRecordingStreamProvider recordingStreamProvider,
            [NotNull] IFileSplittingStrategyExtended fileSplittingStrategy,
            [NotNull] IAxisMediaTypeService axisMediaTypeService,
            [NotNull] IMediaFileFormatHandler mediaFileFormatHandler)
        {
            log.Debug("Constructing");

            this.recordingStreamProvider =recordingStreamProvider;
            this.fileSplittingStrategy = fileSplittingStrategy;
            this.axisMediaTypeService = axisMediaTypeService;
            this.mediaFileFormatHandler = mediaFileFormatHandler;

            //set up NULL handlers to skip null checks in handler methods
            FileWritingStarted += (sender, args) => { };
            FileWritingStopped += (sender, args) => { };
            FileClosed += (sender, args) => { };
            FrameWritingBegin += (sender, args) => { };
            FrameWritingEnd += (sender, args) => { };

            // A new instance accepts no frames until Start is called.
            state = State.Stopped;
        }

        /// <summary>
        /// StreamClosed gets no empty handler, so it may have no subscribers and is raised with a
        /// null check.
        /// </summary>
        public event EventHandler<StreamClosedEventArgs> StreamClosed;

        public event EventHandler<FileWritingStartedEventArgs> FileWritingStarted;

        public event EventHandler<FileWritingStoppedEventArgs> FileWritingStopped;

        public event EventHandler<FileClosedEventArgs> FileClosed;

        public event EventHandler<FrameWritingBeginEventArgs> FrameWritingBegin;

        public event EventHandler<EventArgs> FrameWritingEnd;

        /// <summary>
        /// Flushes the queue of media frames and writes them to the media file.
        /// </summary>
        /// <exception cref="ObjectDisposedException">The class has been disposed</exception>
        public void Flush()
        {
            ThrowIfDisposed();
            lock (syncRoot)
            {
                // The call does nothing outside Started. It also does nothing before the stream's
                // MediaType frame, because fileFormatWriter is created only then.
                if (state != State.Started)
                {
                    log.Debug($"Ignoring flush because state is {state}");
                    return;
                }
                try
                {
                    if (fileFormatWriter == null)
                    {
                        log.Warn("Could not perform flush because no media frames were received yet");
                        return;
                    }
                    fileFormatWriter.Flush();
                    log.Debug("Successfully flushed media frames");
                }
                catch (MediaException e)
                {
                    // A flush failure from the file writer is logged here and not passed on, so
                    // callers never see a MediaException from Flush.
                    log.Warn($"Could not flush media frames to recording files. {e}");
                }
            }
        }

        /// <summary>
        /// Adds the specified media frame to a queue for processing on a separate thread.
        /// Returns immediately.
        /// </summary>
        /// <param name="mediaItem">The packet to queue.</param>
        /// <exception cref="ArgumentNullException">The argument <paramref name="mediaItem"/> is <see langword="null"/>.</exception>
        /// <exception cref="ObjectDisposedException">The class has been disposed</exception>
        public void Write(MediaFrame mediaItem)
        {
            Parameter.RequiresNotNull(mediaItem, nameof(mediaItem));

            ThrowIfDisposed();

            lock (syncRoot)
            {
                if (state != State.Started)
                {
                    log.Debug($"Ignoring write because state is {state}");
                    return;
                }

                log.Trace($"Write {mediaItem}");

                // Until the stream's MediaType frame arrives, only a MediaType frame passes these
                // checks, so an EndOfStream frame that comes first throws here instead of ending
                // the stream.
                WriteArgumentChecks(mediaItem);

                // EndOfStream closes the file pair, clears the per-stream state and raises
                // StreamClosed; the frame itself is not written.
                if (mediaItem.MajorFormat == MajorFormat.EndOfStream)
                {
                    EndCurrentStream();
                    return;
                }

                // The MediaType frame opens the stream's first file pair and then falls through,
                // so it becomes the first frame written to that file.
                if (mediaItem.MajorFormat == MajorFormat.MediaType)
                {
                    mediaTypeFrame = mediaItem;
                    StartFileWriters();
                }

                ThrowIfInvalidTimestamp(mediaItem);
                Asserter.Requires(mediaTypeFrame != null);

                // Only the most recent VideoMetadata frame is kept, and it is replaced each time a
                // new one arrives.
                if (mediaItem.MajorFormat == MajorFormat.VideoMetadata)
                {
                    videoInfoFrame = mediaItem;
                }

                // A pending break is handled before this frame is written, so a sync point goes to
                // whichever writer is current after the renewal.
                BreakFilesIfNecessary(mediaItem);

                Asserter.Requires(fileFormatWriter != null);
                fileFormatWriter.Write(mediaItem);
                // The check runs after the write, so the strategy sees the file with this frame
                // already in it; any break it marks waits for a later video sync point.
                UpdateFileBreakPendingFlag();

                // lastVideoTime is recorded after ThrowIfInvalidTimestamp has run, so that check
                // finds it null only for the stream's first video frame.
                if (mediaItem.MajorFormat == MajorFormat.Video)
                {
                    lastVideoTime = mediaItem.StartTime;
                }
            }

            log.Trace($"Wrote {mediaItem.MajorFormat}");
        }

        /// <summary>
        /// Applies the recording settings to this file writer.
        /// </summary>
        /// <exception cref="ObjectDisposedException">The class has been disposed</exception>
        /// <exception cref="InvalidOperationException">Recording settings have already been applied.</exception>
        public void Start()
        {
            ThrowIfDisposed();
            log.Debug("Start");

            lock (syncRoot)
            {
                // Unlike Stop and Flush, a second Start without a Stop between them throws instead
                // of being ignored.
                if (state != State.Stopped)
                {
                    throw new InvalidOperationException("Cannot start when state is " + state);
                }
                // The handler is added here and removed in Stop and Dispose, so provider renewals
                // break files only between Start and Stop.
                recordingStreamProvider.RenewalRequested += OnRecordingStreamProviderOnRenewalRequested;
                // Clear state first in order to allow for a single instance of MultipleFileWriter to be used
                //   recording consecutively, @see BREACI-941
                mediaTypeFrame = null;
                state = State.Started;
            }
            log.Debug("Started");
        }

        /// <summary>
        /// Stops the queue from being processed.
        /// Frames written after <see cref="Stop"/> will be dropped.
        /// </summary>
        /// <exception cref="ObjectDisposedException">The class has been disposed</exception>
        public void Stop()
        {
            ThrowIfDisposed();
            log.Debug("Stop");
            // The handler is removed before the lock is taken, and even when the writer is already
            // stopped.
            recordingStreamProvider.RenewalRequested -= OnRecordingStreamProviderOnRenewalRequested;

            lock (syncRoot)
            {
                if (state != State.Started)
                {
                    log.Debug($"Ignoring stop because state is {state}");
                    return;
                }
                state = State.Stopped;
                // Closes any open file pair and raises StreamClosed; if no MediaType frame has
                // arrived yet, StreamClosed carries a null StopTime.
                EndCurrentStream();
            }
            log.Debug("Stopped");
        }

        /// <inheritdoc />
        public FilterInfo GetFilterInfo()
        {
            // Identifies this instance by its class name and its hash code.
            return new FilterInfo(nameof(MultipleFileWriter), GetHashCode());
        }

        public void Dispose()
        {
            // Later calls to Dispose return here and do nothing.
            if (isDisposed)
            {
                return;
            }
            log.Debug("Disposing");
            recordingStreamProvider.RenewalRequested -= OnRecordingStreamProviderOnRenewalRequested;
            // Dispose closes only the two binary writers and logs an IOException. It does not stop
            // fileFormatWriter, raises no events and leaves the state field unchanged.
            if (mediaBinaryWriter != null)
            {
                try
                {
                    mediaBinaryWriter.Close();
                }
                catch (IOException e)
                {
                    log.Warn($"Could not close media file: {e}");
                }
            }

            if (indexBinaryWriter != null)
            {
                try
                {
                    indexBinaryWriter.Close();
                }
                catch (IOException e)
                {
                    log.Warn($"Could not close media file: {e}");
                }
            }

            // From this point on, the public methods that call ThrowIfDisposed throw
            // ObjectDisposedException.
            isDisposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        private void EndCurrentStream()
        {
            // The writer is captured before StopFileWriters clears the field, so that StreamClosed
            // can report the stop time of the file that was just closed.
            FileFormatWriter currentFileFormatWriter = fileFormatWriter;
            StopFileWriters();
            // Clearing mediaTypeFrame means the next accepted frame must again be a MediaType
            // frame; clearing lastVideoTime makes the first-sync-point rule apply again.
            mediaTypeFrame = null;
            videoInfoFrame = null;
            lastVideoTime = null;
            anyFileBreakSinceStreamStart = false;

            // The provider's streams are reset after the files are closed and before StreamClosed
            // is raised.
            recordingStreamProvider.ResetStreams();
            StreamClosed?.Invoke(this, new StreamClosedEventArgs(currentFileFormatWriter?.StopTime));
        }

        private void OnRecordingStreamProviderOnRenewalRequested(object sender, EventArgs e)
        {
            // This handler does not take syncRoot itself; BreakFiles does the work.
            BreakFiles();
        }

        private void CloseIndexBinaryWriter()
        {
            // Both references are cleared even when Close throws an IOException, which is only
            // logged, so StartFileWriters can open a new pair afterwards.
            indexFormatWriter = null;
            try
            {
                indexBinaryWriter?.Close();
            }
            catch (IOException e)
            {
                log.Warn($"Could not close index file: {e}");
            }
            indexBinaryWriter = null;
        }

        private void WriteArgumentChecks(MediaFrame mediaFrame)
        {
            if (mediaFrame == null)
            {
                throw new ArgumentNullException(nameof(mediaFrame));
            }

            // A second MediaType frame in the same stream is rejected. A new one is accepted only
            // after Start, EndOfStream or Stop has cleared mediaTypeFrame.
            if (mediaFrame.MajorFormat == MajorFormat.MediaType && mediaTypeFrame != null)
            {
                throw new GeneralMediaException("MediaType frames are only accepted as first frame of a stream.");
            }

            if (mediaTypeFrame == null && mediaFrame.MajorFormat != MajorFormat.MediaType)
            {
                throw new GeneralMediaException("MajorFormat of first frame in section must be MediaType. " +
                                         $"Found: {mediaFrame.MajorFormat}");
            }
        }

        private void ThrowIfInvalidTimestamp(MediaFrame mediaFrame)
        {
            // Only the stream's first video frame is checked, found by lastVideoTime still being
            // null; later video frames that are not sync points pass.
            if (mediaFrame.MajorFormat == MajorFormat.Video && !lastVideoTime.HasValue && !mediaFrame.IsSyncPoint)
            {
                throw new GeneralMediaException($"First video frame must be sync point. {mediaFrame}");
            }
        }

        private void UpdateFileBreakPendingFlag()
        {
            Parameter.RequiresNotNull(fileFormatWriter, nameof(fileFormatWriter));
            // No split is considered until the file writer reports a start time.
            if (!fileFormatWriter.StartTime.HasValue)
            {
                return;
            }
            // The strategy inspects the media format writer of the current file. This step only
            // marks the break; BreakFilesIfNecessary carries it out.
            if (fileSplittingStrategy.ShouldSplitFile(mediaFormatWriter))
            {
                isFileBreakPending = true;
                log.Trace($"File break is pending due to large file size for {fileFormatWriter.FileWriterId}");
            }
        }

        private void BreakFilesIfNecessary(MediaFrame mediaFrame)
        {
            Asserter.Requires(fileFormatWriter != null);

            // Frames other than video never trigger a break, so they stay in the current file
            // until a video frame arrives.
            if (!isFileBreakPending)
            {
                return;
            }

            if (mediaFrame.MajorFormat != MajorFormat.Video)
            {
                return;
            }

            // At a sync point the provider is asked to renew. The MediaType frame and the latest
            // VideoMetadata frame are then written to whichever writer is current after that call,
            // ahead of the sync point frame itself.
            if (mediaFrame.IsSyncPoint)
            {
                log.Debug("Breaking index and media files after receiving a " +
                          $"video sync point for {fileFormatWriter.FileWriterId}");

                recordingStreamProvider.RequestRenewal();
                fileFormatWriter.Write(mediaTypeFrame);
                if (videoInfoFrame != null)
                {
                    fileFormatWriter.Write(videoInfoFrame);
                }
            }
            else if (fileSplittingStrategy.MustSplitFile(mediaFormatWriter))
            {
                // When the strategy says the split can no longer wait for a sync point, the stream
                // is ended and the frame is rejected with an exception. After that, only a new
                // MediaType frame is accepted.
                log.Warn("Breaking index and media files without receiving a " +
                         $"video sync point for {fileFormatWriter.FileWriterId}");
                EndCurrentStream();
                throw new GeneralMediaException("Must break index and media files without receiving a video sync point.");
            }
        }

        private void BreakFiles()
        {
            // The writers must be stopped first, because StartFileWriters throws while the binary
            // writers are still open.
            StopFileWriters();
            StartFileWriters();
            // Set after the new pair has started; from then on FileWritingStartedHandler reports
            // each file as not the first of the stream.
            anyFileBreakSinceStreamStart = true;
        }

        /// <summary>
        /// Starts the file format writers and opens their streams.
        /// </summary>
        private void StartFileWriters()
        {
            log.Debug("Starting file writers");

            if (mediaBinaryWriter != null)
            {
                throw new GeneralMediaException("File writers are not correctly stopped.");
            }
            if (indexBinaryWriter != null)
            {
                throw new GeneralMediaException("File writers are not correctly stopped.");
            }

            try
            {
                try
                {
                    // The media stream is opened before the index stream. If opening the index
                    // stream fails, the media writer is already open and the cleanup below closes
                    // it.
                    mediaBinaryWriter = new BinaryWriter(recordingStreamProvider.ProvideMediaStream());
                    mediaFormatWriter = new MediaFormatWriter(mediaFileFormatHandler, mediaBinaryWriter);

                    indexBinaryWriter = new BinaryWriter(recordingStreamProvider.ProvideIndexStream());
                    indexFormatWriter = new IndexFormatWriter(indexBinaryWriter);
                }
                catch (IOException e)
                {
                    // IO and access failures become MediaExceptions, so the cleanup handler below
                    // catches them as well.
                    throw new WriteMediaException("Could not start file writers.", e);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new UnauthorizedAccessMediaException("Could not start file writers.", e);
                }

                fileFormatWriter = new FileFormatWriter(recordingStreamProvider.CurrentFileWriterId,
                    mediaFormatWriter, indexFormatWriter);
                log.Debug($"Start {fileFormatWriter.FileWriterId}");
                // The handlers are attached before Start, so events raised during Start are passed
                // on.
                fileFormatWriter.FileWritingStarted += FileWritingStartedHandler;
                fileFormatWriter.FileWritingStopped += FileWritingStoppedHandler;
                fileFormatWriter.FrameWritingBegin += FrameWritingBeginHandler;
                fileFormatWriter.FrameWritingEnd += FrameWritingEndHandler;
                fileFormatWriter.Start();
                // A successful start clears the pending flag, which ends any wait for a sync
                // point.
                isFileBreakPending = false;
            }
            catch (MediaException)
            {
                // Runs for any MediaException, including those from FileFormatWriter. It stops the
                // writer if one was assigned, closes any binary writers left open, resets the
                // provider streams and rethrows the original exception.
                log.Info("Close resources");
                try
                {
                    StopFileWriters();
                }
                catch (InvalidOperationException e)
                {
                    log.Info($"Could not stop file writers. {e}");
                }

                // Needed when the failure happened before fileFormatWriter was assigned, because
                // StopFileWriters then returns early without closing anything.
                if (indexBinaryWriter != null)
                {
                    CloseIndexBinaryWriter();
                }
                if (mediaBinaryWriter != null)
                {
                    CloseMediaBinaryWriter();
                }

                recordingStreamProvider.ResetStreams();
                throw;
            }
        }

        private void FileWritingStartedHandler(object sender, FileWritingEventArgs e)
        {
            var writer = (FileFormatWriter) sender;

            // Encoding and resolution come from the stream's MediaType frame, not from the file
            // writer. A stream without video information fails the assertion below.
            var mediaTypes = axisMediaTypeService.GetMediaTypes(mediaTypeFrame);
            var videoInfo = axisMediaTypeService.TryGetVideoInformation(mediaTypes);
            var audioInfo = axisMediaTypeService.TryGetAudioInformation(mediaTypes);

            TransformationMatrix transformationmatrix = null;
            if (writer.VideoInfo != null)
            {
                // The transformation matrix comes from the writer's own video info and stays null
                // when the writer has none.
                transformationmatrix = writer.VideoInfo.TransformMetadataToVideo;
            }

            // Streams without audio information report AudioEncoding.None.
            var audioEncoding = audioInfo?.AudioEncoding ?? AudioEncoding.None;

            Asserter.Requires(videoInfo != null);
            // Width and height are cast to int, and the first-file flag is the negation of
            // anyFileBreakSinceStreamStart.
            var eventArgs = new FileWritingStartedEventArgs(writer.FileWriterId, e.Timestamp,
                videoInfo.VideoEncoding, !anyFileBreakSinceStreamStart, (int) videoInfo.Resolution.Width,
                (int) videoInfo.Resolution.Height, audioEncoding, transformationmatrix);

            FileWritingStarted?.Invoke(this, eventArgs);
        }

        private void FileWritingStoppedHandler(object sender, FileWritingEventArgs e)
        {
            var writer = (FileFormatWriter) sender;
            // Raised again with this object as sender, together with the file writer's id and
            // timestamp.
            var eventArgs = new FileWritingStoppedEventArgs(writer.FileWriterId, e.Timestamp);
            FileWritingStopped?.Invoke(this, eventArgs);
        }

        private void FrameWritingBeginHandler(object sender, FrameWritingBeginEventArgs e)
        {
            // Begin and end events are passed on unchanged except for the sender.
            FrameWritingBegin?.Invoke(this, e);
        }

        private void FrameWritingEndHandler(object sender, EventArgs e)
        {
            FrameWritingEnd?.Invoke(this, e);
        }

        /// <summary>
        /// Stops and closes the file format writers.
        /// </summary>
        private void StopFileWriters()
        {
            // Captured in a local so the id is still available for FileClosed and logging after
            // the field is cleared.
            FileFormatWriter fileWriter = fileFormatWriter;
            if (fileWriter == null)
            {
                log.Debug("Stop file writers called, but it is already stopped or not yet started");
                return;
            }
            log.Debug($"Stop {fileWriter.FileWriterId}");
            // Stopped while the handlers are still attached, so any FileWritingStopped raised
            // during Stop still reaches this object's subscribers.
            fileWriter.Stop();
            fileWriter.FileWritingStarted -= FileWritingStartedHandler;
            fileWriter.FileWritingStopped -= FileWritingStoppedHandler;
            fileWriter.FrameWritingBegin -= FrameWritingBeginHandler;
            fileWriter.FrameWritingEnd -= FrameWritingEndHandler;
            // The field is cleared before the binary writers close, and FileClosed is raised only
            // after both have been closed.
            fileFormatWriter = null;
            CloseMediaBinaryWriter();
            CloseIndexBinaryWriter();
            FileClosed?.Invoke(this, new FileClosedEventArgs(fileWriter.FileWriterId));
            log.Debug($"Finished stopping {fileWriter.FileWriterId}: " + GetFileWritingDebugInfo(fileWriter));
        }

        private string GetFileWritingDebugInfo([NotNull] FileFormatWriter writer)
        {
            // A missing start or stop time defaults to DateTime.MinValue.
            TimeSpan duration = writer.StopTime.GetValueOrDefault() - writer.StartTime.GetValueOrDefault();
            int frames = writer.VideoFrameCounter;
            // Counts intervals between frames rather than frames: 251 frames with 10 seconds from
            // first to last give 250 / 10 = 25.0 FPS.
            double fps = (frames - 1) / duration.TotalSeconds;
            return $"{fps:0.0} FPS ({frames} frames during {duration.ToString("c", CultureInfo.InvariantCulture)})";
        }

        private void CloseMediaBinaryWriter()
        {
            mediaFormatWriter = null;
            try
            {
                mediaBinaryWriter?.Close();
            }
            catch (IOException e)
            {
                log.Warn($"Could not close media file: {e}");
            }

            mediaBinaryWriter = null;
        }
    }
}
