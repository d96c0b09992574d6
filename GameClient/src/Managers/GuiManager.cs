#region usings

using System;
using System.Collections.Generic;
using Common;
using Common.Debug;
using Common.Game;
using GameClient.Analytics;
using GameClient.Inventory;
using GameClient.Loaders;
using GameClient.Player;
using GameClient.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Debug = UnityEngine.Debug;
using UnityEngine.UI;

#endregion

namespace GameClient.Managers
{
    
    
    public class GuiManager : IInitializator, IUpdater, IDestructor
    {
        public static GuiManager Instance;

        public static bool enableDevKeys;

        public bool ShowHelp;                                         // When true, displays controls hotkeys
        public bool ShowDbgStats;                                     // When true, displays debug stats
        public bool ShowDbgLeadTicksStats;
        public bool ShowTestCrosshair;
        public bool ShowSettings;
        public bool ShowAudioInfo;

        private bool fatalMessageShowed = false;
        private AutoReconnectWindow autoReconnectWindow;

        private const string FATAL_ERROR_PREFAB_PATH = "Prefabs/UI/FatalErrorMessage";
        private const string RECONNECT_MESSAGE_PREFAB_PATH = "Prefabs/UI/ReconnectMessage";
        private const string AUTO_RECONNECT_MESSAGE_PREFAB_PATH = "Prefabs/UI/AutoReconnectMessage";
        Transform gameOverlay;
        public GameObject knifeButton;
        public GameObject shootButton;
        public GameObject aimButton;
        public GameObject pickupButton;
        public GameObject grenadeButton;
        public GameObject buttonsOverlay;
        public Image strafeButtonImage;

        private const string HudCanvasResourcePath = "Prefabs/UI/HUD/Canvas"; 
        private Canvas guiCanvas;

        public GuiManager()
        {
            GuiManager.Instance = this;
            SingletonManager.AddInitializator(this);
            SingletonManager.AddUpdater(this);
            SingletonManager.AddDestructor(this);
        }
      
        public void Initialize()
        {
            if (!cacheTextInitialized)
            {
                for (int i = 0; i < 10000; ++i) 
                {
                    cachedText[i] = i.ToString();
                }
                cacheTextInitialized = true;
            }
#if UNITY_EDITOR || DEV_BUILD
            enableDevKeys = true;
#else
            enableDevKeys = false;
#endif
            Common.Debug.Logger l = ClientMonitor.logger;
            if (l != null)
                l.OnFatalError += ShowFatalErrorMessage;

            MainCanvas.AddProgress(0.01f);
        }

        public void SetDevCode(string devcode)
        {
            enableDevKeys = (devcode == "iddqd");
        }

        public void SetPlayerLoadTime(string time)
        {
            ClientAnalytics.instance.SendEvent(new GameEvent("playerStart")
            .AddParam("loadTime", Convert.ToInt32(time) / 1000));
        }

        public string infoSocialId = "unknown";
        public string infoBrowserName = "unknown";
        public string infoOS = "unknown";
        public string infoCPU = "unknown";

        public void SetSocialId(string id)
        {
            infoSocialId = id;
        }

        public void SetBrowser(string browser)
        {
            infoBrowserName = browser;
        }

        public void SetOS(string os)
        {
            infoOS = os;
        }

        public void SetCPU(string cpu)
        {
            infoCPU = cpu;
            ClientAnalytics.instance.SendEvent(new GameEvent("sessionInfo")
                .AddParam("browserName", infoBrowserName)
                .AddParam("OS", infoOS)
                .AddParam("CPU", infoCPU));
        }

        public void Update()
        {
			if (GameMatch.instance != null)
			{
				if(buttonsOverlay != null)
               		buttonsOverlay.SetActive(GameMatch.instance.localAvatarID != 0UL && !GameMatch.instance.GetAvatarManager().cameraDisabled);

			}
            if (enableDevKeys == false) return;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) )
            {
                if (Input.GetKeyDown(KeyCode.H))
                {
                    ShowHelp = !ShowHelp;
                    if (ShowHelp == true)
                    {
                        ShowDbgStats = false;
                        ShowDbgLeadTicksStats = false;
                        ShowTestCrosshair = false;
                    }

                    Input.ResetInputAxes();
                }

                if (Input.GetKeyDown(KeyCode.Alpha1))
                {
                    ShowDbgStats = !ShowDbgStats;
                    if (ShowDbgStats == true)
                    {
                        ShowHelp = false;
                    }
                    if (ShowDbgStats == false)
                    {
                        ShowDbgLeadTicksStats = false;
                    }

                    Input.ResetInputAxes();
                }

                if (Input.GetKeyDown(KeyCode.Alpha2))
                {
                    ShowDbgLeadTicksStats = !ShowDbgLeadTicksStats;
                    if (ShowDbgStats == false)
                        { ShowDbgLeadTicksStats = false; }
                    Input.ResetInputAxes();
                }


                if (Input.GetKeyDown(KeyCode.Alpha3))
                {
                    ShowTestCrosshair = !ShowTestCrosshair;
                    if (ShowTestCrosshair == true)
                    {
                        ShowHelp = false;
                    }

                    Input.ResetInputAxes();
                }

                if (Input.GetKeyDown(KeyCode.Alpha4))
                {
                    ShowSettings = !ShowSettings;
                    Input.ResetInputAxes();
                }

                if (Input.GetKeyDown(KeyCode.Alpha5))
                {
                    ShowAudioInfo = !ShowAudioInfo;
                    Input.ResetInputAxes();
                }

                if (ShowDbgStats)
                {
                    if (Input.GetKeyDown(KeyCode.U))
                    {
                        Common.Game.Net.fakeLag -= 20;
                        if (Common.Game.Net.fakeLag < 0)
                        {
                            Common.Game.Net.fakeLag = 0;
                        }
                    }

                    if (Input.GetKeyDown(KeyCode.I))
                    {
                        Common.Game.Net.fakeLag += 20;
                    }

                    if (Input.GetKeyDown(KeyCode.J))
                    {
                        Common.Game.Net.fakeJitter -= 3;
                        if (Common.Game.Net.fakeJitter < 0)
                        {
                            Common.Game.Net.fakeJitter = 0;
                        }
                    }

                    if (Input.GetKeyDown(KeyCode.K))
                    {
                        Common.Game.Net.fakeJitter += 3;
                    }

                    if (Input.GetKeyDown(KeyCode.N))
                    {
                        Common.Game.Net.fakeLoss -= 1;
                        if (Common.Game.Net.fakeLoss < 0)
                        {
                            Common.Game.Net.fakeLoss = 0;
                        }
                    }

                    if (Input.GetKeyDown(KeyCode.M))
                    {
                        Common.Game.Net.fakeLoss += 1;
                    }

                    if (Input.GetKeyDown(KeyCode.V))
                    {
                        Common.Game.Net.fakeLossMaxSequence -= 1;
                        if (Common.Game.Net.fakeLossMaxSequence < 0)
                        {
                            Common.Game.Net.fakeLossMaxSequence = 0;
                        }
                    }

                    if (Input.GetKeyDown(KeyCode.B))
                    {
                        Common.Game.Net.fakeLossMaxSequence += 1;
                    }
                }
            }

        }


        public void Destroy()
        {
            if (Instance != this)
                return;

            Instance = null;
        }

        public static Canvas GuiCanvas
        {
            get
            {
                if (Instance == null)
                {
                    throw new Exception("Canvas Manager not initialized!");
                }
                return Instance.guiCanvas;
            }
        }
        
        public static Transform GameOverlayParent
        {
            get
            {
                if (Instance == null)
                {
                    throw new Exception("Canvas Manager not initialized!");
                }
                return Instance.gameOverlay;
            }
        }
        
        private Stack<Transform> reconnectMessagesStack = new Stack<Transform>(3);

        public void SceneWasLoaded(SceneLoader.SceneType sceneType)
        {
            if (guiCanvas != null)
            {
                UnityEngine.Object.Destroy(guiCanvas.gameObject);
                knifeButton = null;
                shootButton = null;
                aimButton = null;
                pickupButton = null;
                grenadeButton = null;
                buttonsOverlay = null;
                strafeButtonImage = null;
                guiCanvas = null;
                gameOverlay = null;
            }
            if (sceneType == SceneLoader.SceneType.Game)
            {
                if (guiCanvas == null)
                {
                    var prefab = UnityEngine.Resources.Load<GameObject>(HudCanvasResourcePath);
                    var obj = (GameObject)UnityEngine.Object.Instantiate(prefab);
                    guiCanvas = obj.GetComponent<Canvas>();
                    if (guiCanvas == null)
                    {
                        Debug.LogError("Could not find HUD canvas! Resource path: \""+HudCanvasResourcePath+"\"");
                        ClientMonitor.logger.Fatal(LogTag.FATAL_ERROR, "Could not find HUD canvas! Resource path: \"" + HudCanvasResourcePath + "\"");
                        return;
                    }
                    gameOverlay = guiCanvas.transform.Find("GameOverlay");

                    knifeButton = Utility.FindChildRecursively(guiCanvas.gameObject.transform, "KnifeButton").gameObject;
                    shootButton = Utility.FindChildRecursively(guiCanvas.gameObject.transform, "ShootButton").gameObject;
                    aimButton = Utility.FindChildRecursively(guiCanvas.gameObject.transform, "AimButton").gameObject;
                    pickupButton = Utility.FindChildRecursively(guiCanvas.gameObject.transform, "FirstAidKitButton").gameObject;
                    grenadeButton = Utility.FindChildRecursively(guiCanvas.gameObject.transform, "GrenadeButton").gameObject;
                    strafeButtonImage = Utility.FindChildRecursively(guiCanvas.gameObject.transform, "StrafeButton").GetComponent<Image>();

                    grenadeButton.SetActive(false);

                    knifeButton.SetActive(false);
                    shootButton.SetActive(false);
                    pickupButton.SetActive(false);

                    buttonsOverlay = Utility.FindChildRecursively(guiCanvas.gameObject.transform, "MobileControlPad").gameObject;

                    guiCanvas.name = "HUD Canvas";
                }
            }
        }

        public void ShowFatalErrorMessage()
        {
            if (!fatalMessageShowed)
            {
                var pr = UnityEngine.Resources.Load<GameObject>(FATAL_ERROR_PREFAB_PATH);
                var obj = UnityEngine.Object.Instantiate(pr) as GameObject;
                obj.transform.SetParent(MainCanvas.Canvas.transform, false);
                fatalMessageShowed = true;
            }
        }
        
        public void ShowReconnectMessage(Action onReconnectClick)
        {
            HideAutoReconnectMessage();

            if (reconnectMessagesStack.Count == 0)
            {
                var pr = UnityEngine.Resources.Load<GameObject>(RECONNECT_MESSAGE_PREFAB_PATH);
                var obj = UnityEngine.Object.Instantiate(pr) as GameObject;

                var button = obj.GetComponent<Button>();
                button.onClick.AddListener(() => {
                    onReconnectClick();
                    while (reconnectMessagesStack.Count != 0)
                    {
                        UnityEngine.Object.Destroy(reconnectMessagesStack.Pop().gameObject);
                    }
                });
				obj.transform.SetParent(MainCanvas.Canvas.transform, false);
                reconnectMessagesStack.Push(obj.transform);
            }
        }

        public void ShowAutoReconnectMessage()
        {
            if (autoReconnectWindow == null)
            {
                var prefab = UnityEngine.Resources.Load<GameObject>(AUTO_RECONNECT_MESSAGE_PREFAB_PATH);
                var window = UnityEngine.Object.Instantiate(prefab) as GameObject;
                window.transform.SetParent(MainCanvas.Canvas.transform, false);
                autoReconnectWindow = new AutoReconnectWindow(window.transform);
            }
        }

        public void SetAutoReconnectMessage(int restoreTime, int maxRestoreTime, int tryCount, int maxTryCount)
        {
            if (autoReconnectWindow != null)
                {                    
                autoReconnectWindow.SetTimeText(restoreTime, maxRestoreTime);
                autoReconnectWindow.SetTryText(tryCount, maxTryCount);
            }
        }

        public void HideAutoReconnectMessage()
        {
            if (autoReconnectWindow != null)
            {
                autoReconnectWindow.Destroy();
                autoReconnectWindow = null;
            }
        }

        public static string[] cachedText = new string[10000 * 3];
        private static bool cacheTextInitialized = false;
    }
}
