// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Rendering types as plain holders of what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextureWrapMode
	{
		Repeat,
	}

	public enum CameraClearFlags
	{
		Skybox = 1,
		SolidColor = 2,
	}

	/// <summary>Base of textures: a size and sampling settings.</summary>
	public class Texture : Object
	{
		internal int m_width;
		internal int m_height;

		protected Texture() { }

		public virtual int width { get { return m_width; } set { m_width = value; } }

		public virtual int height { get { return m_height; } set { m_height = value; } }

		public TextureWrapMode wrapMode { get; set; }
	}

	/// <summary>A texture that keeps the pixels set on it (no GPU upload).</summary>
	public class Texture2D : Texture
	{
		Color[] m_pixels;

		/// <summary>A blank 32x32 texture (what a missing texture asset loads as).</summary>
		internal Texture2D() : this(32, 32) { }

		public Texture2D(int width, int height)
		{
			m_width = width;
			m_height = height;
		}

		Color[] Pixels()
		{
			if (m_pixels == null || m_pixels.Length != m_width * m_height)
				m_pixels = new Color[Math.Max(0, m_width * m_height)];
			return m_pixels;
		}

		public void SetPixel(int x, int y, Color color)
		{
			// Coordinates outside the texture are ignored here; Unity clamps or repeats them
			// according to the texture's wrapMode.
			if (x < 0 || y < 0 || x >= m_width || y >= m_height)
				return;
			Pixels()[y * m_width + x] = color;
		}

		public void Apply() { }

		/// <summary>Takes the size from PNG data; the pixels stay blank.</summary>
		internal void LoadImage(byte[] data)
		{
			// Data without a PNG signature, or shorter than 24 bytes, leaves the texture as it
			// was; Unity's LoadImage also decodes JPG data and fills in the pixels.
			if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != 0x50 || data[2] != 0x4E || data[3] != 0x47)
				return;
			m_width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
			m_height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
			m_pixels = null;
		}
	}

	public struct RenderBuffer
	{
	}

	public class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth)
		{
			m_width = width;
			m_height = height;
			this.depth = depth;
		}

		public int depth { get; set; }

		/// <summary>
		/// Each call makes a new RenderTexture; Unity may hand back a pooled one that was released
		/// earlier. ReleaseTemporary does nothing here.
		/// </summary>
		public static RenderTexture GetTemporary(int width, int height) { return new RenderTexture(width, height, 0); }

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return new RenderTexture(width, height, depthBuffer); }

		public static void ReleaseTemporary(RenderTexture temp) { }

		public void DiscardContents() { }
	}

	/// <summary>A rectangle of a texture.</summary>
	public sealed class Sprite : Object
	{
		internal Rect m_rect;
		Texture2D m_texture;

		/// <summary>A blank 32x32 sprite (what a missing sprite asset loads as).</summary>
		internal Sprite()
		{
			m_texture = new Texture2D(32, 32);
			m_rect = new Rect(0f, 0f, 32f, 32f);
		}

		public Rect rect { get { return m_rect; } }

		public Texture2D texture { get { return m_texture; } }
	}

	public sealed class Shader : Object
	{
		static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

		Shader() { }

		/// <summary>Always finds: a blank shader of that name (the same object for the same name).</summary>
		public static Shader Find(string name)
		{
			if (name == null)
				return null;
			lock (s_shaders)
			{
				Shader s;
				if (!s_shaders.TryGetValue(name, out s))
				{
					s = new Shader();
					s.m_name = name;
					s_shaders[name] = s;
				}
				return s;
			}
		}

		/// <summary>
		/// Fixed at 2000 for every shader; in Unity it comes from the shader's own render queue.
		/// </summary>
		internal int renderQueue { get { return 2000; } }
	}

	/// <summary>A material keeps the properties set on it.</summary>
	public class Material : Object
	{
		readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
		readonly Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
		readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
		readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
		readonly Dictionary<string, Vector2> m_offsets = new Dictionary<string, Vector2>();
		readonly Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();
		readonly HashSet<string> m_keywords = new HashSet<string>();
		int m_renderQueue = -1;

		/// <summary>A blank material (what a missing material asset loads as).</summary>
		internal Material() : this(Shader.Find("Standard")) { }

		public Material(Shader shader)
		{
			this.shader = shader;
		}

		public Material(Material source)
		{
			shader = source.shader;
			CopyPropertiesFromMaterial(source);
			m_name = source.m_name;
		}

		public Shader shader { get; set; }

		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		public Vector2 mainTextureOffset
		{
			get
			{
				Vector2 v;
				return m_offsets.TryGetValue("_MainTex", out v) ? v : Vector2.zero;
			}
			set { SetTextureOffset("_MainTex", value); }
		}

		public Vector2 mainTextureScale
		{
			get
			{
				Vector2 v;
				return m_scales.TryGetValue("_MainTex", out v) ? v : Vector2.one;
			}
			set { m_scales["_MainTex"] = value; }
		}

		public int renderQueue
		{
			get { return m_renderQueue >= 0 ? m_renderQueue : (shader != null ? shader.renderQueue : 2000); }
			set { m_renderQueue = value; }
		}

		public void SetColor(string name, Color value) { m_colors[name] = value; }

		public Color GetColor(string name)
		{
			Color c;
			return m_colors.TryGetValue(name, out c) ? c : Color.white;
		}

		public void SetVector(string name, Vector4 value) { m_vectors[name] = value; }

		public void SetFloat(string name, float value) { m_floats[name] = value; }

		public void SetTexture(string name, Texture value) { m_textures[name] = value; }

		public Texture GetTexture(string name)
		{
			Texture t;
			return m_textures.TryGetValue(name, out t) ? t : null;
		}

		public void SetTextureOffset(string name, Vector2 value) { m_offsets[name] = value; }

		public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }

		public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }

		/// <summary>
		/// Always reports success; Unity returns false when the pass cannot be used for rendering.
		/// </summary>
		public bool SetPass(int pass) { return true; }

		void CopyPropertiesFromMaterial(Material mat)
		{
			foreach (var p in mat.m_colors)
				m_colors[p.Key] = p.Value;
			foreach (var p in mat.m_vectors)
				m_vectors[p.Key] = p.Value;
			foreach (var p in mat.m_floats)
				m_floats[p.Key] = p.Value;
			foreach (var p in mat.m_textures)
				m_textures[p.Key] = p.Value;
			foreach (var p in mat.m_offsets)
				m_offsets[p.Key] = p.Value;
			foreach (var p in mat.m_scales)
				m_scales[p.Key] = p.Value;
			foreach (var k in mat.m_keywords)
				m_keywords.Add(k);
			m_renderQueue = mat.m_renderQueue;
		}

		internal override Object CloneAsset()
		{
			var copy = new Material(this);
			return copy;
		}
	}

	public sealed class Mesh : Object
	{
		Vector3[] m_vertices = new Vector3[0];
		int[] m_triangles = new int[0];

		public Mesh() { }

		public Vector3[] vertices
		{
			get { return (Vector3[])m_vertices.Clone(); }
			set
			{
				m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
				RecalculateBounds();
			}
		}

		public int[] triangles
		{
			get { return (int[])m_triangles.Clone(); }
			set { m_triangles = value != null ? (int[])value.Clone() : new int[0]; }
		}

		public Vector2[] uv { get; set; } = new Vector2[0];

		public int vertexCount { get { return m_vertices.Length; } }

		public Bounds bounds { get; set; }

		public void MarkDynamic() { }

		internal void RecalculateBounds()
		{
			if (m_vertices.Length == 0)
			{
				bounds = new Bounds();
				return;
			}
			var b = new Bounds(m_vertices[0], Vector3.zero);
			foreach (var v in m_vertices)
				b.Encapsulate(v);
			bounds = b;
		}

		internal override Object CloneAsset()
		{
			var copy = new Mesh();
			copy.m_vertices = (Vector3[])m_vertices.Clone();
			copy.m_triangles = (int[])m_triangles.Clone();
			copy.uv = (Vector2[])uv.Clone();
			copy.bounds = bounds;
			return copy;
		}
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }

		public Mesh mesh
		{
			get
			{
				// Returns the shared mesh itself and creates one only when none is set; Unity
				// gives the filter its own copy of the shared mesh on first access, so changes
				// here also reach other users of that mesh.
				if (sharedMesh == null)
					sharedMesh = new Mesh();
				return sharedMesh;
			}
			set { sharedMesh = value; }
		}
	}

	/// <summary>Renderers hold materials and bounds; nothing is drawn.</summary>
	public class Renderer : Component
	{
		Material[] m_sharedMaterials = new Material[0];
		[NonSerialized]
		bool m_instanced;

		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

		public Material sharedMaterial
		{
			get { return m_sharedMaterials.Length > 0 ? m_sharedMaterials[0] : null; }
			set
			{
				if (m_sharedMaterials.Length == 0)
					m_sharedMaterials = new Material[1];
				m_sharedMaterials[0] = value;
				m_instanced = false;
			}
		}

		public Material[] sharedMaterials
		{
			get { return (Material[])m_sharedMaterials.Clone(); }
			set
			{
				m_sharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
				m_instanced = false;
			}
		}

		/// <summary>This renderer's own copies of the shared materials (made on first access, as in Unity).</summary>
		public Material material
		{
			get
			{
				var m = materials;
				return m.Length > 0 ? m[0] : null;
			}
			set
			{
				sharedMaterial = value;
				m_instanced = true;
			}
		}

		public Material[] materials
		{
			get
			{
				if (!m_instanced)
				{
					if (m_sharedMaterials.Length == 0)
						m_sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
					for (var i = 0; i < m_sharedMaterials.Length; i++)
					{
						if (m_sharedMaterials[i] != null)
						{
							var copy = new Material(m_sharedMaterials[i]);
							copy.m_name = m_sharedMaterials[i].name + " (Instance)";
							m_sharedMaterials[i] = copy;
						}
					}
					m_instanced = true;
				}
				return (Material[])m_sharedMaterials.Clone();
			}
			set
			{
				sharedMaterials = value;
				m_instanced = true;
			}
		}
	}

	public class MeshRenderer : Renderer
	{
		public override Bounds bounds
		{
			get
			{
				var filter = gameObject != null ? gameObject.FindComponent(typeof(MeshFilter)) as MeshFilter : null;
				if (filter == null || filter.sharedMesh == null)
					return base.bounds;
				var local = filter.sharedMesh.bounds;
				var m = transform.localToWorldMatrix;
				var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
				var e = local.extents;
				for (var i = 0; i < 8; i++)
				{
					var corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
					b.Encapsulate(m.MultiplyPoint3x4(corner));
				}
				return b;
			}
		}
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Transform[] bones { get; set; } = new Transform[0];

		public Mesh sharedMesh { get; set; }

		public Bounds localBounds { get; set; }

		public bool updateWhenOffscreen { get; set; }

		public override Bounds bounds
		{
			get
			{
				var local = localBounds;
				return new Bounds(transform.TransformPoint(local.center), local.size);
			}
		}
	}

	/// <summary>A camera with its settings; it renders nothing.</summary>
	public sealed class Camera : Behaviour
	{
		static readonly List<Camera> s_enabled = new List<Camera>();

		/// <summary>The first enabled camera tagged "MainCamera".</summary>
		public static Camera main
		{
			get
			{
				foreach (var c in s_enabled)
					if (c != null && c.tag == "MainCamera")
						return c;
				return null;
			}
		}

		public float fieldOfView { get; set; } = 60f;

		public float nearClipPlane { get; set; } = 0.3f;

		public float farClipPlane { get; set; } = 1000f;

		public bool orthographic { get; set; }

		public float orthographicSize { get; set; } = 5f;

		public float depth { get; set; }

		public int cullingMask { get; set; } = -1;

		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

		public RenderTexture targetTexture { get; set; }

		public bool allowHDR { get; set; }

		int PixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }

		int PixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

		/// <summary>Screen pixels (x, y) of a world point, and its distance in front of the camera (z).</summary>
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			var t = transform;
			var local = Quaternion.Inverse(t.rotation) * (position - t.position);
			var aspect = PixelHeight == 0 ? 1f : (float)PixelWidth / PixelHeight;
			float halfHeight;
			if (orthographic)
				halfHeight = orthographicSize;
			else
				halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
			if (halfHeight == 0f)
				halfHeight = 1E-06f;
			var nx = local.x / (halfHeight * aspect);
			var ny = local.y / halfHeight;
			return new Vector3((nx + 1f) * 0.5f * PixelWidth, (ny + 1f) * 0.5f * PixelHeight, local.z);
		}

		internal override void EngineOnEnable()
		{
			base.EngineOnEnable();
			if (!s_enabled.Contains(this))
				s_enabled.Add(this);
		}

		internal override void EngineOnDisable()
		{
			s_enabled.Remove(this);
			base.EngineOnDisable();
		}
	}

	public static class Graphics
	{

		/// <summary>
		/// Nothing is rendered, so dest keeps its contents; Unity renders source into dest through
		/// the material.
		/// </summary>
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }

		public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }

		public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
	}

	/// <summary>Editor drawing; nothing is drawn, the color and matrix are kept.</summary>
	public static class Gizmos
	{
		public static Color color { get; set; } = Color.white;

		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

		public static void DrawLine(Vector3 from, Vector3 to) { }

		public static void DrawCube(Vector3 center, Vector3 size) { }

		public static void DrawWireCube(Vector3 center, Vector3 size) { }

		public static void DrawSphere(Vector3 center, float radius) { }

		public static void DrawWireSphere(Vector3 center, float radius) { }
	}

	public static class GUI
	{
		internal static Matrix4x4 s_matrix = Matrix4x4.identity;

		public static void DrawTexture(Rect position, Texture image) { }
	}

	public static class GUIUtility
	{
		/// <summary>Rotates GUI.matrix by angle degrees around pivot.</summary>
		public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
		{
			var t = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one);
			GUI.s_matrix = t * GUI.s_matrix;
		}
	}

	/// <summary>A particle system that keeps its play state and clock; no particles are simulated.</summary>
	public sealed class ParticleSystem : Component
	{
		public struct MainModule
		{
			readonly ParticleSystem m_system;

			internal MainModule(ParticleSystem system) { m_system = system; }

			public bool loop
			{
				get { return m_system.m_loop; }
				set { m_system.m_loop = value; }
			}

			public float duration { get { return m_system.m_duration; } }

			public float startLifetimeMultiplier { get { return m_system.m_startLifetime; } }
		}

		public struct EmitParams
		{
			public Vector3 position { get; set; }

			public Vector3 velocity { get; set; }

			public Vector3 rotation3D { get; set; }

			public float startLifetime { get; set; }
		}

		internal bool m_loop = true;
		internal float m_duration = 5f;
		internal float m_startLifetime = 5f;
		[NonSerialized]
		bool m_playing;
		[NonSerialized]
		double m_startTime;
		[NonSerialized]
		float m_stoppedTime;

		public MainModule main { get { return new MainModule(this); } }

		/// <summary>Seconds since Play (scaled time).</summary>
		public float time
		{
			get { return m_playing ? (float)(Time.s_time - m_startTime) : m_stoppedTime; }
			set
			{
				m_startTime = Time.s_time - value;
				m_stoppedTime = value;
			}
		}

		public void Play() { Play(true); }

		public void Play(bool withChildren)
		{
			m_playing = true;
			m_startTime = Time.s_time;
			if (withChildren)
				ForChildren(ps => ps.Play(false));
		}

		public void Stop() { Stop(true); }

		public void Stop(bool withChildren)
		{
			if (m_playing)
				m_stoppedTime = (float)(Time.s_time - m_startTime);
			m_playing = false;
			if (withChildren)
				ForChildren(ps => ps.Stop(false));
		}

		public void Clear() { }

		public void Emit(int count) { }

		public void Emit(EmitParams emitParams, int count) { }

		void ForChildren(Action<ParticleSystem> action)
		{
			if (gameObject == null)
				return;
			foreach (var ps in gameObject.GetComponentsInChildren<ParticleSystem>(true))
				if (ps != this)
					action(ps);
		}
	}
}
