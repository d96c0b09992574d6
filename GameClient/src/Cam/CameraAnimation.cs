/*
 * Holds an animation clip reference for a camera object.
 */
using GameClient.Player;
using UnityEngine;

namespace GameClient.Cam
{
    public class CameraAnimation : MonoBehaviour
    {
        public AnimationClip animationClip;
    }
}
