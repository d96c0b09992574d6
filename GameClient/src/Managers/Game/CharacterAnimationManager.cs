/*
 * Holds registered character animation controllers and, on each frame update, calls
 * UpdateCharacter on half of them, alternating between even and odd list positions, so each one
 * updates every second frame.
 */
using System.Collections.Generic;
using GameClient.Inventory.Controllers;

namespace GameClient.Managers.Game
{
    public class CharacterAnimationManager : Manager
    {

        #region Implementation Details
        public CharacterAnimationManager(GameMatch gameMatch) : base(gameMatch) {
            name = "CharacterAnimationManager";
        }
        #endregion

        private List<CharacterAnimationController> controllers = new List<CharacterAnimationController>(16);
        private int index = 0;
        public void RegisterCharacter(CharacterAnimationController controller)
        {
            controllers.Add(controller);
        }

        public void UnregisterCharacter(CharacterAnimationController controller)
        {
            controllers.Remove(controller);
        }

        override public void FrameUpdate()
        {
            if (controllers.Count == 0) return;
            // With five controllers, one frame updates positions 0, 2 and 4 and the next updates 1
            // and 3; a removal shifts later entries down by one and flips their parity.
            for (var i = index; i < controllers.Count; i+=2)
            {
                controllers[i].UpdateCharacter();
            }
            if (index == 0) index = 1; else index = 0;
        }
    }
}
