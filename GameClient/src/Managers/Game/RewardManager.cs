/*
 * Shows HUD badges for achievements awarded to the local client. Each frame, one processor per
 * award type diffs that award's table between last frame's snapshot and the pending achievements,
 * adding the award's resource name once for every new row that names the local client. A non-empty
 * list is queued as one batch, and then the snapshot is refreshed. A batch is taken from the queue
 * only when no badges are on screen. A Show, Pause and Hide state machine, timed by actionTime,
 * then brings its badges in one at a time, spreads them around the center, holds them, fades them
 * all and returns them to per-name pools.
 */
using GameClient.UI.HUD;
using ES;
using Common.Game;
using UnityEngine;
using System.Collections.Generic;
using System;
using GameClient.Loaders;
using UnityEngine.UI;

namespace GameClient.Managers.Game
{
    public class RewardManager : Manager
    {
        /// <summary>
        /// Show brings in the current badge, Pause waits between badges, and Hide fades the whole
        /// group.
        /// </summary>
        private enum State
        {
            Show,
            Hide,
            Pause,
        }

        private State state = State.Show;

        /// <summary>
        /// Count of badges in currentRewards that have fully appeared; it is also the index of the
        /// badge being shown.
        /// </summary>
        private int showedRewards;

        private class PoolElement
        {
            public Sprite sprite;
            public Stack<AchievementObject> stack;
        }
        /// <summary>
        /// Seconds spent in the current state, reset to zero on every state change.
        /// </summary>
        private float actionTime;

        /// <summary>
        /// The durations below are in seconds and are compared against actionTime.
        /// </summary>
        public float emergeTime = 0.2f;
        public float disappearTime = 0.5f;
        public float showRewardTime = 0.5f;
        public float showRewardListTime = 1.0f;
        /// <summary>
        /// Extra spacing that Move puts between neighbouring badges, in canvas units.
        /// </summary>
        public float gap = 10;

        /// <summary>
        /// Last frame's copy of pendingAchievements; diffing against it finds rows added since
        /// then.
        /// </summary>
        AchievementTables prevTables = new AchievementTables();

        /// <summary>
        /// One list per frame that produced awards; each list is shown as one group.
        /// </summary>
        Queue<List<string>> rewardsQueue = new Queue<List<string>>();

        List<AchievementObject> currentRewards = new List<AchievementObject>();

        /// <summary>
        /// Keyed by resource name; a name whose HUD sprite could not be loaded has no entry, and
        /// its processor returns early.
        /// </summary>
        Dictionary<string, PoolElement> pool = new Dictionary<string, PoolElement>();

        System.Action updateRewards;

        AchievementObject achievementPrefab;

        ParticleSystem achievementFXPrefab;

        public RewardManager(GameMatch gameMatch, ES.QueryExecutor queryExecutor) : base(gameMatch)
        {
            name = "RewardManager";

            updateRewards = MakeProcessorUpdateRewards(queryExecutor);

            achievementPrefab = UnityEngine.Resources.Load<AchievementObject>("Prefabs/UI/HUD/Achievement");
            // The effect instance is parented to the GUI canvas and stopped and cleared, so it
            // plays only when a badge finishes appearing.
            GameObject go = GameObject.Instantiate(UnityEngine.Resources.Load<GameObject>("Prefabs/UI/HUD/AchievementFX"));
            achievementFXPrefab = go.transform.Find("Effect").GetComponent<ParticleSystem>();

            achievementFXPrefab.Stop();
            achievementFXPrefab.Clear();
            go.transform.SetParent(GuiManager.GuiCanvas.transform, false);

            // These names must match the ones passed to the processors, which ignore any name
            // missing from the pool.
            AddPoolElement("DoubleKill");
            AddPoolElement("Triplekill");
            AddPoolElement("Four");
            AddPoolElement("Multikill");
            AddPoolElement("Headshot");
            AddPoolElement("Backstab");
            AddPoolElement("InTheAir");
            AddPoolElement("Longshot");
            AddPoolElement("FirstKill");
            AddPoolElement("Assist");
            AddPoolElement("Antikiller");
            AddPoolElement("TeamKill");
            AddPoolElement("Kingslayer");
            AddPoolElement("Comeback");
            AddPoolElement("Zombiekill");
            AddPoolElement("Guardian");
            AddPoolElement("Suicide");
            AddPoolElement("DoubleHeadShot");
            AddPoolElement("Revenge");
            AddPoolElement("Kill");
        }

        public override void FrameUpdate()
        {
            updateRewards();
        }

        /// <summary>
        /// Preloads one badge instance per name and caches its sprite; without a sprite no entry is
        /// made, which turns that award off.
        /// </summary>
        void AddPoolElement(string resourceName)
        {
            var stack = new Stack<AchievementObject>(1);
            var sprite = ResourceLoader.GetHUDSprite(resourceName);
            if (sprite != null)
            {
                var go = GameObject.Instantiate(achievementPrefab);
                go.Image.sprite = sprite;
                go.Image.SetNativeSize();
                go.name = resourceName;
                stack.Push(go);

                pool.Add(resourceName, new PoolElement() { sprite = sprite, stack = stack });
            }
        } 

        /// <summary>
        /// Reuses a stacked badge, or instantiates a new one with the cached sprite when all are in
        /// use; a name not in the pool gives null.
        /// </summary>
        AchievementObject GetPoolElement(string resourceName)
        {
            PoolElement poolElement;
            if (pool.TryGetValue(resourceName, out poolElement))
                if (poolElement.stack.Count == 0)
                {
                    var go = GameObject.Instantiate(achievementPrefab);
                    go.Image.sprite = poolElement.sprite;
                    go.Image.SetNativeSize();
                    go.name = resourceName;
                    return go;
                }
                else
                    return poolElement.stack.Pop();
             return null;
        }

        /// <summary>
        /// Called with the GameObject name, which is always set to the resource name, so the badge
        /// goes back to its own stack.
        /// </summary>
        void PutPoolElement(string resourseName, AchievementObject reward)
        {
            pool[resourseName].stack.Push(reward);
        }

        /// <summary>
        /// Builds the processor for one award table. It diffs that table between prevTables and
        /// pendingAchievements, then adds resourceName once per new row whose AwardedClient.client
        /// is the local client.
        /// </summary>
        System.Action<List<string>> MakeProcessorUpdateReward<C>(ES.QueryExecutor queryExecutor,
            Func<AchievementTables, ES.Table<C>> achievementTable, string resourceName) where C : ES.IComponent, new()
        {
            var queryAdd = new ES.Query().Join<ES.CompareTables>().Components<ES.CompareComponent>(ts => ts.added)
                .Join<AchievementTables>().Components<AwardedClient, C>(ts => ts.awardedClient, c => c.client == gameMatch.localClientID, achievementTable)
                .Prepare(queryExecutor);

            return rewards =>
                {
                    if (!pool.ContainsKey(resourceName))
                        return;

                    // All processors share one comparer whose result each Compare overwrites, so
                    // each query has to run right after its own Compare.
                    gameMatch.gamestate.comparer.Compare(achievementTable(prevTables), achievementTable(gameMatch.gamestate.pendingAchievements));
                    if (!gameMatch.gamestate.comparer.tables.added.Empty())
                        queryAdd.Exec(rewards, gameMatch.gamestate.comparer.tables, gameMatch.gamestate.pendingAchievements,
                            (List<string> rewards2, ulong addID, ref ES.CompareComponent compare, ulong achievementID, ref AwardedClient awardedClient, ref C achievement) =>
                            {
                                rewards2.Add(resourceName);
                            });
                };
        }

        /// <summary>
        /// The plain kill processor adds nothing if another award was already collected this frame,
        /// so it has to stay last in the processors array for that check to see the others.
        /// </summary>
        System.Action<List<string>> MakeProcessorUpdateReward(ES.QueryExecutor queryExecutor, string resourceName)
        {
            var queryAdd = new ES.Query()
                .Join<ES.CompareTables>().Components<ES.CompareComponent>(ts => ts.added)
                .Join<AchievementTables>().Components<AwardedClient, Kill>(ts => ts.awardedClient, c => c.client == gameMatch.localClientID, ts => ts.kill)
                .Prepare(queryExecutor);
            
            return rewards =>
                {
                    if (rewards.Count > 0 || !pool.ContainsKey(resourceName))
                        return;

                    gameMatch.gamestate.comparer.Compare(prevTables.kill, gameMatch.gamestate.pendingAchievements.kill);
                    if (!gameMatch.gamestate.comparer.tables.added.Empty())
                        queryAdd.Exec(rewards, gameMatch.gamestate.comparer.tables, gameMatch.gamestate.pendingAchievements,
                        (List<string> rewards2, ulong addID, ref ES.CompareComponent compare, ulong achievementID, ref AwardedClient awardedClient, ref Kill achievement) =>
                        {
                            rewards.Add(resourceName);
                        });
                };
        }

        System.Action MakeProcessorUpdateRewards(ES.QueryExecutor queryExecutor)
        {
            var processors = new System.Action<List<string>>[] {
                MakeProcessorUpdateReward(queryExecutor, ts => ts.doubleKill, "DoubleKill"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.tripleKill, "Triplekill"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.quadrupleKill, "Four"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.multiKill, "Multikill"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.headShot, "Headshot"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.backStab, "Backstab"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.jumpkill, "InTheAir"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.farKill, "Longshot"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.firstKill, "FirstKill"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.assistKill, "Assist"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.rescueKill, "Antikiller"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.teamKill, "TeamKill"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.kingSlayer, "Kingslayer"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.comeBack, "Comeback"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.zombieKill, "Zombiekill"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.rescuer, "Guardian"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.suicide, "Suicide"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.doubleHeadShot, "DoubleHeadShot"),
                MakeProcessorUpdateReward(queryExecutor, ts => ts.revenge, "Revenge"),
                MakeProcessorUpdateReward(queryExecutor, "Kill"),
            };

            return () =>
                {
                    // A new list each frame, so queued batches never share storage.
                    List<string> rewards = new List<string>();
                    foreach (var x in processors)
                        x(rewards);

                    if (rewards.Count > 0)
                        rewardsQueue.Enqueue(rewards);

                    // Refreshed after every processor has run, so next frame's diff finds only
                    // rows added after this one.
                    prevTables.Copy(gameMatch.gamestate.pendingAchievements);

                    // A new batch starts only after HideRewards has cleared the previous one.
                    if (currentRewards.Count == 0)
                    {
                        if (rewardsQueue.Count == 0)
                            return;

                        foreach (var x in rewardsQueue.Dequeue())
                            currentRewards.Add(GetPoolElement(x));
                    }

                    // Time only builds up while a batch is on screen, because the early return
                    // above skips this line.
                    actionTime += Time.deltaTime;

                    switch(state)
                    {
                        case State.Show:
                            ShowReward();
                            break;
                        case State.Hide:
                            HideRewards();
                            break;
                        case State.Pause:
                            Pause();
                            break;
                    }
                };
        }

        /// <summary>
        /// Runs each frame while a badge appears: fades and scales it in at the center and pushes
        /// earlier badges outward by half its width.
        /// </summary>
        private void ShowReward()
        {
            var reward = currentRewards[showedRewards];
            var rt = reward.transform as RectTransform;
            // Pooled badges have no parent, so the first frame a badge is shown puts it on the
            // canvas at the center.
            if (!rt.parent)
            {
                rt.anchoredPosition = Vector2.zero;
                rt.SetParent(GuiManager.GuiCanvas.transform, false);
            }

            // Stays 1 once the badge has fully appeared, so neighbours reach their final places on
            // that frame.
            float t = 1f;
            float u, offset;

            if (actionTime >= emergeTime)
            {
                reward.Image.color = new Color(reward.Image.color.r, reward.Image.color.g, reward.Image.color.b, 1f);
                rt.localScale = new Vector3(1f, 1f, 1f);
                achievementFXPrefab.Play();
                reward.PlayGlowAnimation();
            }
            else
            {
                // Example with emergeTime 0.2 and actionTime 0.1: t is 0.5, alpha u is 0.75 and
                // scale s is 1.5. The scale peaks at 1.5625 when t is 0.625 and settles to 1 at t
                // = 1.
                t = actionTime / emergeTime;
                u = t * (2f - t);
                reward.Image.color = new Color(reward.Image.color.r, reward.Image.color.g, reward.Image.color.b, u);
                float s = -4 * t * t + 5 * t;
                rt.localScale = new Vector3(s, s, 1);
            }
        
            // Squared t eases the push: the offset grows to half the badge width, and u falls from
            // 1 to 0.6.
            t = t * t;
            offset = rt.rect.width * 0.5f * t;
            u = 1 - 0.4f * t;

            // Earlier badges with parity opposite to showedRewards are moved: left when it is odd,
            // right when it is even, and each Move starts from the offset the last one returned.
            // For example, badge 0 moves left while badge 1 appears, and badge 1 moves right while
            // badge 2 appears. Badges within two places of the current one scale to u, and older
            // ones to 0.6.
            if ((showedRewards & 1) == 1)
                for (int i = showedRewards & ~1; i >= 0; i -= 2)
                    offset = Move(i, offset, -1, showedRewards - i <= 2 ? u : 0.6f);
            else
                for (int i = showedRewards - 1 | 1; i >= 1; i -= 2)
                    offset = Move(i, offset, 1, showedRewards - i <= 2 ? u : 0.6f);

            // The badge now counts as shown, and the next one waits for Pause.
            if (actionTime >= emergeTime)
            {
                actionTime = 0;
                state = State.Pause;
                showedRewards++;
            }
        }

        /// <summary>
        /// Fades every badge with alpha 1 - t squared. After disappearTime it detaches them,
        /// returns them to the pool and resets the state for the next batch.
        /// </summary>
        private void HideRewards()
        {
            if (actionTime >= disappearTime)
            {
                foreach (var x in currentRewards)
                {
                    // With no parent, a badge taken from the pool again is placed back on the
                    // canvas at the center by ShowReward.
                    x.transform.SetParent(null, false);
                    PutPoolElement(x.gameObject.name, x);
                }
                showedRewards = 0;
                state = State.Show;
                actionTime = 0;

                currentRewards.Clear();
            }
            else
            {
                float t = actionTime / disappearTime;
                float alpha = 1 - t * t;

                foreach (var x in currentRewards)
                    x.Image.color = new Color(x.Image.color.r, x.Image.color.g, x.Image.color.b, alpha);
            }
        }

        /// <summary>
        /// Waits showRewardTime between badges, or showRewardListTime after the last one before
        /// hiding the group.
        /// </summary>
        void Pause()
        {
            if (currentRewards.Count == showedRewards)
            {
                if (actionTime >= showRewardListTime)
                {
                    actionTime = 0f;
                    state = State.Hide;
                }
            }
            else
                if (actionTime >= showRewardTime)
                {
                    actionTime = 0;
                    state = State.Show;
                }
        }

        /// <summary>
        /// Puts the badge at offset + gap + a quarter of its width on the chosen side, and returns
        /// that plus another quarter as the next badge's starting offset. Example: offset 40, gap
        /// 10, width 100 places it at 75 and returns 100.
        /// </summary>
        private float Move(int index, float offset, float direction, float scale)
        {
            var rt = currentRewards[index].transform as RectTransform;
            float halfWidth = rt.rect.width * 0.25f;
            var pos = offset + gap + halfWidth;
            rt.anchoredPosition = new Vector2(pos * direction, rt.anchoredPosition.y);
            rt.localScale = new Vector3(scale, scale, 1f);

            return pos + halfWidth;
        }
    }
}
