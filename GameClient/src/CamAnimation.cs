/*
 * Holds inspector-assigned arrays of clip types and animation clips; no logic.
 */
using UnityEngine;

namespace GameClient
{
	public class CamAnimation : MonoBehaviour
	{
		public enum ClipType
		{
			Clip0,
		};

		public ClipType[] animationTypes;
		public AnimationClip[] animationClips;
	}
}
