/*
 * Holds a static table that maps weapon keys to their default modifiers, each a model name and a
 * slot. The static constructor fills the table once, before its first use.
 */
using System.Collections.Generic;
using Common;

namespace GameClient.Inventory.Loaders
{
    internal static class DefaultMods
    {
        public struct Mod
        {
            public string name;
            public WeaponModifierSlot slot;
        }

        /// <summary>
        /// The table is keyed by the weapon strings below: "dragunov" yields two mods (a sight and
        /// a muzzle), and "m24", "famas" and "m90" each yield one sight.
        /// </summary>
        public static Dictionary<string, Mod[]> defaultMods;

        static DefaultMods()
        {
            // The table is built in a local and assigned last, so the field is set only once all
            // four entries are in. Dictionary.Add throws on a repeated key, so adding a duplicate
            // entry would make type initialization fail.
            Dictionary<string, Mod[]> tmp = new Dictionary<string, Mod[]>();

            tmp.Add("dragunov", new[]{
                new Mod {name = "sight_dragunov", slot = WeaponModifierSlot.Sight},
                new Mod {name = "barell_dragunov", slot = WeaponModifierSlot.Muzzle}
            });
            tmp.Add("m24", new[]{
                new Mod {name = "sight_m24", slot = WeaponModifierSlot.Sight}
            });
            tmp.Add("famas", new[]{
                new Mod {name = "sight_famas", slot = WeaponModifierSlot.Sight}
            });
            tmp.Add("m90", new[]{
                new Mod {name = "sight_m90", slot = WeaponModifierSlot.Sight}
            });

            defaultMods = tmp;
        }
    }
}
