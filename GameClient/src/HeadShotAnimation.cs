/*
 * Tilts a transform away from a shot and back on top of the rotation it already has each frame. A
 * new shot folds any unfinished tilt into a second tilt that fades out at the same speed.
 */
using Common;
using Common.Game;
using Common.Game.Physics;
using UnityEngine;

namespace GameClient {
	public class HeadShotAnimation : MonoBehaviour {

		public float angle = 30f;
		public float speed = 5f;

		Quaternion prevRotations = Quaternion.identity;
		Quaternion rotation = Quaternion.identity;

		float progress = 2;
		float prevWeight;
		float weight;


		public void Shot(Vector3 direction) {
			if (weight > 0) {
				float f = weight / (weight + prevWeight);

				prevRotations = Quaternion.Lerp(prevRotations, rotation, f);

				prevWeight += weight;
				weight = 0;
			}

			progress = 0;
			Vector3 vec = Vector3.Cross(Vector3.up, direction).normalized;

			rotation = Quaternion.AngleAxis(angle, vec);
		}

		void LateUpdate() {
			float progressAddition = speed * Time.deltaTime;
			prevWeight -= Mathf.Min(prevWeight, progressAddition);
			progress += progressAddition;
			if (progress > 2) {
				progress = 2;
			}
			// Weight rises from 0 to 1 as progress goes from 0 to 1, then falls back to 0. For
			// example, progress 1.5 gives weight 0.5, and the starting value 2 gives no tilt.
			weight = progress > 1 ? 2 - progress : progress;
			
			var front = transform.rotation;

			var newRotation = Quaternion.Lerp(front, (prevRotations * front), prevWeight);
			newRotation = Quaternion.Lerp(newRotation, (rotation * front), weight);
			
			transform.rotation = newRotation;
		}
	}
}
