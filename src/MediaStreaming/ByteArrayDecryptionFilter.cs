/*
 * Reads length-prefixed encrypted blocks from the input span filter, decrypts them with the given
 * key and copies the plaintext into callers' buffers. Each block is a 4-byte length, read with
 * BitConverter in the platform's byte order, followed by that many ciphertext bytes, which is the
 * framing that ByteArrayEncryptionFilter writes. A decrypted block that does not fit the caller's
 * buffer is kept in dataArray with a read position in dataArrayIndex, and later Read calls drain
 * it before another block is read. A single Read never returns bytes from more than one block.
 */
namespace AcsCore.MediaStreaming {
    using Axis.Core.Contracts;
    using Axis.Core.Logging;
    using Axis.MediaStreaming;
    using CA.Core.Security.Cryptography;

    public class ByteArrayDecryptionFilter : IByteReadFilter {
        private const int IntSize = 4;

        private readonly IAesEncryptionService aesEncryptionService;
        private readonly EncryptionKey encryptionKey;
        private readonly ILog log = Log.Create();

        private IDataSpanReadFilter input;

        private byte[] dataArray;
        private uint dataArrayIndex;

        public ByteArrayDecryptionFilter(IAesEncryptionService aesEncryptionService, EncryptionKey encryptionKey) {
            Parameter.RequiresNotNull(encryptionKey);

            this.log.Debug("Constructing");
            this.aesEncryptionService = aesEncryptionService;
            this.encryptionKey = encryptionKey;
        }

        public IDataSpanReadFilter Input {
            get => this.input;

            set {
                Parameter.RequiresNotNull(value);
                // The input can be assigned only once and must not be null.
                Asserter.Requires(this.input == null, "Input filter already set.");

                this.input = value;
            }
        }

        private uint NumberAvailableBytes => (uint)this.dataArray.Length - this.dataArrayIndex;

        /// <summary>
        /// Starts the input and discards any partly consumed block left from an earlier run.
        /// </summary>
        public void Start() {
            Asserter.Requires(this.input != null, "Missing output filter.");

            this.log.Debug("Start");
            this.input.Start();

            this.dataArray = null;
            this.dataArrayIndex = 0;
        }

        public int Read(byte[] buffer, int offset, int count) {
            Parameter.RequiresNotNull(buffer);
            Parameter.Requires(offset >= 0);
            Parameter.Requires(count >= 0);
            Parameter.Requires(offset + count <= buffer.Length);

            this.log.Trace($"Read request for {count} bytes");

            // A leftover block is always drained first; a new block is read from the input only
            // when nothing is pending.
            var readBytes =
                this.dataArray == null
                    ? this.ReadWhenEmptyDataArray(buffer, offset, count)
                    : this.ReadWhenAvailableDataArray(buffer, offset, count);

            this.log.Trace($"{readBytes} bytes were read");

            return readBytes;
        }

        /// <summary>
        /// Only the buffer-based Read overload is supported.
        /// </summary>
        byte[] IByteReadFilter.Read() {
            throw new System.NotSupportedException();
        }

        public FilterInfo GetFilterInfo() {
            return new FilterInfo(
                nameof(ByteArrayDecryptionFilter),
                this.GetHashCode(),
                new[] {this.Input.GetFilterInfo()});
        }

        private int ReadWhenAvailableDataArray(byte[] buffer, int offset, int count) {
            // Copies the rest of the pending block when it fits. For a 10-byte block with 4 bytes
            // already read, a request for 8 returns 6 and clears the pending block; a request for
            // 5 returns 5 and moves the index to 9.
            if (count >= this.NumberAvailableBytes) {
                System.Array.Copy(this.dataArray, this.dataArrayIndex, buffer, offset, this.NumberAvailableBytes);
                var availableBytes = this.NumberAvailableBytes;

                this.dataArray = null;
                this.dataArrayIndex = 0;

                return (int)availableBytes;
            }
            else {
                System.Array.Copy(this.dataArray, this.dataArrayIndex, buffer, offset, count);
                this.dataArrayIndex += (uint)count;

                return count;
            }
        }

        private int ReadWhenEmptyDataArray(byte[] buffer, int offset, int count) {
            var intDataSpan = this.input.Read(IntSize);
            // Fewer than four bytes for the length prefix, or an empty payload below, makes Read
            // return 0, which callers can treat as end of input.
            if (intDataSpan.Length < IntSize) {
                return 0;
            }

            var size = System.BitConverter.ToUInt32(intDataSpan.ToByteArray(), 0);

            var dataSpan = this.input.Read(size);

            if (dataSpan.Length == 0) {
                return 0;
            }

            var decrypted = this.aesEncryptionService.Decrypt(dataSpan.ToByteArray(), this.encryptionKey);
            this.log.Trace($"{decrypted.Length} bytes were decrypted");

            var bytesRead = System.Math.Min(count, decrypted.Length);
            System.Array.Copy(decrypted, 0, buffer, offset, bytesRead);

            // When the whole block fits, nothing is kept; otherwise the rest stays pending. For 20
            // decrypted bytes and a request for 8, 8 bytes are returned and the next Read starts
            // at index 8.
            if (count < decrypted.Length) {
                this.dataArray = decrypted;
                this.dataArrayIndex = (uint)bytesRead;
            }
            else {
                this.dataArray = null;
                this.dataArrayIndex = 0;
            }

            return bytesRead;
        }
    }
}
