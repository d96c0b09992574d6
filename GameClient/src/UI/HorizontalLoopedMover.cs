/*
 * Moves a list of UI items sideways in an endless loop inside one RectTransform workspace. Each
 * time the updater calls Update while MovementEnabled is true, Notify shifts every item by Speed
 * times the frame time. An item that has passed fully beyond the far edge is placed back next to
 * its neighbour on the other side. Adding or removing an item, or changing the minimum spacing or
 * workspace size, runs Rebuild: it recomputes spacing, resizes the workspace to fit, and lays the
 * items out from the top-left corner. List order decides which neighbour a wrapped item follows.
 */
using UnityEngine;

namespace GameClient.UI
{
	// Перемещает объекты по горизонтали в заранее заданном рабочем пространстве
	public class HorizontalLoopedMover : ObservableForMovable
	{
		/// <summary>
		/// Every added item is reparented under this transform, so all positions used here are
		/// local to it.
		/// </summary>
		private RectTransform workingSpaceTransform;

		private int observersCountBeforeRecalculation;

		private Vector2 lastRemovedObjectSize;					// Размер последнего удаленного объекта

		private float minWorkingSpaceSize;
		/// <summary>
		/// Derived value written only by RecalculateSpacing; it is never below minSpacing.
		/// </summary>
		private float spacing;									// Расстояние между объектами
		private float minSpacing;								// Минимальное расстояние между объектами
		private MovementDirection movementDirection;			// Направление движения объектов

		public HorizontalLoopedMover(RectTransform workingSpaceTransform, IObservable<IUpdatable> updater) : base(updater)
		{
			if (workingSpaceTransform == null)
			{
				// Only logged; the null is still stored.
				Debug.LogWarning("workingSpaceTransform == null! HorizontalLoopedMover will not work");
			}
			this.workingSpaceTransform = workingSpaceTransform;

			minSpacing = 0;
			minWorkingSpaceSize = 0;
			movementDirection = MovementDirection.Right;
			// Units per second, since Notify scales it by Time.deltaTime.
			Speed = 100;
		}

		// Устанавливает минимальное расстояние между перемещающимися объектами
		public void SetMinSpacing(float spacing)
		{
			if (spacing < 0)
			{
				spacing = 0;
			}

			minSpacing = spacing;
			// Rebuild lays every item out again at once, so changing the spacing snaps the items
			// back to their starting positions.
			Rebuild();
		}

		#region Properties implementation
		public override MovementDirection MovementDirection
		{
			get
			{
				return movementDirection;
			}

			set
			{
				// Up and Down are refused with a warning, and the old direction is kept, because
				// the reserve and wrap math only handles x.
				if (value == MovementDirection.Left || value == MovementDirection.Right)
				{
					movementDirection = value;
				}
				else
				{
					Debug.LogWarning("HorizontalLoopedMover can move items in the left or in the right direction only!");
				}
			}
		}
		#endregion

		// устанавливает минимальный размер рабочего пространства для объекта
		public void SetMinWorkingSpaceSize(float minSize)
		{
			// Not clamped here; the value only feeds the spacing formula in RecalculateSpacing.
			minWorkingSpaceSize = minSize;
			Rebuild();
		}

		#region Observer pattern realization
		// Подписывает объект на обновления
		public override void AddObserver(IMovable movable)
		{
			base.AddObserver(movable);
			// The item is reparented before Rebuild so that it is measured and placed in the
			// workspace's local space. It joins the end of the list.
			movable.SetParent(workingSpaceTransform);
			Rebuild();
		}

		// Отменяет подписку объекта на обновления
		public override void RemoveObserver(IMovable observer)
		{
			base.RemoveObserver(observer);
			lastRemovedObjectSize = observer.GetSize();
			// The remaining items are laid out again from the start, which closes the gap.
			Rebuild();
		}
		#endregion

		// Оповещает все перемещающиеся объекты о необходимости обновления положения
		protected override void Notify()
		{
			for (int i = 0; i < observers.Count; i++)
			{
				observers[i].GetPosition();
				float movementReserve = GetMovementReserve(i);
				// если объект уже вышел за рамки рабочего пространства, устанавливаем его положение так, чтобы он существовал
				// либо перемещаем объект
				if (!TryRevertObjectPosition(i, movementReserve))
				{
					// An item that wrapped this frame is not also moved, so it stays where the
					// wrap placed it.
					observers[i].Move(movementDirection, Time.deltaTime * Speed);
				}
			}
		}

		// Возвращает величину в пределах которой объект может переместиться в заданом направлении 
		private float GetMovementReserve(int objectIndex)
		{
			switch (movementDirection)
			{
				case MovementDirection.Left:
					// For a centred pivot, the reserve reaches zero when the item's right edge
					// reaches xMin. Example: xMin -200 and item width 100 (min.x -50) give pos.x +
					// 50 + 200, which is zero at pos.x -250.
					return -(workingSpaceTransform.rect.xMin - observers[objectIndex].GetPosition().x + observers[objectIndex].GetMinPosition().x);
				case MovementDirection.Right:
					// For a centred pivot, the reserve reaches zero when the item's left edge
					// reaches xMax. Example: xMax 200 and max.x 50 give 250 - pos.x, which is zero
					// at pos.x 250.
					return workingSpaceTransform.rect.xMax - observers[objectIndex].GetPosition().x + observers[objectIndex].GetMaxPosition().x;
				default:
					Debug.LogWarning("HorizontalLoopedMover can not move items in the " + movementDirection + " direction");
					return 0;
			}
		}

		// Если объект вышел за рамки рабочего пространства, перемещает его назад
		private bool TryRevertObjectPosition(int objectIndex, float movementReserve)
		{
			// A zero or negative reserve means the item has left the workspace and must wrap.
			if (movementReserve > 0)
			{
				return false;
			}

			switch (movementDirection)
			{
				case MovementDirection.Left:
					if (observers.Count == 1)
					{
						// The overshoot is carried to the other side so the motion stays
						// continuous. Example: a reserve of -3 puts a centred item's left edge 3
						// units left of xMax.
						observers[objectIndex].Move(new Vector3(workingSpaceTransform.rect.xMax + observers[objectIndex].GetMaxPosition().x + movementReserve,
							observers[objectIndex].GetPosition().y, 0), false);
					}
					else
					{
						// Index 0 wraps to the last item. The item's left edge is placed at the
						// previous item's right edge plus the spacing, so cyclic list order is
						// kept.
						IMovable previousObject = observers[(observers.Count + objectIndex - 1) % observers.Count];
						observers[objectIndex].Move(new Vector3(previousObject.GetPosition().x + previousObject.GetMaxPosition().x + spacing - observers[objectIndex].GetMinPosition().x,
							observers[objectIndex].GetPosition().y, 0), false);
					}
					return true;
				case MovementDirection.Right:
					if (observers.Count == 1)
					{
						// Mirror of the leftward case: the overshoot carries past xMin.
						observers[objectIndex].Move(new Vector3(workingSpaceTransform.rect.xMin + observers[objectIndex].GetMinPosition().x - movementReserve,
							observers[objectIndex].GetPosition().y, 0), false);
					}
					else
					{
						// The last item wraps to item 0. The item's right edge is placed one
						// spacing before the next item's left edge.
						IMovable nextObject = observers[(objectIndex + 1) % observers.Count];
						observers[objectIndex].Move(new Vector3(nextObject.GetPosition().x + nextObject.GetMinPosition().x - spacing - observers[objectIndex].GetMaxPosition().x,
							observers[objectIndex].GetPosition().y, 0), false);
					}
					return true;
				default:
					Debug.LogWarning("HorizontalLoopedMover can not move items in the " + movementDirection + " direction");
					return false;
			}
		}

		// Высчитывает ширину рабочего пространства по размерам объектов
		protected void CalculateWorkingSpace()
		{
			float newWidth = 0;
			for (int i = 0; i < observers.Count; i++)
			{
				newWidth += observers[i].GetSize().x;
			}
			// Example: three items 100 wide with spacing 20 give a width of 300 + 40 = 340.
			newWidth += spacing * (observers.Count - 1);
			workingSpaceTransform.sizeDelta = new Vector2(newWidth, workingSpaceTransform.sizeDelta.y);
		}

		protected void SetObjectPosition(int index)
		{
			if (index < 0 || index >= observers.Count)
			{
				Debug.LogWarning("There is not such item in the movers list!");
				return;
			}

			float xPos = 0;
			float yPos = 0;

			IMovable movable = observers[index];

			if (index == 0)
			{
				// Puts the first item's left edge on xMin and its top edge on yMax. Example: xMin
				// -170, width 100 and pivot x 0.5 give x -120.
				xPos = workingSpaceTransform.rect.xMin + movable.GetSize().x * (movable.GetPivot().x);
				yPos = workingSpaceTransform.rect.yMax - movable.GetSize().y * movable.GetPivot().y;
			}
			else
			{
				IMovable prevMovable = observers[index - 1];
				// Left edge equals the previous item's right edge plus the spacing, and the item
				// shares the previous item's y. This needs the earlier items to be placed first,
				// as ResetObjectsPosition does in index order.
				xPos = prevMovable.GetPosition().x + prevMovable.GetMaxPosition().x + spacing - movable.GetMinPosition().x;
				yPos = prevMovable.GetPosition().y;
			}

			movable.Move(new Vector3(xPos, yPos), false);
		}

		private void ResetObjectsPosition()
		{
			for (int i = 0; i < observers.Count; i++)
			{
				SetObjectPosition(i);
			}
		}

		private void RecalculateSpacing(float minWorkingSpaceSize)
		{
			if (observers.Count <= 1)
			{
				// With zero or one item there is no gap to size.
				spacing = minSpacing;
				return;
			}

			// Расчитываем максимальный ширину объекта в по значениям
			float maxObjectWidth = 0;

			float objectSizeSum = 0;
			for (int i = 0; i < observers.Count; i++)
			{
				float width = observers[i].GetSize().x;
				objectSizeSum += width;
				if (width > maxObjectWidth)
				{
					maxObjectWidth = width;
				}
			}

			// Chosen so that the full workspace width equals minWorkingSpaceSize plus twice the
			// widest item. Example: minimum 500 and widths 100, 100, 100 give (500 - 300 + 200) /
			// 2 = 200, and then 300 + 2 × 200 = 700.
			float calcSpacing = (minWorkingSpaceSize - objectSizeSum + maxObjectWidth * 2) / (observers.Count - 1);
			if (calcSpacing > minSpacing)
			{
				spacing = calcSpacing;
			}
			else
			{
				spacing = minSpacing;
			}
		}

		private void Rebuild()
		{
			// Spacing comes first because the width and the positions both use it. The width comes
			// before the positions because the first item is placed from the workspace rect.
			RecalculateSpacing(minWorkingSpaceSize);
			CalculateWorkingSpace();
			ResetObjectsPosition();
		}
	}
}
