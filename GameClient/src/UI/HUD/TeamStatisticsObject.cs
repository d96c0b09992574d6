/*
 * Table of one team's statistics: a header plus up to six player lines. Awake binds the header and
 * the first six children under "Players". Init fills one line per result and clears the rest, and
 * on its first call aligns every line's columns to the header. Show and Hide reveal or remove the
 * lines one after another, timeBetweenLinesSpawn seconds apart, and each first stops any sequence
 * still in progress.
 */
using System.Collections;
using GameClient.UI.MainMenu;
using UnityEngine;

namespace GameClient.UI.HUD
{
    public sealed class TeamStatisticsObject : MonoBehaviour
    {
        /// <summary>
        /// "Players" needs at least this many children, because Awake fetches each of them by index
        /// with GetChild.
        /// </summary>
        private static int MAX_PLAYERS_COUNT = 6;

        private PlayerStatisticsLine header;
        private PlayerStatisticsLine[] playerStatisticsLines = new PlayerStatisticsLine[MAX_PLAYERS_COUNT];
        private bool spacingsSetted = false;

        public PlayerStatisticsLine.LineSpawnDirection linesSpawnDirection;
        /// <summary>
        /// Thw amount of seconds, waiting before next line will be spawned, using this direction.
        /// </summary>
        public float timeBetweenLinesSpawn = 0.01f;

        public void Init(PlayerStatisticsLine.PlayerStatistics[] playersResults)
        {
            // With too many results, nothing is changed and the lines keep their previous
            // contents.
            if (playersResults.Length > MAX_PLAYERS_COUNT)
            {
                ClientMonitor.logger.Error(Common.Debug.LogTag.GUI, "More results amount, than maximum players reseived!");
                return;
            }
            for (int i = 0; i < playersResults.Length; i++)
            {
                playerStatisticsLines[i].Init(playersResults[i]);
            }
            // Unused lines are cleared so that ShowIEnumerator skips them through IsClear.
            for (int i = playersResults.Length; i < playerStatisticsLines.Length; i++)
            {
                playerStatisticsLines[i].Clear();
            }

            // Column spacings are read only on the first Init; later changes to the header layout
            // are not picked up.
            if (!spacingsSetted)
            {
                SetSpacings();
                spacingsSetted = true;
            }
        }

        public void Show()
        {
            StopAllCoroutines();
            StartCoroutine(ShowIEnumerator());
        }

        public void Hide()
        {
            StopAllCoroutines();
            StartCoroutine(HideIEnumerator());
        }

        private void SetSpacings()
        {
            int scoreSpacing = GetHeaderElementSpacing("Score");
            int killsSpacing = GetHeaderElementSpacing("Kills");
            int deathsSpacing = GetHeaderElementSpacing("Deaths");
            int assistsSpacing = GetHeaderElementSpacing("Assists");
            for (int i = 0; i < playerStatisticsLines.Length; i++)
            {
                playerStatisticsLines[i].SetSpacings(scoreSpacing, killsSpacing, deathsSpacing, assistsSpacing);
            }
        }

        private void Awake()
        {
            header = transform.FindChildComponent<PlayerStatisticsLine>("Header");
            for (int i = 0; i < TeamStatisticsObject.MAX_PLAYERS_COUNT; i++)
            {
                playerStatisticsLines[i] = transform.Find("Players").GetChild(i).GetComponent<PlayerStatisticsLine>();
            }
        }

        private int GetHeaderElementSpacing(string name)
        {
            // The spacing is the named header column's right-edge offset (offsetMax.x), truncated
            // to an int.
            return (int)header.transform.Find(name).GetComponent<RectTransform>().offsetMax.x;
        }

        private IEnumerator ShowIEnumerator()
        {
            header.Show(linesSpawnDirection);
            yield return new WaitForSeconds(timeBetweenLinesSpawn);
            // The wait also happens for cleared lines, so a full Show always takes 7 waits, e.g. 7
            // × 0.01 = 0.07 s.
            for (int i = 0; i < playerStatisticsLines.Length; i++)
            {
                if (!playerStatisticsLines[i].IsClear)
                {
                    playerStatisticsLines[i].Show(linesSpawnDirection);
                }
                yield return new WaitForSeconds(timeBetweenLinesSpawn);
            }
        }

        private IEnumerator HideIEnumerator()
        {
            for (int i = 0; i < playerStatisticsLines.Length; i++)
            {
                // Lines are removed from top to bottom, waiting only after the lines actually
                // hidden; the header goes last.
                if (playerStatisticsLines[i].IsEnabled)
                {
                    playerStatisticsLines[i].Hide(linesSpawnDirection);
                    yield return new WaitForSeconds(timeBetweenLinesSpawn);
                }
            }
            header.Hide(linesSpawnDirection);
        }
    }
}
