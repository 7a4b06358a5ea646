/*
 * Converts MediaFrame to and from StoredMediaFrame, using video and audio encodings when turning
 * stored frames back into media frames, and writes or reads stored frames through binary writers
 * and readers, reading with an explicit format version.
 */
using System.IO;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    public interface IMediaFileFormatHandler
    {
        MediaFileFormatVersion CurrentVersion { get; }
        MediaFrame ToMediaFrame(StoredMediaFrame storedMediaFrame, VideoEncoding videoEncoding, AudioEncoding audioEncoding);
        StoredMediaFrame ToStoredMediaFrame(MediaFrame frame);

        int WriteFrame(StoredMediaFrame frame, BinaryWriter writer);
        StoredMediaFrame ReadFrame(BinaryReader reader, MediaFileFormatVersion version);
    }
}
