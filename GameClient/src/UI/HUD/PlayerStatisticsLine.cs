/*
 * Represents one row of a team's statistics list: Awake caches the CanvasGroup, Animation and five
 * Text fields and makes the row invisible, Init writes a player's values into it, and Show or Hide
 * either sets alpha directly or plays a slide animation for the chosen side. IsClear and IsEnabled
 * let the owning list track which rows hold data and which are requested visible; Awake must run
 * before Init, since Init writes into the cached fields.
 */
namespace GameClient.UI.HUD
{
    using GameClient.UI.MainMenu;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Both components are fetched in Awake without checks, so Unity is made to add them.
    /// </summary>
    [RequireComponent(typeof(Animation))]
    [RequireComponent(typeof(CanvasGroup))]
    public sealed class PlayerStatisticsLine : MonoBehaviour
    {
        /// <summary>
        /// Side a row slides in from or out to; None switches visibility instantly.
        /// </summary>
        public enum LineSpawnDirection
        {
            None,
            Left,
            Right
        }

        /// <summary>
        /// One row of data, built by the match result query from each client's total score and
        /// account.
        /// </summary>
        public struct PlayerStatistics
        {
            public string name;
            public int score;
            public int kills;
            public int deaths;
            public int assists;
            public bool isLocalPlayerStats;
        }

        private CanvasGroup canvasGroup;
        private Text nameText;
        private Text scoreText;
        private Text killsText;
        private Text deathsText;
        private Text assistsText;
        private Animation anim;
        private Color32 LOCAL_PLAYER_BG_COLOR = Color.clear;
        private Color32 DEFAULT_BG_COLOR = Color.clear;

        private const string SPAWN_FROM_RIGHT_ANIM_NAME = "PlayerStatisticsSpawnRight";
        private const string SPAWN_FROM_LEFT_ANIM_NAME = "PlayerStatisticsSpawnLeft";
        private const string HIDE_RIGHT_ANIM_NAME = "PlayerStatisticsHideRight";
        private const string HIDE_LEFT_ANIM_NAME = "PlayerStatisticsHideLeft";

        /// <summary>
        /// True after Clear until the next Init.
        /// </summary>
        public bool IsClear { get; private set; }
        /// <summary>
        /// Set before any animation plays, so it reflects the requested state rather than what is
        /// visible.
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Converts each number to text and marks the row as holding data; it does not make the row
        /// visible.
        /// </summary>
        public void Init(PlayerStatistics result)
        {
            nameText.text = result.name;
            scoreText.text = result.score.ToString();
            killsText.text = result.kills.ToString();
            deathsText.text = result.deaths.ToString();
            assistsText.text = result.assists.ToString();

            IsClear = false;
        }

        /// <summary>
        /// Shifts each column horizontally by the given offset from its anchors while keeping it 22
        /// units tall; e.g. points 120 sets the score text's offsetMin to (120, 0) and offsetMax to
        /// (120, 22).
        /// </summary>
        public void SetSpacings(int points, int kills, int deaths, int assists)
        {
            scoreText.rectTransform.offsetMin = new Vector2(points, 0f);
            scoreText.rectTransform.offsetMax = new Vector2(points, 22f);
            killsText.rectTransform.offsetMin = new Vector2(kills, 0f);
            killsText.rectTransform.offsetMax = new Vector2(kills, 22f);
            deathsText.rectTransform.offsetMin = new Vector2(deaths, 0f);
            deathsText.rectTransform.offsetMax = new Vector2(deaths, 22f);
            assistsText.rectTransform.offsetMin = new Vector2(assists, 0f);
            assistsText.rectTransform.offsetMax = new Vector2(assists, 22f);
        }

        /// <summary>
        /// Hides the row instantly and marks it empty, leaving IsEnabled and any queued animation
        /// untouched.
        /// </summary>
        public void Clear()
        {
            canvasGroup.alpha = 0f;
            IsClear = true;
        }

        public void Show(LineSpawnDirection startDirection)
        {
            IsEnabled = true;
            switch (startDirection)
            {
                case LineSpawnDirection.None:
                    canvasGroup.alpha = 1f;
                    break;

                case LineSpawnDirection.Right:
                    // CompleteOthers starts the slide only after clips already playing on this row
                    // finish, so a hide and a show do not overlap.
                    anim.PlayQueued(SPAWN_FROM_RIGHT_ANIM_NAME, QueueMode.CompleteOthers);
                    break;

                case LineSpawnDirection.Left:
                    anim.PlayQueued(SPAWN_FROM_LEFT_ANIM_NAME, QueueMode.CompleteOthers);
                    break;
            }
        }

        public void Hide(LineSpawnDirection moveDirection)
        {
            IsEnabled = false;
            switch (moveDirection)
            {
                case LineSpawnDirection.None:
                    canvasGroup.alpha = 0f;
                    break;

                case LineSpawnDirection.Right:
                    anim.PlayQueued(HIDE_RIGHT_ANIM_NAME, QueueMode.CompleteOthers);
                    break;

                case LineSpawnDirection.Left:
                    anim.PlayQueued(HIDE_LEFT_ANIM_NAME, QueueMode.CompleteOthers);
                    break;
            }
        }

        /// <summary>
        /// Each field is looked up first on the named child itself and, when that child has no
        /// Text, on its nested Text child, so both row layouts work.
        /// </summary>
        private void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            anim = GetComponent<Animation>();

            nameText = base.transform.Find("Name").GetComponent<Text>();
            if (nameText == null)
            {
                nameText = base.transform.FindChildComponent<Text>("Name/Text");
            }

            scoreText = base.transform.Find("Score").GetComponent<Text>();
            if (scoreText == null)
            {
                scoreText = base.transform.FindChildComponent<Text>("Score/Text");
            }

            killsText = base.transform.Find("Kills").GetComponent<Text>();
            if (killsText == null)
            {
                killsText = base.transform.FindChildComponent<Text>("Kills/Text");
            }

            deathsText = base.transform.Find("Deaths").GetComponent<Text>();
            if (deathsText == null)
            {
                deathsText = base.transform.FindChildComponent<Text>("Deaths/Text");
            }

            assistsText = base.transform.Find("Assists").GetComponent<Text>();
            if (assistsText == null)
            {
                assistsText = base.transform.FindChildComponent<Text>("Assists/Text");
            }

            // Rows start invisible until Show or an animation brings them in.
            canvasGroup.alpha = 0f;
            IsClear = false;
        }
    }
}
