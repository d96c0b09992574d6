// Plays the engine's part of the client's start on the Unity stand-in, and no more: it builds the
// objects the first scene holds (Launcher with its `singletons`, MainCanvas), builds MainMenu's
// objects (with Pinger) when the client loads that scene and a map's (GameScene.cs) when it loads a
// map, runs the player loop at about 30 frames a second, presses the buttons and keys given on the
// command line, and prints what it sees.
//
//   ClientStart [--resources DIR] [--data DIR] [--seconds N] [--exit-when-menu]
//               [--press PATH[@SECONDS]]... [--key KEYCODE[@SECONDS]]... [--set PATH=VALUE[@SECONDS]]...
//               [--hold NAME=SECONDS[@SECONDS]]... [--mouse DX,DY[@SECONDS]]...
//
// --press clicks the object at PATH (pointer down, up and click on its handlers); a PATH segment
// "Name[i]" is the i-th active child of that name (0 first). --set types VALUE into the InputField at
// PATH (each character passing its onValidateInput), or moves the Slider there to VALUE. --hold and
// --mouse: GameScene.cs.
//
// Ends after --seconds (default 30), on "quit" from stdin, when the application quits, or with
// --exit-when-menu once the main menu is up. Exit code 0 when the main menu came up, 1 otherwise.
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

static partial class Program
{
	static readonly Stopwatch clock = Stopwatch.StartNew();
	static readonly HashSet<string> seen = new HashSet<string>();
	static readonly Dictionary<string, string> shown = new Dictionary<string, string>();
	static volatile bool quit;

	static int Main(string[] args)
	{
		var repo = AppContext.BaseDirectory;
		while (repo != null && !File.Exists(Path.Combine(repo, "Game.sln")))
			repo = Path.GetDirectoryName(repo.TrimEnd('/'));
		string resources = Path.Combine(repo ?? ".", "GameClient", "Resources"), data = Path.Combine(Path.GetTempPath(), "client-start-data");
		double seconds = 30;
		bool exitWhenMenu = false;
		var presses = new List<(string path, double at)>();
		var keys = new List<(KeyCode key, double at)>();
		var sets = new List<(string path, double at)>();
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
				case "--set": sets.Add(At(args[++i], s => s)); break;
				default: if (!MatchOption(args, ref i)) { Console.Error.WriteLine("unknown argument " + args[i]); return 2; } break;
			}
		}
		UnityEngine.Resources.root = Path.GetFullPath(resources);
		Placeholders.fillScriptFieldsEverywhere = false;
		Application.persistentDataPath = Path.GetFullPath(data);
		// the client's prefabs that carry a script (the rest load as blank ones)
		UnityEngine.Resources.Load<NameChangeView>("Prefabs/UI/MainMenu/NameChange");
		PrepareHud();
		Say($"resources {UnityEngine.Resources.root}, data {Application.persistentDataPath}");
		new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) if (line.Trim() == "quit") quit = true; }) { IsBackground = true }.Start();

		SceneManager.initialSceneName = "Launcher";
		SceneManager.sceneLoaded += (scene, mode) => Say("scene loaded: " + scene.name);
		SceneManager.sceneBuilder = name =>
		{
			if (name == "MainMenu")
				BuildMainMenu();
			else if (name != "Launcher")
				BuildGameScene(name);
		};
		BuildFirstScene();

		var frame = TimeSpan.FromSeconds(1 / 30.0);
		while (!quit && !Application.quitRequested && clock.Elapsed.TotalSeconds < seconds && !(exitWhenMenu && MenuUp()))
		{
			var start = clock.Elapsed;
			foreach (var k in keys.Where(k => k.at <= start.TotalSeconds).ToList())
			{
				Input.SetKeyDown(k.key);
				keys.Remove(k);
				Say("key " + k.key);
			}
			foreach (var p in sets.Where(p => p.at <= start.TotalSeconds).ToList())
			{
				var eq = p.path.LastIndexOf('=');
				var go = Find(p.path.Substring(0, eq));
				if (go == null)
					continue;
				sets.Remove(p);
				var value = p.path.Substring(eq + 1);
				var field = go.GetComponents<InputField>().FirstOrDefault();
				foreach (var c in field != null ? value : "")
				{
					var added = field.onValidateInput == null ? c : field.onValidateInput(field.text, field.text.Length, c);
					if (added != '\0')
						field.text += added;
				}
				foreach (var slider in go.GetComponents<Slider>())
					slider.value = float.Parse(value);
				Say("set " + p.path + (field != null ? $" (field: \"{field.text}\")" : ""));
			}
			foreach (var p in presses.Where(p => p.at <= start.TotalSeconds).ToList())
			{
				// a click: pointer down, up and click on the object's handlers
				var handlers = Find(p.path)?.GetComponents<IEventSystemHandler>();
				if (handlers == null || handlers.Length == 0)
					continue;
				presses.Remove(p);
				Say("press " + p.path + (handlers.OfType<Selectable>().All(b => b.IsInteractable()) ? "" : " (not interactable)"));
				var pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
				try
				{
					foreach (var h in handlers.OfType<IPointerDownHandler>())
						h.OnPointerDown(pointer);
					foreach (var h in handlers.OfType<IPointerUpHandler>())
						h.OnPointerUp(pointer);
					foreach (var h in handlers.OfType<IPointerClickHandler>())
						h.OnPointerClick(pointer);
				}
				catch (Exception e)
				{
					Debug.LogException(e); // as Unity's event system does
				}
			}
			MatchInput(start.TotalSeconds);
			PlayerLoop.RunFrame(1 / 30f);
			Observe();
			ObserveMatch();
			var rest = frame - (clock.Elapsed - start);
			if (rest > TimeSpan.Zero)
				Thread.Sleep(rest);
		}
		var up = MenuUp();
		Say($"end after {Time.frameCount} frames{(Application.quitRequested ? " (the application quit)" : "")}: main menu {(up ? "up" : "NOT up")}; seen: {string.Join(", ", seen.Select(k => k.StartsWith("error window") ? "error window" : k))}");
		PlayerLoop.Quit();
		return up ? 0 : 1;
	}

	static GameObject Find(string path)
	{
		var segments = path.Split('/');
		var first = Array.FindIndex(segments, s => s.EndsWith("]"));
		var go = GameObject.Find(string.Join("/", first < 0 ? segments : segments.Take(Math.Max(first, 1))));
		foreach (var segment in first < 0 ? new string[0] : segments.Skip(Math.Max(first, 1)))
		{
			var at = segment.EndsWith("]") ? segment.LastIndexOf('[') : segment.Length;
			var index = at < segment.Length ? int.Parse(segment.Substring(at + 1).TrimEnd(']')) : 0;
			go = Enumerable.Range(0, go?.transform.childCount ?? 0).Select(i => go.transform.GetChild(i).gameObject)
				.Where(c => c.name == segment.Substring(0, at) && c.activeInHierarchy).ElementAtOrDefault(index);
		}
		return go;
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

	// Objects are made inactive, their serialized fields set by the host (not filled with blanks:
	// as in Unity, a script added to an object that is not a prefab's has its fields unset), then
	// activated, so Awake sees them set.
	static GameObject Make(string name, Transform parent, params Type[] components)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		if (parent != null)
			go.transform.SetParent(parent, false);
		foreach (var t in components)
			go.AddComponent(t);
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
			f.SetValue(container, f.FieldType == typeof(GameObject) ? prefab : (object)prefab.GetComponent(f.FieldType == typeof(UserInfoView) ? typeof(UserInfoViewMobile) : f.FieldType));
		}
		// the match search's continue and leave buttons come up only for a match already running
		foreach (var button in new[] { "ButtonContinue", "ButtonLeave" })
			container.MatchSearchingView.transform.Find("MapFound/" + button).gameObject.SetActive(false);
		// the profile window's leagues map holds its script, with the curve Unity serializes
		container.UserInfoView.transform.Find("LeaguesMap*").gameObject.AddComponent<LeaguesMapView>().curve = new AnimationCurve();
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
		// the lobby connection's error window (GuiManager's reconnect message, whose button restores the session)
		Show("reconnect window", GameObject.Find("MainCanvas/ReconnectMessage(Clone)") != null ? "shown (button MainCanvas/ReconnectMessage(Clone))" : "closed");
		// the automatic one (GuiManager's auto-reconnect message) with its try and seconds texts
		var auto = "MainCanvas/AutoReconnectMessage(Clone)";
		Show("auto-reconnect window", Find(auto) != null ? $"{TextAt(auto + "/Bg/Try")}, {TextAt(auto + "/Bg/Time")}" : "closed");
		var login = LoginManager.instance;
		Once("login", login != null && login.LoggedIn, () => "login done; table sets: " + Count("Users", LobbyNet.instance.Users) + ", " + Count("Items", LobbyNet.instance.Items) + ", " + Count("Cards", LobbyNet.instance.Cards) + ", " + Count("Maps", LobbyNet.instance.Maps));
		var app = MainMenuApplication.Instance;
		Once("menu", app != null && app.Model != null && app.Controller != null && app.View != null && app.Started,
			() => $"main menu built: model {app.Model.GetType().Name}, controller {app.Controller.GetType().Name}, view {app.View.GetType().Name}");
		Once("loading hidden", seen.Contains("menu") && GameObject.Find("MainCanvas/LoadingScreen") == null, () => "loading screen hidden");
		if (!seen.Contains("loading hidden") || app == null || !app.Started || GameObject.Find("MainCanvas/LoadingScreen") != null)
			return;
		Show("top panel", string.Join(", ", new[] { "NameObject*/PlayerName*", "LevelBg*/Text*", "SoftPanel*/Amount*", "HardPanel*/Amount*", "RatingPoints*/RatingText*" }
			.Select(p => TextAt("MainMenu/TopPanelView*/" + p))));
		var message = "MainMenu/MessagesPanelView*/MessageBackImage*/";
		var buttons = Find(message + "ButtonsContainer*")?.transform;
		var texts = $"\"{TextAt(message + "HeaderText*")}\" \"{TextAt(message + "Text*")}\"";
		Show("message", Find("MainMenu/MessagesPanelView*")?.GetComponent<CanvasGroup>().alpha > 0 && texts != "\"\" \"\"" ? texts +
			string.Concat(Enumerable.Range(0, buttons?.childCount ?? 0).Select(i => $" [{buttons.GetChild(i).Find("Text").GetComponent<Text>().text}]")) : "none");
		Show("lock", Find("MainMenu/LockView*")?.GetComponent<Image>().enabled == true ? TextAt("MainMenu/LockView*/LockObjects*/Text*") : "off");
		// the arsenal's list (name and state of each row) and the item shown beside it
		var arsenal = "MainMenu/arsenalNew*/";
		var rows = Find(arsenal + "ItemsListViewPort/Content")?.transform;
		Show("arsenal", rows == null ? "closed" : TextAt(arsenal + "FilterNavigationText") + ": " + string.Join(", ", Enumerable.Range(0, rows.childCount).Select(i => rows.GetChild(i))
			.Where(r => r.gameObject.activeSelf).Select(r => r.Find("NameAndLevel/NameText").GetComponent<Text>().text + (r.Find("EquippedText").gameObject.activeSelf ? " (equipped)"
			: r.Find("LockedImage").gameObject.activeSelf ? " (locked)" : r.Find("CostObject").gameObject.activeSelf ? $" ({r.Find("CostObject/CostText").GetComponent<Text>().text})" : ""))));
		var item = arsenal + "DetailedItemView/";
		Show("arsenal item", rows == null ? "none" : TextAt(item + "NameAndEquipInfo/NameText") + string.Concat(new[] {
			("NameAndEquipInfo/NameText/EquipInfoObject/EquippedText", "equipped"), ("NameAndEquipInfo/NameText/EquipInfoObject/Button", "equip button"),
			("CraftRecipe/Button", "buy for " + TextAt(item + "CraftRecipe/CostObject/CostText")), ("UpgradeRecipe/Button", $"{TextAt(item + "UpgradeRecipe/UpgradeInfo")} for {TextAt(item + "UpgradeRecipe/CostObject/CostText")}"),
			("RepairInfo/Button", TextAt(item + "RepairInfo/Button/Text")), ("NameAndEquipInfo/NameText/EquipInfoObject/ToRentButton", "rent button"),
			("TimerText", "lease left " + TextAt(item + "TimerText")), ("LockedItemInfo/InfoText", TextAt(item + "LockedItemInfo/InfoText")) }
			.Where(p => Find(item + p.Item1) != null).Select(p => ", " + p.Item2)));
		var bank = "MainMenu/BankView(Clone)/";
		Show("bank", Find(bank) == null ? "closed" : string.Join(", ", Children(bank + "ContentScrollView*/Content*").Select(p => $"{TextAt(p + "/AmountText*")} for {TextAt(p + "/CostContainer*/CostText*")}"))
			+ $"; [{TextAt(bank + "BuyButton*/Text*")}] {TextAt(bank + "Description*/CostContainer*/Cost*")}");
		Show("ads window", Find("MainMenu/AdsView*/Window*")?.GetComponent<CanvasGroup>().alpha > 0 && TextAt("MainMenu/AdsView*/Window*/HeaderText*") != "" ? TextAt("MainMenu/AdsView*/Window*/HeaderText*") : "closed");
		Show("premium", TextAt("MainMenu/TopPanelView*/NameObject*/PlayerName*/Premium/StateObject/TimerText") ?? "not active");
		var settings = "MainMenu/SettingsPanelView*/Window*/";
		Show("settings", string.Join(", ", new[] { ("music", "MusicVolume*/"), ("sounds", "SoundsVolume*/") }.Select(v => $"{v.Item1} {Find(settings + v.Item2 + "VolumeSlider*")?.GetComponent<Slider>().value}"
			+ (Find(settings + v.Item2 + "MuteToggle*")?.GetComponent<Toggle>().isOn == true ? " muted" : ""))));
		var board = "MainMenu/UserInfoView*/Leaderboards*/";
		var profile = app.GetComponent<Animator>().GetBool("ProfileWindow");
		Show("leaderboard", !profile || Find(board) == null ? "closed" : string.Join(", ", Children(board + "List*/Viewport*/Content*").Where(p => p.Contains("/Item"))
			.Select(p => $"{TextAt(p + "/Index*")}. {TextAt(p + "/Player*")} {TextAt(p + "/Score*")}")));
		Show("leagues map", profile ? TextAt("MainMenu/UserInfoView*/LeaguesMap*/YourRating*") ?? "closed" : "closed");
		// after a match: the rating and place running to the new ones, the names of the list around the player
		var results = "MainMenu/MatchResultsView*/PositionsList/";
		Settle("match results", Find("MainMenu/MatchResultsView*")?.GetComponent<CanvasGroup>().alpha > 0 ? $"rating {TextAt(results + "ListItemPattern/RatingText")}, place {TextAt(results + "ListItemPattern/WorldPositionText")}; list: "
			+ string.Join(", ", Children(results + "ScrollList").Select(p => TextAt(p + "/NameText"))) : "closed");
	}

	// The paths of the active children of path, each ending in "Name[i]" (the i-th child of that name).
	static IEnumerable<string> Children(string path)
	{
		var t = Find(path)?.transform;
		var children = Enumerable.Range(0, t?.childCount ?? 0).Select(i => t.GetChild(i)).Where(c => c.gameObject.activeSelf).ToList();
		return children.Select(c => $"{path}/{c.name}[{children.Where(o => o.name == c.name).ToList().IndexOf(c)}]");
	}

	// Says "key: text" when text changed since the last time (a first text that only says the panel
	// is closed is not said).
	static void Show(string key, string text)
	{
		var quiet = shown.TryGetValue(key, out var last) ? last == text : new[] { "closed", "none", "off", "not active", "hidden" }.Contains(text);
		shown[key] = text;
		if (!quiet)
			Say(key + ": " + text);
	}

	static string TextAt(string path) { return Find(path)?.GetComponents<Text>().FirstOrDefault()?.text; }

	static bool MenuUp() { return seen.Contains("login") && seen.Contains("menu") && seen.Contains("loading hidden"); }

	// Rows per table set, and the non-empty tables.
	static string Count(string name, object set)
	{
		var tables = set.GetType().GetFields().Select(f => (f.Name, n: f.GetValue(set)?.GetType().GetProperty("Count")?.GetValue(f.GetValue(set)) as int? ?? 0)).Where(t => t.n > 0).ToList();
		return $"{name} {tables.Sum(t => t.n)} rows in {tables.Count} tables";
	}
}
