// Stand-in for the Axis.MediaStreaming assembly: media types and the information they carry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Axis.MediaStreaming
{
    public enum DirectShowMediaSubtype
    {
        None = 0,
        JPEG = 1,
        H264 = 2,
        H265 = 3
    }

    public class Resolution : IEquatable<Resolution>
    {
        public Resolution(uint width, uint height)
        {
            this.Width = width;
            this.Height = height;
        }

        public uint Width { get; }

        public uint Height { get; }

        public bool Equals(Resolution other) => other != null && other.Width == this.Width && other.Height == this.Height;

        public override bool Equals(object obj) => this.Equals(obj as Resolution);

        public override int GetHashCode() => (int)(this.Width * 397 ^ this.Height);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}x{1}", this.Width, this.Height);
    }

    public class AspectRatio : IEquatable<AspectRatio>
    {
        public AspectRatio(uint numerator, uint denominator)
        {
            this.Numerator = numerator;
            this.Denominator = denominator;
        }

        public uint Numerator { get; }

        public uint Denominator { get; }

        public bool Equals(AspectRatio other) =>
            other != null && other.Numerator == this.Numerator && other.Denominator == this.Denominator;

        public override bool Equals(object obj) => this.Equals(obj as AspectRatio);

        public override int GetHashCode() => (int)(this.Numerator * 397 ^ this.Denominator);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0}:{1}", this.Numerator, this.Denominator);
    }

    /// <summary>
    /// The type of one stream in a media stream. For H.264 video the codec data holds the SPS and
    /// PPS units, each behind a 4-byte big-endian length.
    /// </summary>
    public class AxisMediaType : IEquatable<AxisMediaType>
    {
        public AxisMediaType(
            MajorFormat majorFormat,
            VideoEncoding videoEncoding = VideoEncoding.Undefined,
            AudioEncoding audioEncoding = AudioEncoding.None,
            DirectShowMediaSubtype subtype = DirectShowMediaSubtype.None,
            Resolution resolution = null,
            double? frameRate = null,
            AspectRatio pictureAspectRatio = null,
            byte[] codecData = null)
        {
            this.MajorFormat = majorFormat;
            this.VideoEncoding = videoEncoding;
            this.AudioEncoding = audioEncoding;
            this.Subtype = subtype;
            this.Resolution = resolution;
            this.FrameRate = frameRate;
            this.PictureAspectRatio = pictureAspectRatio;
            this.CodecData = codecData ?? new byte[0];
        }

        public MajorFormat MajorFormat { get; }

        public VideoEncoding VideoEncoding { get; }

        public AudioEncoding AudioEncoding { get; }

        public DirectShowMediaSubtype Subtype { get; }

        public Resolution Resolution { get; }

        public double? FrameRate { get; }

        public AspectRatio PictureAspectRatio { get; }

        public byte[] CodecData { get; }

        public bool Equals(AxisMediaType other)
        {
            return other != null
                   && other.MajorFormat == this.MajorFormat
                   && other.VideoEncoding == this.VideoEncoding
                   && other.AudioEncoding == this.AudioEncoding
                   && other.Subtype == this.Subtype
                   && Equals(other.Resolution, this.Resolution)
                   && Equals(other.FrameRate, this.FrameRate)
                   && Equals(other.PictureAspectRatio, this.PictureAspectRatio)
                   && other.CodecData.SequenceEqual(this.CodecData);
        }

        public override bool Equals(object obj) => this.Equals(obj as AxisMediaType);

        public override int GetHashCode() =>
            ((int)this.MajorFormat * 397) ^ ((int)this.VideoEncoding * 31) ^ (int)this.AudioEncoding ^ this.CodecData.Length;

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0} {1}{2} {3}", this.MajorFormat, this.VideoEncoding, this.AudioEncoding, this.Resolution);
    }

    public class VideoInformation
    {
        public VideoInformation(
            VideoEncoding videoEncoding,
            DirectShowMediaSubtype directShowMediaSubtype,
            Resolution resolution,
            double? frameRate,
            AspectRatio pictureAspectRatio)
        {
            this.VideoEncoding = videoEncoding;
            this.DirectShowMediaSubtype = directShowMediaSubtype;
            this.Resolution = resolution;
            this.FrameRate = frameRate;
            this.PictureAspectRatio = pictureAspectRatio;
        }

        public VideoEncoding VideoEncoding { get; }

        public DirectShowMediaSubtype DirectShowMediaSubtype { get; }

        public Resolution Resolution { get; }

        public double? FrameRate { get; }

        public AspectRatio PictureAspectRatio { get; }
    }

    public class AudioInformation
    {
        public AudioInformation(AudioEncoding audioEncoding)
        {
            this.AudioEncoding = audioEncoding;
        }

        public AudioEncoding AudioEncoding { get; }
    }
}
