/*
 * Base for components that play a UI sound when the sibling SelectableItemHandler reports a press.
 * The handler added in Awake reads the subclass's SoundName at every press, so a later change to
 * it takes effect.
 */
using GameClient.Audio;
using GameClient.UI.MainMenu;
using UnityEngine;


namespace GameClient.UI
{
	[RequireComponent(typeof(SelectableItemHandler))]
	public abstract class SelectableItemAudioPlayer : MonoBehaviour
	{
		protected abstract string SoundName { get; }
		
		private void Awake()
		{
			GetComponent<SelectableItemHandler>().OnPointerPressedCallback += () =>
				AudioManager.PlayUISound(SoundName);
		}
	}
}
