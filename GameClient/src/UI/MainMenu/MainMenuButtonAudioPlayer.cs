/*
 * Plays main menu button sounds chosen by the type field. Close and Buy map to their own sounds,
 * while Default and any undefined value cast into the enum fall back to the button click.
 */
using GameClient.Audio;
using UnityEngine;

namespace GameClient.UI.MainMenu
{
	public class MainMenuButtonAudioPlayer : ButtonAudioPlayer
	{
		protected override string SoundName
		{
			get
			{
				switch (type)
				{
					case Type.Default:
						return MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick);
					case Type.Close:
						return MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.close);
					case Type.Buy:
						return MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buy);
					default:
						return MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick);
				}
			}
		}

		public enum Type
		{
			Default = 1,
			Close = 2,
			Buy = 3
		}

		public Type type = Type.Default;
	}
}
