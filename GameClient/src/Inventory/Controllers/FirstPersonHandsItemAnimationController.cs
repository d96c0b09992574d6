/*
 * Plays first-person knife and grenade hand animations for the local avatar. Each frame Update
 * snapshots the avatar's knife and grenade states and compares them with the previous frame. A
 * knife change from Disable to Active, or a grenade change from ReadyToThrow to Swing, selects the
 * matching clip and plays its action sound. If the item root is hidden, it is shown with item sway
 * settings and a shoot cooldown. The root is hidden again once the grenade is ReadyToThrow and the
 * knife is Disable, and the weapon controller is told to reapply its sway.
 */
using Common.Game;
using GameClient.Inventory.Loaders;
using GameClient.Inventory.Items;
using UnityEngine;

namespace GameClient.Inventory.Controllers
{
    public class FirstPersonHandsItemAnimationController : MonoBehaviour
    {
        private HandsItemSkeletonLoader skeletonLoader;

        /// <summary>
        /// Assigning the same loader keeps the previous snapshot, while a new loader resets it to
        /// default. This must run before Update, which uses the loader without a null check.
        /// </summary>
        public void SetSkeletonLoader(HandsItemSkeletonLoader loader)
        {
            if (this.skeletonLoader == loader)
            {
                return;
            }

            this.skeletonLoader = loader;
            this.oldState = default(State);
        }

        private void Update()
        {
            // Waits until the item root exists and its animations are loaded; the snapshot is not
            // updated meanwhile.
            if (this.skeletonLoader.ItemRoot == null || !this.skeletonLoader.AnimationsLoaded)
            {
                return;
            }

            if (avatarDescription == null)
            {
                avatarDescription = GameMatch.instance.GetAvatarManager().LocalAvatarDescription;
            }

            state = new State {
                knifeState = avatarDescription.knifeState,
                grenadeState = avatarDescription.grenadeState
            };

            // Only the edge from Disable to Active starts the knife, so holding it active does not
            // restart the clip each frame.
            if (state.knifeState == KnifeState.State.Active && this.oldState.knifeState == KnifeState.State.Disable)
            {
                this.skeletonLoader.SetAnimationClip(ItemAnimationClipType.Knife);
                this.skeletonLoader.GetHandsItemModelLoader(ItemAnimationClipType.Knife).ActionAudioEvent.AudioHandle.Play(true);

                if (!this.skeletonLoader.ItemRoot.activeInHierarchy)
                {
                    GameMatch.instance.GetAvatarManager().LocalAvatarCameraWithWeaponCamera.WeaponSway.SetItemSwaySettings();
                    this.skeletonLoader.ItemRoot.SetActive(true);
                    InputController.instance.SetShootAnimationCooldown(2.3f);
                }
            }

            if (state.grenadeState == GrenadeState.State.Swing && this.oldState.grenadeState == GrenadeState.State.ReadyToThrow)
            {
                this.skeletonLoader.SetAnimationClip(ItemAnimationClipType.Grenade);
                this.skeletonLoader.GetHandsItemModelLoader(ItemAnimationClipType.Grenade).ActionAudioEvent.AudioHandle.Play(true);

                if (!this.skeletonLoader.ItemRoot.activeInHierarchy)
                {
                    InputController.instance.SetShootAnimationCooldown(2.3f);
                    GameMatch.instance.GetAvatarManager().LocalAvatarCameraWithWeaponCamera.WeaponSway.SetItemSwaySettings();
                    this.skeletonLoader.ItemRoot.SetActive(true);
                }
            }

            if (state.grenadeState == GrenadeState.State.ReadyToThrow && state.knifeState == KnifeState.State.Disable && this.skeletonLoader.ItemRoot.activeInHierarchy)
            {
                this.skeletonLoader.ItemRoot.SetActive(false);
                GameMatch.instance.GetAvatarManager().LocalWeaponAnimationController.forceUpdateSwaySettings = true;
            }

            this.oldState = state;
        }


        public struct State
        {
            public KnifeState.State knifeState;

            public GrenadeState.State grenadeState;
        }

        /// <summary>
        /// Static, so the latest snapshot is shared by every instance and readable by other code.
        /// </summary>
        public static FirstPersonHandsItemAnimationController.State state;

        private FirstPersonHandsItemAnimationController.State oldState;

        private GameClient.Player.AvatarDescription avatarDescription;
    }
}
