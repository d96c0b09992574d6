/*
 * Extension and helper methods for walking Unity transform hierarchies, searching components and
 * children, building slash-separated paths and guarding animator crossfades. The recursive helpers
 * visit depth first, handling each object before its children.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
	public static class Utility
	{
		public static bool ContainsParameter(this Animator animator, string paramName)
		{
			foreach (AnimatorControllerParameter parameter in animator.parameters)
			{
				if (parameter.name == paramName)
					return true;
			}
			return false;
		}

		public static void SetLayerRecursively(GameObject obj, int layer)
		{
			obj.layer = layer;
			for (int count = obj.transform.childCount, i = 0; i < count; i++)
			{
				SetLayerRecursively(obj.transform.GetChild(i).gameObject, layer);
			}
		}

		public static void CallActionForGameObjectsRecursively(GameObject rootObject, Action<GameObject> action)
		{
			action.Invoke(rootObject);
			for (int count = rootObject.transform.childCount, i = 0; i < count; i++)
			{
				CallActionForGameObjectsRecursively(rootObject.transform.GetChild(i).gameObject, action);
			}
		}

		/// <summary>
		/// Example: for tr D under A/B/C, ignoredUpperSteps 1 gives B/C/D, while upperTransform B
		/// instead gives C/D because the walk stops below it. If upperTransform is not an ancestor,
		/// the walk continues to the root.
		/// </summary>
		public static string GetFullPathFromTransform(this Transform tr, bool addObjectName = true, int ignoredUpperSteps = 0, Transform upperTransform = null)
		{
			var names = new List<string>();
			Transform current = tr.parent;
			if (upperTransform != null && current == upperTransform)
				current = null;

			while (current != null)
			{
				names.Insert(0, current.name);
				current = current.parent;
				if (upperTransform != null && current == upperTransform)
					current = null;
			}

			// The clamp keeps RemoveRange in bounds when more steps are ignored than there are
			// ancestors.
			int removeCount = Mathf.Clamp(ignoredUpperSteps, 0, names.Count);
			names.RemoveRange(0, removeCount);

			string path = "";
			for (int i = 0; i < names.Count; i++)
			{
				path += names[i];
				if (i + 1 < names.Count)
					path += "/";
			}

			if (addObjectName)
			{
				if (path.Length > 0)
					path += "/";
				path += tr.name;
			}

			return path;
		}

		/// <summary>
		/// Checks strict ancestry at any depth, so a transform is not counted as a child of itself.
		/// </summary>
		public static bool IsChildInTransform(Transform transform, Transform parent)
		{
			for (Transform current = transform.parent; current != null; current = current.parent)
			{
				if (current == parent)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Components are gathered from the root first, then from each child's subtree in order.
		/// </summary>
		public static T[] FindObjectsOfType<T>(Transform root)
		{
			var result = new List<T>();
			T[] ownComponents = root.GetComponents<T>();
			if (ownComponents != null)
				result.AddRange(ownComponents);

			for (int i = 0; i < root.childCount; i++)
			{
				T[] childComponents = FindObjectsOfType<T>(root.GetChild(i));
				if (childComponents != null)
					result.AddRange(childComponents);
			}

			return result.ToArray();
		}

		public static Transform FindChildRecursively(Transform root, string name)
		{
			// Find checks direct children (or a slash path) first, so a shallow match wins before
			// the search descends child by child.
			Transform found = root.Find(name);
			if (found != null)
				return found;

			for (int i = 0; i < root.childCount; i++)
			{
				found = FindChildRecursively(root.GetChild(i), name);
				if (found != null)
					return found;
			}

			return null;
		}

		public static void CrossFadeAnimationOnce(this Animator animator, int stateShortNameHash, float transitionDuration, int layer, float normalizedTime = float.NegativeInfinity)
		{
			AnimatorStateInfo currentState = animator.GetCurrentAnimatorStateInfo(layer);
			AnimatorStateInfo nextState = animator.GetNextAnimatorStateInfo(layer);
			// Skipping when the state is already current or being transitioned into keeps repeated
			// calls from restarting the crossfade.
			if (currentState.shortNameHash == stateShortNameHash || nextState.shortNameHash == stateShortNameHash)
				return;

			animator.CrossFade(stateShortNameHash, transitionDuration, layer, normalizedTime);
		}
	}
}
