/*
 * Recycles instances of one effect prefab: the constructor pre-creates initialSize copies, Get
 * hands out the oldest idle one with its particles restarted, and Put returns one hidden and
 * inactive to the back of the list. An empty pool grows by one on Get instead of failing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameClient.Pools
{
	public class WeaponParticlesShotEffectPool
	{
		public class WeaponParticlesShotEffectItem
		{
			public WeaponParticlesShotEffectPool pool;
			public GameObject weaponShotEffectGameObject;
			public ParticleSystem[] particleSystems;
		}

		/// <summary>
		/// Counts only idle items waiting in the pool, not ones handed out.
		/// </summary>
		public int Count
		{
			get { return items.Count; }
		}

		private readonly GameObject prefab;
		private bool isFirstPerson;
		protected readonly LinkedList<WeaponParticlesShotEffectItem> items = new LinkedList<WeaponParticlesShotEffectItem>();

		public WeaponParticlesShotEffectPool(GameObject prefab, int initialSize, bool isFirstPerson)
		{
			this.prefab = prefab;
			this.isFirstPerson = isFirstPerson;
			for (var i = 0; i < initialSize; i++)
			{
				Instantiate();
			}
		}

		void Instantiate()
		{
			var objectGo = UnityEngine.Object.Instantiate(prefab);
			var particleSystems = objectGo.GetComponentsInChildren<ParticleSystem>();
			// Each new instance starts its particle systems once before Put deactivates it.
			foreach (var ps in particleSystems) ps.Play(false);

			var item = new WeaponParticlesShotEffectItem()
			{
				pool = this,
				weaponShotEffectGameObject = objectGo,
				particleSystems = particleSystems,
			};
			Put(item);
		}

		public void Put(WeaponParticlesShotEffectItem item)
		{
			// Detached from its parent so the pooled object is not destroyed or moved along with
			// what it was attached to.
			item.weaponShotEffectGameObject.transform.parent = null;
			item.weaponShotEffectGameObject.hideFlags = HideFlags.HideInHierarchy;
			item.weaponShotEffectGameObject.SetActive(false);
			items.AddLast(item);
		}

		public WeaponParticlesShotEffectItem Get()
		{
			if (items.Count == 0)
			{
				Debug.LogWarning("Pool is empty! Instantiate new object!");
				Instantiate();
			}
			var f = items.First;
			items.RemoveFirst();
			var item = f.Value;
			item.weaponShotEffectGameObject.hideFlags = HideFlags.None;
			item.weaponShotEffectGameObject.SetActive(true);
			foreach (var ps in item.particleSystems)
			{
				ps.time = 0;
				ps.Play(false);
			}
			return item;
		}
	}
}
