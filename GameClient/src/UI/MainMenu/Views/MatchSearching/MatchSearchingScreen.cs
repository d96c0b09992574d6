/*
 * Runs the match search screen, from the battle button press until the game scene loads. A
 * mediator notification starts the search, sends the battle request and fades the screen in. After
 * the fade, a scrolling strip of map tiles and a random countdown of 7 to 10 seconds run, both
 * driven from Update. Once less than one second remains and the model holds a confirmed scene, the
 * found map is shown, and its scene loads one second later. If a confirmation arrives while the
 * player is already in a match, continue and leave buttons are shown instead.
 */
using GameClient.Loaders;
using GameClient.Network;
using GameClient.Resources;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.MatchSearching
{
    public class MatchSearchingScreen : ObservableMonoBehaviour<IUpdatable>, IColleague<MainMenuInfo>
    {
        private IMediator<MainMenuInfo> mediator;
        private MainMenuInfo info;

        private HorizontalLoopedMover mapsMiniImagesMover;
        private MapInfoObject mapInfoObject;
        private Animation mapsMiniImagesMoverAnimation;
        private Animation mapFoundObjectAnim;
        private Animation mainAnim;
        private CanvasGroup mainCanvasGroup;
        private CanvasGroup mapFoundObjectCanvasGroup;
        private RectTransform mapsMoverTransform;

        private string scanningLocalized;
        private string scanningFinishedLocalized;
        private string searchingTimeLeftLocalized;

        private Text headerText;
        private Text timeLeftText;
        private Text mapDescriptionText;
        private Text mapNameText;
        private DownloadableIcon mapImageBig;
        private IObjectConcealer continueButtonConcealer;
        private IObjectConcealer leaveButtonConcealer;

        private const int MIN_MAPS_AMOUNT = 3;
        private const float MIN_SEARCHING_TIME = 7f;
        private const float MAX_SEARCHING_TIME = 10f;
        private const float WAITING_TIME_AFTER_SEARCHING = 1f;

        /// <summary>
        /// Counts down from a random value between 7 and 10 that is set in
        /// ShowMatchSearchingScreen. It keeps falling below zero while no scene has been confirmed.
        /// </summary>
        private float searchingTimeLeft;
        private float waitingTimeLeft;
        /// <summary>
        /// Holds the integer part last written to the countdown label, so the text is rewritten
        /// only once per second.
        /// </summary>
        private int lastShowedSearchingTime;

        /// <summary>
        /// These two flags select which countdown Update advances. The search countdown runs first,
        /// then the wait after confirmation.
        /// </summary>
        private bool isMapSearchingScreen;
        private bool isWaitingForSceneLoadingStart;
        /// <summary>
        /// Blocks a second battle request until Hide clears the flag.
        /// </summary>
        private bool isSearching;

        public void Hide()
        {
            // Clearing the flag lets the next battle button press start a new search.
            isSearching = false;
            // CompleteOthers queues the fade to start after the animations already playing,
            // instead of cutting them off.
            mainAnim.PlayQueued(CommonAnimations.HideCanvasGroup.ToString(), QueueMode.CompleteOthers);
            SendActivityChanged(ActivityState.NotActive);
        }

        public void SetMediator(IMediator<MainMenuInfo> mediator)
        {
            this.mediator = mediator;
        }

        public void ShowSceneConfirmingError()
        {
            Hide();

            var model = MainMenuApplication.Instance.Model.ArsenalPanelModel;
            // If the leased gear no longer allows entering battle, the player is told the lease
            // has ended once the screen is hidden.
            bool leasingIsOver = !model.LeaseItemsListModel.GetIsItAllowedToGoIntoBattle();
            if (leasingIsOver)
            {
                MainMenuApplication.Instance.CommonFunctions.ShowMessageAboutLeaseOver();
            }
        }

        public void ShowConfirmedMapScreen(bool isUserInTheMatch)
        {
            // Without a confirmed scene there is nothing to show, so the screen is left as it is.
            string sceneName = MatchSearchingModel.ConfirmedScene;
            if (sceneName == null)
            {
                Debug.LogWarning("The scene is not confirmed! Can not show confirmed scene screen.");
                return;
            }

            mapImageBig.DownloadIcon(sceneName, ResourceType.Map);
            headerText.text = scanningFinishedLocalized;

            mapFoundObjectAnim.PlayQueued(CommonAnimations.ShowCanvasGroup.ToString(), QueueMode.CompleteOthers);

            // The countdown is hidden once a map has been found.
            timeLeftText.enabled = false;

            // When the player is already in a match, they choose between continue and leave, so no
            // automatic load is scheduled.
            if (isUserInTheMatch)
            {
                ShowLeaveMessage();
                return;
            }

            HideLeaveMessageButtons();

            mapNameText.text = LocalizationManager.instance.GetLocalizedValue(sceneName);
            // The localization keys are the scene name and the scene name with a _description
            // suffix.
            mapDescriptionText.text = LocalizationManager.instance.GetLocalizedValue(sceneName + "_description");

            mapsMiniImagesMover.MovementEnabled = false;
            // Starts the one-second pause that UpdateWaitingTimeLeft counts down before the scene
            // loads.
            waitingTimeLeft = WAITING_TIME_AFTER_SEARCHING;

            // The main group is faded in only when it is fully transparent, so a screen that is
            // already visible is not faded a second time.
            if (mainCanvasGroup.alpha == 0)
            {
                mainAnim.PlayQueued(CommonAnimations.ShowCanvasGroup.ToString(), QueueMode.CompleteOthers);
            }

            isWaitingForSceneLoadingStart = true;
        }

        public void Notify(MainMenuInfo info)
        {
            // Only a battle button click concerns this screen; other notifications are ignored.
            if (info.toBattleButtonClicked)
            {
                StartSearching();
            }
        }

        private void SendActivityChanged(ActivityState state)
        {
            // Without a mediator, the state change is dropped silently.
            if (mediator == null)
            {
                return;
            }

            // Marks the change on the stored info object, then sends it with this screen as the
            // sender.
            info.activityInfo.stateChanged = true;
            info.activityInfo.state = state;
            mediator.Send(info, this);
        }

        private void ShowLeaveMessage()
        {
            SendActivityChanged(ActivityState.Active);
            // The alpha is set directly rather than faded, so the leave message is visible at
            // once.
            mainCanvasGroup.alpha = 1;
            mapNameText.text = LocalizationManager.instance.GetLocalizedValue("YouAreAlredyInMatch");
            mapDescriptionText.text = string.Empty;
            continueButtonConcealer.Show();
            leaveButtonConcealer.Show();
        }

        private void HideLeaveMessageButtons()
        {
            continueButtonConcealer.Hide();
            leaveButtonConcealer.Hide();
        }

        private void StartSearching()
        {
            // If the player is already in a match, no new request is sent; that case is handled
            // through ProcessSceneConfirming.
            if(LobbyNet.instance.InMatch)
            {
                return;
            }

            if (isSearching)
            {
                Debug.LogWarning("ToBattleRequest has already been sent!");
                return;
            }

            SendActivityChanged(ActivityState.Active);
            isSearching = true;

            // ConfirmedScene is cleared before the request, so a scene from an earlier search
            // cannot end this one.
            MatchSearchingModel.ConfirmedScene = null;
            LobbyNet.instance.SendToBattleRequest("");

            // Resets the found-map panel to invisible in case a previous search left it shown.
            mapFoundObjectAnim.Stop();
            mapFoundObjectCanvasGroup.alpha = 0;
            mainAnim.PlayQueued(CommonAnimations.ShowCanvasGroup.ToString(), QueueMode.CompleteOthers);
            // Invoke finds the method by name, so renaming ShowMatchSearchingScreen would stop the
            // search view from appearing without any error. The delay equals the length of the
            // fade clip.
            Invoke("ShowMatchSearchingScreen", mainAnim[CommonAnimations.ShowCanvasGroup.ToString()].length);
        }

        private void Start()
        {
            // The texts and the mover are set up here, after Awake has already subscribed to scene
            // confirmation.
            GetLocalizedTexts();
            InitMapsMiniImagesMover();
            BindGameObjects();
        }

        private void BindGameObjects()
        {
            mapsMiniImagesMoverAnimation = transform.FindChildComponent<Animation>("MapsViewport");
            mapFoundObjectAnim = transform.FindChildComponent<Animation>("MapFound");
            mainAnim = GetComponent<Animation>();
            headerText = transform.FindChildComponent<Text>("HeaderText");
            timeLeftText = transform.FindChildComponent<Text>("TimeLeftText");
            mainCanvasGroup = GetComponent<CanvasGroup>();
            mapFoundObjectCanvasGroup = transform.FindChildComponent<CanvasGroup>("MapFound");
            mapDescriptionText = transform.FindChildComponent<Text>("MapFound/MapDescriptionText");
            mapNameText = transform.FindChildComponent<Text>("MapFound/MapNameText");
            mapImageBig = transform.FindChildComponent<DownloadableIcon>("MapFound/MapImageBig");

            Button continueButton = transform.FindChildComponent<Button>("MapFound/ButtonContinue");
            Button leaveButton = transform.FindChildComponent<Button>("MapFound/ButtonLeave");

            continueButton.onClick.AddListener(() =>
            {
                // Continue shows the confirmed scene's name and description and loads it straight
                // away, without the one-second wait.
                HideLeaveMessageButtons();

                mapNameText.text =
                    LocalizationManager.instance.GetLocalizedValue(MatchSearchingModel.ConfirmedScene);
                mapDescriptionText.text =
                    LocalizationManager.instance.GetLocalizedValue(MatchSearchingModel.ConfirmedScene + "_description");

                StartConfirmedSceneLoading();
            });

            leaveButton.onClick.AddListener(() =>
            {
                LobbyNet.instance.DisconnectFromGameServer();
                MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
                // Leaving costs 25 points from the first rating entry, clamped at zero. A score of
                // 10 becomes 0, and a score of 40 becomes 15.
                if (LobbyNet.instance.Users.rating.data[0].score + (-25) < 0)
                {
                    LobbyNet.instance.Users.rating.data[0].score = 0;
                }
                else
                {
                    LobbyNet.instance.Users.rating.data[0].score += (-25);
                }
                
                // Refreshes the displayed user info so that the changed score appears.
                MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
                Hide();
            });

            continueButtonConcealer = new SimpleObjectConcealer(continueButton.gameObject);
            leaveButtonConcealer = new SimpleObjectConcealer(leaveButton.gameObject);
        }

        private void GetLocalizedTexts()
        {
            scanningLocalized = LocalizationManager.instance.GetLocalizedValue("ScanningText");
            scanningFinishedLocalized = LocalizationManager.instance.GetLocalizedValue("ScanningFinished");
            searchingTimeLeftLocalized = LocalizationManager.instance.GetLocalizedValue("SearchingTimeLeft");
        }

        private void ShowMatchSearchingScreen()
        {
            headerText.text = scanningLocalized;

            mapsMoverTransform.gameObject.SetActive(true);
            mapsMiniImagesMover.MovementEnabled = true;

            mapsMiniImagesMoverAnimation.PlayQueued(CommonAnimations.ShowCanvasGroup.ToString(),
                QueueMode.CompleteOthers);
            timeLeftText.enabled = true;

            // For example, a value of 8.4 makes the label show 8 and count down to 0.
            searchingTimeLeft = Random.Range(MIN_SEARCHING_TIME, MAX_SEARCHING_TIME);
            isMapSearchingScreen = true;
        }

        private void HideMatchSearchingScreen()
        {
            mapsMiniImagesMoverAnimation.PlayQueued(CommonAnimations.HideCanvasGroup.ToString(),
                QueueMode.CompleteOthers);
            isMapSearchingScreen = false;
        }

        private void InitMapsMiniImagesMover()
        {
            mapsMoverTransform = transform.FindChildComponent<RectTransform>("MapsViewport");
            RectTransform mapInfoTransform = transform.FindChildComponent<RectTransform>("MapsViewport/MapInfoPrefab");
            mapInfoObject = new ScaledMapInfoObject(new MapInfoObject(mapInfoTransform));
            mapsMiniImagesMover = new HorizontalLoopedMover(mapsMoverTransform, this);
            mapsMiniImagesMover.MovementDirection = MovementDirection.Left;
            mapsMiniImagesMover.SetMinSpacing(100);
            mapsMiniImagesMover.SetMinWorkingSpaceSize(Screen.currentResolution.width);
            mapsMiniImagesMover.Speed = 350;

            for (int i = 0; i < ItemsManager.Instance.MapsInfo.Length; i++)
            {
                MapInfoObject newMapInfoObject = null;
                if (i == 0)
                {
                    // The first map reuses the template tile already in the viewport, and later
                    // maps wrap clones of it, so each map in MapsInfo gets one tile.
                    newMapInfoObject = mapInfoObject;
                }
                else
                {
                    newMapInfoObject = new ScaledMapInfoObject(mapInfoObject.Clone());
                }

                newMapInfoObject.SetName(LocalizationManager.instance.GetLocalizedValue(ItemsManager.Instance.MapsInfo[i].name));
                newMapInfoObject.SetUnlockLevel(ItemsManager.Instance.MapsInfo[i].levelRequirement);
                newMapInfoObject.TryDownloadImage(ItemsManager.Instance.MapsInfo[i].name);
                mapsMiniImagesMover.AddObserver(newMapInfoObject);
            }

            // The strip stays inactive until ShowMatchSearchingScreen turns it on.
            mapsMoverTransform.gameObject.SetActive(false);
        }

        private void UpdateSearchingTimeLeft()
        {
            searchingTimeLeft -= Time.deltaTime;

            // The label changes only when the truncated value changes and is not negative. Casting
            // truncates toward zero, so 0.5 shows 0, and negative values leave the last label in
            // place.
            if ((int)searchingTimeLeft != lastShowedSearchingTime && searchingTimeLeft >= 0)
            {
                timeLeftText.text = string.Format(searchingTimeLeftLocalized, ((int)searchingTimeLeft).ToString());
                lastShowedSearchingTime = (int)searchingTimeLeft;
            }

            // Both conditions are needed. With 0.8 seconds left but no confirmed scene, the
            // countdown keeps running past zero until the server confirms one.
            bool searchingIsFinished = searchingTimeLeft < WAITING_TIME_AFTER_SEARCHING
                                       && MatchSearchingModel.ConfirmedScene != null;
            if (searchingIsFinished)
            {
                HideMatchSearchingScreen();
                ShowConfirmedMapScreen(false);
            }
        }

        private void UpdateWaitingTimeLeft()
        {
            waitingTimeLeft -= Time.deltaTime;
            if (waitingTimeLeft <= 0)
            {
                // The flag is cleared before loading, so the load starts only once.
                isWaitingForSceneLoadingStart = false;
                StartConfirmedSceneLoading();
            }
        }

        private void StartConfirmedSceneLoading()
        {
            SceneLoader.LoadScene(MatchSearchingModel.ConfirmedScene, SceneLoader.SceneType.Game);
        }

        protected override void Notify()
        {
            // Every observer registered through the base class is ticked here.
            for (int i = 0; i < observers.Count; i++)
            {
                observers[i].Update();
            }
        }

        private void Update()
        {
            if (isMapSearchingScreen)
            {
                UpdateSearchingTimeLeft();
            }

            if (isWaitingForSceneLoadingStart)
            {
                UpdateWaitingTimeLeft();
            }

            // This runs every frame, whether or not a search is active.
            Notify();
        }
        private void DelayedInvoke(System.Action action, float time)
        {
            StartCoroutine(DelayedInvokeIEnumerator(action, time));
        }

        private System.Collections.IEnumerator DelayedInvokeIEnumerator(System.Action action, float time)
        {
            yield return new WaitForSeconds(time);
            if (action != null)
            {
                action();
            }
        }

        private void ShowMessageAboutExtractors()
        {
            var backButton = new MessagesPanelView.ButtonParams()
            {
                text = LocalizationManager.instance.GetLocalizedValue("Back"),
                action = () => {
                    GameClient.Audio.AudioManager.PlayUISound(
                        MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
                    MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
                }
            };

            var continueButton = new MessagesPanelView.ButtonParams()
            {
                text = ToLowerBesidesFirst(LocalizationManager.instance.GetLocalizedValue("Continue")),
                action = () => {
                    GameClient.Audio.AudioManager.PlayUISound(
                        MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
                    MainMenuApplication.Instance.View.MatchSearchingView.StartSearching();
                    MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
                }
            };

            string messageHeader = LocalizationManager.instance.GetLocalizedValue("WarningAboutMissingExtractorHeader");
            string messageText = LocalizationManager.instance.GetLocalizedValue("WarningAboutMissingExtractorText");

            MainMenuApplication.Instance.View.MessagesPanelView
                .ShowMessage(
                    messageHeader,
                    messageText,
                    new [] { backButton, continueButton });
        }

        private void ShowMessageAboutBrokenWeapon(int damageReduce)
        {
            var backButton = new MessagesPanelView.ButtonParams()
            {
                text = LocalizationManager.instance.GetLocalizedValue("Back"),
                action = MainMenuApplication.Instance.View.MessagesPanelView.HideMessage
            };

            var continueButton = new MessagesPanelView.ButtonParams()
            {
                text = ToLowerBesidesFirst(LocalizationManager.instance.GetLocalizedValue("Continue")),
                action = () => {
                    MainMenuApplication.Instance.View.MatchSearchingView.StartSearching();
                    MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
                }
            };

            string messageHeader = LocalizationManager.instance.GetLocalizedValue("WarningAboutBrokenWeaponHeader");
            string messageText = string.Format(LocalizationManager.instance.GetLocalizedValue("WarningAboutBrokenWeaponText"), damageReduce);

            MainMenuApplication.Instance.View.MessagesPanelView
                .ShowMessage(
                    messageHeader,
                    messageText,
                    new [] { backButton, continueButton });
        }

        private string ToLowerBesidesFirst(string str)
        {
            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder(str);
            strBuilder[0] = char.ToUpper(strBuilder[0]);
            for (int i = 1; i < strBuilder.Length; i++)
            {
                strBuilder[i] = char.ToLower(strBuilder[i]);
            }

            return strBuilder.ToString();
        }

        private void OnDestroy()
        {
            // The event is static, so unsubscribing on destroy stops it from calling into a
            // destroyed screen.
            MatchSearchingModel.OnSceneConfirmed -= ProcessSceneConfirming;
        }

        private void Awake()
        {
            MatchSearchingModel.OnSceneConfirmed += ProcessSceneConfirming;
        }

        private void ProcessSceneConfirming(string sceneName)
        {
            // Confirmations are acted on here only while the player is already in a match; a
            // normal search polls ConfirmedScene in UpdateSearchingTimeLeft instead. An empty or
            // null scene name shows nothing.
            if(LobbyNet.instance.InMatch)
            {
                if(string.IsNullOrEmpty(sceneName))
                {
                    return;
                }
                ShowConfirmedMapScreen(true);
            }
        }
    }
}
