/*
 * Draws bullet traces from a fixed pool of 25 objects loaded from a prefab. Emit takes an idle
 * trace, places it with zero length in the Stretch state and makes it active, and when the pool is
 * empty the request is dropped. Each Update turns every active trace about its own axis toward the
 * main camera, lengthens it at its speed up to its distance, and then fades its alpha while
 * stepping the texture offset. At zero alpha the trace is parked at y = −200 and returned to the
 * pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
	public class TraceEmitter : MonoBehaviour
	{
		/// <summary>
		/// The position and rotation are local; the colour is reset to the emitter's colour at full
		/// alpha.
		/// </summary>
		public void Emit(Vector3 positoin, Quaternion rotation, float speed, float distance)
		{
			if (this.traces.Count == 0)
			{
				return;
			}
			TraceEmitter.Trace trace = this.traces.Pop();
			trace.transform.localPosition = positoin;
			trace.transform.localRotation = rotation;
			trace.speed = speed;
			trace.color = this.color;
			trace.material.SetColor("_TintColor", trace.color);
			trace.distance = distance;
			trace.transform.localScale = new Vector3(1f, 1f, 0f);
			trace.state = TraceEmitter.Trace.State.Stretch;
			this.activeTraces.Add(trace);
		}

		private void Awake()
		{
			TraceEmitter.instance = this;
			Transform tracePrefab = UnityEngine.Resources.Load<Transform>("Prefabs/Trace");
			// The first instance becomes the template for the other copies and is pooled itself.
			this.trace = UnityEngine.Object.Instantiate<Transform>(tracePrefab);
			this.trace.localPosition = new Vector3(0f, -200f, 0f);
			// Renderer.material gives each trace its own material instance, so fading one trace
			// does not affect the others.
			Material material = this.trace.GetComponentInChildren<Renderer>().material;
			this.color = material.GetColor("_TintColor");
			this.color.a = 1f;
			this.traces.Push(new TraceEmitter.Trace
			{
				transform = this.trace,
				material = material,
				color = this.color
			});
			int traceCount = 25;
			// Starts at 1 because the template is already in the pool, giving 25 traces in total.
			for (int i = 1; i < traceCount; i++)
			{
				Transform traceCopy = UnityEngine.Object.Instantiate<Transform>(this.trace);
				traceCopy.localPosition = new Vector3(0f, -200f, 0f);
				material = traceCopy.GetComponentInChildren<Renderer>().material;
				this.color = material.GetColor("_TintColor");
				this.color.a = 1f;
				this.traces.Push(new TraceEmitter.Trace
				{
					transform = traceCopy,
					material = material,
					color = this.color
				});
			}
		}

		private void Update()
		{
			// Camera.main is looked up again until it is found; without a camera the traces stay
			// frozen.
			if (!this.camera)
			{
				this.camera = Camera.main;
			}
			if (!this.camera)
			{
				return;
			}
			for (int i = 0; i < this.activeTraces.Count; i++)
			{
				TraceEmitter.Trace trace = this.activeTraces[i];
				Vector3 forward = trace.transform.forward;
				// Keeps the trace's forward direction and points its up vector at the camera.
				trace.transform.rotation = Quaternion.LookRotation(forward, this.camera.transform.position - trace.transform.position);
				switch (trace.state)
				{
				case TraceEmitter.Trace.State.Stretch:
				{
					float length = trace.transform.localScale.z;
					// Length is in units per second; for example, at speed 300 a distance of 30 is
					// reached in 0.1 s.
					length += trace.speed * Time.deltaTime;
					if (length >= trace.distance)
					{
						length = trace.distance;
						trace.state = TraceEmitter.Trace.State.Fade;
					}
					trace.transform.localScale = new Vector3(1f, 1f, length);
					break;
				}
				case TraceEmitter.Trace.State.Fade:
					// With fadeSpeed 2, alpha goes from 1 to 0 in 0.5 s.
					trace.color.a -= Time.deltaTime * this.fadeSpeed;
					if (trace.color.a <= 0f)
					{
						trace.transform.localPosition = new Vector3(0f, -200f, 0f);
						this.traces.Push(trace);
						// The slot is set to null instead of removed so the loop's indices stay
						// valid; RemoveAll compacts the list afterwards.
						this.activeTraces[i] = null;
					}
					else
					{
						trace.material.SetColor("_TintColor", trace.color);
						// The texture offset steps with alpha; for example alpha 0.6 gives
						// floor(2.4) × 0.25 = 0.5, and alpha 1 gives 1.
						float frameOffset = Mathf.Floor(trace.color.a * 4f) * 0.25f;
						trace.material.SetTextureOffset("_MainTex", new Vector2(0f, frameOffset));
					}
					break;
				}
			}
			this.activeTraces.RemoveAll((TraceEmitter.Trace tr) => tr == null);
		}

		public float fadeSpeed = 2f;

		/// <summary>
		/// Idle traces waiting to be emitted; activeTraces holds the ones in flight.
		/// </summary>
		private Stack<TraceEmitter.Trace> traces = new Stack<TraceEmitter.Trace>();

		private List<TraceEmitter.Trace> activeTraces = new List<TraceEmitter.Trace>();

		public static TraceEmitter instance;

		private Transform trace;

		private Camera camera;

		/// <summary>
		/// Set from the last copy's material in Awake and given to each emitted trace.
		/// </summary>
		private Color color;

		private class Trace
		{
			public TraceEmitter.Trace.State state;

			public float speed;

			public Transform transform;

			public Material material;

			public Color color;

			public float distance;

			public enum State
			{
				Stretch,
				Fade
			}
		}
	}
}
