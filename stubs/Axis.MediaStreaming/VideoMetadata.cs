// Stand-in for the Axis.MediaStreaming assembly: the video metadata carried by VideoMetadata frames.
// A VideoMetadata frame's data is this stand-in's own plain format (see VideoMetadataInformation).
using System;
using System.IO;

namespace Axis.MediaStreaming
{
    /// <summary>
    /// A 2D affine transformation: x' = M11 x + M21 y + OffsetX, y' = M12 x + M22 y + OffsetY.
    /// </summary>
    public class TransformationMatrix : IEquatable<TransformationMatrix>
    {
        public TransformationMatrix(double m11, double m12, double m21, double m22, double offsetX, double offsetY)
        {
            this.M11 = m11;
            this.M12 = m12;
            this.M21 = m21;
            this.M22 = m22;
            this.OffsetX = offsetX;
            this.OffsetY = offsetY;
        }

        public double M11 { get; }

        public double M12 { get; }

        public double M21 { get; }

        public double M22 { get; }

        public double OffsetX { get; }

        public double OffsetY { get; }

        public bool Equals(TransformationMatrix other) =>
            other != null && other.M11 == this.M11 && other.M12 == this.M12 && other.M21 == this.M21
            && other.M22 == this.M22 && other.OffsetX == this.OffsetX && other.OffsetY == this.OffsetY;

        public override bool Equals(object obj) => this.Equals(obj as TransformationMatrix);

        public override int GetHashCode() => this.M11.GetHashCode() ^ this.M22.GetHashCode() ^ this.OffsetX.GetHashCode();
    }

    /// <summary>
    /// What a VideoMetadata frame tells about the video: the transformation from metadata coordinates
    /// to video coordinates. Data layout, little-endian: marker "VMTA" (uint32), then M11, M12, M21,
    /// M22, OffsetX, OffsetY (double each).
    /// </summary>
    public class VideoMetadataInformation
    {
        private const uint FormatMarker = 0x564D5441; // "VMTA"

        public VideoMetadataInformation(TransformationMatrix transformMetadataToVideo)
        {
            this.TransformMetadataToVideo = transformMetadataToVideo;
        }

        public TransformationMatrix TransformMetadataToVideo { get; }

        public static VideoMetadataInformation Parse(byte[] data)
        {
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data)))
                {
                    if (reader.ReadUInt32() != FormatMarker)
                    {
                        throw new MediaExceptions.ParseMediaException("Not video metadata.");
                    }

                    return new VideoMetadataInformation(new TransformationMatrix(
                        reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(),
                        reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()));
                }
            }
            catch (IOException e)
            {
                throw new MediaExceptions.ParseMediaException("Could not read video metadata.", e);
            }
        }

        public byte[] ToBytes()
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                var m = this.TransformMetadataToVideo;
                writer.Write(FormatMarker);
                foreach (var value in new[] { m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY })
                {
                    writer.Write(value);
                }
            }

            return stream.ToArray();
        }
    }
}
