/*
 * Applies moves straight to the RectTransform with no easing. Move with a target sets the world or
 * local position outright, and each directional step changes one local axis by the distance, with
 * up as +y and right as +x.
 */
using UnityEngine;

namespace GameClient.UI
{
	// Мгновенно перемещает объект
	public abstract class InstantlyMovable : Movable
	{
		public InstantlyMovable(RectTransform objTransform) : base(objTransform)
		{
		}

		public override void Move(Vector3 newPosition, bool inWorldPosition)
		{
			if (inWorldPosition)
			{
				transform.position = newPosition;
			}
			else
			{
				transform.localPosition = newPosition;
			}
		}

		protected override void MoveUp(float distance)
		{
			transform.localPosition += new Vector3(0, distance, 0);
		}

		protected override void MoveDown(float distance)
		{
			transform.localPosition -= new Vector3(0, distance, 0);
		}

		protected override void MoveLeft(float distance)
		{
			transform.localPosition -= new Vector3(distance, 0, 0);
		}

		protected override void MoveRight(float distance)
		{
			transform.localPosition += new Vector3(distance, 0, 0);
		}
	}
}
