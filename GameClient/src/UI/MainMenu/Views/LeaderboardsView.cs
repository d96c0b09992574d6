/*
 * Drives a leaderboard screen with a vertical league picker and a ranked list for the chosen
 * league. Dragging the picker snaps it to a league and calls RefreshTop, which sends a top request
 * to LobbyNet, clears the old rows and sets updateInProgress. Each frame, Update polls LobbyNet's
 * leaderboards cache for that league while the flag is set. When the board appears, Update merges
 * in the current profile's live score, builds one row and separator per entry, and fills the local
 * player's pinned row. Outside that polling, Update also keeps the pinned row and a floating copy
 * in step with the player's row in the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
    public class LeaderboardsView : MonoBehaviour
    {
        /// <summary>
        /// One slot of the league picker: its transform is moved every frame, and its text and glow
        /// are recoloured by how far the slot sits from the centre.
        /// </summary>
        private class LeagueItem
        {
            public Transform transform;
            public Text text;
            public Image glow;
        }

        /// <summary>
        /// Rows and separators built for the league now shown; RefreshTop destroys and clears both
        /// before each new request.
        /// </summary>
        private readonly List<GameObject> items = new List<GameObject>(30);
        private readonly List<GameObject> separators = new List<GameObject>(30);

        /// <summary>
        /// Set by RefreshTop and cleared by Update once the requested league's board is found in
        /// the LobbyNet cache; while it is set, Update spins the loading image.
        /// </summary>
        private bool updateInProgress;

        private Transform listContentRoot;
        private GameObject itemTemplate;
        private GameObject separatorTemplate;
        private GameObject loadingImage;
        private RectTransform loadingImageTransform;
        private float loadingImageAngle;

        private GameObject localItem;
        /// <summary>
        /// Clone of the pinned local row that Update moves onto the player's row inside the
        /// scrolling list.
        /// </summary>
        private GameObject dynamicLocalItem;
        private Transform dynamicLocalItemUpperLimit;
        private Text localIndex;
        private Text localName;
        private Text localScore;
        private Text dynamicLocalIndex;
        private Text dynamicLocalName;
        private Text dynamicLocalScore;
        /// <summary>
        /// The player's row in the current list, or null when the player is not among the rows or a
        /// refresh is pending.
        /// </summary>
        private GameObject localListItem;

        private Transform leagueSelectorTransform;
        private ScrollController leagueScrollController;
        private float leagueSelectorHeight;

        private LeagueItem[] leagueItems;
        private float leagueItemHeight;
        /// <summary>
        /// Zero or negative: the picker offset in pixels, kept between -8 item heights and 0 so
        /// that league slot k is centred at -k heights.
        /// </summary>
        private float leagueItemsPosition;
        /// <summary>
        /// Stored negated and zero-based: league 1 is 0 and league 9 is -8, which matches the sign
        /// of leagueItemsPosition.
        /// </summary>
        private int currentLeague;
        /// <summary>
        /// Records that the previous frame was a drag, so the snap on release runs once per drag.
        /// </summary>
        private bool prevPressed;

        private void Awake()
        {
            // Pairs each of the nine localized league names with its sprite in a list local to
            // Awake.
            var leagueIcons = new List<Dropdown.OptionData>(9);
            for (var i = 0; i < 9; i++)
            {
                var localizedText = LocalizationManager.instance.GetLocalizedValue("League_" + (i + 1));
                var icon = UnityEngine.Resources.Load<Sprite>("Sprites/UI/HUD/MatchResult/League_0" + (i + 1));
                leagueIcons.Add(new Dropdown.OptionData(localizedText, icon));
            }

            localItem = transform.Find("LocalItem*").gameObject;
            localIndex = localItem.transform.Find("Index*").GetComponent<Text>();
            localName = localItem.transform.Find("Player*").GetComponent<Text>();
            localScore = localItem.transform.Find("Score*").GetComponent<Text>();

            // The copy is parented to this view with worldPositionStays false and stays hidden
            // until Update decides where it belongs.
            dynamicLocalItem = Instantiate(localItem, transform, false);
            dynamicLocalIndex = dynamicLocalItem.transform.Find("Index*").GetComponent<Text>();
            dynamicLocalName = dynamicLocalItem.transform.Find("Player*").GetComponent<Text>();
            dynamicLocalScore = dynamicLocalItem.transform.Find("Score*").GetComponent<Text>();
            dynamicLocalItem.SetActive(false);
            dynamicLocalItemUpperLimit = transform.Find("DynamicLocalItemUpperLimit*");

            listContentRoot = transform.Find("List*/Viewport*/Content*");
            // Templates stay inactive so only instantiated copies, which are activated explicitly,
            // show as rows.
            itemTemplate = listContentRoot.Find("Item*").gameObject;
            itemTemplate.SetActive(false);
            separatorTemplate = listContentRoot.Find("Separator*").gameObject;
            separatorTemplate.SetActive(false);

            loadingImage = transform.Find("LoadingImage*").gameObject;
            loadingImage.SetActive(false);
            loadingImageTransform = loadingImage.GetComponent<RectTransform>();

            leagueSelectorTransform = transform.Find("LeagueSelector*");
            leagueScrollController = leagueSelectorTransform.GetComponent<ScrollController>();
            leagueSelectorHeight = leagueSelectorTransform.GetComponent<RectTransform>().rect.height;

            var leagueItemTemplate = leagueSelectorTransform.Find("LeagueItem*").gameObject;

            // Eight clones fill slots 1..8 and the template itself becomes slot 0, so all nine
            // share its layout and parent.
            leagueItems = new LeagueItem[9];
            for (var i = 1; i < 9; i++)
            {
                var leagueItemInstance = Instantiate(leagueItemTemplate, leagueItemTemplate.transform.parent, false);
                leagueItems[i] = new LeagueItem
                {
                    transform = leagueItemInstance.transform
                };
            }
            leagueItems[0] = new LeagueItem
            {
                transform = leagueItemTemplate.transform
            };

            for (var i = 0; i < 9; i++)
            {
                var leagueItem = leagueItems[i];
                // Slot i shows league i + 1, with the localized name and sprite matching that
                // one-based number.
                leagueItem.text = leagueItem.transform.FindChildComponent<Text>("Text*");
                leagueItem.text.text = LocalizationManager.instance.GetLocalizedValue("League_" + (i + 1));
                leagueItem.transform.FindChildComponent<Image>("Image*").sprite = UnityEngine.Resources.Load<Sprite>("Sprites/UI/HUD/MatchResult/League_0" + (i + 1));
                leagueItem.glow = leagueItem.transform.FindChildComponent<Image>("Glow*");
            }

            // One slot height is the snap step and the unit for all picker positions.
            leagueItemHeight = leagueItemTemplate.GetComponent<RectTransform>().sizeDelta.y;

            // Moving the gradients to the end of the sibling list draws them over the league
            // clones that were appended after them.
            leagueSelectorTransform.Find("Gradient1*").SetAsLastSibling();
            leagueSelectorTransform.Find("Gradient2*").SetAsLastSibling();
            leagueSelectorTransform.Find("Gradient3*").SetAsLastSibling();

            RefreshTop();
        }

        /// <summary>
        /// Turns the negated zero-based league back into a one-based number for requests and cache
        /// lookups: currentLeague -2 gives 2 + 1 = 3.
        /// </summary>
        private ulong GetCurrentLeagueIndex()
        {
            return (ulong)(currentLeague * -1) + 1;
        }

        /// <summary>
        /// Resets the list for the selected league: moves the picker, requests that league's top,
        /// then clears every row so Update can rebuild from the response.
        /// </summary>
        private void RefreshTop()
        {
            UpdateLeagueItems();
            // The reply is not awaited here; Update looks it up in LobbyNet.instance.leaderboards
            // under the same index each frame.
            Network.LobbyNet.instance.SendLeaderboardTopRequest(GetCurrentLeagueIndex());

            updateInProgress = true;
            loadingImage.SetActive(true);

            foreach (var item in items)
            {
                Destroy(item);
            }
            foreach (var separator in separators)
            {
                Destroy(separator);
            }
            items.Clear();
            separators.Clear();

            // Both local rows stay hidden until Update has the new board and decides which one
            // applies.
            localItem.SetActive(false);
            dynamicLocalItem.SetActive(false);
            localListItem = null;
        }

        public void ResetLeagueSelector()
        {
            // Selects the profile's own league: league 3 gives (3 - 1) * -1 = -2 and a picker
            // offset of -2 item heights.
            currentLeague = ((int)(Network.LobbyNet.instance.CurrentProfile.Rating.league - 1)) * -1;
            leagueItemsPosition = leagueItemHeight * currentLeague;
            // Force places the slots at once instead of easing them, so the picker opens already
            // centred.
            UpdateLeagueItemsPositions(true);
            RefreshTop();
        }

        /// <summary>
        /// Each time the view is shown, it jumps back to the player's league and requests a fresh
        /// top.
        /// </summary>
        public void OnEnable()
        {
            ResetLeagueSelector();
        }

        private void UpdateLeagueItems()
        {
            if (leagueScrollController.IsPressed)
            {
                // The drag delta is turned into a fraction of screen height, then scaled to the
                // selector's height so the slots follow the finger.
                leagueItemsPosition += leagueScrollController.Delta.y / Screen.height * leagueSelectorHeight;
                leagueItemsPosition = Mathf.Clamp(leagueItemsPosition, -leagueItemHeight * 8, 0);
                prevPressed = true;
            }
            else
            {
                if (prevPressed)
                {
                    prevPressed = false;

                    var prev = currentLeague;
                    // Snaps to a slot on release: whole slots of offset are added, truncated
                    // toward zero, plus one more if the remainder passes a third of a slot. With
                    // height 100, league -2 (target -200) and offset -50, the difference is 150,
                    // so -2 + 1 = -1, and the remaining 50 > 33.3 gives 0.
                    var targetPosition = currentLeague * leagueItemHeight;
                    var difference = leagueItemsPosition - targetPosition;
                    if (difference > 0)
                    {
                        currentLeague += (int)(difference / leagueItemHeight);

                        if (difference % leagueItemHeight > leagueItemHeight / 3)
                        {
                            currentLeague++;
                        }
                    }
                    else if (difference < 0)
                    {
                        currentLeague += (int)(difference / leagueItemHeight);

                        if (difference % leagueItemHeight < -leagueItemHeight / 3)
                        {
                            currentLeague--;
                        }
                    }

                    // A new top is requested only when the snap actually changed the league.
                    if (prev != currentLeague)
                    {
                        RefreshTop();
                    }
                }

                // Eases the offset toward the chosen slot at 4.5 slot heights per unscaled second,
                // so it still moves while time is paused.
                leagueItemsPosition = Mathf.MoveTowards(leagueItemsPosition, currentLeague * leagueItemHeight, leagueItemHeight * 4.5f * Time.unscaledDeltaTime);
            }
            UpdateLeagueItemsPositions(false);
        }

        /// <summary>
        /// Places every slot at offset + height * i, either at once (force) or eased with a factor
        /// of unscaledDeltaTime * 10, then fades each slot by its distance from the centre.
        /// </summary>
        private void UpdateLeagueItemsPositions(bool force)
        {
            for (var i = 0; i < 9; i++)
            {
                var leagueItem = leagueItems[i];
                var targetPosition = new Vector3(leagueItem.transform.localPosition.x, leagueItemsPosition + leagueItemHeight * i, leagueItem.transform.localPosition.z);
                if (force)
                {
                    leagueItem.transform.localPosition = targetPosition;
                }
                else
                {
                    leagueItem.transform.localPosition = Vector3.Lerp(leagueItem.transform.localPosition, targetPosition, Time.unscaledDeltaTime * 10);
                }

                // Maps the slot's y to 0 at the centre and 1 at one slot height or more away: with
                // height 100 and y = -50, (−50 + 100) / 100 = 0.5, clamped 0.5, minus 1 gives
                // -0.5, absolute 0.5.
                var visibility = (leagueItem.transform.localPosition.y + leagueItemHeight) / leagueItemHeight;
                visibility = Mathf.Clamp(visibility, 0, 2); // 0 - 2
                visibility -= 1; // -1 - 1
                visibility = Mathf.Abs(visibility); // 0 - 1

                // The centred slot gets white text and a fully opaque glow; slots a full height
                // away get the dim colour and no glow.
                leagueItem.text.color = Color.Lerp(Color.white, new Color(0.4f, 0.4f, 0.3f), visibility);
                leagueItem.glow.color = new Color(1, 1, 1, 1 - visibility);
            }
        }

        private void Update()
        {
            UpdateLeagueItems();

            if (localListItem != null)
            {
                // While the player's list row sits below the pinned row, the pinned row shows;
                // otherwise the floating copy tracks the list row and shows only below the
                // upper-limit marker.
                var visible = localListItem.transform.position.y < localItem.transform.position.y;
                localItem.SetActive(visible);
                dynamicLocalItem.SetActive(!visible && dynamicLocalItem.transform.position.y < dynamicLocalItemUpperLimit.transform.position.y);
                dynamicLocalItem.transform.position = localListItem.transform.position;
            }

            if (!updateInProgress)
            {
                return;
            }

            var leagueIndex = GetCurrentLeagueIndex();

            Network.LobbyNet.Leaderboard info;
            // No board yet for the requested league: keep waiting and animate the loader.
            if (!Network.LobbyNet.instance.leaderboards.TryGetValue(leagueIndex, out info))
            {
                // Spins the loader at 180 degrees per unscaled second, wrapped into 0..360.
                loadingImageAngle += Time.unscaledDeltaTime * 180.0f;
                loadingImageAngle %= 360.0f;
                loadingImageTransform.localRotation = Quaternion.Euler(0.0f, 0.0f, loadingImageAngle);
                return;
            }

            updateInProgress = false;
            loadingImage.SetActive(false);

            // Position of the current profile's id in the received ids, or -1 when absent.
            int playerRowIndex = -1;

            for (var i = 0; i < info.ids.Length; i++)
            {
                if (info.ids[i] == Network.LobbyNet.instance.CurrentProfile.UserId)
                {
                    playerRowIndex = i;
                    break;
                }
            }

            ulong[] leaderboardIds;
            string[] leaderboardNames;
            int[] leaderboardScores;

            // The player is in this league and scores at least the last entry, but is absent from
            // the received top. Copies are edited so the cached arrays stay as received. The
            // player is inserted before the first entry whose score is at or below theirs.
            if (info.ids.Length != 0 && leagueIndex == Network.LobbyNet.instance.CurrentProfile.Rating.league && playerRowIndex == -1 && Network.LobbyNet.instance.CurrentProfile.Rating.score >= info.scores[info.scores.Length - 1])
            {
                leaderboardIds = new ulong[info.ids.Length];
                leaderboardNames = new string[info.names.Length];
                leaderboardScores = new int[info.scores.Length];
                Array.Copy(info.ids, leaderboardIds, info.ids.Length);
                Array.Copy(info.names, leaderboardNames, info.names.Length);
                Array.Copy(info.scores, leaderboardScores, info.scores.Length);

                for (var i = 0; i < leaderboardIds.Length; i++)
                {
                    if (leaderboardScores[i] <= Network.LobbyNet.instance.CurrentProfile.Rating.score)
                    {
                        // Shifting right by one keeps the array length, so the last entry falls
                        // off. Scores [50, 30, 20] with a player score of 35 insert at i = 1: the
                        // shift gives [50, 30, 30], then [50, 35, 30].
                        Array.Copy(leaderboardIds, i, leaderboardIds, i + 1, leaderboardIds.Length - i - 1);
                        Array.Copy(leaderboardNames, i, leaderboardNames, i + 1, leaderboardNames.Length - i - 1);
                        Array.Copy(leaderboardScores, i, leaderboardScores, i + 1, leaderboardScores.Length - i - 1);
                        leaderboardIds[i] = Network.LobbyNet.instance.CurrentProfile.UserId;
                        leaderboardNames[i] = Network.LobbyNet.instance.CurrentProfile.PlayerName;
                        leaderboardScores[i] = Network.LobbyNet.instance.CurrentProfile.Rating.score;
                        break;
                    }
                }
            }
            else
            {
                // Here the cached arrays themselves are used, so the edits below are made directly
                // on info's arrays.
                leaderboardIds = info.ids;
                leaderboardNames = info.names;
                leaderboardScores = info.scores;

                // The player is listed but the profile holds a newer score, so that entry takes
                // the new value and the list is re-sorted.
                if (playerRowIndex != -1 && leaderboardScores[playerRowIndex] != Network.LobbyNet.instance.CurrentProfile.Rating.score)
                {
                    leaderboardScores[playerRowIndex] = Network.LobbyNet.instance.CurrentProfile.Rating.score;

                    // Pairwise exchange sort into descending score order, with ids and names
                    // swapped alongside; because of <=, equal scores are swapped as well.
                    for (var i = 0; i < leaderboardScores.Length - 1; i++)
                    {
                        for (var j = i + 1; j < leaderboardScores.Length; j++)
                        {
                            if (leaderboardScores[i] <= leaderboardScores[j])
                            {
                                var id = leaderboardIds[i];
                                leaderboardIds[i] = leaderboardIds[j];
                                leaderboardIds[j] = id;

                                var score = leaderboardScores[i];
                                leaderboardScores[i] = leaderboardScores[j];
                                leaderboardScores[j] = score;

                                var name = leaderboardNames[i];
                                leaderboardNames[i] = leaderboardNames[j];
                                leaderboardNames[j] = name;
                            }
                        }
                    }
                }
            }

            // One row and one separator per entry, in order, each instantiated under the list
            // content.
            for (var i = 0; i < leaderboardNames.Length; i++)
            {
                var item = Instantiate(itemTemplate, listContentRoot, false);

                var separator = Instantiate(separatorTemplate, listContentRoot, false);
                separator.SetActive(true);
                separators.Add(separator);

                var indexText = item.transform.Find("Index*").GetComponent<Text>();
                var nameText = item.transform.Find("Player*").GetComponent<Text>();
                var scoreText = item.transform.Find("Score*").GetComponent<Text>();
                // The rank shown is the one-based position in the possibly re-sorted arrays, not a
                // value sent by the server.
                indexText.text = (i + 1).ToString();
                nameText.text = leaderboardNames[i];
                scoreText.text = leaderboardScores[i].ToString();

                // Marks the player's row and copies its rank, name and score into both the pinned
                // row and the floating copy.
                if (leaderboardIds != null && leaderboardIds[i] == Network.LobbyNet.instance.CurrentProfile.UserId)
                {
                    item.transform.Find("Select*").gameObject.SetActive(true);
                    localListItem = item;
                    this.localIndex.text = indexText.text;
                    this.localName.text = nameText.text;
                    this.localScore.text = scoreText.text;
                    dynamicLocalIndex.text = this.localIndex.text;
                    dynamicLocalName.text = this.localName.text;
                    dynamicLocalScore.text = this.localScore.text;
                }

                item.SetActive(true);
                items.Add(item);
            }

            // The player is not in the shown top, so the pinned row is filled from other sources.
            if (localListItem == null)
            {
                if (info.localRank != -1)
                {
                    // A rank sent with the board is used together with the board's localScore and
                    // the profile name.
                    localIndex.text = info.localRank.ToString();
                    localName.text = Network.LobbyNet.instance.CurrentProfile.PlayerName;
                    localScore.text = info.localScore.ToString();
                    dynamicLocalIndex.text = localIndex.text;
                    dynamicLocalName.text = localName.text;
                    dynamicLocalScore.text = localScore.text;
                    localItem.SetActive(true);
                }
                else if (Network.LobbyNet.instance.CurrentProfile.Rating.league == leagueIndex)
                {
                    // With no rank from the server but viewing their own league, the player shows
                    // as "---" with the profile's current score.
                    localIndex.text = "---";
                    localName.text = Network.LobbyNet.instance.CurrentProfile.PlayerName;
                    localScore.text = Network.LobbyNet.instance.CurrentProfile.Rating.score.ToString();
                    dynamicLocalIndex.text = localIndex.text;
                    dynamicLocalName.text = localName.text;
                    dynamicLocalScore.text = localScore.text;
                    localItem.SetActive(true);
                }
            }
        }
    }
}
