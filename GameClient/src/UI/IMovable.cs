/*
 * Movement contract for UI elements: shift a distance in one of four directions or move to a
 * position in world or local space, and query pivot, size and bounds.
 */
using UnityEngine;

namespace GameClient.UI
{
    public enum MovementDirection
    {
        Up,
        Down,
        Left,
        Right
    }

    public interface IMovable
    {
        void Move(MovementDirection direction, float distance);
        void Move(Vector3 newPosition, bool inWorldPosition);
        void SetParent(Transform parent);

        Vector2 GetPivot();
        Vector2 GetSize();
        Vector2 GetMinPosition();
        Vector2 GetMaxPosition();
        Vector3 GetPosition(bool inWorldPosition = false);
    }

}
