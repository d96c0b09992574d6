/*
 * Builds and owns the main menu UI. On Awake it instantiates the panel prefabs under its own
 * transform, creates the plain-class views, and caches the animator, the 3D model view and the
 * localized time suffixes. It then acts as the mediator: colleague views call Send, and a fixed
 * routing table forwards each message to the views that depend on it. Update watches the lobby
 * every frame, holding a lock window while a match-info request is pending and asking once to
 * rejoin a match the player is still in. InitReferences must run after Awake, because the panels
 * it touches are created there.
 */
using System;
using UnityEngine;
using GameClient.Network;
using UnityEngine.UI;
using GameClient.UI.MainMenu.Views;
using GameClient.UI.MainMenu.Models;
using GameClient.UI.MainMenu.Views.Arsenal;
using GameClient.Audio;
using GameClient.Analytics;
using GameClient.UI.MainMenu.Views.MatchSearching;
using GameClient.UI.MainMenu.Views.MatchResults;

namespace GameClient.UI.MainMenu.Views
{
    public abstract class MainMenuView : MonoBehaviour, IMediator<MainMenuInfo>
    {
        #region Fields

		const string BASE_PREFABS_PATH = "Prefabs/UI/MainMenu/BasePrefabs/";
        /// <summary>
        /// Overwritten in BindGameObjects with the container component on this same GameObject, so
        /// any value assigned before Awake is replaced.
        /// </summary>
        public MainMenuPrefabsContainer PrefabsContainer;

        private MainMenuController controller;

        //Panels
		protected EquipmentPreviewView equipmentPreviewView;
		private BankView bankView;
        private TopPanelView topPanelView;
		protected UserInfoView userInfoView;
		private SettingsPanelView settingsPanelView;
        private LockWindowView lockView;
		private MessagesPanelView messagesPanelView;
	    private PremiumPanelView premiumPanelView;
	    private RewardPanelView rewardPanelView;
        protected MatchResultsView matchResultsView;
		private MatchSearchingScreen matchSearchingView;
		private ArsenalNew arsenalNewView;
        protected ToBattleButtonView toBattleButtonView;

        /// <summary>
        /// Set once the rejoin request has been sent, so Update sends it at most once for the life
        /// of this view.
        /// </summary>
        private bool isReconnectMessageCreated = false;
        /// <summary>
        /// Set the first time Update releases the match-info lock window, so later frames skip the
        /// Disable call.
        /// </summary>
        private bool lockAfterMatchInfoSearchingDisabled = false;
        private Animator animator;

        private string secondsLocalizedText;
        private string minutesLocalizedText;
        private string hoursLocalizedText;
        private string daysLocalizedText;

        #endregion
        #region Properties

        public EquipmentPreviewView EquipmentPreviewView { get { return equipmentPreviewView; } }
        public BankView BankView { get { return bankView; } }
		public TopPanelView TopPanelView { get { return topPanelView; } }
		public UserInfoView UserInfoView { get { return userInfoView; } }
		public SettingsPanelView SettingsPanelView { get { return settingsPanelView; } }
        public LockWindowView LockView { get { return lockView; } }
        public MessagesPanelView MessagesPanelView { get { return messagesPanelView; } }
        protected AnimationEffectsManager effectsManager { get; set; }
        public AnimationEffectsManager EffectsManager { get { return effectsManager; } }
        public PlayerModel3DView PlayerModel3DView { get; protected set; }
        public PremiumPanelView PremiumPanelView { get { return premiumPanelView; } }
        public RewardPanelView RewardPanelView { get { return rewardPanelView; } }
        public MatchResultsView MatchResultsView { get { return matchResultsView; } }
		public MatchSearchingScreen MatchSearchingView { get { return matchSearchingView; } }
		public ArsenalNew ArsenalNewView { get { return arsenalNewView; } }
        #endregion
        #region Methods

        /// <summary>
        /// Second setup phase: the three panels are created in BindGameObjects during Awake, so
        /// calling this earlier would dereference null fields. The application singleton must
        /// already hold its controller.
        /// </summary>
        public void InitReferences()
        {
            LockView.InitReferences();
            TopPanelView.InitReferences();
            MessagesPanelView.InitReferences();

            controller = MainMenuApplication.Instance.Controller;
        }

        public void SetAllPanelsDisabled()
        {
            // Each animator parameter is set to false by name. This relies on the panel states
            // being driven by bool parameters, and it turns every panel state off at once.
            foreach (var para in animator.parameters)
            {
                animator.SetBool(para.name, false);
            }
        }

        /// <summary>
        /// Shows the two largest units, starting from the largest nonzero one, each padded to two
        /// digits and followed by its localized suffix. Example: 1 day 5 hours 30 minutes gives
        /// "01" + days + " 05" + hours. 90 seconds has zero days and zero hours, so it gives "01" +
        /// minutes + " 30" + seconds. Smaller units are dropped, not rounded.
        /// </summary>
        public string TimeSpanToString(TimeSpan timeSpan)
        {
            if (timeSpan.Days > 0)
            {
                return string.Format("{0:00}{2} {1:00}{3}", timeSpan.Days, timeSpan.Hours, daysLocalizedText, hoursLocalizedText);
            }

            else if (timeSpan.Hours > 0)
            {
                return string.Format("{0:00}{2} {1:00}{3}", timeSpan.Hours, timeSpan.Minutes, hoursLocalizedText, minutesLocalizedText);
            }

            else
            {
                return string.Format("{0:00}{2} {1:00}{3}", timeSpan.Minutes, timeSpan.Seconds, minutesLocalizedText, secondsLocalizedText);
            }
        }

		/// <summary>
		/// The sender is matched by reference against each colleague field, and the message goes to
		/// the views that depend on it. A sender that matches none is ignored, and no branch hands
		/// a message back to its own sender. Subclasses call this base first and then add branches
		/// for their own panels.
		/// </summary>
		public virtual void Send(MainMenuInfo info, IColleague<MainMenuInfo> colleague)
		{
			if (colleague == arsenalNewView)
			{
				equipmentPreviewView.Notify(info);
				toBattleButtonView.Notify(info);
			}
			else if (colleague == equipmentPreviewView)
			{
				arsenalNewView.Notify(info);
			}
			else if (colleague == bankView)
			{
				arsenalNewView.Notify(info);
				equipmentPreviewView.Notify(info);
				toBattleButtonView.Notify(info);
				// The base BindGameObjects does not assign userInfoView; the mobile subclass binds
				// it.
				userInfoView.Notify(info);
			}
			else if (colleague == toBattleButtonView)
			{
				matchSearchingView.Notify(info);
			}
			else if (colleague == matchResultsView)
			{
				equipmentPreviewView.Notify(info);
				toBattleButtonView.Notify(info);
			}
			else if (colleague == matchSearchingView)
			{
				arsenalNewView.Notify(info);
				equipmentPreviewView.Notify(info);
				bankView.Notify(info);
				toBattleButtonView.Notify(info);
			}
			else if (colleague == userInfoView)
			{
				arsenalNewView.Notify(info);
				EquipmentPreviewView.Notify(info);
				toBattleButtonView.Notify(info);
				bankView.Notify(info);
			}
		}
        #endregion
        #region UnityMethods

		private void Awake()
		{
            // Order matters: BindGameObjects assigns PlayerModel3DView and the animator that the
            // next two lines use.
            BindGameObjects();
            PlayerModel3DView.Init();
            animator.Rebind();
            GetLocalizedTexts();
		}

        private void GetLocalizedTexts()
        {
            secondsLocalizedText = LocalizationManager.instance.GetLocalizedValue("SecondsShort");
            minutesLocalizedText = LocalizationManager.instance.GetLocalizedValue("MinutesShort");
            hoursLocalizedText = LocalizationManager.instance.GetLocalizedValue("HoursShort");
            daysLocalizedText = LocalizationManager.instance.GetLocalizedValue("DaysShort");
        }

        /// <summary>
        /// Panels are instantiated from the container in a fixed order. Later uGUI siblings draw
        /// over earlier ones, so the lock window and the messages panel sit above the panels added
        /// before them. Mediators are set last, once every colleague exists.
        /// </summary>
        protected virtual void BindGameObjects()
        {
			PrefabsContainer = GetComponent<MainMenuPrefabsContainer>();

            //Model 3D Loader
            AddObject(PrefabsContainer.PlayerModelPreloader);

            //Arsenal
            arsenalNewView = new ArsenalNew(AddObject(PrefabsContainer.arsenalNew).transform, this);
			arsenalNewView.Init();

			//Premium panel
			AddObject<PremiumPanelView>(PrefabsContainer.PremiumPanelView, out premiumPanelView);

            bankView = new BankView(this);

            //TopPanel
            AddObject(PrefabsContainer.TopPanelView, out topPanelView);

            //SettingsPanel
            AddObject(PrefabsContainer.SettingsPanelView, out settingsPanelView);

            //RewardPanel
            AddObject(PrefabsContainer.RewardPanelView, out rewardPanelView);

            //MatchResultsView
            AddObject(PrefabsContainer.MatchResultsView, out matchResultsView);

            //MatchSearching Screen
			AddObject<MatchSearchingScreen>(PrefabsContainer.MatchSearchingView, out matchSearchingView);

            //Version
            AddObject(PrefabsContainer.VersionPanel);

            //LockWindow
            AddObject(PrefabsContainer.LockView, out lockView);

            //MessagesPanel
            AddObject(PrefabsContainer.MessagesPanelView, out messagesPanelView);

            // These are plain classes that take this view as their mediator; both are shown
            // straight away.
            equipmentPreviewView = new EquipmentPreviewView(this);
            equipmentPreviewView.Show();

            //ToBattleButtonView
            toBattleButtonView = new ToBattleButtonView(this);
            toBattleButtonView.Show();

            //Model3D
            PlayerModel3DView = GetComponent<PlayerModel3DView>();

            animator = GetComponent<Animator>();
            // The effects manager gets its own child GameObject, created with the component
            // already attached.
            GameObject effectsManagerGameObject = new GameObject("EffectsManager", new [] { typeof(AnimationEffectsManager) });
            effectsManager = effectsManagerGameObject.GetComponent<AnimationEffectsManager>();
            effectsManager.transform.SetParent(this.transform, false);

            //Set mediators
            matchResultsView.SetMediator(this);
            matchSearchingView.SetMediator(this);
        }

        #endregion

        /// <summary>
        /// Names the clone after the prefab with a trailing "*" instead of Unity's default clone
        /// suffix. It parents the clone with worldPositionStays set to false, so the prefab's local
        /// layout is kept, and returns the clone's transform.
        /// </summary>
        protected Transform AddObject(GameObject gameObject)
        {
            GameObject newTransform = Instantiate(gameObject);
            newTransform.name = gameObject.name + "*";
            
            newTransform.transform.SetParent(this.transform, false);
            return newTransform.transform;
        }

		/// <summary>
		/// The component is read from the clone's root object, so T must sit on the prefab's root.
		/// A null prefab or a missing component is reported through the log.
		/// </summary>
		protected void AddObject<T>(T prefab, out T componentToInit) where T : MonoBehaviour
		{
			if(prefab == null)
			{
				Debug.LogError("prefab == null");
			}
			Transform transform = AddObject(prefab.gameObject);
			componentToInit = transform.GetComponent<T>();
            if (componentToInit == null)
            {
                print("componentToInit == null");
            }
		}

        /// <summary>
        /// While a match-info request is outstanding, the lock window is re-enabled each frame and
        /// the rest is skipped, so no rejoin starts before the match state is known. After that the
        /// lock is released once, and if the lobby reports the player is in a match, a single
        /// to-battle request is sent.
        /// </summary>
        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                MainMenuApplication.Instance.CommonFunctions.SwitchQuitQuestion();
            }

            if (LobbyNet.instance.UncompletedCurrentMatchInfoRequest)
            {
                LockView.Enable(LocalizationManager.instance.GetLocalizedValue("MatchInfoRequesting"), 0.5f);
                return;
            }

            else if (!lockAfterMatchInfoSearchingDisabled)
            {
                lockView.Disable();
                lockAfterMatchInfoSearchingDisabled = true;
            }

            if (LobbyNet.instance.InMatch && !isReconnectMessageCreated)
            {
                isReconnectMessageCreated = true;
                LobbyNet.instance.SendToBattleRequest("");
            }
        }
    }
}
