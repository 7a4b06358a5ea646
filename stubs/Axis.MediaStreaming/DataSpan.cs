// Stand-in for the Axis.MediaStreaming assembly: spans of frame data over byte arrays.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Axis.MediaStreaming
{
    /// <summary>
    /// A read-only view of a part of a byte array.
    /// </summary>
    public class DataSpan : IReadOnlyList<byte>
    {
        public DataSpan(byte[] array)
            : this(array, 0, array?.Length ?? 0)
        {
        }

        public DataSpan(byte[] array, int offset, int length)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            if (offset < 0 || length < 0 || offset + length > array.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            this.Array = array;
            this.Offset = offset;
            this.Length = length;
        }

        public int Length { get; }

        public int Count => this.Length;

        protected byte[] Array { get; }

        protected int Offset { get; }

        public byte this[int index]
        {
            get
            {
                if (index < 0 || index >= this.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                return this.Array[this.Offset + index];
            }
        }

        public byte this[uint index] => this[(int)index];

        public static implicit operator DataSpan(byte[] data) => new DataSpan(data);

        /// <summary>
        /// Copies the bytes of the span into a new array.
        /// </summary>
        public byte[] ToByteArray()
        {
            var copy = new byte[this.Length];
            Buffer.BlockCopy(this.Array, this.Offset, copy, 0, this.Length);
            return copy;
        }

        /// <summary>
        /// Hands the span on as byte array spans; this span is one.
        /// </summary>
        public void WriteTo(Action<ByteArraySpan> write)
        {
            write(new ByteArraySpan(this.Array, this.Offset, this.Length));
        }

        public IEnumerator<byte> GetEnumerator()
        {
            for (var i = 0; i < this.Length; i++)
            {
                yield return this.Array[this.Offset + i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    /// <summary>
    /// A data span that hands on its backing array with the index and length of its bytes.
    /// </summary>
    public class ByteArraySpan : DataSpan
    {
        public ByteArraySpan(byte[] array)
            : base(array)
        {
        }

        public ByteArraySpan(byte[] array, int offset, int length)
            : base(array, offset, length)
        {
        }

        public static implicit operator ByteArraySpan(byte[] data) => new ByteArraySpan(data);

        public void WriteTo(Action<IReadOnlyList<byte>, uint, uint> write)
        {
            write(this.Array, (uint)this.Offset, (uint)this.Length);
        }
    }
}
