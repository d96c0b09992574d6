/*
 * Static helpers for weapon assets. They build resource names by appending fixed suffixes to a
 * weapon name, and they set up a weapon object's Animator. InitializeWeaponAnimator wraps the
 * shared Animators/Weapon controller in an AnimatorOverrideController and swaps each clip for the
 * one the object's WeaponAnimation lists, via GetWeaponAnimationClip.
 */
using System.Xml.Serialization;
using Common;
using UnityEngine;

namespace GameClient.Inventory.Weapons
{
    public static class WeaponUtility
    {
        /// <summary>
        /// Pairs a mod name with its WeaponModifierSlot.
        /// </summary>
        public class WeaponModInfo
        {
            public string name;
            public WeaponModifierSlot slot;
        }

        public const string WeaponModelDescriptionFileNameExtension = "_model";

        public const string WeaponSpriteFileNameExtension = "_sprite";
        public const string WeaponArsenalPositionFileNameExtension = "_arsenalpos";

        /// <summary>
        /// Scans animationTypes in order and returns the clip at the index of the first match. It
        /// returns null when either array is null, when no type matches, or when animationClips is
        /// too short. For example, types [A, B] with clips [x] give x for A but null for B, because
        /// index 1 is out of range.
        /// </summary>
        public static AnimationClip GetWeaponAnimationClip(WeaponAnimation weaponAnimationComponent, WeaponAnimationClipType clipType)
        {
            if (weaponAnimationComponent.animationTypes == null || weaponAnimationComponent.animationClips == null)
                return null;

            for (int i = 0; i < weaponAnimationComponent.animationTypes.Length; i++)
            {
                if (weaponAnimationComponent.animationTypes[i] == clipType)
                {
                    if (weaponAnimationComponent.animationClips.Length <= i)
                        return null;

                    return weaponAnimationComponent.animationClips[i];
                }
            }
            return null;
        }

        public static string GetWeaponModelDescriptionName(string weaponName)
        {
            // For example, rifle becomes rifle_model. Only the sprite name also gets a file
            // extension, as in rifle_sprite.png.
            return weaponName + WeaponModelDescriptionFileNameExtension;
        }

        public static string GetWeaponSpriteFileNameExtension(string weaponName)
        {
            return weaponName + WeaponSpriteFileNameExtension + ".png";
        }

        public static string GetWeaponArsenalPositionFileNameExtension(string weaponName)
        {
            return weaponName + WeaponArsenalPositionFileNameExtension;
        }

		/// <summary>
		/// Runs the full setup first, so the layer indices are read from the animator after its
		/// override controller is assigned.
		/// </summary>
		public static void InitializeWeaponAnimator(GameObject weaponObject, out int baseLayerIndex, out int reloadLayerIndex, out int shotLayerIndex)
		{
			InitializeWeaponAnimator(weaponObject);

			Animator animator = weaponObject.GetComponent<Animator>();

			baseLayerIndex = animator.GetLayerIndex("Base");
			reloadLayerIndex = animator.GetLayerIndex("Reload");
			shotLayerIndex = animator.GetLayerIndex("Shot");
		}

        public static void InitializeWeaponAnimator(GameObject weaponObject)
        {
            Animator animator = weaponObject.GetComponent<Animator>();
            WeaponAnimation weaponAnimationComponent = weaponObject.GetComponent<WeaponAnimation>();

            // The controller must exist under Resources at Animators/Weapon as a
            // RuntimeAnimatorController. Otherwise the as-cast yields null and reading
            // animationClips below throws.
            RuntimeAnimatorController animatorController = UnityEngine.Resources.Load("Animators/Weapon") as RuntimeAnimatorController;
            AnimatorOverrideController overrideController = new AnimatorOverrideController();
            overrideController.name = "Override weapon controller";
            overrideController.runtimeAnimatorController = animatorController;

            AnimationClip[] clips = animatorController.animationClips;
            foreach (AnimationClip clip in clips)
            {
                // Each base clip's name must match a WeaponAnimationClipType member exactly, since
                // this Enum.Parse call is case-sensitive; any other name throws ArgumentException.
                WeaponAnimationClipType type = (WeaponAnimationClipType)System.Enum.Parse(typeof(WeaponAnimationClipType), clip.name);
                AnimationClip weaponClip = GetWeaponAnimationClip(weaponAnimationComponent, type);
                overrideController[clip.name] = weaponClip;
            }

            // Update(0f) evaluates the animator at once with no time step, so the new controller
            // applies before the next frame.
            animator.runtimeAnimatorController = overrideController;
            animator.Update(0f);
        }
    }
}
