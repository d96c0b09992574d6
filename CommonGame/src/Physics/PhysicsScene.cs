/*
 * Holds static box brushes in an AABB tree, at most one terrain, and lists of capsules and
 * spheres, and answers swept casts against them. Add builds brushes from descriptions. ConvexCast
 * first stores the moving shape's swept box in cachedBoundingBox. It then traces the terrain, the
 * tree (descending only into branches whose boxes overlap that box) and each overlapping capsule
 * brush, appends every hit to the caller's list and reports whether there were any. Casts are
 * never traced against the sphere list.
 */
using System;
using System.Collections.Generic;
using BEPUutilities;

namespace Common.Game.Physics {
	public struct PhyNode {
		public int parent;
		public int left;
		public int right;
		public BoundingBox aabb;
		public int shape;

		/// <summary>
		/// A left index of -1 marks a leaf.
		/// </summary>
		public bool IsLeaf() {
			return left == -1;
		}
	}
	public class PhyScene {
		#region Private members
		// access buffer for bounding box intersections
		private const float DIST_EPSILON = 0.002f;
		// constantly changing bounding box for the traced object
		private BoundingBox cachedBoundingBox;
		/// <summary>
		/// Capsules are traced through their brushes, so each brush must be moved with
		/// RefreshBoxBrush before casts see the capsule at its current place.
		/// </summary>
		List<PCapsule> capsules = new List<PCapsule>(64);
		List<PSphere> spheres = new List<PSphere>(64);
		PTracer tracer = new PTracer();
		#region Static geometry
		private class PNode {
			public PNode parent;
			public PNode left;
			public PNode right;
			public BoundingBox aabb;
			public Brush brush;
			/// <summary>
			/// A leaf has height 1 and an internal node has one more than its taller child, as
			/// UpdateAABB keeps it.
			/// </summary>
			public int height = 1;

			public bool IsLeaf() {
				return left == null;
			}
			public void SetBranch(PNode n0, PNode n1) {
				n0.parent = this;
				n1.parent = this;
				left = n0;
				right = n1;
			}
			/// <summary>
			/// Must run after a child changes; InsertNode calls it on every node on the way back
			/// up.
			/// </summary>
			public void UpdateAABB() {
				if (!IsLeaf()) {
					BoundingBox.CreateMerged(ref left.aabb, ref right.aabb, out this.aabb);
					height = Math.Max(left.height, right.height) + 1;
				} else {
					height = 1;
				}
			}
		}
		private PNode root; // root of aabb tree that holds box brushes
		private PTerrain terrain;
		#endregion
		#endregion
		/// <summary>
		/// Counts the boxes added to the tree.
		/// </summary>
		private int count;
		#region Public methods
		public void Add(PhyBepuDesc[] descList) {
			foreach (PhyBepuDesc c in descList) {
				// Terrain replaces any earlier terrain; any type other than Terrain or Box is
				// skipped.
				switch (c.type) {
					case BepuEntityType.Terrain:
						terrain = new PTerrain(c);
						continue;
					case BepuEntityType.Box:
						break;
					default:
						continue;
				}
				RigidTransform transform = new RigidTransform(c.position, c.orientation);
				// The description sizes are full lengths, so they are halved here for
				// CreateBrushFromBox.
				Brush brush = PBox.CreateBrushFromBox(c.width * 0.5f, c.height * 0.5f, c.length * 0.5f, ref transform);
				PNode node = new PNode {
					aabb = brush.aabb,
					brush = brush
				};
				if (root == null) {
					root = node;
				} else {
					InsertNode(node, ref root);
				}
				count++;
			}
		}
		public void AddCapsule(PCapsule capsule) {
			capsules.Add(capsule);
		}
		public void RemoveCapsule(PCapsule capsule) {
			capsules.Remove(capsule);
		}
		public void AddSphere(PSphere sphere) {
			spheres.Add(sphere);
		}
		public void RemoveSphere(PSphere sphere) {
			spheres.Remove(sphere);
		}
		public bool ConvexCast(PCapsule capsule, ref Vector3 startingPosition, ref Vector3 sweep, IList<RayHit> outputCastResults) {
			capsule.GetSweptBoundingBox(ref startingPosition, ref sweep, DIST_EPSILON, out cachedBoundingBox);
			bool hitSomething = false;
			// The tracer pushes planes out by |normal.Y| times the height plus the radius, so the
			// straight half segment is passed. HalfHeight 0.9 and Radius 0.3 give 0.6, and a flat
			// plane then moves out by 0.6 + 0.3 = 0.9.
			float capHeight = capsule.HalfHeight - capsule.Radius;
			float capRadius = capsule.Radius;
			if (terrain != null) {
				hitSomething |= terrain.TraceCapsule(capHeight, capRadius, ref sweep, ref startingPosition, outputCastResults);
			}
			// The root's box is checked here because TraceNode only checks children.
			if (root != null && root.aabb.Intersects(cachedBoundingBox)) {
				hitSomething |= TraceNode(root, capHeight, capRadius, ref sweep, ref startingPosition, outputCastResults);
				// trace aabb tree brushes
			}
			for (int i = 0; i < capsules.Count; i++) {
				bool overlap;
				capsules[i].brush.aabb.Intersects(ref cachedBoundingBox, out overlap);
				// The reference comparison skips the casting capsule itself. Other capsules are
				// traced with the caster's full HalfHeight and the fixed radius shown.
				if (capsule != capsules[i] && overlap) {
					RayHit hit;
					if (tracer.TraceCapsuleThroughBrush(ref capsules[i].brush, capsule.HalfHeight, 0.120f, ref startingPosition, ref sweep, out hit)) {
						outputCastResults.Add(hit);
						hitSomething = true;
					}
				}
			}
			return hitSomething;
		}
		public bool ConvexCast(PSphere sphere, ref Vector3 startingPosition, ref Vector3 sweep, IList<RayHit> outputCastResults) {
			sphere.GetSweptBoundingBox(ref startingPosition, ref sweep, DIST_EPSILON, out cachedBoundingBox);
			bool hitSomething = false;
			float sphereRadius = sphere.Radius;
			if (terrain != null) {
				// A height of 0 makes the tracer push planes out by the radius alone, turning the
				// capsule trace into a sphere trace.
				hitSomething |= terrain.TraceCapsule(0f, sphereRadius, ref sweep, ref startingPosition, outputCastResults);
			}
			if (root != null && root.aabb.Intersects(cachedBoundingBox)) {
				hitSomething |= TraceNode(root, 0, sphereRadius, ref sweep, ref startingPosition, outputCastResults);
			}
			for (int i = 0; i < capsules.Count; i++) {
				bool overlap;
				capsules[i].brush.aabb.Intersects(ref cachedBoundingBox, out overlap);
				if (overlap) {
					RayHit hit;
					if (tracer.TraceCapsuleThroughBrush(ref capsules[i].brush, 0f, sphereRadius, ref startingPosition, ref sweep, out hit)) {
						outputCastResults.Add(hit);
						hitSomething = true;
					}
				}
			}
			return hitSomething;
		}
		#endregion
		#region Private methods
		/// <summary>
		/// Reads cachedBoundingBox, so it must run only after a ConvexCast has set that box for the
		/// current cast.
		/// </summary>
		private bool TraceNode(PNode node, float height, float width, ref Vector3 sweep, ref Vector3 startingPosition, IList<RayHit> outputCastResults) {
			if (node.IsLeaf()) {
				RayHit hit;
				if (tracer.TraceCapsuleThroughBrush(ref node.brush, height, width, ref startingPosition, ref sweep, out hit)) {
					// hit an object; add it to results
					outputCastResults.Add(hit);
					return true;
				}
			} else {
				bool hit = false;
				if (node.left.aabb.Intersects(cachedBoundingBox)) {
					hit |= TraceNode(node.left, height, width, ref sweep, ref startingPosition, outputCastResults);
				}
				if (node.right.aabb.Intersects(cachedBoundingBox)) {
					hit |= TraceNode(node.right, height, width, ref sweep, ref startingPosition, outputCastResults);
				}
				return hit;
			}
			return false;
		}
		/// <summary>
		/// parent is passed by ref so a new branch can take the old leaf's place in root or in its
		/// parent's left or right field. A leaf becomes an internal node with the new node and the
		/// old leaf as children. Otherwise the node goes into the child whose box grows less, with
		/// ties going right.
		/// </summary>
		private void InsertNode(PNode node, ref PNode parent) {
			if (parent.IsLeaf()) {
				PNode p = new PNode();
				p.parent = parent.parent;
				p.SetBranch(node, parent);
				parent = p;
			} else {
				BoundingBox left = parent.left.aabb;
				BoundingBox right = parent.right.aabb;
				float leftBox = GetVolumeDiff(left, node.aabb);
				float rightBox = GetVolumeDiff(right, node.aabb);
				if (leftBox < rightBox) {
					InsertNode(node, ref parent.left);
				} else {
					InsertNode(node, ref parent.right);
				}
			}
			parent.UpdateAABB();
		}

		/// <summary>
		/// How much the volume of aabb0 grows when it is merged with aabb1
		/// </summary>
		private float GetVolumeDiff(BoundingBox aabb0, BoundingBox aabb1) {
			// Example: merging a unit cube at 0..1 with a unit box at x 2..3 gives a 3 x 1 x 1
			// box, so the growth is 3 - 1 = 2.
			BoundingBox newAABB = new BoundingBox();
			BoundingBox.CreateMerged(ref aabb0, ref aabb1, out newAABB);
			float volume0 = GetVolume(newAABB);
			// change in difference in volume between box0 and overlap/encompasing both
			float volume1 = GetVolume(aabb0);
			return volume0 - volume1;
		}

		private float GetVolume(BoundingBox aabb) {
			return (aabb.Max.X - aabb.Min.X) * (aabb.Max.Y - aabb.Min.Y) * (aabb.Max.Z - aabb.Min.Z);
		}
		#endregion

	}
}
