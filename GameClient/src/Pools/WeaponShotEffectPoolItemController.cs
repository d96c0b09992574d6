/*
 * Times one pooled shot effect by unscaled time: Init or Play sets a deadline, and when it passes
 * a looping effect is only deactivated for reuse by Play, while a one-shot effect returns to its
 * pool and this component removes itself.
 */
using UnityEngine;

namespace GameClient.Pools
{
	public class WeaponShotEffectPoolItemController : MonoBehaviour
	{
		public bool Loop { get; private set; } = false;
		private WeaponParticlesShotEffectPool.WeaponParticlesShotEffectItem poolItem;
		private float time = 0f;

		public void Init(WeaponParticlesShotEffectPool.WeaponParticlesShotEffectItem item, float destroyTime)
		{
			Loop = System.Array.Exists(item.particleSystems, ps => ps.main.loop);
			poolItem = item;
			time = Time.unscaledTime + destroyTime;
		}

		void Update()
		{
			if (time <= Time.unscaledTime)
			{
				if (Loop)
				{
					gameObject.SetActive(false);
				}
				else
				{
					poolItem.pool.Put(poolItem);
					Destroy(this);
				}
			}
		}

		public void Play(float destroyTime)
		{
			gameObject.SetActive(true);
			time = Time.unscaledTime + destroyTime;
			foreach (var ps in poolItem.particleSystems)
			{
				ps.Play(false);
			}
		}
	}
}
