/*
 * Shows a panel describing who killed the player: name, health and armor as current/max, and
 * weapon and clothing icons, then fades it in. One scene instance is kept in a static field.
 * ShowKillMessage fills and reveals the panel and HideKillMessage resets it. Update runs only
 * during the fade-in, because the component enables itself on show and disables itself at full
 * opacity.
 */
using System;
using Common.Game;
using GameClient.Resources;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public class KillMessage : MonoBehaviour
    {
        private const float ShowSpeed = 1.2f;

        private static KillMessage instance;

        private GameObject killMessageObject;

        private CanvasGroup canvasGroup;
        private Text killerName;
        private Text killerHp;
        private Text killerAp;
        private DownloadableIcon weaponImage;
        private DownloadableIcon capImage;
        private DownloadableIcon jacketImage;
        private DownloadableIcon pantsImage;

        private void Awake()
        {
            // A second instance throws instead of replacing the static reference that the static
            // methods depend on.
            if (instance != null)
            {
                throw new Exception("KillMessage duplicate!");
            }

            instance = this;

            Transform panel = transform.Find("KillMessage");
            killMessageObject = panel.gameObject;

            canvasGroup = panel.GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0;

            killerName = panel.Find("HatBg/Name").GetComponent<Text>();
            killerHp = panel.Find("HealthInfo/Health/Text").GetComponent<Text>();
            killerAp = panel.Find("HealthInfo/Armor/Text").GetComponent<Text>();
            weaponImage = panel.Find("EquipInfo/Weapon/Image").GetComponent<DownloadableIcon>();
            pantsImage = panel.Find("EquipInfo/Pants/Image").GetComponent<DownloadableIcon>();
            capImage = panel.Find("EquipInfo/Cap/Image").GetComponent<DownloadableIcon>();
            jacketImage = panel.Find("EquipInfo/Jacket/Image").GetComponent<DownloadableIcon>();

            killMessageObject.SetActive(false);
            // Disabled so that Update does not fade in the hidden panel; ShowKillMessage enables
            // it again.
            enabled = false;
        }

        private void OnDestroy()
        {
            // Clears the static reference so that a later instance passes the duplicate check.
            instance = null;
        }

        public static void ShowKillMessage(KillerInfo killerInfo)
        {
            // A null or empty name hides the panel instead; KillerInfo leaves the name null when
            // the killer's account is not found.
            if (string.IsNullOrEmpty(killerInfo.KillerName))
            {
                HideKillMessage();
                return;
            }

            instance.killerName.text = killerInfo.KillerName;
            instance.killerHp.text = string.Format("{0}/{1}", killerInfo.Health, killerInfo.MaxHealth);
            instance.killerAp.text = string.Format("{0}/{1}", killerInfo.Armor, killerInfo.MaxArmor);
            
            // Alpha is not reset here, so showing again while visible continues from the current
            // alpha. The fade starts from zero only after HideKillMessage or Awake.
            instance.enabled = true;
            instance.killMessageObject.SetActive(true);

            instance.weaponImage.DownloadIcon(killerInfo.WeaponName, ResourceType.Weapon);
            instance.capImage.DownloadIcon(killerInfo.CapName, ResourceType.Clothes);
            instance.jacketImage.DownloadIcon(killerInfo.JacketName, ResourceType.Clothes);
            instance.pantsImage.DownloadIcon(killerInfo.PantsName, ResourceType.Clothes);
        }

        public static void HideKillMessage()
        {
            instance.enabled = false;
            instance.canvasGroup.alpha = 0;
            instance.killMessageObject.SetActive(false);
            // Restores the default weapon sprite so that the previous killer's weapon icon does
            // not stay on the panel.
            instance.SetDefaultKillerWeapon();
        }

        private void Update()
        {
            // At ShowSpeed 1.2 per unscaled second, a fade from 0 takes about 0.83 s. Clamp01
            // returns exactly 1 at the top, so the exact Equals check is reached.
            instance.canvasGroup.alpha = Mathf.Clamp01(instance.canvasGroup.alpha + ShowSpeed * Time.unscaledDeltaTime);
            if (instance.canvasGroup.alpha.Equals(1f))
            {
                enabled = false;
            }
        }

        private void SetDefaultKillerWeapon()
        {
            weaponImage.GetComponent<Image>().sprite = UnityEngine.Resources.Load<Sprite>("Textures/DefaultWeapon");
        }
    }
}
