/*
 * Keeps a fixed pool of kill-feed rows, taken from the children of a "Content" object, and shows
 * death, player-join and multikill lines through static calls. Add, AddPlayerConnect and
 * AddMultikill take a row through GetFreeObject, or enqueue the request when none is free, and
 * Update retries queued requests as rows free up. currentLines holds the shown rows oldest first.
 * Every frame, each row moves to the stored position that matches its place in that list. Awake
 * must run before any static call, since it sets maxLogCount and creates pool and positions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameClient.UI.HUD
{
    public class DeathLog : MonoBehaviour
    {
        /// <summary>
        /// One row of the pool. occupied and time drive expiry in Update, and id lets ReleaseObject
        /// find the row again.
        /// </summary>
        struct DeathLogPoolObject
        {
            public bool occupied;
            public GameObject obj;
            public RectTransform transform;
            public float time;
            public ulong id;
        }

        /// <summary>
        /// A request waiting for a free row. The id field also tells its kind: ulong.MaxValue for a
        /// multikill, 0 for a player connect, and any other value for a death-log id.
        /// </summary>
        struct DeathLogQueuedEntry
        {
            public ulong id;
            public string player;
            public int kills;
            public bool isLocalPlayer;
            public bool isEnemy;
        }

        struct DeathLogLineInfo
        {
            public int poolIndex;
        }

        /// <summary>
        /// Seconds of unscaled time a row stays before Update frees it; e.g. a row taken at 10.0 is
        /// freed on the first frame at or after 14.0.
        /// </summary>
        const float DestroyTime = 4.0f;

        private static DeathLog instance;

        static int maxLogCount = 0;

        static Queue<DeathLogQueuedEntry> queue = new Queue<DeathLogQueuedEntry>();

        const float fadeSpeed = 100;
        /// <summary>
        /// Shown rows in display order, oldest first. A row's index here picks its slot in
        /// positions, and entry 0 is the one ForceReleaseObject drops.
        /// </summary>
        static List<DeathLogLineInfo> currentLines = new List<DeathLogLineInfo>();

        private static DeathLogPoolObject[] pool;
        private static Vector3[] positions;
        /// <summary>
        /// Parking spot for unused rows, 500 units above the first row's starting position.
        /// </summary>
        private static Vector3 outPosition;

        private static GameObject GetFreeObject(ulong id = 0)
        {
            // When as many rows are listed as the pool holds, the oldest is dropped so the scan
            // below can find a slot. Null comes back only if no slot is unoccupied even after
            // that.
            if (currentLines.Count >= maxLogCount)
            {
                ForceReleaseObject();
            }

            for (int i = 0; i < maxLogCount; ++i)
            {
                if (!pool[i].occupied)
                {
                    pool[i].occupied = true;
                    pool[i].id = id;
                    // Unscaled time, so expiry ignores Time.timeScale.
                    pool[i].time = Time.unscaledTime;
                    pool[i].obj.SetActive(true);

                    currentLines.Add(new DeathLogLineInfo()
                    {
                        poolIndex = i,
                    });

                    return pool[i].obj;
                }
            }

            return null;
        }

        private static void ReleaseObject(ulong id)
        {
            for (int i = 0; i < maxLogCount; ++i)
            {
                // Only the first row with a matching id is freed; rows taken for connect and
                // multikill lines carry the default id 0.
                if (pool[i].id == id)
                {
                    pool[i].occupied = false;
                    pool[i].transform.localPosition = outPosition;
                    pool[i].obj.SetActive(false);

                    currentLines.RemoveAll((l) => l.poolIndex == i);

                    break;
                }
            }
        }

        private static void ForceReleaseObject()
        {
            // Frees the oldest row's slot and parks it but leaves its GameObject active, so
            // GetFreeObject can reuse it straight away.
            pool[currentLines[0].poolIndex].occupied = false;
            pool[currentLines[0].poolIndex].transform.localPosition = outPosition;

            currentLines.RemoveAt(0);
        }

        public static void Add(ulong id)
        {
            GameObject free = GetFreeObject(id);
            if (free == null)
            {
                queue.Enqueue(new DeathLogQueuedEntry()
                {
                    id = id
                });
                return;
            }

            DeathLogEntry log = free.GetComponent<DeathLogEntry>();

            log.Reset();
            // Init returns false when the match data for this id is missing, and the row is then
            // handed back at once.
            if (!log.Init(id))
            {
                ReleaseObject(id);
            }
        }


        public static void AddPlayerConnect(string playerName)
        {
            GameObject free = GetFreeObject();
            if (free == null)
            {
                queue.Enqueue(new DeathLogQueuedEntry()
                {
                    id = 0,
                    player = playerName
                });
                return;
            }

            DeathLogEntry log = free.GetComponent<DeathLogEntry>();

            log.Reset();
            log.InitByPlayerConnect(playerName);
        }

        public static void AddMultikill(string playerName, int kills, bool isLocalPlayer, bool isEnemy)
        {
            GameObject free = GetFreeObject();
            if (free == null)
            {
                queue.Enqueue(new DeathLogQueuedEntry()
                {
                    id = ulong.MaxValue,
                    player = playerName,
                    kills = kills,
                    isLocalPlayer = isLocalPlayer,
                    isEnemy = isEnemy
                });
                return;
            }

            DeathLogEntry log = free.GetComponent<DeathLogEntry>();

            log.Reset();
            log.InitByAchievement(playerName, kills, isLocalPlayer, isEnemy);
        }

        void Awake()
        {
            Transform content = transform.Find("Content");

            GameObject contentObj = content.gameObject;
            // One pool row per child of Content; the children's starting positions become the
            // stacked slots in positions.
            maxLogCount = contentObj.transform.childCount;
            pool = new DeathLogPoolObject[maxLogCount];
            positions = new Vector3[maxLogCount];

            for (int i = 0; i < maxLogCount; ++i)
            {
                GameObject obj = contentObj.transform.GetChild(i).gameObject;

                pool[i].obj = obj;
                pool[i].occupied = false;
                pool[i].transform = obj.GetComponent<RectTransform>();
                positions[i] = pool[i].transform.localPosition;

                if (i == 0)
                {
                    outPosition = positions[0];
                    outPosition.y += 500;
                }

                pool[i].transform.localPosition = outPosition;
                pool[i].obj.SetActive(false);
            }

            // The static list and queue outlive an instance, so they are emptied here to drop
            // entries that point at an earlier instance's rows.
            instance = this;
            currentLines.Clear();
            queue.Clear();
        }

        void Update()
        {
            for (int i = 0; i < maxLogCount; ++i)
            {
                // Expired rows are parked, and the while loop removes every currentLines entry for
                // slot i, not just the first.
                if (pool[i].occupied && Time.unscaledTime - pool[i].time >= DestroyTime)
                {
                    pool[i].occupied = false;
                    pool[i].transform.localPosition = outPosition;
                    int j = 0;
                    while (j < currentLines.Count)
                    {
                        if (currentLines[j].poolIndex == i)
                        {
                            currentLines.RemoveAt(j);
                        }
                        else
                        {
                            ++j;
                        }
                    }
                }
            }

            if (queue.Count > 0)
            {
                // This loop only counts free slots. Each Add* call takes the first free row itself
                // through GetFreeObject, so at most one queued request is handled per free slot
                // this frame.
                for (int i = 0; i < maxLogCount; ++i)
                {
                    if (!pool[i].occupied)
                    {
                        DeathLogQueuedEntry log = queue.Dequeue();
                        // Decodes the request kind from id: ulong.MaxValue is a multikill, any
                        // other non-zero id is a death record, and 0 is a player connect.
                        if (log.id == ulong.MaxValue)
                        {
                            AddMultikill(log.player, log.kills, log.isLocalPlayer, log.isEnemy);
                        }
                        else if (log.id != 0)
                        {
                            Add(log.id);
                        }
                        else
                        {
                            AddPlayerConnect(log.player);
                        }

                        if (queue.Count == 0)
                        {
                            break;
                        }
                    }
                }
            }

            // Restacks rows every frame: with rows at pool slots 2 and 0 in that order, slot 2
            // goes to positions[0] and slot 0 goes to positions[1].
            for (int i = 0; i < currentLines.Count; i++)
            {
                pool[currentLines[i].poolIndex].transform.localPosition = positions[i];
            }

        }
    }
}
