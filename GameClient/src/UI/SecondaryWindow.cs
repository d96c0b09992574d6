using System;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
	using GameClient.UI.MainMenu;

	public abstract class SecondaryWindow : HierarchicalObject, IObjectConcealer
	{
		#region Private objects
		protected Transform prefab;
		private Animation anim;
		private Button okButton;
		private SelectableItemHandler backButton;
		private Image backButtonImage;
		private CanvasGroup canvasGroup;
		#endregion

		public SecondaryWindow()
		{
			// Runs the abstract loader from the base constructor, so derived fields are not
			// initialised yet when it is called.
			prefab = DownloadPrefab();
		}

		#region Inputs
		protected abstract Transform DownloadPrefab();

		public Action onOkButtonClick
		{
			get;
			set;
		}

		/// <summary>
		/// Shows whether the window is open on the screen
		/// </summary>
		public bool IsVisible
		{
			get
			{
				// True while an instance exists.
				return transform != null;
			}
		}

		// Обрабатывает объект после инициализации
		protected virtual void BindGameObjects()
		{
			// Получаем объекты окна
			canvasGroup = transform.FindChildComponent<CanvasGroup>("Bg");
			anim = transform.FindChildComponent<Animation>("Bg");
			okButton = transform.FindChildComponent<Button>("Bg/GetRewardButton");
			backButton = transform.GetComponent<SelectableItemHandler>();
			backButtonImage = transform.GetComponent<Image>();

			// The window starts hidden and without input; the show animation is expected to reveal
			// it.
			backButtonImage.enabled = false;
			// Выключаем холст (что бы не отображался на экран) 
			canvasGroup.alpha = 0;
			canvasGroup.blocksRaycasts = false;
			backButton.enabled = false;
		}
		#endregion

		#region Animations
		// Воспроизводит проявление окна
		public void Show()
		{
			// Every call creates a new instance and rebinds all references.
			Instantiate();
			backButton.enabled = true;
			anim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow);
			backButtonImage.enabled = true;
		}

		// Воспроизводит скрытие окна
		public void Hide()
		{
			backButton.enabled = false;
			anim.PlayQueued(CommonAnimations.HideCanvasGroupScale.ToString(), QueueMode.PlayNow);
			backButtonImage.enabled = false;
			// The instance is destroyed once the hide animation has finished playing.
			Destroy(anim[CommonAnimations.HideCanvasGroupScale.ToString()].length);
		}
		#endregion

		// Создает объект второстепенного окна
		private void Instantiate()
		{
			// Создаем экземпляр окна на прокрутке
			transform = UnityEngine.Object.Instantiate(prefab) as Transform;
			// Присваиваем родителя и вносим экземпляр в иерархию
			transform.SetParent(parent, false);
			// Обрабатываем загруженный объект
			BindGameObjects();
			SetButtonsCallbacks();
		}
		protected void SetButtonsCallbacks()
		{
			// Добавляем обработчик заверщающего действия для кнопки ОК 
			okButton.onClick.AddListener(() =>
			{
				Hide();
				if (onOkButtonClick != null)
				{
					onOkButtonClick();
				}
			});

			// A pointer down on the backdrop behaves like pressing OK, so it hides the window and
			// runs onOkButtonClick.
			backButton.OnPointerDownCallback = okButton.onClick.Invoke;
		}
	}
}
