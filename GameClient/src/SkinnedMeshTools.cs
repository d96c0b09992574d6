/*
 * Moves skinned meshes from a source model onto another skeleton by rebinding their bones by name
 * under root. Each SkinnedMeshRenderer in the source gets a new object under root with a renderer
 * built by ProcessBonedObject, whose bones FindChildByName finds by a depth-first search. Objects
 * marked AddWithSkinnedMesh are cloned whole and reparented to the same relative path under root.
 * By default the source is then deactivated, and the list of new renderer objects is returned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
	public static class SkinnedMeshTools
	{
		public static List<GameObject> AddSkinnedMeshTo(GameObject obj, Transform root)
		{
			return SkinnedMeshTools.AddSkinnedMeshTo(obj, root, true);
		}

		public static List<GameObject> AddSkinnedMeshTo(GameObject obj, Transform root, bool hideFromObj)
		{
			List<GameObject> list = new List<GameObject>();
			SkinnedMeshRenderer[] renderers = obj.GetComponentsInChildren<SkinnedMeshRenderer>();
			for (int i = 0; i < renderers.Length; i++)
			{
				list.Add(SkinnedMeshTools.ProcessBonedObject(renderers[i], root));
			}
			AddWithSkinnedMesh[] attachments = obj.GetComponentsInChildren<AddWithSkinnedMesh>();
			for (int j = 0; j < attachments.Length; j++)
			{
				GameObject source = attachments[j].gameObject;
				// The clone keeps the source's name, and its root must carry a
				// SkinnedMeshRenderer.
				GameObject copy = UnityEngine.Object.Instantiate<GameObject>(source);
				copy.name = source.name;
				Bounds localBounds = copy.GetComponent<SkinnedMeshRenderer>().localBounds;
				// Bounds.Expand grows the size by 5 on each axis.
				localBounds.Expand(5f);
				copy.GetComponent<SkinnedMeshRenderer>().localBounds = localBounds;
				string fullPathFromTransform = Utility.GetFullPathFromTransform(source.transform, false, 0, obj.transform);
				// The path is relative to obj; if root has no such path, Find returns null and the
				// clone ends up at the scene root. Passing false keeps the local transform.
				copy.transform.SetParent(root.Find(fullPathFromTransform), false);
			}
			// Hidden only after the lookup above, which skips inactive objects.
			if (hideFromObj)
			{
				obj.SetActive(false);
			}
			return list;
		}

		private static GameObject ProcessBonedObject(SkinnedMeshRenderer renderer, Transform root)
		{
			GameObject gameObject = new GameObject(renderer.gameObject.name);
			gameObject.transform.parent = root;
			SkinnedMeshRenderer skinnedMeshRenderer = gameObject.AddComponent<SkinnedMeshRenderer>();
			// The bones array keeps the source's length and order so that the mesh's bone indices
			// still match; null source bones and names not found under root stay null.
			Transform[] bones = new Transform[renderer.bones.Length];
			for (int i = 0; i < renderer.bones.Length; i++)
			{
				if (renderer.bones[i] != null)
				{
					bones[i] = SkinnedMeshTools.FindChildByName(renderer.bones[i].name, root);
				}
			}
			skinnedMeshRenderer.bones = bones;
			skinnedMeshRenderer.sharedMesh = renderer.sharedMesh;
			skinnedMeshRenderer.sharedMaterials = renderer.sharedMaterials;
			gameObject.name = gameObject.name;
			// Bounds are not recomputed offscreen, so the fixed bounds are grown by 1 per axis.
			skinnedMeshRenderer.updateWhenOffscreen = false;
			Bounds localBounds = skinnedMeshRenderer.localBounds;
			localBounds.Expand(1f);
			skinnedMeshRenderer.localBounds = localBounds;
			// MarkDynamic acts on the shared mesh, so it affects every renderer that uses it.
			skinnedMeshRenderer.sharedMesh.MarkDynamic();
			return gameObject;
		}

		/// <summary>
		/// Depth-first, including tr itself; with duplicate names the first one found wins, and
		/// null means there is no match.
		/// </summary>
		private static Transform FindChildByName(string name, Transform tr)
		{
			if (tr.name == name)
			{
				return tr.transform;
			}
			foreach (object obj in tr)
			{
				Transform child = (Transform)obj;
				Transform found = SkinnedMeshTools.FindChildByName(name, child);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}
	}
}
