using Axis.MediaStreaming.MediaExceptions;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Interface for strategies to check if a file should be split.
    /// </summary>
    public interface IFileSplittingStrategy
    {
        /// <summary>
        /// Is the file large enough to split? 
        /// </summary>
        bool ShouldSplitFile(IMediaFormatWriter writer);
    }

    /// <summary>
    /// Interface for strategies to check if a file should be split.
    /// </summary>
    public interface IFileSplittingStrategyExtended
    {
        /// <summary>
        /// Is the file large enough to split? 
        /// </summary>
        bool ShouldSplitFile(IMediaFormatWriter writer);

        /// <summary>
        /// Must the file be split?
        /// </summary>
        bool MustSplitFile(IMediaFormatWriter writer);
    }
}
