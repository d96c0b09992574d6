/*
 * Runs a match on Unity's main thread while a GameMatchWorker processes it on a background thread.
 * Start builds the managers, the main-thread GameState and the local avatar, then launches the
 * worker thread. Each Update calls Sync, which copies the worker's tables and network figures into
 * this object only if it can take the worker's lock within 1 ms, and passes local input back to
 * the worker. After that, every manager gets its FrameUpdate, and analytics stats go out every 15
 * seconds of match time. Kill stops the worker and waits for its thread to end.
 */
#define MP_DEBUG 
#define SUPERVISOR 

using ES;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;


using BestHTTP;

using Common.Debug;
using Common.Game;
using Common.Game.Physics;


using GameClient.Analytics;
using GameClient.Managers.Game;
using ItemPanel = GameClient.UI.HUD.WeaponInfoPanel;

using Common;
using GameClient.Network;

namespace GameClient
{
    public class GameMatch
    {
        /// <summary>
        /// Set by the constructor and cleared to null by Kill.
        /// </summary>
        public static GameMatch instance
        {
            get;
            private set;
        }
        public static ILogger Log
        {
            get;
            private set;
        }

        /// <summary>
        /// The worker owns the state that arrives from the network; its fields are read and written
        /// under worker.LockObject in Sync.
        /// </summary>
        GameMatchWorker worker;
        Thread workerThread;
        protected MatchMonitor monitor;
        protected TableComparer comparer;
        GameClient.Managers.Game.AvatarManager avatarManager;
        GameClient.Managers.Game.RaycastManager raycastManager;

        /// <summary>
        /// Reads the worker's flag directly, outside Sync.
        /// </summary>
        public bool GsTimeout
        {
            get
            {
                return this.worker.gsTimeout;
            }
        }

        /// <summary>
        /// Wraps Unity's global fixed step, so setting it affects the whole engine and not just
        /// this match.
        /// </summary>
        protected float FixedDeltaTime
        {
            get
            {
                return UnityEngine.Time.fixedDeltaTime;
            }
            set
            {
                UnityEngine.Time.fixedDeltaTime = value;
            }
        }

        protected float RenderedFrameCount
        {
            get
            {
                return UnityEngine.Time.renderedFrameCount;
            }
        }

        protected float DeltaTime
        {
            get
            {
                return UnityEngine.Time.deltaTime;
            }
        }

        protected float TimeScale
        {
            get
            {
                return UnityEngine.Time.timeScale;
            }
            set
            {
                UnityEngine.Time.timeScale = value;
            }
        }

        /// <summary>
        /// Rate, in offset units per second, at which CorrectCameraYOffset pulls cameraYOffset back
        /// toward zero.
        /// </summary>
        readonly float cameraYOffsetCorrectionSpeed = 1.75f;
        public DecalRenderer DecalRenderer
        {
            get;
            private set;
        }

        /// <summary>
        /// Main-thread copy of the worker's tables, refreshed by CopyTables in each successful
        /// Sync.
        /// </summary>
        public GameState gamestate;
        bool matchResultRecieved;

        public float cameraYOffset;
        public float fallSpeed;
        /// <summary>
        /// Stays -1 until the first successful Sync copies the worker's value.
        /// </summary>
        public int lastReceivedTime = -1;

        public ulong localUserID;
        public ulong localClientID;
        public ulong localAvatarID;
        public ulong localTeamID;
        public int localTime;

        public bool replayMode;
        public bool pauseMode;
        public int deathTime;
        public int respawnCount;
        public long GSCurrentTimeout;
        public long DataCurrentTimeout;

        public GameMatchBase.LocalInput localInput;

        public bool isPacketLoss;
        public bool isHighPing;
        public int packetLostDisplayCounter;
        public int highPingDisplayCounter;
        public int lowFpsDisplayCounter;
        public int connectionLostDisplayCounter;

        public bool predictedFromFullState;
        public int serverTimeCorrection;
        public int netLerpTime = 8;
        public int netServerTime;
        public int netLeadTime = 20;
        public int serverFutureCommandsMin;
        public int serverFutureCommandsMax;
        public int idleTickCount;
        public int extrapolatedTickCount;
        public int serverCommandLoss;
        public bool mispredicted;
        public bool applyTimeout;
        /// <summary>
        /// Starting value for the time before the first Sync; after that, Sync overwrites it with
        /// the worker's value.
        /// </summary>
        public int applyLagMin = int.MaxValue;
        public int applyLagMax;
        public int debugShowLead;
        public int debugShowTicksPerFrame;
        public int debugShowRawTicksPerFrame;
        public float packetsSentLost;
        public float packetsRecvLost;
        public int totalIncomingBytesPerSecGamestate;
        public int totalIncomingBytesPerSecMatchstate;
        public int totalIncomingBytesPerSecAchievements;
        public int totalOutgoingBytesPerSecCmd;
        public int totalOutgoingCountCommand;
        public int totalOutgoingCountCommandSelf;
        public int totalCommandSize;

        /// <summary>
        /// Set by HideLoadingScreen and counted down in Update with unscaled time, so the delay
        /// ignores TimeScale.
        /// </summary>
        bool hideLoadingScreen;
        float hideLoadingScreenTimer;
        /// <summary>
        /// Latch that makes SendMatchFinishInfoRequest go out only on the first Sync that sees the
        /// worker's timeout.
        /// </summary>
        bool gsTimeout;

        public IdTables helperIdList = new IdTables();

        /// <summary>
        /// FrameUpdate runs in the order managers were added in Start, and GetManager searches this
        /// list.
        /// </summary>
        readonly List<Manager> managers = new List<Manager>();
        protected QueryExecutor queryExecutor = new QueryExecutor(null);

        /// <summary>
        /// Index of the next analytics interval; the stats are sent once GetMatchSeconds passes
        /// this value times 15.
        /// </summary>
        int analPlayerInMatchIntervalCounter;
        const int analPlayerInMatchSendIntervalSec = 15;

        public ulong matchId;

        /// <summary>
        /// The monitor is created first because Log comes from it and the worker is given the same
        /// monitor.
        /// </summary>
        public GameMatch(Net net)
        {
            this.monitor = new MatchMonitor();
            Log = this.monitor.Log;
            this.localUserID = net.UserID;
            this.worker = new GameMatchWorker(net, this.monitor);
            instance = this;
        }

        int respawnTime = -1;
        protected Stopwatch timer = new Stopwatch();


        /// <summary>
        /// Order matters here: the managers and the query executor exist before the GameState, the
        /// local avatar is created after the GameState, and the worker thread starts only after
        /// everything the main thread reads in Sync is in place.
        /// </summary>
        public void Start()
        {
            this.localInput = new GameMatchBase.LocalInput();
            this.comparer = new TableComparer();
            // Sets a 30 Hz fixed step; matchLeftTime in the analytics event is also divided by 30.
            this.FixedDeltaTime = 1f / 30f;
            GameClient.UI.HUD.MatchResultScreen.Init(this.queryExecutor);
            GameClient.UI.HUD.StatsWindow.Init(this.queryExecutor);
            GameClient.UI.HUD.KillerInfo.Init(this.queryExecutor);

            managers.Add(new DeathLogManager(this, this.queryExecutor));
            managers.Add(new CharacterAnimationManager(this));
            avatarManager = new AvatarManager(this, this.queryExecutor);
            raycastManager = new RaycastManager(this);
            managers.Add(avatarManager);
            managers.Add(new ComponentManager(this));
            managers.Add(new WeaponChangeManager(this));
            managers.Add(new ZombieManager(this, this.queryExecutor));
            managers.Add(new MiniMapMarkerManager(this, this.queryExecutor));
            managers.Add(new EffectManager(this, this.queryExecutor));
            managers.Add(new PlayerNickManager(this, this.queryExecutor));
            managers.Add(new DamageMarkerManager(this, this.queryExecutor));
            managers.Add(new RewardManager(this, this.queryExecutor));
            managers.Add(new PickupManager(this, this.queryExecutor));
            managers.Add(new PickupsAnimationManager(this, queryExecutor));
            managers.Add(new GrenadeManager(this, this.queryExecutor));
            managers.Add(new BeaconManager(this, this.queryExecutor));
            managers.Add(new MineManager(this, this.queryExecutor));
            managers.Add(new KickManager(this, this.queryExecutor));
            managers.Add(raycastManager);

            MakeUpdateClientStatistics();

            this.DecalRenderer = new DecalRenderer();
            matchId = GameClient.Network.LobbyNet.instance.CurrentMatchId;

            this.gamestate = new GameState(this.monitor, this.comparer, new PhyDescTables(), new UserTables(), new ItemTables(), new CardTables(), new MatchStateTables(), new InputActionTables(), new NavAgentTables(), new AchievementTables(), null);
            // Raises the next ID that this copy's gameEntity table will hand out by 10,000,000,
            // before any avatar is created.
            this.gamestate.tables.gameEntity.nextID += 10000000;

            this.avatarManager.CreateLocalAvatar();

            this.worker.Start();
            // The thread runs worker.ProcessMatch until Kill sets forceStop.
            this.workerThread = new Thread(this.worker.ProcessMatch);
            this.workerThread.Start();

            timer.Start();

            // Starting at 1 makes the first report go out once the match timer passes 15 seconds.
            analPlayerInMatchIntervalCounter = 1;
        }

        /// <summary>
        /// Join blocks the caller until ProcessMatch returns after seeing forceStop, so the worker
        /// has stopped by the time Kill returns.
        /// </summary>
        public void Kill()
        {
            instance = null;
            Common.Game.Net.instance.ResetServer();
            this.worker.forceStop = true;
            this.workerThread.Join();
        }

        public void Update()
        {
            if (hideLoadingScreen)
            {
                // Clamping at zero lets the exact Equals(0f) test below match.
                hideLoadingScreenTimer = UnityEngine.Mathf.Max(0f, hideLoadingScreenTimer - UnityEngine.Time.unscaledDeltaTime);

                if (hideLoadingScreenTimer.Equals(0f))
                {
                    UI.MainCanvas.HideLoadingScreen();
                    hideLoadingScreen = false;
                }
            }

            // Sync runs before the managers so that they see this frame's tables and local IDs.
            this.Sync();

            this.CorrectCameraYOffset(this.DeltaTime);
            foreach (Manager manager in this.managers)
            {
                manager.FrameUpdate();
            }

            //Send statistic to analytics
            if (GetMatchSeconds() > analPlayerInMatchIntervalCounter * analPlayerInMatchSendIntervalSec)
            {
                // Example: with the counter at 1, at 16 seconds 16 > 15 sends interval 1 and the
                // counter becomes 2, so the next report needs more than 30 seconds. After a long
                // stall, only one interval is sent per frame and the rest catch up over the
                // following frames.
                UpdateClientStatistics(analPlayerInMatchIntervalCounter);
                analPlayerInMatchIntervalCounter++;
            }
        }

        /// <summary>
        /// Built once in MakeUpdateClientStatistics so that every call reuses the same prepared
        /// query.
        /// </summary>
        Action<int> UpdateClientStatistics;

        void MakeUpdateClientStatistics()
        {
            // Joins each avatar's BodyVelocity and Avatar, follows avatar.client to its Client,
            // then adds the totalScore and liveScore rows from the match-state tables.
            var queryScore = new ES.Query().Join<GameStateTables>()
                                           .Components<BodyVelocity, Avatar>(ts => ts.bodyVelocity, ts => ts.avatar)
                                           .Join<GameStateTables>(ts => ts.avatar, c => c.client)
                                           .Components<Client>(ts => ts.client)
                                           .Join<MatchStateTables>()
                                           .Components<ClientScore, ClientScore>(ts => ts.totalScore, ts => ts.liveScore)
                                           .Prepare(queryExecutor);

            this.UpdateClientStatistics = (playerInMatchInterval =>
                {
                    // Nothing is sent once the match result has arrived or before Sync has set the
                    // local client.
                    if (IsFinished()) return;

                    if (localClientID == 0) return;

                    int localKills = 0;
                    int localDeaths = 0;
                    var localMoveDistance = 0f;


                    queryScore.Exec(gamestate, gamestate.tables, gamestate.tables, gamestate.matchState,
                        (GameState gs,
                            ulong avatarID, ref BodyVelocity vel, ref Avatar avatar,
                            ulong clientID, ref Client client,
                            ulong scoreID, ref ClientScore totalScore, ref ClientScore liveScore) =>
                        {
                            // Only the local client's row is used; if more than one avatar points
                            // at that client, the last row visited wins. Each figure is the sum of
                            // the total and live scores.
                            if (clientID == localClientID)
                            {
                                localKills = totalScore.kills + liveScore.kills;
                                localDeaths = totalScore.deaths + liveScore.deaths;
                                localMoveDistance = totalScore.runDistance + totalScore.walkDistance + liveScore.runDistance + liveScore.walkDistance;
                            }
                        });

                    // The time left is the match-mode switch time minus the last time received
                    // from the worker, in the same units as both of those.
                    MatchState ms = gamestate.matchState.matchState.GetCopy(Constants.matchStateID);
                    int timeLeft = ms.matchModeSwitchTime - lastReceivedTime;

                    GameEvent ge = new GameEvent("playerInMatchStats");
                    ge.AddParam("matchID", matchId);
                    ge.AddParam("matchesCountInCurrentSession", GameClient.Analytics.ClientAnalytics.instance.Data.matchesCountInCurrentSeesion);
                    ge.AddParam("inMatchSeconds", playerInMatchInterval * analPlayerInMatchSendIntervalSec);
                    ge.AddParam("matchLeftTime", timeLeft / 30);
                    ge.AddParam("matchMode", ms.matchMode);
                    ge.AddParam("deaths", localDeaths);
                    ge.AddParam("kills", localKills);
                    ge.AddParam("moveDistance", localMoveDistance);
                    ge.AddParam("instantFps", UI.HUD.FpsIndicator.globalFps);
                    ge.AddParam("lowFpsDisplayCounter", lowFpsDisplayCounter);
                    ge.AddParam("packetLostDisplayCounter", packetLostDisplayCounter);
                    ge.AddParam("connectionLostDisplayCounter", connectionLostDisplayCounter);
                    ge.AddParam("highPingDisplayCounter", highPingDisplayCounter);

                    ClientAnalytics.instance.SendEvent(ge);
                });
        }

        /// <summary>
        /// Moves the offset toward zero by dt * 1.75 without crossing zero. Example: 0.3 with dt
        /// 0.1 becomes 0.125, then 0 on the next such frame; -0.1 becomes 0 in one step.
        /// </summary>
        private void CorrectCameraYOffset(float dt)
        {
            var correction = dt * this.cameraYOffsetCorrectionSpeed;
            if (this.cameraYOffset > 0)
            {
                this.cameraYOffset = Math.Max(0, this.cameraYOffset - correction);
            }
            else if (this.cameraYOffset < 0)
            {
                this.cameraYOffset = Math.Min(0, this.cameraYOffset + correction);
            }
        }

        /// <summary>
        /// Matches the exact runtime type only, so a subclass of T is not found; returns null when
        /// no manager matches.
        /// </summary>
        public T GetManager<T>() where T : Manager
        {
            return this.managers.Where(m => m.GetType() == typeof(T)).FirstOrDefault() as T;
        }

        public AvatarManager GetAvatarManager()
        {
            return this.avatarManager;
        }

        public bool IsFinished()
        {
            return this.matchResultRecieved;
        }

        public int GetRespawnTime()
        {
           return respawnTime;
        }

        /// <summary>
        /// Copies the worker's results into this object and hands input back to the worker, all
        /// while holding the worker's lock.
        /// </summary>
        private void Sync()
        {
            // Waits at most 1 ms for the lock; if the worker holds it, this frame keeps the
            // previous frame's data instead of stalling the main thread.
            if (!System.Threading.Monitor.TryEnter(this.worker.LockObject, 1))
            {
                return;
            }

            try
            {
                // The worker's match ID has gone to zero while this copy still has one. The
                // warning and the matchFinish event are sent once, because matchId is then zeroed.
                if (matchId != 0 && this.worker.matchId == 0)
                {
                    Log.Warning(LogTag.MANAGERS, "Trying to match next reconnect", matchId);
                    GameEvent ge = new GameEvent("matchFinish");
                    ge.AddParam("reason", "matchAlreadyFinished");
                    ClientAnalytics.instance.SendEvent(ge);
                    matchId = 0;
                }

                // Refreshes the main-thread GameState from the worker's tables.
                this.gamestate.CopyTables(this.worker.gamestate);

                // Runs once, on the first Sync after the worker reports the result. It merges
                // possession health and calls GetCopy on team scores 1 and 2 and on the local
                // client, without keeping the returned values.
                if (!this.matchResultRecieved && this.worker.matchResultRecieved)
                {
                    this.matchResultRecieved = true;
                    Network.LobbyNet.instance.Users.possessionHealth.Merge(this.worker.possessionHealthUpdate);
                    this.gamestate.matchState.teamScore.GetCopy(1);
                    this.gamestate.matchState.teamScore.GetCopy(2);
                    
                    if (this.localClientID != 0)
                    {
                        this.gamestate.tables.client.GetCopy(this.localClientID);
                    }
                }

                // On a replay-mode switch, the avatar of the mode being left is removed: the
                // worker's local avatar when entering replay, or this object's previous one when
                // leaving it. This happens before localAvatarID is overwritten below. Corpses,
                // death markers and pickups are then cleared.
                if (this.replayMode != this.worker.replayMode)
                {
                    if (!this.replayMode)
                    {
                        this.avatarManager.RemoveAvatar(this.worker.localAvatarID);
                    }
                    else
                    {
                        this.avatarManager.RemoveAvatar(this.localAvatarID);
                    }

                    this.avatarManager.ForceDeleteCorpses();
                    this.GetManager<PlayerNickManager>().RemoveDeathMarkers();
                    this.GetManager<PickupManager>().Reset();
                }

                this.localClientID = this.worker.localClientID;
                this.localAvatarID = this.worker.localAvatarID;
                // The team is read only once, the first time a local client exists, and is not
                // updated afterwards.
                if (this.localTeamID == 0 && this.localClientID != 0)
                    this.localTeamID = this.gamestate.tables.client.GetCopy(this.localClientID).team;

                this.localTime = this.worker.localTime;
                this.lastReceivedTime = this.worker.lastReceivedTime;

                this.replayMode = this.worker.replayMode;
                this.deathTime = this.worker.deathTime;
                this.respawnCount = this.worker.respawnCount;
                this.GSCurrentTimeout = this.worker.GSCurrentTimeout;
                this.DataCurrentTimeout = this.worker.DataCurrentTimeout;
                // Edge-triggered: the request goes out only when the worker's timeout first turns
                // on.
                if (this.worker.gsTimeout && !this.gsTimeout)
                {
                    GameClient.Network.LobbyNet.instance.SendMatchFinishInfoRequest();
                    this.gsTimeout = true;
                }

                // The worker's fall speed and camera offset build up between syncs and are zeroed
                // once consumed, so each amount is applied only once. The offset is clamped, for
                // example 0.3 + 0.1 gives 0.325.
                this.fallSpeed = Math.Max(this.worker.fallSpeed, this.fallSpeed);
                this.cameraYOffset = UnityEngine.Mathf.Clamp(this.cameraYOffset + this.worker.cameraYOffset, -0.325f, 0.325f);
                this.worker.fallSpeed = 0;
                this.worker.cameraYOffset = 0;

                this.isPacketLoss = this.worker.isPacketLoss;
                this.isHighPing = this.worker.isHighPing;

                this.predictedFromFullState = this.worker.predictedFromFullState;
                this.serverTimeCorrection = this.worker.serverTimeCorrection;
                this.netLerpTime = this.worker.netLerpTime;
                this.netServerTime = this.worker.netServerTime;
                this.netLeadTime = this.worker.netLeadTime;
                this.serverFutureCommandsMin = this.worker.serverFutureCommandsMin;
                this.serverFutureCommandsMax = this.worker.serverFutureCommandsMax;
                this.idleTickCount = this.worker.idleTickCount;
                this.extrapolatedTickCount = this.worker.extrapolatedTickCount;
                this.serverCommandLoss = this.worker.serverCommandLoss;
                this.mispredicted = this.worker.mispredicted;
                this.applyTimeout = this.worker.applyTimeout;
                this.applyLagMin = this.worker.applyLagMin;
                this.applyLagMax = this.worker.applyLagMax;
                this.debugShowLead = this.worker.debugShowLead;
                this.debugShowTicksPerFrame = this.worker.debugShowTicksPerFrame;
                this.debugShowRawTicksPerFrame = this.worker.debugShowRawTicksPerFrame;
                this.packetsSentLost = this.worker.packetsSentLost;
                this.packetsRecvLost = this.worker.packetsRecvLost;

                this.totalIncomingBytesPerSecGamestate = this.worker.totalIncomingBytesPerSecGamestate;
                this.totalIncomingBytesPerSecMatchstate = this.worker.totalIncomingBytesPerSecMatchstate;
                this.totalIncomingBytesPerSecAchievements = this.worker.totalIncomingBytesPerSecAchievements;
                this.totalOutgoingBytesPerSecCmd = this.worker.totalOutgoingBytesPerSecCmd;
                this.totalOutgoingCountCommand = this.worker.totalOutgoingCountCommand;
                this.totalOutgoingCountCommandSelf = this.worker.totalOutgoingCountCommandSelf;
                this.totalCommandSize = this.worker.totalCommandSize;
                this.respawnTime = this.worker.GetRespawnTime();

                // Hit info is updated only when not in replay and a live local avatar has a
                // camera; otherwise localInput keeps its previous hit values.
                var camera = this.avatarManager.LocalAvatarCamera;
                if (!this.replayMode && this.localAvatarID != 0 && camera != null)
                {
                    this.localInput.hitBoxType = this.raycastManager.hitBoxType;
                    this.localInput.hitMannequinID = this.raycastManager.hitMannequinID;
                }
                // Handed over while the lock is held, so the worker reads it under the same lock.
                this.worker.localInput = this.localInput;

                // The worker's request is cleared under the lock, then starts the 2-second
                // countdown that Update uses to hide the loading screen.
                if (this.worker.hideLoadingScreen)
                {
                    this.worker.hideLoadingScreen = false;
                    this.HideLoadingScreen();
                }
            }
            finally
            {
                // The lock is released even if a step above throws, so the worker thread never
                // stays blocked.
                System.Threading.Monitor.Exit(this.worker.LockObject);
            }
        }

        /// <summary>
        /// Rounds to the nearest second: 1499 ms gives 1.999 and then 1, while 1500 ms gives 2.
        /// </summary>
        public int GetMatchSeconds()
        {
            return (int)(timer.ElapsedMilliseconds / 1000f + 0.5f);
        }

        /// <summary>
        /// Update hides the loading screen after this 2-second delay.
        /// </summary>
        private void HideLoadingScreen()
        {
            this.hideLoadingScreen = true;
            this.hideLoadingScreenTimer = 2.0f;
        }
    }
}
