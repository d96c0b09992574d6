/*
 * Boots the client as a single launcher that survives scene loads. Awake removes duplicates, loads
 * the Config resource (keeping defaults if it is missing or invalid) and starts the logger, whose
 * callback moves to version checking. Update polls a small state machine, and each handler first
 * sets Wait, so it runs once per transition. The version check compares the local Version resource
 * with Version.txt downloaded from the configured resource URL: a failed request shows a retry
 * window, a mismatch shows an update window that opens the store page, and a match moves to
 * Launch, which activates the singletons object and constructs the managers.
 */
using System;
using GameClient.Audio;
using GameClient.Managers;
using GameClient.Storage;
using GameClient.UI;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GameClient
{
    public sealed class Launcher : MonoBehaviour
    {
        /// <summary>
        /// Wait makes Update do nothing; the logger and HTTP callbacks, or the Retry button, move
        /// the state on.
        /// </summary>
        private enum State
        {
            Wait,
            ConfirmVersion,
            Launch,
        }

        /// <summary>
        /// Set by the first Launcher to wake; the static properties read through it, so they throw
        /// NullReferenceException before that Awake runs or after that launcher is destroyed.
        /// </summary>
        private static Launcher instance;

        [SerializeField]
        private GameObject singletons;
        
        private string clientVersionText              = "";
        private string contentVersionText             = "";
        private State  state                          = State.Wait;
        /// <summary>
        /// These defaults stay in use when the Config resource is missing or cannot be
        /// deserialized.
        /// </summary>
        private GameClient.Storage.Config storage                      = Config.GetDefault();
        private Transform errorMessage;

        public static Storage.Config ConfigStorage
        {
            get { return instance.storage; }
        }

        public static string ClientVersionText
        {
            get { return instance.clientVersionText; }
        }

        private void Awake()
        {
            // A second Launcher, for example one in a reloaded scene, destroys its own object so
            // only the first stays.
            if( instance != null )
            {
                Destroy(gameObject);
                return;
            }

            // Keeps the launcher alive across scene loads so ConfigStorage stays reachable.
            DontDestroyOnLoad( gameObject );

            instance = this;

            // Config must load first because InitializeLogger reads loggerControlConfigUrl from
            // it.
            LoadConfig();
            InitializeLogger();
        }

        private void Update()
        {
            switch( state )
            {
                case State.ConfirmVersion :
                LoadVersion();
                break;
                case State.Launch :
                Launch();
                break;
            }
        }
        
        private void OnDestroy()
        {
            // A duplicate destroyed in Awake also gets OnDestroy, and this check keeps it from
            // clearing the surviving instance.
            if( instance != this )
            {
                return;
            }

            instance = null;
        }

        private void LoadConfig()
        {
            LoadConfigFromResources();
        }

        private void LoadConfigFromResources()
        {
            var config = UnityEngine.Resources.Load<TextAsset>("Config");
            
            if (config == null)
                return;

            var loadedStorage = Common.Utility.DeserializeCustomObject<Config>(config.bytes, Config.ExtraTypes);
            
            if (loadedStorage != null)
            {
                Debug.Log("Loaded config file from resource folder!");
                storage = loadedStorage;
            }
            else
            {
                Debug.LogError("Error loading config file from resource folder!");
            }
        }

        private void InitializeLogger()
        {
            state = State.Wait;
            // Until ClientLogger invokes this callback, the state stays Wait and Update does
            // nothing.
            ClientLogger.Init(ConfigStorage.loggerControlConfigUrl, () => state = State.ConfirmVersion);
        }

        private void Launch()
        {
            // Set first so Launch runs only once; nothing below sets another state.
            state = State.Wait;

            // This managers are constant
            new LoginManager().googleLogin = new GoogleSignIn.GoogleLogin();

            // Activate singleton api manager
            singletons.SetActive(true);
            // Add singletons
            new Singleton();
            new GuiManager();
            new LocalizationManager();
            new GameClient.Audio.MusicBox();
            new GameClient.Audio.AudioManager();
            new AudioSourcePool();
            new MixerGroupManager();
            new AudioClipStore();
            new GameClient.Loaders.SceneLoader();
            new ItemsManager();
            new UserSettingsManager();
            new GameClient.Loaders.ResourceLoader();
            new Facebook();
        }

        private void LoadVersion()
        {
            // A window destroyed by Retry tests false through Unity's object bool operator, so
            // this only hides a window that still exists.
            if (errorMessage)
            {
                errorMessage.gameObject.SetActive(false);
            }
         
            // Set before the request goes out so Update does not start a second request while this
            // one is pending.
            state = State.Wait;
            
            // Without a Version resource clientVersionText stays empty; it cannot equal a server
            // text that starts with ANDROID, so the update window appears.
            var textAsset = UnityEngine.Resources.Load<TextAsset>("Version");
            
            if( textAsset != null)
                clientVersionText = textAsset.text;

            Debug.Log(clientVersionText);

            var versionRequest = new BestHTTP.HTTPRequest(new Uri(ConfigStorage.resourceUrl + "Version.txt"), (request, response) =>
            {
                // A null response is treated as status 0, which fails the check below.
                var statusCode = response == null ? 0 : response.StatusCode;
            
                // Because of short-circuit evaluation, contentVersionText is assigned only on
                // status 200; a body that does not start with ANDROID also counts as a failed
                // load.
                if (statusCode != 200 || !(contentVersionText = response.DataAsText).StartsWith("ANDROID"))
                {
                    Debug.Log("Could not load version file, status = " + statusCode);
                    contentVersionText = "";
                    
                    // Retry sets ConfirmVersion so the next Update calls LoadVersion again, and it
                    // destroys this window.
                    CreateErrorWindow("Network connection failed", "Не удаётся установить соединение", "Retry", "Повторить", () =>
                    {
                        state = State.ConfirmVersion;
                        Destroy(errorMessage.gameObject);
                    });
                    return;
                }

                if (contentVersionText == null)
                    contentVersionText = "";

                // string.Equals is exact and case-sensitive, so a trailing newline in only one of
                // the two texts makes them differ.
                if (!clientVersionText.Equals(contentVersionText))
                {
                    if (!errorMessage)
                        errorMessage = MainCanvas.Canvas.transform.Find("LaunchError*");

                    // This window has no retry; its only action opens the store page, so the state
                    // stays Wait and the launch does not go ahead.
                    CreateErrorWindow("Game update required", "Необходимо обновить игру", "Update", "Обновить", ()=>
                    {
                        Application.OpenURL("market://details?id=com.Dalrevik.Deathpool");
                    });
                    return;
                }

                // Reached only when the versions match; the next Update then runs Launch.
                state = State.Launch;
            });

            // The request runs asynchronously, and the callback above handles the result in a
            // later frame.
            versionRequest.Send();
        }

        /// <summary>
        /// Builds the window from Prefabs/LaunchError under the main canvas and stores it in
        /// errorMessage, replacing any earlier reference.
        /// </summary>
        private void CreateErrorWindow(string textEn, string textRu, string buttonTextEn, string buttonTextRu,UnityAction onClick)
        {
            var prefab = UnityEngine.Resources.Load<Transform>("Prefabs/LaunchError"); 
            errorMessage = Instantiate(prefab);
            // Passing false keeps the prefab's local layout instead of preserving its world
            // position.
            errorMessage.SetParent(MainCanvas.Canvas.transform, false);

            var button = errorMessage.Find("Button*").GetComponent<Button>();
            var buttonText = errorMessage.Find("Button*/Text*").GetComponent<Text>();
            var text = errorMessage.Find("Text*").GetComponent<Text>();

            // A Russian system language selects the Russian texts; every other language gets
            // English.
            if (Application.systemLanguage == SystemLanguage.Russian)
            {
                text.text = textRu;
                buttonText.text = buttonTextRu;
            }
            else
            {
                text.text = textEn;
                buttonText.text = buttonTextEn;
            }

            button.onClick.AddListener(onClick);
        }
    }
}
