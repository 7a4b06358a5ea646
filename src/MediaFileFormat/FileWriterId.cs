/*
 * Gives a recording file a value identity made of its start time and version number, so equal
 * pairs compare and hash as equal, and renders it as culture-independent text.
 */
using System;
using System.Globalization;

namespace AcsCore.MediaFileFormat
{
    /// <summary>
    /// Identifies one recording file: the start time of its recording and a file version number.
    /// </summary>
    public sealed class FileWriterId : IEquatable<FileWriterId>
    {
        public FileWriterId(DateTime startTime, uint fileVersion)
        {
            StartTime = startTime;
            FileVersion = fileVersion;
        }

        public DateTime StartTime { get; }

        public uint FileVersion { get; }

        public bool Equals(FileWriterId other)
        {
            // DateTime equality compares ticks only, so equal times with different Kind still
            // count as equal.
            return other != null && other.StartTime == StartTime && other.FileVersion == FileVersion;
        }

        public override bool Equals(object obj) => Equals(obj as FileWriterId);

        public override int GetHashCode() => StartTime.GetHashCode() ^ (int)FileVersion;

        public override string ToString()
        {
            // The seven fraction digits show every tick, so ids one tick apart print differently.
            return string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd-HHmmss-fffffff}_{1}", StartTime, FileVersion);
        }
    }
}
