// Stand-in for the Axis.Core assembly's extension methods (namespace Axis.Core.Extensions).
namespace Axis.Core.Extensions
{
    public static class Int32Extensions
    {
        /// <summary>
        /// The four bytes of the value, most significant first.
        /// </summary>
        public static byte[] ToBigEndianBytes(this int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
