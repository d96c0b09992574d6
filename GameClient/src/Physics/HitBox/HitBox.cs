/*
 * Tags a game object with a mannequin type and a hit-box type. ExecuteInEditMode makes Update run
 * in the editor too, so the object is renamed after hitBoxType every frame.
 */
using UnityEngine;

using Common.Game.Physics;
using BEPUutilities;

namespace GameClient.Physics.HitBox
{
	[ExecuteInEditMode]
	[AddComponentMenu("")]
	public class HitBox : MonoBehaviour
	{
		#region implement and extend attributes

		public MannequinType mannequinType;
		public HitBoxType hitBoxType;

		#endregion

		#region implement MonoBehaviour interface

		void Update()
		{
			gameObject.name = hitBoxType.ToString();
		}

		#endregion
	}
}
