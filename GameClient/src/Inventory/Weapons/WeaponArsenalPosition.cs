/*
 * Plain data for a weapon's arsenal placement: one position and one rotation, with ExtraTypes
 * naming both Unity types.
 */
using System;
using UnityEngine;

namespace GameClient.Inventory.Weapons
{
    public class WeaponArsenalPosition
    {
        public static readonly Type[] ExtraTypes = new Type[] { typeof(Vector3), typeof(Quaternion) };

        public Vector3 position;
        public Quaternion rotation;
    }
}
