/*
 * Defines the network messages for both directions, C2GS and GS2C, along with their one-byte kind
 * tags and the wire packing around them. Init wires a ComponentPacker for every nested message
 * type and for Performance.ClientSample. It either generates the packer at runtime or binds
 * methods from the pregenerated assembly. Version is either computed as a CRC32 of Protocol's type
 * string or loaded from that assembly. Hello sends it, so one of those two calls must come first.
 * Each Pack writes the kind byte and then the fields, and the Unpack helpers skip header bits
 * before reading fields back.
 */
using ES;
using System;
using System.Linq;
using System.Text;
using System.Reflection;

namespace Common.Game {
	public static class Protocol {

		public static uint Version { get; private set; }

		/// <summary>
		/// Any change to Protocol that alters the generated type string changes this hash, and with
		/// it the value Hello sends.
		/// </summary>
		public static uint GetProtocolVersion() {
			StringBuilder sb = new StringBuilder();

			Utility.GenerateTypeString(typeof(Protocol), sb);

			uint version = Utility.ComputeCrc32Hash(Encoding.UTF8.GetBytes(sb.ToString()));
			return version;
		}

		/// <summary>
		/// Uses the protocol name available at runtime to generate the future packet types
		/// </summary>
		public static void CalculateProtocolVersion() {
			Version = GetProtocolVersion();
		}

		/// <summary>
		/// Loads the version from the generated IL
		/// </summary>
		public static void LoadProtocolVersion() {
			// Reads the public static VersionString from the pregenerated type and converts it; a
			// missing type or field throws a NullReferenceException here.
			Version = Convert.ToUInt32(Type
						.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly")
						.GetField("VersionString", BindingFlags.Public | BindingFlags.Static)
						.GetValue(null));
		}

		public static void Init(bool generateIL = true) {
			// Every public nested type of C2GS and GS2C gets a packer, including the abstract
			// Message bases.
			Type[] messageTypes = typeof(C2GS).GetNestedTypes().Union(typeof(GS2C).GetNestedTypes()).ToArray();
			foreach (var msg in messageTypes) {
				var cpType = typeof(ComponentPacker<>).MakeGenericType(msg);
				if (generateIL) {
					// Lets ComponentPacker build its pack and unpack code at runtime.
					cpType.GetMethod("Init").Invoke(null, null);
				}
				else {
					{
						// normal
						var dyn = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoCPack", new Type[] { msg, typeof(BitPacker) });
						// The pregenerated DoCPack overload is picked by this exact message type
						// and bound as the packAction field's delegate type; CreateDelegate throws
						// if the signatures differ.
						Delegate d = Delegate.CreateDelegate(cpType.GetField("packAction").FieldType, dyn);
						cpType.GetField("packAction").SetValue(null, d);
					}
					{
						// ref
						var dyn = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoCUnpack", new Type[] { msg, typeof(BitPacker) });
						// The same binding is done for the unpack direction, using DoCUnpack and
						// unpackAction.
						Delegate d = Delegate.CreateDelegate(cpType.GetField("unpackAction").FieldType, dyn);
						cpType.GetField("unpackAction").SetValue(null, d);
					}
				}
			}



			{
				// Performance.ClientSample
				var cpType = typeof(ComponentPacker<Performance.ClientSample>);
				// ClientSample is a struct, so it uses the by-ref pack and unpack fields, bound to
				// the DoCPack and DoCUnpack overloads that take it by reference.
				if (generateIL) {
					cpType.GetMethod("Init").Invoke(null, null);
				}
				else {
					{
						// packActionRef
						var dyn = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoCPack", new Type[] { typeof(Performance.ClientSample).MakeByRefType(), typeof(BitPacker) });
						Delegate d = Delegate.CreateDelegate(cpType.GetField("packActionRef").FieldType, dyn);
						cpType.GetField("packActionRef").SetValue(null, d);
					}
					{
						// unpackActionRef
						var dyn = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoCUnpack", new Type[] { typeof(Performance.ClientSample).MakeByRefType(), typeof(BitPacker) });
						Delegate d = Delegate.CreateDelegate(cpType.GetField("unpackActionRef").FieldType, dyn);
						cpType.GetField("unpackActionRef").SetValue(null, d);
					}
				}
			}
		}

		// the packet size for these messages can vary wildly; the maximum
		// reliable packet size is 1400
		public const int minPacketSize = 9;
		/// <summary>
		/// Fragments stay 100 bytes under maxPacketSize.
		/// </summary>
		public const int tableFragmentSize = 1300;
		public const int maxPacketSize = 1400;


        /// <summary>
        /// Writes the kind as 8 bits, then the fields that ComponentPacker handles for the concrete
        /// type P.
        /// </summary>
        public static void Pack<P>(P msg, BitPacker packer) where P : Message {
			packer.PackByte((byte)msg.Kind, 8);
			ComponentPacker<P>.PackComponentData(msg, packer);
		}

		/// <summary>
		/// Values count up from 0 in declaration order and travel as one byte, so inserting or
		/// reordering members changes the wire values; Total is 14, the number of kinds before it.
		/// </summary>
		public enum MessageKind : byte {
			Ping,
			MatchDoesNotExist,

			Hello,
			Acknowledge,

			Command,

			FullState,
			PhysicsDesc,
			Profiles,
			Items,
			Cards,
			MatchState,
			MatchResult,
			PendingAchievements,
			PerfReport,

			Total,
		}

		public abstract class Message {
			public abstract MessageKind Kind { get; }
			public abstract void Pack(BitPacker packer);
		}

		public static class GS2C {
			/// <summary>
			/// Skips 72 bits before reading fields, so the buffer must begin with that header; the
			/// kind is not checked against P.
			/// </summary>
			public static P Unpack<P>(BitPacker packer) where P : Message, new() {
				// skip ahead to make it more similar to client to server packing
				packer.Skip(8 + 64); // MessageKind, Session
				P msg = new P();

				ComponentPacker<P>.UnpackComponentData(msg, packer);
				return msg;
			}

			public abstract class Message : Protocol.Message {
				public int ackVersion;
				public int tablesVersion;
				public byte fragment, totalFragments;
				/// <summary>
				/// 24 bits hold counts up to 16,777,215.
				/// </summary>
				[Size(24)] public uint packetsSent;
				[Size(24)] public uint packetsReceived;
			}

			public class Ping : Message {
				public long timestamp;
				public override MessageKind Kind { get { return MessageKind.Ping; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class MatchDoesNotExist : Message {
				public override MessageKind Kind { get { return MessageKind.MatchDoesNotExist; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}			
						
			public class FullState : Message {
				[Size(24)] public int lastAcceptedCommandTime;
				public int lateCommandsCount;
				[Size(24)] public int gameTime;
				public bool debugPause;
				public int profilesVersion;
				public override MessageKind Kind { get { return MessageKind.FullState; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class Profiles : Message {
				public override MessageKind Kind { get { return MessageKind.Profiles; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class PhysicsDesc : Message {
				public override MessageKind Kind { get { return MessageKind.PhysicsDesc; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class Items : Message {
				public override MessageKind Kind { get { return MessageKind.Items; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class Cards : Message {
				public override MessageKind Kind { get { return MessageKind.Cards; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class MatchState : Message {
				public override MessageKind Kind { get { return MessageKind.MatchState; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class MatchResult : Message {
				public override MessageKind Kind { get { return MessageKind.MatchResult; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class PendingAchievements : Message {
				public override MessageKind Kind { get { return MessageKind.PendingAchievements; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class PerfReport : Message {
				public override MessageKind Kind { get { return MessageKind.PerfReport; } }
				public long pingTime;
				public uint sinceTime;
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}
		}

		public static class C2GS {

			/// <summary>
			/// Fills an existing message: the 64-bit session is read first and the kind byte is
			/// skipped after it, so the buffer must hold the session ahead of the kind.
			/// </summary>
			public static void Unpack<P>(P msg, BitPacker packer) where P : Message {
				// try to not change the byte ordering much -- not that important for in game messages
				msg.session = packer.UnpackUInt64(64);
				packer.Skip(8); // MessageKind
				ComponentPacker<P>.UnpackComponentData(msg, packer);
			}

			public abstract class Message : Protocol.Message {
				// Session doesn't need to be sent, since authentication is required.
				// However, this needs to be unpackable
				[DontPack] public ulong session;
			}

			public class Ping : Message {
				public long timestamp;
				public override MessageKind Kind { get { return MessageKind.Ping; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class Hello : Message {
				public uint version;
				public override MessageKind Kind { get { return MessageKind.Hello; } }
				/// <summary>
				/// Stamps the current Protocol.Version on every send; it stays 0 until
				/// CalculateProtocolVersion or LoadProtocolVersion has run.
				/// </summary>
				public override void Pack(BitPacker packer) { version = Protocol.Version; Protocol.Pack(this, packer); }
			}

			public class Acknowledge : Message {
				public int lastStateTime;
				public int profileVersion;
				public int physicsVersion;
				public int itemsVersion;
				public int cardsVersion;
				public int matchResultVersion;
				public int achievementVersion;
				public override MessageKind Kind { get { return MessageKind.Acknowledge; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}

			public class Command : Message {
				[Size(24)] public int localTime;
				[Size(24)] public int lastStateTime;
				[Size(7)] public int leadTime;
				[Size(6)] public uint lerpTime; // range is 0 to 50
				[Size(6)] public uint length; // max range is 0 to 63
											  // these don't need to be sent since they can be derived from time, length
				[DontPack] public Commands.Command[] commands;
				[DontPack] public int mask, index;
				public override MessageKind Kind { get { return MessageKind.Command; } }
				/// <summary>
				/// Header fields go first, and Commands.Pack appends the command list after them,
				/// taking its count from length.
				/// </summary>
				public override void Pack(BitPacker packer) {
					Protocol.Pack(this, packer);
					Commands.Pack(commands, (int)length, mask, index, localTime, packer);
				}
			}

			public class PerfReport : Message {
				public long pingTime;
				public uint startTime;
				public uint endTime;
				public override MessageKind Kind { get { return MessageKind.PerfReport; } }
				public override void Pack(BitPacker packer) { Protocol.Pack(this, packer); }
			}
		}
	}
}
