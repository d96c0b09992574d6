/*
 * Keeps one scene-wide minimap controller that, when a game scene loads, finds the HUD minimap
 * image, reads the scene's world bounds from a description asset and loads the minimap texture
 * asynchronously. Once that texture arrives, each LateUpdate pans, zooms and rotates the image to
 * follow the local avatar's camera. The bounds, zoom factors and texture are shared through static
 * helpers that other code uses to size markers and convert world positions to map pixels. Those
 * helpers throw when no instance exists, and the size, scale and conversion helpers also depend on
 * SceneWasLoaded having run for a game scene.
 */
using UnityEngine;

namespace GameClient.Managers.Game
{
    public class MiniMapManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; later instances leave it unchanged, and only the
        /// instance that set it clears it on destroy.
        /// </summary>
        public static MiniMapManager Instance { get; private set; }

        private RectTransform miniMapRectTransform;
        private UI.HUD.MiniMapImage miniMapImage;
        /// <summary>
        /// Starts as a 64x64 placeholder on game-scene load and is replaced by the loaded minimap
        /// texture, so GlobalPositionToMap calls made before the load finishes scale to 64x64.
        /// </summary>
        private Texture2D mapImage;

        /// <summary>
        /// World bounds from the scene's description; the x components pair with world x and the y
        /// components with world z in LateUpdate.
        /// </summary>
        private Vector2 leftUp;
        private Vector2 rightDown;
        /// <summary>
        /// Fraction of the map shown across the image on each axis, set only in the texture
        /// callback.
        /// </summary>
        private Vector2 scale;
        private float markerScale;

        /// <summary>
        /// World units shown across the minimap width; read only when the texture finishes loading,
        /// so a change takes effect on the next game-scene load.
        /// </summary>
        public float VisibleAroundDistance = 15f;

        private void Awake()
        {
            if (Instance != null)
            {
                return;
            }

            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance != this)
            {
                return;
            }

            Instance = null;
        }

        public void SceneWasLoaded(Loaders.SceneLoader.SceneType sceneType)
        {
            if (sceneType == Loaders.SceneLoader.SceneType.Game)
            {
                mapImage = new Texture2D(64, 64);
                miniMapRectTransform = GuiManager.GuiCanvas.transform.Find("MiniMap/MiniMapImage").GetComponent<RectTransform>();
                miniMapImage = miniMapRectTransform.GetComponent<UI.HUD.MiniMapImage>();

                CreateLoader();

                return;
            }

            // For any other scene type, the references are dropped and the texture detached so
            // LateUpdate and IsMiniMapLoaded see no map.
            if (miniMapImage != null)
            {
                miniMapImage.Map = null;
                miniMapImage = null;
                miniMapRectTransform = null;
            }

            if (mapImage != null)
            {
                mapImage = null;
            }
        }

        private void CreateLoader()
        {
            var mapConfigAsset = UnityEngine.Resources.Load<TextAsset>("content/scenes/" +
                Loaders.SceneLoader.CurrentSceneName + "/" +
                Loaders.SceneLoader.CurrentSceneName + "_mapimagedescription");

            if (mapConfigAsset == null)
            {
                ClientMonitor.logger.Error(Common.Debug.LogTag.GUI, "Could not load minimap image description " + Loaders.SceneLoader.CurrentSceneName);
                return;
            }

            var mapImageDescription = Common.Utility.DeserializeCustomObject<Map.MapImageDescription>(mapConfigAsset.bytes, Map.MapImageDescription.ExtraTypes);
            leftUp = mapImageDescription.leftUpPoint;
            rightDown = mapImageDescription.rightDownPoint;

            // The callback runs later; until it does, Map stays null, so LateUpdate does nothing
            // and IsMiniMapLoaded returns false.
            Loaders.ResourceLoader.LoadAsync("content/scenes/" +
                Loaders.SceneLoader.CurrentSceneName + "/" +
                Loaders.SceneLoader.CurrentSceneName + "_minimap",
                (Object asset) =>
                {
                    mapImage = asset as Texture2D;
                    miniMapImage.Map = mapImage;

                    // With leftUp.x 0, rightDown.x 300 and 15 visible units, scale.x is 15/300 =
                    // 0.05; scale.y also carries the rect's aspect, so a 200x100 rect over 300
                    // units of depth gives 15*100/(300*200) = 0.025.
                    scale = new Vector2(VisibleAroundDistance / (rightDown.x - leftUp.x), VisibleAroundDistance * miniMapRectTransform.rect.height / ((leftUp.y - rightDown.y) * miniMapRectTransform.rect.width));
                    // Rect pixels per texture pixel at this zoom: a 200-wide rect, 300 world units
                    // and a 1024-pixel texture give 200*300/(15*1024), about 3.9.
                    markerScale = miniMapRectTransform.rect.width * (rightDown.x - leftUp.x) / (VisibleAroundDistance * mapImage.width);
                }
            );
        }

        private void LateUpdate()
        {
            if (miniMapImage == null || miniMapImage.Map == null)
            {
                return;
            }

            var avatarManager = GameMatch.instance.GetAvatarManager();
            if (avatarManager.LocalAvatarCameraWithWeaponCamera == null)
            {
                return;
            }

            var avatarCameraTransform = avatarManager.LocalAvatarCameraWithWeaponCamera.CameraRootTransform;
            // InverseLerp clamps to 0..1, so a camera outside the bounds pins the view to the
            // nearest edge.
            float relX = Mathf.InverseLerp(leftUp.x, rightDown.x, avatarCameraTransform.position.x);
            // World z maps to 0 at rightDown.y and 1 at leftUp.y.
            float relY = Mathf.InverseLerp(rightDown.y, leftUp.y, avatarCameraTransform.position.z);

            // The negated camera yaw turns the map opposite to the view.
            miniMapImage.SetTransform(new Vector2(relX, relY), scale, -avatarCameraTransform.rotation.eulerAngles.y);
        }

        public static bool IsMiniMapLoaded()
        {
            if (Instance == null)
            {
                throw new System.Exception("MiniMapManager not initialized!");
            }

            return Instance.miniMapImage != null && Instance.miniMapImage.Map != null;
        }

        public static Vector2 GetMiniMapViewPortSize()
        {
            if (Instance == null)
            {
                throw new System.Exception("MiniMapManager not initialized!");
            }

            var rt = Instance.miniMapRectTransform;
            return new Vector2(rt.rect.width, rt.rect.height);
        }

        public static float GetMiniMapScale()
        {
            if (Instance == null)
            {
                throw new System.Exception("MiniMapManager not initialized!");
            }

            return Instance.markerScale;
        }

        /// <summary>
        /// Uses the same clamped mapping as LateUpdate, with the Vector2's y holding world z; for
        /// example x 150 in bounds 0..300 on a 1024-wide texture gives pixel x 512.
        /// </summary>
        public static Vector2 GlobalPositionToMap(Vector2 globalPos)
        {
            if (Instance == null)
            {
                throw new System.Exception("MiniMapManager not initialized!");
            }

            Vector2 MiniMapSize = new Vector2(Instance.mapImage.width, Instance.mapImage.height);
            float relX = Mathf.InverseLerp(Instance.leftUp.x, Instance.rightDown.x, globalPos.x);
            float relY = Mathf.InverseLerp(Instance.rightDown.y, Instance.leftUp.y, globalPos.y);
            return new Vector2(relX * MiniMapSize.x, relY * MiniMapSize.y);
        }
    }
}
