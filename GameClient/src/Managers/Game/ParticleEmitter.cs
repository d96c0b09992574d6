/*
 * Caches one instantiated ParticleSystem per resource name and emits single particles from it. The
 * first Emit for a name only starts an asynchronous load and emits nothing. Once the load callback
 * stores the system, later calls emit one particle, either with explicit position, rotation,
 * velocity and lifetime or from a transform's pose.
 */
using System.Collections.Generic;
using ES;
using GameClient.Player;
using GameClient.Resources;
using UnityEngine;

namespace GameClient.Managers.Game {
    public class ParticleEmitter {
        /// <summary>
        /// One system per resource name, created once and reused by every later Emit.
        /// </summary>
        private readonly Dictionary<string, ParticleSystem> particleEmitters = new Dictionary<string, ParticleSystem>();

        public void Emit(string name, Vector3 position, Vector3 rotation, Vector3 velocity, float lifeTime) {
            ParticleSystem particleEmitter;
            if (particleEmitters.TryGetValue(name, out particleEmitter)) {
                particleEmitter.Emit(new ParticleSystem.EmitParams {
                    position = position,
                    rotation3D = rotation,
                    startLifetime = lifeTime,
                    velocity = velocity
                }, 1);
            } else {
                Load(name);
            }
        }

        public void Emit(string name, Transform transform) {
            ParticleSystem particleEmitter;
            if (particleEmitters.TryGetValue(name, out particleEmitter)) {
                // The system is instantiated without a parent, so writing the transform's world
                // pose into its local values places it there; each call moves the single shared
                // system.
                particleEmitter.transform.localPosition = transform.position;
                particleEmitter.transform.localRotation = transform.rotation;
                particleEmitter.Emit(1);
            }

            else
                Load(name);
        }

        private void Load(string name) {
            Loaders.ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(name, ResourceType.Weapon, ResourceFormat.ParticlesEffect), asset => {
                // Several Emit calls can request a name before its first load returns, so only the
                // first result is kept; a null asset logs and leaves the name unloaded, so a later
                // Emit retries.
                if (!particleEmitters.ContainsKey(name)) {
                    if (null == asset) {
                        Debug.LogError("Could not load " + name);
                        return;
                    }
                    ParticleSystem particleEmitter = ((GameObject)Object.Instantiate(asset, Vector3.zero, Quaternion.identity)).GetComponent<ParticleSystem>();
                    particleEmitters.Add(name, particleEmitter);
                }
            });
        }
    }
}
