using System;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Interface for searching recording streams.
    /// </summary>
    public interface IRecordingStreamSearcher
    {
        /// <summary>
        /// Tries to find the media stream, index stream and metadata stream that represents the recording that should start at the given timestamp.
        /// </summary>
        /// <remarks>
        /// The timestamp must parse to a valid file id, excluding the file version number.
        /// </remarks>
        /// <param name="timestamp">Time of the desired start of the recording</param>
        /// <returns>
        /// A pair of a FileId and a TransactionalStreamPair.
        /// </returns>
        RecordingStreamPair TryGetRecordingStreamPair(DateTime timestamp);

        /// <summary>
        /// Tries to find the media stream, index stream and metadata stream containing a recording that corresponds to a recording starting before given timestamp and ending after given stop time.
        /// </summary>
        /// <remarks>
        /// These streams may represent the desired recording or the latest stored recording before that recording.
        /// This method can be used to identify will file to continue recording to, after a restart.
        /// </remarks>
        /// <param name="timestamp">Time of the last recorded file</param>
        /// <param name="stopTime">Time of the desired stop of the recording</param>
        /// <returns>
        /// A pair of a FileId and a TransactionalStreamPair.
        /// </returns>
        RecordingStreamPair TryGetContinuedRecordingStreamPair(DateTime timestamp, DateTime stopTime);
    }
}
