/*
 * Builds a collision brush for an oriented box: six face planes from the box's rotated axes, then
 * six axis-aligned planes taken from the world AABB of its eight rotated and translated corners,
 * which is also stored on the brush. Each plane has the form normal·p = dist with its normal
 * pointing out of the box, so a point whose dot product exceeds dist lies outside. PhyScene.Add
 * calls it once for each Box description, passing half sizes.
 */
using System;
using BEPUutilities;

namespace Common.Game.Physics {
	public static class PBox {
		/// <summary>
		/// Expects half sizes; Add passes width, height and length times 0.5. Example with no
		/// rotation, position (10,0,0) and halfWidth 1: plane 0 gets normal (1,0,0) and dist 10 + 1
		/// = 11, which is the face at x = 11.
		/// </summary>
		public static Brush CreateBrushFromBox(float halfWidth, float halfHeight, float halfLength, ref RigidTransform transform) {
			Brush brush = new Brush();
			// brush plane sides
			brush.planes = new Plane[12];
			// RIGHT SIDE
			brush.planes[0].normal.Clear();
			brush.planes[0].normal.X = 1.0f;
			Quaternion.Transform(ref brush.planes[0].normal, ref transform.Orientation, out brush.planes[0].normal);
			// A normal whose Y is within 0.1 of zero is flattened to exactly horizontal and
			// rescaled to unit length, so the side walls of a slightly tilted box face straight
			// sideways. The same rule is repeated for every face, and dist is then computed with
			// the flattened normal.
			if (Math.Abs(brush.planes[0].normal.Y) < 0.1f) {
				brush.planes[0].normal.Y = 0;
				brush.planes[0].normal.Normalize();
			}
			// Adding the half size to the projection of the centre places the plane on the face
			// rather than through the centre.
			brush.planes[0].dist = Vector3.Dot(transform.Position, brush.planes[0].normal) + halfWidth;
			// LEFT SIDE
			brush.planes[1].normal.Clear();
			brush.planes[1].normal.X = -1.0f;
			Quaternion.Transform(ref brush.planes[1].normal, ref transform.Orientation, out brush.planes[1].normal);
			if (Math.Abs(brush.planes[1].normal.Y) < 0.1f) {
				brush.planes[1].normal.Y = 0;
				brush.planes[1].normal.Normalize();
			}
			brush.planes[1].dist = Vector3.Dot(transform.Position, brush.planes[1].normal) + halfWidth;
			// UP SIDE
			brush.planes[2].normal.Clear();
			brush.planes[2].normal.Y = 1.0f;
			Quaternion.Transform(ref brush.planes[2].normal, ref transform.Orientation, out brush.planes[2].normal);
			if (Math.Abs(brush.planes[2].normal.Y) < 0.1f) {
				brush.planes[2].normal.Y = 0;
				brush.planes[2].normal.Normalize();
			}
			brush.planes[2].dist = Vector3.Dot(transform.Position, brush.planes[2].normal) + halfHeight;
			//DOWN SIDE
			brush.planes[3].normal.Clear();
			brush.planes[3].normal.Y = -1.0f;
			Quaternion.Transform(ref brush.planes[3].normal, ref transform.Orientation, out brush.planes[3].normal);
			if (Math.Abs(brush.planes[3].normal.Y) < 0.1f) {
				brush.planes[3].normal.Y = 0;
				brush.planes[3].normal.Normalize();
			}
			brush.planes[3].dist = Vector3.Dot(transform.Position, brush.planes[3].normal) + halfHeight;
			// FRONT SIDE
			brush.planes[4].normal.Clear();
			brush.planes[4].normal.Z = 1.0f;
			Quaternion.Transform(ref brush.planes[4].normal, ref transform.Orientation, out brush.planes[4].normal);
			if (Math.Abs(brush.planes[4].normal.Y) < 0.1f) {
				brush.planes[4].normal.Y = 0;
				brush.planes[4].normal.Normalize();
			}
			brush.planes[4].dist = Vector3.Dot(transform.Position, brush.planes[4].normal) + halfLength;
			// BACK SIDE
			brush.planes[5].normal.Clear();
			brush.planes[5].normal.Z = -1.0f;
			Quaternion.Transform(ref brush.planes[5].normal, ref transform.Orientation, out brush.planes[5].normal);
			if (Math.Abs(brush.planes[5].normal.Y) < 0.1f) {
				brush.planes[5].normal.Y = 0;
				brush.planes[5].normal.Normalize();
			}
			brush.planes[5].dist = Vector3.Dot(transform.Position, brush.planes[5].normal) + halfLength;
			// Zero volume corner points
			Vector3[] vpoints = new Vector3[8];
			vpoints[0] = new Vector3(-halfWidth, -halfHeight, -halfLength);
			vpoints[1] = new Vector3(-halfWidth, -halfHeight, halfLength);
			vpoints[2] = new Vector3(halfWidth, -halfHeight, -halfLength);
			vpoints[3] = new Vector3(halfWidth, -halfHeight, halfLength);
			vpoints[4] = new Vector3(-halfWidth, halfHeight, -halfLength);
			vpoints[5] = new Vector3(-halfWidth, halfHeight, halfLength);
			vpoints[6] = new Vector3(halfWidth, halfHeight, -halfLength);
			vpoints[7] = new Vector3(halfWidth, halfHeight, halfLength);
			// The corners start in local space and get the same rotation as the normals plus the
			// translation, so the AABB below encloses the box as it sits in the world.
			for (int i = 0; i < 8; i++) {
				Quaternion.Transform(ref vpoints[i], ref transform.Orientation, out vpoints[i]);
				Vector3.Add(ref vpoints[i], ref transform.Position, out vpoints[i]);
			}
			BoundingBox aabb = new BoundingBox();
			aabb.Min = vpoints[0];
			aabb.Max = vpoints[0];
			// Seeding Min and Max with corner 0 and folding in the other seven corners gives the
			// tightest axis-aligned box.
			for (int i = 1; i < 8; i++) {
				aabb.Min.X = Math.Min(aabb.Min.X, vpoints[i].X);
				aabb.Min.Y = Math.Min(aabb.Min.Y, vpoints[i].Y);
				aabb.Min.Z = Math.Min(aabb.Min.Z, vpoints[i].Z);
				aabb.Max.X = Math.Max(aabb.Max.X, vpoints[i].X);
				aabb.Max.Y = Math.Max(aabb.Max.Y, vpoints[i].Y);
				aabb.Max.Z = Math.Max(aabb.Max.Z, vpoints[i].Z);
			}
			Vector3 test = new Vector3();
			// axial bounding box brushes
			test.Clear();
			test.X = -1;
			// A -X normal needs dist = -Min.X. For Min.X = 9 the plane is -x = -9, so points with
			// x < 9 are outside it. The +X, Y and Z planes follow the same pattern.
			AddPlane(ref brush, 6, ref test, -aabb.Min.X);
			test.Clear();
			test.X = 1;
			AddPlane(ref brush, 7, ref test, aabb.Max.X);
			test.Clear();
			test.Y = -1;
			AddPlane(ref brush, 8, ref test, -aabb.Min.Y);
			test.Clear();
			test.Y = 1;
			AddPlane(ref brush, 9, ref test, aabb.Max.Y);
			test.Clear();
			test.Z = -1;
			AddPlane(ref brush, 10, ref test, -aabb.Min.Z);
			test.Clear();
			test.Z = 1;
			AddPlane(ref brush, 11, ref test, aabb.Max.Z);
			brush.aabb = aabb;
			return brush;
		}

		/// <summary>
		/// Called internally for brush computation
		/// </summary>
		private static void AddPlane(ref Brush brush, int index, ref Vector3 normal, float dist) {
			brush.planes[index].normal = normal;
			brush.planes[index].dist = dist;
		}
	}
}
