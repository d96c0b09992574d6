/*
 * Drives the mobile profile panel, which has three tabs: profile, leagues map and leaderboards. It
 * binds its widgets by child name, fills level, experience, rating and league data from the user
 * model, and opens or closes the panel through the main menu Animator's "ProfileWindow" flag.
 * Opening and closing also report Active or NotActive through the mediator. Each frame, Update
 * runs two polling state machines: one loads the VK avatar texture, and the nested VkOption tracks
 * group membership and join requests. Messages that VkOption leaves in its message field are shown
 * in a shared popup. Two nested helpers drive the Google link button and the account choice popup.
 */
using System;
using System.Linq;
using static Common.Lobby.Protocol.C2L;
using GameClient.Managers;
using GameClient.Network;
using static GameClient.Launcher;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Common;
using ES;
using Common.Debug;
using GameClient.UI.MainMenu.Models;

namespace GameClient.UI.MainMenu.Views
{
    public class UserInfoViewMobile : UserInfoView
    {
        /// <summary>
        /// Tabs of the panel; UpdateWindows shows only the one stored in currentWindow and disables
        /// that tab's button.
        /// </summary>
        public enum WindowType {
            Profile,
            LeaguesMap,
            Leaderboards
        }

        private Text nickNameLabel;
        private Text currentLevelLabel;
        private Text nextLevelLabel;
        private Text currentRankLabel;
        private Text nextRankLabel;
        private Text upgradePointsLabel;
        private Text currentExperienceLabel;
        private Text requiredExperienceLabel;
        private Text xpAmountLabel;
        private Text ratingAmountLabel;

        private MainMenuInfo info;

        private GameObject profileWindow;
        private GameObject leaguesMapWindow;
        private GameObject leaderboardsWindow;

        private LeaderboardsView leaderboardsView;

        private Button profileButton;
        private Button leaguesMapButton;
        private Button leaderboardsButton;

        private Image currentRankIcon;
        private Image nextRankIcon;
        private Scrollbar xpProgressbar;
        private Scrollbar ratingProgressbar;

        private Button closeButton;
        private Button openProfileButton;
        private Button openLeaderboardsButton;
        private Animator mainMenuAnimator;
        private GoogleLinkOption googleLinkOption;
        private VkOption vkOption;
        private GameObject messageWindowObject;
        private Text messageWindowText;
        private AccountChoiceWindow accountChoiceWindow;
        private Image defaultAvatarImage;
        private RawImage avatarImage;
        private GameObject changeNamePriceContainer;

        private AuthorizationType linkType;

        /// <summary>
        /// Selected tab; it is set by Open and by the three tab buttons, and it persists while the
        /// panel is closed.
        /// </summary>
        private WindowType currentWindow;

        /// <summary>
        /// VK user id whose avatar was last requested; it is reset to 0 on logout so a later login
        /// reads as a different user and triggers a reload.
        /// </summary>
        private int lastVkUserIdAvatar;
        /// <summary>
        /// Step of the avatar loading state machine advanced in Update; it starts at Inactive, the
        /// enum's first value.
        /// </summary>
        private AvatarLoadingState avatarLoadingState;
        /// <summary>
        /// Texture download in flight; it is non-null only in the DownloadingImage state and is
        /// disposed and cleared when that state ends.
        /// </summary>
        private UnityWebRequest downloadingAvatarRequest;

        /// <summary>
        /// Only the activity part of the mediator message is used; everything else in the info is
        /// ignored here.
        /// </summary>
        public override void Notify(MainMenuInfo info)
        {
            ProcessActivityInfo(info.activityInfo);
        }

        /// <summary>
        /// Marks the shared info as a state change and broadcasts it; without a mediator nothing is
        /// sent.
        /// </summary>
        private void SendStateChanged(ActivityState state)
        {
            if(mediator == null)
                return;

            // stateChanged is set together with state so receivers such as ProcessActivityInfo can
            // tell a transition from a plain refresh.
            info.activityInfo.stateChanged = true;
            info.activityInfo.state = state;

            mediator.Send(info, this);
        }

        /// <summary>
        /// Closes the panel only when the message reports a transition to NotActive; other states
        /// or unchanged messages are ignored.
        /// </summary>
        private void ProcessActivityInfo(ActivityInfo info) 
        {
            if(!info.stateChanged || info.state != ActivityState.NotActive)
                return;
            
            Close();
        }

        /// <summary>
        /// Resolves every widget from the hierarchy and wires all click handlers; it must run
        /// before Update, RefreshUserInfo or Open, which use these fields.
        /// </summary>
        protected override void BindGameObjects(TopPanelView topPanelView)
        {
            base.BindGameObjects(topPanelView);

            // The panel starts invisible.
            transform.GetComponent<CanvasGroup>().alpha = 0;

            var profileTransform = transform.Find("Profile*");
            profileWindow = profileTransform.gameObject;
            var avatarTransform = profileTransform.Find("Avatar*");
            defaultAvatarImage = avatarTransform.Find("DefaultImage*").GetComponent<Image>();
            avatarImage = avatarTransform.GetComponent<RawImage>();
            // The avatar RawImage stays hidden and the default image shows until a VK avatar
            // finishes downloading.
            avatarImage.enabled = false;
            leaguesMapWindow = transform.Find("LeaguesMap*").gameObject;
            leaderboardsWindow = transform.Find("Leaderboards*").gameObject;
            leaderboardsView = leaderboardsWindow.GetComponent<LeaderboardsView>();
            messageWindowObject = profileTransform.Find("MessageWindow*").gameObject;
            messageWindowText = messageWindowObject.transform.Find("Window*/Text*").GetComponent<Text>();
            // The message popup starts hidden; Update shows it whenever VkOption leaves a message,
            // and its button hides it again.
            messageWindowObject.SetActive(false);
            messageWindowObject.transform.Find("Window*/Button*").GetComponent<Button>().onClick.AddListener(() => {
                messageWindowObject.SetActive(false);
            });

            nickNameLabel = profileTransform.FindChildComponent<Text>("Nickname*");
            currentLevelLabel = profileTransform.FindChildComponent<Text>("XpProgressBar*/PlayerLevelCurrent*");
            nextLevelLabel = profileTransform.FindChildComponent<Text>("XpProgressBar*/PlayerLevelNext*");
            currentRankLabel = profileTransform.FindChildComponent<Text>("RatingInfoBg*/CurrentLeagueName*");
            nextRankLabel = profileTransform.FindChildComponent<Text>("RatingInfoBg*/NextLeagueName*");
            upgradePointsLabel = profileTransform.FindChildComponent<Text>("UpgradePointsTextContainer*/Amount*");
            
            var experiencePointsTransform = profileTransform.Find("ExperiencePointsTextContainer*/Values*");
            currentExperienceLabel = experiencePointsTransform.FindChildComponent<Text>("Current*");
            requiredExperienceLabel = experiencePointsTransform.FindChildComponent<Text>("Required*");
            xpAmountLabel = profileTransform.FindChildComponent<Text>("XpProgressBar*/XpAmount*");
            ratingAmountLabel = profileTransform.FindChildComponent<Text>("RatingInfoBg*/RatingProgressBar*/RatingText*");

            xpProgressbar = profileTransform.FindChildComponent<Scrollbar>("XpProgressBar*");
            ratingProgressbar = profileTransform.FindChildComponent<Scrollbar>("RatingInfoBg*/RatingProgressBar*");

            currentRankIcon = profileTransform.FindChildComponent<Image>("RatingInfoBg*/CurrentLeagueIcon*");
            nextRankIcon = profileTransform.FindChildComponent<Image>("RatingInfoBg*/NextLeagueIcon*");

            openProfileButton = topPanelView.transform.FindChildComponent<Button>("OpenProfileButton*");
            openLeaderboardsButton = topPanelView.transform.FindChildComponent<Button>("OpenTopButton*");

            // Created before GoogleLinkOption because that helper receives this window in its
            // constructor.
            accountChoiceWindow = new AccountChoiceWindow(profileTransform.Find("AccountChoiceWindow*"));

            googleLinkOption = new GoogleLinkOption(
                profileTransform.Find("LinkOptions*/GooglePlay*"),
                accountChoiceWindow
            );
            vkOption = new VkOption(
                profileTransform.Find("LinkOptions*/Vk*"),
                this
            );

            // Each click loads and instantiates a new invite friends window from Resources.
            vkOption.inviteFriendsButton.onClick.AddListener(()=>{
                var inviteFriendsWindow = (GameObject)Instantiate(
                    UnityEngine.Resources.Load<GameObject>("Prefabs/UI/MainMenu/InviteFriendsView")
                );

                // Passing false keeps the prefab's local layout instead of preserving its world
                // position under the main canvas.
                inviteFriendsWindow.transform.SetParent(MainCanvas.Canvas.transform, false);
            });

            closeButton = transform.FindChildComponent<Button>("CloseButton*");
            closeButton.onClick.AddListener(Close);

            // The top panel buttons open the panel straight onto a chosen tab.
            openProfileButton.onClick.AddListener(() => Open(WindowType.Profile));
            openLeaderboardsButton.onClick.AddListener(() => Open(WindowType.Leaderboards));

            var changeNameTransform = profileTransform.Find("ChangeName*");
            changeNameTransform.FindChildComponent<Button>("ChangeNicknameButton*").onClick.AddListener(ShowChangeNameWindow);
            
            profileButton = transform.FindChildComponent<Button>("ProfileButton*");
            profileButton.onClick.AddListener(ShowProfile);

            leaguesMapButton = transform.FindChildComponent<Button>("LeaguesMapButton*");
            leaguesMapButton.onClick.AddListener(ShowLeaguesMap);

            leaderboardsButton = transform.FindChildComponent<Button>("LeaderboardsButton*");
            leaderboardsButton.onClick.AddListener(ShowLeaderboards);

            changeNamePriceContainer = changeNameTransform.Find("ChangeNickPriceContainer*").gameObject;
        }

        protected override void Update()
        {
            base.Update();

            // VkOption is polled first so a message it produces this frame is shown below in the
            // same frame.
            vkOption.Update();

            if (!string.IsNullOrEmpty(vkOption.message))
            {
                messageWindowText.text = vkOption.message;
                messageWindowObject.SetActive(true);
                // The message is cleared after display so the popup opens once per message.
                vkOption.message = null;
            }

            // While VK is logged out the default image is shown and the id is reset; the loading
            // state is left as is, so a Complete state later sees a different id on login and
            // restarts the load.
            if (!VkApi.IsLoggedIn())
            {
                avatarImage.enabled = false;
                avatarImage.texture = null;
                defaultAvatarImage.enabled = true;

                lastVkUserIdAvatar = 0;
                return;
            }

            // Advances the avatar load by at most one step per frame: Inactive → WaitingAvatarUrl
            // → DownloadingImage → Complete, with Error as a dead end until Open resets it.
            switch (avatarLoadingState)
            {
                case AvatarLoadingState.Inactive:
                    // The id is recorded at request time so Complete can detect a later account
                    // switch.
                    lastVkUserIdAvatar = VkApi.UserId;
                    VkApi.GetAvatarUrlRequest();
                    avatarLoadingState = AvatarLoadingState.WaitingAvatarUrl;
                    break;
                case AvatarLoadingState.WaitingAvatarUrl:
                    switch (VkApi.GetRequestStatus(VkApi.RequestType.GetAvatarUrl))
                    {
                        case VkApi.RequestStatus.InProgress:
                            break;
                        case VkApi.RequestStatus.Complete:
                            // GetTexture attaches a DownloadHandlerTexture, which the
                            // DownloadingImage step casts back to read the texture.
                            downloadingAvatarRequest = UnityWebRequest.GetTexture(VkApi.AvatarUrl);
                            downloadingAvatarRequest.Send();
                            avatarLoadingState = AvatarLoadingState.DownloadingImage;
                            break;
                        // Any status other than InProgress or Complete ends in Error.
                        default:
                            avatarLoadingState = AvatarLoadingState.Error;
                            ClientMonitor.logger.Add(LogLevel.Error, LogTag.Core, "Receiving VK Avatar URL failed!");
                            break;
                    }
                    break;
                case AvatarLoadingState.DownloadingImage:
                    // The error check comes before isDone, so a failed request never reaches the
                    // texture branch; both branches dispose the request and clear the field.
                    if (downloadingAvatarRequest.isError)
                    {
                        avatarLoadingState = AvatarLoadingState.Error;
                        ClientMonitor.logger.Add(LogLevel.Error, LogTag.Core, "Downloading AvatarImage error: " + downloadingAvatarRequest.error);
                        downloadingAvatarRequest.Dispose();
                        downloadingAvatarRequest = null;
                    }
                    else if (downloadingAvatarRequest.isDone)
                    {
                        // The downloaded texture replaces the default image only once the request
                        // is done.
                        avatarImage.texture = ((DownloadHandlerTexture)downloadingAvatarRequest.downloadHandler).texture;
                        avatarImage.enabled = true;
                        defaultAvatarImage.enabled = false;
                        downloadingAvatarRequest.Dispose();
                        downloadingAvatarRequest = null;
                        avatarLoadingState = AvatarLoadingState.Complete;
                    }
                    break;
                // Finished state watches for a user switch; a new VK id clears the avatar and
                // restarts from Inactive on the next frame.
                case AvatarLoadingState.Complete:
                    if (lastVkUserIdAvatar != VkApi.UserId)
                    {
                        avatarImage.texture = null;
                        avatarImage.enabled = false;
                        defaultAvatarImage.enabled = true;
                        avatarLoadingState = AvatarLoadingState.Inactive;
                    }
                    break;
            }
        }

        /// <summary>
        /// Pushes model values into the profile widgets and refreshes the VK and Google link views.
        /// </summary>
        public override void RefreshUserInfo()
        {
            var userInfo = MainMenuApplication.Instance.Model.UserInfoModel;

            base.RefreshUserInfo();

            SetLeaguesImages();
            nickNameLabel.text = LobbyNet.instance.CurrentProfile.PlayerName;
            currentLevelLabel.text = userInfo.UserLevel.ToString();

            // For example, with 10 level entries the last level is 9: at level 9 the next level
            // label is empty, and at level 4 it shows 5.
            if (userInfo.UserLevel != ItemsManager.Instance.LevelUpRequirements.Length - 1)
                nextLevelLabel.text = (userInfo.UserLevel + 1).ToString();
            else nextLevelLabel.text = string.Empty;

            upgradePointsLabel.text = userInfo.UpgradePoints.ToString();

            // Copies the fill amount that the base refresh has already computed for the shared
            // experience image.
            xpProgressbar.size = xpProgressImage.fillAmount;
            currentExperienceLabel.text = userInfo.Experience.ToString();
            var levelUpInfo = ItemsManager.Instance.LevelUpRequirements;
            // Shows the next level's requirement, or the current one at the top level; with 10
            // entries, level 4 reads entry 5, and level 9 reads entry 9 because 9 + 1 >= 10.
            requiredExperienceLabel.text =
                (userInfo.UserLevel + 1 >= levelUpInfo.Length
                     ? levelUpInfo[userInfo.UserLevel].experienceRequirement
                     : levelUpInfo[userInfo.UserLevel + 1].experienceRequirement).ToString();

            // The numerator is experience above the current level's threshold, and the denominator
            // is the text just written; for example, 1500 experience with thresholds 1000 and 2000
            // gives "500/2000".
            xpAmountLabel.text = string.Format("{0}/{1}",
                                               (userInfo.Experience - levelUpInfo[userInfo.UserLevel].experienceRequirement).ToString(),
                                               requiredExperienceLabel.text);
            SetRatingScrollbarAndLabels();

            vkOption.UpdateView();
            vkOption.RefreshGroupMemberInfo();
            googleLinkOption.UpdateView();

            // The price is shown only when no free name changes are left, matching the charge
            // check in ShowChangeNameWindow.
            changeNamePriceContainer.SetActive(LobbyNet.instance.CurrentProfile.FreeNameChangesCount == 0);
        }

        /// <summary>
        /// Syncs the three tab objects and their buttons with currentWindow; the selected tab's
        /// button is disabled so it cannot be reselected.
        /// </summary>
        private void UpdateWindows()
        {
            profileWindow.SetActive(currentWindow == WindowType.Profile);
            leaguesMapWindow.SetActive(currentWindow == WindowType.LeaguesMap);
            leaderboardsWindow.SetActive(currentWindow == WindowType.Leaderboards);

            // The league selector is reset each time the leaderboards tab is shown.
            if(currentWindow == WindowType.Leaderboards)
                leaderboardsView.ResetLeagueSelector();

            profileButton.interactable = currentWindow != WindowType.Profile;
            leaguesMapButton.interactable = currentWindow != WindowType.LeaguesMap;
            leaderboardsButton.interactable = currentWindow != WindowType.Leaderboards;
        }
        
        /// <summary>
        /// Selects a tab, then shows the panel through the animator; it can be called while the
        /// panel is already open just to switch tabs.
        /// </summary>
        public void Open(WindowType windowType)
        {
            currentWindow = windowType;
            UpdateWindows();

            // The Animator is fetched lazily on first use and shared with Close.
            if(mainMenuAnimator == null)
                mainMenuAnimator = MainMenuApplication.Instance.GetComponent<Animator>();

            // Other main menu panels are disabled on every Open, even when the panel was already
            // showing.
            MainMenuApplication.Instance.View.SetAllPanelsDisabled();
            
            // Active is reported only on the closed-to-open transition, so switching tabs while
            // open sends nothing.
            if(!mainMenuAnimator.GetBool("ProfileWindow"))
            {
                mainMenuAnimator.SetBool("ProfileWindow", true);

                SendStateChanged(ActivityState.Active);
            }

            vkOption.UpdateView();
            vkOption.RefreshGroupMemberInfo();
            googleLinkOption.UpdateView();

            // A failed avatar load is retried only when the panel is opened again; Update then
            // restarts from Inactive.
            if (avatarLoadingState == AvatarLoadingState.Error)
                avatarLoadingState = AvatarLoadingState.Inactive;
        }

        /// <summary>
        /// Hides the panel and reports NotActive; calling it while already closed does nothing
        /// because of the animator flag check.
        /// </summary>
        public void Close()
        {
            if(mainMenuAnimator == null)
                mainMenuAnimator = MainMenuApplication.Instance.GetComponent<Animator>();

            if(!mainMenuAnimator.GetBool("ProfileWindow"))
                return;

            // NotActive is sent before the animator flag is cleared.
            SendStateChanged(ActivityState.NotActive);

            mainMenuAnimator.SetBool("ProfileWindow", false);
        }

        /// <summary>
        /// Opens the popup that lets the player pick between two accounts at the given levels.
        /// </summary>
        public void ShowAccountsToLink(int newLevel, int oldLevel)
        {
            accountChoiceWindow.Show(newLevel, oldLevel);
        }

        /// <summary>
        /// With no free renames and fewer than 25 hard currency, the bank opens instead; for
        /// example, 24 opens the bank, while 25 or any free rename opens the name change prefab.
        /// </summary>
        private void ShowChangeNameWindow()
        {
            if (LobbyNet.instance.CurrentProfile.FreeNameChangesCount == 0 &&
                LobbyNet.instance.CurrentProfile.HardCurrency < 25)
            {
                MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.HardCurrency);
                return;
            }
            
            var nameChange = (GameObject)Instantiate(
                UnityEngine.Resources.Load<GameObject>("Prefabs/UI/MainMenu/NameChange")
            );

            nameChange.transform.SetParent(MainCanvas.Canvas.transform, false);
        }

        /// <summary>
        /// Tab handlers only switch the visible tab; unlike Open they do not touch the animator or
        /// the mediator.
        /// </summary>
        private void ShowProfile()
        {
            currentWindow = WindowType.Profile;
            UpdateWindows();
        }

        private void ShowLeaguesMap()
        {
            currentWindow = WindowType.LeaguesMap;
            UpdateWindows();
        }

        private void ShowLeaderboards()
        {
            currentWindow = WindowType.Leaderboards;
            UpdateWindows();
        }

        private void SetLeaguesImages()
        {
            var userInfo = MainMenuApplication.Instance.Model.UserInfoModel;

            SetLeagueImage(userInfo.League, currentRankIcon);

            // The icon for the league above is hidden by a clear color when SetLeagueImage reports
            // false for that index, for example at the top league.
            if (SetLeagueImage(userInfo.League + 1, nextRankIcon))
                nextRankIcon.color = Color.white;
            else nextRankIcon.color = Color.clear;
        }

        /// <summary>
        /// Fills the rating bar as progress between the current league's decrease and increase
        /// ratings, or shows a full bar at the last league.
        /// </summary>
        private void SetRatingScrollbarAndLabels()
        {
            var currentUserInfo = MainMenuApplication.Instance.Model.UserInfoModel;
            var userLeague = new League();
            // When the lookup fails, userLeague keeps the default-constructed League created
            // above.
            LobbyNet.instance.Items.league.TryGetCopy(currentUserInfo.League, out userLeague);

            ratingAmountLabel.text = currentUserInfo.Rating.ToString();
            currentRankLabel.text = LocalizationManager.instance.GetLocalizedValue("Rank_" + currentUserInfo.League);

            // A next league exists only when the index one above is within LeaguesInfo; with 5
            // entries, league 4 falls to the else branch.
            if ((ItemsManager.Instance.LeaguesInfo.Length > (int)(currentUserInfo.League + 1)))
            {
                // For example, decreaseRating 1000, increaseRating 1500 and rating 1200 give (1200
                // - 1000) / 500 = 0.4.
                ratingProgressbar.size = (float)(currentUserInfo.Rating - userLeague.decreaseRating)/(float)(userLeague.increaseRating - userLeague.decreaseRating);
                nextRankLabel.text = LocalizationManager.instance.GetLocalizedValue("Rank_" + (currentUserInfo.League + 1));
            }
            else
            {
                // At the last league the bar is full and no next rank name is shown.
                ratingProgressbar.size = 1;
                nextRankLabel.text = String.Empty;
            }
        }

        private enum AvatarLoadingState {
            Inactive,
            WaitingAvatarUrl, // We're waiting for receiving avatar url
            DownloadingImage, // We're downloading an image on the link
            Complete, // We have an avatar
            Error // We failed to receive avatar url or download image
        }

        /// <summary>
        /// Drives the Google link button: a click logs out and refreshes at once when linked, and
        /// otherwise starts linking; the label is refreshed later through UpdateView from
        /// RefreshUserInfo and Open.
        /// </summary>
        private sealed class GoogleLinkOption
        {
            private Text linkedText;
            private GameObject linkButtonObj;
            private GameObject achievementsButtonObj;
            private Image linkedImage;
            private Button linkButton;

            public GoogleLinkOption(Transform optionTransform, AccountChoiceWindow accountChoiceWindow)
            {
                linkButtonObj = optionTransform.FindChildObject("LinkButton*");
                linkedText = linkButtonObj.transform.Find("Text*").GetComponent<Text>();
                linkedImage = optionTransform.FindChildComponent<Image>("AccountLinkedImage*");
                linkButton = optionTransform.FindChildComponent<Button>("LinkButton*");

                linkButton.onClick.AddListener(() =>
                {
                    if (LoginManager.instance.GoogleLoggedIn())
                    {
                        LoginManager.instance.GoogleLogout();
                        UpdateView();
                    }
                    else
                        LoginManager.instance.LinkGoogle(LinkType.Default);
                });
            }

            /// <summary>
            /// The label and the linked marker both follow GoogleLoggedIn.
            /// </summary>
            public void UpdateView()
            {
                if (LoginManager.instance.GoogleLoggedIn())
                    linkedText.text = LocalizationManager.instance.GetLocalizedValue("VkLogout");
                else
                    linkedText.text = LocalizationManager.instance.GetLocalizedValue("VkLogin");

                linkedImage.enabled = LoginManager.instance.GoogleLoggedIn();
            }
        }

        /// <summary>
        /// Drives the VK link block; its Update, polled by the outer Update, runs the group
        /// membership checks and join requests and shows a spinner while any is pending.
        /// </summary>
        private sealed class VkOption
        {
            /// <summary>
            /// Membership check order: Inactive starts the app group check, UpdateVkAppGroup waits
            /// for it, UpdateVkGamesGroup waits for the second check, and Complete idles while
            /// polling any join request.
            /// </summary>
            private enum UpdateGroupState
            {
                Inactive,
                UpdateVkAppGroup,
                UpdateVkGamesGroup,
                Complete
            }

            private GameObject buttons;
            private Text linkedText;
            private Text awardText;
            private GameObject linkButtonObj;
            private GameObject achievementsButtonObj;
            private Image linkedImage;
            private Image hardCurrencyIcon;
            private Button linkButton;
            public Button inviteFriendsButton;
            public GameObject loadingImageObject;
            public float loadingImageRotationAngle;
            /// <summary>
            /// Pending popup text; the outer Update shows it and sets it back to null.
            /// </summary>
            public string message;

            /// <summary>
            /// Set by the group buttons after a join request and cleared once that request leaves
            /// InProgress; while set, the spinner stays visible even in the Complete state.
            /// </summary>
            private bool groupJoinInProgress;
            private UpdateGroupState currentUpdateGroupState;

            private bool isMemberVkAppGroup;
            private bool isMemberVkGamesGroup;

            /// <summary>
            /// Wires the link, invite and group buttons; the view argument is not stored.
            /// </summary>
            public VkOption(Transform optionTransform, UserInfoViewMobile view)
            {
                var buttonsTransform = optionTransform.Find("Buttons*");
                buttons = buttonsTransform.gameObject;
                loadingImageObject = optionTransform.Find("LoadingImage*").gameObject;
                linkButtonObj = buttonsTransform.FindChildObject("LinkButton*");
                linkedText = linkButtonObj.transform.Find("Text*").GetComponent<Text>();
                linkedImage = optionTransform.FindChildComponent<Image>("AccountLinkedImage*");
                inviteFriendsButton = buttonsTransform.FindChildObject("InviteButton*").GetComponent<Button>();

                linkButton = buttonsTransform.FindChildComponent<Button>("LinkButton*");
                
                // Toggles the link: when logged in it logs out and refreshes the label, otherwise
                // it starts VK linking.
                linkButton.onClick.AddListener(() =>
                {
                    if (LoginManager.instance.VkLoggedIn())
                    {
                        LoginManager.instance.VkLogout();
                        UpdateView();
                    }
                    else
                        LoginManager.instance.LinkVk(LinkType.Default);
                });

                // Without a VK login this button starts linking instead of acting on the group.
                buttonsTransform.FindChildComponent<Button>("ApplicationGroupButton*").onClick.AddListener(() =>
                {
                    if (!VkApi.IsLoggedIn())
                    {
                        LoginManager.instance.LinkVk(LinkType.Default);
                        return;
                    }

                    // Membership comes from the last completed check; members get the group
                    // opened, and non-members get a join request that Update polls in its default
                    // case.
                    if (isMemberVkAppGroup)
                    {
                        VkApi.OpenGroup(ConfigStorage.vkAppGroupId);
                    }
                    else
                    {
                        VkApi.GroupJoinRequest(ConfigStorage.vkAppGroupId);
                        groupJoinInProgress = true;
                    }
                });

                // Same flow as the app group button, but for the group id given as the literal
                // 78616012, which is also used in the membership check.
                buttonsTransform.FindChildComponent<Button>("VkGamesGroupButton*").onClick.AddListener(() =>
                {
                    if (!VkApi.IsLoggedIn())
                    {
                        LoginManager.instance.LinkVk(LinkType.Default);
                        return;
                    }

                    if (isMemberVkGamesGroup)
                    {
                        VkApi.OpenGroup(78616012);
                    }
                    else
                    {
                        VkApi.GroupJoinRequest(78616012);
                        groupJoinInProgress = true;
                    }
                });
            }
            
            public void UpdateView()
            {
                if (LoginManager.instance.VkLoggedIn())
                    linkedText.text = LocalizationManager.instance.GetLocalizedValue("VkLogout");
                else
                    linkedText.text = LocalizationManager.instance.GetLocalizedValue("VkLogin");

                linkedImage.enabled = LoginManager.instance.VkLoggedIn();
                // Invite needs a VK login, checked through VkApi rather than LoginManager.
                inviteFriendsButton.interactable = VkApi.IsLoggedIn();
            }

            /// <summary>
            /// Requests a new membership check; it only restarts from Complete, so a check already
            /// under way is not interrupted.
            /// </summary>
            public void RefreshGroupMemberInfo()
            {
                if (currentUpdateGroupState == UpdateGroupState.Complete)
                    currentUpdateGroupState = UpdateGroupState.Inactive;
            }
            
            /// <summary>
            /// Runs once per frame: it updates the spinner or button visibility, then advances at
            /// most one state machine step.
            /// </summary>
            public void Update(){
                // While a check or join is pending, the buttons are replaced by a spinner;
                // otherwise the buttons return and the method stops, since nothing needs polling.
                if(currentUpdateGroupState != UpdateGroupState.Complete || groupJoinInProgress){
                    loadingImageRotationAngle += Time.unscaledDeltaTime * 360;
                    // The spinner turns one full revolution per real-time second; for example, a
                    // 0.5 s frame adds 180 degrees, and the modulo keeps the angle in [0, 360).
                    loadingImageRotationAngle %= 360;
                    loadingImageObject.transform.localRotation = Quaternion.Euler(0f, 0f, loadingImageRotationAngle);
                    buttons.SetActive(false);
                    loadingImageObject.SetActive(true);
                }else{
                    buttons.SetActive(true);
                    loadingImageObject.SetActive(false);
                    return;
                }

                // In the editor the method stops after the spinner step, so no VK requests are
                // issued and the state stays as it is.
                if (Application.isEditor)
                    return;

                // Without a VK login the checks are skipped: the state is marked Complete and the
                // buttons are shown, so clicking them starts linking.
                if (!VkApi.IsLoggedIn())
                {
                    currentUpdateGroupState = UpdateGroupState.Complete;
                    buttons.SetActive(true);
                    loadingImageObject.SetActive(false);
                    return;
                }

                VkApi.RequestStatus status;
                // Both membership steps poll the same GroupIsMember request type, so the second
                // request is sent only after the first has finished.
                switch (currentUpdateGroupState)
                {
                    case UpdateGroupState.Inactive:
                        currentUpdateGroupState = UpdateGroupState.UpdateVkAppGroup;
                        VkApi.GroupIsMemberRequest(ConfigStorage.vkAppGroupId);
                        break;

                    // Any finished status other than Complete is reported with its numeric value,
                    // clears both flags and ends the sequence without checking the second group.
                    case UpdateGroupState.UpdateVkAppGroup:
                        status = VkApi.GetRequestStatus(VkApi.RequestType.GroupIsMember);

                        if (status != VkApi.RequestStatus.InProgress)
                        {
                            if (status == VkApi.RequestStatus.Complete)
                            {
                                isMemberVkAppGroup = VkApi.GroupIsMember();
                                currentUpdateGroupState = UpdateGroupState.UpdateVkGamesGroup;
                                // The second membership check starts in the same frame the first
                                // result is read.
                                VkApi.GroupIsMemberRequest(78616012);
                            }
                            else
                            {
                                message = string.Format(LocalizationManager.instance.GetLocalizedValue("VkGeneralError"), (int) status);
                                isMemberVkAppGroup = false;
                                isMemberVkGamesGroup = false;
                                currentUpdateGroupState = UpdateGroupState.Complete;
                            }
                        }
                        break;

                    // A failure here clears only the second flag; the app group result already
                    // read is kept.
                    case UpdateGroupState.UpdateVkGamesGroup:
                        status = VkApi.GetRequestStatus(VkApi.RequestType.GroupIsMember);

                        if (status != VkApi.RequestStatus.InProgress)
                        {
                            if (status == VkApi.RequestStatus.Complete)
                            {
                                isMemberVkGamesGroup = VkApi.GroupIsMember();
                                currentUpdateGroupState = UpdateGroupState.Complete;
                            }
                            else
                            {
                                message = string.Format(LocalizationManager.instance.GetLocalizedValue("VkGeneralError"), (int) status);
                                isMemberVkGamesGroup = false;
                                currentUpdateGroupState = UpdateGroupState.Complete;
                            }
                        }
                        break;

                    // Complete state: only a pending join is polled; success shows a message and
                    // restarts the membership checks so the buttons reflect the new membership.
                    default:
                        if (groupJoinInProgress)
                        {
                            status = VkApi.GetRequestStatus(VkApi.RequestType.GroupJoin);

                            if (status != VkApi.RequestStatus.InProgress)
                            {
                                // The flag is cleared before the outcome is handled, so the
                                // spinner stops on the next frame whether the join succeeded or
                                // failed.
                                groupJoinInProgress = false;
                                if(status == VkApi.RequestStatus.Complete)
                                {
                                    message = LocalizationManager.instance.GetLocalizedValue("VkJoinGroupSuccess");
                                    RefreshGroupMemberInfo();
                                }
                                else
                                    message = string.Format(LocalizationManager.instance.GetLocalizedValue("VkJoinGroupError"), (int) status);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Popup for choosing which account to keep when linking; a click on its root object or on
        /// cancel closes it, and cancel also logs VK out when the pending link is VK.
        /// </summary>
        private sealed class AccountChoiceWindow
        {
            private static string OPEN_ANIMATION_NAME = "OpenChoiceWindow";
            private static string CLOSE_ANIMATION_NAME = "CloseChoiceWindow";

            private Animation animation;
            private Button takeMineButton;
            private Button takeTheirsButton;
            private Button cancelButton;
            private Text takeMineLabel;
            private Text takeTheirsLabel;

            public AccountChoiceWindow(Transform transform)
            {
                animation = transform.GetComponent<Animation>();

                takeMineButton = transform.FindChildComponent<Button>("Window*/TakeMineButton*");
                takeTheirsButton = transform.FindChildComponent<Button>("Window*/TakeTheirsButton*");
                cancelButton = transform.FindChildComponent<Button>("Window*/CancelButton*");
                takeMineLabel = transform.FindChildComponent<Text>("Window*/TakeMineButton*/Text*");
                takeTheirsLabel = transform.FindChildComponent<Text>("Window*/TakeTheirsButton*/Text*");

                // The root object's own Button acts as the background click that dismisses the
                // popup.
                transform.GetComponent<Button>().onClick.AddListener(Close);
                cancelButton.onClick.AddListener(() =>
                {
                    if (LoginManager.instance.LinkType == AuthorizationType.Vk)
                        VkApi.Logout();
                    Close();
                });
            }

            /// <summary>
            /// Plays the open animation, fills both labels with the given levels and rebinds the
            /// choice buttons.
            /// </summary>
            public void Show(int levelNew, int levelOld)
            {
                // PlayNow starts the animation right away instead of waiting behind one already
                // playing.
                animation.PlayQueued(OPEN_ANIMATION_NAME, QueueMode.PlayNow);
                takeMineLabel.text = string.Format(LocalizationManager.instance.GetLocalizedValue("UseCurrent"), levelNew);
                takeTheirsLabel.text = string.Format(LocalizationManager.instance.GetLocalizedValue("UseOld"), levelOld);
                // Old listeners are removed first so repeated Show calls do not stack several Link
                // calls on one click.
                takeMineButton.onClick.RemoveAllListeners();
                takeMineButton.onClick.AddListener(() =>
                {
                    LoginManager.instance.Link(LinkType.TakeMine);
                    Close();
                });
                takeTheirsButton.onClick.RemoveAllListeners();
                takeTheirsButton.onClick.AddListener(() =>
                {
                    LoginManager.instance.Link(LinkType.TakeTheirs);
                    Close();
                });
            }

            /// <summary>
            /// Only plays the close animation; it does not log out or link.
            /// </summary>
            private void Close()
            {
                animation.PlayQueued(CLOSE_ANIMATION_NAME, QueueMode.PlayNow);
            }
        }
    }
}
