/*
 * Each frame, this sets the local player's world-camera field of view, the sniper sight overlay
 * and the look sensitivity from the match game state's aiming, knife and character-sheet tables.
 * Awake finds the camera component on the same GameObject and disables this behaviour if it is
 * missing. Update does nothing until the weapon loader has an Animator with a controller. It falls
 * back to a 60° view when there is no aiming row, and it leaves the camera alone while the knife
 * is active. Otherwise it either snaps the view to the aim FOV behind a sight texture or blends
 * between the default and aim FOV. Last, it scales input sensitivity by the resulting view angle.
 */
using System.Linq;
using Common.Debug;
using Common.Game;
using GameClient.Inventory;
using GameClient.Inventory.Loaders;
using GameClient.Player;
using GameClient.UI.HUD;
using UnityEngine;

namespace GameClient.Inventory.Controllers
{
    public class CameraAimController : MonoBehaviour
    {
        public WeaponLoader weaponLoader;
        
        private FirstPersonCameraWithWeaponCamera firstPersonCameraWithWeaponCamera;

        private void Awake() {
            firstPersonCameraWithWeaponCamera = GetComponent<FirstPersonCameraWithWeaponCamera>();
            if (firstPersonCameraWithWeaponCamera == null) {
                Debug.LogError("Could not find \"FirstPersonCameraWithWeaponCamera\"!");
                ClientMonitor.logger.Log(Common.Debug.LogTag.Client | LogTag.Inventory | LogTag.LOG_ERROR, "Could not find \"FirstPersonCameraWithWeaponCamera\"!", 0UL);
                enabled = false;
                return;
            }
        }
        
        private void Update()
        {
            // Animator is assigned only at the end of weapon creation, so this waits until a
            // weapon is fully built.
            if (weaponLoader.Animator == null || weaponLoader.Animator.runtimeAnimatorController == null)
                return;

            var gs = GameMatch.instance.gamestate;
            var avatarID = GameMatch.instance.localAvatarID;
            if (gs.tables.aiming.Exists(avatarID) == false)
            {
                firstPersonCameraWithWeaponCamera.WorldCamera.fieldOfView = 60;
                return;
            }
            KnifeState knifeState = default(KnifeState);
            if (gs.tables.knifeState.TryGetCopy(avatarID, ref knifeState) && knifeState.state == KnifeState.State.Active)
                return;

            Aiming aiming = gs.tables.aiming.GetCopy(avatarID);
            Common.CharacterSheetParams csp = gs.tables.characterSheetParams.GetCopy(avatarID);
            // float.Equals is an exact comparison, so aimed is true only once the aiming progress
            // reaches exactly 1, not during the transition.
            bool aimed = aiming.normalizedTime.Equals(1f);

            if (aimed)
            {
                var distance = firstPersonCameraWithWeaponCamera.WorldCamera.farClipPlane;
                var ray = firstPersonCameraWithWeaponCamera.WorldCamera.transform;
                RaycastHit hit;
                if (UnityEngine.Physics.Raycast(ray.position, ray.forward, out hit, distance))
                {
                    distance = hit.distance;
                }
            }

            // Eases the aiming progress with a sine curve. For example, t = 0.5 gives sin(π/4) ≈
            // 0.707, so with a default of 60 and an aim of 30 the blended FOV is about 60 −
            // 30·0.707 ≈ 38.8.
            float sinAiming = Mathf.Sin(Mathf.PI / 2f * aiming.normalizedTime);


            Texture2D sniperSightTexture = null;
            // First throws if no WeaponDescription on this GameObject references the same
            // weaponLoader, so one must exist for every weapon this controller serves.
            var desc = GetComponents<WeaponDescription>().First(w => w.weaponLoader == weaponLoader);
            var modLoader =
                desc.weaponModLoaders == null
                ? null
                : desc.weaponModLoaders.FirstOrDefault(
                    w => w.CameraPointLoaded
                        && w.Applied
                );
            // Picks the first applied mod that supplies a sniper sight texture, if any.
            modLoader =
                desc.weaponModLoaders == null
                    ? null
                    : desc.weaponModLoaders.FirstOrDefault(
                        w => w.SniperSightTexture != null && w.Applied
                    );
            if (modLoader != null)
            {
                sniperSightTexture = modLoader.SniperSightTexture;
            }

            var defaultFov = csp.defaultWorldCameraFov;
            var aimFov = csp.aimWorldCameraFov;

            // A zero for either FOV is treated as unset. The view falls back to 60, and the sniper
            // indicator and sensitivity are left unchanged this frame.
            if (defaultFov.Equals(0) || aimFov.Equals(0))
            {
                firstPersonCameraWithWeaponCamera.WorldCamera.fieldOfView = 60;
                return;
            }

            // The indicator gets sniper mode and fire rate from the character sheet whether or not
            // aiming has finished. Only afterwards is the flag narrowed to a fully aimed state.
            bool inSniperSight = csp.sniper.Equals(1);
            
            SniperShootIndicator.Instance.SetSniperMode(inSniperSight);
            SniperShootIndicator.Instance.SetFireInterval(csp.weaponFireRate);
            inSniperSight &= aimed;

            if (inSniperSight)
            {
                var swayInfo = gs.tables.sniperSway.GetCopy(avatarID);
            }

            if (sniperSightTexture != null)
            {
                firstPersonCameraWithWeaponCamera.SniperSightEffect.SetTexture(sniperSightTexture);
                firstPersonCameraWithWeaponCamera.SniperSightEffect.enabled = inSniperSight;
                if (inSniperSight)
                {
                    // While the sight overlay is on, the WeaponLayerAlways bit is cleared from the
                    // world camera's culling mask. The else branch sets it back.
                    firstPersonCameraWithWeaponCamera.WorldCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("WeaponLayerAlways"));
                }
                else
                {
                    firstPersonCameraWithWeaponCamera.WorldCamera.cullingMask |= 1 << LayerMask.NameToLayer("WeaponLayerAlways");
                }
                // With a sight texture the view snaps between the two FOVs with no easing.
                firstPersonCameraWithWeaponCamera.WorldCamera.fieldOfView = inSniperSight ? aimFov : defaultFov;
            }
            else
            {
                // This restores the culling bit only when the overlay was left on, for example
                // after switching from a sighted weapon.
                if (firstPersonCameraWithWeaponCamera.SniperSightEffect.enabled)
                {
                    firstPersonCameraWithWeaponCamera.SniperSightEffect.enabled = false;
                    firstPersonCameraWithWeaponCamera.WorldCamera.cullingMask |= 1 << LayerMask.NameToLayer("WeaponLayerAlways");
                }

                firstPersonCameraWithWeaponCamera.WorldCamera.fieldOfView = Mathf.Lerp(defaultFov, aimFov, sinAiming);
            }

            // Sensitivity follows the zoom ratio: a 30° view with a 60° default gives 0.5, which
            // halves turning speed. The early returns skip this line, so the previous factor stays
            // in place.
            InputController.sensitivityXfactor = InputController.sensitivityYfactor = firstPersonCameraWithWeaponCamera.WorldCamera.fieldOfView / csp.defaultWorldCameraFov * 1.0f;
        }
    }
}
