/*
 * Snapshot of the player's currencies and stats, taken from the live profile. Each getter returns
 * its cached field when that field is nonzero and otherwise falls through to LobbyNet's current
 * profile, so zero doubles as "not cached". RefreshUserInfo copies the profile values into the
 * fields. After that call the getters show the snapshot rather than later profile changes, except
 * for values that were zero. ArsenalGroup instead caches itself on its first nonzero read.
 * SoftCurrency is the only value a caller can overwrite.
 */
using GameClient.Network;

namespace GameClient.UI.MainMenu.Models
{
    public class UserInfoModel
    {
        private int hardCurrency;
        private int softCurrency;
        private int userLevel;
        private int experience;
        private int upgradePoints;
        private int rating;
        private ulong league;
        private int arsenalGroup;

        public int HardCurrency
        {
            get
            {
                // A cached zero can't be told apart from "never cached". After a refresh that
                // stored 0 coins, a later profile change to 50 shows up here at once.
                if (hardCurrency != 0)
                {
                    return hardCurrency;
                }
                return LobbyNet.instance.CurrentProfile.HardCurrency;
            }
        }

        public int SoftCurrency
        {
            get
            {
                if (softCurrency != 0)
                {
                    return softCurrency;
                }
                return LobbyNet.instance.CurrentProfile.SoftCurrency;
            }
            // Negative values are clamped, so -5 stores 0. Storing 0 drops the cached value, and
            // the getter then reads the live profile again.
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                softCurrency = value;
            }
        }

        public int UserLevel
        {
            get
            {
                if (userLevel != 0)
                {
                    return userLevel;
                }
                return LobbyNet.instance.CurrentProfile.Level;
            }
        }

        public int Experience
        {
            get
            {
                if (experience != 0)
                {
                    return experience;
                }
                return LobbyNet.instance.CurrentProfile.Experience;
            }
        }

        public int Rating
        {
            get
            {
                if (rating != 0)
                {
                    return rating;
                }
                return LobbyNet.instance.CurrentProfile.Rating.score;
            }
        }

        public ulong League
        {
            get
            {
                if (league != 0)
                {
                    return league;
                }
                return LobbyNet.instance.CurrentProfile.Rating.league;
            }
        }

        public int UpgradePoints
        {
            get
            {
                if (upgradePoints != 0)
                {
                    return upgradePoints;
                }
                return LobbyNet.instance.CurrentProfile.UpgradePoints;
            }
        }

        /// <summary>
        /// Unlike the other getters, this one stores the profile value on read. Once it is nonzero
        /// it stays fixed until RefreshUserInfo overwrites it.
        /// </summary>
        public int ArsenalGroup
        {
            get
            {
                if (arsenalGroup == 0)
                {
                    arsenalGroup = LobbyNet.instance.CurrentProfile.ArsenalGroup;
                }
                return arsenalGroup;
            }
        }

        /// <summary>
        /// Takes the snapshot the getters prefer. Fields that come back as zero keep tracking the
        /// live profile.
        /// </summary>
        public void RefreshUserInfo()
        {
            hardCurrency = LobbyNet.instance.CurrentProfile.HardCurrency;
            softCurrency = LobbyNet.instance.CurrentProfile.SoftCurrency;
            experience = LobbyNet.instance.CurrentProfile.Experience;
            userLevel = LobbyNet.instance.CurrentProfile.Level;
            upgradePoints = LobbyNet.instance.CurrentProfile.UpgradePoints;
            rating = LobbyNet.instance.CurrentProfile.Rating.score;
            arsenalGroup = LobbyNet.instance.CurrentProfile.ArsenalGroup;
        }
    }
}
