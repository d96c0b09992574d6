/*
 * Defines the client-to-lobby messages. Each class reports its wire kind byte through Kind and
 * carries public fields for the shared Protocol.Utility packing code. Init builds the unpackers
 * array from these types, and ToBattle is the one message that writes part of its data itself.
 */
using System;

namespace Common.Lobby.Protocol
{
    public static class C2L
    {
        /// <summary>
        /// Kind bytes follow declaration order, from Authorization at 0 to GetMaps at 26, 27 kinds
        /// in all. Inserting or reordering a member shifts every later byte, so both ends must
        /// agree, and a handler array indexed by these kinds needs at least 27 slots.
        /// </summary>
        public enum MessageKind : byte
        {
            Authorization,
            RestoreSession,
            Ping,
            Link,
            CheckAccountLink,
            GetItems,
            GetCards,
            GetProfile,
            GetProfileLevel,
            SetName,
            Purchase,
            PurchaseGoogle,
            Equip,
            Unequip,
            TakeExtractedContent,
            ToBattle,
            ToMainMenu,
            GetServerTime,
            GetGameServers,
            RepairPossession,
            MatchFinishInfoRequest,
            CurrentMatchInfoRequest,
            GetLeaderboardTop,
            GetLeaderboardRelative,
            GetLeaderboardRankByScore,
            GetRandomNames,
            GetMaps
        }

        /// <summary>
        /// Like AuthorizationType, this enum is int-based and numbered by order, so Default and
        /// Internal are both 0.
        /// </summary>
        public enum LinkType
        {
            Default,
            TakeMine,
            TakeTheirs,
            Merge
        }

        public enum AuthorizationType
		{
			Internal,
			GuestSignUp,
			GuestSignIn,
            Vk,
            VkMobile,
            Google,
            Bot
		}

        /// <summary>
        /// Messages without fields carry nothing of their own beyond the Message base fields, such
        /// as messageId.
        /// </summary>
        public class GetServerTime : Message
        {
            /// <summary>
            /// This byte goes into the frame header, and the receiving side uses it to pick the
            /// unpacker and the handler.
            /// </summary>
            public override byte Kind { get { return (byte)MessageKind.GetServerTime; } }
        }

        public class GetGameServers : Message
        {
            public override byte Kind { get { return (byte)MessageKind.GetGameServers; } }
        }

        // lobby
        public class Authorization : Message
        {
            public override byte Kind { get { return (byte)MessageKind.Authorization; } }

			public AuthorizationType authorizationType;
			public string id;
			public string key;
        }

        public class RestoreSession : Message
        {
            public override byte Kind { get { return (byte)MessageKind.RestoreSession; } }

            public ulong userId;
            public Int64 restoreSessionKey;
        }

        // ping pong
        public class Ping : Message
        {
            public override byte Kind { get { return (byte)MessageKind.Ping; } }
        }

        // link
        public class Link : Message
        {
            public override byte Kind { get { return (byte)MessageKind.Link; } }

			public AuthorizationType authorizationType;
            public LinkType linkType;
			public string id;
			public string key;
        }

        public class CheckAccountLink : Message
        {
            public override byte Kind { get { return (byte)MessageKind.CheckAccountLink; } }

            public string googleId;
            public ulong vkId;
        }

        public class GetItems : Message
        {
            public override byte Kind { get { return (byte)MessageKind.GetItems; } }
        }

        public class GetMaps : Message
        {
            public override byte Kind { get { return (byte)MessageKind.GetMaps; } }
        }

        public class GetCards : Message
        {
            public override byte Kind { get { return (byte)MessageKind.GetCards; } }
        }

        public class GetProfile : Message
        {
            public override byte Kind { get { return (byte)MessageKind.GetProfile; } }
        }

        public class GetProfileLevel : Message
        {
            public override byte Kind { get { return (byte)MessageKind.GetProfileLevel; } }

            public ulong userId;
        }

        public class SetName : Message
        {
            public override byte Kind { get { return (byte)MessageKind.SetName; } }

            [Size(512)]
            public string name;
        }
        
        public class Purchase : Message
        {
            public override byte Kind { get { return (byte)MessageKind.Purchase; } }

            /// <summary>
            /// Defaults to 1 when the sender does not set it.
            /// </summary>
            public int amount = 1;
            public ulong price;
        }

        public class Equip : Message
        {
            public override byte Kind { get { return (byte)MessageKind.Equip; } }

            public ulong possession;
            public ulong loadout;
            public EquipmentSlot slot;
        }
           
        public class Unequip : Message
        {
            public override byte Kind { get { return (byte)MessageKind.Unequip; } }

            public ulong loadout;
            public EquipmentSlot slot;
        }

        public class TakeExtractedContent : Message
        {
            public override byte Kind { get { return (byte)MessageKind.TakeExtractedContent; } }

            public ulong extractor;
            public bool forcibly;
        }

        public class ToBattle : Message
        {
            public override byte Kind { get { return (byte)MessageKind.ToBattle; } }

            public string map;
            public ulong matchId;
            /// <summary>
            /// These arrays are not packed as ordinary fields; PackAdditionalData writes them
            /// together as one counted list.
            /// </summary>
            [DontPack] public ulong[] pingAddr;
            [DontPack] public Int32[] pingMs;

            public override void PackAdditionalData(BitPacker packer)
            {
                // A null list is written as count 0, which UnpackAdditionalData reads back as two
                // empty arrays, not as null.
                if (pingAddr == null)
                {
                    packer.PackUInt32(0, 16);
                    return;
                }
                // After a 16-bit count, each entry takes 48 bits of address and 16 bits of ping,
                // so two entries cost 16 + 2 × 64 = 144 bits. The count, addresses and ping values
                // must fit those widths, and pingMs must be at least as long as pingAddr.
                packer.PackUInt32((uint)pingAddr.Length, 16);
                for (var i = 0; i < pingAddr.Length; ++i)
                {
                    packer.PackUInt64(pingAddr[i], 48);
                    packer.PackUInt32((uint)pingMs[i], 16);
                }
            }

            public override void UnpackAdditionalData(BitPacker packer)
            {
                // Reads in the same order and widths that PackAdditionalData writes, and always
                // allocates both arrays.
                var size = (Int32)packer.UnpackUInt32(16);
                pingAddr = new UInt64[size];
                pingMs = new Int32[size];
                for (var i = 0; i < size; ++i)
                {
                    pingAddr[i] = packer.UnpackUInt64(48);
                    pingMs[i] = (Int32)packer.UnpackUInt32(16);
                }
            }
        }
        
        public class PurchaseGoogle : Message
        {
            public override byte Kind { get { return (byte)MessageKind.PurchaseGoogle; } }

            [Size(16384)]
            public string receipt;
        }

        public class ToMainMenu : Message
		{
			public override byte Kind { get { return (byte)MessageKind.ToMainMenu; } }
		}

        public class RepairPossession : Message
        {
            public override byte Kind { get { return (byte)MessageKind.RepairPossession; } }

            public ulong possession;
        }

        public class MatchFinishInfoRequest : Message
        {
            public override byte Kind { get { return (byte)MessageKind.MatchFinishInfoRequest; } }

            public ulong matchId;
        }

        public class CurrentMatchInfoRequest : Message
        {
            public override byte Kind { get { return (byte)MessageKind.CurrentMatchInfoRequest; } }
        }

        public class GetLeaderboardTop : Message
        {
            public override byte Kind { get { return (byte)MessageKind.GetLeaderboardTop; } }

            public ulong league;
        }

        public class GetLeaderboardRelative : Message
        {
            public override byte Kind { get { return (byte)MessageKind.GetLeaderboardRelative; } }
        }

        public class GetLeaderboardRankByScore : Message
        {
            public override byte Kind { get { return (byte)MessageKind.GetLeaderboardRankByScore; } }

            public ulong league;
            public Int32 topScore;
        }

        public class GetRandomNames : Message
        {
            public override byte Kind { get { return (byte)MessageKind.GetRandomNames; } }
        }

		/// <summary>
		/// Null until Init runs; Utility.Init fills it from the message types nested in C2L, with
		/// generateIL passed through unchanged.
		/// </summary>
		public static Func<BitPacker, Message>[] unpackers;

        public static void Init(bool generateIL = true)
        {
            unpackers = Utility.Init(typeof(C2L), generateIL);
        }
	}
}
