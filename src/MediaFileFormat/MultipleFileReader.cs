/*
 * Plays back recorded media as one frame stream that runs across consecutive recording files.
 * Start arms the reader, and the first Read asks the searcher for the file pair that covers the
 * start time, then builds a FileFormatReader over its index and media streams and seeks it. Later
 * Reads pull frames from that reader. At an end-of-file frame they ask the searcher for a
 * continued pair, from the last frame time up to the stop time, and swap readers in place. The
 * stream ends when the media type changes, a read fails or a frame passes the stop time. Reads,
 * starts, stops, interval changes and flag changes are serialized on a single lock.
 */
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using System;
using System.Collections.Generic;
using System.IO;
using Axis.MediaStreaming.MediaExceptions;
using CA.Core.Extensions.System;

namespace AcsCore.MediaFileFormat
{
    public class MultipleFileReader : IMediaFrameReader
    {
        /// <summary>
        /// Start and SetTimeInterval are accepted only in Stopped. The reader is Stopped after
        /// construction and again after EndStreaming or AbortStreaming, and Started in between.
        /// </summary>
        private enum State
        {
            Stopped,
            Started
        }

        private readonly ILog log = Log.Create();
        private readonly IRecordingStreamSearcher recordingStreamSearcher;
        private readonly IAxisMediaTypeService axisMediaTypeService;
        private readonly IMediaFileFormatHandler mediaFileFormatHandler;
        /// <summary>
        /// Both limiters may be null; they are handed unchanged to every FileFormatReader built for
        /// a file.
        /// </summary>
        private readonly MediaFrameDataRateLimiter videoDataRateLimiter;
        private readonly MediaFrameRateLimiter videoFrameRateLimiter;
        private readonly object syncRoot = new object();

        private bool isDisposed;

        private State state;
        /// <summary>
        /// These five reader fields are set together by LoadFileReaders and cleared together by
        /// CloseFileReaders. A null fileFormatReader therefore means no file is open.
        /// </summary>
        private FileFormatReader fileFormatReader;
        private BinaryReader mediaBinaryReader;
        private IMediaFormatReader mediaFormatReader;
        private BinaryReader indexBinaryReader;
        private IIndexFormatReader indexFormatReader;
        private bool isVideoRequested;
        private bool isAudioRequested;

        /// <summary>
        /// Holds the last MediaType frame read. A continued file's first frame must equal it. Start
        /// resets it to null.
        /// </summary>
        private MediaFrame currentMediaType;
        /// <summary>
        /// Null means no Read has run since Start, so the next Read loads the first file. Once a
        /// stream has ended this holds the end frame while the readers are closed.
        /// </summary>
        private MediaFrame latestFrame;
        /// <summary>
        /// Holds the start time of the last frame that carried a real timestamp. It is the point
        /// from which the searcher looks for a continued file.
        /// </summary>
        private DateTime latestFrameTime;

        private DateTime currentStartTime;
        private DateTime currentStopTime;
        private StartPosition requestedStartPosition;

        public MultipleFileReader(
            IRecordingStreamSearcher recordingStreamSearcher,
            IAxisMediaTypeService axisMediaTypeService,
            IMediaFileFormatHandler mediaFileFormatHandler,
            MediaFrameDataRateLimiter videoDataRateLimiter = null,
            MediaFrameRateLimiter videoFrameRateLimiter = null)
        {
            // Only the searcher is checked; the other services and both limiters are stored as
            // given.
            Parameter.RequiresNotNull(recordingStreamSearcher);
            log.Debug("Constructing");
            state = State.Stopped;
            this.recordingStreamSearcher = recordingStreamSearcher;
            this.axisMediaTypeService = axisMediaTypeService;
            this.mediaFileFormatHandler = mediaFileFormatHandler;
            this.videoDataRateLimiter = videoDataRateLimiter;
            this.videoFrameRateLimiter = videoFrameRateLimiter;
            // Both kinds of media start requested, and the setters never let both become false.
            isVideoRequested = true;
            isAudioRequested = true;
            // These defaults leave the interval unbounded at both ends until SetTimeInterval
            // narrows it.
            currentStartTime = DateTime.MinValue.ToUniversalTime();
            currentStopTime = DateTime.MaxValue.ToUniversalTime();
        }

        public bool IsVideoRequested
        {
            get
            {
                CheckIsDisposed();

                lock (syncRoot)
                {
                    return isVideoRequested;
                }
            }
            set
            {
                CheckIsDisposed();

                lock (syncRoot)
                {
                    // Video may be switched off only while audio stays on. The new value goes to
                    // the open reader at once, and LoadFileReaders copies it into every later
                    // file's reader.
                    if (!value && !isAudioRequested)
                    {
                        throw new InvalidOperationException("Video or audio must be requested.");
                    }

                    isVideoRequested = value;
                    if (fileFormatReader != null)
                    {
                        fileFormatReader.IsVideoRequested = isVideoRequested;
                    }
                }
            }
        }

        public bool IsAudioRequested
        {
            get
            {
                CheckIsDisposed();

                lock (syncRoot)
                {
                    return isAudioRequested;
                }
            }
            set
            {
                CheckIsDisposed();

                lock (syncRoot)
                {
                    // This mirrors the video setter: at least one of the two flags always remains
                    // true.
                    if (!value && !isVideoRequested)
                    {
                        throw new InvalidOperationException("Video or audio must be requested.");
                    }

                    isAudioRequested = value;
                    if (fileFormatReader != null)
                    {
                        fileFormatReader.IsAudioRequested = isAudioRequested;
                    }
                }
            }
        }

        /// <summary>
        /// Before Start, or after an end, this returns an end-of-stream frame. If no first
        /// recording exists it returns NoMoreRecordings. After any other end has closed the
        /// readers, every call returns null until the next Start.
        /// </summary>
        public MediaFrame Read()
        {
            CheckIsDisposed();

            lock (syncRoot)
            {
                if (state != State.Started)
                {
                    return MediaFrame.CreateEndOfStreamFrame();
                }

                if (latestFrame == null)
                {
                    var firstFileLoaded = LoadFirstFile();
                    if (!firstFileLoaded)
                    {
                        var endOfStreamFrame = MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.NoMoreRecordings);
                        latestFrame = endOfStreamFrame;
                        return endOfStreamFrame;
                    }
                }
                else if (fileFormatReader == null)
                {
                    return null;
                }

                var mediaFrame = ReadNextFrame();
                latestFrame = mediaFrame;
                // Frames stamped DateTime.MinValue carry no time, so they leave latestFrameTime
                // unchanged and the continuation search keeps using the last real timestamp.
                if (mediaFrame != null && mediaFrame.StartTime != DateTime.MinValue)
                {
                    latestFrameTime = mediaFrame.StartTime;
                }

                log.Trace("Read {0}", mediaFrame);
                // This runs after latestFrame is stored, so a frame rejected for a non-UTC time
                // still counts as the latest frame.
                PostCheckFrame(mediaFrame);
                return mediaFrame;
            }
        }

        /// <summary>
        /// Start clears the per-run state so the next Read opens the first file again.
        /// latestFrameTime is seeded with the start time so that a continuation search has a
        /// starting point before any timestamped frame arrives.
        /// </summary>
        public void Start()
        {
            log.Debug("Start");
            CheckIsDisposed();

            lock (syncRoot)
            {
                if (state != State.Stopped)
                {
                    throw new InvalidOperationException($"Cannot start when state is {state}");
                }

                state = State.Started;
                latestFrame = null;
                latestFrameTime = currentStartTime;
                currentMediaType = null;
            }
        }

        public void EndStreaming()
        {
            log.Debug("End streaming");
            InternalEndStreaming();
        }

        public void AbortStreaming()
        {
            log.Debug("Abort streaming");
            InternalEndStreaming();
        }

        /// <summary>
        /// Reports the two request flags under the class name and hash code. It takes neither the
        /// lock nor the disposed check.
        /// </summary>
        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo(nameof(MultipleFileReader),
                GetHashCode(),
                new Dictionary<string, string>
                {
                    {"isVideoRequested", $"{isVideoRequested}"},
                    {"isAudioRequested", $"{isAudioRequested}"}
                });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The log call runs before the state check, so even a rejected call is logged. The start
        /// time is always replaced; only the stop time can be kept.
        /// </summary>
        public void SetTimeInterval(DateTime startTime, DateTime? stopTime,
            StartPosition startPosition = StartPosition.BeforeOrAtStartTime)
        {
            log.Debug("Set time interval {0} ({1}) - {2} ({3}). Position: {4}", startTime.ToDetailedString(),
                startTime.Kind,
                stopTime.HasValue ? stopTime.Value.ToDetailedString() : null, stopTime?.Kind,
                StartPositionConverter.ToText(startPosition));

            lock (syncRoot)
            {
                if (state != State.Stopped)
                {
                    throw new InvalidOperationException($"Cannot set time interval when state is {state}");
                }

                requestedStartPosition = startPosition;
                currentStartTime = startTime;
                // A null stop time, or MaxValue, keeps the previous stop time. After EndStreaming
                // that previous value is unbounded again.
                if (stopTime.HasValue && stopTime < DateTime.MaxValue)
                {
                    currentStopTime = stopTime.Value;
                }
            }
        }

        /// <summary>
        /// Closing the two binary readers also closes the underlying streams. The fields are not
        /// cleared, and every later public call except GetFilterInfo throws through
        /// CheckIsDisposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed && disposing)
            {
                log.Debug("Disposing");
                mediaBinaryReader?.Close();
                indexBinaryReader?.Close();
            }

            isDisposed = true;
        }

        /// <summary>
        /// Frames without a timestamp pass. Any timestamp whose Kind is not Utc raises
        /// TimeMediaException out of Read.
        /// </summary>
        private static void PostCheckFrame(MediaFrame mediaFrame)
        {
            if (mediaFrame.StartTime != DateTime.MinValue)
            {
                if (mediaFrame.StartTime.Kind != DateTimeKind.Utc)
                {
                    throw new TimeMediaException(
                        $"Invalid start time kind detected. Expected {DateTimeKind.Utc}, found: {mediaFrame.StartTime.Kind}");
                }
            }
        }

        /// <summary>
        /// This is used when the search for the next file throws IOException. Playback ends with
        /// NoMoreRecordings instead of throwing.
        /// </summary>
        private MediaFrame HandleErrorWhenEndOfStream(Exception e)
        {
            log.Warn($"Could not open subsequent recording file: {e}");
            return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.NoMoreRecordings);
        }

        private void CheckIsDisposed()
        {
            if (isDisposed)
            {
                log.Error("Object is disposed.");
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// IO and access errors from the searcher are logged and treated as no recording, so Read
        /// reports NoMoreRecordings. On success the new reader is seeked to the start time using
        /// the position given to SetTimeInterval, which defaults to BeforeOrAtStartTime.
        /// </summary>
        private bool LoadFirstFile()
        {
            RecordingStreamPair recordingStreamPair;
            try
            {
                recordingStreamPair = recordingStreamSearcher.TryGetRecordingStreamPair(currentStartTime);
            }
            catch (IOException e)
            {
                log.Warn("Could not open recording file: {0}", e);
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                log.Warn("Could not open recording file: {0}", e);
                return false;
            }

            if (recordingStreamPair == null)
            {
                return false;
            }

            LoadFileReaders(recordingStreamPair);

            fileFormatReader.SetStartTime(currentStartTime, requestedStartPosition);
            return true;
        }

        private MediaFrame ReadNextFrame()
        {
            // A frame that lands exactly on the stop time is the last one in range. With stop
            // 10:00:05, a last frame at 10:00:05 ends here with EndOfRange and nothing more is
            // read. A last frame at 10:00:04 leads to one more read, and a next frame at 10:00:06
            // is caught by the check further down.
            if (latestFrame != null && latestFrame.StartTime == currentStopTime)
            {
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfRange);
            }

            MediaFrame mediaFrame;
            try
            {
                mediaFrame = fileFormatReader.Read();
            }
            catch (EndOfStreamException e)
            {
                log.Warn($"Could not read media frame. Time of last frame: {latestFrameTime.ToDetailedString()}\n{e}");
                // Every end path calls LoadFileReaders(null) to release the files, which makes
                // later Reads return null.
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfMediaRecording);
            }
            catch (MediaException e)
            {
                log.Warn($"Could not read media frame. Time of last frame: {latestFrameTime.ToDetailedString()}\n{e}");
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfMediaRecording);
            }

            if (mediaFrame == null)
            {
                log.Debug("No frame read.");
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfMediaRecording);
            }

            // Media type frames are stored because they are the reference for the continuity check
            // when the next file opens.
            if (mediaFrame.MajorFormat == MajorFormat.MediaType)
            {
                currentMediaType = mediaFrame;
            }
            else if (mediaFrame.MajorFormat == MajorFormat.EndOfFile)
            {
                // An end-of-file frame triggers the switch to the next file. If the result is
                // still an end-of-file frame, the stream ends. Otherwise the frame from the new
                // file goes through the stop-time check below like any other.
                mediaFrame = ReadWhenEndOfStream();

                if (mediaFrame.MajorFormat == MajorFormat.EndOfFile)
                {
                    LoadFileReaders(null);
                    return mediaFrame;
                }
            }

            // This check also covers the first frame of a continued file, so a file that starts
            // after the stop time ends the range.
            if (mediaFrame.StartTime > currentStopTime)
            {
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfRange);
            }

            return mediaFrame;
        }

        /// <summary>
        /// Looks for a file that continues from the last timestamped frame, within the stop time.
        /// It swaps the readers to that file, checks the file's leading media type frame and
        /// returns its first real frame. Read failures anywhere in the new file close the readers
        /// and end with EndOfMediaRecording.
        /// </summary>
        private MediaFrame ReadWhenEndOfStream()
        {
            try
            {
                RecordingStreamPair recordingStreamPair;
                try
                {
                    recordingStreamPair =
                        recordingStreamSearcher.TryGetContinuedRecordingStreamPair(latestFrameTime, currentStopTime);
                }
                catch (IOException e)
                {
                    return HandleErrorWhenEndOfStream(e);
                }

                // The finished file is closed before the null check, so a failed search also
                // leaves no file open.
                LoadFileReaders(recordingStreamPair);
                if (recordingStreamPair == null)
                {
                    return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfMediaRecording);
                }

                var mediaTypeFrame = fileFormatReader.Read();
                // A continued file must begin with a media type frame equal to the one last
                // seen. Any difference ends the stream rather than mixing formats in one playback.
                if (!currentMediaType.Equals(mediaTypeFrame))
                {
                    log.Debug("Ending stream because media type {0} has different content than {1}", mediaTypeFrame,
                        currentMediaType);
                    LoadFileReaders(null);
                    return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfMediaRecording);
                }

                var mediaFrame = fileFormatReader.Read();
                if (mediaFrame.MajorFormat == MajorFormat.StartInformation)
                {
                    // Only one StartInformation frame is skipped; the frame after it is returned
                    // whatever its format.
                    mediaFrame = fileFormatReader.Read(); // Ignore start header
                }

                return mediaFrame;
            }
            catch (EndOfStreamException e)
            {
                log.Warn("Could not read media frame: {0}", e);
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfMediaRecording);
            }
            catch (MediaException e)
            {
                log.Warn("Could not read media frame: {0}", e);
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfMediaRecording);
            }
        }

        /// <summary>
        /// This is shared by the end and abort paths. Both close the files, reset to Stopped, set
        /// the start time to MinValue and make the stop time unbounded again, as after construction.
        /// </summary>
        private void InternalEndStreaming()
        {
            CheckIsDisposed();

            lock (syncRoot)
            {
                CloseFileReaders();
                state = State.Stopped;
                currentStartTime = DateTime.MinValue;
                currentStopTime = DateTime.MaxValue.ToUniversalTime();
            }
        }

        /// <summary>
        /// The current set is always closed first, so passing null is how each end path releases
        /// the files. With a pair, each stream is wrapped in a BinaryReader and the reader chain is
        /// built. The current request flags are copied into the new reader.
        /// </summary>
        private void LoadFileReaders(RecordingStreamPair recordingStreamPair)
        {
            CloseFileReaders();

            if (recordingStreamPair != null)
            {
                indexBinaryReader = new BinaryReader(recordingStreamPair.IndexStream);
                indexFormatReader = new IndexFormatReader(indexBinaryReader);
                mediaBinaryReader = new BinaryReader(recordingStreamPair.MediaStream);
                mediaFormatReader = new MediaFormatReader(mediaFileFormatHandler, mediaBinaryReader);
                fileFormatReader = new FileFormatReader(mediaFormatReader, indexFormatReader, axisMediaTypeService,
                    mediaFileFormatHandler, videoDataRateLimiter,
                    videoFrameRateLimiter)
                {
                    IsVideoRequested = isVideoRequested,
                    IsAudioRequested = isAudioRequested
                };
                // The reader is started here, before LoadFirstFile seeks it and before any Read.
                fileFormatReader.Start();
            }
        }
        /// <summary>
        /// Presence is judged by fileFormatReader alone. Both base streams are flushed, then closed
        /// through BinaryReader.Close, which also closes the stream it wraps.
        /// </summary>
        private void CloseFileReaders()
        {
            if (fileFormatReader != null)
            {
                fileFormatReader = null;
                mediaFormatReader = null;
                mediaBinaryReader.BaseStream.Flush();
                mediaBinaryReader.Close();
                mediaBinaryReader = null;
                indexFormatReader = null;
                indexBinaryReader.BaseStream.Flush();
                indexBinaryReader.Close();
                indexBinaryReader = null;
            }
        }
    }
}
