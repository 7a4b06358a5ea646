/*
 * Event data holding a nullable stop time for a closed stream.
 */
using System;

namespace AcsCore.MediaFileFormat
{
    public class StreamClosedEventArgs : EventArgs
    {
        public StreamClosedEventArgs(DateTime? stopTime)
        {
            StopTime = stopTime;
        }

        public DateTime? StopTime { get; }
    }
}
