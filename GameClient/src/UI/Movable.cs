/*
 * Base for UI items moved by a mover. It wraps one RectTransform, answers position, bounds, pivot
 * and size queries from it, and routes a direction-and-distance move to one of four abstract steps
 * that subclasses supply.
 */
using UnityEngine;

namespace GameClient.UI
{
	// Implements the IMovable interface
	public abstract class Movable : IMovable
	{
		protected RectTransform transform;

		public abstract void Move(Vector3 newPosition, bool inWorldPosition);

		protected abstract void MoveUp(float distance);

		protected abstract void MoveDown(float distance);

		protected abstract void MoveLeft(float distance);

		protected abstract void MoveRight(float distance);

		public Movable(RectTransform objTransform)
		{
			transform = objTransform;
		}

		#region Implementation of interface methods
		public Vector3 GetPosition(bool inWorldPosition = false)
		{
			if (inWorldPosition)
			{
				return transform.position;
			}
			else
			{
				return transform.localPosition;
			}
		}

		public Vector2 GetMinPosition()
		{
			// The rect is relative to the pivot, so position plus min gives the left and bottom
			// edges. Example: width 100 with pivot 0.5 gives min.x -50 and max.x 50.
			return transform.rect.min;
		}

		public Vector2 GetMaxPosition()
		{
			return transform.rect.max;
		}

		public Vector2 GetPivot()
		{
			return transform.pivot;
		}

		public Vector2 GetSize()
		{
			// sizeDelta matches the rect size only when the anchors meet at one point.
			return transform.sizeDelta;
		}

		public virtual void Move(MovementDirection direction, float distance)
		{
			switch (direction)
			{
				case MovementDirection.Up:
					MoveUp(distance);
					break;
				case MovementDirection.Down:
					MoveDown(distance);
					break;
				case MovementDirection.Left:
					MoveLeft(distance);
					break;
				case MovementDirection.Right:
					MoveRight(distance);
					break;
				// Any other direction value is ignored.
				default:
					break;
			}
		}

		public virtual void SetParent(Transform parent)
		{
			// Passing false keeps the local values, so the item is laid out in the new parent's
			// space.
			transform.SetParent(parent, false);
		}
		#endregion
	}
}
