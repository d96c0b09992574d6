/*
 * Base for clothes loaders: a subclass fills Clothes and calls ClothesCreated or ClothesDestroyed,
 * and each of these raises its event with this loader, but only when something has subscribed.
 */
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
	public abstract class ClothesLoader : ItemLoader
	{
		public delegate void ClothesChange(ClothesLoader clothesLoader);

		public event ClothesChange OnClothesCreated;
		public event ClothesChange OnClothesDestroyed;
		
		public GameObject[] Clothes { get; protected set; }
		
		protected override void OnDestroy()
		{
			// Dropping all subscribers on destroy means the loader no longer holds references to
			// its listeners.
			OnClothesCreated = null;
			OnClothesDestroyed = null;
		}

		protected void ClothesCreated()
		{
			if (OnClothesCreated != null)
			{
				OnClothesCreated(this);
			}
		}

		protected void ClothesDestroyed()
		{
			if (OnClothesDestroyed != null)
			{
				OnClothesDestroyed(this);
			}
		}
	}
}
