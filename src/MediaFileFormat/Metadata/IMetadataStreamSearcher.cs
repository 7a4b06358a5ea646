using System;
using System.IO;

namespace AcsCore.MediaFileFormat.Metadata
{
    /// <summary>
    /// Interface for searching metadata streams related to recordings.
    /// </summary>
    public interface IMetadataStreamSearcher
    {
        /// <summary>
        /// Tries to find the metadata stream that represents the recording at the given timestamp.
        /// </summary>
        /// <remarks>The timestamp must parse to a valid file id.</remarks>
        /// <param name="timestamp">Time of the desired start of the recording</param>
        /// <returns>null if no metadata stream could be found</returns>
        Stream GetMetadataStream(DateTime timestamp);
    }
}
