/*
 * Edit-mode helper that keeps a ladder volume upright and draws it as a translucent green box with
 * rungs; Update clamps the transform that OnDrawGizmos then measures.
 */
using UnityEngine;

namespace GameClient.Map
{
	[ExecuteInEditMode]
	public class Ladder : MonoBehaviour 
	{
	    private readonly Color ladderColor = new Color(0f, 1f, 0f, 0.4f);
	    private readonly Color lineColor = new Color(0f, 1f, 0f, 1f);

	    void Update()
	    {
	        if (Application.isPlaying)
	        {
	            enabled = false;
	            return;
	        }
	        // Keeps only the yaw, so the box stays vertical and the bottom-height math in
	        // OnDrawGizmos holds.
	        transform.rotation = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
	        transform.localScale = Vector3.Max(transform.localScale, new Vector3(0.1f, 0.1f, 0.1f));
	    }

	    void OnDrawGizmos()
	    {
	        var oldMatrix = Gizmos.matrix;
	        Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, 1f));
	        Gizmos.color = ladderColor;
	        Gizmos.DrawCube(Vector3.zero, transform.lossyScale);
	        Gizmos.color = lineColor;
	        Gizmos.DrawWireCube(Vector3.zero, transform.lossyScale);
	        Gizmos.matrix = oldMatrix;
	        // One rung per full 0.4 units of height: a height of 2 gives 5 rungs, at 0.4 through
	        // 2.0 above the bottom.
	        var rungCount = (int)(transform.lossyScale.y / 0.4f);
	        var leftDownPoint = transform.TransformPoint(-0.5f, 0f, -0.5f);
	        var rightUpPoint = transform.TransformPoint(0.5f, 0f, -0.5f);
	        // World y of the box bottom: center y minus half the height.
	        var YPointOfCenter = -transform.lossyScale.y / 2f + transform.position.y;
	        for (var i = 1; i <= rungCount; i++)
	        {
	            var rungHeight = i * 0.4f;
	            leftDownPoint.y = rungHeight + YPointOfCenter;
	            rightUpPoint.y = rungHeight + YPointOfCenter;
	            Gizmos.DrawLine(leftDownPoint, rightUpPoint);
	        }
	    }
	}
}
