/*
 * Polls the game state for a kick message addressed to the local client and shows the kick window
 * on the first frame one is found. Once the state's clock reaches the message's time, it sends a
 * "kick" analytics event with the current match ID and loads the main menu.
 */
using UnityEngine;
using Common.Game;
using GameClient.Analytics;
using GameClient.Network;
using GameClient.Loaders;

namespace GameClient.Managers.Game
{
    public class KickManager : Manager
    {
        bool messageRecieved = false;
        /// <summary>
        /// Set when the scene load is issued; after that FrameUpdate returns at once.
        /// </summary>
        bool kick = false;
        int disconnectTime = 0;

        public KickManager(GameMatch gameMatch, ES.QueryExecutor queryExecutor) : base(gameMatch)
        {
            name = "KickManager";
        }

        public override void FrameUpdate()
        {
            if (kick)
                return;

            var gs = GameMatch.instance.gamestate;
            KickMessage km = default(KickMessage);

            if (!messageRecieved && GameMatch.instance.localClientID > 0 && gs.tables.kickMessage.TryGetCopy(GameMatch.instance.localClientID, ref km))
            {
                disconnectTime = km.time;
                GameClient.UI.HUD.KickWindow.Enable();
                messageRecieved = true;
            }
            else if (messageRecieved && gs.Time >= disconnectTime)
            {
                kick = true;
                ClientAnalytics.instance.SendEvent(new GameEvent("kick")
                    .AddParam("match", LobbyNet.instance.CurrentMatchId));
                SceneLoader.LoadScene("MainMenu", SceneLoader.SceneType.MainMenu);
            }
        }
    }
}
