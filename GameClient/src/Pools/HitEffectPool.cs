/*
 * Plays particle hit effects per material from fixed sets of pre-instantiated copies. The
 * constructor loads one prefab for each entry in EffectManager.HitParticleEffects and makes
 * inactive copies of it. Materials whose prefab fails to load are logged and skipped. Emit takes
 * an idle copy, or recycles the oldest playing one. FrameUpdate must run each frame to return
 * finished effects to the idle stack.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Common.Debug;
using GameClient.Managers.Game;
using GameClient.Resources;

namespace GameClient.Pools {
    class HitEffectPool {
        /// <summary>
        /// Copies made per material, which is also the most that can play at once for one material.
        /// </summary>
        const int poolSize = 15;

        struct Pool {
            public Stack<Effect> effects;
            public Queue<Effect> activeEffects;
        }

        class Effect {
            public float endTime;
            public Transform transform;
            public ParticleSystem[] particleSystems;
        }


        Pool[] pools;
        Dictionary<string, int> indices = new Dictionary<string, int>();

        public HitEffectPool() {
            List<Pool> poolList = new List<Pool>();
            foreach (KeyValuePair<string, string> kv in EffectManager.HitParticleEffects) {
                string resName = kv.Value;
                UnityEngine.Object prefab = UnityEngine.Resources.Load(ResourceUtility.GetPathForResource(resName, ResourceType.General, ResourceFormat.ParticlesEffect));
                if (prefab == null) {
                    ClientMonitor.logger.Error(LogTag.ResourceLoading, "Could not load hit effect: " + resName);
                    continue;
                }

                Pool p = new Pool {
                    effects = new Stack<Effect>(poolSize),
                    activeEffects = new Queue<Effect>(poolSize)
                };

                for (int i = 0; i < poolSize; i++) {
                    GameObject go = UnityEngine.Object.Instantiate(prefab) as GameObject;
                    Effect effect = new Effect {
                        transform = go.transform,
                        particleSystems = go.GetComponentsInChildren<ParticleSystem>()
                    };

                    go.SetActive(false);
                    p.effects.Push(effect);
                }

                // The index is taken before adding, so it equals the new pool's position in the
                // array.
                indices.Add(kv.Key, poolList.Count);
                poolList.Add(p);
            }

            pools = poolList.ToArray();
        }

        public void Emit(string materialName, Vector3 position, Quaternion rotation) {
            int index;
            if (indices.TryGetValue(materialName, out index)) {
                Pool p = pools[index];

                Effect e;
                if (p.effects.Count > 0) {
                    e = p.effects.Pop();
                    e.transform.gameObject.SetActive(true);
                } else {
                    e = p.activeEffects.Dequeue();
                }

                e.transform.localPosition = position;
                e.transform.localRotation = rotation;

                float duration = 0;
                // Play(false) starts only that system, so each one found in the hierarchy is
                // restarted itself; the effect lasts as long as its longest system, e.g. duration
                // 1.0 plus start lifetime 0.5 gives 1.5 seconds.
                for (int i = 0; i < e.particleSystems.Length; i++) {
                    ParticleSystem ps = e.particleSystems[i];
                    ps.time = 0;
                    ps.Play(false);
                    duration = Mathf.Max(duration, ps.main.duration + ps.main.startLifetimeMultiplier);
                }

                e.endTime = UnityEngine.Time.time + duration;
                p.activeEffects.Enqueue(e);
            }
        }

        public void FrameUpdate() {
            for (int i = 0; i < pools.Length; i++) {
                Pool p = pools[i];

                // Stops at the first unfinished effect; the queue is in start order, and copies of
                // one prefab share a duration while their settings match.
                while (p.activeEffects.Count > 0 && p.activeEffects.Peek().endTime <= UnityEngine.Time.time) {
                    Effect e = p.activeEffects.Dequeue();
                    e.transform.gameObject.SetActive(false);
                    p.effects.Push(e);
                }
            }
        }
    }
}
