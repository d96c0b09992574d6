/*
 * Manages the battle button, which is not a persistent object: Show instantiates it from Resources
 * under the application root and wires its click, and Hide destroys it. Activity messages from the
 * mediator keep it hidden while any blocking activity is active. A click must pass a lease check
 * and a weapon-condition check, which may go through a warning dialog, before it is reported to
 * the mediator and the button is hidden.
 */
using GameClient.Analytics;
using GameClient.Audio;
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using GameClient.Network;

namespace GameClient.UI.MainMenu.Views
{
    public sealed class ToBattleButtonView : HierarchicalObject, IObjectConcealer, IColleague<MainMenuInfo>
    {
        IMediator<MainMenuInfo> mediator;
        Transform prefab;
        MainMenuInfo info;

        /// <summary>
        /// Number of activities currently reported active; the button stays hidden while this is
        /// above zero.
        /// </summary>
        int blockingObjectsAmount;

        public ToBattleButtonView(IMediator<MainMenuInfo> mediator)
        {
            this.mediator = mediator;
            // Only the prefab is loaded here; nothing is instantiated until Show.
            prefab = UnityEngine.Resources.Load<Transform>("Prefabs/UI/MainMenu/ToBattleButton");
        }

        public Boolean IsVisible
        {
            get
            {
                return transform != null;
            }
        }

        /// <summary>
        /// The null check keeps a second instance from being made. Each new instance gets its own
        /// click listener through Init.
        /// </summary>
        public void Show()
        {
            if (transform != null)
                return;

            transform = UnityEngine.Object.Instantiate(prefab);
            SetParent(MainMenuApplication.Instance.transform);
            Init();
        }

        public void Hide()
        {
            if (transform == null)
                return;

            GameObject.Destroy(transform.gameObject);
        }

        public void Notify(MainMenuInfo info)
        {
            ProcessActivityInfo(info.activityInfo);
        }

        /// <summary>
        /// Only state changes count. Example: two activities turn Active, so the count is 2 and the
        /// button is hidden. One goes inactive, so the count is 1 and it stays hidden. The second
        /// goes inactive, so the count is 0 and the button is shown. Any drop below zero is reset
        /// to 0.
        /// </summary>
        public void ProcessActivityInfo(ActivityInfo info)
        {
            if (info.stateChanged)
            {
                if (info.state == ActivityState.Active)
                {
                    Hide();
                    ++blockingObjectsAmount;
                }
                else
                {
                    if (--blockingObjectsAmount <= 0)
                    {
                        Show();
                        blockingObjectsAmount = 0;
                    }
                }
            }
        }

        void Init()
        {
            // An expired lease stops the click first. A nonzero weapon damage reduction then opens
            // a warning that lets the player continue anyway. Only a click that passes both checks
            // is sent at once.
            transform.GetComponent<Button>().onClick.AddListener(() =>
                {
                    AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));

                    int reducedWeaponDamageAmount = MainMenuApplication.Instance.Model.ArsenalPanelModel.WeaponsListModel.GetWeaponDamageReduce();

                    if (!MainMenuApplication.Instance.Model.ArsenalPanelModel.LeaseItemsListModel.GetIsItAllowedToGoIntoBattle())
                    {
                        MainMenuApplication.Instance.CommonFunctions.ShowMessageAboutLeaseOver();
                        return;
                    }

                    if (reducedWeaponDamageAmount != 0)
                    {
                        ShowMessageAboutBrokenWeapon(reducedWeaponDamageAmount);
                        return;
                    }

                    SendButtonClicked();
                    Hide();
                }
            );
        }

        /// <summary>
        /// "Back" just closes the dialog. "Continue" does what a passing click does and then closes
        /// it. The damage reduction fills the first placeholder of the localized text.
        /// </summary>
        private void ShowMessageAboutBrokenWeapon(int damageReduce)
        {
            MessagesPanelView.ButtonParams rejectButtonParams = new MessagesPanelView.ButtonParams
            {
                text = LocalizationManager.instance.GetLocalizedValue("Back"),
                action = () =>
                {
                    MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
                }
            };
            MessagesPanelView.ButtonParams onToBattleButtonParams = new MessagesPanelView.ButtonParams
            {
                text = ToLowerBesidesFirst(LocalizationManager.instance.GetLocalizedValue("Continue")),
                action = () =>
                {
                    SendButtonClicked();
                    Hide();
                    MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
                }
            };

			string headerText = LocalizationManager.instance.GetLocalizedValue("WarningAboutBrokenWeaponHeader");
            string text = string.Format(LocalizationManager.instance.GetLocalizedValue("WarningAboutBrokenWeaponText"), damageReduce);

            MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage(headerText, text, rejectButtonParams, onToBattleButtonParams);
        }

        /// <summary>
        /// Uppercases the first character and lowercases the rest, so "CONTINUE" becomes
        /// "Continue". The string must be non-empty, because index 0 is written unconditionally.
        /// </summary>
        private string ToLowerBesidesFirst(string str)
        {
            StringBuilder result = new StringBuilder(str);
            result[0] = char.ToUpper(result[0]);
            for (int i = 1; i < result.Length; i++)
            {
                result[i] = char.ToLower(result[i]);
            }

            return result.ToString();
        }

        /// <summary>
        /// Without a mediator the click is dropped, including its analytics event. MainMenuView
        /// routes this message to the match searching screen.
        /// </summary>
        private void SendButtonClicked()
        {
            if (mediator == null)
            {
                return;
            }

			ClientAnalytics.instance.SendEvent(new GameEvent("toBattleClicked"));
            info.toBattleButtonClicked = true;
            mediator.Send(info, this);
        }
    }
}
