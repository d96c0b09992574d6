/*
 * Draws a waypoint as an orange 2-unit-tall box with a ground arrow showing its facing.
 */
using UnityEngine;

namespace GameClient.Map
{
	public class WayPoint : MonoBehaviour
	{
		public readonly Color waypointColorWalk = new Color(0.9f, 0.4f, 0f, 0.6f);

		void OnDrawGizmos()
		{
			var defColor = new Color(1f, 1f, 1f, 0.4f);
			Color edgeColor = new Color(1f, 1f, 1f, 1f);
			Color waypointColor = waypointColorWalk;
			edgeColor = waypointColorWalk;
			var oldMatrix = Gizmos.matrix;
			// Unit scale keeps the box 1×2×1 whatever the object's scale; the arrow lines use
			// TransformPoint and do scale.
			Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, 1f));
			Gizmos.color = waypointColor;
			Gizmos.DrawCube(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
			Gizmos.color = edgeColor;
			Gizmos.DrawWireCube(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
			Gizmos.matrix = oldMatrix;
			// Arrow points along local +z, with its tip at z 1.5.
			Gizmos.DrawLine(transform.TransformPoint(0f, 0f, -0.5f), transform.TransformPoint(0f, 0f, 1.5f));
			Gizmos.DrawLine(transform.TransformPoint(0f, 0f, 1.5f), transform.TransformPoint(-0.75f, 0f, 0.75f));
			Gizmos.DrawLine(transform.TransformPoint(0f, 0f, 1.5f), transform.TransformPoint(0.75f, 0f, 0.75f));
		}
	}
}
