/*
 * Drives the crosshair: four arms spread apart by the local avatar's current spread, tinted by the
 * target type under the aim ray, drawn as circles or lines depending on bullets per shot, and
 * faded out while aiming down sights. A counter shows how far beyond weapon range a targeted enemy
 * or zombie is. Managers are fetched lazily in Update. Each frame reads the avatar's character
 * sheet and spread state, updates colour, arm visibility and positions, and then updates the range
 * indicator.
 */
using Common;
using Common.Game;
using GameClient.Managers.Game;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public class Sight : MonoBehaviour
    {
        private const float HideSpeed = 2.5f;

        /// <summary>
        /// Spread-to-offset scale, set to 14 in Awake: a spread of 2 places each arm 28 units from
        /// the centre.
        /// </summary>
        private float multiplier;

        /// <summary>
        /// Starts black so that SetColor(white) in Awake sees a change and applies it to the
        /// images.
        /// </summary>
        private Color color = Color.black;
        private CanvasGroup canvasGroup;
        private GameObject up, down, left, right;
        private Image upImage, downImage, leftImage, rightImage;
        private Image upCircleImage, downCircleImage, leftCircleImage, rightCircleImage;

        private const float OutOfRangeHideSpeed = 2f;

        private CanvasRenderer outOfRangeIndicator;
        private CanvasRenderer outOfRangeIndicatorTextRenderer;
        private Text outOfRangeIndicatorText;
        /// <summary>
        /// Distance by which the hit lies beyond weapon range; reset to 0 each frame and set only
        /// for enemy or zombie hits.
        /// </summary>
        private float isOutOfRangeDist;

        private AvatarManager avatarManager;
        private RaycastManager raycastManager;

        private void SetColor(Color c)
        {
            // Only the four line images are recoloured; the circle images keep their own colour.
            if (color != c)
            {
                color = c;

                upImage.color = c;
                downImage.color = c;
                leftImage.color = c;
                rightImage.color = c;
            }
        }

        void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            up = transform.Find("Up").gameObject;
            down = transform.Find("Down").gameObject;
            left = transform.Find("Left").gameObject;
            right = transform.Find("Right").gameObject;
            upImage = up.transform.Find("Image").GetComponent<Image>();
            downImage = down.transform.Find("Image").GetComponent<Image>();
            leftImage = left.transform.Find("Image").GetComponent<Image>();
            rightImage = right.transform.Find("Image").GetComponent<Image>();
            upCircleImage = up.transform.Find("ImageCircle").GetComponent<Image>();
            downCircleImage = down.transform.Find("ImageCircle").GetComponent<Image>();
            leftCircleImage = left.transform.Find("ImageCircle").GetComponent<Image>();
            rightCircleImage = right.transform.Find("ImageCircle").GetComponent<Image>();

            var sightIndicator = transform.Find("OutOfRangeIndicator");
            outOfRangeIndicator = sightIndicator.GetComponent<CanvasRenderer>();
            outOfRangeIndicatorTextRenderer = sightIndicator.transform.Find("OutOfRangeIndicatorText").GetComponent<CanvasRenderer>();
            outOfRangeIndicatorText = sightIndicator.transform.Find("OutOfRangeIndicatorText").GetComponent<Text>();
            outOfRangeIndicator.SetAlpha(0);
            outOfRangeIndicatorTextRenderer.SetAlpha(0);

            upImage.enabled = false;
            downImage.enabled = false;
            leftImage.enabled = false;
            rightImage.enabled = false;

            upCircleImage.enabled = false;
            downCircleImage.enabled = false;
            leftCircleImage.enabled = false;
            rightCircleImage.enabled = false;

            SetColor(Color.white);
            multiplier = 14f;
        }

        void Update()
        {
            // Reset first so that frames with no local avatar, an ally target or no target fade
            // the range indicator out.
            isOutOfRangeDist = 0;

            if (avatarManager == null)
            {
                avatarManager = GameMatch.instance.GetAvatarManager();
            }

            if (raycastManager == null)
            {
                raycastManager = GameMatch.instance.GetManager<RaycastManager>();
            }

            // Colour, visibility, sight alpha and arm positions change only while a local avatar
            // exists; otherwise they keep their last values.
            if (avatarManager.LocalAvatarDescription != null && GameMatch.instance.localAvatarID != 0)
            {
                // Without character sheet params the range is unlimited, so hitDist minus it is
                // negative and the range indicator never shows.
                var maxDist = float.MaxValue;
                CharacterSheetParams par = default(CharacterSheetParams);
                if (GameMatch.instance.gamestate.tables.characterSheetParams.TryGetCopy(GameMatch.instance.localAvatarID, ref par))
                {
                    maxDist = par.weaponMaxDistance;
                }

                if (raycastManager.characterType == RaycastManager.CharacterType.Ally)
                {
                    SetColor(Color.green);
                }
                else if (raycastManager.characterType == RaycastManager.CharacterType.Enemy)
                {
                    isOutOfRangeDist = raycastManager.hitDist - maxDist;
                    SetColor(Color.red);
                }
                else if (raycastManager.characterType == RaycastManager.CharacterType.Zombie)
                {
                    isOutOfRangeDist = raycastManager.hitDist - maxDist;
                    SetColor(Color.yellow);
                }
                else
                {
                    SetColor(Color.white);
                }

                SpreadState state = default(SpreadState);
                // The return value is ignored. If the lookup fails, the default state means not
                // aiming and zero spread, so the arms sit at the centre and the sight fades in.
                GameMatch.instance.gamestate.tables.spreadState.TryGetCopy(GameMatch.instance.localAvatarID, ref state);

                CharacterSheetParams sheet = default(CharacterSheetParams);
                if (GameMatch.instance.gamestate.tables.characterSheetParams.TryGetCopy(GameMatch.instance.localAvatarID, ref sheet))
                {
                    // Weapons that fire more than one bullet per shot show circles, others show
                    // lines; all are hidden when the sheet is missing.
                    upCircleImage.enabled = sheet.bulletsPerShot > 1;
                    downCircleImage.enabled = sheet.bulletsPerShot > 1;
                    leftCircleImage.enabled = sheet.bulletsPerShot > 1;
                    rightCircleImage.enabled = sheet.bulletsPerShot > 1;

                    upImage.enabled = !upCircleImage.enabled;
                    downImage.enabled = !downCircleImage.enabled;
                    leftImage.enabled = !leftCircleImage.enabled;
                    rightImage.enabled = !rightCircleImage.enabled;
                }
                else
                {
                    upImage.enabled = false;
                    downImage.enabled = false;
                    leftImage.enabled = false;
                    rightImage.enabled = false;

                    upCircleImage.enabled = false;
                    downCircleImage.enabled = false;
                    leftCircleImage.enabled = false;
                    rightCircleImage.enabled = false;
                }

                // Fades out while aiming down sights and in otherwise at 2.5 per second of scaled
                // time, about 0.4 s end to end; it stops while the time scale is 0.
                canvasGroup.alpha = Mathf.Clamp01(canvasGroup.alpha + (state.isAds ? -1 : 1) * HideSpeed * Time.deltaTime);
                up.transform.localPosition = new Vector3(0, state.currentSpread * multiplier, 0);
                down.transform.localPosition = new Vector3(0, -state.currentSpread * multiplier, 0);
                left.transform.localPosition = new Vector3(-state.currentSpread * multiplier, 0, 0);
                right.transform.localPosition = new Vector3(state.currentSpread * multiplier, 0, 0);
            }


            var generalAlpha = -OutOfRangeHideSpeed;
            string generalText = string.Empty;

            if (isOutOfRangeDist > 0)
            {
                generalAlpha = OutOfRangeHideSpeed;
                // The distance is shown rounded down after adding 1, so 0.3 units out reads 1 and
                // 4.7 reads 5.
                generalText = ((int) (isOutOfRangeDist + 1)).ToString();
            }

            if (generalText != outOfRangeIndicatorText.text)
            {
                outOfRangeIndicatorText.text = generalText;
            }

            // Fades in or out at 2 per unscaled second, 0.5 s end to end; the frame and its text
            // share one alpha.
            var alpha = Mathf.Clamp01(outOfRangeIndicator.GetAlpha() + generalAlpha * Time.unscaledDeltaTime);
            outOfRangeIndicator.SetAlpha(alpha);
            outOfRangeIndicatorTextRenderer.SetAlpha(alpha);
        }
    }
}
