/*
 * Base of every lobby message: an id, a one-byte Kind for dispatch, and optional hand-written
 * packing hooks.
 */
namespace Common.Lobby.Protocol
{
    public abstract class Message
    {
        public ulong messageId;

        public abstract byte Kind { get; }

        public virtual void PackAdditionalData(BitPacker packer)
        {
        }

        public virtual void UnpackAdditionalData(BitPacker packer)
        {
        }
    }
}
