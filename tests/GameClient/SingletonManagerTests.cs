/*
 * Checks SingletonManager's per-frame scheduling by registering Step objects that write each
 * callback into one shared log, running frames through PlayerLoop and comparing what each frame
 * logged. It also checks that PlayerPreferences.Prepare picks up saved volume settings.
 */
using System.Collections.Generic;
using GameClient;
using GameClient.Storage;
using UnityEngine;
using Xunit;

namespace Tests.GameClient
{
	// SingletonManager on its GameObject, driven by the player loop, with the singletons' steps recorded
	[Collection("Unity")]
	public class SingletonManagerTests
	{
		/// <summary>
		/// Step implements every phase interface, so one object can be registered for any subset of
		/// phases, and each call appends its phase and name.
		/// </summary>
		sealed class Step : IInitializator, IPostInitializator, ILateInitializator, IUpdater, IDestructor
		{
			readonly string name;
			readonly List<string> log;

			public Step(string name, List<string> log)
			{
				this.name = name;
				this.log = log;
			}

			public void Initialize() { log.Add("init " + name); }
			public void PostInitialize() { log.Add("post " + name); }
			public void LateInitialize() { log.Add("late " + name); }
			public void Update() { log.Add("update " + name); }
			public void Destroy() { log.Add("destroy " + name); }
		}

		// what each of count frames ran
		static string[] Frames(List<string> log, int count)
		{
			var frames = new string[count];
			for (var i = 0; i < count; i++)
			{
				PlayerLoop.RunFrame(0.02f);
				// Joining and then clearing the log gives one string per frame, and a frame that
				// ran nothing gives "".
				frames[i] = string.Join(", ", log);
				log.Clear();
			}
			return frames;
		}

		[Fact]
		public void InitializersOneAFrameThenPostInitializersThenUpdatersAndDestructorsOnDestroy()
		{
			PlayerLoop.Reset();
			var manager = new GameObject("Singletons").AddComponent<SingletonManager>();
			var log = new List<string>();
			var a = new Step("a", log);
			var b = new Step("b", log);
			SingletonManager.AddInitializator(a);
			SingletonManager.AddInitializator(b);
			SingletonManager.AddPostInitializator(b);
			SingletonManager.AddUpdater(a);
			SingletonManager.AddUpdater(b);
			SingletonManager.AddDestructor(b);
			SingletonManager.AddDestructor(a);

			// Over five frames: one initializer per frame (a, then b), b's post-initializer in the
			// third frame, then both updaters each frame in the order they were added.
			Assert.Equal(new[] { "init a", "init b", "post b", "update a, update b", "update a, update b" }, Frames(log, 5));

			Object.Destroy(manager.gameObject);
			// Destructors run in the frame after Destroy, in the order they were added (b before
			// a).
			Assert.Equal(new[] { "destroy b, destroy a" }, Frames(log, 1));
		}

		[Fact]
		public void LateInitializersRunOneAFrameBesideTheInitializers()
		{
			PlayerLoop.Reset();
			new GameObject("Singletons").AddComponent<SingletonManager>();
			var log = new List<string>();
			var a = new Step("a", log);
			var b = new Step("b", log);
			SingletonManager.AddInitializator(a);
			SingletonManager.AddInitializator(b);
			SingletonManager.AddLateInitializator(a);
			SingletonManager.AddLateInitializator(b);

			// Each frame runs one initializer together with the late initializer at the same
			// position, and the third frame is empty because no updaters were added.
			Assert.Equal(new[] { "init a, late a", "init b, late b", "" }, Frames(log, 3));
		}

		[Fact]
		public void ASecondManagerDestroysItsObjectAndTheFirstKeepsRunning()
		{
			PlayerLoop.Reset();
			var first = new GameObject("Singletons").AddComponent<SingletonManager>();
			var second = new GameObject("Singletons (again)").AddComponent<SingletonManager>();
			var log = new List<string>();
			SingletonManager.AddUpdater(new Step("a", log));

			Assert.Equal(new[] { "update a" }, Frames(log, 1));
			Assert.Same(first, SingletonManager.Instance);
			// Unity's overloaded == makes a destroyed component compare equal to null.
			Assert.True(second == null);
		}

		// the general volume and its mute, saved by the settings, come back at the next start
		[Fact]
		public void SavedGeneralVolumeComesBackAtStart()
		{
			PlayerPrefs.SetFloat("settingsVolume", 0.25f);
			PlayerPrefs.SetInt("settingsMute", 1);
			PlayerPreferences.Prepare();
			// These writes come after Prepare, so the asserted values must be the ones Prepare
			// read, not the current prefs.
			PlayerPrefs.SetFloat("settingsVolume", 1);
			PlayerPrefs.SetInt("settingsMute", 0);
			Assert.Equal((0.25f, true), (PlayerPreferences.SettingsGeneralVolume, PlayerPreferences.SettingsMuteGeneralVolume));
		}
	}
}
