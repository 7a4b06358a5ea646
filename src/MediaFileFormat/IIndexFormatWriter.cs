namespace AcsCore.MediaFileFormat
{
    /// <summary>
	/// Interface for writing a binary index file ("acsi"). Stores a list indexes to IMediaFormatWriter.
	/// </summary>
    public interface IIndexFormatWriter
    {
        /// <summary>
		/// Adds an index frame to the index file.
		/// </summary>
		void AddFrame(IndexFrameHeader frame);

        /// <summary>
		/// Closes a section and writes a section header to the index file.
		/// A section is a list of indexes to frames that was written to the media format.
		/// </summary>
		/// <remarks>The number of frames and the size of the section that was written to the media format is written in the section header.</remarks>
		void CloseSection();

        /// <summary>
        /// Starts a section.
        /// A section is a list of indexes to frames that was written to the media format.
        /// </summary>
        void StartSection();

        /// <summary>
        /// Clears all internal buffers, causing any buffered data to be written to the underlying device.
        /// </summary>
        void Flush();
    }
}
