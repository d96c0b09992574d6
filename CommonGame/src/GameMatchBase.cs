/*
 * Runs the client side of a match. Game-server messages arrive split into fragments, are
 * reassembled and decompressed, and are applied as diffs against versions kept in per-kind history
 * sets; full game states land in a tick-indexed ring of snapshots. Update is the per-frame entry
 * point: it pumps the message queues, accepts new states, advances simulation at 30 ticks per
 * second with the local avatar predicted netLeadTime ticks ahead of the estimated server tick and
 * the rest shown netLerpTime ticks behind it, then sends commands or hellos and acknowledgements.
 * Each newly received state is checked against the avatar state saved locally for that tick, and
 * on a mismatch the local prediction is re-run from it. ProcessNetStats tunes the lead time, lerp
 * time and server-tick estimate from recent packet statistics. StartMatch must run before Update,
 * and history, avatarStateHistory, commands, phyBoss and processors, which this class reads but
 * never assigns, must be set before these run.
 */
using System;
using System.Diagnostics;
using System.Linq;
using BEPUutilities;
using BEPUphysics;
using Common.Game.Input;
using Common.Game.Physics;
using ES;
using static Common.Game.Protocol;
using AutoServer;

namespace Common.Game {
	public abstract class GameMatchBase {

		/// <summary>
		/// Reassembles one kind of message that the server splits into fragments of 1300 bytes, up
		/// to 50 of them, into buffer. Fragments are grouped by tablesVersion: a fragment with a
		/// different version discards the flags of the previous one, so a partly received version
		/// is abandoned as soon as another starts.
		/// </summary>
		public class FragmentCollector {
			public byte[] buffer;
			public int version;
			/// <summary>
			/// totalFragments is taken from the first fragment of the current version; fullSize is
			/// known only once the last fragment has arrived.
			/// </summary>
			public int totalFragments, fullSize;
			public bool[] received;
			/// <summary>
			/// Bytes received since TakeProfilingMeasures last cleared it; repeated fragments count
			/// too, since it is added after the duplicate check.
			/// </summary>
			public int incomingCounter;

			public FragmentCollector(){
				// 50 slots of 1300 bytes give a 65000-byte buffer; Add rejects any message
				// claiming more fragments than there are slots.
				int size = 50;
				buffer = new byte[size * 1300];
				received = new bool[size];
				// Starting at -1 makes the first Add with any other version reset the flags and
				// take that message's fragment count.
				version = -1;
			}
			
			public void Add(GS2C.Message msg, BitPacker packer){
				// Out-of-range counts or indices are dropped silently, which keeps every buffer
				// offset inside the 65000 bytes.
				if (msg.totalFragments < 1 || msg.totalFragments > received.Length) return;
				if (msg.fragment < 0 || msg.fragment >= msg.totalFragments) return;
				// A changed version restarts collection; a stray fragment of an older version
				// arriving later also counts as a change and wipes the newer version's progress.
				if (version != msg.tablesVersion){
					version = msg.tablesVersion;
					totalFragments = msg.totalFragments;
					Array.Clear(received, 0, received.Length);
				}
				
				// Same version but a larger fragment count than first seen: the index would fall
				// outside the tracked range, so the fragment is ignored.
				if (msg.fragment >= totalFragments) return;
				
				int size = 1300;
				// Only the last fragment carries its own length, in 16 bits before the payload;
				// the others are a full 1300 bytes. For 3 fragments whose last holds 200 bytes,
				// fullSize is 2 * 1300 + 200 = 2800.
				if (msg.fragment == msg.totalFragments - 1){
					size = (int)packer.UnpackUInt32(16);
					if (size > 1300) return;
					fullSize = (msg.totalFragments - 1) * 1300 + size;
				}
				
				// A fragment already stored is not copied again; completeness is decided by the
				// flags, not by the data.
				if (!received[msg.fragment]){
					packer.UnpackBlock(buffer, msg.fragment * 1300, size);
					received[msg.fragment] = true;
				}
				
				incomingCounter += size;
			}
			
			/// <summary>
			/// True once every fragment index below totalFragments has been flagged; before any
			/// Add, totalFragments is 0 and the loop returns true. The flags stay set until the
			/// version changes, so a later fragment of an already completed version makes the
			/// caller see it complete again.
			/// </summary>
			public bool IsComplete(){
				bool complete = true;
				for (int i = 0; i < totalFragments; i ++) complete &= received[i];
				return complete;
			}
		}
		
		/// <summary>
		/// ProfileBegin and ProfileEnd calls in this class are paired on every return path,
		/// including early returns that close two nested sections at once.
		/// </summary>
		protected abstract void ProfileBegin(string name);
		protected abstract void ProfileEnd();
		/// <summary>
		/// Sampled each frame into perfHistory and converted from KB to MB by a right shift of 10.
		/// </summary>
		protected abstract uint UsedMemoryKB { get; }
		protected abstract uint UnusedMemoryKB { get; }
		protected abstract uint ReservedMemoryKB { get; }
		protected MatchMonitor monitor;
		/// <summary>
		/// Static, so it holds the log of whichever match was constructed last, and Kill clears it.
		/// </summary>
		public static Debug.ILogger Log {get; private set;}

		/// <summary>
		/// Mirrors the server's pause flag from full states; while set, ProcessGameState zeroes
		/// UpdateLag so no ticks run.
		/// </summary>
		private bool debugPause = false;
		/// <summary>
		/// Started in StartMatch; every millisecond time in this class is read from it.
		/// </summary>
		protected System.Diagnostics.Stopwatch timer = new Stopwatch();
		protected uint totalTickCount = 0;
		protected uint totalFrameCount = 0;
		/// <summary>
		/// Real milliseconds not yet simulated. Each tick consumes 1000/30 ms, so the value can go
		/// negative and carry a deficit into the next frame.
		/// </summary>
		private float UpdateLag = 0;
		private long LastTickTime = 0;
		public Net net;

		/// <summary>
		/// Set by the profile and table receivers and by hellos; RecvMatchState assigns it too,
		/// clearing it once the first state is applied. Update sends one Acknowledge per frame
		/// while it is set and then clears it.
		/// </summary>
		private bool sendAck = false;
		private long lastHello = 0;
		/// <summary>
		/// gsLastDataRecievedTime is refreshed only by full-state fragments and match results and
		/// drives the connection timeout; lastDataRecievedTime is also refreshed by the other table
		/// messages.
		/// </summary>
		protected long gsLastDataRecievedTime = 0;
		protected long lastDataRecievedTime = 0;

		/// <summary>
		/// All network timings are in ticks. The lead time is kept between
		/// netConstraintsMinLeadTime and netConstraintsMaxLeadTime minus netConstraintsLeadCap,
		/// that is 3 to 40, and a prediction running 47 or more ticks past the newest received
		/// state stops advancing.
		/// </summary>
		protected const int netConstraintsLeadCap               = 7;
		protected const long GSConnectionTimeoutSeconds         = 15;
		protected const int netConstraintsMinLeadTime           = 3;
		protected const int netConstraintsMaxLeadTime           = 47;
		
		/// <summary>
		/// The lerp time stays within 3 to 15 ticks; the shown state may run up to 9 ticks past the
		/// newest received one.
		/// </summary>
		protected const int netConstraintsMinLerpTime           = 3;
		protected const int netConstraintsMaxLerpTime           = 15;
		protected const int netConstraintsMaxExtrapolationTime  = 9;
		
		/// <summary>
		/// The lead time changes by at most 5 ticks per evaluation, aiming for 2 commands buffered
		/// on the server; the apply-delay target is 0, meaning the newest state equals the shown
		/// tick.
		/// </summary>
		protected const int netConstraintsMaxLeadTimeCorrectionSpeed = 5;
		protected const float netConstraintsServerPredictedTimeThreshold = 1.0f;
		protected const int netConstraintsServerCommandsBufferThreshold = 2;
		protected const int netConstraintsServerApplyDelayThreshold = 0;

		/// <summary>
		/// Ring indices are taken as time &amp; mask, so each mask must equal its count minus one,
		/// with the count a power of two; 64 maps every tick onto slots 0 to 63.
		/// </summary>
		public int MaxHistoryCount = 64;
		public int MaxHistoryMask = 64 - 1;
		public int MaxCommandsCount = 64;
		public int MaxCommandsMask = 64 - 1;
		public int MaxSendCount = 16;
		
		/// <summary>
		/// One received server snapshot. time tells which tick the slot currently holds; a slot
		/// whose time differs from the tick being looked up is treated as absent.
		/// </summary>
		protected struct History {
			public int time;
			public GameStateTables tables;
			public UserTables profiles;
		}

		/// <summary>
		/// Predicted values of the local avatar and its current weapon at one tick, compared field
		/// by field with the server state for the same tick to detect misprediction.
		/// </summary>
		public struct SavedAvatarState {
			public int time;
			public ulong id;
			public Vector3 pos;
			public uint ammoInClip;
			public uint ammoInInventory;
			public ulong currentWeapon;
			public CharacterState characterState;
			public Hands.State handsState;
			public KnifeState.State knifeState;
			public ChangingWeapon.State changingWeaponState;
		}

		/// <summary>
		/// Reference wrapper passed as the context object to query callbacks, so their writes into
		/// state persist after the callback returns.
		/// </summary>
		public class SavedAvatarStateInternal {
			public SavedAvatarState state;
		}

		/// <summary>
		/// Times of the last three command sends. SendCommands starts each packet at the oldest of
		/// them, so every command rides in up to three consecutive packets.
		/// </summary>
		const int netCommandDuplicateCount              = 3;
		private int netCommandSentCount                 = 0;
		private int[] netCommandSentTime                = new int[netCommandDuplicateCount];
		
		/// <summary>
		/// Statistics begin only after 10 new states have been received, are kept in 64-entry
		/// rings, and are evaluated each time the ring index reaches a multiple of 12.
		/// </summary>
		private const int netStatisticsStartFill        = 10;
		private const int netStatisticsChangeInterval   = 12;
		private const int netStatisticsBufferSize       = 64;
		
		private int netServerReceivedPacketCount        = 0;
		private int netServerReceivedPacketIndex        = 0;
		/// <summary>
		/// netServerBufferedCommands holds, per state, how many ticks the server's last accepted
		/// command was ahead of that state. The other two hold the state's tick minus the estimated
		/// server tick, and the newest received tick minus the shown tick.
		/// </summary>
		private int[] netServerBufferedCommands         = new int[netStatisticsBufferSize];
		private int[] netServerPredicionTimeDelta       = new int[netStatisticsBufferSize];
		private int[] netServerApplyDelayTime           = new int[netStatisticsBufferSize];

		/// <summary>
		/// netLerpTime is how many ticks behind the estimated server tick the shown state is, and
		/// netLeadTime how many ticks ahead of it the local prediction runs. netServerTime is the
		/// estimated current server tick, advanced once per tick and corrected by ProcessNetStats.
		/// </summary>
		public int netLerpTime                          = 8;
		public int netLeadTime                          = 30;
		public int netServerTime                        = 0;

		
		public ES.Table<PossessionHealth> possessionHealthUpdate = new ES.Table<PossessionHealth>();

		/// <summary>
		/// When prediction is ahead of its target lead, the first tick of every twelfth frame is
		/// skipped, so an excess drains by at most one tick per 12 frames.
		/// </summary>
		public const int idleTicksTime = 12;
		public int debugShowLead = 0;
		public int debugShowTicksPerFrame = 0;
		public int debugShowRawTicksPerFrame = 0;
		/// <summary>
		/// False for the first tick of a frame and true for each further tick of the same frame.
		/// </summary>
		public bool isExtraTick = false;
		public bool replayMode = false;
		public bool predictedFromFullState = false;
		/// <summary>
		/// Last whole-tick correction applied to netServerTime; cleared when each measurement
		/// window closes.
		/// </summary>
		public int serverTimeCorrection = 0;
		/// <summary>
		/// Scratch list of ids fed to id-joined queries; it is cleared and refilled before each
		/// use.
		/// </summary>
		public ES.IdTables helperIdList = new ES.IdTables();
		public bool isPacketLoss = false;
		public bool isHighPing = false;
		public long GSCurrentTimeout = 0;
		public long DataCurrentTimeout = 0;
		public ulong localUserID;
		public ulong localClientID;
		public ulong localAvatarID;
		public int localTime;
		protected int replayDelay;
		protected int observedTime;
		public int deathTime;
		protected ulong deathSource;
		protected int deathSourceLead;
		public int respawnCount;
		public GameState gamestate;
		protected ES.TableComparer comparer;
		protected Processors<GameState> processors;
		public bool matchResultRecieved;
		
		/// <summary>
		/// Double-buffered window counters: measureCounters accumulates, and every 4 seconds the
		/// two objects swap so that displayCounters holds the finished window.
		/// </summary>
		protected Counters displayCounters = new Counters();
		private Counters measureCounters = new Counters();

		protected class Counters {
			public long measureTime = 0;
			public int frames = 0;
			public int localTime = 0;
			public uint packetsSentToServer;
			public uint packetsReceivedFromServer;
			public uint packetsSentByServer;
			public uint packetsReceivedByServer;
			
			public Counters() {
				measureTime = 0;
				localTime = 0;
				Reset();
			}
			
			public void Reset() {
				frames = 0;
			}
		}
		
		/// <summary>
		/// One 1 MiB output buffer shared by every receive path; its contents are valid only until
		/// the next Decompress.
		/// </summary>
		protected byte[] compressionBuffer;
		protected Compressor.RLE0 compressor;
		protected uint packetsSentToServer      = 0;
		protected uint packetsReceivedFromServer= 0;
		protected uint packetsSentByServer      = 0;
		protected uint packetsReceivedByServer  = 0;
		public float packetsSentLost;
		public float packetsRecvLost;
		public int totalIncomingBytesPerSecGamestate;
		public int totalIncomingBytesPerSecMatchstate;
		public int totalIncomingBytesPerSecAchievements;
		public int totalOutgoingBytesPerSecCmd;
		public int totalOutgoingCountCommand;
		public int totalOutgoingCountCommandSelf;
		public int totalCommandSize;
		protected int lastSentPacketSizeCommand = 0;
		
		private int frameSentPacketSizeCommand = 0;
		private int frameSentCountCommandSelf = 0;
		private int frameSentCountCommand = 0;
		

		public ES.TablePacker tablePacker;
		/// <summary>
		/// Each set keeps recent versions of one table kind, as many as StartMatch passes in, so
		/// that a diff sent against an acknowledged version can be applied.
		/// </summary>
		protected HistoryTableSet<MatchStateTables> historyMatchStateTables;
		protected HistoryTableSet<ItemTables> historyItemTables;
		protected HistoryTableSet<CardTables> historyCardTables;
		protected HistoryTableSet<PhyDescTables> historyPhyDescTables;
		protected HistoryTableSet<UserTables> historyProfiles;
		protected HistoryTableSet<GameStateTables> historyGameStateTables;
		protected HistoryTableSet<AchievementTables> historyAchievementTables;
		/// <summary>
		/// One collector per message kind; MatchState and MatchResult share matchFragments.
		/// </summary>
		protected FragmentCollector stateFragments = new FragmentCollector();
		protected FragmentCollector profileFragments = new FragmentCollector();
		protected FragmentCollector itemFragments = new FragmentCollector();
		protected FragmentCollector cardFragments = new FragmentCollector();
		protected FragmentCollector physicsFragments = new FragmentCollector();
		protected FragmentCollector matchFragments = new FragmentCollector();
		protected FragmentCollector achievementFragments = new FragmentCollector();
		
		/// <summary>
		/// lastReceivedTime is the newest server tick accepted into history, or -1 before any.
		/// lastAppliedTime is gamestate's time after the last ApplyFullState, and lastConfirmedTime
		/// the newest command time the server reported accepting.
		/// </summary>
		public int lastReceivedTime = -1;
		protected int lastCommandSentTime = -1;
		protected int lastAppliedTime = -1;
		protected int lastConfirmedTime = -1;
		protected GameModeTDM gameMode;
		protected PhyBoss phyBoss;
		public PhyBepuScene phyScene;
		/// <summary>
		/// Received snapshots indexed by tick &amp; MaxHistoryMask; a slot is overwritten when a
		/// tick 64 later is stored.
		/// </summary>
		protected History[] history;
		protected int serverCommandLateCount;
		/// <summary>
		/// Saved predicted states indexed by tick &amp; MaxCommandsMask, the same ring size as
		/// commands.
		/// </summary>
		public SavedAvatarState[] avatarStateHistory;
		private SavedAvatarStateInternal tempState = new SavedAvatarStateInternal();
		/// <summary>
		/// Scratch tables reused by every ApplyFullState and interpolation step instead of
		/// allocating per tick.
		/// </summary>
		private GameStateTables tmpGSTables = new GameStateTables();
		private History tmpHistory = new History{time = -1, tables = new GameStateTables(), profiles = new UserTables()};

		public class LocalInput {
			public ulong localAvatarId;
			public Buttons buttons;
			public Vector2 moveVector;
			public float yaw, pitch;
			public bool respawn;
			public ulong hitMannequinID;
			public HitBoxType hitBoxType;
		}

		public LocalInput localInput;
		protected Buttons prevButtons;
		/// <summary>
		/// Input commands indexed by tick &amp; MaxCommandsMask; SendCommands passes the whole
		/// array with a start index and a length.
		/// </summary>
		public Commands.Command[] commands;
		protected int lastInputTime;

		/// <summary>
		/// Built once by the Make methods in StartMatch; each captures queries prepared up front.
		/// </summary>
		private System.Func<int, GameStateTables, bool> CheckLocalCommandsNoMisprediction;
		private System.Action<GameStateTables, GameState, ulong> RestoreLocalAvatar;
		private System.Action<GameStateTables, CardTables, UserTables> fixupRecievedCharSheets;
		private System.Action<GameStateTables> fillFullStateComponents;
		private System.Action PumpIncomingQueues;
		protected AutoServer.Server www;

		/// <summary>
		/// Per-frame client samples indexed by totalFrameCount modulo Performance.HistorySize, read
		/// back by RecvPerfReport.
		/// </summary>
		private Performance.History<Performance.ClientSample> perfHistory = new Performance.History<Performance.ClientSample>();
		
		/// <summary>
		/// The fields ending in Frame accumulate over a measurement window and are copied to the
		/// matching public fields when TakeProfilingMeasures closes the window.
		/// </summary>
		private int serverFutureCommandsMinFrame = int.MaxValue;
		private int serverFutureCommandsMaxFrame = 0;
		private int applyLagMinFrame = int.MaxValue;
		private int applyLagMaxFrame = 0;
		private int idleTickCountFrame = 0;
		private int extrapolatedTickCountFrame = 0;
		public int serverFutureCommandsMin;
		public int serverFutureCommandsMax;
		public int idleTickCount;
		public int extrapolatedTickCount;
		public int applyLagMin = int.MaxValue;
		public int applyLagMax;
		public int serverCommandLoss;
		public bool mispredicted;
		public bool applyTimeout;


		public abstract void Start();
		protected abstract void UpdatePhysics();
		protected abstract void SetLocalController();
		protected abstract void SetControllers();
		protected abstract void UpdateProxy();
		protected abstract void ProcessGSTimeout();
		protected abstract void OnMatchDoesNotExist();

		/// <summary>
		/// Only sets up the network link, logging, packer and compression buffers; the match state
		/// itself is created later by StartMatch.
		/// </summary>
		protected GameMatchBase(Net net, MatchMonitor monitor){
			this.net = net;
			localUserID = net.UserID;
			this.monitor = monitor;
			Log = monitor.Log;
			localInput = new LocalInput();
			tablePacker = new TablePacker();
			compressionBuffer = new byte[1048576];
			compressor = new Compressor.RLE0();
		}
		
		/// <summary>
		/// Shared by every query prepared in this class.
		/// </summary>
		protected ES.QueryExecutor queryExecutor = new QueryExecutor(null);

		/// <summary>
		/// Resets all timing state and builds fresh history sets, a new GameState and game mode,
		/// then the processor delegates. Those Make calls capture gamestate and the history sets,
		/// so they must come after them. history must already hold MaxHistoryCount entries, and
		/// phyBoss must be set.
		/// </summary>
		public void StartMatch(){
			totalTickCount = 0;
			totalFrameCount = 0;
			lastHello = 0;
			localClientID = 0;
			localAvatarID = 0;
			localTime = 0;
			replayDelay = 0;
			observedTime = 0;
			deathTime = 0;
			respawnCount = 0;
			lastReceivedTime = -1;
			lastCommandSentTime = -1;
			lastAppliedTime = -1;
			lastConfirmedTime = -1;
			serverCommandLateCount = 0;
			lastInputTime = 0;
			// Each slot gets its own tables, which RecvFullStates later fills in place.
			for (int i = 0; i < MaxHistoryCount; i ++){
				history[i].tables = new GameStateTables();
				history[i].profiles = new UserTables();
			}
			// The numbers are how many versions of each kind are kept as diff bases.
			historyMatchStateTables = new HistoryTableSet<MatchStateTables>(32, monitor.Log, tablePacker);
			historyItemTables = new HistoryTableSet<ItemTables>(8, monitor.Log, tablePacker);
			historyCardTables = new HistoryTableSet<CardTables>(8, monitor.Log, tablePacker);
			historyPhyDescTables = new HistoryTableSet<PhyDescTables>(8, monitor.Log, tablePacker);
			historyProfiles = new HistoryTableSet<UserTables>(16, monitor.Log, tablePacker);
			historyGameStateTables = new HistoryTableSet<GameStateTables>(64, monitor.Log, tablePacker);
			historyAchievementTables = new HistoryTableSet<AchievementTables>(16, monitor.Log, tablePacker);
			comparer = new TableComparer();
			gamestate = new GameState(monitor, comparer, phyBoss.tables, new UserTables(), new ItemTables(), new CardTables(), new MatchStateTables(), new InputActionTables(), new NavAgentTables(), new AchievementTables(), null);
			// Raises the local entity id counter by ten million. Full-state copies keep
			// gamestate's gameEntity range, so entities created locally keep drawing ids from this
			// raised counter.
			gamestate.tables.gameEntity.nextID += 10000000;
			gameMode = new GameModeTDM(gamestate, queryExecutor, null);
			gamestate.MakeProcessorProduceCardsActions(queryExecutor);
			MakeFillFullStateProcessor();
			MakeRestoreLocalAvatar();
			MakeCheckLocalCommandsNoMisprediction();
			MakeFixupReceivedCharsheets(queryExecutor);
			MakePumpIncomingQueues();
			net.log = monitor.Log;
			// Receive times start now, so the 15-second timeout counts from the start of the match
			// rather than from timer zero.
			timer.Start();
			gsLastDataRecievedTime = timer.ElapsedMilliseconds;
			lastDataRecievedTime = timer.ElapsedMilliseconds;
		}

		public virtual void Kill(){
			Log = null;
		}

		protected virtual void HideLoadingScreen(){}

		/// <summary>
		/// Builds the processor that records the local avatar's predicted state at localTime into
		/// avatarStateHistory, for CheckLocalCommandsNoMisprediction to compare when the server
		/// state of that tick arrives. It does nothing without a local avatar or in replay mode.
		/// </summary>
		[ProcessorMakerAttribute(ProcessorName.SaveLocalAvatar)]
		public System.Action<GameState> MakeSaveLocalAvatar(QueryExecutor queryExecutor){
			// Starts from an id list, joins the avatar's components, then follows currentWeapon to
			// the weapon entity for its changingWeapon state.
			var localQuery = new Query().Join<IdTables>().Components(ts => ts.ids)
				.Join<GameStateTables>().Components(ts => ts.characterState, ts => ts.hands, ts => ts.knifeState, ts => ts.transformation, ts => ts.currentWeapon)
				.Join<GameStateTables>(ts => ts.currentWeapon, c => c.weapon).Components(ts => ts.changingWeapon)
				.Prepare(queryExecutor);

			// Weapons owned by the local avatar, restricted by the id list below to the current
			// weapon.
			var ammoQuery = new Query().Join<IdTables>().Components(ts => ts.ids)
				.Join<GameStateTables>().Components(ts => ts.weapon, c => c.owner == localAvatarID, ts => ts.weaponAmmo)
				.Prepare(queryExecutor);
				
			return delegate(GameState gamestate){
				if (localAvatarID == 0 || replayMode) return;
				helperIdList.ids.Clear();
				helperIdList.ids.Add(localAvatarID);
				// A fresh record each tick, so any field a query does not reach stays at its
				// default; if the avatar is not found, currentWeapon stays 0 and the ammo lookup
				// finds nothing.
				tempState.state = new SavedAvatarState { id = localAvatarID, time = localTime}; 
				localQuery.Exec(tempState, helperIdList, gamestate.tables, gamestate.tables, delegate(SavedAvatarStateInternal avatarState, 
					ulong tmpId, ref EmptyIdComponent tmp,
					ulong avatarID, ref CharacterState state, ref Hands hands, ref KnifeState knifeState, ref Transformation trans, ref CurrentWeapon currentWeapon ,
					ulong weaponID, ref ChangingWeapon changingWeapon) {
					avatarState.state.pos = trans.position;
					avatarState.state.currentWeapon = weaponID;
					avatarState.state.characterState = state;
					avatarState.state.changingWeaponState = changingWeapon.state;
					avatarState.state.handsState = hands.state;
					avatarState.state.knifeState = knifeState.state;
				});
				helperIdList.ids.Clear();
				helperIdList.ids.Add(tempState.state.currentWeapon);
				ammoQuery.Exec(tempState, helperIdList, gamestate.tables,  delegate(SavedAvatarStateInternal avatarState, ulong tmpId, ref EmptyIdComponent tmp,
					ulong id, ref Weapon weapon, ref WeaponAmmo ammo) {
					avatarState.state.ammoInInventory = ammo.ammoInInventory;
					avatarState.state.ammoInClip = ammo.ammoInClip;
				});
				// Written even when neither query matched, so the slot always ends up holding this
				// tick.
				avatarStateHistory[localTime & MaxCommandsMask] = tempState.state;
				};
		}
		
		/// <summary>
		/// Builds the check run when a server state for serverTime arrives. It returns true only if
		/// the saved prediction for that tick belongs to the current local avatar and matches the
		/// server within 0.05 units of position and on every listed state and ammo field. False
		/// makes AcceptFullState re-predict from the server state.
		/// </summary>
		private void MakeCheckLocalCommandsNoMisprediction(){
			var localQuery = new Query().Join<IdTables>().Components(ts => ts.ids)
				.Join<GameStateTables>().Components(ts => ts.characterState, ts => ts.hands, ts => ts.knifeState, ts => ts.characterController, ts => ts.currentWeapon)
				.Join<GameStateTables>(ts => ts.currentWeapon, c => c.weapon).Components(ts => ts.changingWeapon)
				.Prepare(queryExecutor);

			CheckLocalCommandsNoMisprediction = delegate(int serverTime, GameStateTables tables){
				ProfileBegin("CheckLocalCommandsNoMisprediction");
				bool restore = false;
				var oldAvatar = avatarStateHistory[serverTime & MaxCommandsMask];
				// A slot left from 64 ticks earlier, or one saved for another avatar, leaves the
				// result false, which forces re-prediction.
				if (oldAvatar.time == serverTime && localAvatarID == oldAvatar.id) {
					restore = true;
					helperIdList.ids.Clear();
					helperIdList.ids.Add(localAvatarID);
					localQuery.Exec(gamestate, helperIdList, tables, tables,
						delegate(GameState gs, ulong tmpId, ref EmptyIdComponent tmp,
						ulong avatarID, ref CharacterState state, ref Hands hands, ref KnifeState knifeState, ref CharacterController gsCtrl, ref CurrentWeapon currentWeapon ,
						ulong weaponID, ref ChangingWeapon changingWeapon) {
						// Squared distance is compared with 0.0025, that is 0.05 units: a saved
						// 1.00 against a server 1.04 on one axis gives 0.0016, still a match.
						restore &= (gsCtrl.position - oldAvatar.pos).LengthSquared() < 0.0025f;
						// If the saved weapon has no ammo row on the server, the comparison cannot
						// be made and counts as a misprediction.
						if (!tables.weaponAmmo.Exists(oldAvatar.currentWeapon)) {
							restore = false;
							return;
						}
						var ammo = tables.weaponAmmo.GetCopy(oldAvatar.currentWeapon);
						restore &= ammo.ammoInClip == oldAvatar.ammoInClip;
						restore &= ammo.ammoInInventory == oldAvatar.ammoInInventory;
						restore &= weaponID == oldAvatar.currentWeapon;
						restore &= state.body == oldAvatar.characterState.body;
						restore &= state.move == oldAvatar.characterState.move;
						restore &= state.aim == oldAvatar.characterState.aim;
						restore &= hands.state == oldAvatar.handsState;
						restore &= knifeState.state == oldAvatar.knifeState;
						restore &= state.ground == oldAvatar.characterState.ground;
						restore &= changingWeapon.state == oldAvatar.changingWeaponState;
						// On a mismatch the differing fields are collected into one trace message;
						// mispredicted stays set until the measurement window closes.
						if (!restore) {
							mispredicted = true;
							string llog = "";
							if (ammo.ammoInClip != oldAvatar.ammoInClip || ammo.ammoInInventory != oldAvatar.ammoInInventory) {
								llog += "ammo " + ammo.ammoInClip + "/" + ammo.ammoInInventory + " != " + oldAvatar.ammoInClip + "/" + oldAvatar.ammoInInventory + "\n";
							}

							if (weaponID != oldAvatar.currentWeapon) {
								llog += "currentWeapon " + weaponID + " != " + oldAvatar.currentWeapon + "\n";
							}
							if (state.body != oldAvatar.characterState.body) {
								llog += "state.body " + state.body + " != " + oldAvatar.characterState.body + "\n";
							}
							if (state.move != oldAvatar.characterState.move) {
								llog += "state.move " + state.move + " != " + oldAvatar.characterState.move + "\n";
							}
							if (state.aim != oldAvatar.characterState.aim) {
								llog += "state.aim " + state.aim + " != " + oldAvatar.characterState.aim + "\n";
							}
							if (state.ground != oldAvatar.characterState.ground) {
								llog += "state.ground " + state.ground + " != " + oldAvatar.characterState.ground + "\n";
							}
							if (hands.state != oldAvatar.handsState) {
								llog += "hands " + hands.state + " != " + oldAvatar.handsState + "\n";
							}
							if (knifeState.state != oldAvatar.knifeState) {
								llog += "knifeState " + knifeState.state + " != " + oldAvatar.knifeState + "\n";
							}
							if (changingWeapon.state != oldAvatar.changingWeaponState) {
								llog += "changingWeaponState " + changingWeapon.state + " != " + oldAvatar.changingWeaponState + "\n";
							}
							gamestate.Log.Trace(Debug.LogTag.Avatar, "avatar serverTime=" + serverTime + "\nlocalTime=" + localTime + "\n" + llog +
								"pos="+gsCtrl.position + " saved="+oldAvatar.pos + " err=" + (gsCtrl.position - oldAvatar.pos).Length() + localAvatarID);
						}
					});
				} 
				ProfileEnd();
				return restore;
			};
		}

		/// <summary>
		/// Copies one component from src into dst for the id only when src has it; when src lacks
		/// it, dst is left as it was rather than emptied.
		/// </summary>
		private void CloneLocalComponent<T>(ulong localID, ES.Table<T> collectionDst, ES.Table<T> collectionSrc) where T:struct, ES.IComponent {
			T tmp = new T();
			if (collectionSrc.TryGetCopy(localID, ref tmp)) collectionDst.AddReplace(localID, tmp);
		}

		/// <summary>
		/// Builds the step that runs after gamestate was overwritten with a delayed server state.
		/// It puts back the local avatar's components and those of its weapons from savedGS, along
		/// with its current card uses, its own shot and hit effects and the shot table. The query
		/// filters read the localAvatarID field, which callers set equal to the argument before
		/// calling.
		/// </summary>
		private void MakeRestoreLocalAvatar(){
			
			ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1f<Weapon>.Prepared weaponQuery = new Query().Join<GameStateTables>().Components(ts => ts.weapon, c => c.owner == localAvatarID).Prepare(queryExecutor);
			ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1f<WeaponShotEffect>.Prepared shotQuery = new Query().Join<GameStateTables>().Components(ts => ts.weaponShotEffect, c => c.shooter == localAvatarID).Prepare(queryExecutor);
			ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1f<WeaponHitEffect>.Prepared hitQuery = new Query().Join<GameStateTables>().Components(ts => ts.weaponHitEffect, c => c.shooter == localAvatarID).Prepare(queryExecutor);

			RestoreLocalAvatar = delegate(GameStateTables savedGS, GameState gamestate, ulong localAvatarID) {
				// An avatar absent from the saved tables leaves the server state as it is.
				if (!savedGS.avatar.Exists(localAvatarID)) return;
				
				CloneLocalComponent(localAvatarID, gamestate.tables.transformation, savedGS.transformation);
				CloneLocalComponent(localAvatarID, gamestate.tables.characterController, savedGS.characterController);
				CloneLocalComponent(localAvatarID, gamestate.tables.bodyVelocity, savedGS.bodyVelocity);
				CloneLocalComponent(localAvatarID, gamestate.tables.endurance, savedGS.endurance);
				CloneLocalComponent(localAvatarID, gamestate.tables.jumpCooldown, savedGS.jumpCooldown);
				CloneLocalComponent(localAvatarID, gamestate.tables.shootCooldown, savedGS.shootCooldown);
				CloneLocalComponent(localAvatarID, gamestate.tables.aiming, savedGS.aiming);
				CloneLocalComponent(localAvatarID, gamestate.tables.look, savedGS.look);
				CloneLocalComponent(localAvatarID, gamestate.tables.hands, savedGS.hands);
				CloneLocalComponent(localAvatarID, gamestate.tables.knifeState, savedGS.knifeState);
				CloneLocalComponent(localAvatarID, gamestate.tables.currentWeapon, savedGS.currentWeapon);
				CloneLocalComponent(localAvatarID, gamestate.tables.barrelDirection, savedGS.barrelDirection);
				CloneLocalComponent(localAvatarID, gamestate.tables.spreadState, savedGS.spreadState);
				CloneLocalComponent(localAvatarID, gamestate.tables.viewKickState, savedGS.viewKickState);
				CloneLocalComponent(localAvatarID, gamestate.tables.gunKickState, savedGS.gunKickState);
				
				// Weapons are looked up in savedGS, so locally owned weapons are restored even
				// when the server state has not caught up.
				weaponQuery.Exec(gamestate, savedGS, delegate(GameState gs, ulong weaponID, ref Weapon weapon){
					CloneLocalComponent(weaponID, gamestate.tables.weapon, savedGS.weapon);
					CloneLocalComponent(weaponID, gamestate.tables.weaponTrigger, savedGS.weaponTrigger);
					CloneLocalComponent(weaponID, gamestate.tables.reloading, savedGS.reloading);
					CloneLocalComponent(weaponID, gamestate.tables.weaponAmmo, savedGS.weaponAmmo);
					CloneLocalComponent(weaponID, gamestate.tables.changingWeapon, savedGS.changingWeapon);
				});
				
				CloneLocalComponent(localAvatarID, gamestate.tables.characterSheetParams, savedGS.characterSheetParams);
				CloneLocalComponent(localAvatarID, gamestate.tables.characterState, savedGS.characterState);
				CloneLocalComponent(localAvatarID, gamestate.tables.characterStateCards, savedGS.characterStateCards);
				
				// The card ids come from the saved tables, so the restored card uses match the
				// saved avatar state.
				ulong weaponCardID = savedGS.currentWeaponCard.GetCopy(localAvatarID).weaponCardInUse;
				CloneLocalComponent(weaponCardID, gamestate.tables.cardsToUse, savedGS.cardsToUse);
				
				ulong moveCardID = savedGS.characterStateCards.GetCopy(localAvatarID).moveCardInUse;
				CloneLocalComponent(moveCardID, gamestate.tables.cardsToUse, savedGS.cardsToUse);
				
				
				// The server's effects for the local shooter are replaced with the locally saved
				// ones; other shooters' effects keep the server values.
				gamestate.tables.weaponShotEffect.RemoveAll(x => x.shooter == localAvatarID);
				gamestate.tables.weaponHitEffect.RemoveAll(x => x.shooter == localAvatarID);
				shotQuery.Exec(gamestate, savedGS, delegate(GameState gs, ulong oldEffectID, ref WeaponShotEffect oldEffect) {
					gs.tables.weaponShotEffect.AddReplace(oldEffectID, oldEffect);
				});
				hitQuery.Exec(gamestate, savedGS, delegate(GameState gs, ulong oldEffectID, ref WeaponHitEffect oldEffect) {
					gs.tables.weaponHitEffect.AddReplace(oldEffectID, oldEffect);
				});

				gamestate.tables.shot.Copy(savedGS.shot);
			};
		}

		/// <summary>
		/// Takes hit indicators and damage markers from the snapshot slot for time; a slot holding
		/// another tick is copied as it is.
		/// </summary>
		private void RestoreServerHits(int time) {
			gamestate.tables.hitIndicator.Copy(history[time & MaxHistoryMask].tables.hitIndicator);
			gamestate.tables.damageMarker.Copy(history[time & MaxHistoryMask].tables.damageMarker);
		}
		
		/// <summary>
		/// Called for each newer state received. In replay mode, an avatar of the local client in
		/// the state ends the replay. Otherwise, with a live local avatar outside a frozen match,
		/// prediction running ahead of the state by less than 47 ticks is checked and re-run only
		/// on a mismatch. Prediction at or behind the state is reset to its tick plus netLeadTime
		/// and re-run, or the avatar is dropped if the state lacks it.
		/// </summary>
		private void AcceptFullState(ref History fs){
			ProfileBegin("AcceptFullState");
			
			if (replayMode){
				if (fs.tables.avatar.First(a => a.client == localClientID) != 0){
					DisableReplayMode();
					UpdateLag = 0;
				}
			} else if (localAvatarID != 0 && !gameMode.IsFrozen(gamestate.matchState)){
				// Example with netLeadTime 30 and state tick 100: localTime 130 is only checked,
				// while localTime 150, 50 ahead, is reset to 130 and re-run.
				if (localTime - fs.time < netConstraintsMaxLeadTime){
					if (localTime > fs.time) {
						if (fs.tables.avatar.Exists(localAvatarID) && !CheckLocalCommandsNoMisprediction(fs.time, fs.tables)){
							PredictFromFS(ref fs);
						}
					} else {
						if (fs.tables.avatar.Exists(localAvatarID)) {
							localTime = fs.time + netLeadTime;
							PredictFromFS(ref fs);
						} else {
							localAvatarID = 0;
						}
						// Marks the measurement window as one in which prediction was reset rather
						// than checked.
						applyTimeout = true;
					}
				} else {
					localTime = fs.time + netLeadTime;
					PredictFromFS(ref fs);
					applyTimeout = true;
				}
			}
			
			ProfileEnd();
		}

		/// <summary>
		/// Replaces gamestate with the server state, keeping gamestate's entity id range so locally
		/// created ids continue, then ticks forward from the state's tick to localTime. With state
		/// tick 100 and localTime 130, the loop runs ticks 101 to 129 and the final Tick runs 130,
		/// thirty in all, leaving localTime at 130.
		/// </summary>
		private void PredictFromFS(ref History fs){
			ProfileBegin("Prokrutka");
			predictedFromFullState = true;
			
			EIDRange eidRange = gamestate.tables.gameEntity;
			ProfileBegin("copy gs");
			gamestate.tables.Copy(fs.tables);
			gamestate.tables.gameEntity = eidRange;
			int restoreTime = gamestate.Time;
			monitor.UpdateTime(restoreTime);
			ProfileEnd();
			
			SetLocalController();
			SetControllers();

			gamestate.Log.Trace(Debug.LogTag.Machine, "replay state " + restoreTime + "->" + localTime, localAvatarID);
			int stopTime = localTime;
			for (localTime = restoreTime + 1; localTime < stopTime; localTime ++){
				Tick();
			}
			Tick();
			// Shot and hit effects of the local avatar produced during the re-run are removed.
			gamestate.tables.weaponShotEffect.RemoveAll(x => x.shooter == localAvatarID);
			gamestate.tables.weaponHitEffect.RemoveAll(x => x.shooter == localAvatarID);
			
			ProfileEnd();
		}
		
		/// <summary>
		/// Shows a server snapshot, exact or interpolated. It saves gamestate's tables into
		/// tmpGSTables, copies the snapshot in while keeping the entity id range, finds the local
		/// client and avatar, records deaths and respawns, then puts the local avatar's prediction
		/// back from the saved copy. In replay mode the followed avatar is restored from history at
		/// the killer's lerp offset instead.
		/// </summary>
		private void ApplyFullState(ref History fs){
			ProfileBegin("ApplyFullState");
			
			EIDRange gmSave = gamestate.tables.gameEntity;
			ProfileBegin("copy1");
			// Must come before the copy below, because RestoreLocalAvatar reads the local
			// prediction from this copy.
			tmpGSTables.Copy(gamestate.tables);
			ProfileEnd();
			ProfileBegin("copy2");
			gamestate.tables.Copy(fs.tables);
			gamestate.tables.gameEntity = gmSave;
			int time = gamestate.Time;
			monitor.UpdateTime(time);
			ProfileEnd();

			// First yields 0 when nothing matches, as the checks below assume when they treat 0 as
			// no client or no avatar.
			localClientID = gamestate.tables.client.First(c => c.user == localUserID);
			
			if (!replayMode){
				ulong prevAvatarID = localAvatarID;
				localAvatarID = gamestate.tables.avatar.First(a => a.client == localClientID);
				// Any change to a nonzero avatar id counts, including the first spawn.
				if (localAvatarID != prevAvatarID && localAvatarID > 0) respawnCount ++;
				// The avatar disappeared: remember the tick and, if the death log names a killer
				// whose client has a connection rating, that killer's avatar and lerp time for a
				// later replay.
				if (localAvatarID == 0 && prevAvatarID != 0){
					deathTime = time;
					deathSource = 0;
					ulong eid = fs.tables.deathLog.First(dl => dl.victimAvatarId == prevAvatarID);
					if (eid != 0){
						DeathLog log = fs.tables.deathLog.GetCopy(eid);
						ulong killerClientID = log.killerClientId;
						ConnectionRating conRating = default(ConnectionRating);

						if (fs.tables.connectionRating.TryGetCopy(killerClientID, ref conRating)){
							deathSource = log.killerAvatarId;
							deathSourceLead = (int)conRating.lerpTime;
						}
					}
				}
			} else {
				// In replay mode the followed avatar is the killer; once it is gone, nothing is
				// followed.
				if (gamestate.tables.avatar.Exists(deathSource)){
					localAvatarID = deathSource;
				} else {
					localAvatarID = 0;
				}
			}
			
			gamestate.profiles = fs.profiles;
			
			if (localAvatarID != 0){
				if (!replayMode){
					if (!gameMode.IsFrozen(gamestate.matchState)){
						ProfileBegin("RestoreLocalAvatar");
						RestoreLocalAvatar(tmpGSTables, gamestate, localAvatarID);
						RestoreServerHits(lastReceivedTime);
						ProfileEnd();
					}
				} else {
					// Looks up history deathSourceLead ticks after the shown tick. With
					// gamestate.Time 200 and a lead of 8, tick 208 is used directly if stored;
					// otherwise the nearest stored ticks below and above, each searched up to 64
					// away, are interpolated, so 206 and 210 give p = 0.5.
					int replayTime = gamestate.Time + deathSourceLead;
					History h = history[replayTime & MaxHistoryMask];
					
					if (h.time == replayTime){
						RestoreLocalAvatar(h.tables, gamestate, localAvatarID);
						RestoreServerHits(replayTime);
					} else {
						int lo = replayTime - 1;
						int hi = replayTime + 1;
						while (history[lo & MaxHistoryMask].time != lo && replayTime - lo < MaxHistoryCount) lo --;
						History hlo = history[lo & MaxHistoryMask];
						while (history[hi & MaxHistoryMask].time != hi && hi - replayTime < MaxHistoryCount) hi ++;
						History hhi = history[hi & MaxHistoryMask];
						// If either neighbour is missing, nothing is restored on this step.
						if (hlo.time == lo && hhi.time == hi){
							tmpGSTables.Copy(hlo.tables);
							tmpGSTables.gameTime.AddReplace(1, new GameTime{time = replayTime});
							float p = (float)(replayTime - lo) / (hi - lo);
							Interpolator.Interpolate(tmpGSTables, hhi.tables, p);
							RestoreLocalAvatar(tmpGSTables, gamestate, localAvatarID);
							RestoreServerHits(lo);
						}
					}
				}
			}
			
			UpdatePhysics();	// it is necessary for working weapon rays for local avatar even when frozen or replay
			
			// The death log comes from the newest received snapshot rather than the shown one, so
			// it does not lag by the lerp time.
			gamestate.tables.deathLog.Copy(history[lastReceivedTime & MaxHistoryMask].tables.deathLog);
			lastAppliedTime = gamestate.Time;
			ProfileEnd();
		}

		/// <summary>
		/// Builds a processor that, for each equipped weapon whose possession has no mega card yet,
		/// adds a card named after its item and a forge request at the possession's upgrade level
		/// from the profiles. Possessions that already have a card are skipped, so each is added
		/// once.
		/// </summary>
		[ProcessorMakerAttribute(ProcessorName.UpdateLocalMegaCards)]
		public System.Action<GameState> MakeUpdateLocalMegaCards(ES.QueryExecutor queryExecutor){
			var weaponQuery = new Query().Join<GameStateTables>().Components(ts => ts.weapon, ts => ts.equippedPossession, ts => ts.equippedItem).Prepare(queryExecutor);
			return delegate(GameState gamestate){
				weaponQuery.Exec(gamestate, gamestate.tables, delegate(GameState gs, ulong weaponID, ref Weapon weapon, ref EquippedPossesion equippedPossession, ref EquippedItem equippedItem){
					if (!gs.megaCards.card.Exists(equippedPossession.possession)){

						gs.megaCards.card.Add(equippedPossession.possession, new Card{name = "weapon " + equippedItem.item});
						int level = gs.profiles.possessionUpgrade.GetCopy(equippedPossession.possession).level;
						gs.tables.forgeMegaCardWeapon.Add(equippedPossession.possession, new ForgeMegaCardWeapon{item = equippedItem.item, weapon = weaponID, level = level});
					}
				});
			};
		}
		
		/// <summary>
		/// The card layout of a received state's avatars (FixupReceivedCharsheets): the card steps
		/// in their order from forging, so that the mega cards of the weapons they carry exist
		/// before ApplyCards applies them.
		/// </summary>
		[ProcessorMakerAttribute(ProcessorName.UpdateCharacterSheetCardsLayout)]
		public System.Action<GameState> MakeUpdateCharacterSheetCardsLayout(ES.QueryExecutor queryExecutor){
			var steps = new[] { MakeUpdateLocalMegaCards(queryExecutor), GameState.MakeProcessorPrepareMegaCardsWeapon(queryExecutor), GameState.MakeProcessorForgeMegaCards(queryExecutor),
				GameState.MakeProcessorCharacterStateCards(queryExecutor), GameState.MakeProcessorWeaponCards(queryExecutor) };
			// The five steps are built once, with their queries prepared, and are then run on
			// every call.
			return delegate(GameState gamestate){
				foreach (var step in steps) step(gamestate);
			};
		}
		
		/// <summary>
		/// Runs one prediction step at localTime. gamestate.Time is set to localTime only while the
		/// processors run and is then put back, so it keeps reporting the tick of the last applied
		/// server state. Processors are skipped while the match is frozen or in replay, though the
		/// tick is still counted.
		/// </summary>
		private void Tick(){
			ProfileBegin("Tick");
			debugShowRawTicksPerFrame ++;
			gamestate.StartTick();
			int observed = gamestate.Time;
			observedTime = observed;
			gamestate.Time = localTime;
			monitor.time = localTime;
			SetLocalController();
			totalTickCount ++;
			if (!gameMode.IsFrozen(gamestate.matchState) && !replayMode)
				gamestate.RunProcessors(processors.actions, ProfileBegin, ProfileEnd);
			gamestate.Time = observed;
			ProfileEnd();
		}
		
		public virtual void EnableReplayMode(ulong avatarId){}
		public virtual void DisableReplayMode(){}

		/// <summary>
		/// One 30 Hz step. It advances the estimated server tick, steers the prediction toward
		/// netLeadTime ahead of it, runs one local tick, and applies the snapshot for the shown
		/// tick netLerpTime behind it: taken exactly, interpolated between neighbours, or held from
		/// the newest state.
		/// </summary>
		private void AdvanceOneTick(){
			netServerTime ++;
			// Prediction already 47 or more ticks past the newest state: stop and wait for data.
			if (localTime - lastReceivedTime > netConstraintsMaxLeadTime) {
				idleTickCountFrame ++;
				return;
			}
			
			ProfileBegin("AdvanceOneTick");
			
			// Positive when prediction is ahead of the estimated server tick; the target is
			// netLeadTime.
			int timingError = localTime - netServerTime;
			if (timingError < netLeadTime) {
				// Prediction fell behind the server estimate itself: resync to the newest state
				// and catch up from its tick.
				if (timingError < 0){
					localTime = netServerTime + netLeadTime;
					ApplyFullState(ref history[lastReceivedTime & MaxHistoryMask]);
					timingError = Math.Max (lastReceivedTime - netServerTime, 0);
					localTime = lastReceivedTime;
				}
				// ускоряем время для сгаживания
				int catchUpTicks = netLeadTime - timingError;
				// The pre-decrement runs catchUpTicks - 1 extra ticks, and the normal step below
				// adds one more. With a lead of 30 and timingError 27, two extra ticks plus one
				// make the gap 30 again.
				while (-- catchUpTicks > 0){
					localTime ++;
					if (localAvatarID != 0 && !replayMode) Tick();
					else processors.actions[(int)ProcessorName.UpdateLight](gamestate);
				}
			}
			else if (timingError > netLeadTime && !isExtraTick && totalFrameCount % idleTicksTime == 0) {
				idleTickCountFrame ++;
				ProfileEnd();
				return;
			}
			
			// Tick of the snapshot to show: the estimated server tick minus netLerpTime, or in
			// replay mode localTime minus replayDelay.
			int delayedTime = 0;
			if (!replayMode) {
				delayedTime = netServerTime - netLerpTime;
			} else {
				delayedTime = localTime - replayDelay;
				// put inputs into the command that were not already sent
				commands[localTime & MaxCommandsMask] = new Commands.Command();
				commands[localTime & MaxCommandsMask].time = localTime;
				if (localInput.respawn || gamestate.Time >= deathTime + 90) {
					commands[localTime & MaxCommandsMask].buttons |= Buttons.Respawn;
				}
				localInput.respawn = false;
			}
			

			// In every branch the local tick runs before ApplyFullState, because ApplyFullState
			// saves gamestate first and restores the local avatar from that copy, keeping this
			// tick's prediction.
			if (history[delayedTime & MaxHistoryMask].time == delayedTime) {
				ProfileBegin("Perfecto");
				localTime ++;
				if (localAvatarID != 0 && !replayMode) Tick();
				else processors.actions[(int)ProcessorName.UpdateLight](gamestate);
				ApplyFullState(ref history[delayedTime & MaxHistoryMask]);
				ProfileEnd();
			} else if (delayedTime < lastReceivedTime){
				ProfileBegin("Interpolation");
				int lo = delayedTime;
				int hi = delayedTime;
				while (history[lo & MaxHistoryMask].time != lo) if (--lo < delayedTime - MaxHistoryCount) {
					idleTickCountFrame ++;
					// The two ends close both the Interpolation and the AdvanceOneTick sections.
					ProfileEnd();
					ProfileEnd();
					return;
				}
				while (history[hi & MaxHistoryMask].time != hi) hi ++;
				localTime ++;
				
				tmpHistory.tables.Copy(history[lo & MaxHistoryMask].tables);
				tmpHistory.tables.gameTime.AddReplace(1, new GameTime{time = delayedTime});
				tmpHistory.profiles = history[lo & MaxHistoryMask].profiles;
				
				if (hi > lo){
					float p = (float)(delayedTime - lo) / (hi - lo);
					ES.Interpolator.Interpolate(tmpHistory.tables, history[hi & MaxHistoryMask].tables, p);
				}
				
				if (localAvatarID != 0 && !replayMode) Tick();
				else processors.actions[(int)ProcessorName.UpdateLight](gamestate);
				ApplyFullState(ref tmpHistory);
				ProfileEnd();
			} else if (delayedTime - lastReceivedTime < netConstraintsMaxExtrapolationTime){
				ProfileBegin("Extrapolation");
				localTime ++;
				
				tmpHistory.tables.Copy(history[lastReceivedTime & MaxHistoryMask].tables);
				tmpHistory.tables.gameTime.AddReplace(1, new GameTime{time = delayedTime});
				tmpHistory.profiles = history[lastReceivedTime & MaxHistoryMask].profiles;
				
				if (localAvatarID != 0 && !replayMode) Tick();
				else processors.actions[(int)ProcessorName.UpdateLight](gamestate);
				ApplyFullState(ref tmpHistory);
				extrapolatedTickCountFrame ++;
				ProfileEnd();
			} else {
				idleTickCountFrame ++;
			}
			
			ProfileEnd();
		}

		/// <summary>
		/// Turns elapsed real time into ticks at 30 per second, at most 10 per frame, and returns
		/// how many ran. Before the first state is applied, it waits for a stored newest snapshot,
		/// applies it and starts prediction netLeadTime past it. Until more than 10 states have fed
		/// the statistics, ticks only advance the clocks and run UpdateLight; after that each one
		/// is an AdvanceOneTick.
		/// </summary>
		private int ProcessGameState(){
			int debugTickCount = 0;
			long currentTime = timer.ElapsedMilliseconds;
			UpdateLag += (currentTime - LastTickTime);
			LastTickTime = currentTime;
			if (UpdateLag > 500) { // little window delay
				UpdateLag = 0;
				return debugTickCount;
			}
			if (debugPause) {
				UpdateLag = 0;
			}
			// A negative lag is a deficit left by the last tick of a previous frame, so this frame
			// runs none.
			if (UpdateLag <= 0){
				return 0;
			}
			
			ProfileBegin("ProcessGameState");
			isExtraTick = false;
			
			if (localTime == 0){
				UpdateLag = 0;
				if (lastReceivedTime > 0) {
					netServerTime = lastReceivedTime;
					if (history[lastReceivedTime & MaxHistoryMask].time == lastReceivedTime) {
						ApplyFullState(ref history[lastReceivedTime & MaxHistoryMask]);
						localTime = lastReceivedTime + netLeadTime;
						HideLoadingScreen();
					}
				}
			} else {
				// With 70 ms pending, the loop runs three times, going from 70 to 36.7 to 3.3 to
				// -30, and the -30 carries into the next frame.
				while (UpdateLag > 0 && debugTickCount < netStatisticsStartFill) {
					UpdateLag -= 1000f / 30;
					// Starts the replay once the player is dead, a killer is known and the newest
					// state allows respawn now; the -1 that GetRespawnTime returns for unknown
					// does not start it.
					if (!replayMode && deathSource != 0 && localAvatarID == 0 && GetRespawnTime() == 0) {
						EnableReplayMode(deathSource);
					}
					if (!IsFinished()){
						if (netServerReceivedPacketCount > netStatisticsStartFill){
							AdvanceOneTick();
						} else {
							// Simple mode: keep prediction at least netLeadTime past the newest
							// state and the server estimate at least at that state's tick.
							if (lastReceivedTime + netLeadTime > localTime) localTime = lastReceivedTime + netLeadTime;
							if (lastReceivedTime > netServerTime) netServerTime = lastReceivedTime;
							netServerTime ++;
							processors.actions[(int)ProcessorName.UpdateLight](gamestate);
							localTime ++;
						}
					} else {
						// After the match result, every tick resets the state instead of
						// simulating.
						ResetGameState();
					}
					debugTickCount ++;
					// Every tick after the first in a frame is an extra tick, which AdvanceOneTick
					// never idles on.
					isExtraTick = true;
				}
			}

			ProfileEnd();
			return debugTickCount;
		}

		/// <summary>
		/// Per-frame entry point. Table messages are pumped before full states, so the profiles and
		/// tables a state depends on are present when it is decoded; ticks run next, then
		/// statistics, then sending. Before the first state is applied, it sends a Hello at most
		/// every 50 ms and requests an acknowledgement; afterwards it sends commands.
		/// </summary>
		public void Update() {
			ProfileBegin("Update");
			debugShowRawTicksPerFrame = 0;
			totalFrameCount++;
			UpdateProxy();
			PumpIncomingQueues();
			ProfileBegin("RecvFullStates");
			RecvFullStates();
			ProfileEnd();
			GSCurrentTimeout = timer.ElapsedMilliseconds - gsLastDataRecievedTime;

			DataCurrentTimeout = timer.ElapsedMilliseconds - lastDataRecievedTime;

			// Range over the window of how far the newest received tick is ahead of the shown
			// tick.
			applyLagMaxFrame = Math.Max(lastReceivedTime - gamestate.Time, applyLagMaxFrame);
			applyLagMinFrame = Math.Min(lastReceivedTime - gamestate.Time, applyLagMinFrame);
			
			// After 15 seconds without full-state data or a match result, ProcessGSTimeout is
			// called every frame until data arrives.
			if (GSCurrentTimeout > GSConnectionTimeoutSeconds * 1000) {
				ProcessGSTimeout();
			}
			debugShowTicksPerFrame = ProcessGameState();

			ProcessNetStats();

			if (localTime == 0) {
				var time = timer.ElapsedMilliseconds;
				if (time > lastHello + 50){
					net.Send(new C2GS.Hello());
					packetsSentToServer ++;
					sendAck = true;
					lastHello = time;
				}
			} else {
				ProfileBegin("SendCommands");
				SendCommands();
				ProfileEnd();
			}
			if (sendAck){
				ProfileBegin("SendAck");
				// Reports the newest received state tick and the current version of every table
				// set.
				var ack = new C2GS.Acknowledge{
					lastStateTime = lastReceivedTime,
					profileVersion = gamestate.profiles.Version,
					physicsVersion = gamestate.phyDescTables.Version,
					itemsVersion = gamestate.items.Version,
					cardsVersion = gamestate.cards.Version,
					matchResultVersion = gamestate.matchState.Version,
					achievementVersion = gamestate.pendingAchievements.Version,
				};
				net.Send(ack);
				packetsSentToServer ++;
				sendAck = false;
				ProfileEnd();
			}
			TakeProfilingMeasures();
			
			ProfileEnd();
		}
		
		/// <summary>
		/// Sends the commands from the time of the send two sends back, or from lastReceivedTime if
		/// later, up to localTime, so each command is repeated in up to three packets. Does nothing
		/// if localTime has not advanced since the last send.
		/// </summary>
		private void SendCommands(){
			if (localTime <= lastCommandSentTime) return;
			// Slot of the oldest of the last three sends: after sends 0 to 4, the next is send 5,
			// and (5 - 3 + 1) % 3 = 0 is the slot written by send 3. Before any send, slot 0 holds
			// 0, so lastReceivedTime is the start.
			int commandsTailIndex = Math.Max(netCommandSentCount - netCommandDuplicateCount + 1, 0) % netCommandDuplicateCount;
			
			int commandsSentCleanIndex = Math.Max(netCommandSentTime[commandsTailIndex], lastReceivedTime);
			int commandsSentLength = localTime - commandsSentCleanIndex + 1;
			// The ring holds 64 commands, so at most 63 are sent: localTime 200 with a start of
			// 120 would be 81, cut to 63 starting at 138. Early on, localTime itself caps the
			// length.
			if (commandsSentLength >= MaxCommandsCount){
				commandsSentLength = Math.Min(MaxCommandsCount - 1, localTime);
				commandsSentCleanIndex = localTime - commandsSentLength + 1;
			}
			// A start past localTime, when lastReceivedTime is ahead, becomes an empty range at
			// index 0.
			if (commandsSentLength < 0){
				commandsSentLength = 0;
				commandsSentCleanIndex = 0;
			}
			// The lerp and lead times together, clamped to 0 to 63.
			int ackLerpTime = netLerpTime + netLeadTime;
			ackLerpTime = Math.Max(ackLerpTime, 0);
			ackLerpTime = Math.Min(ackLerpTime, 63);
			
			var cmd = new C2GS.Command {
				commands = commands, 
				mask = MaxCommandsMask,
				localTime = localTime, 
				lastStateTime = lastReceivedTime, 
				leadTime = netLeadTime - 2,
				lerpTime = (uint)ackLerpTime,
				index = commandsSentCleanIndex,
				length = (uint)commandsSentLength,
			};
			lastSentPacketSizeCommand = net.Send(cmd);
			frameSentPacketSizeCommand += lastSentPacketSizeCommand;
			frameSentCountCommandSelf += commandsSentLength;
			frameSentCountCommand ++;
			packetsSentToServer ++;
			lastCommandSentTime = localTime;
			
			// The send's time goes into the slot for this send number, overwriting the oldest of
			// the three.
			int i = netCommandSentCount % netCommandDuplicateCount;
			netCommandSentTime[i] = lastCommandSentTime;
			netCommandSentCount ++;
		}
		
		/// <summary>
		/// Every frame it counts the frame and records a perf sample. Every 4 seconds it closes the
		/// window: it swaps the counters, derives loss ratios and per-second rates, publishes the
		/// window's minimum and maximum values, and resets the accumulators.
		/// </summary>
		private void TakeProfilingMeasures(){
			measureCounters.frames ++;
			if (timer.ElapsedMilliseconds > measureCounters.measureTime + 4000) {
				float secsPassed = (timer.ElapsedMilliseconds - measureCounters.measureTime) * 0.001f;
				Counters tmp = measureCounters;
				measureCounters = displayCounters;
				displayCounters = tmp;

				measureCounters.Reset();
				measureCounters.measureTime = timer.ElapsedMilliseconds;
				measureCounters.localTime = localTime;
				// After the swap the display object still holds its old starting values, so
				// subtracting them turns those values into elapsed ticks and milliseconds.
				displayCounters.localTime = localTime - displayCounters.localTime;
				displayCounters.measureTime = measureCounters.measureTime - displayCounters.measureTime;

				uint sent = packetsSentToServer - measureCounters.packetsSentToServer;
				uint recv = packetsReceivedByServer - measureCounters.packetsReceivedByServer;
				// Loss is the share of sent packets the other side did not report: 120 sent with
				// 114 received gives 0.05. With nothing sent, loss is 0 rather than a division by
				// zero.
				if (sent == 0){
					packetsSentLost = 0;
				} else {
					packetsSentLost = ((float)sent - (float)recv)/(float)sent;
				}
				
				sent = packetsSentByServer - measureCounters.packetsSentByServer;
				recv = packetsReceivedFromServer - measureCounters.packetsReceivedFromServer;
				if (sent == 0){
					packetsRecvLost = 0;
				} else {
					packetsRecvLost = ((float)sent - (float)recv)/(float)sent;
				}
				totalIncomingBytesPerSecGamestate = (int)(stateFragments.incomingCounter / secsPassed);
				totalIncomingBytesPerSecMatchstate = (int)(matchFragments.incomingCounter / secsPassed);
				totalIncomingBytesPerSecAchievements = (int)(achievementFragments.incomingCounter / secsPassed);
				totalOutgoingBytesPerSecCmd = (int)(frameSentPacketSizeCommand / secsPassed);
				// Counts per second divide by whole seconds, so a 4.02-second window divides by 4.
				int secsPassedRounded = (int)(secsPassed + 0.5f);
				totalOutgoingCountCommand = frameSentCountCommand / secsPassedRounded;
				totalOutgoingCountCommandSelf = frameSentCountCommandSelf / secsPassedRounded;
				totalCommandSize = (int)((float)frameSentPacketSizeCommand / frameSentCountCommand);

				// The current totals become the baseline for the next window.
				measureCounters.packetsSentToServer = packetsSentToServer;
				measureCounters.packetsReceivedFromServer = packetsReceivedFromServer;
				measureCounters.packetsSentByServer = packetsSentByServer;
				measureCounters.packetsReceivedByServer = packetsReceivedByServer;

				serverFutureCommandsMin = serverFutureCommandsMinFrame;
				serverFutureCommandsMax = serverFutureCommandsMaxFrame;
				applyLagMin = applyLagMinFrame;
				applyLagMax = applyLagMaxFrame;
				idleTickCount = idleTickCountFrame;
				extrapolatedTickCount = extrapolatedTickCountFrame;
				serverFutureCommandsMinFrame = int.MaxValue;
				serverFutureCommandsMaxFrame = 0;
				
				serverCommandLoss = 0;
				frameSentPacketSizeCommand = 0;
				idleTickCountFrame = 0;
				extrapolatedTickCountFrame = 0;
				frameSentCountCommand = 0;
				frameSentCountCommandSelf = 0;
				
				stateFragments.incomingCounter = 0;
				matchFragments.incomingCounter = 0;
				achievementFragments.incomingCounter = 0;
				mispredicted = false;
				applyTimeout = false;
				serverTimeCorrection = 0;
				predictedFromFullState = false;
				applyLagMinFrame = int.MaxValue;
				applyLagMaxFrame = 0;
			}
			debugShowLead = netLeadTime;
			
			// sample client performance
			uint idx = totalFrameCount % Performance.HistorySize;
			perfHistory.samples[idx].time = localTime;
			perfHistory.samples[idx].realTime = timer.ElapsedMilliseconds;
			perfHistory.samples[idx].gsLead = (short)netLeadTime;
			perfHistory.samples[idx].lastRecevied = lastReceivedTime;
			perfHistory.samples[idx].usedMemoryMB = UsedMemoryKB >> 10;
			perfHistory.samples[idx].unusedMemoryMB = UnusedMemoryKB >> 10;
			perfHistory.samples[idx].reservedMemoryMB = ReservedMemoryKB >> 10;
		}

		/// <summary>
		/// Drains one incoming queue. Each buffer is unpacked as message type P, the server's
		/// packet counters are copied for the loss statistics, and the handler reads the rest of
		/// the payload from the same packer; the buffer is popped only after the handler returns.
		/// </summary>
		private void PumpIncoming<P>(NetBufferPoolStack stack, Action<P, BitPacker> f) where P:GS2C.Message, new() {
			while (stack.Count > 0) {
				BitPacker packer = new BitPacker(stack.Peek());
				P msg = GS2C.Unpack<P>(packer);
				packetsReceivedFromServer ++;
				packetsSentByServer = msg.packetsSent;
				packetsReceivedByServer = msg.packetsReceived;
				f(msg, packer);
				stack.Pop();
			}
		}
		
		/// <summary>
		/// Builds the per-frame pump. Physics descriptions, achievements, items and cards use the
		/// generic table-set receiver; items and cards also update the packer's column patcher, and
		/// cards regenerate the card actions. The queues are drained in a fixed order each frame,
		/// profiles first.
		/// </summary>
		private void MakePumpIncomingQueues(){
			System.Action<GS2C.PhysicsDesc, BitPacker> recvPhysics = MakeRecvTableSet<GS2C.PhysicsDesc, PhyDescTables>(gamestate.phyDescTables, historyPhyDescTables, physicsFragments, phyBoss.InitCommonData);
			System.Action<GS2C.PendingAchievements, BitPacker> recvAchievements = MakeRecvTableSet<GS2C.PendingAchievements, AchievementTables>(gamestate.pendingAchievements, historyAchievementTables, achievementFragments, delegate(AchievementTables ts){});
			System.Action<GS2C.Items, BitPacker> recvItems = MakeRecvTableSet<GS2C.Items, ItemTables>(gamestate.items, historyItemTables, itemFragments, delegate(ItemTables ts){
				tablePacker.columnPatcher.items = ts;
			});
			System.Action<GS2C.Cards, BitPacker> recvCards = MakeRecvTableSet<GS2C.Cards, CardTables>(gamestate.cards, historyCardTables, cardFragments, delegate(CardTables ts){
				tablePacker.columnPatcher.cards = ts;
				gamestate.ProduceCardsActions();
			});
			
			PumpIncomingQueues = delegate(){
				ProfileBegin("Pump");
				PumpIncoming<GS2C.Profiles>(net.incoming[(int)Protocol.MessageKind.Profiles], RecvProfiles);
				PumpIncoming<GS2C.PhysicsDesc>(net.incoming[(int)Protocol.MessageKind.PhysicsDesc], recvPhysics);
				PumpIncoming<GS2C.Items>(net.incoming[(int)Protocol.MessageKind.Items], recvItems);
				PumpIncoming<GS2C.Cards>(net.incoming[(int)Protocol.MessageKind.Cards], recvCards);
				PumpIncoming<GS2C.MatchState>(net.incoming[(int)Protocol.MessageKind.MatchState], RecvMatchState);
				PumpIncoming<GS2C.MatchResult>(net.incoming[(int)Protocol.MessageKind.MatchResult], RecvMatchResult);
				PumpIncoming<GS2C.MatchDoesNotExist>(net.incoming[(int)Protocol.MessageKind.MatchDoesNotExist], RecvMatchDoesNotExist);
				PumpIncoming<GS2C.PendingAchievements>(net.incoming[(int)Protocol.MessageKind.PendingAchievements], recvAchievements);
				PumpIncoming<GS2C.PerfReport>(net.incoming[(int)Protocol.MessageKind.PerfReport], RecvPerfReport);
				ProfileEnd();
			};
		}

		/// <summary>
		/// Logs only a change of the flag, not every state.
		/// </summary>
		private void ApplyDebugPause(GS2C.FullState fullState) {
			if (fullState.debugPause != debugPause) {
				debugPause = fullState.debugPause;
				if (debugPause) {
					Log.Log(Debug.LogTag.Machine, "paused by server", 0);
				} else {
					Log.Log(Debug.LogTag.Machine, "unpaused by server", 0);
				}
			}
		}

		/// <summary>
		/// The first 16 bits hold the decompressed size, so at most 65535 bytes come out; the rest
		/// is RLE0 data.
		/// </summary>
		protected void Decompress(byte[] compressed, byte[] decompressed){
			BitPacker packer = new BitPacker(compressed);
			int fullSize = (int)packer.UnpackUInt32(16);
			compressor.Decompress(decompressed, fullSize, packer);
		}

		/// <summary>
		/// Handles every full-state fragment. A complete state is decompressed and, unless it is
		/// already stored, too old for the ring, based on an unknown version or in need of unknown
		/// profiles, its diff is applied straight into its history slot. The state is then stamped,
		/// post-processed, fed to the statistics if newest, and accepted, which may trigger
		/// re-prediction. Nothing is processed once the match result has arrived.
		/// </summary>
		private void RecvFullStates(){
			if (matchResultRecieved) return;
			PumpIncoming<GS2C.FullState>(net.incoming[(int)Protocol.MessageKind.FullState], delegate(GS2C.FullState fs, BitPacker packer){
				ProfileBegin("PumpIncomingFullState");
				lastDataRecievedTime = timer.ElapsedMilliseconds;
				gsLastDataRecievedTime = timer.ElapsedMilliseconds;
				stateFragments.Add(fs, packer);
				if (!stateFragments.IsComplete()) {
					ProfileEnd();
					return;
				}
				ProfileBegin("decompress");
				Decompress(stateFragments.buffer, compressionBuffer);
				ProfileEnd();
				
				// The server sends a running count of late commands; any rise since the last state
				// is counted as commands lost.
				int commandsLost = Math.Max(0, fs.lateCommandsCount - serverCommandLateCount);
				serverCommandLateCount = Math.Max(fs.lateCommandsCount, serverCommandLateCount);
				serverCommandLoss += commandsLost;
				if (commandsLost > 0){
					gamestate.Log.Warning(Debug.LogTag.Machine, "Server lost " + commandsLost + " commands. gsLeadTime=" + netLeadTime + " recv.time=" + fs.gameTime);
				}
				
				// Rejects states 64 or more ticks older than the newest, whose slot has been
				// reused, and states already stored.
				if (	lastReceivedTime - fs.gameTime >= MaxHistoryCount ||
					history[fs.gameTime & MaxHistoryMask].time == fs.gameTime
				) {
					ProfileEnd();
					return;
				}
				
				// A diff against a version not kept locally cannot be applied; an ackVersion of -1
				// skips this check.
				if (fs.ackVersion > -1 && !historyGameStateTables.Exists(fs.ackVersion)){
					gamestate.Log.Warning(Debug.LogTag.Machine, "decline history version: " + fs.tablesVersion + " ack: " + fs.ackVersion + " | local: " + lastReceivedTime);
					ProfileEnd();
					return;
				}

				UserTables fsProfiles = historyProfiles.Get(fs.profilesVersion);
				
				if (fsProfiles == null){
					gamestate.Log.Warning(Debug.LogTag.Machine, "GameState version=" + fs.tablesVersion +" requires missing profiles version=" + fs.profilesVersion);
					ProfileEnd();
					return;
				}
				
				tablePacker.columnPatcher.users = fsProfiles;
				
				ProfileBegin("ApplyDiff");
				BitPacker packerBitPacker = new BitPacker(compressionBuffer);
				GameStateTables fsGameStateTables = history[fs.gameTime & MaxHistoryMask].tables;
				// The diff is written directly into the slot's tables; on failure the slot's time
				// is left unchanged, so the slot does not read as holding this tick.
				if (!historyGameStateTables.ApplyDiff(fs.ackVersion, packerBitPacker, fsGameStateTables)){
					ProfileEnd();
					ProfileEnd();
					return;
				}

				// The time stamp is set only after a successful diff, which is what makes the slot
				// count as present.
				history[fs.gameTime & MaxHistoryMask].time = fs.gameTime;
				history[fs.gameTime & MaxHistoryMask].profiles = fsProfiles;
				fsGameStateTables.gameTime.AddReplace(1, new GameTime{time = fs.gameTime});
				fsGameStateTables.Version = fs.tablesVersion;
				// Only states newer than any received are pushed as diff bases.
				if (fs.gameTime > lastReceivedTime) {
					ProfileBegin("push record");
					historyGameStateTables.PushRecordCopy(fsGameStateTables);
					ProfileEnd();
				}
				
				// Runs after the copy pushed above, so the stored diff base holds only what the
				// server sent, not the components filled in here.
				fixupRecievedCharSheets(fsGameStateTables, gamestate.cards, fsProfiles);
				
				fillFullStateComponents(fsGameStateTables);
				ProfileEnd();
				
				// Statistics take only newer states for which the server reported an accepted
				// command, and the first 10 just warm up. The buffered count is how many ticks the
				// server's last accepted command was past the state: 105 against state 100 gives
				// 5.
				if (fs.gameTime > lastReceivedTime && fs.lastAcceptedCommandTime != 0)
				{
					netServerReceivedPacketCount ++;
					if (netServerReceivedPacketCount > netStatisticsStartFill){
						netServerBufferedCommands[netServerReceivedPacketCount % netStatisticsBufferSize] = fs.lastAcceptedCommandTime - fs.gameTime;
						// Only the newest queued state's tick is kept; ProcessNetStats uses it for
						// every queued entry.
						queuedNetServerStateTime = fs.gameTime;
						queuedNetServerReceivedPacketCount ++;
					}
				}
				
				if (fs.gameTime > lastReceivedTime) {
					ProfileBegin("AcceptFullState");
					// lastReceivedTime is updated before AcceptFullState, whose re-prediction and
					// later lookups read it.
					lastReceivedTime = fs.gameTime;
					AcceptFullState(ref history[fs.gameTime & MaxHistoryMask]);
					ProfileEnd();
				}
				
				if (fs.lastAcceptedCommandTime > lastConfirmedTime){
					lastConfirmedTime = fs.lastAcceptedCommandTime;
				}
				ApplyDebugPause(fs);
				ProfileEnd();
			});
		}
		
		/// <summary>
		/// Filled by RecvFullStates and drained by ProcessNetStats after the frame's ticks, so
		/// prediction deltas are measured against netServerTime after ticking.
		/// </summary>
		private int queuedNetServerStateTime            = 0;
		private int queuedNetServerReceivedPacketCount  = 0;
		/// <summary>
		/// For each queued state, it records into the rings how far the state's tick is from the
		/// estimated server tick and how far the newest received tick is ahead of the shown tick.
		/// Each time the ring index reaches a multiple of 12, it corrects the lead time from the
		/// minimum buffered commands, the lerp time from the minimum apply delay, and netServerTime
		/// from the average prediction delta, and it sets the packet loss and high ping flags.
		/// </summary>
		private void ProcessNetStats(){
			ProfileBegin("net stats");
			for (int i = 0; i < queuedNetServerReceivedPacketCount; i ++){
				netServerReceivedPacketIndex = (netServerReceivedPacketIndex + 1) % netStatisticsBufferSize;
				netServerPredicionTimeDelta[netServerReceivedPacketIndex] = queuedNetServerStateTime - netServerTime;
				netServerApplyDelayTime[netServerReceivedPacketIndex] = lastReceivedTime - (netServerTime - netLerpTime);
				if (netServerReceivedPacketIndex % netStatisticsChangeInterval == 0){
					ProfileBegin("net stats apply");
					isPacketLoss = false;
					isHighPing = false;
					int minBuffer = int.MaxValue;
					for (int j = 0; j < netStatisticsBufferSize; j ++){
						minBuffer = Math.Min(minBuffer, netServerBufferedCommands[j]);
					}
					int bufferDelta = 0;
					// Aims for two commands buffered on the server, moving at most 5 ticks per
					// evaluation: a minimum of -1 raises the lead by 3, and flags packet loss
					// because it is below 0; a minimum of 10 lowers the lead by 5.
					if (minBuffer < netConstraintsServerCommandsBufferThreshold){
						bufferDelta = Math.Min(netConstraintsServerCommandsBufferThreshold - minBuffer, netConstraintsMaxLeadTimeCorrectionSpeed);
					} else if (minBuffer > netConstraintsServerCommandsBufferThreshold){
						bufferDelta = -Math.Min(minBuffer - netConstraintsServerCommandsBufferThreshold, netConstraintsMaxLeadTimeCorrectionSpeed);
					}
					if (bufferDelta != 0){
						int newLeadTime = netLeadTime + bufferDelta;
						isPacketLoss |= minBuffer < 0;
						// High ping is flagged when the wanted lead reaches the cap of 40, checked
						// before clamping.
						isHighPing |= newLeadTime >= netConstraintsMaxLeadTime - netConstraintsLeadCap; 
						newLeadTime = Math.Max(newLeadTime, netConstraintsMinLeadTime);
						newLeadTime = Math.Min(newLeadTime, netConstraintsMaxLeadTime - netConstraintsLeadCap);
						// When the lead changes, every stored sample is shifted by the same delta,
						// so the next evaluation does not correct for the same shortfall again.
						if (netLeadTime != newLeadTime){
							for (int j = 0; j < netStatisticsBufferSize; j ++){
								netServerBufferedCommands[j] += bufferDelta;
							}
						}
						netLeadTime = newLeadTime;
					}

					int minApplyDelay = int.MaxValue;
					for (int j = 0; j < netStatisticsBufferSize; j ++){
						minApplyDelay = Math.Min(minApplyDelay, netServerApplyDelayTime[j]);
					}
					
					int delayIncrement = 0;
					// The lerp time moves one tick at a time: up when the newest state was at some
					// point behind the shown tick, down when it was always ahead. It is clamped to
					// 3 to 15.
					if (minApplyDelay < -netConstraintsServerApplyDelayThreshold){
						delayIncrement = 1;
					} else if (minApplyDelay > netConstraintsServerApplyDelayThreshold){
						delayIncrement = -1;
					}
					if (delayIncrement != 0){
						int newLerpTime = netLerpTime + delayIncrement;
						// Packet loss is flagged when the newest state lagged the shown tick by
						// two or more ticks.
						isPacketLoss |= minApplyDelay < netConstraintsServerApplyDelayThreshold - 1;
						isHighPing |= newLerpTime >= netConstraintsMaxLerpTime;
						newLerpTime = Math.Max(newLerpTime, netConstraintsMinLerpTime);
						newLerpTime = Math.Min(newLerpTime, netConstraintsMaxLerpTime);
						if (netLerpTime != newLerpTime){
							for (int j = 0; j < netStatisticsBufferSize; j ++){
								netServerApplyDelayTime[j] += delayIncrement;
							}
						}
						netLerpTime = newLerpTime;
					}
					
					float predictedServerTime = 0;
					for (int j = 0; j < netStatisticsBufferSize; j ++){
						predictedServerTime += netServerPredicionTimeDelta[j];
					}
					// The mean is taken over all 64 slots, including slots not yet written, which
					// hold 0.
					predictedServerTime /= netStatisticsBufferSize;
					int timeOffsetSign = 0;
					// Beyond one tick either way, netServerTime is moved by the mean, rounded to
					// nearest with halves away from zero: 2.3 gives 2 and -1.6 gives -2. The
					// samples are then shifted back by the same amount.
					if (predictedServerTime < -netConstraintsServerPredictedTimeThreshold) {
						timeOffsetSign = (int)(predictedServerTime - 0.5f);
					} else if (predictedServerTime > netConstraintsServerPredictedTimeThreshold) {
						timeOffsetSign = (int)(predictedServerTime + 0.5f);
					}
					serverTimeCorrection = timeOffsetSign;
					if (timeOffsetSign != 0){
						netServerTime += timeOffsetSign;
						for (int j = 0; j < netStatisticsBufferSize; j ++){
							netServerPredicionTimeDelta[j] -= timeOffsetSign;
						}
					}
					ProfileEnd();
				}
				serverFutureCommandsMinFrame = Math.Min(netServerBufferedCommands[i], serverFutureCommandsMinFrame);
				serverFutureCommandsMaxFrame = Math.Max(netServerBufferedCommands[i], serverFutureCommandsMaxFrame);
			}
			queuedNetServerReceivedPacketCount = 0;
			ProfileEnd();
		}
		
		/// <summary>
		/// Always requests an acknowledgement, even for a version already held. A complete message
		/// is applied as a diff into a new UserTables, which becomes the current profiles and a
		/// diff base.
		/// </summary>
		private void RecvProfiles(GS2C.Profiles p, BitPacker packer){
			sendAck = true;
			if (historyProfiles.Exists(p.tablesVersion)) return;
			profileFragments.Add(p, packer);
			lastDataRecievedTime = timer.ElapsedMilliseconds;
			if (profileFragments.IsComplete()){
				Decompress(profileFragments.buffer, compressionBuffer);
				UserTables users = new UserTables();
				if (historyProfiles.ApplyDiff(p.ackVersion, new BitPacker(compressionBuffer), users)){
					users.Version = p.tablesVersion;
					historyProfiles.PushRecordCopy(users);
					gamestate.profiles = users;
				}
			}
		}
		
		/// <summary>
		/// Generic receiver for a table set updated in place. Versions not newer than the one held
		/// are ignored; a complete message is applied as a diff from its ackVersion, stamped,
		/// stored as a diff base and handed to f.
		/// </summary>
		private System.Action<M, BitPacker> MakeRecvTableSet<M, T>(T ts, HistoryTableSet<T> history, FragmentCollector fragmentCollector, System.Action<T> f) where M:GS2C.Message where T:ES.TableSet<T>, new() {
			return delegate(M msg, BitPacker packer){
				sendAck = true;
				if (ts.Version >= msg.tablesVersion) return;
				lastDataRecievedTime = timer.ElapsedMilliseconds;
				fragmentCollector.Add(msg, packer);
				if (fragmentCollector.IsComplete()){
					Decompress(fragmentCollector.buffer, compressionBuffer);
					if (history.ApplyDiff(msg.ackVersion, new BitPacker(compressionBuffer), ts)){
						ts.Version = msg.tablesVersion;
						history.PushRecordCopy(ts);
						f(ts);
					}
				}
			};
		}

		/// <summary>
		/// Builds the post-processing for a received snapshot. Each character sheet's base
		/// parameters are copied from the card tables. Then gamestate's tables and profiles are
		/// temporarily swapped for the snapshot's, so that the card layout, character sheet,
		/// movement and hair spring processors compute their components on the snapshot, and the
		/// originals are put back.
		/// </summary>
		private void MakeFixupReceivedCharsheets(ES.QueryExecutor queryExecutor){
			ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<CharacterSheet>.Entity2JoinTo1By1<CardTables>.E2Components1c<CharacterSheetParams>.Prepared query = 
				new Query().Join<GameStateTables>().Components(ts => ts.characterSheet)
					.Join<CardTables>(ts => ts.characterSheet, c => c.baseCharacterSheet).Components(ts => ts.baseCharacterSheetParams)
					.Prepare(queryExecutor);
			fixupRecievedCharSheets = delegate(GameStateTables tables, CardTables cards, UserTables profiles){
				query.Exec(gamestate, tables, cards, delegate(GameState gs, ulong charID, ref CharacterSheet charSheet, ulong baseCharSheetID, ref CharacterSheetParams baseCharacterSheetParams){
					tables.characterSheetParams.AddReplace(charID, baseCharacterSheetParams);
				});
				GameStateTables gstablesOld = gamestate.tables;
				UserTables profilesOld = gamestate.profiles;
				gamestate.tables = tables;
				gamestate.profiles = profiles;
				processors.actions[(int)ProcessorName.UpdateCharacterSheetCardsLayout](gamestate);
				processors.actions[(int)ProcessorName.UpdateCharacterSheet](gamestate);
				processors.actions[(int)ProcessorName.UpdateCharacterMoveParameter](gamestate);
				processors.actions[(int)ProcessorName.AnimationHairSpringSetup](gamestate);
				gamestate.tables = gstablesOld;
				gamestate.profiles = profilesOld;
			};
		}

		/// <summary>
		/// Adds components a received snapshot lacks. Other avatars, or every avatar in replay
		/// mode, get default card, controller and endurance components; the local avatar instead
		/// gets an rng state and identity spread, view kick and gun kick rotations. Every avatar
		/// gets a barrel direction and a look direction from pitch and yaw, and every
		/// transformation gets a rotation from its angle about the Y axis.
		/// </summary>
		private void MakeFillFullStateProcessor(){
			ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components3ccc<Avatar, CharacterControllerDesc, Look>.Prepared queryCharacter = new Query().Join<GameStateTables>()
				.Components(ts => ts.avatar, ts => ts.characterControllerDesc, ts => ts.look).Prepare(queryExecutor);
			ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<Transformation>.Prepared queryTransform = new Query().Join<GameStateTables>().Components(ts => ts.transformation).Prepare(queryExecutor);
			fillFullStateComponents = delegate(GameStateTables tables){
				queryCharacter.Exec(gamestate, tables, delegate(GameState gs, ulong charId, ref Avatar avatar, ref CharacterControllerDesc desc, ref Look look) {
					if (replayMode || charId != localAvatarID) {
						tables.currentWeaponCard.AddReplace(charId);
						tables.characterController.AddReplace(charId);
						tables.characterStateCards.AddReplace(charId);
						tables.endurance.AddReplace(charId);
					} else {
						tables.rngState.Add(charId);
						tables.spreadState.Add(charId, new SpreadState { rotation = Quaternion.Identity });
						tables.viewKickState.Add (charId, new ViewKickState { rotation = Quaternion.Identity });
						tables.gunKickState.Add (charId, new GunKickState { rotation = Quaternion.Identity });
					}
					tables.barrelDirection.AddReplace(charId);
					look.dir = Quaternion.FromEuler(new Vector3(look.pitch, look.yaw, 0));
				});
				queryTransform.Exec(gamestate, tables, delegate(GameState gs, ulong charId, ref Transformation transform){
					transform.rotation = Quaternion.FromEuler(new Vector3(0, transform.rotationAngle, 0));
				});
			};
		}


		/// <summary>
		/// Requests an acknowledgement only before the first state is applied; it shares
		/// matchFragments with match results.
		/// </summary>
		private void RecvMatchState(GS2C.MatchState m, BitPacker packer){
			sendAck = (localTime == 0);
			if (gamestate.matchState.Version >= m.tablesVersion) return;
			matchFragments.Add(m, packer);
			lastDataRecievedTime = timer.ElapsedMilliseconds;
			if (matchFragments.IsComplete()){
				Decompress(matchFragments.buffer, compressionBuffer);
				if (historyMatchStateTables.ApplyDiff(m.ackVersion, new BitPacker(compressionBuffer), gamestate.matchState)){
					gamestate.matchState.Version = m.tablesVersion;
					historyMatchStateTables.PushRecordCopy(gamestate.matchState);
				}
			}
		}
		
		/// <summary>
		/// The result is a full match state, not a diff, followed by possession health updates.
		/// Once it has been taken, later results are ignored and RecvFullStates stops. If no state
		/// was ever received, the match is treated as not existing.
		/// </summary>
		private void RecvMatchResult(GS2C.MatchResult m, BitPacker packer){
			lastDataRecievedTime = timer.ElapsedMilliseconds;
			gsLastDataRecievedTime = timer.ElapsedMilliseconds;
			sendAck = true;
			if (matchResultRecieved) return;
			matchFragments.Add(m, packer);
			if (matchFragments.IsComplete()){
				if (lastReceivedTime > 0) {
					Decompress(matchFragments.buffer, compressionBuffer);
					var packer1 = new BitPacker(compressionBuffer);
					ES.TableSetPacker.UnpackFull(gamestate.matchState, packer1);
					gamestate.matchState.Version = m.tablesVersion;
					possessionHealthUpdate.Clear();
					ES.TablePacker.UnpackFull(possessionHealthUpdate, packer1);
					matchResultRecieved = true;
				} else {
					OnMatchDoesNotExist();
				}
			}
		}

		/// <summary>
		/// Runs on every tick after the match ends: characters go idle, health is refilled, reloads
		/// stop, bodies come to rest, and shots and explosions are cleared.
		/// </summary>
		private void ResetGameState(){
			for (int i = 0; i < gamestate.tables.characterState.count; i ++) gamestate.tables.characterState.data[i].move = CharacterState.Move.Idle;

			for (int i = 0; i < gamestate.tables.health.count; i ++) gamestate.tables.health.data[i].hp = gamestate.tables.health.data[i].maxHp;

			for (int i = 0; i < gamestate.tables.reloading.count; i ++) gamestate.tables.reloading.data[i].state = Reloading.State.Inactive;

			for (int i = 0; i < gamestate.tables.bodyVelocity.count; i ++) gamestate.tables.bodyVelocity.data[i].linearVelocity = Vector3.Zero;

			gamestate.tables.shot.Clear();
			gamestate.tables.explosion.Clear();
		}

		private void RecvMatchDoesNotExist(GS2C.MatchDoesNotExist m, BitPacker packer) {
			// Acted on only before the first state is applied; ignored once the match has started
			// locally.
			if (localTime == 0) OnMatchDoesNotExist();
		}

		/// <summary>
		/// Answers a server request with the client samples from sinceTime up to the current frame,
		/// packing time, real time, lead and two memory figures for each sample. Ring positions are
		/// the start and end modulo HistorySize: if the start is below the end, one run is sent;
		/// otherwise the samples run from the start to the ring's end, then from 0 to the end.
		/// </summary>
		private void RecvPerfReport(GS2C.PerfReport req, BitPacker packer1){
			uint sinceTime = req.sinceTime;
			// When sinceTime is at or below localTime minus HistorySize, the start moves to
			// totalFrameCount - HistorySize + 1.
			if (sinceTime <= localTime - Performance.HistorySize) {
				sinceTime = totalFrameCount - Performance.HistorySize + 1;
			}
			var resp = new C2GS.PerfReport {
				pingTime = req.pingTime,
				startTime = sinceTime, 
				endTime = totalFrameCount,
			};
			net.Send(
				delegate(BitPacker packer){
					resp.Pack(packer);
					uint lastIndex = totalFrameCount % Performance.HistorySize;
					if (sinceTime % Performance.HistorySize < totalFrameCount % Performance.HistorySize) {
						for (uint i = sinceTime % Performance.HistorySize; i < lastIndex; i++) {
							BitPacker.PackType(packer, perfHistory.samples[i].time);
							BitPacker.PackType(packer, perfHistory.samples[i].realTime);
							BitPacker.PackType(packer, perfHistory.samples[i].gsLead);
							BitPacker.PackType(packer, perfHistory.samples[i].usedMemoryMB);
							BitPacker.PackType(packer, perfHistory.samples[i].unusedMemoryMB);
						}
					} else {
						for (uint i = sinceTime % Performance.HistorySize; i < Performance.HistorySize; i++) {
							BitPacker.PackType(packer, perfHistory.samples[i].time);
							BitPacker.PackType(packer, perfHistory.samples[i].realTime);
							BitPacker.PackType(packer, perfHistory.samples[i].gsLead);
							BitPacker.PackType(packer, perfHistory.samples[i].usedMemoryMB);
							BitPacker.PackType(packer, perfHistory.samples[i].unusedMemoryMB);
						}
						for (uint i = 0; i < lastIndex; i++) {
							BitPacker.PackType(packer, perfHistory.samples[i].time);
							BitPacker.PackType(packer, perfHistory.samples[i].realTime);
							BitPacker.PackType(packer, perfHistory.samples[i].gsLead);
							BitPacker.PackType(packer, perfHistory.samples[i].usedMemoryMB);
							BitPacker.PackType(packer, perfHistory.samples[i].unusedMemoryMB);
						}
					}
				}
			);
		}

		/// <summary>
		/// True once a match result has been received.
		/// </summary>
		public bool IsFinished() {
			return matchResultRecieved;
		}
		
		/// <summary>
		/// Ticks until the local client may respawn, read from the newest stored state: 0 when
		/// respawn is allowed now, and -1 when that state is not stored or has no respawn entry for
		/// the client. With afterTime 120 and newest tick 100, it returns 20.
		/// </summary>
		public int GetRespawnTime() {
			if (history[lastReceivedTime & MaxHistoryMask].time == lastReceivedTime){
				AllowRespawn allowRespawn = new AllowRespawn();
				if (history[lastReceivedTime & MaxHistoryMask].tables.allowRespawn.TryGetCopy(localClientID, ref allowRespawn)){
					return Math.Max(0, allowRespawn.afterTime - lastReceivedTime);
				}
			}
			return -1;
		}
	}	
}
