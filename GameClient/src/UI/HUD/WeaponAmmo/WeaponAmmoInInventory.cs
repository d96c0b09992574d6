/*
 * Shows the local avatar's spare ammo count. When that count rises, it plays a grow, hold and
 * shrink highlight. Update compares the count with the last frame's value and, on an increase,
 * restarts the state machine at Expand. Animate advances one state per elapsed phase, using the
 * public timing and scale fields. While any animation state is active, the cached-text refresh is
 * skipped.
 */
using GameClient.Managers;
using GameClient.Player;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD.WeaponAmmo
{
    public class WeaponAmmoInInventory : MonoBehaviour
    {
        private Text text;
        private AvatarDescription avatarDescription;

        private Color ammoColor;
        
        public float expandTime = 0.25f;
        public float keepExpandedTime = 0.5f;
        public float shrinkTime = 0.25f;
        public float maxScale = 1.4f;

        /// <summary>
        /// Seconds spent in the current animation state. It is reset to 0 at each state change.
        /// </summary>
        private float actionTime = 0f;
        private AnimationState animationState = AnimationState.Idle;

        private int increasedAmmoInInventory;
        private int currentAmmoInInventory;

        private enum AnimationState
        {
            Idle,
            Expand,
            Wait,
            Shrink
        }

        private void Awake()
        {
            text = GetComponent<Text>();
            ammoColor = text.color;
        }

        private void Update()
        {
            if (GameMatch.instance.localAvatarID == 0)
                return;

            if (avatarDescription == null)
                avatarDescription = GameMatch.instance.GetAvatarManager().LocalAvatarDescription;

            // Only an increase restarts the animation, and a decrease just updates the number. The
            // stored count starts at 0, so the first non-zero reading also plays it.
            if (currentAmmoInInventory < (int) avatarDescription.weaponAmmoInInventory)
            {
                animationState = AnimationState.Expand;
                actionTime = 0f;
                increasedAmmoInInventory = (int) avatarDescription.weaponAmmoInInventory;
            }
            
            currentAmmoInInventory = (int) avatarDescription.weaponAmmoInInventory;
            
            // Outside Idle the label is left alone. The old number stays up through Expand, and
            // the increased number is written when Expand completes.
            if (animationState == AnimationState.Idle)
                text.text = GuiManager.cachedText[currentAmmoInInventory];

            Animate();
        }

        /// <summary>
        /// Time accumulates in Idle too, which is harmless because every entry into Expand resets
        /// it.
        /// </summary>
        private void Animate()
        {
            actionTime += Time.deltaTime;

            switch (animationState)
            {
                case AnimationState.Expand:
                    if(actionTime >= expandTime)
                    {
                        actionTime = 0;
                        animationState = AnimationState.Wait;

                        // Snaps to the exact end values in case the last frame overshot the phase
                        // length.
                        text.transform.localScale = new Vector3(maxScale, maxScale, 1);
                        text.color = Color.white;

                        text.text = increasedAmmoInInventory.ToString();
                    }
                    else
                    {
                        // cT runs from 0 to 1 over the phase. For example, at 0.125 s with
                        // expandTime 0.25, cT is 0.5, and with maxScale 1.4 the scale is 1.2.
                        float cT = actionTime / expandTime;
                        
                        float scale = 1 + cT * (maxScale - 1);
    
                        text.transform.localScale = new Vector3(scale, scale, 1);
                        text.color = Color.Lerp(ammoColor, Color.white, cT);
                    }
                    break;
                case AnimationState.Wait:
                    if (actionTime >= keepExpandedTime)
                    {
                        actionTime = 0;
                        animationState = AnimationState.Shrink;
                    }
                    break;
                case AnimationState.Shrink:
                    if (actionTime >= shrinkTime)
                    {
                        actionTime = 0;
                        animationState = AnimationState.Idle;

                        // Restores the normal scale and the color captured in Awake, so Idle
                        // always starts from the base look.
                        text.transform.localScale = Vector3.one;
                        text.color = ammoColor;
                    }
                    else
                    {
                        float cT = actionTime / shrinkTime;
                        float scale = Mathf.Lerp(maxScale, 1.0f, cT);

                        text.transform.localScale = new Vector3(scale, scale, 1);
                        text.color = Color.Lerp(Color.white, ammoColor, cT);
                    }
                    break;
            }
        }
    }
}
