// Stand-in for the Axis.FrameDecoding assembly's wrappers of the platform's DirectX media objects:
// media buffers over unmanaged memory, the media type that a decoder offers and the DirectShow
// subtype GUIDs.
using System;
using System.Runtime.InteropServices;

namespace Axis.FrameDecoding.DirectXMediaObject
{
    /// <summary>
    /// DirectShow media subtypes.
    /// </summary>
    public static class MediaSubtypes
    {
        /// <summary>
        /// Uncompressed pixels, four bytes each in the order blue, green, red, unused.
        /// </summary>
        public static readonly Guid Rgb32 = new Guid("e436eb7e-524f-11ce-9f53-0020af0ba770");

        public static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");

        public static readonly Guid MJPEG = new Guid("47504a4d-0000-0010-8000-00aa00389b71");
    }

    /// <summary>
    /// A buffer of media data that a media object reads or fills.
    /// </summary>
    public interface IMediaBuffer
    {
        /// <summary>
        /// The start of the data in unmanaged memory and its length in bytes.
        /// </summary>
        void GetBufferAndLength(out IntPtr buffer, out uint length);
    }

    /// <summary>
    /// A media buffer that owns its unmanaged memory; the memory is freed on Dispose.
    /// </summary>
    public sealed class MediaBuffer : IMediaBuffer, IDisposable
    {
        private IntPtr memory;
        private int capacity;
        private int length;

        /// <summary>
        /// Copies the first <paramref name="count"/> bytes of <paramref name="data"/> into the
        /// buffer, growing its memory when it is too small.
        /// </summary>
        public void SetData(byte[] data, int count)
        {
            if (this.capacity < count)
            {
                this.memory = this.memory == IntPtr.Zero ? Marshal.AllocHGlobal(count) : Marshal.ReAllocHGlobal(this.memory, (IntPtr)count);
                this.capacity = count;
            }

            Marshal.Copy(data, 0, this.memory, count);
            this.length = count;
        }

        public void GetBufferAndLength(out IntPtr buffer, out uint length)
        {
            buffer = this.memory;
            length = (uint)this.length;
        }

        public void Dispose()
        {
            if (this.memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.memory);
                this.memory = IntPtr.Zero;
                this.capacity = 0;
                this.length = 0;
            }
        }
    }

    /// <summary>
    /// An uncompressed video media type: the subtype and the picture size. Its rows run from the
    /// top of the picture down, with no padding.
    /// </summary>
    public sealed class DmoMediaType : IDisposable
    {
        private readonly Guid subtype;
        private readonly int width;
        private readonly int height;
        private bool disposed;

        internal DmoMediaType(Guid subtype, int width, int height)
        {
            this.subtype = subtype;
            this.width = width;
            this.height = height;
        }

        public Guid Subtype => this.Get(this.subtype);

        public int Width => this.Get(this.width);

        public int Height => this.Get(this.height);

        public void Dispose()
        {
            this.disposed = true;
        }

        private T Get<T>(T value)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(DmoMediaType));
            }

            return value;
        }
    }
}
