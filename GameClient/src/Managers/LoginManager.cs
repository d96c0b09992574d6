/*
 * Drives the client's sign-in to the lobby. After initialization it reads a small login file from
 * persistent storage and logs in with the guest, Google or VK credentials it names, or else shows
 * a screen where the player picks one. Provider callbacks fill ID and Key and send, through
 * LobbyNet, either an Authorization or, when link is set, a Link request. A successful login
 * requests profile, maps and items, and FinalizeLogin waits on the two account-type masks and the
 * AccountData bits before setting LoggedIn. Each frame, Update also drives lobby reconnection,
 * restarting the session-restore coroutine or showing a reconnect dialog.
 */
using System;
using System.Collections;
using System.IO;
using Common.Debug;
using Common.Lobby.Protocol;
using static Common.Lobby.Protocol.C2L;
using static Common.Lobby.Protocol.L2C;
using CheckAccountLink = Common.Lobby.Protocol.L2C.CheckAccountLink;
using GameClient.Audio;
using GameClient.Loaders;
using GameClient.Network;
using GameClient.UI;
using GameClient.UI.MainMenu;
using GameClient.UI.MainMenu.Views;
using UnityEngine;

namespace GameClient.Managers
{
    public class LoginManager : IInitializator, IPostInitializator, IUpdater
    {
        /// <summary>
        /// Bit flags for the four data sets a login must gather; FinalizeLogin waits until
        /// receivedAccountData equals All, that is 1|2|4|8 = 15.
        /// </summary>
        [Flags]
        enum AccountData
        {
            User = 1,
            Items = 2,
            LinkedAccounts = 4,
            Maps = 8,
            All = User | Items | LinkedAccounts | Maps
        }

        public static LoginManager instance;
        /// <summary>
        /// When true, the provider callbacks send a Link request for the current session instead of
        /// logging in; OnLink clears it once linking succeeds.
        /// </summary>
        bool link;
        /// <summary>
        /// Credentials for the next request: guests take them from the login file or a generated
        /// key, Google leaves ID empty and puts the auth code in Key, and VK uses its user ID and
        /// access token.
        /// </summary>
        string ID = "";
        string Key = "";
        /// <summary>
        /// The primary provider; it decides which callback sends credentials, what OnLogin writes
        /// back and which name comes first in the login file.
        /// </summary>
        AuthorizationType authorizationType;
        LinkType linkType;

        /// <summary>
        /// Only one session-restore coroutine is kept: every start stops the previous one first,
        /// and it is cleared once connected or after a fatal log.
        /// </summary>
        Coroutine restoreSesisonCoroutine;
        const int MaxConnectionRestoreTryCount = 10;

        /// <summary>
        /// Constructing the object publishes it as instance and registers it so SingletonManager
        /// calls Initialize, PostInitialize and Update.
        /// </summary>
        public LoginManager()
        {
            instance = this;
            SingletonManager.AddInitializator(this);
            SingletonManager.AddPostInitializator(this);
            SingletonManager.AddUpdater(this);
        }

        public void Initialize()
        {
            VkApi.Init();
            MainCanvas.AddProgress(0.01f);
        }

        public void PostInitialize()
        {
            ClientLogin();
            MainCanvas.AddProgress(0.01f);
        }

        /// <summary>
        /// Which AccountData sets have arrived for the current login; request callbacks set their
        /// bits, and OnLink presets Items and LinkedAccounts.
        /// </summary>
        AccountData receivedAccountData;
        /// <summary>
        /// Called without a null check, so it has to be assigned before any Google login starts.
        /// </summary>
        public IGoogleLogin googleLogin;

        public bool LoggedIn { get; private set; }

        /// <summary>
        /// Runs every frame. While the lobby is disconnected it updates the auto-reconnect banner.
        /// It then chooses between silently restoring the session and showing a blocking reconnect
        /// dialog, and hides the banner again once connected or after a fatal log.
        /// </summary>
        public void Update()
        {
            if (!LobbyNet.instance.Connected)
            {
                int restoreTryCount = LobbyNet.instance.ConnectionRestoreTryCount;
                int maxRestoreTryCount = MaxConnectionRestoreTryCount;
                float timerValue = LobbyNet.instance.RestoreTime;
                const int maxTimerValue = 15;
                // The banner appears only after half a second of restoring or from the second
                // attempt on, but its text is updated regardless; for example, timer 3.7 with 1
                // try passes 3 of 15 and 2 of 10.
                if (timerValue >= 0.5f || restoreTryCount > 1)
                {
                    GuiManager.Instance.ShowAutoReconnectMessage();
                }
                GuiManager.Instance.SetAutoReconnectMessage((int) timerValue, maxTimerValue, restoreTryCount + 1, maxRestoreTryCount);
            }

            // Если происходит загрузка игры (клиент отключен от лобби специально) или начата битва (игрок в игре)
            // то не показываем ошибку нет связи, т.к. при загрузке матча мы специально теряем коннект
            // а когда игрок в игре - мы не показываем ошибку нет связи , гоним его в битву
            if (!LobbyNet.instance.UncompletedMatchInfoRequest &&
                SceneLoader.CurrentSceneType == SceneLoader.SceneType.Game)
                return;

            // Reconnect handling is skipped while the link options screen exists.
            if (!LobbyNet.instance.Connected && !LobbyNet.instance.Connecting &&
                linkOptionsScreenObject == null)
            {
                // Automatic restore is abandoned when attempts reach 10, the server rejected the
                // restore, no session key exists, or LobbyNet set showErrorWindow; the player then
                // decides when to retry.
                if (LobbyNet.instance.ConnectionRestoreTryCount == MaxConnectionRestoreTryCount ||
                    LobbyNet.instance.RestoreConnectionAuthFailed ||
                    LobbyNet.instance.RestoreSessionKey == 0 ||
                    LobbyNet.instance.showErrorWindow)
                {
                    ClientMonitor.logger.Add(LogLevel.Error, LogTag.NETWORK, 
                        $"LOBBY RECONNECT WINDOW SHOWED: LobbyNet.instance.Connected {LobbyNet.instance.Connected} LobbyNet.instance.Connecting {LobbyNet.instance.Connecting} linkOptionsScreenObject {linkOptionsScreenObject} ConnectionRestoreTryCount {LobbyNet.instance.ConnectionRestoreTryCount} LobbyNet.instance.RestoreConnectionAuthFailed {LobbyNet.instance.RestoreConnectionAuthFailed} LobbyNet.instance.RestoreSessionKey {LobbyNet.instance.RestoreSessionKey} LobbyNet.instance.showErrorWindow {LobbyNet.instance.showErrorWindow}");
                    GuiManager.Instance.ShowReconnectMessage(() =>
                    {
						ClientMonitor.logger.Log(LogTag.LobbyClient, "Try login after failed reconnect");
                        LobbyNet.instance.showErrorWindow = false;
                        // The retry restores the session if a usable key remains; otherwise it
                        // falls back to a full login from the saved file.
                        if (LobbyNet.instance.RestoreSessionKey != 0 && !LobbyNet.instance.RestoreConnectionAuthFailed)
                        {
                            LobbyNet.instance.ResetReconnectTime();
                            if (restoreSesisonCoroutine != null)
                            {
                                SingletonManager.Instance.StopCoroutine(restoreSesisonCoroutine);
                            }

                            restoreSesisonCoroutine = SingletonManager.Instance.StartCoroutine(LobbyNet.instance.RestoreSession());
                        }
                        else
                            ClientLogin();
                    });
                }
                else
                {
                    // Silent restore runs only below the attempt limit, with no restore already in
                    // progress, a nonzero session key and no fatal log; the dialog branch above
                    // covers the other cases.
                    if (!ClientMonitor.logger.IsFatalReceived && LobbyNet.instance.ConnectionRestoreTryCount < MaxConnectionRestoreTryCount &&
                        !LobbyNet.instance.ConnectionRestoreInProgress && LobbyNet.instance.RestoreSessionKey != 0)
                    {
                        if (restoreSesisonCoroutine != null)
                        {
                            SingletonManager.Instance.StopCoroutine(restoreSesisonCoroutine);
                        }

                        restoreSesisonCoroutine = SingletonManager.Instance.StartCoroutine(LobbyNet.instance.RestoreSession());
                    }
                }
            }

            // Stopping and nulling the coroutine here means the next disconnect starts a fresh
            // restore.
            if (ClientMonitor.logger.IsFatalReceived || LobbyNet.instance.Connected)
            {
                if (restoreSesisonCoroutine != null)
                {
                    SingletonManager.Instance.StopCoroutine(restoreSesisonCoroutine);
                    restoreSesisonCoroutine = null;
                }

                GuiManager.Instance.HideAutoReconnectMessage();
            }
        }

        void ClientLogin()
        {
            if (File.Exists(LoginDataPath))
            {
                string[] lines = File.ReadAllLines(LoginDataPath);
                if (lines.Length == 0)
                {
                    CreateLinkOptionsScreen();
                    return;
                }

                var accountTypes = lines[0].Split(new[] {" "},
                    StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < accountTypes.Length; i++)
                {
                    string value = accountTypes[i];
                    // Enum.Parse throws an ArgumentException for a name that is not an
                    // AuthorizationType member, which ends ClientLogin at that point.
                    AuthorizationType type = (AuthorizationType) Enum.Parse(typeof(AuthorizationType), value);
                    if (i == 0)
                    {
                        authorizationType = type;
                    }

                    switch (type)
                    {
                        case AuthorizationType.GuestSignUp:
                        case AuthorizationType.GuestSignIn:
                            if (lines.Length < 3)
                            {
                                Debug.LogError("Invalid guest data");
                                CreateLinkOptionsScreen();
                                return;
                            }

                            ID = lines[1];
                            Key = lines[2];

                            LockUI("AccountLinking");
                            SingletonManager.Instance.StartCoroutine(LobbyNet.instance.SendLoginData(GetLoginData(), OnLogin,
                                OnLoginFailed));
                            return;
                        // Google and VK only start their logins here and record the provider in
                        // linkedAccounts; FinalizeLogin later waits for loggedInAccounts to match
                        // it.
                        case AuthorizationType.Google:
                            GoogleClientlogin();

                            linkedAccounts = linkedAccounts | CheckAccountLink.AccountType.Google;
                            break;
                        case AuthorizationType.Vk:
                            if (!VkApi.IsLoggedIn())
                            {
                                VkApi.Login();
                            }
                            SingletonManager.Instance.StartCoroutine(CompleteVkAuth());
                            linkedAccounts = linkedAccounts | CheckAccountLink.AccountType.Vk;
                            break;
                    }
                }

                if (linkedAccounts == CheckAccountLink.AccountType.None)
                {
                    CreateLinkOptionsScreen();
                    return;
                }
            }
            else
            {
                CreateLinkOptionsScreen();
            }
        }

        /// <summary>
        /// Logs into Google and marks it in loggedInAccounts. Only when Google is the primary
        /// provider does it fetch an auth code and send it, as a Link request if link is set and as
        /// a login otherwise. As a secondary provider it only satisfies FinalizeLogin's wait.
        /// </summary>
        void GoogleClientlogin()
        {
            googleLogin.Login((success) =>
            {
                if (success)
                {
                    loggedInAccounts = loggedInAccounts | CheckAccountLink.AccountType.Google;
                    if (authorizationType == AuthorizationType.Google)
                    {
                        googleLogin.GetAuthCode((code) =>
                        {
                            ID = string.Empty;
                            Key = code;
                            Debug.Log("link " + link);
                            if (link)
                            {
                                LobbyNet.instance.SendLinkData(GetLinkData(), OnLink);
                            }
                            else
                            {
                                SingletonManager.Instance.StartCoroutine(LobbyNet.instance.SendLoginData(GetLoginData(),
                                    OnLogin, OnLoginFailed));
                            }
                        },
                        OnAuthDataRecieveFailed);
                    }
                }
                else
                {
                    // Dropping Google from linkedAccounts on failure keeps linkedAccounts
                    // reachable by loggedInAccounts, so FinalizeLogin's wait can still end.
                    linkedAccounts = linkedAccounts & ~CheckAccountLink.AccountType.Google;
                    OnAuthDataRecieveFailed();
                }
            });
        }

        /// <summary>
        /// Unlocks the UI and, if a MessagesPanelView exists in the scene, shows a localized error
        /// with an OK button that closes it; with no panel the failure shows nothing.
        /// </summary>
        void OnAuthDataRecieveFailed()
        {
            UnlockUI();
            var messagePanelView = UnityEngine.Object.FindObjectOfType<MessagesPanelView>();
            if (!messagePanelView)
            {
                return;
            }
            MessagesPanelView.ButtonParams buttonParams = new MessagesPanelView.ButtonParams
            {
                text = "OK",
                action = () =>
                {
                    AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
                    messagePanelView.HideMessage();
                }
            };
            string title = LocalizationManager.instance.GetLocalizedValue("error_message");
            string text = LocalizationManager.instance.GetLocalizedValue("google_authorization_failure");
            messagePanelView.ShowMessage(title, text, buttonParams);
        }

        /// <summary>
        /// Handles the server's answer to a Link request. A nonzero newUserId means the provider
        /// account already belongs to another user, so both levels are fetched for a choice.
        /// Otherwise the link took effect, and the provider login is rerun with link cleared, which
        /// sends a normal login that ends in OnLogin.
        /// </summary>
        void OnLink(LinkResult response)
        {
            if (response.result == TransactionResult.Result.Success)
            {
                if (response.newUserId != 0)
                {
                    Debug.Log("link conflict");
                    LobbyNet.instance.SendLevelRequest(response.newUserId, OnLinkedAccountLevelRecieved);
                }
                else
                {
                    link = false;
                    // Items and linked accounts count as already received, so after the re-login
                    // OnLogin skips the items request and FinalizeLogin skips the link check.
                    receivedAccountData = AccountData.Items | AccountData.LinkedAccounts;
                    switch (authorizationType)
                    {
                        case AuthorizationType.Vk:
                            authorizationType = AuthorizationType.Vk;
                            linkedAccounts = linkedAccounts | CheckAccountLink.AccountType.Vk;
                            loggedInAccounts = linkedAccounts;
                            if (!VkApi.IsLoggedIn())
                            {
                                VkApi.Login();
                            }
                            SingletonManager.Instance.StartCoroutine(CompleteVkAuth());
                            break;
                        case AuthorizationType.Google:
                            authorizationType = AuthorizationType.Google;
                            linkedAccounts = linkedAccounts | CheckAccountLink.AccountType.Google;
                            loggedInAccounts = linkedAccounts;
                            GoogleClientlogin();
                            break;
                    }
                }
            }
            else
            {
                ClientMonitor.logger.Error(LogTag.LobbyClient, "Link failed!");
                UnlockUI();
            }
        }

        /// <summary>
        /// Shows the choice between the local profile level and the other account's level on the
        /// mobile user info view.
        /// </summary>
        void OnLinkedAccountLevelRecieved(GetProfileLevelResult response)
        {
            UnlockUI();
            int localLevel = LobbyNet.instance.CurrentProfile.Level;
            int remoteLevel = response.level;
            (MainMenuApplication.Instance.View.UserInfoView as UserInfoViewMobile).ShowAccountsToLink(localLevel, remoteLevel);
        }

        /// <summary>
        /// Called with the server's user ID after a successful login. A guest sign-up turns the
        /// file into a sign-in record, while a Google or VK login records its provider and rewrites
        /// the file. Profile, maps and, unless already present, items are then requested, and each
        /// callback sets its AccountData bit for FinalizeLogin.
        /// </summary>
        void OnLogin(ulong userID)
        {
            switch (authorizationType)
            {
                case AuthorizationType.GuestSignUp:
                    SetSignInData(userID.ToString());
                    break;
                case AuthorizationType.Google:
                    linkedAccounts = linkedAccounts | CheckAccountLink.AccountType.Google;
                    WriteLinkedAccounts();
                    break;
                case AuthorizationType.Vk:
                    linkedAccounts = linkedAccounts | CheckAccountLink.AccountType.Vk;
                    WriteLinkedAccounts();
                    break;
            }

            // The User bit is cleared first so FinalizeLogin waits for this login's profile and
            // not an earlier one.
            receivedAccountData &= ~AccountData.User;
            LobbyNet.instance.RequestProfile(() => receivedAccountData |= AccountData.User);

            LobbyNet.instance.RequestMaps(() => receivedAccountData |= AccountData.Maps);

            if ((receivedAccountData & AccountData.Items) != AccountData.Items)
            {
                LobbyNet.instance.RequestItemsAndCards(() => receivedAccountData |= AccountData.Items);
            }
            else
            {
                Debug.Log("skip items");
            }

            SingletonManager.Instance.StartCoroutine(FinalizeLogin());
        }

        /// <summary>
        /// Coroutine completing a login. Unless the linked set is already known, it waits frame by
        /// frame until every provider listed as linked has logged in, then resolves the linked set.
        /// It then waits for all four AccountData bits before unlocking, setting LoggedIn and
        /// loading the main menu.
        /// </summary>
        IEnumerator FinalizeLogin()
        {
            if ((receivedAccountData & AccountData.LinkedAccounts) != AccountData.LinkedAccounts)
            {
                while (linkedAccounts != loggedInAccounts)
                {
                    yield return new WaitForEndOfFrame();
                }

                // No server check is needed when the only linked provider is the primary one or
                // nothing is linked; for example, linked Vk|Google with primary Vk asks the server
                // which of the Google and VK IDs belong to this account.
                if ((authorizationType == AuthorizationType.Google && linkedAccounts == CheckAccountLink.AccountType.Google) ||
                     (authorizationType == AuthorizationType.Vk && linkedAccounts == CheckAccountLink.AccountType.Vk) ||
                     linkedAccounts == CheckAccountLink.AccountType.None)
                {
                    receivedAccountData |= AccountData.LinkedAccounts;
                }
                else
                {
                    // The server's answer replaces both masks, providers it does not list are
                    // logged out, and the file is rewritten to match.
                    LobbyNet.instance.CheckAccountLinks(googleLogin.UserId, (ulong)VkApi.UserId, result =>
                        {
                            receivedAccountData |= AccountData.LinkedAccounts;
                            Debug.Log("Linked accounts: " + result.accounts);
                            loggedInAccounts = result.accounts;
                            linkedAccounts = result.accounts;
                            if ((linkedAccounts & CheckAccountLink.AccountType.Google) == CheckAccountLink.AccountType.None)
                            {
                                googleLogin.Logout();
                            }

                            if ((linkedAccounts & CheckAccountLink.AccountType.Vk) == CheckAccountLink.AccountType.None)
                            {
                                VkApi.Logout();
                            }

                            WriteLinkedAccounts();
                        });
                }
            }
            else
            {
                Debug.Log("skip account linking");
            }

            while (receivedAccountData != AccountData.All)
            {
                yield return new WaitForEndOfFrame();
            }

            if (MainMenuApplication.Instance)
            {
                MainMenuApplication.Instance.Controller.RefreshUserInfo();
            }

            TryToHideLinkOptionsScreen();
            UnlockUI();
            Debug.Log("Login finished");
            LoggedIn = true;
            // The main menu is loaded only when no scene is active yet; otherwise only the user
            // info is refreshed.
            if (SceneLoader.CurrentSceneType == SceneLoader.SceneType.None)
                SceneLoader.LoadScene("MainMenu", SceneLoader.SceneType.MainMenu);
        }

        /// <summary>
        /// A rejected guest sign-in deletes the login file and clears both masks, so the next
        /// ClientLogin falls back to the link options screen.
        /// </summary>
        void OnLoginFailed()
        {
            if (authorizationType == AuthorizationType.GuestSignIn)
            {
                ClearSignInData();
            }

            UnlockUI();
        }

        /// <summary>
        /// Gives the VK login one second, then reports failure if VK is still not logged in.
        /// Otherwise VK is marked logged in, and only when VK is primary are its user ID and token
        /// sent as a Link or login request and the link options screen closed.
        /// </summary>
        IEnumerator CompleteVkAuth()
        {
            yield return new WaitForSeconds(1);
            if (!VkApi.IsLoggedIn())
            {
                OnAuthDataRecieveFailed();
                yield break;
            }
            loggedInAccounts = loggedInAccounts | CheckAccountLink.AccountType.Vk;
            if (authorizationType == AuthorizationType.Vk)
            {
                ID = VkApi.UserId.ToString();
                Key = VkApi.AccessToken;
                Debug.Log("link " + link);
                if (link)
                {
                    LobbyNet.instance.SendLinkData(GetLinkData(), OnLink);
                }
                else
                {
                    SingletonManager.Instance.StartCoroutine(LobbyNet.instance.SendLoginData(GetLoginData(), OnLogin, OnLoginFailed));
                }

                TryToHideLinkOptionsScreen();
            }
        }

        public bool VkLoggedIn()
        {
            return VkApi.IsLoggedIn();
        }

        public bool GoogleLoggedIn()
        {
            return googleLogin.IsLoggedIn();
        }

        /// <summary>
        /// Unlinks VK locally: it removes VK from both masks, makes Google primary if still linked,
        /// rewrites or deletes the login file, and reopens the link options screen when nothing is
        /// linked.
        /// </summary>
        public void VkLogout()
        {
            VkApi.Logout();
            linkedAccounts = linkedAccounts & ~CheckAccountLink.AccountType.Vk;
            loggedInAccounts = linkedAccounts;
            if ((linkedAccounts & CheckAccountLink.AccountType.Google) != CheckAccountLink.AccountType.None)
            {
                authorizationType = AuthorizationType.Google;
            }
            WriteLinkedAccounts();
            if (linkedAccounts == CheckAccountLink.AccountType.None)
            {
                CreateLinkOptionsScreen();
            }
        }

        /// <summary>
        /// Same steps as VkLogout for Google, with VK taking over as primary if it is still linked.
        /// </summary>
        public void GoogleLogout()
        {
            googleLogin.Logout();
            linkedAccounts = linkedAccounts & ~CheckAccountLink.AccountType.Google;
            loggedInAccounts = linkedAccounts;
            if ((linkedAccounts & CheckAccountLink.AccountType.Vk) != CheckAccountLink.AccountType.None)
            {
                authorizationType = AuthorizationType.Vk;
            }
            WriteLinkedAccounts();
            if (linkedAccounts == CheckAccountLink.AccountType.None)
            {
                CreateLinkOptionsScreen();
            }
        }

        /// <summary>
        /// Non-null while the link options screen exists; Update skips reconnect handling then, and
        /// CreateLinkOptionsScreen uses it to build at most one screen.
        /// </summary>
        GameObject linkOptionsScreenObject;

        /// <summary>
        /// Instantiates the link options prefab under the main canvas and wires its VK, Google and
        /// guest buttons; each button locks the UI and starts that provider's login as primary, or
        /// a guest sign-up.
        /// </summary>
        void CreateLinkOptionsScreen()
        {
            ClientMonitor.logger.Log(LogTag.LobbyClient, "create link options screen");
            if (linkOptionsScreenObject != null)
            {
                return;
            }

            GameObject linkPrefab = UnityEngine.Resources.Load<GameObject>("Prefabs/UI/LinkOptionsScreen");
            linkOptionsScreenObject = GameObject.Instantiate(linkPrefab);
            linkOptionsScreenObject.name = "LinkOptionsScreen";
            // Passing false keeps the prefab's local layout instead of preserving its world
            // position under the canvas.
            linkOptionsScreenObject.transform.SetParent(MainCanvas.Canvas.transform, false);
            GameObject vkLoginButtonObject = linkOptionsScreenObject.transform.Find("Options/Vk/LinkButton").gameObject;
            vkLoginButtonObject.GetComponent<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
            vkLoginButtonObject.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() =>
            {
                LockUI("AccountLinking");
                authorizationType = AuthorizationType.Vk;
                if (!VkApi.IsLoggedIn())
                {
                    VkApi.Login();
                }
                SingletonManager.Instance.StartCoroutine(CompleteVkAuth());
            });
            GameObject googleLoginButtonObject = linkOptionsScreenObject.transform.Find("Options/GooglePlay/LinkButton").gameObject;
            googleLoginButtonObject.GetComponent<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
            googleLoginButtonObject.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() =>
            {
                LockUI("AccountLinking");
                authorizationType = AuthorizationType.Google;
                GoogleClientlogin();
            });

            GameObject linkAccountSignUpButtonObject = linkOptionsScreenObject.transform.Find("Options/Guest/LinkButton").gameObject;
            linkAccountSignUpButtonObject.GetComponent<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
            linkAccountSignUpButtonObject.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(LinkAccountSignUp);
        }

        /// <summary>
        /// Deactivating first hides the screen in this frame, since Destroy takes effect later;
        /// clearing the field lets the screen be created again. Returns whether a screen was
        /// removed.
        /// </summary>
        bool TryToHideLinkOptionsScreen()
        {
            if (linkOptionsScreenObject != null)
            {
                linkOptionsScreenObject.SetActive(false);
                UnityEngine.Object.Destroy(linkOptionsScreenObject);
                linkOptionsScreenObject = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Login.txt in Unity's persistent data folder, where the saved login is kept between runs.
        /// </summary>
        string LoginDataPath {get { return Application.persistentDataPath + "/Login.txt"; }}

        /// <summary>
        /// Packs the primary provider, ID and Key into the login request sent by SendLoginData.
        /// </summary>
        Authorization GetLoginData()
        {
            return new Authorization
            {
                authorizationType = authorizationType,
                id = ID,
                key = Key
            };
        }

        /// <summary>
        /// Records, as an AuthorizationType, which provider the latest LinkGoogle or LinkVk call
        /// targeted.
        /// </summary>
        public AuthorizationType LinkType { get; private set; }

        /// <summary>
        /// linkedAccounts holds the providers tied to the account as read from the file or returned
        /// by the server; loggedInAccounts holds those whose client-side login has completed.
        /// FinalizeLogin waits until the two match.
        /// </summary>
        CheckAccountLink.AccountType linkedAccounts;
        CheckAccountLink.AccountType loggedInAccounts;

        /// <summary>
        /// Starts linking with the primary provider's type. For a Merge it also logs out of the
        /// other provider and narrows linkedAccounts to the primary one before saving, right after
        /// the request starts rather than after OnLink answers. Other primary types start nothing.
        /// </summary>
        public void Link(LinkType linkType)
        {
            switch (authorizationType)
            {
                case AuthorizationType.Vk:
                    LinkVk(linkType);
                    break;
                case AuthorizationType.Google:
                    LinkGoogle(linkType);
                    break;
                default:
                    break;
            }

            if (linkType == Common.Lobby.Protocol.C2L.LinkType.Merge)
            {
                switch (authorizationType)
                {
                    case AuthorizationType.Vk:
                        if (googleLogin.IsLoggedIn())
                        {
                            googleLogin.Logout();
                        }

                        linkedAccounts = CheckAccountLink.AccountType.Vk;
                        break;
                    case AuthorizationType.Google:
                        if (VkApi.IsLoggedIn())
                        {
                            VkApi.Logout();
                        }

                        linkedAccounts = CheckAccountLink.AccountType.Google;
                        break;
                    default:
                        break;
                }

                WriteLinkedAccounts();
            }
        }
        /// <summary>
        /// Setting link makes GoogleClientlogin's auth-code callback send a Link request carrying
        /// this linkType; the UI stays locked until OnLink or a failure unlocks it.
        /// </summary>
        public void LinkGoogle(LinkType linkType)
        {
            link = true;
            authorizationType = AuthorizationType.Google;
            LinkType = AuthorizationType.Google;
            LockUI("AccountLinking");
            this.linkType = linkType;
            GoogleClientlogin();
        }

        /// <summary>
        /// VK counterpart of LinkGoogle; CompleteVkAuth sends the Link request after its one-second
        /// check.
        /// </summary>
        public void LinkVk(LinkType linkType)
        {
            link = true;
            authorizationType = AuthorizationType.Vk;
            LinkType = AuthorizationType.Vk;
            LockUI("AccountLinking");
            this.linkType = linkType;
            if (!VkApi.IsLoggedIn())
            {
                VkApi.Login();
            }
            SingletonManager.Instance.StartCoroutine(CompleteVkAuth());
        }

        /// <summary>
        /// Same fields as GetLoginData plus the stored linkType, sent by SendLinkData.
        /// </summary>
        Link GetLinkData()
        {
            return new Link
            {
                authorizationType = authorizationType,
                linkType = linkType,
                id = ID,
                key = Key
            };
        }

        void SetSignInData(string accountID)
        {
            string[] lines = File.ReadAllLines(LoginDataPath);
            File.WriteAllLines(LoginDataPath, new[]{"GuestSignIn ", accountID, lines[2]});
        }

        /// <summary>
        /// Deletes the login file and resets both masks, leaving no saved provider for the next
        /// ClientLogin.
        /// </summary>
        void ClearSignInData()
        {
            if (File.Exists(LoginDataPath))
            {
                File.Delete(LoginDataPath);
            }
            linkedAccounts = CheckAccountLink.AccountType.None;
            loggedInAccounts = CheckAccountLink.AccountType.None;
        }

        /// <summary>
        /// Saves linkedAccounts as one line, primary first, with every name followed by a space;
        /// for example, primary Vk with Vk|Google gives "Vk Google ", and ClientLogin drops the
        /// empty entries when splitting. With nothing linked the file is deleted.
        /// </summary>
        void WriteLinkedAccounts()
        {
            if (linkedAccounts == CheckAccountLink.AccountType.None)
            {
                if (File.Exists(LoginDataPath))
                {
                    File.Delete(LoginDataPath);
                }
            }
            else
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(authorizationType.ToString());
                sb.Append(' ');
                if ((linkedAccounts & CheckAccountLink.AccountType.Google) != CheckAccountLink.AccountType.None && 
                    authorizationType != AuthorizationType.Google)
                {
                    sb.Append(AuthorizationType.Google.ToString());
                    sb.Append(' ');
                }
                if ((linkedAccounts & CheckAccountLink.AccountType.Vk) != CheckAccountLink.AccountType.None &&
                    authorizationType != AuthorizationType.Vk)
                {
                    sb.Append(AuthorizationType.Vk.ToString());
                    sb.Append(' ');
                }
                File.WriteAllText(LoginDataPath, sb.ToString());
            }
        }

        /// <summary>
        /// Shows the lock overlay with the localized message on the main menu's lock view, or else
        /// on any LockWindowView in the scene; with neither, nothing is locked.
        /// </summary>
        void LockUI(string message)
        {
            if (MainMenuApplication.Instance)
            {
                MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue(message),
                    0.5f);
            }
            else
            {
                var lockScreenView = UnityEngine.Object.FindObjectOfType<LockWindowView>();
                if (lockScreenView)
                {
                    lockScreenView.Enable(LocalizationManager.instance.GetLocalizedValue(message), 0.5f);
                }
            }
        }

        /// <summary>
        /// Releases the same view LockUI would use, and does nothing when neither view exists.
        /// </summary>
        void UnlockUI()
        {
            if (MainMenuApplication.Instance)
            {
                MainMenuApplication.Instance.View.LockView.Disable();
            }
            else
            {
                var lockScreenView = UnityEngine.Object.FindObjectOfType<LockWindowView>();
                if (lockScreenView)
                {
                    lockScreenView.Disable();
                }
            }
        }

        /// <summary>
        /// Creates a new guest: a random 32-character key over 62 letters and digits is saved with
        /// an empty ID as a GuestSignUp file before the login is sent, and OnLogin then rewrites
        /// the file as a sign-in record.
        /// </summary>
        void LinkAccountSignUp()
        {
            LockUI("AccountLinking");
            ID = "";
            var keyBuilder = new System.Text.StringBuilder();
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int index = 0; index < 32; index++)
                {
                    const string Base = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
                    rng.GetBytes(buffer);
                    // Each 32-bit random value is reduced modulo 62 to an index; for example,
                    // 4294967295 % 62 = 3 selects 'd'.
                    int value = (int)(BitConverter.ToUInt32(buffer, 0) % (uint)Base.Length);
                    keyBuilder.Append(Base[value]);
                }
            }
            Key = keyBuilder.ToString();
            authorizationType = AuthorizationType.GuestSignUp;
            File.WriteAllLines(LoginDataPath, new[] { "GuestSignUp ", ID, Key });
            TryToHideLinkOptionsScreen();
            SingletonManager.Instance.StartCoroutine(LobbyNet.instance.SendLoginData(GetLoginData(), OnLogin, OnLoginFailed));
        }
    }
}
