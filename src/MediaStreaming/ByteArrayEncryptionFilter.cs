/*
 * Encrypts each chunk of written data with the given key and passes it to the output as two
 * writes: the ciphertext length as 4 bytes from BitConverter, then the ciphertext.
 * ByteArrayDecryptionFilter reads back this framing. Start and Stop only log and do not start or
 * stop the output filter.
 */
namespace AcsCore.MediaStreaming {
    using System.Linq;
    using Axis.Core.Contracts;
    using Axis.Core.Logging;
    using Axis.MediaStreaming;
    using Axis.MediaStreaming.MediaExceptions;
    using CA.Core.Security.Cryptography;

    public class ByteArrayEncryptionFilter : IWriteFilter<ByteArraySpan>, IWriteFilter<DataSpan> {
        private readonly IAesEncryptionService aesEncryptionService;
        private readonly EncryptionKey encryptionKey;
        private readonly ILog log = Log.Create();

        private IWriteFilter<ByteArraySpan> output;

        public ByteArrayEncryptionFilter(IAesEncryptionService aesEncryptionService, EncryptionKey encryptionKey) {
            Parameter.RequiresNotNull(encryptionKey);

            this.log.Debug("Constructing");
            this.aesEncryptionService = aesEncryptionService;
            this.encryptionKey = encryptionKey;
        }

        public IWriteFilter<ByteArraySpan> Output {
            get => this.output;

            // The output can be assigned only once and must not be null.
            set {
                Parameter.RequiresNotNull(value);
                Asserter.Requires(this.output == null, "Output filter already set.");

                this.output = value;
            }
        }

        public void Start() {
            this.log.Debug("Start");
        }

        public void Stop() {
            this.log.Debug("Stop");
        }

        public void Write(ByteArraySpan mediaItem) {
            this.log.Trace($"{mediaItem.Length} bytes");
            // WriteTo may call the callback more than once, and each chunk becomes its own
            // length-prefixed block. The chunk is used directly when it is already a byte array
            // and copied into one otherwise, and the index and length are passed on unchanged.
            mediaItem.WriteTo(
                (data, index, length) => {
                    try {
                        var encrypted = this.aesEncryptionService.Encrypt(
                            data as byte[] ?? data.ToArray(),
                            (int)index,
                            (int)length,
                            this.encryptionKey);

                        // The prefix holds the length of the ciphertext, not of the plaintext, so
                        // the reader knows exactly how many bytes to pass to Decrypt.
                        var lengthBytes = System.BitConverter.GetBytes(encrypted.Length);
                        this.output.Write((ByteArraySpan)lengthBytes);
                        this.output.Write((ByteArraySpan)encrypted);
                    }
                    catch (System.Exception e) when (e.IsNotFatal()) {
                        throw new GeneralMediaException("Could not write data to stream.", e);
                    }
                });
        }

        /// <summary>
        /// Hands the DataSpan's contents to this filter's Write through WriteTo, so they are
        /// encrypted and framed on the same path.
        /// </summary>
        public void Write(DataSpan mediaItem) => mediaItem.WriteTo(this.Write);

        public FilterInfo GetFilterInfo() {
            return new FilterInfo(
                nameof(ByteArrayEncryptionFilter),
                this.GetHashCode(),
                new[] {this.Output.GetFilterInfo()});
        }
    }
}
