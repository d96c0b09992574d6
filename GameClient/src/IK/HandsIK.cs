/*
 * Drives the hands' inverse kinematics from the equipped weapon. WeaponIKController runs each
 * frame. It enables HandsIKController only while the loader has an active weapon object, and it
 * copies the loader's IK flag into it. HandsIKController also runs in the editor and caches the
 * Animator on its own object. In Unity's IK callback it pins each hand to its target transform or
 * releases it.
 */
using UnityEngine;

namespace GameClient.IK
{
    public class WeaponIKController : MonoBehaviour
    {
        public HandsIKController handsIkController;
        public Inventory.Loaders.WeaponLoader weaponLoader;

        // Update is called once per frame
        private void Update()
        {
            // Unity's object-to-bool conversion is false for a missing or destroyed weapon, so
            // activeSelf is never read on a dead object.
            this.handsIkController.enabled = this.weaponLoader.Weapon && this.weaponLoader.Weapon.activeSelf;
            this.handsIkController.IkActive = this.weaponLoader.IkActive;
        }
    }

    [ExecuteInEditMode]
    public class HandsIKController : MonoBehaviour
    {
        public bool IkActive { get; set; }

        public Transform leftHand;
        public Transform rightHand;

        private Animator animator;

        private void Update()
        {
            // Looked up on every update until found, so an Animator added later, even in edit
            // mode, is still picked up.
            if (this.animator == null)
            {
                this.animator = GetComponent<Animator>();
            }
        }

        private void OnAnimatorIK(int layerIndex)
        {
            if (this.animator == null)
            {
                return;
            }

            // Full weight applies only when IK is active and a target is set; otherwise zero
            // weight hands that hand back to the animation.
            if (!this.IkActive || this.leftHand == null)
            {
                animator.SetIKPositionWeight (AvatarIKGoal.LeftHand, 0);
                animator.SetIKRotationWeight (AvatarIKGoal.LeftHand, 0);
            } else {
                animator.SetIKPositionWeight (AvatarIKGoal.LeftHand, 1);
                animator.SetIKRotationWeight (AvatarIKGoal.LeftHand, 1);

                animator.SetIKPosition (AvatarIKGoal.LeftHand, leftHand.position);
                animator.SetIKRotation (AvatarIKGoal.LeftHand, leftHand.rotation);
            }

            if (!this.IkActive || this.rightHand == null)
            {
                animator.SetIKPositionWeight (AvatarIKGoal.RightHand, 0);
                animator.SetIKRotationWeight (AvatarIKGoal.RightHand, 0);
            } else {
                animator.SetIKPositionWeight (AvatarIKGoal.RightHand, 1);
                animator.SetIKRotationWeight (AvatarIKGoal.RightHand, 1);

                animator.SetIKPosition (AvatarIKGoal.RightHand, rightHand.position);
                animator.SetIKRotation (AvatarIKGoal.RightHand, rightHand.rotation);
            }
        }
    }
}
