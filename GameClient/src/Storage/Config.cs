/*
 * Holds fixed names for scenes, child objects and default items as constants, and per-instance
 * settings with built-in defaults; GetDefault returns a fresh instance carrying exactly those
 * field defaults.
 */
using System;

using Common;

namespace GameClient.Storage {
	public class Config {
		public const string ConfigResourceName = "Config";
		public const string MainLevelName = "Main";
		public const string MainMenuGuiSceneName = "MainMenu";

		public const string SkinObjectName = "Skin";
		public const string QteCameraDummyObjectName = "cameraRootDummy";
		public const string QteKnifeDummyObjectName = "knifeRootDummy";
		/// <summary>
		/// AvatarPool searches recursively for a child with this name to root the default knife
		/// model.
		/// </summary>
		public const string ItemDummyObjectName = "itemDummy";
		public const string WeaponObjectName = "Weapon";
		public const string ItemObjectName = "Item";
		public const string HandsObjectName = "Hands";

		public const string DefaultWeapon = "mp5";
		public const string DefaultBody = "mcset_tribalwarrior_torso";
		public const string DefaultPants = "mcset_tribalwarrior_legs";

        public const int VkGamesGroupdId = 78616012;

		static public Config GetDefault() {
			return new Config();
		}

		static public readonly Type[] ExtraTypes = {
			typeof(Config)
		};

		/// <summary>
		/// The default body and pants item names together, in that order.
		/// </summary>
		static public readonly string[] DefaultClothes = {
			Config.DefaultBody, Config.DefaultPants
		};

		/// <summary>
		/// Unlike the constants above, these instance fields hold these values only until changed
		/// on a given Config object.
		/// </summary>
		public int maxDownloadingTryCount = 5;
		public string resourceUrl = "http://localhost:8080/content_android/";
		public string MixpanelToken = "YOUR_MIXPANEL_TOKEN";
		public string DevToDevAppId = "YOUR_DEVTODEV_APP_ID";
		public string DevToDevSecretKey = "YOUR_DEVTODEV_SECRET_KEY";
		public string lobbyAddress = "127.0.0.1";
		public int lobbyPort = 4000;
		public string autoserverProxy = "localhost";
		public string tranquility = "";
		public string unityAdsGameId = "YOUR_UNITY_ADS_GAME_ID";
		public string loggerControlConfigUrl = "http://localhost:8080/logger_control.config";
        public int vkAppId = 0;
        public int vkAppGroupId = 148424850;
	}
}
