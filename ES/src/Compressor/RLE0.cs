/*
 * Run-length codes a byte buffer into a BitPacker as repeating pairs: a 4-bit count of literal
 * non-zero bytes followed by those bytes, then a 4-bit count of zero bytes, which are not stored.
 * Decompress reads the same pairs back and needs the same dataLen to stop in step with Compress.
 */
using Common;
namespace Compressor
{
    public class RLE0
    {
        const int RunBits = 4;
        /// <summary>
        /// MaxRun is 15, the largest count 4 bits hold; longer runs split over several pairs, so 20
        /// zeros become a pair with counts 0 and 15, then a pair with counts 0 and 5.
        /// </summary>
        const int MaxRun = (1 << RunBits) - 1;

        public void Compress(byte[] data, int dataLen, BitPacker compressedPacker)
        {
            uint pos = 0;

            while (pos < dataLen)
            {
                uint nonZero;
                for (nonZero = 0; nonZero < MaxRun; ++nonZero)
                    if (pos + nonZero == dataLen || data[pos + nonZero] == 0)
                        break;
                compressedPacker.PackUInt32(nonZero, RunBits);
                for (uint a=0; a < nonZero; ++a)
                    compressedPacker.PackByte(data[pos + a], 8);
                pos += nonZero;
                uint zero;
                for (zero = 0; zero < MaxRun; ++zero)
                    if (pos + zero == dataLen || data[pos + zero] != 0)
                        break;
                compressedPacker.PackUInt32(zero, RunBits);
                pos += zero;
            }
        }

        public void Decompress(byte[] data, int dataLen, BitPacker compressedPacker)
        {
            uint pos = 0;

            while (pos < dataLen)
            {
                uint nonZero = compressedPacker.UnpackUInt32(RunBits);
                for (uint a = 0; a < nonZero; ++a)
                    data[pos + a] = compressedPacker.UnpackByte(8);
                pos += nonZero;
                uint zero = compressedPacker.UnpackUInt32(RunBits);
                for (uint a = 0; a < zero; ++a)
                    data[pos + a] = 0;
                pos += zero;
            }
        }
    }
}
