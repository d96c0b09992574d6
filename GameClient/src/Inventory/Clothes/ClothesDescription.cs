/*
 * Holds one clothing entry's model name, empty by default, and ExtraTypes listing itself.
 */
using System;

namespace GameClient.Inventory.Clothes
{
    public class ClothesDescription
    {
        public static readonly Type[] ExtraTypes = new Type[] { typeof(ClothesDescription) };

        public string clothesModel = "";
    }
}
