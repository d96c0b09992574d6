/*
 * Empty MonoBehaviour: it declares no fields or methods of its own.
 */
using UnityEngine;

namespace GameClient
{
	public class AddWithSkinnedMesh : MonoBehaviour
	{

	}
}
