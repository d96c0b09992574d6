/*
 * Central list of animator parameter names for character skins; Unity matches parameters by exact
 * string, so casing matters, as in isCrouch versus IsMoving.
 */
using UnityEngine;

namespace GameClient
{
    public static class SkinAnimatorInfo
    {
        public const string MoveParameter = "IsMoving";
        public const string CrouchParameter = "isCrouch";
        public const string JumpParameter = "isJump";
        public const string LandingParameter = "isLanding";
        public const string ReloadingParameter = "IsReload";
        public const string GrenadeParameter = "IsGrenade";
        public const string ShootParameter = "IsShoot";
        public const string DeadParameter = "IsDead";
        /// <summary>
        /// The move speed constant maps to the parameter named Vertical.
        /// </summary>
        public const string MoveSpeedParameter = "Vertical";
        public const string InputMagnitude = "InputMagnitude";
    }
}
