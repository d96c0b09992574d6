/*
 * Receives the end-of-clip animation events that AnimationObjectConcealer adds by method name, and
 * relays them to the onShownUp and onHiddenDown events that its listener methods subscribe to.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
	public class AnimatedConcealerFinalizer : MonoBehaviour
	{
		#region inner

		public Button.ButtonClickedEvent onShownUp = new Button.ButtonClickedEvent();
		public Button.ButtonClickedEvent onHiddenDown = new Button.ButtonClickedEvent();

		#endregion

		//Methods to call from animation itself
		#region animation control 

		protected virtual void FinalizeShowAnimation()
		{
			onShownUp.Invoke ();
		}

		protected virtual void FinalizeHideAnimation()
		{
			onHiddenDown.Invoke ();
		}

		#endregion
	}
}
