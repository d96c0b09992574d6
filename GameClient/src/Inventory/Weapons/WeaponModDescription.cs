/*
 * Plain data for one weapon modification: its mod type and model name, an optional camera
 * aim-point override given as a position, rotation and transform path, its WeaponSlot entries, and
 * the strings advancedModForScope and sightTexture. The override pose starts at zero and
 * Quaternion.identity, and the slot array starts empty rather than null.
 */
using System;
using UnityEngine;
using Common;

namespace GameClient.Inventory.Weapons
{
    public class WeaponModDescription
    {
        public static readonly Type[] ExtraTypes = new Type[] { typeof(Vector3), typeof(Quaternion), typeof(WeaponModType), typeof(WeaponSlot), typeof(WeaponSlot.SlotMode), typeof(WeaponModifierSlot) };

        public WeaponModType weaponModType;
        public string modelName;
        public bool useOverrideCameraAimPoint;
        public Vector3 overrideCameraAimPointPos = Vector3.zero;
        public Quaternion overrideCameraAimPointRot = Quaternion.identity;
        public string overrideCameraAimPointTransformPath;
        public WeaponSlot[] weaponSlots = new WeaponSlot[0];
        public string advancedModForScope;
        public string sightTexture;
    }
}
