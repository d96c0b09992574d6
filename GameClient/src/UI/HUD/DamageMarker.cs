using GameClient.Managers;
using UnityEngine;

namespace GameClient.UI.HUD
{
    /// <summary>
    /// Marker around the screen centre that points toward where damage to the local avatar came
    /// from. Markers are pooled, so each one carries the id of the damage it currently shows.
    /// </summary>
    public class DamageMarker : MonoBehaviour
    {
        private const string PrefabPath = "Prefabs/UI/HUD/DamageMarker";

        private RectTransform rectTransform;
        private Vector3 damagePosition;

        public ulong Id { get; set; }

        /// <summary>
        /// Creates a hidden marker on the game overlay; null, after logging, when the prefab is
        /// missing.
        /// </summary>
        public static DamageMarker AddDamageMarker()
        {
            DamageMarker prototype = UnityEngine.Resources.Load<DamageMarker>(PrefabPath);
            if (prototype == null)
            {
                GameMatch.Log.Fatal(Common.Debug.LogTag.ResourceLoading, string.Format("Cannot load DamageMarker prefab! Resource path: '{0}' ", PrefabPath));
                return null;
            }

            DamageMarker instance = (DamageMarker)Object.Instantiate(prototype, Vector3.zero, Quaternion.identity);
            RectTransform rt = instance.GetComponent<RectTransform>();
            rt.SetParent(GuiManager.GameOverlayParent);

            rt.localPosition = Vector3.zero;
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;
            instance.gameObject.SetActive(false);

            return instance;
        }

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        /// <summary>
        /// Shows the marker for damage coming from this world position.
        /// </summary>
        public void SetPosition(Vector3 position)
        {
            damagePosition = position;
            gameObject.SetActive(true);
            LateUpdate();
        }

        /// <summary>
        /// Hides the marker only if it still shows the damage with this id.
        /// </summary>
        public void HideMarker(ulong id)
        {
            if (id == Id)
                gameObject.SetActive(false);
        }

        void LateUpdate()
        {
            var localAvatarCamera = GameMatch.instance.GetAvatarManager().LocalAvatarCamera;
            if (localAvatarCamera == null)
                return;

            // The marker turns by the yaw from the view direction to the damage source: straight
            // ahead points up, a source on the right points right.
            var direction = damagePosition - localAvatarCamera.transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
                return;

            float angle = Mathf.DeltaAngle(localAvatarCamera.transform.eulerAngles.y, Quaternion.LookRotation(direction).eulerAngles.y);
            rectTransform.localRotation = Quaternion.Euler(0f, 0f, -angle);
        }
    }
}
