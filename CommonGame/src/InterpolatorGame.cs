/*
 * Adds interpolation for vector and quaternion types to the Interpolator base. Vectors are
 * interpolated per component through the base scalar Interpolate, and quaternions by spherical
 * interpolation. Init registers an IL generator for each of these types after the base codes are
 * set up. Generated interpolation code for components holding these types then calls the matching
 * overload here.
 */
using System.Reflection.Emit;
using BEPUutilities;
using ES;

namespace Common.Game
{
	public class InterpolatorGame : Interpolator
	{
		public static Vector2 Interpolate(Vector2 a, Vector2 b, float factor)
		{
			return new Vector2()
			{
				X = Interpolate(a.X, b.X, factor),
				Y = Interpolate(a.Y, b.Y, factor)
			};
		}

		public static Vector3 Interpolate(Vector3 a, Vector3 b, float factor)
		{
			return new Vector3()
			{
				X = Interpolate(a.X, b.X, factor),
				Y = Interpolate(a.Y, b.Y, factor),
				Z = Interpolate(a.Z, b.Z, factor)
			};
		}

		public static Vector4 Interpolate(Vector4 a, Vector4 b, float factor)
		{
			return new Vector4()
			{
				X = Interpolate(a.X, b.X, factor),
				Y = Interpolate(a.Y, b.Y, factor),
				Z = Interpolate(a.Z, b.Z, factor),
				W = Interpolate(a.W, b.W, factor)
			};
		}

		public static Quaternion Interpolate(Quaternion a, Quaternion b, float factor)
		{
			// Slerp keeps the result a unit rotation at constant angular speed, which a
			// per-component blend would not.
			return Quaternion.Slerp(a, b, factor);
		}

		public static void Init()
		{
			InitInterpolatorCodes();

			// Each entry emits a call to the InterpolatorGame overload for its type into the
			// method being generated.
			interpolators[typeof(Vector2)] = delegate (ILGenerator generator)
			{
				GenerateInterpolateCode<InterpolatorGame, Vector2>(generator);
			};

			interpolators[typeof(Vector3)] = delegate (ILGenerator generator)
			{
				GenerateInterpolateCode<InterpolatorGame, Vector3>(generator);
			};

			interpolators[typeof(Vector4)] = delegate (ILGenerator generator)
			{
				GenerateInterpolateCode<InterpolatorGame, Vector4>(generator);
			};

			interpolators[typeof(Quaternion)] = delegate (ILGenerator generator)
			{
				GenerateInterpolateCode<InterpolatorGame, Quaternion>(generator);
			};
		}
	}
}
