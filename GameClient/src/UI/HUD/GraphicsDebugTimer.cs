/**
* OnPreCull and OnPostRender are called whenever the scene gets rendered.
* The purpose of this class is not only to count the amount of rendered frames, but also to measure the time used in Render.
* 
* To use this class, attach it to e.g. the camera
*/
using UnityEngine;

namespace GameClient.UI.HUD
{
	/// <summary>
	/// Sums render time between camera culling and post-render over rendered frames; average equals
	/// renderInterval divided by renderFrames.
	/// </summary>
	public class GraphicsDebugTimer : MonoBehaviour
	{
		/// <summary>
		/// The time that elapses between two Render calls.
		/// </summary>
		public double renderInterval;

		/// <summary>
		/// this is the time when the last render finished.
		/// </summary>
		public double lastRenderTime;

		/// <summary>
		/// the amount of rendered frames.
		/// </summary>
		public int renderFrames;

		public static GraphicsDebugTimer Instance;
		
		void OnEnable()
		{
			// Only the first enabled instance is registered; disabling any instance clears it.
			if(Instance == null)
			{
				Instance = this;
			}

			lastRenderTime = 0;
		}

		void OnDisable()
		{
			if(Instance != null)
			{
				Instance = null;
			}
		}

		void OnPreCull()
		{
			lastRenderTime = Time.realtimeSinceStartup;
		}

		void OnPostRender()
		{
			renderFrames++;
			float renderTime = Time.realtimeSinceStartup;
			// Accumulates rather than overwrites, so the total keeps growing until reset by hand.
			renderInterval += renderTime - lastRenderTime;
		}
	}
	
}
