/*
 * Holds the identity that every item description in the menu shares: id, name, equipment slot,
 * resource type and category. The copy constructor copies those five values from another item, and
 * the possession types use it to wrap an existing item.
 */
using GameClient.UI.MainMenu;
using Common;
using GameClient.Resources;

namespace GameClient.UI.MainMenu
{
	public class BaseItemInfo
	{
        public BaseItemInfo(BaseItemInfo item)
		{
			Id = item.Id;
			Name = item.Name;
			Slot = item.Slot;
			ResourceType = item.ResourceType;
            ItemCategory = item.ItemCategory;
        }

        public BaseItemInfo(ulong id, string name, EquipmentSlot slot, ResourceType resourceType, ItemCategory category)
        {
            Id = id;
            Name = name;
            Slot = slot;
            ResourceType = resourceType;
            ItemCategory = category;
        }

		public ulong Id { get; protected set; }
		public string Name { get; protected set; }
		public EquipmentSlot Slot { get; protected set; }
        public ResourceType ResourceType { get; protected set; }
        public ItemCategory ItemCategory { get; set; }
    }
}
