/*
 * Unity component that pairs each clip type with the animation clip at the same array index.
 */
using UnityEngine;

namespace GameClient.Inventory.Weapons
{
    public class WeaponAnimation : MonoBehaviour
    {
        public WeaponAnimationClipType[] animationTypes;
        public AnimationClip[] animationClips;
    }
}
