/*
 * Controller with no behaviour: InitReferences does nothing and no state is held.
 */
using Common;
using GameClient.UI.MainMenu.Models;

namespace GameClient.UI.MainMenu.Controllers
{
    public class LogPanelController : IReferencingObject
    {
        public void InitReferences()
        {
        }
    }
}
