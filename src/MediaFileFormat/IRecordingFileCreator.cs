namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Creates the media, index and metadata streams for one recording, chosen by its file writer
    /// id.
    /// </summary>
    public interface IRecordingFileCreator
    {
        /// <summary>
        /// Creates the streams to a recording.
        /// </summary>
        /// <param name="fileWriterId">Recording identifier to create. One recording contains one media format, one index format and one metadata format.</param>
        /// <returns>A pair of a FileId and a TransactionalStreamPair</returns>
        RecordingStreamPair CreateRecordingStreamPair(FileWriterId fileWriterId);
    }
}
