/*
 * Shows the player's level, XP progress, name, currencies, rating and league on labels that belong
 * to the top panel, not to this object. Awake binds those labels by finding the TopPanelView in
 * the scene, so the top panel must exist first. RefreshUserInfo copies the current user model into
 * the labels, and Update plays a shine animation on the league icon at random intervals. Mediator
 * messages are accepted but ignored unless a subclass overrides Notify.
 */
using GameClient.Network;
using GameClient.UI.MainMenu.Models;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
    public class UserInfoView : MonoBehaviour, IColleague<MainMenuInfo>
    {
        protected IMediator<MainMenuInfo> mediator;

        protected Text levelText;
        protected Text nameText;
        protected Text hardCurrencyAmountText;
        protected Text softCurrencyAmountText;
        protected Text ratingText;
        protected Text topPanelRankText;
        protected Image leagueImage;
        protected Image xpProgressImage;
        private static string LEAGUE_IMAGE_BLICK_ANIM_NAME = "LeagueImageBlick";
        private static string FIRST_LEAGUE_IMAGE_BLICK_ANIM_NAME = "LeagueImageBlick1";

        public int DisplayedLevel { get; private set; }
        /// <summary>
        /// Seconds left until the next shine of the league icon.
        /// </summary>
        private float animationIntervalTimer;

        private const string LEAGUE_SPRITES_PATH = "Sprites/UI/HUD/MatchResult/League_0";

        public virtual void Notify(MainMenuInfo info)
        {

        }

        public virtual void SetMediator(IMediator<MainMenuInfo> mediator)
        {
            this.mediator = mediator;
        }

        void Awake()
        {
            BindGameObjects(FindObjectOfType<TopPanelView>());

            animationIntervalTimer = UnityEngine.Random.Range(5, 10);
        }

        protected virtual void BindGameObjects(TopPanelView topPanelView)
        {
            Transform topPanelTransform = topPanelView.transform;

            levelText = topPanelTransform.FindChildComponent<Text>("LevelBg*/Text*");
            nameText = topPanelTransform.FindChildComponent<Text>("NameObject*/PlayerName*");
            hardCurrencyAmountText = topPanelTransform.FindChildComponent<Text>("HardPanel*/Amount*");
            softCurrencyAmountText = topPanelTransform.FindChildComponent<Text>("SoftPanel*/Amount*");
            ratingText = topPanelTransform.FindChildComponent<Text>("RatingPoints*/RatingText*");
            topPanelRankText = topPanelTransform.FindChildComponent<Text>("RatingPoints*/RankText*");
            leagueImage = topPanelTransform.FindChildComponent<Image>("RatingPoints*/Image*");
            xpProgressImage = topPanelTransform.FindChildComponent<Image>("XpProgressPanel*/Fill*");
        }

        /// <summary>
        /// The XP fill is progress between the current level's threshold and the next level's
        /// threshold. Example: level 3 needs 1000 and level 4 needs 1500, so experience 1200 gives
        /// (1200 - 1000) / (1500 - 1000) = 0.4. At the last level, with experience at or past its
        /// threshold, the bar is full. UserLevel indexes LevelUpRequirements directly and League
        /// indexes LeaguesInfo, so both must be in range.
        /// </summary>
        public virtual void RefreshUserInfo()
        {
            UserInfoModel userInfoModel = MainMenuApplication.Instance.Model.UserInfoModel;

            levelText.text = userInfoModel.UserLevel.ToString();
            DisplayedLevel = userInfoModel.UserLevel;

            LevelUpRequirementInfo[] levelUpRequirements = ItemsManager.Instance.LevelUpRequirements;
            int desiredXP = levelUpRequirements[userInfoModel.UserLevel].experienceRequirement;
            int nextLevelDesiredXP = levelUpRequirements.Length > userInfoModel.UserLevel + 1 ?
                levelUpRequirements[userInfoModel.UserLevel + 1].experienceRequirement :
                desiredXP;
            int totalXP = userInfoModel.Experience - desiredXP;
            int totalBarXp = nextLevelDesiredXP - desiredXP;

            if (levelUpRequirements.Length <= userInfoModel.UserLevel + 1 &&
                userInfoModel.Experience >= levelUpRequirements[userInfoModel.UserLevel].experienceRequirement)
            {
                xpProgressImage.fillAmount = 1;
            }
            else
            {
                xpProgressImage.fillAmount = (float)totalXP / (float)totalBarXp;
            }

            nameText.text = LobbyNet.instance.CurrentProfile.PlayerName;
            hardCurrencyAmountText.text = userInfoModel.HardCurrency.ToString();
            softCurrencyAmountText.text = userInfoModel.SoftCurrency.ToString();
            // Rating is shown against the league's increaseRating value, for example "350/500".
            ratingText.text = string.Format("{0}/{1}", userInfoModel.Rating.ToString(),
                ItemsManager.Instance.LeaguesInfo[userInfoModel.League].increaseRating.ToString());
            topPanelRankText.text = LocalizationManager.instance.GetLocalizedValue("Rank_" + userInfoModel.League.ToString());

            SetLeagueImage(userInfoModel.League, leagueImage);
        }

        /// <summary>
        /// The sprite is cleared first, so a league without an art asset shows no icon instead of
        /// the previous one. The league number is appended to the base path, so league 3 loads
        /// "Sprites/UI/HUD/MatchResult/League_03". Returns whether a sprite was found.
        /// </summary>
        protected virtual bool SetLeagueImage(ulong league, Image image)
        {
            if (image.sprite != null)
            {
                image.sprite = null;
            }

            if (UnityEngine.Resources.Load<Sprite>(LEAGUE_SPRITES_PATH + league.ToString()) == null)
            {
                ClientMonitor.logger.Log(Common.Debug.LogTag.UI, "There isn't sprite for league " + league-- + " in resources!");
                return false;
            }

            image.sprite = UnityEngine.Resources.Load<Sprite>(LEAGUE_SPRITES_PATH + league.ToString());
            return true;
        }
        
        /// <summary>
        /// Random.Range with int arguments excludes its maximum, so the intervals are whole seconds
        /// from 5 to 9. Leagues below 4 use the first shine animation variant.
        /// </summary>
        protected virtual void Update()
        {
            animationIntervalTimer -= Time.deltaTime;
            if (animationIntervalTimer <= 0)
            {
                animationIntervalTimer = UnityEngine.Random.Range(5, 10);

                if (MainMenuApplication.Instance.Model.UserInfoModel.League < 4)
                {
                    MainMenuApplication.Instance.View.EffectsManager.PlayAnim(FIRST_LEAGUE_IMAGE_BLICK_ANIM_NAME, leagueImage.transform, null);
                }
                else
                {
                    MainMenuApplication.Instance.View.EffectsManager.PlayAnim(LEAGUE_IMAGE_BLICK_ANIM_NAME, leagueImage.transform, null);
                }
            }
        }
    }
}
