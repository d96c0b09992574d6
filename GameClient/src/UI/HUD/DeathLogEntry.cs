/*
 * Fills one kill-feed row in one of three looks: a kill line with killer, weapon and victim; a
 * multikill reward line; or a player-joined line. DeathLog calls Reset and then one Init method on
 * a pooled row. Reset hides all three groups and the optional icons, and each Init turns on only
 * its own group. Init reads the death record and the players it names from the match game state.
 * It colours names for the local player, a teammate or an opponent. It returns false when a needed
 * record is missing, so the caller can drop the row.
 */
using Common;
using ES;
using Common.Game;
using GameClient.Loaders;
using GameClient.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public class DeathLogEntry : MonoBehaviour
    {
        GameObject killObject;
        Text killerText;
        Text victimText;
        Image weaponImage;
        Image deathImage;
        Image antikillerImage;
        LayoutElement weaponLayoutElement;

        GameObject rewardObject;
        Text rewardText;

        GameObject connectObject;
        Text connectText;

        /// <summary>
        /// Children are found by exact names such as [Kill] and [Reward]; if one is renamed, Find
        /// returns null and the GetComponent calls on it fail.
        /// </summary>
        void Awake()
        {
            killObject = transform.Find("[Kill]").gameObject;
            killerText = killObject.transform.Find("[Killer]").GetComponent<Text>();
            victimText = killObject.transform.Find("[Victim]").GetComponent<Text>();
            weaponImage = killObject.transform.Find("[Weapon]").GetComponent<Image>();
            deathImage = killObject.transform.Find("[Death]").GetComponent<Image>();
            antikillerImage = killObject.transform.Find("[Antikiller]").GetComponent<Image>();

            rewardObject = transform.Find("[Reward]").gameObject;
            rewardText = rewardObject.transform.Find("[Text]").GetComponent<Text>();

            connectObject = transform.Find("[Connect]").gameObject;
            connectText = connectObject.transform.Find("[Text]").GetComponent<Text>();

            weaponLayoutElement = weaponImage.GetComponent<LayoutElement>();
        }

        /// <summary>
        /// Must run before each Init, because the Init methods only switch things on. Without it, a
        /// reused row would keep the previous line's group, headshot icon or antikiller icon.
        /// </summary>
        public void Reset()
        {
            killObject.SetActive(false);
            rewardObject.SetActive(false);
            connectObject.SetActive(false);

            antikillerImage.gameObject.SetActive(false);
            deathImage.gameObject.SetActive(false);
        }

        void SetImage(Image image, Sprite sprite)
        {
            image.sprite = sprite;
            image.SetNativeSize();
        }

        /// <summary>
        /// Looks up a HUD sprite by name and falls back to the suicide sprite when none is found;
        /// SetNativeSize then sizes the image to that sprite.
        /// </summary>
        void SetImage(Image image, string imageName)
        {
            Sprite sprite = ResourceLoader.GetHUDSprite(imageName);
            if (sprite == null)
            {
                sprite = ResourceLoader.GetHUDSprite("suicide");
            }

            SetImage(image, sprite);
        }

        /// <summary>
        /// Weapon sprites keep their aspect ratio at the row's height: a 200×50 sprite in a 30-high
        /// row gets a preferred width of 200*30/50 = 120. Names with no sprite fall back to the m16
        /// sprite.
        /// </summary>
        void SetWeaponImage(string imageName)
        {
            Sprite sprite = ResourceLoader.GetHUDSprite(imageName);
            if (sprite == null)
            {
                sprite = ResourceLoader.GetHUDSprite("m16");
            }

            weaponImage.sprite = sprite;
            float height = (transform as RectTransform).rect.height;
            float width = sprite.rect.width * height / sprite.rect.height;

            weaponLayoutElement.preferredWidth = width;
        }

        /// <summary>
        /// Label colours for a teammate, an opponent and the local player, in that order.
        /// </summary>
        Color32 friendlyPlayerLabelColor = new Color32(53, 180, 252, 255);
        Color32 enemyPlayerLabelColor = new Color32(196, 52, 57, 255);
        Color32 localPlayerLabelColor = new Color32(255, 165, 49, 255);

        public void InitByPlayerConnect(string playerName)
        {
            connectObject.SetActive(true);
            // The "Joined" text comes from LocalizationManager; the player name is shown as given.
            connectText.text = playerName + " " + LocalizationManager.instance.GetLocalizedValue("Joined");
        }

        public void InitByAchievement(string playerName, int kills, bool isLocalPlayer, bool isEnemy)
        {
            rewardObject.SetActive(true);

            // Kill counts 3 through 10 each get their own title; every other value gets the
            // default title.
            switch (kills)
            {
                case 3: rewardText.text = playerName + " Lucky Boy"; break;
                case 4: rewardText.text = playerName + " Stuntman"; break;
                case 5: rewardText.text = playerName + " Killing Spree"; break;
                case 6: rewardText.text = playerName + " Serial Murderer"; break;
                case 7: rewardText.text = playerName + " Unstoppable"; break;
                case 8: rewardText.text = playerName + " HeadHunter"; break;
                case 9: rewardText.text = playerName + " Monster"; break;
                case 10: rewardText.text = playerName + " Godlike"; break;
                default: rewardText.text = playerName + " Beyond Godlike"; break;
            }

            // The local-player colour takes priority over the enemy flag when both are set.
            if (isLocalPlayer)
            {
                rewardText.color = localPlayerLabelColor;
            }
            else if (isEnemy)
            {
                rewardText.color = enemyPlayerLabelColor;
            }
            else
            {
                rewardText.color = friendlyPlayerLabelColor;
            }
        }

        public bool Init(ulong id)
        {
            // Each lookup returns false as soon as it fails: a missing death record, local client,
            // victim account or victim client stops Init before any text is set.
            var gamestate = GameMatch.instance.gamestate;
            Common.Game.DeathLog deathLog;
            if (gamestate.tables.deathLog.TryGetCopy(id, out deathLog) == false)
            {
                return false;
            }

            Client localClient;
            if (gamestate.tables.client.TryGetCopy(GameMatch.instance.localClientID, out localClient) == false)
            {
                return false;
            }

            // A zero victim user id or client id makes the record unusable.
            if (deathLog.victimUserId == 0 || deathLog.victimClientId == 0)
            {
                return false;
            }

            Account victimAccount;
            if (gamestate.profiles.account.TryGetCopy(deathLog.victimUserId, out victimAccount) == false)
            {
                return false;
            }

            Client victimClient;
            if (gamestate.tables.client.TryGetCopy(deathLog.victimClientId, out victimClient) == false)
            {
                return false;
            }

            victimText.text = victimAccount.login;

            KillerInfo killerInfo = new KillerInfo(gamestate, deathLog);

            // When the local player is the victim, the killer's avatar id goes to the avatar
            // manager and a kill message is shown. This runs before the killer-client lookup
            // below, so it takes effect even if Init then returns false.
            if (deathLog.victimClientId == GameMatch.instance.localClientID)
            {
                GameMatch.instance.GetAvatarManager().SetKillerId(deathLog.killerAvatarId);
                KillMessage.ShowKillMessage(killerInfo);
                victimText.color = localPlayerLabelColor;
            }
            else
            {
                if (victimClient.team == localClient.team)
                {
                    victimText.color = friendlyPlayerLabelColor;
                }
                else
                {
                    victimText.color = enemyPlayerLabelColor;
                }
            }

            // killerUserId 0 marks a death with no player killer; that case shows the Zombie
            // sprite and no killer name.
            if (deathLog.killerUserId != 0)
            {
                Client killerClient;
                if (gamestate.tables.client.TryGetCopy(deathLog.killerClientId, out killerClient) == false)
                {
                    return false;
                }

                killerText.text = killerInfo.KillerName;
                if (deathLog.killerClientId == GameMatch.instance.localClientID)
                {
                    killerText.color = localPlayerLabelColor;
                }
                else
                {
                    if (localClient.team == killerClient.team)
                    {
                        killerText.color = friendlyPlayerLabelColor;
                    }
                    else
                    {
                        killerText.color = enemyPlayerLabelColor;
                    }
                }

                // The same user on both sides is a suicide: the killer name is cleared and the
                // suicide icon is shown.
                if (deathLog.killerUserId == deathLog.victimUserId)
                {
                    killerText.text = "";
                    SetImage(weaponImage, "suicide");
                }
                else
                {
                    ClientScore clientScore;
                    if (gamestate.matchState.liveScore.TryGetCopy(deathLog.victimClientId, out clientScore))
                    {
                        // The antikiller icon marks a victim who had at least 3 kills in the live
                        // score; a victim on 3 kills shows it, one on 2 does not.
                        if (clientScore.kills >= 3)
                        {
                            antikillerImage.gameObject.SetActive(true);
                        }
                    }

                    // Knife and explosion damage use fixed sprites. Any other type looks up the
                    // weapon item and uses its name as the sprite name, with SetWeaponImage's m16
                    // fallback.
                    if (deathLog.dmgType == Damage.DamageType.Knife)
                    {
                        SetWeaponImage("knife");
                    }
                    else if (deathLog.dmgType == Damage.DamageType.Explosion)
                    {
                        SetWeaponImage("grenade");
                    }
                    else
                    {
                        Item item = gamestate.items.item.GetCopy(deathLog.weaponItemId);
                        SetWeaponImage(item.name);
                    }


                    if (deathLog.isHeadShot)
                    {
                        deathImage.gameObject.SetActive(true);
                    }
                }
            }
            else
            {
                killerText.text = "";
                SetImage(weaponImage, "Zombie");
                deathImage.gameObject.SetActive(false);
            }
            // The kill group is shown only after every lookup has succeeded.
            killObject.SetActive(true);

            return true;
        }
    }
}
