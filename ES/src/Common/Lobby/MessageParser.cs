/*
 * Splits a byte buffer into frames, each a 4-byte header with kind and body size followed by the
 * body, and hands every complete frame to the subclass through ParseMessage.
 */
namespace Common.Lobby
{
    public abstract class MessageParser
    {
        public const int MessageHeaderSize = 4;

        public void Parse(byte[] buffer, int offset, int maxDataSize, ref int available, object userToken)
        {
            // Example: with available 10 and a header giving size 3, one pass consumes 7 bytes and
            // leaves available at 3, which ends the loop.
            while (available >= MessageHeaderSize)
            {
                byte kind;
                uint size;
                Protocol.Utility.UnpackHeader(buffer, offset, out kind, out size);

                // A frame larger than maxDataSize, or one not yet fully received, stops parsing
                // and stays counted in available.
                if (size + MessageHeaderSize > maxDataSize)
                {
                    return;
                }

                if (available < size + MessageHeaderSize)
                {
                    return;
                }

                var bitPacker = new BitPacker(buffer, offset + MessageHeaderSize, available - MessageHeaderSize);

                ParseMessage(kind, bitPacker, userToken);

                var passedBytes = (int)size + MessageHeaderSize;
                offset += passedBytes;
                available -= passedBytes;
            }
        }

        protected abstract void ParseMessage(byte kind, BitPacker packer, object userToken);
    }
}
