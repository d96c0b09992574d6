/*
 * Shows the nine leagues as a horizontal carousel of cards above a strip of progress bars that
 * moves with it. Awake clones the card and bar templates nine times and gives each card its own
 * locked and unlocked images. OnEnable reads the profile's rating to centre its league and fill
 * the bars. Each frame, Update turns a mouse or touch drag into currentPosition (league index
 * times OffsetX) and snaps to a league on release. It then eases the strip, the lock images and
 * the cards toward that position.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
    public class LeaguesMapView : MonoBehaviour
    {
        /// <summary>
        /// One carousel card, with its own locked and unlocked images placed over the progress
        /// strip.
        /// </summary>
        private class LeagueContent
        {
            public RectTransform transform;
            public CanvasGroup canvasGroup;
            public GameObject inactiveLeague;
            public GameObject activeLeague;
        }

        /// <summary>
        /// One league's bar on the strip: its fill, the anchor the lock images follow, and the
        /// rating labels at each end.
        /// </summary>
        private struct LeagueScrollbar
        {
            public Scrollbar scrollbar;
            public RectTransform minLockTransform;
            public Text decreaseText;
            public Text increaseText;
        }

        /// <summary>
        /// Floors for the fade and shrink of cards away from the centre.
        /// </summary>
        private const float MinAlpha = 0.6f;
        private const float MinScale = 0.9f;
        /// <summary>
        /// Spacing between cards in pixels; currentPosition uses the same unit, so league k is
        /// centred at k * 920.
        /// </summary>
        private const float OffsetX = 920f;
        /// <summary>
        /// Greatest vertical lift of a card, scaled by curve.
        /// </summary>
        private const float OffsetY = 80f;

        /// <summary>
        /// Maps a card's distance from the centre (0..1) to its lift as a fraction of OffsetY.
        /// </summary>
        public AnimationCurve curve;

        private LeagueContent[] leagues;
        /// <summary>
        /// Per league, the number put into the localized "top players" text of its card.
        /// </summary>
        private int[] leaguePlayers;

        private float currentPosition;
        private int currentLeague;

        private RectTransform parentRectTransform;

        private Text yourRating;

        private LeagueScrollbar[] leagueScrollbars;
        private Scrollbar leftScrollbar;
        private Image leftScrollbarHandleImage;
        private Scrollbar rightScrollbar;

        private RectTransform scrollbarRoot;
        private float progressbarWidth;

        private bool prevPressed;
        /// <summary>
        /// Mouse x on the previous frame; GetDelta uses it only in the editor.
        /// </summary>
        private float lastMousePosition;

        private void Awake()
        {
            leaguePlayers = new[] { 100, 80, 50, 25, 15, 10, 6, 3, 1 };

            yourRating = transform.Find("YourRating*").GetComponent<Text>();

            var maskRoot = transform.Find("Mask*").GetComponent<RectTransform>();
           
            scrollbarRoot = maskRoot.Find("Progress*").GetComponent<RectTransform>();
            leftScrollbar = scrollbarRoot.Find("LeftBlock*").GetComponent<Scrollbar>();
            leftScrollbarHandleImage = leftScrollbar.transform.Find("Sliding Area*/Handle*/Image*").GetComponent<Image>();
            rightScrollbar = scrollbarRoot.Find("RightBlock*").GetComponent<Scrollbar>();

            // Nine bars are cloned from the template, which is then destroyed; the right block is
            // moved after them so it is drawn on top.
            leagueScrollbars = new LeagueScrollbar[9];
            var progressbarTemplate = scrollbarRoot.Find("ProgressBar*").gameObject;
            progressbarWidth = progressbarTemplate.GetComponent<RectTransform>().sizeDelta.x;
            for (var i = 0; i < 9; i++)
            {
                var instance = Instantiate(progressbarTemplate, scrollbarRoot, false);

                leagueScrollbars[i] = new LeagueScrollbar
                {
                    scrollbar = instance.GetComponent<Scrollbar>(),
                    minLockTransform = instance.transform.Find("MinLock*").GetComponent<RectTransform>(),
                    decreaseText = instance.transform.Find("DecreaseText*").GetComponent<Text>(),
                    increaseText = instance.transform.Find("IncreaseText*").GetComponent<Text>()
                };
            }
            Destroy(progressbarTemplate);
            rightScrollbar.transform.SetAsLastSibling();

            leagues = new LeagueContent[9];
            var leagueContentTemplate = transform.Find("LeagueContent*").gameObject;
            var leagueInactiveTemplate = maskRoot.Find("LeagueInactive*").gameObject;
            var leagueActiveTemplate = maskRoot.Find("LeagueActive*").gameObject;

            // The template becomes card 0 and eight clones fill cards 1..8; the shared lock
            // templates are destroyed once every card has its own copies.
            for (var i = 1; i < 9; i++)
            {
                var leagueContentInstance = Instantiate(leagueContentTemplate, transform, false);
                leagues[i] = CreateObject(leagueContentInstance, leagueInactiveTemplate, leagueActiveTemplate);
            }
            leagues[0] = CreateObject(leagueContentTemplate, leagueInactiveTemplate, leagueActiveTemplate);

            Destroy(leagueInactiveTemplate);
            Destroy(leagueActiveTemplate);

            // One-based loop, so card i - 1 gets the name, sprite and player count of league i.
            for (var i = 1; i <= 9; i++)
            {
                var leagueContent = leagues[i - 1];
                var leagueContentObject = leagueContent.transform.gameObject;
                leagueContentObject.transform.Find("LeagueName*").GetComponent<Text>().text = LocalizationManager.instance.GetLocalizedValue("League_" + i);
                var sprite = UnityEngine.Resources.Load<Sprite>("Sprites/UI/HUD/MatchResult/League_0" + i);
                leagueContentObject.transform.Find("LeagueImage*").GetComponent<Image>().sprite = sprite;
                leagueContent.inactiveLeague.transform.Find("LeagueImage*").GetComponent<Image>().sprite = sprite;
                leagueContent.activeLeague.transform.Find("LeagueImage*").GetComponent<Image>().sprite = sprite;
                leagueContentObject.transform.Find("Top*").GetComponent<Text>().text = string.Format(LocalizationManager.instance.GetLocalizedValue("LeagueTopPlayers"), leaguePlayers[i - 1]);
            }

            transform.Find("LeftGradient*").SetAsLastSibling();
            transform.Find("RightGradient*").SetAsLastSibling();

            // Force placement so the first frame shows the cards and strip already in place.
            UpdateScrollbarPosition(true);
            UpdateLeaguesPositions(true);
        }

        /// <summary>
        /// The parent's width is read in Update to scale drags into card units.
        /// </summary>
        private void Start()
        {
            parentRectTransform = transform.parent.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Wraps a card object and gives it fresh locked and unlocked image copies, placed last
        /// among the templates' siblings so they are drawn above them.
        /// </summary>
        private static LeagueContent CreateObject(GameObject gameObject, GameObject leagueInactiveTemplate, GameObject leagueActiveTemplate)
        {
            var leagueContent = new LeagueContent
            {
                transform = gameObject.transform as RectTransform,
                canvasGroup = gameObject.transform.GetComponent<CanvasGroup>(),
                inactiveLeague = Instantiate(leagueInactiveTemplate, leagueInactiveTemplate.transform.parent, false),
                activeLeague = Instantiate(leagueActiveTemplate, leagueActiveTemplate.transform.parent, false)
            };
            leagueContent.inactiveLeague.transform.SetAsLastSibling();
            leagueContent.activeLeague.transform.SetAsLastSibling();
            return leagueContent;
        }

        /// <summary>
        /// Each time the view is shown, it centres on the profile's league (league 3 gives 2 * 920
        /// = 1840) and refreshes the rating text and bars.
        /// </summary>
        private void OnEnable()
        {
            yourRating.text = string.Format(LocalizationManager.instance.GetLocalizedValue("YourRating"), Network.LobbyNet.instance.CurrentProfile.Rating.score);
            currentLeague = (int)(Network.LobbyNet.instance.CurrentProfile.Rating.league - 1);
            currentPosition = currentLeague * OffsetX;
            UpdateScrollbarPosition(true);
            UpdateLeaguesPositions(true);
            UpdateProgress();
        }

        /// <summary>
        /// Fills every league's bar from the profile score and league settings, then sets the end
        /// blocks and which leagues show as unlocked.
        /// </summary>
        private void UpdateProgress()
        {
            var score = Network.LobbyNet.instance.CurrentProfile.Rating.score;
            for (var i = 0; i < leagueScrollbars.Length; i++)
            {
                var item = Network.LobbyNet.instance.Items.league.GetCopy((ulong)(i + 1));
                var progressbar = leagueScrollbars[i];

                if (i == 0)
                {
                    // decreaseText is turned off on every bar by these branches; increaseText is
                    // turned off only on the last bar.
                    progressbar.decreaseText.enabled = false;
                }

                if (i > 0)
                {
                    progressbar.decreaseText.enabled = false;
                }

                if (i + 1 == leagueScrollbars.Length)
                {
                    progressbar.decreaseText.enabled = false;
                    progressbar.increaseText.enabled = false;
                }

                progressbar.decreaseText.text = item.decreaseRating.ToString();
                progressbar.increaseText.text = item.increaseRating.ToString();

                // Bar fill is the score's place between the league's decrease and increase
                // ratings, clamped to 0..1: 100, 200 and a score of 150 give 0.5.
                var value = Mathf.InverseLerp(item.decreaseRating, item.increaseRating, score);
                progressbar.scrollbar.size = value;
            }

            var minLeague = Network.LobbyNet.instance.Items.league.GetCopy(1);
            // The left block fills as the score approaches league 1's decreaseRating, and its
            // handle image is hidden once it is full.
            var lValue = Mathf.Clamp01((float)score / minLeague.decreaseRating);

            leftScrollbarHandleImage.enabled = lValue < 1;
            leftScrollbar.size = lValue;
            // The right block is full only for league 9 and empty otherwise.
            rightScrollbar.size = Network.LobbyNet.instance.CurrentProfile.Rating.league == 9 ? 1 : 0;

            for (var i = 0; i < 9; i++)
            {
                var leagueContent = leagues[i];
                // Leagues up to and including the profile's own show the unlocked image; higher
                // ones show the locked image.
                var visible = (int)(Network.LobbyNet.instance.CurrentProfile.Rating.league - 1) >= i;
                leagueContent.inactiveLeague.SetActive(!visible);
                leagueContent.activeLeague.SetActive(visible);
            }
        }

        private void Update()
        {
            if (IsPressed())
            {
                // Dragging right lowers currentPosition, so the carousel follows the finger; the
                // value stays between 0 and 8 * OffsetX.
                currentPosition -= GetDelta() * parentRectTransform.rect.width;
                currentPosition = Mathf.Clamp(currentPosition, 0, (leagues.Length - 1) * OffsetX);
                prevPressed = true;
            }
            else
            {
                if (prevPressed)
                {
                    prevPressed = false;

                    var prev = currentLeague;
                    // On release, whole card widths are added, truncated toward zero, plus one
                    // more past a third of a card: league 2 (1840) with position 2200 gives 360,
                    // which rounds down to 0 steps, then 360 > 306.7 gives league 3.
                    var targetPosition = currentLeague * OffsetX;
                    var difference = currentPosition - targetPosition;
                    if (difference > 0)
                    {
                        currentLeague += (int)(difference / OffsetX);

                        if (difference % OffsetX > (OffsetX / 3))
                        {
                            currentLeague++;
                        }
                    }
                    else if (difference < 0)
                    {
                        currentLeague += (int)(difference / OffsetX);

                        if (difference % OffsetX < -(OffsetX / 3))
                        {
                            currentLeague--;
                        }
                    }

                    if (prev != currentLeague)
                    {
                        UpdateProgress();
                    }
                }

                // Eases toward the chosen card at 4.5 card widths per unscaled second.
                currentPosition = Mathf.MoveTowards(currentPosition, currentLeague * OffsetX, OffsetX * 4.5f * Time.unscaledDeltaTime);
            }
            UpdateScrollbarPosition(false);
            UpdateLeaguesImages();
            UpdateLeaguesPositions(false);
        }

        private void UpdateScrollbarPosition(bool force)
        {
            // The strip moves left by one bar width per card of currentPosition, plus a fixed
            // pixel offset.
            var targetPosition = new Vector3(currentPosition / OffsetX * -progressbarWidth, scrollbarRoot.localPosition.y, scrollbarRoot.localPosition.z);
            targetPosition += new Vector3(-4f+33f, 0, 0);
            if (force)
            {
                scrollbarRoot.localPosition = targetPosition;
            }
            else
            {
                scrollbarRoot.localPosition = Vector3.Lerp(scrollbarRoot.localPosition, targetPosition, Time.unscaledDeltaTime * 10);
            }
        }

        /// <summary>
        /// Keeps each league's lock images on its bar's MinLock anchor as the strip moves.
        /// </summary>
        private void UpdateLeaguesImages()
        {
            for (var i = 0; i < leagues.Length; i++)
            {
                var leagueContent = leagues[i];
                var leagueProgressbar = leagueScrollbars[i];
                leagueContent.inactiveLeague.transform.position = leagueProgressbar.minLockTransform.position;
                leagueContent.activeLeague.transform.position = leagueProgressbar.minLockTransform.position;
            }
        }

        private void UpdateLeaguesPositions(bool force)
        {
            for (var i = 0; i < 9; i++)
            {
                // Distance of currentPosition from card i's centre in card widths, 0 to 1: card 2
                // at position 2300 gives InverseLerp(920, 2760, 2300) = 0.75, then (0.75 - 0.5) *
                // 2 = 0.5.
                var l2 = ((Mathf.InverseLerp(i * OffsetX - OffsetX, i * OffsetX + OffsetX, currentPosition) - 0.5f) * 2);
                l2 = Mathf.Abs(l2);

                var leagueContent = leagues[i];

                if (force)
                {
                    leagueContent.transform.localPosition = new Vector3(-currentPosition + i * OffsetX, curve.Evaluate(l2) * OffsetY, 0);
                }
                else
                {
                    leagueContent.transform.localPosition = Vector3.Lerp(leagues[i].transform.localPosition, new Vector3(-currentPosition + i * OffsetX, curve.Evaluate(l2) * OffsetY, 0), Time.unscaledDeltaTime * 10);
                }

                // Fade and shrink grow with distance but stop at 0.6 alpha and 0.9 scale; at l2 =
                // 0.5 both floors apply.
                leagueContent.canvasGroup.alpha = Mathf.Max(1 - l2, MinAlpha);

                var scale = Mathf.Max(1 - l2, MinScale);
                leagueContent.transform.localScale = new Vector3(scale, scale, scale);
            }
        }

        /// <summary>
        /// In the editor a held left button counts as a press; on devices only a moving touch does,
        /// so a finger resting still counts as released and starts the snap.
        /// </summary>
        private bool IsPressed()
        {
            if (Application.isEditor)
            {
                return Input.GetMouseButton(0);
            }

            return Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Moved;
        }

        /// <summary>
        /// Horizontal drag this frame as a fraction of screen width. In the editor, the press frame
        /// records the start and returns 0.
        /// </summary>
        private float GetDelta()
        {
            if (Application.isEditor)
            {
                if (Input.GetMouseButtonDown(0))
                {
                    lastMousePosition = Input.mousePosition.x;
                    return 0;
                }
                var result = Input.mousePosition.x - lastMousePosition;
                lastMousePosition = Input.mousePosition.x;
                return result / Screen.width;
            }

            if (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Moved)
            {
                return Input.touchCount > 0 ? Input.GetTouch(0).deltaPosition.x / Screen.width : 0;
            }

            return 0;
        }
    }
}
