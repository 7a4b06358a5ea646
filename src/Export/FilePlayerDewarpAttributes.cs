namespace AcsCore.Export
{
    /// <summary>
    /// Dewarping of video from a fisheye lens in the file player.
    /// </summary>
    public class FilePlayerDewarpAttributes
    {
        /// <summary>
        /// Initializes a new instance of the FilePlayerDewarpAttributes class.
        /// </summary>
        /// <param name="normalizedLensParameters">The lens profile, normalized to the picture size.</param>
        public FilePlayerDewarpAttributes(string normalizedLensParameters)
        {
            this.NormalizedLensParameters = normalizedLensParameters;
        }

        /// <summary>
        /// Gets the lens profile, normalized to the picture size.
        /// </summary>
        public string NormalizedLensParameters { get; }
    }
}
