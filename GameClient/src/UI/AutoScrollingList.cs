/*
 * Animates a player's move in a rating list. A column of name rows scrolls behind one highlighted
 * pattern row that stays centred in the viewport, while the pattern's place and rating numbers
 * count from start to final values. Callers set places and rating, build rows with
 * GenerateItemsList, lay them out with ApplyParams, then call PlayAnimation. Per-frame Update
 * calls then step a state machine from scaling the pattern up, through scrolling, to scaling down
 * and back to Idle. The names list and the start and final Y offsets are the state these steps
 * share.
 */
using GameClient.Network;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
    public class AutoScrollingList: Updatable
    {
        private Transform scrollingListTransform;
        private AutoScrollingListItem itemPattern;
        /// <summary>
        /// These are the Y offsets of the row list at the start and end of the scroll, set by
        /// ApplyParams; spacing mirrors the layout group's spacing.
        /// </summary>
        private float startItemPosY, finalItemPosY, spacing;
        private State state;
        private long startPlayersPositionInRating;
        private int startRating;
        private long finalPlayersPositionInRating;
        private int finalRating;
        /// <summary>
        /// True when the new place number is smaller than the old one. It picks the scroll
        /// direction and whether new rows are appended or put first.
        /// </summary>
        private bool isPositionIncreased;

        private List<string> names = new List<string>();

        /// <summary>
        /// The list is made the viewport's first child. The pattern row is re-parented after it and
        /// placed at local zero, so it is drawn over the scrolling rows at the viewport's centre.
        /// </summary>
        public AutoScrollingList(IObservable<IUpdatable> updater, AutoScrollingListItem listItemPattern, Mask viewPort, int spacing = 0) : base(updater)
        {
            viewPort.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            this.itemPattern = listItemPattern;
            this.scrollingListTransform = CreateScrollList(spacing);
            scrollingListTransform.SetParent(viewPort.transform, false);
            scrollingListTransform.SetAsFirstSibling();
            listItemPattern.SetParent(viewPort.transform, false);
            listItemPattern.LocalPosition = Vector3.zero;
            MainItemScaleIncreasing = 1.5f;
            ScaleAnimSpeed = 2.5f;
            ScrollingAnimSpeed = 2.5f;
            state = State.Idle;
        }

        public int MinimumItemsAmount { get; set; }
        public float ScaleAnimSpeed { get; set; }
        public float ScrollingAnimSpeed { get; set; }
        public float MainItemScaleIncreasing { get; set; }
        public Color32 MainItemNameColor { get; set; }
        public Color32 OtherItemsNameColor { get; set; }
        public Color32 MainItemRatingColor { get; set; }
        public Color32 OtherItemsRatingColor { get; set; }
        public Color32 MainItemWorldPositionColor { get; set; }
        public Color32 OtherItemsWorldPositionColor { get; set; }
        
        public void ApplyParams()
        {
            // Only a missing pattern stops here; an empty names list just logs a warning and the
            // layout still runs.
            if (!CheckInitialization())
            {
                return;
            }

            itemPattern.NameLabelColor = MainItemNameColor;
            itemPattern.WorldPositionLabelColor = MainItemWorldPositionColor;
            itemPattern.RatingLabelColor = MainItemRatingColor;
            itemPattern.SetRatingLabel(startRating);
            itemPattern.SetPositionLabel(startPlayersPositionInRating);
            scrollingListTransform.localPosition = Vector3.zero;

            // With 7 rows this gives 3. With 40-unit rows and spacing 10 the offset is 50 * 2 =
            // 100, so the list travels from -100 to 100 or from 100 to -100.
            var itemsInList = (scrollingListTransform.childCount - 1) / 2.0f;
            var offset = (itemPattern.GetRectSize().y + spacing) * (itemsInList - 1);

            var startPosY = -offset;

            if (isPositionIncreased)
            {
                startItemPosY = offset;
                finalItemPosY = startPosY;
            }
            else
            {
                startItemPosY = startPosY;
                finalItemPosY = offset;
            }

            scrollingListTransform.localPosition = new Vector3(scrollingListTransform.localPosition.x, startItemPosY, scrollingListTransform.localPosition.z);
        }

        public void PlayAnimation()
        {
            if (state != State.Idle)
            {
                Debug.LogWarning("object isn't in the idle state");
                return;
            }

            // With no distance to scroll, the scaling and scrolling states are skipped and only
            // the numbers count to their final values.
            if (startItemPosY == finalItemPosY)
            {
                LerpPositionAndRating();
                return;
            }

            state = State.ScalingUpPatternName;
        }

        public void SetPositionInTheRating(long startPosition, long finalPosition)
        {
            startPlayersPositionInRating = startPosition;
            finalPlayersPositionInRating = finalPosition;
        }

        public void SetRating(int startRating, int finalRating)
        {
            this.startRating = startRating;
            this.finalRating = finalRating;
        }

        /// <summary>
        /// The updater must call this once per frame. Each state hands over to the next only when
        /// its target is reached, so one full animation spans many frames.
        /// </summary>
        public override void Update()
        {
            switch (state)
            {
                case State.Idle:
                    return;
                case State.ScalingUpPatternName:
                    ProcessScalingUpState();
                    return;
                case State.Scrolling:
                    ProcessScrollingState();
                    return;
                case State.ScalingDownPatternName:
                    ProcessScalingDownState();
                    return;
            }
        }
        
        /// <summary>
        /// Builds one name per row between the old and new places, then creates the rows. Places
        /// arrive 1-based and are turned into 0-based leaderboard indices. With fewer than two
        /// random names it returns before touching the existing names.
        /// </summary>
        public void GenerateItemsList(long curPos, long lastPos, LobbyNet.Leaderboard leaderboard, int randomNamesMaxAmount, params string[] randomNames)
        {
            Debug.Log("Current position: " + curPos + ", last position: " + lastPos + ". Leaderboard length: " + leaderboard.ids.Length);

            if (randomNames.Length < 2)
            {
                Debug.LogWarning("randomNames length < 2, can not get array");
                return;
            }

            isPositionIncreased = curPos < lastPos;

            var delta = curPos - lastPos;

            // A move of exactly one place is widened to two. For example, curPos 4 and lastPos 3
            // becomes curPos 5, so another row sits between the two player rows.
            if (delta == 1)
            {
                curPos++;
            }
            else if (delta == -1)
            {
                lastPos++;
            }

            curPos -= 1;
            lastPos -= 1;
            var counter = 0;
            var j = 0;
            names.Clear();
            

            // Walks from one row past the old place to one row past the new one, stepping toward
            // the new place. For example, curPos 3 and lastPos 6 become 2 and 5, so i runs 6, 5,
            // 4, 3, 2, 1, and rows 5 and 2 get the player's name.
            var start = lastPos > curPos ? lastPos + 1 : lastPos - 1;
            var final = lastPos > curPos ? curPos - 2 : curPos + 2;

            // The walk never goes above the slot before first place, and that slot becomes an
            // empty row.
            if (start < -1) start = -1;
            if (final < -2) final = -2;
            
            for (var i = start; i != final; i = lastPos > curPos ? i - 1 : i + 1)
            {
                if (i == -1)
                {
                    names.Add(string.Empty);
                }
                else if (i == curPos || i == lastPos) 
                {
                    names.Add(LobbyNet.instance.CurrentProfile.PlayerName);
                }
                else if (i < leaderboard.ids.Length)
                {
                    // The row just past the old place shows the leaderboard entry one index
                    // earlier; with lastPos 5, row 6 takes names[5].
                    if (i == lastPos + 1 && curPos != lastPos)
                    {
                        names.Add(leaderboard.names[i - 1]);
                    }
                    else
                    {
                        names.Add(leaderboard.names[i]);
                    }
                }
                else if (i > leaderboard.ids.Length && (counter < randomNamesMaxAmount || Mathf.Abs(i - final) == 1))
                {
                    if (leaderboard.ids.Length == 30)
                    {
                        names.Add(randomNames[j]);
                        counter++;
                        j = (j + 1) % randomNames.Length;
                    }
                    else
                    {
                        names.Add(string.Empty);
                    }
                }
                else if(i == leaderboard.ids.Length)
                {
                    if (i == final - 1 && leaderboard.ids.Length < 30)
                    {
                        names.Add(string.Empty);
                    }
                    else
                    {
                        names.Add(randomNames[j]);
                        j = (j + 1) % randomNames.Length;
                        counter++;
                    }
                }
            }
            FillList();
        }

        private void LerpPositionAndRating()
        {
            itemPattern.LerpPosition(finalPlayersPositionInRating);
            itemPattern.LerpRating(finalRating);
        }

        private void FillList()
        {
            if (names == null)
            {
                Debug.LogWarning("the array with names was not initialized. Can not fill list");
                return;
            }

            // Rows are created from the last name to the first. When the position increased they
            // are appended, so the last name ends on top; otherwise each goes first, so the first
            // name ends on top.
            for (var i = names.Count - 1; i >=0; i--)
            {
                var item = AddItemToList(0, names[i]);
                // The second and second-to-last rows, which hold the player's name at each end
                // unless clamping shifted the walk, are blanked so only the pattern row shows
                // there.
                if (i == 1 || i == names.Count - 2)
                {
                    item.Disable();
                }
            }
        }

        private AutoScrollingListItem AddItemToList(int pos, string name)
        {
            // Each clone becomes a plain row: background and rating hidden, and the other-rows
            // colours applied.
            var newItem = itemPattern.Clone();
            newItem.SetNameLabel(name);
            newItem.SetPositionLabel(pos);
            newItem.SetParent(scrollingListTransform, !isPositionIncreased);
            newItem.BackgroundEnabled = false;
            newItem.WorldPositionLabelColor = OtherItemsRatingColor;
            newItem.NameLabelColor = OtherItemsNameColor;
            newItem.ShowRating =false;
            return newItem;
        }

        private Transform CreateScrollList(int spacing)
        {
            var listGo = new GameObject("ScrollList");
            var layoutGroup = listGo.AddComponent<VerticalLayoutGroup>();
            layoutGroup.spacing = spacing;
            layoutGroup.childForceExpandWidth = layoutGroup.childForceExpandHeight = false;
            // The fitter lets the list grow with its rows; the spacing is kept for the offset in
            // ApplyParams.
            var contentFitter = listGo.AddComponent<ContentSizeFitter>();
            contentFitter.verticalFit = contentFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            this.spacing = spacing;
            return listGo.transform;
        }

        private void ProcessScalingUpState()
        {
            // Scaling eases toward MainItemScaleIncreasing and snaps once within 0.01, so this
            // exact check can end the state. For example, scale 1 toward 1.5 with deltaTime 0.02
            // and speed 2.5 becomes 1.025.
            if (Mathf.Abs(itemPattern.LocalScale - MainItemScaleIncreasing) == 0)
            {
                state = State.Scrolling;
                itemPattern.LerpPosition(finalPlayersPositionInRating);
                itemPattern.LerpRating(finalRating);
            }
            else
            {
                var l = Mathf.Lerp(itemPattern.LocalScale, MainItemScaleIncreasing, Time.deltaTime * ScaleAnimSpeed);
                if (MainItemScaleIncreasing - l < 0.01f)
                {
                    l = MainItemScaleIncreasing;
                }
                itemPattern.LocalScale = l;
            }
        }

        private void ProcessScrollingState()
        {
            if (scrollingListTransform.localPosition.y == finalItemPosY)
            {
                // The labels are fixed at their final values once the scroll ends, before the
                // pattern shrinks back.
                state = State.ScalingDownPatternName;
                itemPattern.SetPositionLabel(finalPlayersPositionInRating);
                itemPattern.SetRatingLabel(finalRating);
            }
            else
            {
                // Eases the list's Y toward the final offset and snaps within 5 units, so the
                // equality check above can succeed.
                var lerp = Mathf.Lerp(scrollingListTransform.localPosition.y, finalItemPosY, Time.deltaTime * ScrollingAnimSpeed);
                if (Mathf.Abs(lerp - finalItemPosY) < 5)
                {
                    lerp = finalItemPosY;
                }
                scrollingListTransform.localPosition = new Vector3(scrollingListTransform.localPosition.x, lerp, scrollingListTransform.localPosition.z);
            }
        }

        private void ProcessScalingDownState()
        {
            if (Mathf.Abs(itemPattern.LocalScale - 1) == 0)
            {
                state = State.Idle;
            }
            else
            {
                var lerp = Mathf.Lerp(itemPattern.LocalScale, 1, Time.deltaTime * ScaleAnimSpeed);
                // Snaps to 1 below 1.01, so a scale already under that ends this state on the next
                // frame.
                if (lerp < 1.01f)
                {
                    lerp = 1;
                }
                itemPattern.LocalScale = lerp;
            }
        }

        private bool CheckInitialization()
        {
            if (itemPattern == null)
            {
                Debug.LogWarning("item pattern == null, set it");
                return false;
            }

            if (names.Count == 0)
            {
                Debug.LogWarning("Items list was not generated, call GenerateItemsList function");
            }

            return true;
        }

        private enum State
        {
            Idle,
            ScalingUpPatternName,
            Scrolling,
            ScalingDownPatternName
        }
    }
}
