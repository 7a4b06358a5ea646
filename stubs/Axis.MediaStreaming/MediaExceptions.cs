// Stand-in for the Axis.MediaStreaming assembly: the media exception types.
using System;

namespace Axis.MediaStreaming
{
    /// <summary>
    /// Base of the exceptions that media streaming throws.
    /// </summary>
    public abstract class MediaException : Exception
    {
        protected MediaException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}

namespace Axis.MediaStreaming.MediaExceptions
{
    public class GeneralMediaException : MediaException
    {
        public GeneralMediaException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class ParseMediaException : MediaException
    {
        public ParseMediaException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class ByteSerializationMediaException : MediaException
    {
        public ByteSerializationMediaException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class WriteMediaException : MediaException
    {
        public WriteMediaException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class UnauthorizedAccessMediaException : MediaException
    {
        public UnauthorizedAccessMediaException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class UnsupportedVersionMediaException : MediaException
    {
        public UnsupportedVersionMediaException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class TimeMediaException : MediaException
    {
        public TimeMediaException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class AsfWriteMediaException : MediaException
    {
        public AsfWriteMediaException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
