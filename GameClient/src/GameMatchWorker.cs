using System;
using Common.Debug;
using Common.Game;
using BEPUphysics.CollisionShapes;
using BEPUphysics.CollisionShapes.ConvexShapes;
using BEPUphysics.Entities;
using BEPUphysics.Entities.Prefabs;
using BEPUphysics.Materials;
using BEPUutilities;
using BEPUutilities.DataStructures;
using BEPUutilities.Threading;
using static Common.Game.Commands;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Game.Input;
using Common.Game.Physics;
using ES;
using static ES.Query;
using static Common.Game.Protocol;

using System.Net.Sockets;
using System.Threading;

#if CLIENT
using Quaternion = UnityEngine.Quaternion;
using GameClient;
using GameClient.Loaders;
using GameClient.Analytics;
using GameClient.Network;

using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
#endif

namespace GameClient {
	public class GameMatchWorker : GameMatchBase {
		public bool gsTimeout;

		protected AutoServerProxy proxy;

		public uint usedMemory;
		public uint unusedMemory;
		public uint reservedMemory;
		public float timeScale;
		public int renderedFrameCount;

		public ulong matchId;

		public volatile bool forceStop;
		public volatile bool forceRestart;

		protected override void ProfileBegin (string name) {
		}

		protected override void ProfileEnd () {
		}

		protected override uint UsedMemoryKB => usedMemory;

		protected override uint UnusedMemoryKB => unusedMemory;

		protected override uint ReservedMemoryKB => reservedMemory;

		public object LockObject = new object();
		public GameMatchWorker(Net net, MatchMonitor monitor) : base(net, monitor) {
			MaxHistoryCount = 64;
			MaxCommandsCount = 64;
			MaxHistoryMask = MaxHistoryCount - 1;
			MaxCommandsMask = MaxCommandsCount - 1;
			history = new History[MaxHistoryCount];
			avatarStateHistory = new SavedAvatarState[MaxCommandsCount];
			commands = new Commands.Command[MaxCommandsCount];
		}

		public void ProcessMatch() {
			gamestate.ProduceCardsActions();

			while (!forceStop) {
				var t = timer.ElapsedMilliseconds;

				try {
					lock(LockObject) {
						if (forceRestart) {
							forceRestart = false;
							StartMatch();
							gamestate.items.Copy(LobbyNet.instance.Items);
							gamestate.cards.Copy(LobbyNet.instance.Cards);
							gamestate.ProduceCardsActions();
							tablePacker.columnPatcher.items = gamestate.items;
							tablePacker.columnPatcher.cards = gamestate.cards;
						}
																
						Update();
					}
				} catch (Exception e) {
					Log.Error(LogTag.NetworkGSClient, e.Message);
					Log.Error(LogTag.NetworkGSClient, e.StackTrace);					
					if (e.InnerException != null) {
						Log.Error(LogTag.NetworkGSClient, e.InnerException.Message);
						Log.Error(LogTag.NetworkGSClient, e.InnerException.StackTrace);
					}
				}
				
				
				var delta = 33.333332f - (timer.ElapsedMilliseconds - t); 
				if (delta > 1) {
					Thread.Sleep((int)delta);
				}
			}
			Kill();
		}

		public override void Start() {
			phyBoss = new PhyBoss(monitor);
			phyBoss.SetBackend(boss => new PhyBepuBackend(boss));
			PhyBepu.ReadBepuDescMemory(SceneLoader.ScenePhysics, out var dsc);
			phyScene = phyBoss.backend.CreateScene(dsc);
			phyScene.GeneratePhysicsProcessors(queryExecutor);
			phyScene.logger = Log;
			SceneLoader.ScenePhysics = null;
			InitProcessors();

			proxy = new AutoServerProxy();
			www = proxy.InitServer("clientmatch", 7100, 7072);
			if (www != null) {
				monitor.Log.Log(LogTag.NetworkGSClient, $"started match autoserver on port { www.Port }");
				monitor.InitWWW(www);
			}
			
			ClientAnalytics.instance.SendEvent(new GameEvent("matchStart")
				.AddParam("match", LobbyNet.instance.CurrentMatchId)
				.AddParam("matchesCountInCurrentSession", ClientAnalytics.instance.Data.matchesCountInCurrentSeesion++));
			
			net.log.Log(LogTag.NetworkGSClient, "starting match on server " + net.ServerAddress + " scene " + SceneManager.GetActiveScene().name);
			StartMatch();
			gamestate.items.Copy(LobbyNet.instance.Items);
			gamestate.cards.Copy(LobbyNet.instance.Cards);
			tablePacker.columnPatcher.items = gamestate.items;
			tablePacker.columnPatcher.cards = gamestate.cards;

			monitor.RegisterWWW(phyScene.RegisterWWW);
			
			monitor.RegisterWWW((w, editor) => {
				gamestate.RegisterWWW(www, editor, (request, f) => f(request));
				www.AddHandler("/state/advance/", (req) => {
					gamestate.StartTick();
					monitor.time = gamestate.Time;
					gamestate.RunProcessors(processors.actions, s => {}, () => { });
					return gamestate.Time.ToString();
				});
				www.AddHandler("/state/history/rollback/", (req) => {
					var t = int.Parse(req);
					var h = history.First(_ => _.time == t);
					gamestate.tables.Copy(h.tables);
					return t.ToString();
				});
				www.AddHandler("/state/history/list/", (req) => {
					var str = new StringBuilder();
					str.Append("[");
					foreach (var h in history) {
						str.Append(h.time + ",");
					}
					str.Append("]");
					return str.ToString();
				});
				
				www.AddHandler("/match/info/", (req) => {
					StringBuilder b = new StringBuilder();
					b.Append("{\n");
					b.AppendFormat("\tServerAddress:'{0}',\n", net.ServerAddress);
					b.AppendFormat("\tSessionKey:{0},\n", net.SessionKey);
					b.AppendFormat("\tphyDescTables_version:{0},\n", gamestate.phyDescTables.Version);
					b.AppendFormat("\tprofiles_version:{0},\n", gamestate.profiles.Version);
					b.AppendFormat("\titems_version:{0},\n", gamestate.items.Version);
					b.AppendFormat("\tcards_version:{0},\n", gamestate.cards.Version);
					b.AppendFormat("\tmatchResult_version:{0},\n", gamestate.matchState.Version);
					b.AppendFormat("\tlocalUserID:{0},\n", localUserID);
					b.AppendFormat("\tlocalClientID:{0},\n", localClientID);
					b.AppendFormat("\tlocalAvatarID:{0},\n", localAvatarID);
					b.AppendFormat("\tyaw:{0},\n", localInput.yaw);
					b.AppendFormat("\tpitch:{0},\n", localInput.pitch);
					b.AppendFormat("\tbuttons:'{0}',\n", localInput.buttons);
					b.AppendFormat("\tGS_apply_lag:{0},\n", lastReceivedTime - gamestate.Time);
					b.AppendFormat("\trenderedFrameCount:{0},\n", renderedFrameCount);
					b.AppendFormat("\tgamestate_Time:{0},\n", gamestate.Time);
					b.AppendFormat("\tunity_timescale:{0},\n", timeScale);
					b.AppendFormat("\tlocalTime:{0},\n", localTime);
					b.AppendFormat("\ttotalTickCount:{0},\n", totalTickCount);
					b.AppendFormat("\tlastReceivedTime:{0},\n", lastReceivedTime);
					b.AppendFormat("\tlastAppliedTime:{0},\n", lastAppliedTime);
					b.AppendFormat("\tlastConfirmedTime:{0},\n", lastConfirmedTime);
					b.AppendFormat("\tgsLeadTime:{0},\n", netLeadTime);
					b.AppendFormat("\tcounters_time:{0},\n", displayCounters.measureTime);
					b.AppendFormat("\tcounters_frames:{0},\n", displayCounters.frames);
					b.AppendFormat("\tcounters_localTime:{0},\n", displayCounters.localTime);
					b.AppendFormat("\tUsedMemoryKB:{0},\n", UsedMemoryKB);
					b.AppendFormat("\tUnusedMemoryKB:{0},\n", UnusedMemoryKB);
					b.AppendFormat("\tReservedMemoryKB:{0},\n", ReservedMemoryKB);
					
					b.AppendFormat("\tpacketsSentToServer:{0},\n", packetsSentToServer);
					b.AppendFormat("\tpacketsReceivedFromServer:{0},\n", packetsReceivedFromServer);
					b.AppendFormat("\tpacketsSentByServer:{0},\n", packetsSentByServer);
					b.AppendFormat("\tpacketsReceivedByServer:{0},\n", packetsReceivedByServer);
					b.AppendFormat("\tpacketsSentLost:{0},\n", packetsSentLost);
					b.AppendFormat("\tpacketsRecvLost:{0},\n", packetsRecvLost);
					b.AppendFormat("\tstateFragments_count:{0},\n\tstateFragments_size:{1},\n", stateFragments.totalFragments, stateFragments.fullSize);
					b.AppendFormat("\tprofileFragments_count:{0},\n\tprofileFragments_size:{1},\n", profileFragments.totalFragments, profileFragments.fullSize);
					b.AppendFormat("\titemFragments_count:{0},\n\titemFragments_size:{1},\n", itemFragments.totalFragments, itemFragments.fullSize);
					b.AppendFormat("\tcardFragments_count:{0},\n\tcardFragments_size:{1},\n", cardFragments.totalFragments, cardFragments.fullSize);
					b.AppendFormat("\tphysicsFragments_count:{0},\n\tphysicsFragments_size:{1},\n", physicsFragments.totalFragments, physicsFragments.fullSize);
					b.AppendFormat("\tmatchFragments_count:{0},\n\tmatchFragments_size:{1},\n", matchFragments.totalFragments, matchFragments.fullSize);
					b.AppendFormat("\tachievementFragments_count:{0},\n\tachievementFragmentss_size:{1},\n", achievementFragments.totalFragments, achievementFragments.fullSize);
					b.AppendFormat("\tinputActions:{0},\n", gamestate.inputActions.inputAction.count);
					b.AppendFormat("\tlastSentPacketSizeCommand:{0},\n", lastSentPacketSizeCommand);
					b.Append("}");
					return b.ToString();
				});
				editor.AddTableSetEdit("profiles", () => gamestate.profiles);
				editor.AddTableSetEdit("matchstate", () => gamestate.matchState);
				editor.AddTableSetEdit("achievements/pending", () => gamestate.pendingAchievements);
				editor.AddTableSetEdit("input", () => gamestate.inputActions);
				www.AddHandler("/processors/list/", (req) => processors.List());
			});

			matchId = LobbyNet.instance.CurrentMatchId;
		}

		public override void Kill() {
			if (proxy != null) {
				proxy.Close();
			}
		}

		protected override void HideLoadingScreen() => hideLoadingScreen = true;

		public bool hideLoadingScreen;

		[ProcessorMaker(ProcessorName.ProduceInputActions)]
		public Action<GameState> MakeProducerInputActions(QueryExecutor queryExecutor) {
			var produceInput = GameState.MakeProducerInputActions(queryExecutor);
			var clearInput = GameState.MakeProcessorClearActions(queryExecutor);

			return (gs) => {
				clearInput(gs);
				produceInput(gs, commands[localTime & MaxCommandsMask], commands[(localTime - 1) & MaxCommandsMask].buttons);
			};
		}

        void InitProcessors() {
            processors = new Processors<GameState>(new Type[] { typeof(GameState) }, 
                				   new object[] { this, phyScene }, queryExecutor, ProcessorFlags.MatchWorker);
		}

		protected override void UpdateProxy() {
			proxy.Update();
		}

		protected override void ProcessGSTimeout() {
			if (!gsTimeout && !IsFinished()) {
				gsTimeout = true;
			}
		}

		protected override void UpdatePhysics() {
			phyScene.setControllers(gamestate);
		}

		protected override void SetLocalController() {
			if (replayMode || localAvatarID == 0)
				phyScene.SetLocalController(123);
			else
				phyScene.SetLocalController(localAvatarID);
		}

		protected override void SetControllers() {
			phyScene.setControllers(gamestate);
		}

		public override void EnableReplayMode(ulong avatarId) {
		}

		public override void DisableReplayMode() {
		}

		public float cameraYOffset;
		public const float CameraYMaxOffset = 0.325f;  
		public float fallSpeed;

		// Sets up the spring bones of the avatars' hair models for a received snapshot; the avatar
		// models here have no hair rigs (the content is not in this repository), so there is nothing to set up.
		[ProcessorMaker(ProcessorName.AnimationHairSpringSetup)]
		public Action<GameState> MakeAnimationHairSpringSetup(QueryExecutor queryExecutor) => gamestate => { };

		[ProcessorMaker(ProcessorName.AddCharacterControllerVars)]
		public Action<GameState> AddCharacterControllerVars(QueryExecutor queryExecutor) {
			var localQuery = new Query()
				.Join<IdTables>().Components<EmptyIdComponent>(ts => ts.ids)
				.Join<GameStateTables>().Components<CharacterController>(ts => ts.characterController)
				.Prepare(queryExecutor);

			return (gamestate) => {
				if (localAvatarID == 0) {
					return;
				}
				helperIdList.ids.Clear();
				helperIdList.ids.Add(localAvatarID);
				localQuery.Exec(gamestate, helperIdList, gamestate.tables, (GameState gs, ulong tmpId, ref EmptyIdComponent tmp, ulong avatarID, ref CharacterController ctrl) => {
					cameraYOffset -= ctrl.stepOffset;
					if (cameraYOffset < -CameraYMaxOffset) {
						cameraYOffset = -CameraYMaxOffset;
					}
					if (cameraYOffset > CameraYMaxOffset) {
						cameraYOffset = CameraYMaxOffset;
					}
					fallSpeed = Math.Max(ctrl.fallSpeed, fallSpeed);
				});
			};
		}

		protected override void OnMatchDoesNotExist() {
			if (matchId != 0 && LobbyNet.instance.CurrentMatchId == matchId) {
				Log.Warning(LogTag.NetworkGSClient, "Match does not exist! Loading next match (reconnect)", LobbyNet.instance.CurrentMatchId);		
				ClientAnalytics.instance.SendEvent(new GameEvent("matchDoesNotExist").AddParam("match", LobbyNet.instance.CurrentMatchId));
				matchId = 0;
			}
		}

		// The tick of a client with no avatar of its own (GameMatchBase runs it in place of the
		// processors): the time goes on, and its commands, alive or not, still carry the respawn
		// that StartMatch and the Announcer ask for.
		[ProcessorMaker(ProcessorName.UpdateLight)]
		public Action<GameState> MakeUpdateLight(QueryExecutor queryExecutor) {
			var addInputCommands = MakeProcessorAddInputCommands(queryExecutor);
			return gamestate => { gamestate.StartTick(); addInputCommands(gamestate); };
		}

		[ProcessorMaker(ProcessorName.AddInputCommands)]
		public Action<GameState> MakeProcessorAddInputCommands(QueryExecutor queryExecutor) => (gamestate) => {
			if (lastInputTime >= localTime) return;

			int ind = localTime & MaxCommandsMask;

			commands[ind].time = localTime;
			commands[ind].observeTime = observedTime;
			commands[ind].client = localClientID;
			if (localAvatarID != 0 && !replayMode) {
				commands[ind].alive = true;
				commands[ind].buttons = localInput.buttons;
				
				if (localAvatarID != localInput.localAvatarId) {
					commands[ind].pitch = 0;
					commands[ind].yaw = 0;
					if (localAvatarID != 0 && gamestate.tables.transformation.TryGetCopy(localAvatarID, out var transform)) {
						commands[ind].yaw = transform.rotationAngle;
					}
					commands[ind].moveVector = Vector2.Zero;
				} else {
					commands[ind].pitch = localInput.pitch;
					commands[ind].yaw = localInput.yaw;
					commands[ind].moveVector = localInput.moveVector;
				}
				commands[ind].hitBoxType = localInput.hitBoxType;
				commands[ind].hitMannequinID = localInput.hitMannequinID;
				prevButtons = localInput.buttons;
			} else {
				commands[ind].alive = false;
				commands[ind].buttons = 0;
				commands[ind].pitch = 0;
				commands[ind].yaw = 0;
			}

			if (localInput.respawn) {
				commands[ind].buttons |= Buttons.Respawn;
			}
			localInput.respawn = false;

			lastInputTime = localTime;
		};
	}
}
