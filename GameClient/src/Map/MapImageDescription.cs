/*
 * Holds a map image's two corner points; ExtraTypes lists Vector2 alongside it.
 */
using System;
using UnityEngine;

namespace GameClient.Map
{
	public class MapImageDescription
	{
		public Vector2 leftUpPoint;
		public Vector2 rightDownPoint;
		public static readonly Type[] ExtraTypes = new Type[] { typeof(Vector2) };
	}
}
