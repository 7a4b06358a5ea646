using System;
using System.IO;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Provides new streams used by MultipleFileWriter to write media, index and metadata.
    /// </summary>
    public interface IRecordingStreamProvider
    {
        /// <summary>
        /// Occurs when the media and/or index and/or metadata streams should be renewed.
        /// </summary>
        event EventHandler<EventArgs> RenewalRequested;

        /// <summary>
        /// Gets the identifier of the recording that is currently used.
        /// </summary>
        FileWriterId CurrentFileWriterId { get; }

        /// <summary>
        /// Provide media stream.
        /// </summary>
        /// <returns>Stream used for media format binary file.</returns>
        Stream ProvideMediaStream();

        /// <summary>
        /// Provide index stream.
        /// </summary>
        /// <returns>Stream used for index binary file.</returns>
        Stream ProvideIndexStream();

        /// <summary>
        /// Provide metadata stream.
        /// </summary>
        /// <returns>Stream used for metadata file.</returns>
        Stream ProvideMetadataStream();

        /// <summary>
        /// Requests renewal of media and index and metadata writers.
        /// This will raise the RenewalRequested event.
        /// </summary>
        void RequestRenewal();

        /// <summary>
        /// Reset all streams.
        /// </summary>
        void ResetStreams();
    }
}
