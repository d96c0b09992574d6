/*
 * Shows or hides a GameObject by setting its own active flag, and each call returns early when the
 * object is already in that state. IsVisible reads activeSelf, so it can report true while an
 * inactive parent keeps the object hidden.
 */
using UnityEngine;

namespace GameClient.UI
{
	// Сделует за видимотью объекта
	public class SimpleObjectConcealer : IObjectConcealer
	{
		protected GameObject gameObject;

		public SimpleObjectConcealer(GameObject gameObject)
		{
			this.gameObject = gameObject;
		}

		#region IObjectConcealer methods implementation

		public virtual bool IsVisible
		{
			get
			{
				return gameObject.activeSelf;
			}
		}

		// Делает объект видимым 
		public virtual void Show()
		{
			if (gameObject.activeSelf)
			{
				return;
			}

			gameObject.SetActive(true);
		}

		// Скрывает объект 
		public virtual void Hide()
		{
			if (!gameObject.activeSelf)
			{
				return;
			}

			gameObject.SetActive(false);
		}
		#endregion
	}
}
