/*
 * Base for loaders driven by an item name. Assigning a different ItemName stores it and calls the
 * subclass's ItemNameChanged, while an equal value is ignored. GetResourceName defaults to the raw
 * name.
 */
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
    public abstract class ItemLoader : MonoBehaviour
    {
        private string itemName;
        
        protected abstract void OnDestroy();

        protected abstract void ItemNameChanged();

        /// <summary>
        /// item name
        /// </summary>
        public string ItemName {
            get {
                return itemName;
            }
            set {
                if (itemName == value) {
                    return;
                }
                itemName = value;
                ItemNameChanged();
            }
        }
        
        protected virtual string GetResourceName() {
            return itemName;
        }
    }
}
