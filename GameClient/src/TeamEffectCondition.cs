/*
 * Unity component exposing an AvatarDescription field for assignment in the Inspector.
 */
using UnityEngine;
using GameClient.Player;

namespace GameClient
{
    public class TeamEffectCondition : MonoBehaviour
    {
        public AvatarDescription avatarDescription;
    }
}
