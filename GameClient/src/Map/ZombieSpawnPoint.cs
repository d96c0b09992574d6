/*
 * Marks a zombie spawn location with a green 2-unit box and facing arrow, and stores an
 * inspector-set spawnType from the Common.Game enum.
 */
using UnityEngine;
using Common.Game;

namespace GameClient.Map
{
	public class ZombieSpawnPoint : MonoBehaviour 
	{
	    public readonly Color zombieSphereColor = new Color(0f, 1f, 0f, 0.4f);
	    public readonly Color zombieLineColor = Color.green;

		/// <summary>
		/// Fully qualified because this class shares its name with the Common.Game type brought in
		/// by the using directive.
		/// </summary>
		public Common.Game.ZombieSpawnPoint.SpawnType spawnType;

	    void OnDrawGizmos()
	    {
	        var defColor = new Color(1f, 1f, 1f, 0.4f);
	        Color edgeColor = new Color(1f, 1f, 1f, 1f);
	        Color zombieSphereColor_ = zombieSphereColor;
	        edgeColor = zombieLineColor;
	        var oldMatrix = Gizmos.matrix;
	        // Box sits on the pivot, spanning 0 to 2 units up, and ignores object scale.
	        Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, 1f));
	        Gizmos.color = zombieSphereColor_;
	        Gizmos.DrawCube(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
	        Gizmos.color = edgeColor;
	        Gizmos.DrawWireCube(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
	        Gizmos.matrix = oldMatrix;
	        Gizmos.DrawLine(transform.TransformPoint(0f, 0f, -0.5f), transform.TransformPoint(0f, 0f, 1.5f));
	        Gizmos.DrawLine(transform.TransformPoint(0f, 0f, 1.5f), transform.TransformPoint(-0.75f, 0f, 0.75f));
	        Gizmos.DrawLine(transform.TransformPoint(0f, 0f, 1.5f), transform.TransformPoint(0.75f, 0f, 0.75f));
	    }
	}
}
