/*
 * A Unity component whose only data is a 64-bit id.
 */
using UnityEngine;

namespace GameClient {
	public class Character : MonoBehaviour {

		public ulong id;
	}
}
