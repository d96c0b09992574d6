using UnityEngine;

namespace GameClient.AnimationBehavior
{
	/// <summary>
	/// Sits on the prefab of a hands item animation: the clip and the name of the bone it
	/// animates from.
	/// </summary>
	public class AnimationClipContainer : MonoBehaviour
	{
		public AnimationClip animation;
		public string rootBoneName;
	}
}
