// Plays the engine's part of the client's start on the Unity stand-in, and no more: it builds the
// objects the first scene holds (Launcher with its `singletons`, MainCanvas), builds MainMenu's
// objects (with Pinger) when the client loads that scene, runs the player loop at about 30 frames a
// second, presses the buttons and keys given on the command line, and prints what it sees.
//
//   ClientStart [--resources DIR] [--data DIR] [--seconds N] [--exit-when-menu]
//               [--press PATH[@SECONDS]]... [--key KEYCODE[@SECONDS]]...
//
// Ends after --seconds (default 30), on "quit" from stdin, or with --exit-when-menu once the main
// menu is up. Exit code 0 when the main menu came up, 1 otherwise.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameClient;
using GameClient.Managers;
using GameClient.Network;
using GameClient.UI;
using GameClient.UI.MainMenu;
using GameClient.UI.MainMenu.Views;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

static class Program
{
	static readonly Stopwatch clock = Stopwatch.StartNew();
	static readonly HashSet<string> seen = new HashSet<string>();
	static volatile bool quit;

	static int Main(string[] args)
	{
		var repo = AppContext.BaseDirectory;
		while (repo != null && !File.Exists(Path.Combine(repo, "Game.sln")))
			repo = Path.GetDirectoryName(repo.TrimEnd('/'));
		string resources = Path.Combine(repo ?? ".", "002_GameClient", "Resources"), data = Path.Combine(Path.GetTempPath(), "client-start-data");
		double seconds = 30;
		bool exitWhenMenu = false;
		var presses = new List<(string path, double at)>();
		var keys = new List<(KeyCode key, double at)>();
		for (var i = 0; i < args.Length; i++)
		{
			switch (args[i])
			{
				case "--resources": resources = args[++i]; break;
				case "--data": data = args[++i]; break;
				case "--seconds": seconds = double.Parse(args[++i]); break;
				case "--exit-when-menu": exitWhenMenu = true; break;
				case "--press": presses.Add(At(args[++i], s => s)); break;
				case "--key": keys.Add(At(args[++i], s => (KeyCode)Enum.Parse(typeof(KeyCode), s))); break;
				default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
			}
		}
		UnityEngine.Resources.root = Path.GetFullPath(resources);
		Application.persistentDataPath = Path.GetFullPath(data);
		Say($"resources {UnityEngine.Resources.root}, data {Application.persistentDataPath}");
		new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) if (line.Trim() == "quit") quit = true; }) { IsBackground = true }.Start();

		SceneManager.initialSceneName = "Launcher";
		SceneManager.sceneLoaded += (scene, mode) => Say("scene loaded: " + scene.name);
		SceneManager.sceneBuilder = name =>
		{
			if (name == "MainMenu")
				BuildMainMenu();
		};
		BuildFirstScene();

		var frame = TimeSpan.FromSeconds(1 / 30.0);
		while (!quit && clock.Elapsed.TotalSeconds < seconds && !(exitWhenMenu && MenuUp()))
		{
			var start = clock.Elapsed;
			foreach (var k in keys.Where(k => k.at <= start.TotalSeconds).ToList())
			{
				Input.SetKeyDown(k.key);
				keys.Remove(k);
				Say("key " + k.key);
			}
			foreach (var p in presses.Where(p => p.at <= start.TotalSeconds).ToList())
			{
				var button = GameObject.Find(p.path)?.GetComponent<Button>();
				if (button == null)
					continue;
				presses.Remove(p);
				Say("press " + p.path);
				try
				{
					button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
				}
				catch (Exception e)
				{
					Debug.LogException(e); // as Unity's event system does
				}
			}
			PlayerLoop.RunFrame(1 / 30f);
			Observe();
			var rest = frame - (clock.Elapsed - start);
			if (rest > TimeSpan.Zero)
				Thread.Sleep(rest);
		}
		var up = MenuUp();
		Say($"end after {Time.frameCount} frames: main menu {(up ? "up" : "NOT up")}; seen: {string.Join(", ", seen.Select(k => k.StartsWith("error window") ? "error window" : k))}");
		PlayerLoop.Quit();
		return up ? 0 : 1;
	}

	static (T, double) At<T>(string arg, Func<string, T> parse)
	{
		var at = arg.LastIndexOf('@');
		return at < 0 ? (parse(arg), 0) : (parse(arg.Substring(0, at)), double.Parse(arg.Substring(at + 1)));
	}

	static void Say(string text) { Console.WriteLine($"[host {clock.Elapsed.TotalSeconds,5:0.0}s] {text}"); }

	static void Once(string key, bool condition, Func<string> text)
	{
		if (condition && seen.Add(key))
			Say(text());
	}

	// Objects are made inactive, their serialized fields set by the host (not filled with blanks),
	// then activated, so Awake sees them set.
	static GameObject Make(string name, Transform parent, params Type[] components)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		if (parent != null)
			go.transform.SetParent(parent, false);
		Placeholders.fillScriptFieldsEverywhere = false;
		foreach (var t in components)
			go.AddComponent(t);
		Placeholders.fillScriptFieldsEverywhere = true;
		return go;
	}

	static void BuildFirstScene()
	{
		var launcher = Make("Launcher", null, typeof(Launcher));
		// Active in the scene: SingletonManager must be awake before Launch runs `new LoginManager()`.
		var singletons = Make("Singletons", launcher.transform, typeof(SingletonManager));
		singletons.SetActive(true);
		typeof(Launcher).GetField("singletons", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(launcher.GetComponent<Launcher>(), singletons);
		var canvas = Make("MainCanvas", null, typeof(Canvas), typeof(MainCanvas));
		foreach (var go in new[] { canvas, launcher })
			go.SetActive(true);
	}

	// MainMenu as shared/survey/client.md 4.4 lists it, plus the "spawnPoint" PlayerModel3DView finds
	// by name and Pinger (its Start needs the lobby connection, and it does not outlive its scene); its children are blank placeholders made when the code looks them up, and the
	// container's prefab fields point at blank prefabs.
	static void BuildMainMenu()
	{
		var menu = Make("MainMenu", null, typeof(MainMenuApplication), typeof(MainMenuViewMobile), typeof(MainMenuPrefabsContainer), typeof(PlayerModel3DView), typeof(Animator));
		var container = menu.GetComponent<MainMenuPrefabsContainer>();
		foreach (var f in typeof(MainMenuPrefabsContainer).GetFields())
		{
			var prefab = Placeholders.CreatePrefab(f.Name);
			f.SetValue(container, f.FieldType == typeof(GameObject) ? prefab : (object)prefab.GetComponent(f.FieldType));
		}
		Placeholders.Mark(menu);
		foreach (var go in new[] { Make("spawnPoint", null), Make("Pinger", null, typeof(Pinger)) })
			go.SetActive(true);
		menu.SetActive(true);
	}

	static void Observe()
	{
		var canvas = GameObject.Find("MainCanvas");
		for (var i = 0; canvas != null && i < canvas.transform.childCount; i++)
		{
			var child = canvas.transform.GetChild(i);
			Once("link options", child.name == "LinkOptionsScreen", () => "link options shown");
			var text = child.name.StartsWith("LaunchError") ? child.Find("Text*")?.GetComponent<Text>()?.text : null;
			Once("error window " + child.GetHashCode(), !string.IsNullOrEmpty(text), () => $"error window: \"{text}\" (button {child.name}/Button*)");
		}
		var login = LoginManager.instance;
		Once("login", login != null && login.LoggedIn, () => "login done; table sets: " + Count("Users", LobbyNet.instance.Users) + ", " + Count("Items", LobbyNet.instance.Items) + ", " + Count("Cards", LobbyNet.instance.Cards) + ", " + Count("Maps", LobbyNet.instance.Maps));
		var app = MainMenuApplication.Instance;
		Once("menu", app != null && app.Model != null && app.Controller != null && app.View != null && app.Started,
			() => $"main menu built: model {app.Model.GetType().Name}, controller {app.Controller.GetType().Name}, view {app.View.GetType().Name}");
		Once("loading hidden", seen.Contains("menu") && GameObject.Find("MainCanvas/LoadingScreen") == null, () => "loading screen hidden");
	}

	static bool MenuUp() { return seen.Contains("login") && seen.Contains("menu") && seen.Contains("loading hidden"); }

	// Rows per table set, and the non-empty tables.
	static string Count(string name, object set)
	{
		var tables = set.GetType().GetFields().Select(f => (f.Name, n: f.GetValue(set)?.GetType().GetProperty("Count")?.GetValue(f.GetValue(set)) as int? ?? 0)).Where(t => t.n > 0).ToList();
		return $"{name} {tables.Sum(t => t.n)} rows in {tables.Count} tables";
	}
}
