/*
 * Single root object of the main menu. It builds the model, controller and view, connects them in
 * Start, and passes Unity's per-frame Update to every registered observer. A second instance
 * removes its own component in Awake. The static Instance is cleared when the owning instance is
 * destroyed.
 */
using GameClient.UI.MainMenu.Views;
using GameClient.Network;
using UnityEngine;

namespace GameClient.UI.MainMenu
{
    public class MainMenuApplication : ObservableMonoBehaviour<IUpdatable>
    {
        public static MainMenuApplication Instance;

        [HideInInspector] public MainMenuModel Model;
        [HideInInspector] public MainMenuView View;
        [HideInInspector] public MainMenuController Controller;
        public bool Started { get; private set; }
        public CommonFunctions CommonFunctions { get; private set; }

        void Awake()
        {
            if (Instance != null)
            {
                Destroy(this);
                return;
            }

            // Instance, the model, the controller and the view all exist from Awake onward.
            // References between them are set up only in Start, after the scene's objects have
            // woken, so the controller and view can rely on them.
            CommonFunctions = new CommonFunctions();
            Instance = this;

            ItemsManager.Instance.Reload();
            InitElements();
            MainMenuSoundNames.LoadSounds();
        }

        void Start()
        {
            InitReferences();

            Controller.OnApplicationStart();
            Started = true;
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        void InitElements()
        {
            Model = new MainMenuModel();

            Controller = new MainMenuController();
            View = GetComponent<MainMenuView>();
        }

        private void InitReferences()
        {
            Controller.InitReferences();
            View.InitReferences();
        }

        protected override void Notify()
        {
            for (int i = 0; i < observers.Count; ++i)
                observers[i].Update();
        }

        void Update()
        {
            Notify();
        }
    }
}
