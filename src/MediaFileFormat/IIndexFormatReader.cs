namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Interface for reading a binary index file ("acsi"). Stores a list indexes to IMediaFormatReader.
    /// </summary>
    public interface IIndexFormatReader
    {
        /// <summary>
        /// The position of the first section header frame in this index file.
        /// </summary>
        long FirstSectionHeaderOffset { get; }

        /// <summary>
        /// The version of the index format
        /// </summary>
        uint FormatVersion { get; }

        /// <summary>
        /// Reads an IndexFrameHeader at a position in the index file
        /// </summary>
        /// <param name="offset">Position in the index file</param>
        /// <returns>The read IndexFrameHeader</returns>
        IndexFrameHeader GetFrameHeader(long offset);

        /// <summary>
        /// Reads an IndexSectionHeader at a position in the index file
        /// </summary>
        /// <param name="offset">Position in the index file</param>
        /// <returns>The read IndexSectionHeader</returns>
        IndexSectionHeader GetSectionHeader(long offset);
    }
}
