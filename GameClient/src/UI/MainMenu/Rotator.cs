/*
 * Turns the assigned player transform about its Y axis during a drag, one degree per pixel of
 * horizontal pointer movement, in the opposite direction. Drags do nothing until SetPlayer has
 * been given a transform.
 */
using UnityEngine;
using UnityEngine.EventSystems;


namespace GameClient.UI.MainMenu
{
	public class Rotator : MonoBehaviour, IDragHandler
	{
		private Transform player;


		public void SetPlayer(Transform player)
		{
			this.player = player;
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (player)
			{
				player.Rotate(0.0f, -eventData.delta.x, 0.0f);
			}
		}
	}
}
