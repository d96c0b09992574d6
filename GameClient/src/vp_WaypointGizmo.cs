using UnityEngine;

/////////////////////////////////////////////////////////////////////////////////
// file:	Scripts/Other/vp_WaypointGizmo.cs
// desc:	helper class that draws gizos in various shapes and colors
// note:	the component is attached automatically to all nodes added to a
//			'vp_WaypointManager'
/////////////////////////////////////////////////////////////////////////////////

public class vp_WaypointGizmo : MonoBehaviour {

	/// <summary>
	/// Both colours are translucent, so the node's geometry stays visible through the cube.
	/// </summary>
	protected Color m_GizmoColor = new Color(1f, 1f, 1f, .4f);
	protected Color m_SelectedGizmoColor = new Color32(160, 255, 100, 100);

	public void OnDrawGizmos() {
		// Gizmos.matrix is shared state, so it is set on every call; the unit cube at the origin
		// then takes the node's position, rotation and scale.
		Gizmos.matrix = transform.localToWorldMatrix;
		Gizmos.color = m_GizmoColor;
		Gizmos.DrawCube(Vector3.zero, Vector3.one);
		Gizmos.color = new Color(0f, 0f, 0f, 1f);
		// The black line runs along local +Z, showing which way the node faces.
		Gizmos.DrawLine(Vector3.zero, Vector3.forward);		// front marker
	}


	/// <summary>
	/// Drawn only while the node is selected, in the brighter selection colour.
	/// </summary>
	public void OnDrawGizmosSelected() {
		Gizmos.matrix = transform.localToWorldMatrix;
		Gizmos.color = m_SelectedGizmoColor;
		Gizmos.DrawCube(Vector3.zero, Vector3.one);
		Gizmos.color = new Color(0f, 0f, 0f, 1f);
		Gizmos.DrawLine(Vector3.zero, Vector3.forward);		// front marker
	}	
	
}
