/*
 * Pop-up that shows a newly reached level. Show(level) plays the level-up sound, lets the base
 * Show create and bind the window, then writes the number into the text found during binding.
 */
using GameClient.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
	using GameClient.UI.MainMenu;

	public sealed class LevelUpWindow : SecondaryWindow
	{
		#region Private objects
		private Text receivedLevelText;
		#endregion

		#region Inputs implementations
		protected override void BindGameObjects()
		{
			// Получаем объекты окна
			base.BindGameObjects();
			receivedLevelText = transform.FindChildComponent<Text>("Bg/ReceivedLevelText");
		}
		#endregion

		#region Animations
		public void Show(int level)
		{
			AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.LevelUp));
			// Must run before the text is written, because it instantiates the prefab and calls
			// BindGameObjects, which sets receivedLevelText.
			Show();
			receivedLevelText.text = level.ToString();
		}
		#endregion

		#region SecondaryWindow methods implementation
		// Зарузка необходимых данных
		protected override Transform DownloadPrefab()
		{
			// Загружаем объект окна 
			return UnityEngine.Resources.Load<Transform>("Prefabs/UI/LevelUpWindow");
		}
		#endregion
	}
}
