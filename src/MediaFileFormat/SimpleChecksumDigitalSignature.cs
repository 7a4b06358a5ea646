/*
 * Computes and checks a 32-bit checksum built from a frame's data length and start time, not from
 * the data bytes themselves. CalculateDigitalSignature produces the value to store, and
 * VerifyDigitalSignature recomputes it from the bytes and time and compares the two, treating a
 * stored 0 as not yet established.
 */
using System;
using Axis.MediaStreaming;

namespace AcsCore.MediaFileFormat
{
    public static class SimpleChecksumDigitalSignature
    {
        public static uint CalculateDigitalSignature(MediaFrame mediaFrame)
        {
            // A null frame yields 0, which VerifyDigitalSignature treats as no result.
            uint checksum = 0;
            if (mediaFrame != null)
            {
                checksum = CalculateChecksum(mediaFrame.Data.Length, checksum);
                checksum = CalculateChecksum(mediaFrame.StartTime.Ticks, checksum);
            }
            return checksum;
        }

        public static DigitalSignatureResult VerifyDigitalSignature(byte[] data, DateTime startTime, uint previousResult)
        {
            if (data == null)
            {
                return DigitalSignatureResult.NoResult;
            }

            uint checksum = 0;
            checksum = CalculateChecksum(data.Length, checksum);
            checksum = CalculateChecksum(startTime.Ticks, checksum);

            // Checked only after the checksum is recomputed: a stored value of 0 gives no result
            // even if it would match.
            if (previousResult == 0)
            {
                // undefined start position - not yet established
                return DigitalSignatureResult.NoResult;
            }

            if (checksum == previousResult)
            {
                return DigitalSignatureResult.Verified;
            }
            return DigitalSignatureResult.Corrupted;
        }

        private static uint CalculateChecksum(int dataLength, uint checksum)
        {
            var val = (uint)dataLength;
            for (int i = 0; i < 4; i++)
            {
                int shift = i * 8;
                var byteValue = (uint) ((val & (0xff << shift)) >> shift);
                // Each of the four bytes, lowest first, is mixed in by a shift, OR and XOR.
                // Starting from 0, a length of 5 gives 5, then 15, 17 and finally 51.
                checksum = ((checksum << 1) | byteValue) ^ checksum;
            }
            return checksum;
        }

        private static uint CalculateChecksum(long startTimeTicks, uint checksum)
        {
            // Only the low four bytes of the tick count enter the checksum; the higher bytes are
            // ignored.
            for (int i = 0; i < 4; i++)
            {
                int shift = i * 8;
                var byteValue = (uint) (startTimeTicks & (uint) (0xff << shift)) >> shift;
                checksum = ((checksum << 1) | byteValue) ^ checksum;
            }
            return checksum;
        }
    }
}
