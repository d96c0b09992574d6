/*
 * Animates the local player's first-person weapon from the shared game state. Update first checks
 * that the weapon and its Animator are ready and active. It then snapshots the local avatar into a
 * State, overriding it during QTE fights. UpdateAnimator plays show or hide while a weapon change
 * is under way, plays reload otherwise, and fades the reload layer. Clip speed is set through the
 * SpeedMultiplier parameter so each animation ends when its game-state entry ends. Sway is
 * reapplied only on change or when forced, and the weapon is blended toward the scope aim pose
 * every frame.
 */
using System.Linq;
using Common;
using Common.Game;
using GameClient.Inventory.Loaders;
using GameClient.Player;
using UnityEngine;

namespace GameClient.Inventory.Controllers
{
    public class FirstPersonWeaponAnimationController : WeaponAnimationController
    {
        /// <summary>
        /// A repeated call with the same loader is ignored; a new loader resets the previous
        /// snapshot.
        /// </summary>
        public override void SetWeaponLoader(WeaponLoader loader)
        {
            if (this.weaponLoader == loader)
            {
                return;
            }

            base.SetWeaponLoader(loader);

            this.oldState = new State();
        }

        private void Update()
        {
            // The whole frame, positioning included, is skipped until the weapon object is active
            // and its Animator is initialised with a controller.
            if (weaponLoader.Weapon == null || weaponLoader.Animator == null || weaponLoader.Animator.runtimeAnimatorController == null || !weaponLoader.Animator.isInitialized || !weaponLoader.Weapon.activeSelf)
            {
                return;
            }

            if (avatarDescription == null)
            {
                avatarDescription = GameMatch.instance.GetAvatarManager().LocalAvatarDescription;
            }

            var currentState = new State {
                weaponId = avatarDescription.currentWeapon,
                move = avatarDescription.characterState.move,
                aim = avatarDescription.characterState.aim,
                ground = avatarDescription.characterState.ground,
                reloading = avatarDescription.reloadingState,
                changingWeapon = avatarDescription.changingWeaponState
            };

            // During a QTE fight or its result, reloading is cleared and the change state is
            // forced to Hide, which sends UpdateAnimator down the show-and-hide branch.
            if (avatarDescription.qteFight || avatarDescription.qteResult)
            {
                currentState.reloading = Reloading.State.Inactive;
                currentState.changingWeapon = ChangingWeapon.State.Hide;
            }

            if (currentState != null)
            {
                this.UpdateAnimator(currentState);
                this.UpdateWeaponSway(currentState);
                this.oldState = currentState;
            }
            
            UpdateWeaponPosition();
        }

        private void UpdateAnimator(State currentState)
        {
            // Reset every frame, since pacing is done through SpeedMultiplier instead.
            weaponLoader.Animator.speed = 1f;
            
            if (currentState.changingWeapon != ChangingWeapon.State.Inactive)
            {
                // The weapon's entry is read from the changing-weapon table, so that entry's own
                // state and end time, not the snapshot, decide show or hide and the pacing.
                PlayShowAndHideAnimation(GameMatch.instance.gamestate.tables.changingWeapon.GetCopy(currentState.weaponId));
            } else {
                PlayReloadingAnimation(GameMatch.instance.gamestate.tables.reloading.GetCopy(currentState.weaponId));
            }

            this.UpdateReloadLayerWeightAndSound(currentState);
        }

        /// <summary>
        /// Scales SpeedMultiplier so the rest of the current cycle fits the remaining time. Length
        /// 1, normalized time 0.5 and timeLeft 0.25 turn a multiplier of 1 into 2. With no time
        /// left, or 50 ms or less of cycle remaining, the multiplier resets to 1.
        /// </summary>
        private void CalculateAndSetAnimationSpeed(AnimatorStateInfo stateInfo, float timeLeft)
        {
            float normalizedTime = stateInfo.normalizedTime;
            var leftCycleTime = stateInfo.length * (1 - normalizedTime);
            if (leftCycleTime < 0)
            {
                leftCycleTime = 0;
            }

            if (timeLeft > 0 && leftCycleTime > FastTransitionDuration)
            {
                var defaultSpeedMultiplier = weaponLoader.Animator.GetFloat("SpeedMultiplier");
                weaponLoader.Animator.SetFloat("SpeedMultiplier", leftCycleTime * defaultSpeedMultiplier / timeLeft);
            } else {
                weaponLoader.Animator.SetFloat("SpeedMultiplier", 1);
            }
        }

        private void PlayShowAndHideAnimation(ChangingWeapon changingWeapon)
        {
            int newState = changingWeapon.state == ChangingWeapon.State.Show ? AnimatorHashes.Show : AnimatorHashes.Hide;
            weaponLoader.Animator.CrossFadeAnimationOnce(newState, FastTransitionDuration, weaponLoader.BaseLayerIndex);

            AnimatorStateInfo currentInfo = weaponLoader.Animator.GetCurrentAnimatorStateInfo(weaponLoader.BaseLayerIndex);
            // The multiplier is reset to 1 without pacing only when neither the animator's current
            // state nor the table entry is Show or Hide.
            if (currentInfo.shortNameHash != AnimatorHashes.Show && changingWeapon.state != ChangingWeapon.State.Show
                && currentInfo.shortNameHash != AnimatorHashes.Hide && changingWeapon.state != ChangingWeapon.State.Hide)
            {
                weaponLoader.Animator.SetFloat("SpeedMultiplier", 1);
                return;
            }

            // The game-state time difference is scaled by 1/30, so an end 60 units ahead gives 2.
            var timeLeft = (changingWeapon.endTime - GameMatch.instance.gamestate.Time) * (1f / 30f);
            CalculateAndSetAnimationSpeed(currentInfo, timeLeft);
        }

        /// <summary>
        /// Picks the aim variants of walk and idle when aiming; a move state not listed leaves the
        /// animator as it is.
        /// </summary>
        private void PlayMoveAnimation(State currentState)
        {
            var animator = weaponLoader.Animator;

            bool isInAim = currentState.aim == CharacterState.Aim.Aim;
            int walkState = isInAim ? AnimatorHashes.WalkInAim : AnimatorHashes.Walk;
            int idleState = isInAim ? AnimatorHashes.IdleInAim : AnimatorHashes.Idle;

            switch (currentState.move)
            {
                case CharacterState.Move.Walk:
                    animator.CrossFadeAnimationOnce((currentState.ground != CharacterState.Ground.off) ? idleState : walkState, TransitionDuration,
                        weaponLoader.BaseLayerIndex);
                    break;
                case CharacterState.Move.Run:
                    animator.CrossFadeAnimationOnce(AnimatorHashes.Run, TransitionDuration, weaponLoader.BaseLayerIndex);
                    break;
                case CharacterState.Move.Idle:
                    animator.CrossFadeAnimationOnce(idleState, TransitionDuration, weaponLoader.BaseLayerIndex);
                    break;
            }
        }

        /// <summary>
        /// Paces the reload layer so targetState, played cycle times, finishes when timeLeft runs
        /// out, reading the next state while a transition is under way. The runtime controller must
        /// be an AnimatorOverrideController, because the target clip's length is read through it.
        /// </summary>
        private void UpdateAnimation(string targetState, float timeLeft, float cycle = 1)
        {
            var animator = weaponLoader.Animator;
            var stateInfo = animator.IsInTransition(weaponLoader.ReloadLayerIndex)
                ? animator.GetNextAnimatorStateInfo(weaponLoader.ReloadLayerIndex)
                : animator.GetCurrentAnimatorStateInfo(weaponLoader.ReloadLayerIndex);

            var normalizedTime = stateInfo.normalizedTime;
            var length = stateInfo.length;

            float leftTime;
            if (!stateInfo.IsName(targetState))
            {
                // While another state plays, the switch waits for a cycle start. A fractional
                // normalized time below 0.1 crossfades at once, so 1.05 gives -0.06. Otherwise the
                // rest of the cycle counts, so 0.3 gives 0.69.
                var deltaFrameTime = Mathf.Floor(normalizedTime + 0.9f) - normalizedTime - 0.01f;
                if (deltaFrameTime <= 0)
                {
                    animator.CrossFade(targetState, 0.01f, weaponLoader.ReloadLayerIndex);
                    deltaFrameTime = 0;
                }

                var clipLength = (animator.runtimeAnimatorController as AnimatorOverrideController)[targetState].length;
                // Time left is the remainder of the current clip plus cycle runs of the target
                // clip.
                leftTime = length * deltaFrameTime + clipLength * cycle;
            } else {
                // Already in the target: with cycle 3, length 1 and normalized time 1.5, 1.5
                // remain.
                leftTime = length * (cycle - normalizedTime);
            }

            if (timeLeft > 0 && leftTime > 0.01f)
            {
                var defaultSpeedMultiplier = animator.GetFloat("SpeedMultiplier");
                animator.SetFloat("SpeedMultiplier", leftTime * defaultSpeedMultiplier / timeLeft);
            } else {
                animator.SetFloat("SpeedMultiplier", 1);
            }
        }

        private void PlayReloadingAnimation(Reloading reloading)
        {
            var timeLeft = (reloading.endTime - GameMatch.instance.gamestate.Time) * (1f / 30f);

            // Default and Cycle share the Reload state. ReloadOneByOne tells the animator which
            // flow to follow, and Cycle paces reloading.cycle runs of the clip.
            switch (reloading.state)
            {
                case Reloading.State.Full:
                    UpdateAnimation("ReloadFull", timeLeft);
                    break;
                case Reloading.State.Default:
                    UpdateAnimation("Reload", timeLeft);
                    weaponLoader.Animator.SetBool("ReloadOneByOne", false);
                    break;
                case Reloading.State.Begin:
                    UpdateAnimation("ReloadBegin", timeLeft);
                    break;
                case Reloading.State.Cycle:
                    UpdateAnimation("Reload", timeLeft, reloading.cycle);
                    weaponLoader.Animator.SetBool("ReloadOneByOne", true);
                    break;
                case Reloading.State.End:
                    UpdateAnimation("ReloadEnd", timeLeft);
                    break;
            }
        }

        private void UpdateReloadLayerWeightAndSound(State currentState)
        {
            var animator = weaponLoader.Animator;

            AnimatorStateInfo currentLayerState = animator.GetCurrentAnimatorStateInfo(weaponLoader.ReloadLayerIndex);
            var weight = animator.GetLayerWeight(weaponLoader.ReloadLayerIndex);
            // Relies on enum order: states declared before Default count as no reload.
            var noReload = currentState.reloading < Reloading.State.Default;

            if (currentLayerState.shortNameHash == AnimatorHashes.EmptyReload || noReload)
            {
                // With no reload the weight falls at 4 per second, in EmptyReload during a reload
                // at 1, and otherwise it rises at 4. From weight 1 at 0.02 s per frame, a
                // no-reload fade loses 0.08 per frame and reaches 0 in 0.25 s.
                var deltaTime = noReload? 4 : 1;
                weight = Mathf.Max(weight - Time.deltaTime * deltaTime, 0.0f);
                if (noReload && weight.Equals(0.0f))
                {
                    // Once fully faded, the layer is reset to the start of EmptyReload, so a later
                    // reload begins from a known state.
                    animator.Play(AnimatorHashes.EmptyReload, weaponLoader.ReloadLayerIndex, 0);
                }
            } else {
                weight = Mathf.Min(weight + Time.deltaTime * 4, 1.0f);
            }

            animator.SetLayerWeight(weaponLoader.ReloadLayerIndex, weight);
        }

        public override void PlayShotAnimation()
        {
            GameMatch.instance.GetAvatarManager().LocalAvatarCameraWithWeaponCamera.WeaponSway.ApplyRecoil();
        }

        private void UpdateWeaponSway(State state)
        {
            if (!forceUpdateSwaySettings && oldState.move == state.move && oldState.aim == state.aim
                && oldState.weaponId == state.weaponId)
            {
                return;
            }

            var localCamera = GameMatch.instance.GetAvatarManager().LocalAvatarCameraWithWeaponCamera;
            var weaponSway = localCamera.WeaponSway;
            var cameraSway = localCamera.CameraSway;

            // Aiming always uses the weapon's aim sway with walk camera sway. Otherwise idle and
            // walk use walk sway, and any other move uses strafe sway for both weapon and camera.
            if (state.aim == CharacterState.Aim.Aim)
            {
                weaponSway.SetSwaySettings(state.aim == CharacterState.Aim.Aim ?
                    weaponLoader.Description.aimSway : weaponLoader.Description.walkSway);
                cameraSway.SetWalkSettings();
            } else {
                switch (state.move)
                {
                    case CharacterState.Move.Idle:
                    case CharacterState.Move.Walk:
                        weaponSway.SetSwaySettings(weaponLoader.Description.walkSway);
                        cameraSway.SetWalkSettings();
                        break;
                    default:
                        weaponSway.SetSwaySettings(weaponLoader.Description.strafeSway);
                        cameraSway.SetStrafeSettings();
                        break;
                }
            }

            // Cleared after applying, so a forced update happens once.
            forceUpdateSwaySettings = false;
        }

        private void UpdateWeaponPosition()
        {
            var gameState = GameMatch.instance.gamestate;
            var gameStateTables = gameState.tables;
            var avatarId = GameMatch.instance.localAvatarID;

            // Without an aiming entry for the local avatar, the weapon snaps to its default
            // first-person pose.
            if (!gameStateTables.aiming.Exists(avatarId))
            {
                weaponLoader.Weapon.transform.localPosition = weaponLoader.Description.firstPersonDefaultPos;
                weaponLoader.Weapon.transform.localRotation = weaponLoader.Description.firstPersonDefaultRot;
                return;
            }

            Aiming aimState = gameStateTables.aiming.GetCopy(avatarId);
            // Eases the aim blend: normalized times of 0, 0.5 and 1 give 0, about 0.71 and 1, so
            // motion slows near full aim.
            float aimValue = Mathf.Sin(Mathf.PI / 2f * aimState.normalizedTime);
            // Matches the WeaponDescription on this object that belongs to the current loader; if
            // there is none, the transform is left as it was.
            WeaponDescription weaponDescription = GetComponents<WeaponDescription>().FirstOrDefault(w => w.weaponLoader == weaponLoader);
            if (weaponDescription == null)
            {
                return;
            }
            // The first mod whose camera point is loaded and that is applied counts as the scope;
            // without one, the weapon stays at its default pose.
            var scopeLoader = weaponDescription.weaponModLoaders == null ? null : 
                weaponDescription.weaponModLoaders.FirstOrDefault(w => w.CameraPointLoaded && w.Applied);
            if (scopeLoader == null)
            {
                weaponLoader.Weapon.transform.localPosition = weaponLoader.Description.firstPersonDefaultPos;
                weaponLoader.Weapon.transform.localRotation = weaponLoader.Description.firstPersonDefaultRot;
                return;
            }
            
            // The loader must be a FirstPersonWeaponLoader here; it computes the aim pose from the
            // scope before both poses are blended.
            var firstPersonLoader = (FirstPersonWeaponLoader)weaponLoader;
            firstPersonLoader.CalculateModAimPosition(scopeLoader);

            weaponLoader.Weapon.transform.localRotation = Quaternion.Lerp(weaponLoader.Description.firstPersonDefaultRot,
                firstPersonLoader.ModAimRotation, aimValue);
            weaponLoader.Weapon.transform.localPosition = Vector3.Lerp(weaponLoader.Description.firstPersonDefaultPos,
                firstPersonLoader.ModAimPosition, aimValue);
        }

        /// <summary>
        /// A class, so the snapshot is a reference; a fresh one is built each frame and kept as
        /// oldState.
        /// </summary>
        private class State
        {
            public ulong weaponId;
            public CharacterState.Move move;
            public CharacterState.Aim aim;
            public CharacterState.Ground ground;
            public Reloading.State reloading;
            public ChangingWeapon.State changingWeapon;
        }

        /// <summary>
        /// Crossfade time for move states; the fast value is used for show and hide and as the
        /// smallest remaining cycle worth pacing.
        /// </summary>
        private const float TransitionDuration = 0.25f;
        private const float FastTransitionDuration = 0.05f; // 50 ms

        private State oldState;
        
        /// <summary>
        /// Raised by the hands-item controller after hiding its item, so sway is reapplied on the
        /// next frame even without a state change.
        /// </summary>
        public bool forceUpdateSwaySettings;
        
        private GameClient.Player.AvatarDescription avatarDescription;
    }
}
