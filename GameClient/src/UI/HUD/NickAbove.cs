using GameClient.Managers.Game;
using GameClient.Player;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    /// <summary>
    /// Player name shown above another avatar's head. Allies are named while in sight, enemies
    /// only while under the crosshair; the local avatar has no nick.
    /// </summary>
    public class NickAbove : MonoBehaviour
    {
        public AvatarManager AvatarManager;
        public AvatarDescription avatarDescription;

        /// <summary>
        /// Height of the nick above the head bone, and above the avatar's root when the head bone
        /// is missing.
        /// </summary>
        private const float HeadOffset = 0.4f;
        private const float RootOffset = 2.0f;

        private Text label;
        private RectTransform rectTransform;

        public ulong AvatarId { get; set; }

        public bool IsSelf { get; set; }

        public PlayerNickManager Manager { private get; set; }

        public string Name
        {
            get { return Label.text; }
            set { Label.text = value; }
        }

        /// <summary>
        /// World point above the head; the avatar's root stands in while there is no head bone.
        /// </summary>
        public Vector3 NickPosition
        {
            get
            {
                var head = avatarDescription.HeadBone;
                if (head != null)
                    return head.position + Vector3.up * HeadOffset;
                return avatarDescription.transform.position + Vector3.up * RootOffset;
            }
        }

        private Text Label
        {
            get
            {
                if (label == null)
                    label = GetComponentInChildren<Text>();
                return label;
            }
        }

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        public void HideNick()
        {
            gameObject.SetActive(false);
        }

        void LateUpdate()
        {
            var localAvatarCamera = AvatarManager.LocalAvatarCamera;
            if (IsSelf || avatarDescription == null || localAvatarCamera == null || !avatarDescription.isAlive)
            {
                Label.enabled = false;
                return;
            }

            var position = NickPosition;
            // Behind the camera WorldToScreenPoint gives a mirrored position, so the nick is hidden.
            var isObjectBehindCamera = Vector3.Dot(localAvatarCamera.transform.forward, position - localAvatarCamera.transform.position) < 0f;
            var isShown = avatarDescription.isEnemy ? Manager.AvatarUnderCrosshairId == AvatarId : avatarDescription.isVisible;

            Label.enabled = isShown && !isObjectBehindCamera;
            if (Label.enabled)
            {
                rectTransform.position = localAvatarCamera.WorldToScreenPoint(position);
            }
        }
    }
}
