/*
 * Sweeps a vertical capsule, treated as a point moving from start to start + sweep, against the
 * planes of one convex brush, with each plane pushed outward by the capsule's size.
 * TraceCapsuleThroughBrush resets the trace state, runs TraceBrush and copies the result into a
 * RayHit. The start, end and shape sizes are kept in fields, so a tracer handles one trace at a
 * time.
 */
using System;
using BEPUutilities;

namespace Common.Game.Physics {
	public class PTracer {
		private const float DIST_EPSILON = 0.001f;
		private const float DIST_EPSILON_SMALL = 0.0001f;
		private Vector3 start = Vector3.Zero;
		private Vector3 end = Vector3.Zero;
		private Trace trace;
		private Vector3 normal = Vector3.Zero;
		public Vector3 height;
		public float radius;

		public bool TraceCapsuleThroughBrush(ref Brush brush, float height, float radius, ref Vector3 startPos, ref Vector3 sweep, out RayHit hit) {
			hit = new RayHit();
			start = startPos;
			end.X = start.X + sweep.X;
			end.Y = start.Y + sweep.Y;
			end.Z = start.Z + sweep.Z;
			this.height.Y = height;
			this.radius = radius;
			trace.fraction = 1f;
			trace.endPos = end;
			trace.allsolid = false;
			trace.startsolid = false;

			TraceBrush(ref brush);
			if (trace.allsolid) {
				trace.fraction = 0.0f;
				trace.endPos = start;
			}
			hit.Location = trace.endPos;
			hit.Normal = trace.normal;
			hit.T = trace.fraction;
			// A fraction of 1 means the whole sweep is clear; allsolid has already forced the
			// fraction to 0 above.
			return (trace.fraction < 1.0f); //  has hit world 
		}
		public void TraceBrush(ref Brush brush) {
			int i, length;
			float dist, startOut = -1.0f, endOut = 1.0f;
			length = brush.planes.Length;
			int leadSide = -1;
			for (i = 0; i < length; i++) {
				float dist1, dist2, fraction1;
				Vector3 normal = brush.planes[i].normal;
				// Pushing each plane out by |normal.Y| times the half segment, plus the radius,
				// lets the point test stand in for the capsule.
				float yextent = normal.Y * height.Y;
				dist = brush.planes[i].dist + Math.Abs(yextent) + radius;
				// push start position
				float startd = start.X * normal.X + start.Y * normal.Y + start.Z * normal.Z;
				dist1 = startd - dist;
				// push end position
				float endd = end.X * normal.X + end.Y * normal.Y + end.Z * normal.Z;
				dist2 = endd - dist;
				// If both start and end are outside the same plane, the segment misses this convex
				// brush entirely.
				if (dist1 >= 0f && dist2 >= 0f) {
					return;
				}
				if (dist1 < 0f && dist2 < 0f) {
					continue;
				}
				// computing the intersection of an seg
				if (dist1 > dist2) {
					// The entry fraction stops DIST_EPSILON short of the plane: dist1 2 and dist2
					// -2 give (2-0.001)/4 = 0.49975. The latest entry over all planes is the hit,
					// and its plane supplies the normal.
					fraction1 = (dist1 - DIST_EPSILON) / (dist1 - dist2);
					if (fraction1 < 0f) {
						fraction1 = 0f;
					}
					if (fraction1 > startOut) {
						startOut = fraction1;
						leadSide = i;
					}
				} else {
					fraction1 = (dist1 + DIST_EPSILON) / (dist1 - dist2);
					if (fraction1 < endOut) {
						endOut = fraction1;
					}
				}
			}
			// If no plane was entered, the start is already inside the pushed-out brush.
			if (leadSide < 0) {
				trace.allsolid = true;
				trace.fraction = 0f;
				return;
			}
			// If the segment leaves before its last entry, it passes beside the brush.
			if (startOut >= endOut) {
				return;
			}
			if (startOut < 0f) {
				startOut = 0.0f;
			}
			trace.fraction = startOut;
			trace.normal = brush.planes[leadSide].normal;
			Vector3.Subtract(ref end, ref start, out trace.endPos);
			Vector3.Multiply(ref trace.endPos, startOut, out trace.endPos);
			Vector3.Add(ref trace.endPos, ref start, out trace.endPos);
		}
	}
}
