using GameClient.Managers;
using GameClient.Managers.Game;
using GameClient.Player;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    /// <summary>
    /// An avatar's mark on the mini-map. The mini-map turns with the view, so a mark is placed by
    /// its offset from the local camera, turned by the camera's yaw. Enemies are marked only while
    /// in sight; marks outside the mini-map viewport are hidden.
    /// </summary>
    public class MiniMapMarker : MonoBehaviour
    {
        public enum MarkerType
        {
            LocalPlayer,
            RemotePlayerFriend,
            RemotePlayerEnemy
        }

        /// <summary>
        /// One prefab per marker type: "Prefabs/UI/HUD/MiniMapMarker" followed by the type name.
        /// </summary>
        private const string PrefabPath = "Prefabs/UI/HUD/MiniMapMarker";

        private AvatarDescription avatarDescription;
        private MarkerType type;
        private RectTransform rectTransform;
        private Image image;

        /// <summary>
        /// Returns null while the mini-map or the avatar is not ready yet, so the caller tries
        /// again on a later frame, and when the prefab is missing.
        /// </summary>
        public static MiniMapMarker AddMiniMapMarker(AvatarDescription avatarDescription, MarkerType type)
        {
            if (avatarDescription == null || MiniMapManager.Instance == null || !MiniMapManager.IsMiniMapLoaded())
                return null;

            MiniMapMarker prototype = UnityEngine.Resources.Load<MiniMapMarker>(PrefabPath + type);
            if (prototype == null)
            {
                ClientMonitor.logger.Error(Common.Debug.LogTag.ResourceLoading, "Cannot load mini-map marker prefab " + PrefabPath + type);
                return null;
            }

            MiniMapMarker marker = Object.Instantiate(prototype);
            marker.avatarDescription = avatarDescription;
            marker.type = type;
            marker.rectTransform = marker.GetComponent<RectTransform>();
            marker.rectTransform.SetParent(GuiManager.GuiCanvas.transform.Find("MiniMap/MiniMapImage"), false);
            marker.rectTransform.localPosition = Vector3.zero;
            marker.rectTransform.localRotation = Quaternion.identity;
            // Hidden until its first LateUpdate has placed it.
            marker.image = marker.GetComponent<Image>();
            marker.image.enabled = false;
            return marker;
        }

        public void DestroyMarker()
        {
            Destroy(gameObject);
        }

        void LateUpdate()
        {
            var camera = GameMatch.instance.GetAvatarManager().LocalAvatarCameraWithWeaponCamera;
            if (camera == null || avatarDescription == null || !MiniMapManager.IsMiniMapLoaded())
            {
                image.enabled = false;
                return;
            }

            var cameraTransform = camera.CameraRootTransform;
            var avatarPosition = avatarDescription.transform.position;

            // Offset in map-image pixels, turned to viewport pixels by the mini-map scale.
            Vector2 offset = (MiniMapManager.GlobalPositionToMap(new Vector2(avatarPosition.x, avatarPosition.z))
                - MiniMapManager.GlobalPositionToMap(new Vector2(cameraTransform.position.x, cameraTransform.position.z)))
                * MiniMapManager.GetMiniMapScale();
            if (type == MarkerType.LocalPlayer)
                offset = Vector2.zero;

            // The view direction points up: turn the offset by the camera yaw.
            float cameraYaw = cameraTransform.rotation.eulerAngles.y;
            float rad = cameraYaw * Mathf.Deg2Rad;
            float sin = Mathf.Sin(rad);
            float cos = Mathf.Cos(rad);
            var position = new Vector2(offset.x * cos - offset.y * sin, offset.x * sin + offset.y * cos);

            Vector2 halfSize = MiniMapManager.GetMiniMapViewPortSize() * 0.5f;
            bool inView = Mathf.Abs(position.x) <= halfSize.x && Mathf.Abs(position.y) <= halfSize.y;
            bool shown = inView && (type == MarkerType.LocalPlayer
                || avatarDescription.isAlive && (type != MarkerType.RemotePlayerEnemy || avatarDescription.isVisible));

            image.enabled = shown;
            if (!shown)
                return;

            rectTransform.localPosition = new Vector3(position.x, position.y, 0f);
            // The mark turns with the avatar's facing relative to the view.
            rectTransform.localRotation = Quaternion.Euler(0f, 0f, cameraYaw - avatarDescription.transform.rotation.eulerAngles.y);
        }
    }
}
