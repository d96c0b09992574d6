/*
 * Plays the main menu sound chosen by soundType when its selectable item is pressed, looking up
 * the name at each press.
 */
using GameClient.Audio;
using UnityEngine;

namespace GameClient.UI.MainMenu
{
	public class MainMenuSelectableItemAudioPlayer : SelectableItemAudioPlayer
	{
		public MainMenuSoundNames.SoundType soundType;

		protected override string SoundName
		{
			get { return MainMenuSoundNames.GetSoundName(soundType); }
		}
	}
}
