using System.IO;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Stream pair for one recording file.
    /// </summary>
    public class RecordingStreamPair
    {
        private readonly Stream mediaStream;
        private readonly Stream indexStream;

        /// <summary>
        /// Holds references only. The pair neither opens nor closes the streams, and IndexStream
        /// may be null.
        /// </summary>
        public RecordingStreamPair(Stream mediaStream, Stream indexStream)
        {
            this.mediaStream = mediaStream;
            this.indexStream = indexStream;
        }

        /// <summary>
        /// Gets the media stream.
        /// </summary>
        public Stream MediaStream
        {
            get
            {
                return mediaStream;
            }
        }

        /// <summary>
        /// Gets the index stream.
        /// Optional.
        /// </summary>
        public Stream IndexStream
        {
            get
            {
                return indexStream;
            }
        }
    }
}
