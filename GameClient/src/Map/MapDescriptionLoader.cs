/*
 * Keeps one persistent loader that reads the current map's description asset each time a Game
 * scene loads and exposes its text through a static getter. SceneWasLoaded must be called with
 * each scene type, and any non-Game scene clears the stored description.
 */
using Common;
using Common.Debug;
using GameClient.Loaders;
using System;
using System.Xml.Serialization;
using UnityEngine;

namespace GameClient.Map
{
	public class MapDescription
	{
		public enum FactionType
		{
			Faction1,
			Faction2,
			Faction3,
		};
		public MapDescription.FactionType faction1;
		public MapDescription.FactionType faction2;
		public string descriptionText = "";
		public string nameText = "";
		public static readonly Type[] ExtraTypes = new Type[] { typeof(FactionType) };
	}

	public class MapDescriptionLoader : MonoBehaviour 
	{
		public static MapDescriptionLoader Instance { get; private set; }

		private MapDescription loadedMapDescription;

		void Awake()
		{
			// A second loader removes only its own component and leaves the first as Instance.
			if (Instance != null)
			{
				Destroy(this);
				return;
			}
			DontDestroyOnLoad(gameObject);
			Instance = this;
		}

		void OnDestroy()
		{
			if (Instance != this)
				return;
			Instance = null;
		}

		public void SceneWasLoaded(SceneLoader.SceneType sceneType)
		{
			if (sceneType == SceneLoader.SceneType.Game)
			{
				// Cleared first so a missing asset leaves null rather than the previous map's
				// text.
				loadedMapDescription = null;
				var mapName = SceneLoader.CurrentSceneName;
				// For a scene named harbor the path is
				// content/scenes/harbor/harbor_mapdescription.
				var txtAsset = UnityEngine.Resources.Load<TextAsset>("content/scenes/" + mapName + "/" + mapName + "_mapdescription");
				if (txtAsset == null)
				{
					ClientMonitor.logger.Error(LogTag.MAP, "Could not load map description " + mapName, 0uL);
					return;
				}
				loadedMapDescription = Common.Utility.DeserializeCustomObject<MapDescription>(txtAsset.bytes, MapDescription.ExtraTypes);
			}
			else
			{
				loadedMapDescription = null;
			}
		}

		public static string GetDescriptionText()
		{
			// Requires a live Instance; returns null while no description is loaded.
			if (Instance.loadedMapDescription != null)
				return Instance.loadedMapDescription.descriptionText;
			return null;
		}
	}
}
