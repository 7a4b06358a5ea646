namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Interface to read media frames from the latest version of a recording format for media (ACS MF).
    /// </summary>
    public interface IMediaFormatReader
    {
        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <remarks>Should only be used if the IMediaFormatReader was created with an offset parameter, otherwise the exact position is not known.</remarks>
        long Position { get; set; }

        /// <summary>
        /// Gets the frame at the position.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <returns>The frame.</returns>
        StoredMediaFrame GetFrame(long offset);
        
        /// <summary>
        /// Gets the frame at the current position.
        /// </summary>
        /// <returns>The frame.</returns>
        StoredMediaFrame GetFrame();
    }
}
