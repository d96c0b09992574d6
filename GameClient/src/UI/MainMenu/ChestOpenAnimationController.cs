using System;
using UnityEngine;
using UnityEngine.UI;
using Common.Lobby;
using Common.Lobby.Protocol;
using static Common.Lobby.Protocol.L2C;
using GameClient.UI.MainMenu.Views;

// Animation controller for chest open animation
namespace GameClient.UI.MainMenu
{ 
    // Mediator will ask it about data and it will get it from the given reference
    public sealed class ChestOpenAnimationController : MonoBehaviour, IColleague<MainMenuInfo>
    {
        // Time pause between each chest content item animation spawn
        private const float TIME_BETWEEN_MATERIALS_SPAWN = 0.15f;

        // Prefabs of items that was opened from chest 
        private PrefabButtonsManager<ChestAwardButton> prefabsManager;

        // Mediator component for communication with other scripts and scenes
        private IMediator<MainMenuInfo> mediator;

        /// <summary>
        /// Reused for every message sent to the mediator; SendActivityChanged overwrites its
        /// activity fields in place before each send.
        /// </summary>
        private MainMenuInfo info;


        // Animator of this animation (contains all animations inside as states)
        private Animator animator;

        // Parent transform of transforms where material prefabs will be spawned
        private Transform contentContainerTransform;

        // Main buttn of this screen
        private Button button;

        // Text ob the main button
        private Text buttonLabel;

        // Back button of this screen
        private SelectableItemHandler backButton;

        // Object that controls chest 3d model animations
        private ChestModelAnimationsManager chest3dAnimation;

        // Call this method after chest will be spawned
        private System.Action onChestSpawnedCallback;

        /// <summary>
        /// Wraps the "open now / continue" panel shown when a pending extractor still has time
        /// left.
        /// </summary>
        private OpenOptionsButtonsObject openOptionsButtonsObj;

        // The path of the chest materials in Resources directory
        private const string CHESTS_MATERIALS_PATH = "Materials/Chests/";

        // The result of opening that will be showed when screen is opened
        private ItemAmount[] extractResult;

        /// <summary>
        /// Until this is called, SendActivityChanged returns early, so activity changes are never
        /// reported.
        /// </summary>
        public void SetMediator(IMediator<MainMenuInfo> mediator)
        {
            this.mediator = mediator;
        }

        // Extract result of opening the chest
        public void ShowChestSpawn(L2C.IBuyOperationResult result, string chestName)
        {
            // Reports the screen as active before any animation starts.
            SendActivityChanged(ActivityState.Active);

            PlayChestSpawnAnim(chestName);

            // Stored here and read later by CreateReceivedMaterials; it must be set before the
            // animator reaches the point that spawns materials.
            extractResult = result.ItemAmount;

            // Instantly open chest prefab content
            SetOnChestSpawnedCallback(chest3dAnimation.PlayOpenAnimation);
        }

        // Extract result of planning operation that was required with hard cerrency
        public void ShowChestSpawn(ActiveExtractorInfo extractorInfo)
        {
            // Reported as active even when cost turns out to be zero and nothing is shown.
            SendActivityChanged(ActivityState.Active);

            string chestName = ItemsManager.Instance.GetItemById(extractorInfo.Extractor.extract).name;
            // Converts local time to server time by removing the known client/server offset before
            // measuring the remaining time.
            TimeSpan timeLeft = extractorInfo.Extractor.endTime.Subtract
                (DateTime.Now.Subtract(MainMenuModel.ClientServerTimeDiff));
            TimeSpan freeAmount = Functions.GetExtractFreeTime(GameClient.Network.LobbyNet.instance.Users, 
                GameClient.Network.LobbyNet.instance.CurrentProfile.UserId, ItemsManager.Instance.LevelId);

            // The free part of the wait is deducted, so only the remaining paid time is charged.
            timeLeft -= freeAmount;

            // One unit of hard currency per started hour, rounded up. For example, 90 minutes left
            // gives 1.5, which rounds up to 2; 30 seconds gives 1. A zero or negative time gives 0
            // or less, and then nothing is shown.
            int cost = (int)System.Math.Ceiling(timeLeft.TotalSeconds / 3600.0f);

            // If timer left some time, do show
            if (cost > 0)
            {
                PlayChestSpawnAnim(chestName);

                // Continue button click callback 
                System.Action onContinueButtonClick = () =>
                {
                    CloseWindow();
                    openOptionsButtonsObj.Hide();
                };
                // Open chest instantly buuton click callback 
                System.Action onOpenNowButtonClick = () =>
                {
                    // If the player has enough currency, the chest opens now; otherwise the bank
                    // opens and this screen reopens after a purchase.
                    if (MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency >= cost)
                    {
                        // Block all screens components from reacting on pointer
                        MainMenuApplication.Instance.View.LockView.Enable(
                            LocalizationManager.instance.GetLocalizedValue("WaitMessageOnChestOpen"), 0.5f);

                        openOptionsButtonsObj.Hide();

                        // The lock is released only after both the extract call and the profile
                        // refresh have completed, so the balance shown is updated before input
                        // comes back.
                        GameClient.Network.LobbyNet.instance.TakeExtractedContent(extractorInfo.Id, (result) =>
                        {
                            // Save the extract result
                            extractResult = result.ItemAmount;

                            // Play opening chest animation
                            chest3dAnimation.PlayOpenAnimation();

                            GameClient.Network.LobbyNet.instance.RequestProfile(() =>
                            {
                                MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
                                MainMenuApplication.Instance.View.LockView.Disable();
                            });
                        }, null, true);

                    }
                    else
                    {
                        // After the bank finishes, this method runs again with the same
                        // extractorInfo, so time and cost are worked out again.
                        MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.HardCurrency,
                        () => ShowChestSpawn(extractorInfo));

                        CloseWindow();
                    }
                };

                // Set the callback that will be called after window's opened
                onChestSpawnedCallback = () =>
                {
                    // Runs only once the spawn animation reports completion through
                    // InvokeOnChestSpawnedCallback, so the panel never shows over a chest that is
                    // still appearing.
                    openOptionsButtonsObj.Show(timeLeft, cost, onOpenNowButtonClick, onContinueButtonClick);
                };
            }
        }

        public void SetOnChestSpawnedCallback(System.Action callback)
        {
            onChestSpawnedCallback = callback;
        }

        /// <summary>
        /// Expected to be called from the chest spawn animation; a null callback is skipped.
        /// </summary>
        public void InvokeOnChestSpawnedCallback()
        {
            if (onChestSpawnedCallback != null)
                onChestSpawnedCallback();
        }


        #region Implementation of Colleague's logic


        // Do nothing, beause we only send events from this controller (requests are comands, when this script implements notifications)  
        public void Notify(MainMenuInfo info) { }

        // Send coomand to Mainmenu with data that meditaor will provide to mainmenucontrollers
        private void SendActivityChanged(ActivityState newState)
        {
            if (mediator == null)
                return;

            // Marks the change so the receivers know the state field carries new information.
            info.activityInfo.stateChanged = true;
            info.activityInfo.state = newState;

            mediator.Send(info, this);
        }

        // Send event to animator to close window
        private void CloseWindow() 
        {
            // Every path that closes the window also reports the screen as inactive.
            animator.SetTrigger("WindowClose");
            SendActivityChanged(ActivityState.NotActive);
        }

        // Set chest material and play opening animation of chest
        private void PlayChestSpawnAnim(string chestName) 
        {
            // Play sound
            GameClient.Audio.AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.ChestShow));
           
            // Make 100% hide always
            openOptionsButtonsObj.HideInstantly();

            // Load material by path
            Material mat = UnityEngine.Resources.Load<Material>(CHESTS_MATERIALS_PATH + chestName);

            // Set material to all skinned mesh renderers in model
            chest3dAnimation.SetChestMaterial(mat);

            // Delete reference
            mat = null;

            // Clear skip trigger
            animator.ResetTrigger("Skip");

            // Open so that we have no state mixing
            chest3dAnimation.SetDefaultState();

            // Hide all used prefabs 
            prefabsManager.HideAll();

            // Operation: chest spawn anim then 3d animation and then prefabs spawn anim
            animator.SetTrigger("WindowOpen");
            // WindowOpen is set before ChestSpawn; the animator chains the chest spawn, the 3D
            // open and then the material spawn from these triggers.
            animator.SetTrigger("ChestSpawn");
        }

        #endregion


        private void Awake()
        {
            // Must run first, since the later steps and the callbacks use the bound references.
            BindGameObjects();

            // Initialize all prefab objects, that will be used for content show
            CreatePrefabsManager();

            // When 3d animation is played completely callback will be called
            chest3dAnimation.OnAnimationComplete = () => animator.SetTrigger("ChestOpen");

            // Back buton callback registration
            backButton.OnPointerDownCallback += () =>
            {
                // If animation of model plays
                if (chest3dAnimation.GetIsPlaying())
                {
                    // Stop all animation, that are playing now
                    chest3dAnimation.SkipAnimation();
                }
                else
                {
                    // Go to next state, which will play animation for chest materials
                    animator.SetTrigger("Skip");
                }
            };
        }

        /// <summary>
        /// Child paths are fixed; a renamed child in the hierarchy leaves the field null and breaks
        /// later calls.
        /// </summary>
        private void BindGameObjects()
        {
            // Parent of prefabs for spawn animation
            contentContainerTransform = transform.Find("ContentScrollView/ContentScrollView/Content");

            // Open options buttons which will be called at the first section of chest animation
            openOptionsButtonsObj = new OpenOptionsButtonsObject(transform.Find("OpenOptionsButtons"));

            button = transform.FindChildComponent<Button>("Button");
            buttonLabel = button.transform.FindChildComponent<Text>("Text");
            chest3dAnimation = transform.FindChildComponent<ChestModelAnimationsManager>("Item_box");
            backButton = GetComponent<SelectableItemHandler>();
            animator = GetComponent<Animator>();
        }

        // Create the prefab of the scrollview cell item where the chest materials will be contained
        private void CreatePrefabsManager()
        {
            // Get the transform (in the pool) which will be used as a prefab
            Transform poolParentTransform = transform.Find("ContentScrollView/ContentScrollView/PrefabsPool");
            // Child 0 is only a template for cloning; the remaining children are put into the pool
            // as ready items.
            GameObject prefab = poolParentTransform.GetChild(0).gameObject;

            // Func that will be used to create new prefab when it's needed
            System.Func<ChestAwardButton> CreateChestAwardButton = () => 
                new ChestAwardButton(Instantiate(prefab.transform));

            // Create using ChestAwardButton as a type of buttons which will be controlled and recreated by the manager
            prefabsManager = new PrefabButtonsManager<ChestAwardButton>(poolParentTransform, CreateChestAwardButton);

            // Starts at 1 so the template itself is never handed out.
            for (int i = 1; i < poolParentTransform.childCount; ++i)
                prefabsManager.AddItemIntoPool(new ChestAwardButton(poolParentTransform.GetChild(i)));
        }

        // Create materials from result of chest
        public void CreateReceivedMaterials()
        {
            // Create material object of existing materials
            foreach (var materialAmount in extractResult)
            {
                // Get the next prefab (if there is no prefab, the new one will be created)
                ChestAwardButton prefab = prefabsManager.Take();

                // Instantly set icon hiding
                prefab.Transform.localScale = Vector3.zero;

                // Get item info
                BaseItemInfo itemInfo = ItemsManager.Instance.GetItemInfoById(materialAmount.item);

                // Download icon from server
                prefab.Icon.DownloadIcon(itemInfo);

                // Items are parented while their scale is still zero, so nothing is visible until
                // MaterialsSpawnAnim shows them one by one.
                prefab.AmountLabel.text = materialAmount.amount.ToString();

                prefab.Transform.SetParent(contentContainerTransform, false);
            }

            buttonLabel.text = LocalizationManager.instance.GetLocalizedValue("Close");
            // Replaces earlier listeners so a reopened screen does not stack close handlers.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(CloseWindow);

            // Stops a spawn sequence still running from an earlier call before starting a new one.
            StopAllCoroutines();
            StartCoroutine(MaterialsSpawnAnim());
        }

        /// <summary>
        /// Shows each used item in pool order, pausing TIME_BETWEEN_MATERIALS_SPAWN between them; 5
        /// items take about 0.75 s.
        /// </summary>
        private System.Collections.IEnumerator MaterialsSpawnAnim()
        {
            // Play spawn animation and wait for TIME_BETWEEN_MATERIALS_SPAWN seconds between showing each next item
            for (int i = 0; i < prefabsManager.UsedPrefabsCount; i++)
            {
                // Play sound
                GameClient.Audio.AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.ChestMaterial));

                // Take the prefab that is used
                ChestAwardButton prefab = prefabsManager.TakeUsed(i);

                prefab.Show();

                // Wait time for the next prefab spawn
                yield return new WaitForSeconds(TIME_BETWEEN_MATERIALS_SPAWN);
            }
        }


        #region Classes that uesed to reference objects easily

        // Prefab that is used to show awards inside the chest (there is only the GameObject itself)
        private sealed class ChestAwardButton : IPrefabButton
        {
            // Animation controller for chest content item spawn
            private Animation anim;


            /// <summary>
            /// The child paths contain "*" and are resolved by FindChildComponent.
            /// </summary>
            public ChestAwardButton(Transform buttonTransform) 
            {
                Transform = buttonTransform;
                Icon = buttonTransform.FindChildComponent<DownloadableIcon>("IconImgFill*/Img*");
                AmountLabel = buttonTransform.FindChildComponent<Text>("CounterBg*/CounterText*");
                anim = buttonTransform.GetComponent<Animation>();
            }

            public Transform Transform { get; private set; }
            public DownloadableIcon Icon { get; private set; }
            public Text AmountLabel { get; private set; }

            public void Show()
            {
                // PlayNow restarts the show clip at once instead of waiting for a queued clip.
                anim.PlayQueued("MaterialShow", QueueMode.PlayNow);
            }

            // Common functions
            public void OnPrefabHide()
            {
                // Scale zero keeps a reused item invisible until Show is called again.
                anim.Stop();
                Transform.localScale = Vector3.zero;
            }
        }

        // UI game object with the link to buttons of chest opening and chest opening time timer
        private sealed class OpenOptionsButtonsObject
        {
            // Used to make 100% hidden with alpha control
            private CanvasGroup canvasGroup;

            // Animation controller for transitions between hidden and showed
            private Animation anim;

            private Button openNowButton;
            private Button continueButton;
            private Text costText;
            private Text openTimeText;

            // Text in the middle of buttons - to show the chest opening time
            private string chestWillBeOpenedInLocalized;


            public OpenOptionsButtonsObject(Transform objTransform)
            {
                anim = objTransform.GetComponent<Animation>();

                openNowButton = objTransform.FindChildComponent<Button>("OpenNowButton");
                continueButton = objTransform.FindChildComponent<Button>("ContinueButton");
                costText = objTransform.FindChildComponent<Text>("OpenNowButton/PriceText");
                openTimeText = objTransform.FindChildComponent<Text>("TimeToOpenChestText");

                chestWillBeOpenedInLocalized = LocalizationManager.instance.GetLocalizedValue("ChestWillBeOpenedIn");

                canvasGroup = objTransform.GetComponent<CanvasGroup>();
            }

            // Show options menu with the required chest opening (that will ask to spend hard currency cost)
            public void Show(TimeSpan timeLeft, int cost, System.Action onExtractNowClick, System.Action onContinueButtonClick)
            {
                costText.text = cost.ToString();
                openTimeText.text = string.Format(chestWillBeOpenedInLocalized,
                    MainMenuApplication.Instance.View.TimeSpanToString(timeLeft));

                // Clears old handlers before adding new ones, so showing the panel again does not
                // fire a click more than once.
                openNowButton.onClick.RemoveAllListeners();
                if (onExtractNowClick != null)
                {
                    openNowButton.onClick.AddListener(() =>
                    {
                        GameClient.Audio.AudioManager.PlayUISound(
                            MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));

                        onExtractNowClick();
                    });
                }
                    
                continueButton.onClick.RemoveAllListeners();
                if (onContinueButtonClick != null)
                {
                    continueButton.onClick.AddListener(() =>
                    {
                        GameClient.Audio.AudioManager.PlayUISound(
                            MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));

                        onContinueButtonClick();
                    });
                }

                // Queued after any hide clip that is still playing.
                anim.PlayQueued(CommonAnimations.ShowCanvasGroup.ToString());
            }

            public void Hide()
            {
                // Stops the show clip so the hide clip starts right away.
                anim.Stop();
                anim.PlayQueued(CommonAnimations.HideCanvasGroup.ToString());
            }

            // Hide instantly
            public void HideInstantly()
            {
                // Sets alpha and raycasts directly so the panel is gone in the same frame and
                // blocks no clicks.
                anim.clip = null;
                canvasGroup.alpha = 0;
                canvasGroup.blocksRaycasts = false;
            }
        }

        #endregion


        public ChestOpenAnimationController() { }
    }
}
