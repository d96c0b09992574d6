/*
 * Meets the IReferencingObject contract with empty InitReferences and RefreshUserInfo bodies, so
 * either can be called at any time without effect.
 */
using Common;
using static Common.Lobby.Protocol.L2C;
using GameClient.Network;
using GameClient.UI.MainMenu.Models;
using GameClient.UI.MainMenu.Views;

namespace GameClient.UI.MainMenu.Controllers
{
    /// <summary>
    /// Nothing to set up or refresh.
    /// </summary>
    public class TopPanelController : IReferencingObject
    {
        public void InitReferences()
        {
        }
        
        public void RefreshUserInfo()
        {
        }

    }
}
