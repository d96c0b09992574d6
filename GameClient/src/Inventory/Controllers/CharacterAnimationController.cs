/*
 * Turns the avatar's state into parameters for the character Animator held by the sibling
 * SkinAnimationLoader. UpdateCharacter is called from outside. It copies the AvatarDescription
 * into a State snapshot, pushes it to the animator, then keeps it as prevState. Many boolean
 * parameters are written only when their field differs from prevState, so the animator keeps the
 * last value between changes. Since prevState starts zeroed, the first call writes only the fields
 * that differ from their defaults. Besides setting parameters, the update smooths the movement
 * blend values, turns the avatar's current rotation toward its target and shows or hides the held
 * item model.
 */
using Common;
using Common.Game;
using UnityEngine;
using GameClient.Player;
using GameClient.Inventory.Items;
using Common.Debug;
using GameClient.Inventory.Loaders;

namespace GameClient.Inventory.Controllers
{
    public class CharacterAnimationController : MonoBehaviour
    {
        /// <summary>
        /// Parameter names are hashed once, so the per-frame Set calls avoid string hashing.
        /// </summary>
        private static class AnimationHashes
        {
            public static int isJump = Animator.StringToHash("IsJump");
            public static int isFalling = Animator.StringToHash("IsFalling");
            public static int horAimAngle = Animator.StringToHash("HorAimAngle");
            public static int vertical = Animator.StringToHash("Vertical");
            public static int horizontal = Animator.StringToHash("Horizontal");
            public static int isMoving = Animator.StringToHash("IsMoving");
            public static int isKnife = Animator.StringToHash("IsKnife");
            public static int showWeapon = Animator.StringToHash("ShowWeapon");
            public static int deltaAngle = Animator.StringToHash("DeltaAngle");
            public static int verAimAngle = Animator.StringToHash("VerAimAngle");
            public static int qte = Animator.StringToHash("qte");
            public static int qteWin = Animator.StringToHash("qte_win");
            public static int weaponType = Animator.StringToHash("weaponType");
            public static int isReload = Animator.StringToHash("IsReload");
        }

        private AvatarDescription avatarDescription;
        private SkinAnimationLoader skinAnimationLoader;
        private HandsItemModelLoader itemLoader;
        /// <summary>
        /// Smoothed local movement, with x sideways and y forward, eased toward the target by
        /// SetSpeed and fed to Horizontal and Vertical.
        /// </summary>
        private Vector2 moveSpeed;
        /// <summary>
        /// Degrees per second that the body yaw turns toward its target.
        /// </summary>
        private const float RotationSpeed = 240;
        /// <summary>
        /// Units per second that each movement blend value may change; at 60 frames per second that
        /// is about 0.12 per frame.
        /// </summary>
        private const float MoveSpeed = 7.3f;

        /// <summary>
        /// The snapshot for this call and the one from the previous UpdateCharacter call, compared
        /// so parameters are written only on change.
        /// </summary>
        private State currentState, prevState;

        private struct State
        {
            public CharacterState.Body body;
            public CharacterState.Move move;
            public CharacterState.Ground ground;
            public CharacterState.AirReason airReason;
            public Quaternion lookDir;
            public Vector3 velocity;
            public bool isQte;
            public bool isQteWin;
            public bool isKnife;
            public bool isReloading;
            public bool isShowWeapon;

        }

        #region Unity messges

        /// <summary>
        /// Each missing sibling component logs an error and disables this component; later code
        /// dereferences these fields without checks.
        /// </summary>
        void Awake()
        {
            this.skinAnimationLoader = GetComponent<SkinAnimationLoader>();
            if (this.skinAnimationLoader == null)
            {
                Debug.LogError("Could not find \"SkinLoader\"!");
                ClientMonitor.logger.Log(LogTag.CharacterController, "Could not find \"SkinLoader\"!");
                this.enabled = false;
            }

            this.itemLoader = GetComponent<HandsItemModelLoader>();
            if (this.itemLoader == null)
            {
                Debug.LogError("Could not find \"ItemLoader\"!");
                ClientMonitor.logger.Log(LogTag.CharacterController, "Could not find \"ItemLoader\"!");
                this.enabled = false;
            }

            this.avatarDescription = GetComponent<AvatarDescription>();
            if (this.avatarDescription == null)
            {
                Debug.LogError("Could not find \"AvatarDescription\"!");
                ClientMonitor.logger.Log(LogTag.CharacterController, "Could not find \"AvatarDescription\"!");
                this.enabled = false;
            }
        }

        #endregion

        #region Public API

        public void UpdateCharacter()
        {
            // Nothing happens until the skin has an Animator with a controller. prevState is left
            // untouched meanwhile, so changes still register once the Animator appears.
            if (skinAnimationLoader.Animator == null || skinAnimationLoader.Animator.runtimeAnimatorController == null)
            {
                return;
            }

            // The knife counts only in its Active state, and the weapon counts as shown in every
            // changing-weapon state except Hide.
            currentState = new State {
                body = this.avatarDescription.characterState.body,
                move = this.avatarDescription.characterState.move,
                ground = this.avatarDescription.characterState.ground,
                airReason = this.avatarDescription.characterState.whyInAir,
                lookDir = this.avatarDescription.look,
                velocity = this.avatarDescription.velocity,
                isQte = this.avatarDescription.qteFight,
                isQteWin = this.avatarDescription.qteResult,
                isKnife = this.avatarDescription.knifeState == KnifeState.State.Active,
                isReloading = false,
                isShowWeapon = this.avatarDescription.changingWeaponState != ChangingWeapon.State.Hide
            };

            UpdateAnimator();

            // Stored after the animator update, so the next call compares against what was just
            // written.
            prevState = currentState;
        }

        #endregion

        #region Private methods

        private void UpdateAnimator()
        {
            // On ground and jump states
            if (currentState.ground != prevState.ground)
            {
                if (currentState.ground == CharacterState.Ground.off)
                {
                    // These run only on a change of ground state: leaving the ground sets the
                    // flags from why the avatar is in the air, and landing clears both.
                    skinAnimationLoader.Animator.SetBool(AnimationHashes.isJump, currentState.airReason == CharacterState.AirReason.jump);
                    skinAnimationLoader.Animator.SetBool(AnimationHashes.isFalling, currentState.airReason == CharacterState.AirReason.fall);
                } else {
                    skinAnimationLoader.Animator.SetBool(AnimationHashes.isJump, false);
                    skinAnimationLoader.Animator.SetBool(AnimationHashes.isFalling, false);
                }
            }

            // Vertical velocity is dropped so jumps and falls do not feed the walk blend. The
            // snapshot holds a copy of the vector, so AvatarDescription is not changed.
            currentState.velocity.y = 0;
            Vector3 worldMoveSpeed = currentState.velocity.normalized;
            // Rotating by the inverse look rotation gives the direction in the avatar's own frame.
            // With the look turned 90 degrees right, a world velocity along +x becomes local
            // forward.
            Vector3 localMoveSpeed = Quaternion.Inverse(currentState.lookDir) * worldMoveSpeed;

            // Renormalising after dropping local y restores unit length when the look is pitched,
            // and scaling by horizontal speed gives the target. A velocity of (3,0,0) with that
            // look gives (0,3).
            var newSpeed = new Vector2(localMoveSpeed.x, localMoveSpeed.z).normalized;
            newSpeed *= currentState.velocity.magnitude;
            // The animator receives the smoothed moveSpeed, but IsMoving below uses the unsmoothed
            // target, so it drops as soon as the avatar stops.
            SetSpeed(newSpeed);

            if (currentState.body != prevState.body)
            {
                skinAnimationLoader.Animator.SetBool("isCrouch", currentState.body == CharacterState.Body.Crouch);
            }

            // Turns at most 240 degrees per second, and capping deltaTime at one second limits a
            // single long frame to 240 degrees.
            this.avatarDescription.currentRotation = Quaternion.RotateTowards(this.avatarDescription.currentRotation, this.avatarDescription.targetRotation, RotationSpeed * Mathf.Min(Time.deltaTime, 1));
            // Signed yaw gap from -180 to 180; a current yaw of 350 and a target of 10 give 20.
            var deltaAngle = Mathf.DeltaAngle(this.avatarDescription.currentRotation.eulerAngles.y, this.avatarDescription.targetRotation.eulerAngles.y);
            skinAnimationLoader.Animator.SetFloat(AnimationHashes.horAimAngle, deltaAngle);

            skinAnimationLoader.Animator.SetFloat(AnimationHashes.vertical, moveSpeed.y);
            skinAnimationLoader.Animator.SetFloat(AnimationHashes.horizontal, moveSpeed.x);
            skinAnimationLoader.Animator.SetBool(AnimationHashes.isMoving, newSpeed.sqrMagnitude != 0);

            if (currentState.isKnife != prevState.isKnife)
            {
                skinAnimationLoader.Animator.SetBool(AnimationHashes.isKnife, currentState.isKnife);
            }

            if (currentState.isShowWeapon != prevState.isShowWeapon)
            {
                skinAnimationLoader.Animator.SetBool(AnimationHashes.showWeapon, currentState.isShowWeapon);
            }

            var vertAngle = currentState.lookDir.eulerAngles.x;
            // Euler x lies from 0 to 360. Wrapping values above 90 and negating makes looking up
            // positive, so a pitch of 330 gives 30 and 20 gives -20.
            if (vertAngle > 90)
            {
                vertAngle -= 360;
            }
            vertAngle *= -1;
            skinAnimationLoader.Animator.SetFloat(AnimationHashes.deltaAngle, deltaAngle);
            skinAnimationLoader.Animator.SetFloat(AnimationHashes.verAimAngle, vertAngle);

            if (currentState.isQte != prevState.isQte)
            {
                skinAnimationLoader.Animator.SetBool(AnimationHashes.qte, currentState.isQte);
            }

            if (currentState.isQteWin != prevState.isQteWin)
            {
                skinAnimationLoader.Animator.SetBool(AnimationHashes.qteWin, currentState.isQteWin);
            }

            skinAnimationLoader.Animator.SetInteger(AnimationHashes.weaponType, this.avatarDescription.weaponType);

            // The item model is shown only while the knife is active or a QTE has been won.
            if (itemLoader.ItemInstance != null)
            {
                itemLoader.ItemInstance.SetActive(currentState.isQteWin || currentState.isKnife);
            }

            if (itemLoader.ItemInstance != null)
            {
                itemLoader.ItemInstance.SetActive(currentState.isQteWin || currentState.isKnife);
            }

            // Animations not used yet
            if (currentState.isReloading != prevState.isReloading)
            {
                skinAnimationLoader.Animator.SetBool(AnimationHashes.isReload, currentState.isReloading);
            }

            if (itemLoader.ItemInstance != null)
            {
                bool shouldBeActive = currentState.isQteWin || currentState.isKnife;
                if (itemLoader.ItemInstance.activeSelf != shouldBeActive)
                {
                    itemLoader.ItemInstance.SetActive(shouldBeActive);
                }
            }
        }

        /// <summary>
        /// Each axis moves toward its target by at most MoveSpeed times deltaTime and never
        /// overshoots, so going from 0 to 3 takes about 0.41 seconds.
        /// </summary>
        private void SetSpeed(Vector2 newSpeed)
        {
            moveSpeed.x = Mathf.MoveTowards(moveSpeed.x, newSpeed.x, Time.deltaTime * MoveSpeed);
            moveSpeed.y = Mathf.MoveTowards(moveSpeed.y, newSpeed.y, Time.deltaTime * MoveSpeed);
        }

        #endregion

    }
}
