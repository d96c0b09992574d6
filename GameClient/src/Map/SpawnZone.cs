/*
 * Draws a team spawn zone as a sphere around its position and claims each SpawnPoint inside it,
 * drawing a yellow line to that point and setting its parentSpawnZone so the point colors itself
 * by this zone's team.
 */
using UnityEngine;

namespace GameClient.Map
{
	public class SpawnZone : MonoBehaviour 
	{
	    public readonly Color firstTeamSphereColor = new Color(1f, 0f, 0f, 0.4f);
	    public readonly Color firstTeamLineColor = Color.red;
	    public readonly Color secondTeamSphereColor = new Color(0f, 0f, 1f, 0.4f);
	    public readonly Color secondTeamLineColor = Color.blue;
	    private readonly Color lineToSpawnPointColor = Color.yellow;

	    public ulong startTeam;

	    void OnDrawGizmos()
	    {
	        // Radius is the product of all three scale axes: scale (2, 3, 1) gives 6.
	        var maxDistance = transform.lossyScale.x * transform.lossyScale.y * transform.lossyScale.z;
	        Color sphereColor = new Color(1f, 1f, 1f, 0.4f);
	        Color lineColor = new Color(1f, 1f, 1f, 1f);
	        switch (startTeam)
	        {
	            case 1uL:
	                sphereColor = firstTeamSphereColor;
	                lineColor = firstTeamLineColor;
	                break;

	            case 2uL:
	                sphereColor = secondTeamSphereColor;
	                lineColor = secondTeamLineColor;
	                break;

	        }
	        Gizmos.color = sphereColor;
	        Gizmos.DrawSphere(transform.position, maxDistance);
	        Gizmos.color = lineColor;
	        Gizmos.DrawWireSphere(transform.position, maxDistance);
	        Gizmos.color = lineToSpawnPointColor;
	        // Searches the whole scene on every gizmo draw; where zones overlap, the last one to
	        // draw before the point keeps it.
	        foreach (SpawnPoint current in FindObjectsOfType<SpawnPoint>()) {
	            if (Vector3.Distance(transform.position, current.transform.position) <= maxDistance)
	            {
	                current.parentSpawnZone = this;
	                Gizmos.DrawLine(transform.position, current.transform.position);
	            }
	        }
	    }
	}
}
