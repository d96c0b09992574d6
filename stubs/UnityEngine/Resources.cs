// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Resources: text and bytes from a folder of the client's resources; blank placeholders for the rest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	/// <summary>Text or binary data loaded from a resource file.</summary>
	public class TextAsset : Object
	{
		byte[] m_bytes;
		string m_text;

		public TextAsset() : this("") { }

		public TextAsset(string text)
		{
			m_text = text ?? "";
		}

		internal TextAsset(byte[] bytes)
		{
			m_bytes = bytes ?? new byte[0];
		}

		public string text
		{
			get
			{
				if (m_text == null)
					m_text = Decode(m_bytes);
				return m_text;
			}
		}

		public byte[] bytes
		{
			get
			{
				if (m_bytes == null)
					m_bytes = Encoding.UTF8.GetBytes(m_text ?? "");
				return m_bytes;
			}
		}

		static string Decode(byte[] data)
		{
			if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
				return Encoding.UTF8.GetString(data, 3, data.Length - 3);
			if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
				return Encoding.Unicode.GetString(data, 2, data.Length - 2);
			if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
				return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
			return Encoding.UTF8.GetString(data);
		}

		public override string ToString() { return text; }
	}

	/// <summary>
	/// Loads from the folder <see cref="root"/>. A path names a file without its extension, as in Unity
	/// ("UI/Config" finds "UI/Config.txt", ".xml", ".json", ".bytes", ... or a file with no extension;
	/// "scenes/a.bepu" finds "scenes/a.bepu.bytes"). Files load as TextAsset. A missing asset loads as
	/// a blank one of the type asked for: a blank placeholder prefab for GameObject, Object or a
	/// component type (the component of the blank prefab), a blank Sprite / Texture2D / AudioClip /
	/// Material / ... for assets; a missing TextAsset is null. Loads are cached per path and type.
	/// </summary>
	public static class Resources
	{
		static string s_root;
		static readonly Dictionary<string, Object> s_cache = new Dictionary<string, Object>();
		static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

		static readonly string[] s_textExtensions = { ".txt", ".xml", ".json", ".bytes", ".csv", ".html", ".htm", ".yaml", ".fnt" };

		/// <summary>
		/// Stand-in API: the folder resource paths are relative to. Defaults to the environment
		/// variable UNITY_RESOURCES, else "&lt;AppContext.BaseDirectory&gt;/Resources".
		/// </summary>
		public static string root
		{
			get
			{
				if (s_root == null)
				{
					var env = Environment.GetEnvironmentVariable("UNITY_RESOURCES");
					s_root = !string.IsNullOrEmpty(env) ? env : Path.Combine(AppContext.BaseDirectory, "Resources");
				}
				return s_root;
			}
			set
			{
				s_root = value;
				ClearCache();
			}
		}

		internal static void ClearCache()
		{
			s_cache.Clear();
			s_prefabs.Clear();
		}

		static string Normalize(string path) { return (path ?? "").Replace('\\', '/').Trim('/'); }

		/// <summary>The file for a resource path, or null.</summary>
		internal static string FindFile(string path)
		{
			var rel = Normalize(path);
			if (rel.Length == 0)
				return null;
			var full = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
			foreach (var ext in s_textExtensions)
			{
				if (File.Exists(full + ext))
					return full + ext;
			}
			if (File.Exists(full))
				return full;
			var dir = Path.GetDirectoryName(full);
			var name = Path.GetFileName(full);
			if (!Directory.Exists(dir))
				return null;
			string caseInsensitive = null;
			foreach (var file in Directory.GetFiles(dir))
			{
				var fileName = Path.GetFileName(file);
				if (fileName.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
					continue;
				var stem = Path.GetFileNameWithoutExtension(file);
				if (stem == name)
					return file;
				if (caseInsensitive == null && string.Equals(stem, name, StringComparison.OrdinalIgnoreCase))
					caseInsensitive = file;
			}
			return caseInsensitive;
		}

		static bool IsTextFile(string file)
		{
			var ext = Path.GetExtension(file).ToLowerInvariant();
			if (ext.Length == 0)
				return true;
			foreach (var e in s_textExtensions)
				if (e == ext)
					return true;
			return false;
		}

		public static Object Load(string path) { return Load(path, typeof(Object)); }

		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

		internal static Object Load(string path, Type systemTypeInstance)
		{
			var type = systemTypeInstance ?? typeof(Object);
			var rel = Normalize(path);
			var key = rel + "|" + type.AssemblyQualifiedName;
			Object cached;
			if (s_cache.TryGetValue(key, out cached) && !Object.IsNullOrDestroyed(cached))
				return cached;
			var result = LoadUncached(rel, type);
			if (!ReferenceEquals(result, null))
				s_cache[key] = result;
			return result;
		}

		static Object LoadUncached(string rel, Type type)
		{
			var file = FindFile(rel);
			var name = rel.Length == 0 ? "" : rel.Substring(rel.LastIndexOf('/') + 1);

			if (type.IsAssignableFrom(typeof(TextAsset)))
			{
				if (file != null && (type == typeof(TextAsset) || IsTextFile(file)))
					return ReadTextAsset(file, name);
				if (type == typeof(TextAsset))
					return null;
			}

			// an untyped load gives the asset its file holds: an animator controller for a .controller,
			// a texture for an image
			if (type == typeof(Object) && file != null && Path.GetExtension(file).ToLowerInvariant() == ".controller")
				return Placeholders.CreateBlankAsset(typeof(RuntimeAnimatorController), name);
			if (type == typeof(Object) && file != null && ImageInfo.IsImage(file))
				type = typeof(Texture2D);
			if (type == typeof(Object) || type == typeof(GameObject))
				return Prefab(rel, name);

			if (typeof(Component).IsAssignableFrom(type))
			{
				var prefab = Prefab(rel, name);
				return prefab.GetComponent(type);
			}

			if (typeof(TextAsset).IsAssignableFrom(type))
				return file != null ? ReadTextAsset(file, name) : null;

			var asset = Placeholders.CreateBlankAsset(type, name);
			var texture = asset as Texture2D;
			if (texture != null && file != null)
				ImageInfo.ApplySize(file, texture);
			var sprite = asset as Sprite;
			if (sprite != null && file != null)
				ImageInfo.ApplySize(file, sprite);
			return asset;
		}

		static TextAsset ReadTextAsset(string file, string name)
		{
			try
			{
				var asset = new TextAsset(File.ReadAllBytes(file));
				asset.m_name = name;
				return asset;
			}
			catch (Exception e)
			{
				Debug.LogWarning("Resources: could not read " + file + ": " + e.Message);
				return null;
			}
		}

		static GameObject Prefab(string rel, string name)
		{
			GameObject prefab;
			if (s_prefabs.TryGetValue(rel, out prefab) && !Object.IsNullOrDestroyed(prefab))
				return prefab;
			prefab = Placeholders.CreatePrefab(name);
			s_prefabs[rel] = prefab;
			return prefab;
		}

		/// <summary>Loads at once; the request is done from the next frame.</summary>
		public static ResourceRequest LoadAsync(string path)
		{
			var request = new ResourceRequest();
			request.m_asset = Load(path, typeof(Object));
			request.Complete();
			return request;
		}

		public static T[] LoadAll<T>(string path) where T : Object
		{
			var all = LoadAll(path, typeof(T));
			var result = new T[all.Length];
			for (var i = 0; i < all.Length; i++)
				result[i] = (T)all[i];
			return result;
		}

		/// <summary>
		/// Every file in the folder path (and below): text files as TextAsset when T allows it, other files
		/// (images, sounds...) as blank assets of type T named after the file; a file at path itself counts
		/// as one. Empty when nothing is there.
		/// </summary>
		internal static Object[] LoadAll(string path, Type systemTypeInstance)
		{
			var type = systemTypeInstance ?? typeof(Object);
			var rel = Normalize(path);
			var result = new List<Object>();
			var dir = rel.Length == 0 ? root : Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
			var files = new List<string>();
			if (Directory.Exists(dir))
			{
				foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
					if (!f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
						files.Add(f);
				files.Sort(StringComparer.Ordinal);
			}
			else
			{
				var single = FindFile(rel);
				if (single != null)
					files.Add(single);
			}
			foreach (var f in files)
			{
				var relative = Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/');
				var withoutExt = relative.Substring(0, relative.Length - Path.GetExtension(relative).Length);
				Object o;
				if (type.IsAssignableFrom(typeof(TextAsset)) && IsTextFile(f))
					o = Load(withoutExt, typeof(TextAsset));
				else if (type == typeof(Object) || typeof(TextAsset).IsAssignableFrom(type) || IsTextFile(f))
					continue;
				else
					o = Load(withoutExt, type);
				if (!ReferenceEquals(o, null) && type.IsInstanceOfType(o))
					result.Add(o);
			}
			return result.ToArray();
		}
	}

	/// <summary>Reads width and height from PNG and JPEG headers.</summary>
	internal static class ImageInfo
	{
		internal static void ApplySize(string file, Texture2D texture)
		{
			int w, h;
			if (TryGetSize(file, out w, out h))
			{
				texture.m_width = w;
				texture.m_height = h;
			}
		}

		internal static void ApplySize(string file, Sprite sprite)
		{
			int w, h;
			if (TryGetSize(file, out w, out h))
			{
				sprite.m_rect = new Rect(0f, 0f, w, h);
				sprite.texture.m_width = w;
				sprite.texture.m_height = h;
			}
		}

		internal static bool IsImage(string file)
		{
			int w, h;
			return TryGetSize(file, out w, out h);
		}

		static bool TryGetSize(string file, out int width, out int height)
		{
			width = 0;
			height = 0;
			try
			{
				using (var s = File.OpenRead(file))
				{
					var header = new byte[24];
					if (s.Read(header, 0, 24) < 24)
						return false;
					if (header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47)
					{
						width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
						height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
						return true;
					}
					if (header[0] == 0xFF && header[1] == 0xD8)
					{
						s.Position = 2;
						while (true)
						{
							var marker = new byte[4];
							if (s.Read(marker, 0, 4) < 4 || marker[0] != 0xFF)
								return false;
							var length = (marker[2] << 8) | marker[3];
							if (marker[1] >= 0xC0 && marker[1] <= 0xC3)
							{
								var sof = new byte[5];
								if (s.Read(sof, 0, 5) < 5)
									return false;
								height = (sof[1] << 8) | sof[2];
								width = (sof[3] << 8) | sof[4];
								return true;
							}
							s.Position += length - 2;
						}
					}
				}
			}
			catch (Exception)
			{
			}
			return false;
		}
	}
}
