/*
 * Checks the S12ZHelper uint conversions for byte order and offset, their refusal of a too-short
 * array, and AppendPadding.
 */
using ViperExceptions;
using Xunit;

namespace AlgoObsariaS12Z.Tests
{
    public class S12ZHelperTests
    {
        [Fact]
        public void ConversionsKeepTheirByteOrder()
        {
            var bytes = new byte[] { 0x00, 0x12, 0x34, 0x56, 0x78 };
            // Reading from offset 1, the little-endian form takes 12 34 56 78 as 0x78563412 and
            // the big-endian form takes them as 0x12345678.
            Assert.Equal(0x78563412u, S12ZHelper.UintFromByteArray(bytes, 1));
            Assert.Equal(0x12345678u, S12ZHelper.UintFromByteArrayBigEndian(bytes, 1));

            var result = new byte[5];
            Assert.Equal(new byte[] { 0x00, 0x78, 0x56, 0x34, 0x12 }, S12ZHelper.ByteArrayFromUint(0x12345678, ref result, 1));
            // The same result array is reused: the second call overwrites bytes 1 to 4 and leaves
            // byte 0 at zero.
            Assert.Equal(new byte[] { 0x00, 0x12, 0x34, 0x56, 0x78 }, S12ZHelper.ByteArrayFromUintBigEndian(0x12345678, ref result, 1));

            var shortArray = new byte[3];
            // A 3-byte array cannot hold a 4-byte value at offset 0, so the helper throws
            // ViperException.
            Assert.Throws<ViperException>(() => S12ZHelper.ByteArrayFromUint(1, ref shortArray));
        }

        [Fact]
        public void AppendPaddingFillsUpButNeverCuts()
        {
            Assert.Equal(new byte[] { 1, 2, 0xFF, 0xFF }, new byte[] { 1, 2 }.AppendPadding(4, 0xFF));
            // A target length shorter than the array leaves the array as it is.
            Assert.Equal(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 3 }.AppendPadding(2, 0xFF));
        }
    }
}
