/*
 * Draws a spawn point as a 2-unit box with a ground arrow, colored by the team of the SpawnZone
 * that last claimed it. SpawnZone sets parentSpawnZone during its own gizmo pass; this method
 * reads the link and then clears it, so an unclaimed point shows magenta.
 */
using UnityEngine;

namespace GameClient.Map
{
	public class SpawnPoint : MonoBehaviour 
	{
	    public readonly Color errorSphereColor = new Color(1f, 0f, 1f, 0.4f);
	    public readonly Color errorLineColor = Color.magenta;

	    public SpawnZone parentSpawnZone;

	    void OnDrawGizmos()
	    {
	        var defColor = new Color(1f, 1f, 1f, 0.4f);
	        var defEdgeColor = new Color(1f, 1f, 1f, 1f);
	        Color sphereColor = defColor;
	        Color lineColor = defEdgeColor;
	        if (parentSpawnZone != null)
	        {
	            // Team 1 uses the zone's red colors and team 2 its blue ones; any other value
	            // keeps white.
	            switch (parentSpawnZone.startTeam)
	            {
	                case 1uL:
	                    sphereColor = parentSpawnZone.firstTeamSphereColor;
	                    lineColor = parentSpawnZone.firstTeamLineColor;
	                    break;

	                case 2uL:
	                    sphereColor = parentSpawnZone.secondTeamSphereColor;
	                    lineColor = parentSpawnZone.secondTeamLineColor;
	                    break;

	            }
	        }
	        else
	        {
	            sphereColor = errorSphereColor;
	            lineColor = errorLineColor;
	        }
	        var oldMatrix = Gizmos.matrix;
	        // Unit scale keeps the box 1×2×1 whatever the object's scale, while the TransformPoint
	        // arrow below does scale.
	        Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, 1f));
	        Gizmos.color = sphereColor;
	        Gizmos.DrawCube(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
	        Gizmos.color = lineColor;
	        Gizmos.DrawWireCube(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
	        Gizmos.matrix = oldMatrix;
	        // Arrow along local +z on the ground: shaft from z -0.5 to 1.5, heads back to x ±0.75
	        // at z 0.75.
	        Gizmos.DrawLine(transform.TransformPoint(0f, 0f, -0.5f), transform.TransformPoint(0f, 0f, 1.5f));
	        Gizmos.DrawLine(transform.TransformPoint(0f, 0f, 1.5f), transform.TransformPoint(-0.75f, 0f, 0.75f));
	        Gizmos.DrawLine(transform.TransformPoint(0f, 0f, 1.5f), transform.TransformPoint(0.75f, 0f, 0.75f));
	        parentSpawnZone = null;
	    }
	}
}
