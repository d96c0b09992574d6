/*
 * Defines the lobby-to-client messages. Each nested class derives from Message and reports a
 * one-byte Kind from MessageKind. Public fields go through ComponentPacker, while fields marked
 * DontPack are written by hand in PackAdditionalData and read back in the same order in
 * UnpackAdditionalData. Init builds the unpackers table through Utility.Init, so the Kind taken
 * from a header by Utility.UnpackHeader selects unpackers[kind], which returns a filled message.
 * Sender and receiver must agree on field order, bit widths and enum order, since nothing in the
 * stream names a field.
 */
using System;
namespace Common.Lobby.Protocol
{
    public static class L2C
    {
        /// <summary>
        /// Indexed by Kind byte and null until Init runs. A slot with no concrete class of that
        /// Kind holds null.
        /// </summary>
        public static Func<BitPacker, Message>[] unpackers;
        /// <summary>
        /// true builds the packers at runtime; false binds them to prebuilt methods in a generated
        /// assembly, as Utility.Init shows.
        /// </summary>
        public static void Init(bool generateIL = true)
        {
            unpackers = Utility.Init(typeof(L2C), generateIL);
        }
        public class GetServerTimeResult : Message
        {
            [DontPack]
            public DateTime dateTime;
            public override void PackAdditionalData(BitPacker packer)
            {
                // ToBinary fits the ticks and the DateTimeKind into one 64-bit value. FromBinary
                // restores both, and a Local value comes back adjusted to the receiving machine's
                // time zone.
                Int64 serverTimeBinary = dateTime.ToBinary();
                packer.PackSInt64(serverTimeBinary, 64);
            }
            public override void UnpackAdditionalData(BitPacker packer)
            {
                Int64 serverTimeBinary = packer.UnpackSInt64(64);
                dateTime = DateTime.FromBinary(serverTimeBinary);
            }
            public override byte Kind
            {
                get
                {
                    return (byte)MessageKind.GetServerTimeResult;
                }
            }
        }

        public class GetGameServersResult: Message
        {
            [DontPack]
            public UInt64[] ips;
            public override void PackAdditionalData(BitPacker packer)
            {
                // The count takes 16 bits, so at most 65535 entries fit, and each entry keeps only
                // its low 48 bits. ips must be set before packing, since its Length is read.
                packer.PackUInt32((uint)ips.Length, 16);
                for(int i = 0; i < ips.Length; ++i)
                {
                    packer.PackUInt64(ips[i], 48);
                }
            }
            public override void UnpackAdditionalData(BitPacker packer)
            {
                int length = (int)packer.UnpackUInt32(16);
                ips = new UInt64[length];
                for (int i = 0; i < length; ++i)
                {
                    ips[i] = packer.UnpackUInt64(48);
                }
            }
            public override byte Kind
            {
                get
                {
                    return (byte)MessageKind.GetGameServersResult;
                }
            }
        }

        /// <summary>
        /// Member order fixes each byte value on the wire, so inserting or moving a member shifts
        /// every later Kind, and both sides must change together.
        /// </summary>
        public enum MessageKind : byte
        {
            AuthorizationResult,
            RestoreSessionResult,
            Pong,
            LinkResult,
            CheckAccountLink,
            Kick,
            GetItemsResult,
            GetCardsResult,
            GetProfileResult,
            GetProfileLevelResult,
            TransactionResult,
            EquipResult,
            UnequipResult,
            BuyBundleResult,
            SetNameResult,
            PurchaseGoogleResult,
            TakeExtractedContentResult,
            ToBattleResult,
            ToMainMenuResult,
            MatchAward,
            AdditionalMatchAward,
            MatchFinishTable,
            GetServerTimeResult,
            GetGameServersResult,
            RepairPossessionResult,
            CurrentMatchInfoResult,
            GetLeaderboardTopResult,
            GetLeaderboardRelativeResult,
            GetLeaderboardRankByScore,
            GetRandomNamesResult,
            GetMapsResult,
        }

        /// <summary>
        /// Extends TransactionResult, so result is packed along with these fields. Kind is
        /// overridden so the receiver builds this class and not the base.
        /// </summary>
        public class AuthorizationResult : TransactionResult
        {
            public bool isNewUser;
            public ulong userId;
            public DateTime singupDate;
            public int sessionNum;

            public long restoreSessionKey;

            public override byte Kind
            {
                get { return (byte)MessageKind.AuthorizationResult; }
            }
        }

        public class RestoreSessionResult : TransactionResult
        {

            public override byte Kind
            {
                get { return (byte)MessageKind.RestoreSessionResult; }
            }
        }

        public class Pong : Message
        {
            public override byte Kind
            {
                get { return (byte)MessageKind.Pong; }
            }
        }

        public class LinkResult : TransactionResult
        {
            public ulong newUserId;

            public override byte Kind
            {
                get { return (byte)MessageKind.LinkResult; }
            }
        }

        public class CheckAccountLink : Message
        {
            /// <summary>
            /// Flags values combine, so an account linked to both services reports Google | Vk,
            /// which is 3, and an unlinked one reports None.
            /// </summary>
            [Flags]
            public enum AccountType
            {
                None = 0,
                Google = 1 << 0,
                Vk = 1 << 1,
            }
            public AccountType accounts;
            public override byte Kind
            {
                get { return (byte)MessageKind.CheckAccountLink; }
            }
        }
        public class Kick : Message
        {
            public enum Reason
            {
                AfkTime,
            }
            public Reason reason;

            public override byte Kind
            {
                get { return (byte)MessageKind.Kick; }
            }

        }
        public class GetItemsResult : TransactionResult
        {
            [DontPack]
            public ItemTables itemTables;

            /// <summary>
            /// Builds a fresh ItemTables and fills it in full from the stream. Packing uses the
            /// inherited no-op.
            /// </summary>
            public override void UnpackAdditionalData(BitPacker packer)
            {
                itemTables = new ItemTables();
                ES.TableSetPacker.UnpackFull(itemTables, packer);
            }
            public override byte Kind
            {
                get { return (byte)MessageKind.GetItemsResult; }
            }
        }

        public class GetMapsResult : TransactionResult
        {
            [DontPack]
            public MapTables mapTables;

            /// <summary>
            /// Same pattern as GetItemsResult, for map tables.
            /// </summary>
            public override void UnpackAdditionalData(BitPacker packer)
            {
                mapTables = new MapTables();
                ES.TableSetPacker.UnpackFull(mapTables, packer);
            }
            public override byte Kind
            {
                get { return (byte)MessageKind.GetMapsResult; }
            }
        }

        public class GetCardsResult : TransactionResult
        {
            [DontPack]
            public CardTables cardTables;

            /// <summary>
            /// Same pattern as GetItemsResult, for card tables.
            /// </summary>
            public override void UnpackAdditionalData(BitPacker packer)
            {
                cardTables = new CardTables();
                ES.TableSetPacker.UnpackFull(cardTables, packer);
            }
            public override byte Kind
            {
                get { return (byte)MessageKind.GetCardsResult; }
            }
        }

        public class GetProfileResult : TransactionResult
        {
            [DontPack]
            public UserTables userTables;

            /// <summary>
            /// Packs the whole user table set, and unpacking mirrors it into a new UserTables.
            /// </summary>
            public override void PackAdditionalData(BitPacker packer)
            {
                ES.TableSetPacker.PackFull(userTables, packer);
            }
            public override void UnpackAdditionalData(BitPacker packer)
            {
                userTables = new UserTables();
                ES.TableSetPacker.UnpackFull(userTables, packer);
            }
            public override byte Kind
            {
                get { return (byte)MessageKind.GetProfileResult; }
            }
        }
        public class GetProfileLevelResult : Message
        {
            public int level;
            public override byte Kind
            {
                get { return (byte)MessageKind.GetProfileLevelResult; }
            }
        }

        /// <summary>
        /// Every field here, the strings included, goes through ComponentPacker; there is no
        /// hand-written part.
        /// </summary>
        public class ToBattleResult : Message
        {
            public enum Result
            {
                Success,
                UserWithIdNotFound,
                MatchWithIdNotFound,
                AlreadyInMatch,
                AlreadyInMatchRequest,
                WeaponNotEquipped,
                WeaponLeaseExpired,
                CouldNotFindFreeGameServer,
                GameServerResponseFailed,
                SceneDoesNotMatch
            }  
            public Result result;
            public string map;
            public string serverAdress;
            public int serverPort;
            public UInt64 matchId;
            public UInt64 sessionKey;
            public override byte Kind
            {
                get { return (byte)MessageKind.ToBattleResult; }
            }
        }

        public class ToMainMenuResult: Message
        {
            [DontPack]
            public ES.Table<PossessionHealth> possesionHealth;
            [DontPack]
            public ES.Table<Possession> possesion;
            public bool success;
            /// <summary>
            /// Each table is preceded by a one-bit presence flag, health first, then possession. A
            /// null table writes only its 0 bit.
            /// </summary>
            public override void PackAdditionalData(BitPacker packer)
            {
                if(possesionHealth == null)
                {
                    packer.PackByte(0, 1);
                }
                else
                {
                    packer.PackByte(1, 1);
                    ES.TablePacker.PackFull(possesionHealth, packer);
                }
                if (possesion == null)
                {
                    packer.PackByte(0, 1);
                    return;
                }
                packer.PackByte(1, 1);
                ES.TablePacker.PackFull(possesion, packer);
            }
            /// <summary>
            /// Both tables are always allocated, so a null table on the sender arrives as an empty
            /// table here, never as null.
            /// </summary>
            public override void UnpackAdditionalData(BitPacker packer)
            {
                possesionHealth = new ES.Table<PossessionHealth>();
                possesion = new ES.Table<Possession>();
                var present = packer.UnpackByte(1);
                if(present == 1)
                {
                    ES.TablePacker.UnpackFull(possesionHealth, packer);
                }
                present = packer.UnpackByte(1);
                if(present == 1)
                {
                    ES.TablePacker.UnpackFull(possesion, packer);
                }
            }
            public override byte Kind
            {
                get { return (byte)MessageKind.ToMainMenuResult; }
            }
        }

        public struct MatchAwardInfo
        {
            public UInt64 bundle;
            public float amount;
        }

        public class MatchAward : Message
        {
            public UInt64 matchId;
            [DontPack]
            public MatchAwardInfo[] receivedAwards;

            /// <summary>
            /// matchId travels in the automatic part. Here a 16-bit count is followed by a 64-bit
            /// bundle id and a float for each award, so receivedAwards must not be null.
            /// </summary>
            public override void PackAdditionalData(BitPacker packer)
            {
                packer.PackUInt32((UInt32)receivedAwards.Length, 16);
                foreach(var awardInfo in receivedAwards)
                {
                    packer.PackUInt64(awardInfo.bundle, 64);
                    packer.PackSingle(awardInfo.amount);
                }
            }
            public override void UnpackAdditionalData(BitPacker packer)
            {
                var length = packer.UnpackUInt32(16);
                receivedAwards = new MatchAwardInfo[length];
                for(int i = 0; i < length; ++i)
                {
                    UInt64 bundle = packer.UnpackUInt64(64);
                    float amount = packer.UnpackSingle();
                    receivedAwards[i] = new MatchAwardInfo()
                    {
                        bundle = bundle,
                        amount = amount
                    };
                }
            }
            public override byte Kind
            {
                get { return (byte)MessageKind.MatchAward; }
            }
        }
        /// <summary>
        /// Same award layout as MatchAward, without a matchId.
        /// </summary>
        public class AdditionalMatchAward : Message
        {
            [DontPack]
            public MatchAwardInfo[] receivedAwards;
            public override void PackAdditionalData(BitPacker packer)
            {
                packer.PackUInt32((UInt32)receivedAwards.Length, 16);
                foreach (var awardInfo in receivedAwards)
                {
                    packer.PackUInt64(awardInfo.bundle, 64);
                    packer.PackSingle(awardInfo.amount);
                }
            }
            public override void UnpackAdditionalData(BitPacker packer)
            {
                var length = packer.UnpackUInt32(16);
                receivedAwards = new MatchAwardInfo[length];
                for (int i = 0; i < length; ++i)
                {
                    UInt64 bundle = packer.UnpackUInt64(64);
                    float amount = packer.UnpackSingle();
                    receivedAwards[i] = new MatchAwardInfo()
                    {
                        bundle = bundle,
                        amount = amount
                    };
                }
            }
            public override byte Kind
            {
                get { return (byte)MessageKind.AdditionalMatchAward; }
            }
        }

        public class MatchFinishTable : Message
        {
            public UInt64 matchId;
            public bool success;
            [DontPack]
            public ES.Table<MatchFinishUserInfo> matchFinishUserInfo;
            public int score1;
            public int score2;
            /// <summary>
            /// matchId, success and both scores go in the automatic part; only the table is written
            /// after the byte alignment.
            /// </summary>
            public override void PackAdditionalData(BitPacker packer)
            {
                ES.TablePacker.PackFull(matchFinishUserInfo, packer);
            }
            public override void UnpackAdditionalData(BitPacker packer)
            {
                matchFinishUserInfo = new ES.Table<MatchFinishUserInfo>();
                ES.TablePacker.UnpackFull(matchFinishUserInfo, packer);
            }
            public override byte Kind
            {
                get { return (byte)MessageKind.MatchFinishTable; }
            }
        }

        /// <summary>
        /// Base for the results that only report success or failure. Subclasses reuse result and
        /// override Kind, and when this class is sent itself it uses its own TransactionResult
        /// kind.
        /// </summary>
        public class TransactionResult : Message
        {
            public enum Result
            {
                Success,
                Failure
            }
            public Result result;

            public override byte Kind
            {
                get { return (byte)MessageKind.TransactionResult; }
            }
        }

        public class EquipResult : TransactionResult
        {
            public UInt64 equippedId;

            public override byte Kind
            {
                get { return (byte)MessageKind.EquipResult; }
            }
        }

        public class UnequipResult : TransactionResult
        {
            public override byte Kind
            {
                get { return (byte)MessageKind.UnequipResult; }
            }
        }
        public class SetNameResult : TransactionResult
        {
            public override byte Kind
            {
                get { return (byte)MessageKind.SetNameResult; }
            }
        }
        public struct ItemAmount
        {
            public ulong item;
            public int amount;
        }

        /// <summary>
        /// Lets callers read the item amounts of either BuyBundleResult or
        /// TakeExtractedContentResult through one property.
        /// </summary>
        public interface IBuyOperationResult
        {
            ItemAmount[] ItemAmount { set; get; }
        }

        public class BuyBundleResult : Message, IBuyOperationResult
        {
            public enum Result
            {
                Success,
                Failure
            }
            public Result result;

            [DontPack]
            ItemAmount[] itemAmount;

            public ItemAmount[] ItemAmount
            {
                get { return itemAmount; }
                set { itemAmount = value; }
            }

            public override byte Kind
            {
                get { return (byte)MessageKind.BuyBundleResult; }
            }

            /// <summary>
            /// A null itemAmount is sent as count 0, followed by a 64-bit item id and a 32-bit
            /// signed amount for each entry.
            /// </summary>
            public override void PackAdditionalData(BitPacker packer)
            {
                int n = 0;
                if(itemAmount != null)
                {
                    n = itemAmount.Length;
                }
                packer.PackSInt32(n, 32);
                for(int i = 0; i < n; ++i)
                {
                    packer.PackUInt64(itemAmount[i].item, 64);
                    packer.PackSInt32(itemAmount[i].amount, 32);
                }
            }
            /// <summary>
            /// A count of 0 or below gives an empty array, so itemAmount is never null after
            /// unpacking.
            /// </summary>
            public override void UnpackAdditionalData(BitPacker packer)
            {
                var n = packer.UnpackSInt32(32);
                if(n <= 0)
                {
                    itemAmount = new ItemAmount[] { };
                }
                else
                {
                    itemAmount = new ItemAmount[n];
                    for(int i = 0; i < n; ++i)
                    {
                        itemAmount[i].item = packer.UnpackUInt64(64);
                        itemAmount[i].amount = packer.UnpackSInt32(32);
                    }
                }
            }
        }

        public class TakeExtractedContentResult : Message, IBuyOperationResult
        {
            public enum Result
            {
                Success,
                Failure
            }
            public Result result;

            [DontPack]
            ItemAmount[] itemAmount;
            public ItemAmount[] ItemAmount
            {
                get { return itemAmount; }
                set { itemAmount = value; }
            }
            public override byte Kind
            {
                get { return (byte)MessageKind.TakeExtractedContentResult; }
            }

            public override void PackAdditionalData(BitPacker packer)
            {
                int n = 0;
                if (itemAmount != null)
                {
                    n = itemAmount.Length;
                }
                packer.PackSInt32(n, 32);
                for (int i = 0; i < n; ++i)
                {
                    packer.PackUInt64(itemAmount[i].item, 64);
                    packer.PackSInt32(itemAmount[i].amount, 32);
                }
            }
            /// <summary>
            /// Unlike BuyBundleResult, a count of 0 or below returns early and leaves itemAmount
            /// null.
            /// </summary>
            public override void UnpackAdditionalData(BitPacker packer)
            {
                var n = packer.UnpackSInt32(32);
                if (n <= 0)
                {
                    return;
                }
                itemAmount = new ItemAmount[n];
                for (int i = 0; i < n; ++i)
                {
                    itemAmount[i].item = packer.UnpackUInt64(64);
                    itemAmount[i].amount = packer.UnpackSInt32(32);
                }
            }
        }

        public class PurchaseGoogleResult : Message
        {
            public bool success;
            public override byte Kind
            {
                get { return (byte)MessageKind.PurchaseGoogleResult; }
            }
        }

        public class RepairPossessionResult: Message
        {
            public bool success;

            public override byte Kind
            {
                get { return (byte)MessageKind.RepairPossessionResult; }
            }
        }

        /// <summary>
        /// Base for the leaderboard lists. The three arrays are parallel, and index i of ids, names
        /// and scores describes one entry.
        /// </summary>
        public abstract class GetLeaderboardResult : Message
        {
            [DontPack]
            public UInt64[] ids;
            [DontPack]
            public string[] names;
            [DontPack]
            public Int32[] scores;

            /// <summary>
            /// The count comes from names.Length cast to a byte, so 300 names are sent as 44. The
            /// arrays are then written one after another, all ids, all names, then all scores. ids
            /// and scores are written in full, so the reader stays in step only when all three
            /// arrays have the same length.
            /// </summary>
            public override void PackAdditionalData(BitPacker packer)
            {
                packer.PackByte((byte)names.Length, 8);
                foreach(var id in ids)
                {
                    packer.PackUInt64(id, 64);
                }
                foreach (var name in names)
                {
                    packer.PackString(name, 512);
                }
                foreach(var score in scores)
                {
                    packer.PackSInt32(score, 32);
                }
            }
            /// <summary>
            /// Reads one count and uses it for all three arrays, in the same column order as the
            /// packing.
            /// </summary>
            public override void UnpackAdditionalData(BitPacker packer)
            {
                var length = packer.UnpackByte(8);
                this.ids = new UInt64[length];
                this.names = new string[length];
                this.scores = new Int32[length];
                for(int i = 0; i < length; ++i)
                {
                    ids[i] = packer.UnpackUInt64(64);
                }
                for (int i = 0; i < length; ++i)
                {
                    names[i] = packer.UnpackString(512);
                }
                for (int i = 0; i < length; ++i)
                {
                    scores[i] = packer.UnpackSInt32(32);
                }
            }
        }

        public class GetLeaderboardTopResult : GetLeaderboardResult
        {
            public override byte Kind
            {
                get { return (byte)MessageKind.GetLeaderboardTopResult; }
            }
            /// <summary>
            /// Starts at -1 until the sender sets a rank; rank and score travel in the automatic
            /// part.
            /// </summary>
            public long rank = -1;
            public int score;
        }

        public class GetLeaderboardRelativeResult : GetLeaderboardResult
        {
            public override byte Kind
            {
                get { return (byte)MessageKind.GetLeaderboardRelativeResult; }
            }
        }

        /// <summary>
        /// Carries a TransactionResult outcome plus the rank found for a score.
        /// </summary>
        public class GetLeaderboardRankByScoreResult : TransactionResult
        {
            public long rank;
            public override byte Kind
            {
                get { return (byte)MessageKind.GetLeaderboardRankByScore; }
            }
        }

        public class GetRandomNamesResult : Message
        {
            [DontPack]
            public string[] names;
            /// <summary>
            /// Same 8-bit count as the leaderboard lists, so more than 255 names wrap; names must
            /// not be null.
            /// </summary>
            public override void PackAdditionalData(BitPacker packer)
            {
                packer.PackByte((byte)names.Length, 8);
                foreach (var name in names)
                {
                    packer.PackString(name, 512);
                }
            }
            public override void UnpackAdditionalData(BitPacker packer)
            {
                var length = packer.UnpackByte(8);
                names = new string[length];
                for (int i = 0; i < length; ++i)
                {
                    names[i] = packer.UnpackString(512);
                }
            }

            public override byte Kind
            {
                get
                {
                    return (byte)MessageKind.GetRandomNamesResult;
                }
            }
        }

        public class CurrentMatchInfoResult : Message
        {
            public override byte Kind
            {
                get
                {
                    return (byte)MessageKind.CurrentMatchInfoResult;
                }
            }
            public UInt64 matchId;
        }
    }
}
