// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Application, Debug logging, PlayerPrefs, Screen, Cursor, QualitySettings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace UnityEngine
{
	public enum LogType
	{
		Error,
		Assert,
		Warning,
		Log,
		Exception,
	}

	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		LinuxEditor = 16,
	}

	public enum SystemLanguage
	{
		Afrikaans,
		English = 10,
		Russian = 30,
	}

	/// <summary>
	/// Application state. Everything the engine would know about the device is a settable static
	/// here, so the host program decides it.
	/// </summary>
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		static string s_persistentDataPath;
		internal static bool s_quitRequested;

		/// <summary>Raised on the main thread (the thread running the player loop) for each Debug log.</summary>
		public static event LogCallback logMessageReceived;

		/// <summary>
		/// True by default: the host runs the client as the editor would, which keeps the client's
		/// device-only paths (Java plugins, native logger) off. Settable.
		/// </summary>
		public static bool isEditor = true;

		public static bool isPlaying { get; set; } = true;

		/// <summary>Defaults to the editor platform of the OS the host runs on. Settable.</summary>
		public static RuntimePlatform platform = DefaultPlatform();

		public static int targetFrameRate { get; set; } = -1;

		public static SystemLanguage systemLanguage = SystemLanguage.English;

		static RuntimePlatform DefaultPlatform()
		{
			if (OperatingSystem.IsWindows())
				return RuntimePlatform.WindowsEditor;
			if (OperatingSystem.IsMacOS())
				return RuntimePlatform.OSXEditor;
			return RuntimePlatform.LinuxEditor;
		}

		/// <summary>
		/// Folder for saved data, created on first use. Defaults to the environment variable
		/// UNITY_PERSISTENT_DATA_PATH, else "&lt;AppContext.BaseDirectory&gt;/PersistentData". Settable.
		/// </summary>
		public static string persistentDataPath
		{
			get
			{
				if (s_persistentDataPath == null)
				{
					var env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
					s_persistentDataPath = !string.IsNullOrEmpty(env) ? env : Path.Combine(AppContext.BaseDirectory, "PersistentData");
				}
				try
				{
					Directory.CreateDirectory(s_persistentDataPath);
				}
				catch (Exception)
				{
				}
				return s_persistentDataPath;
			}
			set { s_persistentDataPath = value; }
		}

		public static void Quit()
		{
			s_quitRequested = true;
		}

		/// <summary>Stand-in API (not part of Unity): true once Quit was called; the host ends the player.</summary>
		public static bool quitRequested { get { return s_quitRequested; } }

		/// <summary>Opens nothing: logs the URL.</summary>
		public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }

		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			if (Thread.CurrentThread.ManagedThreadId != Engine.s_mainThreadId)
				return;
			var handler = logMessageReceived;
			if (handler != null)
				handler(condition, stackTrace, type);
		}
	}

	/// <summary>Logs to the console (Log to stdout; warnings, errors and exceptions to stderr) and to Application.logMessageReceived.</summary>
	public static class Debug
	{
		static readonly object s_consoleLock = new object();

		[ThreadStatic]
		static bool s_inCallback;

		/// <summary>Stand-in API: false silences the console output (callbacks still run).</summary>
		public static bool writeToConsole = true;

		/// <summary>Stand-in API: messages below this level are not written to the console.</summary>
		public static LogType consoleFilter = LogType.Log;

		static int Severity(LogType t)
		{
			switch (t)
			{
				case LogType.Log: return 0;
				case LogType.Warning: return 1;
				case LogType.Assert: return 2;
				default: return 3;
			}
		}

		static void Write(LogType type, string message, string stackTrace)
		{
			if (writeToConsole && Severity(type) >= Severity(consoleFilter))
			{
				lock (s_consoleLock)
				{
					if (type == LogType.Log)
						Console.Out.WriteLine(message);
					else
					{
						Console.Error.WriteLine(type + ": " + message);
						if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace))
							Console.Error.WriteLine(stackTrace);
					}
				}
			}
			if (s_inCallback)
				return;
			s_inCallback = true;
			try
			{
				Application.RaiseLog(message, stackTrace, type);
			}
			catch (Exception e)
			{
				lock (s_consoleLock)
					Console.Error.WriteLine("Exception in a log callback: " + e);
			}
			finally
			{
				s_inCallback = false;
			}
		}

		static string Trace(LogType type)
		{
			if (type == LogType.Log || type == LogType.Warning)
				return "";
			return new System.Diagnostics.StackTrace(3, true).ToString();
		}

		static string Text(object message) { return message == null ? "Null" : message.ToString(); }

		static string Format(string format, object[] args)
		{
			try
			{
				return string.Format(format, args);
			}
			catch (FormatException)
			{
				return format;
			}
		}

		public static void Log(object message) { Write(LogType.Log, Text(message), Trace(LogType.Log)); }

		public static void LogFormat(string format, params object[] args) { Log(Format(format, args)); }

		public static void LogWarning(object message) { Write(LogType.Warning, Text(message), Trace(LogType.Warning)); }

		public static void LogWarningFormat(string format, params object[] args) { LogWarning(Format(format, args)); }

		public static void LogError(object message) { Write(LogType.Error, Text(message), Trace(LogType.Error)); }

		public static void LogError(object message, Object context) { LogError(message); }

		public static void LogErrorFormat(string format, params object[] args) { LogError(Format(format, args)); }

		public static void LogException(Exception exception)
		{
			if (exception == null)
				return;
			Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.ToString());
		}

		public static void LogException(Exception exception, Object context) { LogException(exception); }
	}

	/// <summary>
	/// Key/value settings kept in the file "PlayerPrefs.txt" under Application.persistentDataPath.
	/// Changes are written at the end of each frame, by Save(), and when the process exits.
	/// </summary>
	public static class PlayerPrefs
	{
		enum Kind
		{
			Int,
			Float,
			String,
		}

		struct Entry
		{
			internal Kind kind;
			internal string value;
		}

		static readonly object s_lock = new object();
		static Dictionary<string, Entry> s_entries;
		static string s_loadedPath;
		static bool s_dirty;
		static bool s_exitHooked;

		/// <summary>Stand-in API: the file the values are kept in.</summary>
		public static string filePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

		static Dictionary<string, Entry> Entries()
		{
			var path = filePath;
			if (s_entries != null && s_loadedPath == path)
				return s_entries;
			if (s_entries != null && s_dirty)
				WriteTo(s_loadedPath);
			s_entries = new Dictionary<string, Entry>();
			s_loadedPath = path;
			s_dirty = false;
			if (!s_exitHooked)
			{
				s_exitHooked = true;
				AppDomain.CurrentDomain.ProcessExit += (sender, args) => SaveIfDirty();
			}
			try
			{
				if (File.Exists(path))
				{
					foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
					{
						var parts = line.Split('\t');
						if (parts.Length != 3)
							continue;
						Kind kind;
						switch (parts[0])
						{
							case "i": kind = Kind.Int; break;
							case "f": kind = Kind.Float; break;
							default: kind = Kind.String; break;
						}
						s_entries[Uri.UnescapeDataString(parts[1])] = new Entry { kind = kind, value = Uri.UnescapeDataString(parts[2]) };
					}
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("PlayerPrefs could not be read from " + path + ": " + e.Message);
			}
			return s_entries;
		}

		static void WriteTo(string path)
		{
			try
			{
				var sb = new StringBuilder();
				foreach (var pair in s_entries)
				{
					var k = pair.Value.kind == Kind.Int ? "i" : pair.Value.kind == Kind.Float ? "f" : "s";
					sb.Append(k).Append('\t').Append(Uri.EscapeDataString(pair.Key)).Append('\t').Append(Uri.EscapeDataString(pair.Value.value ?? "")).Append('\n');
				}
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				var temp = path + ".tmp";
				File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
				File.Move(temp, path, true);
				s_dirty = false;
			}
			catch (Exception e)
			{
				Debug.LogWarning("PlayerPrefs could not be written to " + path + ": " + e.Message);
			}
		}

		static void Set(string key, Kind kind, string value)
		{
			lock (s_lock)
			{
				Entries()[key] = new Entry { kind = kind, value = value };
				s_dirty = true;
			}
		}

		static bool TryGet(string key, Kind kind, out string value)
		{
			lock (s_lock)
			{
				Entry e;
				if (key != null && Entries().TryGetValue(key, out e) && e.kind == kind)
				{
					value = e.value;
					return true;
				}
			}
			value = null;
			return false;
		}

		public static void SetInt(string key, int value) { Set(key, Kind.Int, value.ToString(CultureInfo.InvariantCulture)); }

		public static int GetInt(string key) { return GetInt(key, 0); }

		static int GetInt(string key, int defaultValue)
		{
			string v;
			int r;
			return TryGet(key, Kind.Int, out v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : defaultValue;
		}

		public static void SetFloat(string key, float value) { Set(key, Kind.Float, value.ToString("R", CultureInfo.InvariantCulture)); }

		public static float GetFloat(string key) { return GetFloat(key, 0f); }

		static float GetFloat(string key, float defaultValue)
		{
			string v;
			float r;
			return TryGet(key, Kind.Float, out v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : defaultValue;
		}

		public static void SetString(string key, string value) { Set(key, Kind.String, value ?? ""); }

		public static string GetString(string key) { return GetString(key, ""); }

		static string GetString(string key, string defaultValue)
		{
			string v;
			return TryGet(key, Kind.String, out v) ? v : defaultValue;
		}

		public static bool HasKey(string key)
		{
			lock (s_lock)
				return key != null && Entries().ContainsKey(key);
		}

		public static void Save()
		{
			lock (s_lock)
			{
				Entries();
				WriteTo(s_loadedPath);
			}
		}

		internal static void SaveIfDirty()
		{
			lock (s_lock)
			{
				if (s_dirty && s_entries != null)
					WriteTo(s_loadedPath);
			}
		}
	}

	public struct Resolution
	{
		public int width { get; set; }

		public int height { get; set; }

		public int refreshRate { get; set; }

		public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
	}

	/// <summary>The display; every value is settable by the host.</summary>
	public static class Screen
	{
		public static int width = 1280;

		public static int height = 720;

		public static bool fullScreen { get; set; }

		public static Resolution currentResolution = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}
	}

	public enum CursorLockMode
	{
		None,
	}

	public static class Cursor
	{
		public static bool visible { get; set; } = true;

		public static CursorLockMode lockState { get; set; }
	}

	public enum ColorSpace
	{
		Gamma = 0,
		Linear = 1,
	}

	public static class QualitySettings
	{
		static int s_level = 2;

		public static string[] names = { "Low", "Medium", "High" };

		public static int vSyncCount { get; set; }

		public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;

		public static void SetQualityLevel(int index)
		{
			if (index >= 0 && index < names.Length)
				s_level = index;
		}
	}
}
