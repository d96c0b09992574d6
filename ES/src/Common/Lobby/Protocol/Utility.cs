/*
 * Turns lobby messages into bits and back, and builds the per-protocol unpacker tables. Pack and
 * Unpack run the same three steps in the same order: the ComponentPacker pass over the message's
 * fields, a skip to a byte boundary, then the message's own additional data. PackHeader and
 * UnpackHeader handle a four-byte frame prefix holding a 24-bit size and the Kind. Init prepares
 * ComponentPacker for each message type of a protocol class and returns the Kind-indexed table of
 * Unpack delegates.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Common.Lobby.Protocol
{
    public static class Utility
    {
        public static void Pack<T>(T msg, BitPacker packer) where T : Message
        {
            ComponentPacker<T>.PackComponentData(msg, packer);
            // Moves to the next byte boundary. At bit 13 it skips 8 - 5 = 3 bits to reach 16, but
            // at an already aligned bit 16 it still skips a whole byte to 24. Unpack does the
            // same, so both sides stay in step.
            packer.Skip(8 - packer.BitLength % 8);
            msg.PackAdditionalData(packer);
        }

        public static T Unpack<T>(BitPacker packer) where T : Message, new()
        {
            var msg = new T();
            ComponentPacker<T>.UnpackComponentData(msg, packer);
            packer.Skip(8 - packer.BitLength % 8);
            msg.UnpackAdditionalData(packer);
            return msg;
        }

        public static void PackHeader(byte messageKind, uint messageSize, byte[] array, int offset)
        {
            // The size is stored little-endian in three bytes, so 0x012345 is written as 45 23 01,
            // followed by the kind byte. Bits above 24 are dropped.
            array[offset] = (byte)(messageSize & 0xFF);
            array[offset + 1] = (byte)((messageSize >> 8) & 0xFF);
            array[offset + 2] = (byte)((messageSize >> 16) & 0xFF);
            array[offset + 3] = messageKind;
        }

        public static void UnpackHeader(byte[] array, int offset, out byte messageKind, out uint messageSize)
        {
            // Mirrors PackHeader: it rebuilds the 24-bit size from bytes 0 to 2 and takes the kind
            // from byte 3.
            messageSize = array[offset] | ((uint)array[offset + 1] << 8) | ((uint)array[offset + 2] << 16);
            messageKind = array[offset + 3];
        }

        public static Func<BitPacker, Message>[] Init(Type protocolType, bool generateIL = true)
        {
            // Only public nested types that derive from Message are used, so nested enums, structs
            // and interfaces are skipped.
            Type[] messageTypes = protocolType.GetNestedTypes(BindingFlags.Public);
            messageTypes = messageTypes.Where(t => t.IsSubclassOf(typeof(Message))).ToArray();

            foreach (var messageType in messageTypes)
            {
                Type packerType = typeof(ComponentPacker<>).MakeGenericType(messageType);
                if (generateIL)
                {
                    packerType.GetMethod("Init").Invoke(null, null);
                }
                else
                {
                    // Without runtime generation, the packAction and unpackAction fields are bound
                    // to the static DoCPack and DoCUnpack overloads for this message type, looked
                    // up by reflection in the generated assembly.
                    MethodInfo packMethod = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly")
                        .GetMethod("DoCPack", new Type[] { messageType, typeof(BitPacker) });
                    Delegate packDelegate = Delegate.CreateDelegate(packerType.GetField("packAction").FieldType, packMethod);
                    packerType.GetField("packAction").SetValue(null, packDelegate);

                    MethodInfo unpackMethod = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly")
                        .GetMethod("DoCUnpack", new Type[] { messageType, typeof(BitPacker) });
                    Delegate unpackDelegate = Delegate.CreateDelegate(packerType.GetField("packAction").FieldType, unpackMethod);
                    packerType.GetField("unpackAction").SetValue(null, unpackDelegate);
                }
            }

            // Sized by the number of message types at first, and grown when a larger Kind appears.
            var unpackers = new Func<BitPacker, Message>[messageTypes.Length];
            MethodInfo unpackGeneric = typeof(Utility).GetMethod("Unpack");
            foreach (var messageType in messageTypes)
            {
                // Abstract bases such as GetLeaderboardResult cannot be instantiated and get no
                // slot.
                if (messageType.IsAbstract)
                {
                    continue;
                }
                // Each concrete message needs a parameterless constructor, both here and for
                // Unpack<T>.
                object instance = Activator.CreateInstance(messageType);
                byte kind = (byte)messageType.GetProperty("Kind").GetValue(instance, null);
                MethodInfo unpackMethod = unpackGeneric.MakeGenericMethod(messageType);
                if (kind >= unpackers.Length)
                {
                    Array.Resize(ref unpackers, kind + 1);
                }
                // If two classes report the same Kind, the later one in the loop overwrites the
                // earlier slot.
                unpackers[kind] = (Func<BitPacker, Message>)Delegate.CreateDelegate(typeof(Func<BitPacker, Message>), unpackMethod);
            }
            return unpackers;
        }
    }
}
