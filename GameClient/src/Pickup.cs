/*
 * Each frame, moves a glow child a fixed offset toward the main camera, starting from the local
 * position it had at Awake. Frames are skipped while no main camera exists or while the object
 * sits below y -150.
 */
using UnityEngine;

namespace GameClient {
	public class Pickup : MonoBehaviour {
		public float offset = 0.4f;

		public Transform glowTransform;

		Vector3 originalPosition;

		Transform cameraTransform;

		Transform m_Transform;
		public Transform Transform {
			get {
				if (m_Transform == null) {
					m_Transform = transform;
				}
				return m_Transform;
			}
		}

		private void Awake () {
			originalPosition = glowTransform.localPosition;
		}
		
		private void Update () {
			if (Transform.position.y < -150f) {
				return;
			}
			if (!cameraTransform) {
				var cam = Camera.main;
				if (cam == null) {
					return;
				}
				cameraTransform = cam.transform;
			}

			// Resetting first keeps the offset from building up frame after frame.
			glowTransform.localPosition = originalPosition;
			var dir = cameraTransform.position - glowTransform.position;
			glowTransform.position += dir.normalized * offset;
		}
	}
}
