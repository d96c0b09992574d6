// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Audio: sources keep their settings and play on the clock (time runs until the clip's length has
// passed); no sound is made.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		/// <summary>A blank clip of 0 seconds (what a missing clip asset loads as).</summary>
		internal AudioClip() { }

		/// <summary>Seconds; 0 for a blank clip.</summary>
		public float length { get; internal set; }

		public bool LoadAudioData() { return true; }
	}

	/// <summary>
	/// Plays on the unscaled clock: time runs until clip.length / |pitch| seconds after the
	/// start (a looping source plays until stopped). playOnAwake starts the clip when the source is
	/// enabled on an active object.
	/// </summary>
	// the ear of the scene: a marker component
	public sealed class AudioListener : Behaviour
	{
	}

	public sealed class AudioSource : Behaviour
	{
		[NonSerialized]
		bool m_playing;
		[NonSerialized]
		double m_startTime;

		public AudioClip clip { get; set; }

		public float volume { get; set; } = 1f;

		public float pitch { get; set; } = 1f;

		public bool loop { get; set; }

		public bool playOnAwake { get; set; } = true;

		public float spatialBlend { get; set; }

		public AudioMixerGroup outputAudioMixerGroup { get; set; }

		float Elapsed { get { return (float)(Time.s_unscaledTime - m_startTime) * Math.Abs(pitch); } }

		float Length { get { return clip != null ? clip.length : 0f; } }

		/// <summary>Playback position in seconds.</summary>
		public float time
		{
			get
			{
				var len = Length;
				if (!m_playing || len <= 0f)
					return 0f;
				var e = Math.Max(0f, Elapsed);
				return loop ? e % len : Math.Min(e, len);
			}
		}

		public void Play() { PlayDelayed(0f); }

		public void PlayDelayed(float delay)
		{
			m_playing = true;
			m_startTime = Time.s_unscaledTime + Math.Max(0f, delay);
		}

		public void Stop() { m_playing = false; }

		internal override void EngineOnEnable()
		{
			if (playOnAwake && clip != null && !m_playing)
				Play();
		}

		internal override void EngineOnDisable() { Stop(); }
	}

	public sealed class AudioLowPassFilter : Behaviour
	{
	}
}

namespace UnityEngine.Audio
{
	/// <summary>
	/// A mixer keeps the exposed parameters set on it. The repository has no mixer assets: every group
	/// path asked for is answered with a blank group of that name (one per path).
	/// </summary>
	public class AudioMixer : Object
	{
		readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
		readonly Dictionary<string, AudioMixerGroup> m_groups = new Dictionary<string, AudioMixerGroup>();

		internal AudioMixer() { }

		public bool SetFloat(string name, float value)
		{
			m_floats[name] = value;
			return true;
		}

		public AudioMixerGroup[] FindMatchingGroups(string subPath)
		{
			var key = subPath ?? "";
			AudioMixerGroup g;
			if (!m_groups.TryGetValue(key, out g))
			{
				g = new AudioMixerGroup();
				g.m_name = key.Length == 0 ? "Master" : key.Substring(key.LastIndexOf('/') + 1);
				g.m_mixer = this;
				m_groups[key] = g;
			}
			return new[] { g };
		}
	}

	public class AudioMixerGroup : Object
	{
		internal AudioMixer m_mixer;

		internal AudioMixerGroup() { }

		public AudioMixer audioMixer
		{
			get
			{
				if (m_mixer == null)
					m_mixer = new AudioMixer();
				return m_mixer;
			}
		}
	}
}
