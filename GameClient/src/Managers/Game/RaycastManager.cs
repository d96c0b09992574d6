/*
 * Every frame, finds what the local player's camera is aiming at among other avatars and zombies
 * and publishes the result in four public fields. A first pass gives each other avatar and each
 * zombie a dot product of the camera forward with its offset from the local avatar, plus a range,
 * and linecasts for visibility when it is not too far off-axis. Only when some visible target lies
 * close to the aim direction does a second step cast a single 50-unit ray. From the nearest hit it
 * takes the hitbox type, entity id, kind and distance. The ZombieManager is looked up lazily, and
 * all outputs are reset at the start of each frame that has a local avatar.
 */
using Common;
using Common.Game;
using GameClient.Player;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient.Managers.Game {
    public class RaycastManager : Manager {
        public enum CharacterType
        {
            None = 0,
            Ally = 1,
            Enemy = 2,
            Zombie = 3
        }

        private AvatarManager avatarManager;
        private ZombieManager zombieManager;
        /// <summary>
        /// A fixed buffer for RaycastNonAlloc; a ray meeting more than 24 colliders reports only 24
        /// of them.
        /// </summary>
        private RaycastHit[] tempHits = new RaycastHit[24];

        /// <summary>
        /// These lists are reused on each hit lookup so GetComponentsInParent needs no new list
        /// each frame.
        /// </summary>
        private List<AvatarDescription> descriptionBuffer = new List<AvatarDescription>(3);
        private List<Character> characterBuffer = new List<Character>(3);

        /// <summary>
        /// These four fields hold the result of the last frame that had a local avatar; they stay
        /// at zero or None when no raycast was needed or nothing on layer 12 was hit.
        /// </summary>
        public ulong hitMannequinID;
        public Common.Game.Physics.HitBoxType hitBoxType;
        public float hitDist;
        public CharacterType characterType;

        public RaycastManager(GameMatch gameMatch) : base(gameMatch)
        {
            name = "RaycastManager";
            this.avatarManager = gameMatch.GetAvatarManager();
        }

        public override void FrameUpdate()
        {
            // Fetched on the first frame and retried every frame while it is null; until it is
            // found, zombies are skipped.
            if(zombieManager == null)
                zombieManager = gameMatch.GetManager<ZombieManager>();
            
            var avatarTable = avatarManager.handles.avatarTable;
            AvatarDescription myDesc = avatarManager.LocalAvatarDescription;
            // With no local avatar the frame returns before the outputs are reset, so they keep
            // the previous frame's values.
            if(myDesc == null)
                return;

            Vector3 pos = avatarManager.LocalAvatarCameraWithWeaponCamera.WorldCameraRoot.position;
            Vector3 dir = avatarManager.LocalAvatarCameraWithWeaponCamera.WorldCameraRoot.forward;
            bool raycastNecesary = false;
            hitDist = 0f;
            hitMannequinID = 0;
            characterType = CharacterType.None;

            for (int i = 0; i < avatarTable.count; i++)
            {
                if(avatarTable.ids[i] == gameMatch.localAvatarID)
                    continue;

                AvatarDescription desc = avatarTable.data[i].avatarDescription;
                var difPos = desc.gsPosition - myDesc.gsPosition;
                var targetPos = desc.gsPosition;
                targetPos.y += 1;
                // The offset is not normalized, so the dot scales with distance as well as with
                // angle.
                desc.raycastDot = Vector3.Dot(dir, difPos);
                desc.range = difPos.magnitude;

                if (desc.raycastDot < 0.259f)  // ~75 degree
                {
                    desc.isVisible = false;
                    
                }
                else
                {
                    // The line is cast to a point one unit above the target's position, not to its
                    // feet.
                    desc.isVisible = IsVisible(pos, targetPos);
                    if (desc.isVisible && desc.raycastDot > 0.966f)
                    {
                        // A single visible target past the tighter threshold is enough to trigger
                        // the aim ray; no target is remembered here.
                        raycastNecesary = true;
                    }
                }
            }

            if(zombieManager != null)
            {
                for (int i = 0; i < zombieManager.handles.zombie.count; i++)
                {
                    var zombie = zombieManager.handles.zombie.data[i];
                    var difPos = zombie.transform.localPosition - myDesc.gsPosition;
                    var targetPos = zombie.transform.localPosition;
                    targetPos.y += 1;
                    zombie.raycastDot = Vector3.Dot(dir, difPos);
                    zombie.range = difPos.magnitude;

                    if (zombie.raycastDot < 0.259f)  // ~75 degree
                    {
                        zombie.isVisible = false;
                        zombieManager.handles.zombie.data[i] = zombie;
                    }
                    else
                    {
                        zombie.isVisible = IsVisible(pos, targetPos);
                        if (zombie.isVisible && zombie.raycastDot > 0.966f) // ~15 degree
                        {
                            raycastNecesary = true;
                        }

                        // The zombie entry is copied back because data holds a copy; the culled
                        // branch writes it back as well.
                        zombieManager.handles.zombie.data[i] = zombie;
                    }
                }
            }

            if (raycastNecesary)
            {
                // The ray starts at the camera root and is limited to 50 units; its hits are not
                // taken in any order.
                int numHits = UnityEngine.Physics.RaycastNonAlloc(new Ray(pos, dir), tempHits, 50f, 4097);
                if (numHits > 0)
                {
                    int index = 0;
                    // Picks the hit with the smallest distance. Example: hits at 12, 5 and 30
                    // units leave index 1, the 5-unit hit.
                    if (numHits > 1)
                    {
                        float smallestDist = float.MaxValue;
                        for (int i = 0; i < numHits; i++)
                        {
                            var hit = tempHits[i];
                            if (hit.distance < smallestDist)
                            {
                                smallestDist = hit.distance;
                                index = i;
                            }
                        }
                    }

                    // A nearest hit on any other layer leaves the outputs at their reset values,
                    // so a wall in front blocks the target.
                    if (tempHits[index].collider.transform.gameObject.layer == 12)
                    {
                        string lastTwoSymbols = tempHits[index].collider.gameObject.name;
                        // The hitbox type is chosen from the last two characters of the collider
                        // name; any suffix not matched falls through to Body.
                        lastTwoSymbols = lastTwoSymbols.Substring(lastTwoSymbols.Length-2);

                        if(lastTwoSymbols == "rm") {
                            hitBoxType = Common.Game.Physics.HitBoxType.Arm;
                        } else if(lastTwoSymbols == "ad") {
                            hitBoxType = Common.Game.Physics.HitBoxType.Head;
                        } else if(lastTwoSymbols == "gh" || lastTwoSymbols == "lf") {
                            hitBoxType = Common.Game.Physics.HitBoxType.Leg;
                        } else {
                            hitBoxType = Common.Game.Physics.HitBoxType.Body;
                        }

                        // A collider under an AvatarDescription is a player avatar; without one,
                        // it is treated as a zombie.
                        tempHits[index].collider.GetComponentsInParent(false, descriptionBuffer);
                        if(descriptionBuffer.Count == 0) {
                            characterType = CharacterType.Zombie;
                            tempHits[index].collider.GetComponentsInParent(false, characterBuffer);

                            // If no Character is found, characterType is still Zombie but
                            // hitMannequinID stays 0.
                            if(characterBuffer.Count > 0) {
                                hitMannequinID = characterBuffer[0].id;
                            }
                        } else {
                            // Only enemy avatars set hitMannequinID; an ally hit reports Ally with
                            // id 0.
                            if(descriptionBuffer[0].isEnemy) {
                                hitMannequinID = descriptionBuffer[0].id;
                                characterType = CharacterType.Enemy;
                            } else {
                                characterType = CharacterType.Ally;
                            }
                        }

                        hitDist = tempHits[index].distance;
                    }
                }
            }
		}

        private bool IsVisible(Vector3 myPos, Vector3 hisPos)
        {
            RaycastHit hitInfo;
            // Visible only when the first collider on the line, on the masked layers, is on layer
            // 12; any other first hit, or no hit at all, returns false.
            if (UnityEngine.Physics.Linecast(myPos, hisPos, out hitInfo, 4097))
            {
                if(hitInfo.collider.gameObject.layer == 12) {
                    return true;
                }
            }

            return false;
  		}
    }
}
