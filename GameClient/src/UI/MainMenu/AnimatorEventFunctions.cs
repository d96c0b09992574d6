/*
 * Public methods on an object that must have an Animator: they enable or disable the main menu
 * lock view, or switch that Animator off. Awake caches the Animator for the last of these.
 */
using UnityEngine;

namespace GameClient.UI.MainMenu
{
	[RequireComponent(typeof(Animator))]
	public class AnimatorEventFunctions : MonoBehaviour
	{
		private Animator animator;

		private void Awake()
		{
			animator = GetComponent<Animator>();
		}

		public void PlaySound(MainMenuSoundNames.SoundType type)
		{
		}

		public void EnableLock()
		{
			MainMenuApplication.Instance.View.LockView.Enable();
		}

		public void DisableLock()
		{
			MainMenuApplication.Instance.View.LockView.Disable();
		}

		public void SetAnimatorDisabled()
		{
			animator.enabled = false;
		}
	}
}
