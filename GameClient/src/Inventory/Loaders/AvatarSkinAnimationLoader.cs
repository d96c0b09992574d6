/*
 * Gives an avatar's skin a TeamEffectCondition on each of its colliders and keeps those conditions
 * pointed at the current avatar description. The base loader calls SkinInstanceCreated after it
 * builds a skin, which stamps new conditions with the current description. SetAvatar pushes a
 * changed description to every condition added so far.
 */
using UnityEngine;
using GameClient.Player;
using System.Collections.Generic;

namespace GameClient.Inventory.Loaders
{
	public class AvatarSkinAnimationLoader : SkinAnimationLoader
	{
		private AvatarDescription avatarDescription;
		List<TeamEffectCondition> teamEffectConditions = new List<TeamEffectCondition>();

		public void SetAvatar(AvatarDescription avatarDesc)
		{
			// Passing the same reference again returns early, so the conditions are not rewritten.
			if (avatarDesc == avatarDescription)
			{
				return;
			}

			avatarDescription = avatarDesc;

			foreach (TeamEffectCondition tec in teamEffectConditions)
			{
				tec.avatarDescription = avatarDesc;
			}
		}

		protected override void SkinInstanceCreated()
		{
			foreach (Collider c in skinInstance.GetComponentsInChildren<Collider>())
			{
				var tec = c.gameObject.AddComponent<TeamEffectCondition>();
				tec.avatarDescription = avatarDescription;
				teamEffectConditions.Add(tec);
			}
		}
	}
}
