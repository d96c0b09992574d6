using GameClient.UI.MainMenu.Views.MatchSearching;
using UnityEngine;

namespace GameClient.UI
{
	// Changes the scale of its own game object in accordance with the position on the X-axis
	public class ScaledMapInfoObject : MapInfoObject
	{
		private RectTransform parentRectTransform;

		public ScaledMapInfoObject(MapInfoObject obj) : base(obj.RectTransform)
		{
		}

		#region Implementation of interface methods
		public override void Move(MovementDirection direction, float distance)
		{
			base.Move(direction, distance);
			// Example: 1 at the centre and 0.4 at either edge. It goes negative beyond 1.29
			// half-widths. SetParent must be called first.
			float scale = 1f - 0.6f * Mathf.Pow(2f * transform.localPosition.x / parentRectTransform.sizeDelta.x, 2f);
			transform.localScale = new Vector3(scale, scale, scale);
		}

		public override void SetParent(Transform parent)
		{
			base.SetParent(parent);
			// Cached for the scale formula, so the parent needs a RectTransform.
			parentRectTransform = parent.GetComponent<RectTransform>();
		}
		#endregion
	}
}
