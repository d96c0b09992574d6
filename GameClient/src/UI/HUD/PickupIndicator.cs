/*
 * Shows a pickup prompt and a hold-progress bar while the local avatar stands next to a drop it
 * may take. Each Update first syncs the GUI pickup button with the previous frame's result, then
 * rescans the drop table. A drop qualifies when its team matches the avatar's team or is 0, it
 * lies within 0.9 horizontally and less than 1.8 vertically, and its owner is not the local
 * avatar. Holding "FirstAidKit" near a qualifying drop adds to holdTime, and once holdTime passes
 * HoldDuration, keyPressed is set. Both are public, along with the static Instance.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.CrossPlatformInput;

namespace GameClient.UI.HUD
{
    public class PickupIndicator : MonoBehaviour
    {
        /// <summary>
        /// Seconds the button must be held; the bar shows holdTime / 1.35, clamped to 0..1.
        /// </summary>
        const float HoldDuration = 1.35f;
        /// <summary>
        /// Alpha change per second, so a full fade in or out takes 0.4 s.
        /// </summary>
        const float HideSpeed = 2.5f;

        private CanvasGroup canvasGroup;
        private Image progressImage;
        private bool canPickup;

        public float holdTime;
        public bool keyPressed;
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy; it holds the most recently awoken instance.
        /// </summary>
        public static PickupIndicator Instance;

        private Player.AvatarDescription avatarDescription = null;

        void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0.0f;
            progressImage = transform.Find("Progress").GetComponent<Image>();
            Instance = this;
        }

        void OnDestroy()
        {
            Instance = null;
        }

        void Update()
        {
            // This uses canPickup from the previous frame, because canPickup is reset right below
            // and recomputed afterwards, so the button lags the prompt by one frame.
            if (Managers.GuiManager.Instance.pickupButton.activeSelf != canPickup)
            {
                Managers.GuiManager.Instance.pickupButton.SetActive(canPickup);
            }
            canPickup = false;

            if (GameMatch.instance.localAvatarID != 0)
            {
                if (avatarDescription == null)
                {
                    avatarDescription = GameMatch.instance.GetAvatarManager().LocalAvatarDescription;
                }

                bool needKeyPressed = false;

                Common.Game.GameState gs = GameMatch.instance.gamestate;
                if (gs.tables.drop.count > 0)
                {
                    for (int i = 0; i < gs.tables.drop.count; i++)
                    {
                        Common.Game.Drop drop = gs.tables.drop.data[i];
                        // Drops with team 0 can be taken by any team.
                        if (drop.team == avatarDescription.team || drop.team == 0)
                        {
                            Vector3 avatarPosition = avatarDescription.gsPosition;
                            // Distance is measured on the horizontal plane only; height is checked
                            // separately below.
                            avatarPosition.y = 0.0f;
                            Vector3 position = Geom.ToUnity(gs.tables.transformation.GetCopy(gs.tables.drop.ids[i]).position);
                            Vector3 position2D = position;
                            position2D.y = 0.0f;

                            // For example, a drop 0.5 away horizontally but 2.0 higher does not
                            // qualify, because it fails the 1.8 height check.
                            if (Vector3.Distance(avatarPosition, position2D) <= 0.9f)
                            {
                                if (Mathf.Abs(avatarDescription.gsPosition.y - position.y) < 1.8f)
                                {
                                    if (drop.owner != GameMatch.instance.localAvatarID)
                                    {
                                        canPickup = true;
                                        // The threshold is tested before this frame's time is
                                        // added, so keyPressed turns true one frame after holdTime
                                        // passes 1.35 s; this class never sets it back to false.
                                        if (holdTime > HoldDuration)
                                        {
                                            keyPressed = true;
                                        }
                                        if (CrossPlatformInputManager.GetButton("FirstAidKit"))
                                        {
                                            holdTime = holdTime + Time.unscaledDeltaTime;
                                            needKeyPressed = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Releasing the button, or standing near no qualifying drop, resets the hold to
                // zero.
                if (!needKeyPressed)
                {
                    holdTime = 0.0f;
                }
            }
            else
            {
                holdTime = 0.0f;
            }

            float delta = canPickup ? HideSpeed : -HideSpeed;
            canvasGroup.alpha = Mathf.Clamp01(canvasGroup.alpha + delta * Time.unscaledDeltaTime);
            progressImage.fillAmount = Mathf.Clamp01(holdTime / HoldDuration);
        }
    }
}
