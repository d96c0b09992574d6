/*
 * Declares helper types nested in GameState: a three-step weapon wear state, two delegates that
 * edit character sheet parameters in place through ref (one also taking a float value), and a
 * private struct pairing game state, command and previous buttons.
 */
using System.Linq;
using BEPUutilities;
using Common.Debug;

namespace Common.Game
{
    public partial class GameState
    {
        public enum WeaponState
        {
            BrandNew,
            Worn,
            Broken
        }
        public delegate void CardModificatorDelegate(ref CharacterSheetParams charSheetParams);
        public delegate void CardFieldProcessorDelegate(ref CharacterSheetParams charSheetParams, float value);

        private struct _InputActionsInternal
        {
            public GameState gs;
            public Commands.Command command;
            public Input.Buttons prevButtons;


        }
    }
}
