/*
 * Holds the modifier slot kinds a weapon offers; WeaponModLoader checks it for Scope before adding
 * an advanced scope loader. Duplicates are kept.
 */
using System.Collections.Generic;
using Common;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
    public class WeaponModSlotList : MonoBehaviour
    {
        private readonly List<WeaponModifierSlot> slots = new List<WeaponModifierSlot>();

        public void Add(WeaponModifierSlot slot)
        {
            slots.Add(slot);
        }

        public bool Contains(WeaponModifierSlot slot)
        {
            return slots.Contains(slot);
        }
    }
}
