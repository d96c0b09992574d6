/*
 * Holds Animator hash ids computed once, when the class is first used, so callers pass ints rather
 * than hashing state or parameter names on every call. Each string must exactly match a name in
 * the animator controller, including case and spaces.
 */
using UnityEngine;

namespace GameClient
{
	public static class AnimatorHashes
	{
		public static readonly int Empty = Animator.StringToHash("Empty");
		public static readonly int Show = Animator.StringToHash("Show");
		public static readonly int Hide = Animator.StringToHash("Hide");
		public static readonly int Idle = Animator.StringToHash("Idle");
		/// <summary>
		/// The hashed name differs from the field name here: "IdleAim" without the "In". WalkInAim
		/// and ShotInAim follow the same pattern.
		/// </summary>
		public static readonly int IdleInAim = Animator.StringToHash("IdleAim");
		public static readonly int Walk = Animator.StringToHash("Walk");
		public static readonly int WalkInAim = Animator.StringToHash("WalkAim");
		public static readonly int Run = Animator.StringToHash("Run");
		public static readonly int Reload = Animator.StringToHash("Reload");
		public static readonly int ReloadFull = Animator.StringToHash("ReloadFull");
		public static readonly int ReloadFirst = Animator.StringToHash("ReloadFirst");
		public static readonly int ReloadEnd = Animator.StringToHash("ReloadEnd");
		public static readonly int Jump = Animator.StringToHash("Jump");
		public static readonly int Fall = Animator.StringToHash("Fall");
		public static readonly int Stun = Animator.StringToHash("Stun");
		public static readonly int Shot = Animator.StringToHash("Shot");
		public static readonly int Qte = Animator.StringToHash("Qte");
		public static readonly int ShotInAim = Animator.StringToHash("ShotAim");
		public static readonly int EmptyReload = Animator.StringToHash("EmptyReload");
		public static readonly int EmptyShot = Animator.StringToHash("EmptyShot");
		/// <summary>
		/// From here down the hashed names contain spaces, and those spaces are part of the hashed
		/// string.
		/// </summary>
		public static readonly int KnifeHit = Animator.StringToHash("Knife Hit");
		public static readonly int GrenadeThrow = Animator.StringToHash("Grenade Throw");
		public static readonly int GrenadePrepare = Animator.StringToHash("Grenade Prepare");
		public static readonly int QteIdle = Animator.StringToHash("QTE Idle");
		public static readonly int QteKnifeHit = Animator.StringToHash("QTE Knife Hit");
	}
}
