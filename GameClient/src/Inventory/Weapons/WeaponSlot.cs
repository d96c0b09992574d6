/*
 * Describes one attachment point on a weapon: its modifier slot type, a Male or Female mode, a
 * position and rotation, and a transform path.
 */
using System;
using UnityEngine;
using Common;

namespace GameClient.Inventory.Weapons
{
    public class WeaponSlot
    {
        public WeaponModifierSlot slotType;
        public SlotMode slotMode;
        public Vector3 position;
        public Quaternion rotation;
        public String transformPath;

        public enum SlotMode
        {
            Male,
            Female
        }
    }
}
