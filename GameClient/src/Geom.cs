/*
 * Converts vectors, quaternions and 4x4 matrices between Unity and BEPU types by copying
 * components. Each type has a form that returns a new value and a form that fills the caller's
 * variable through out or ref. Quaternions are copied without normalization. Matrices are
 * transposed on the way in both directions, so a round trip gives back the same values. The
 * Vector3 and Quaternion ToUnity methods are extension methods and can be called as v.ToUnity().
 */
using UnityEngine;
using BEPUutilities;

namespace GameClient
{
    /// <summary>
    /// Преобразование векторов, кватернионов и матриц между Unity и BEPU
    /// </summary>
    public static class Geom
    {
        #region Unity -> BEPU

	    public static BEPUutilities.Vector2 ToBepu( UnityEngine.Vector2 v )
	    {
	        return new BEPUutilities.Vector2(v.x, v.y);
	    }

	    /// <summary>
	    /// With out, the compiler requires every field of result to be assigned before the method
	    /// returns, so a field added to the struct must also be filled here.
	    /// </summary>
	    public static void ToBepu( UnityEngine.Vector2 v, out BEPUutilities.Vector2 result )
	    {
	        result.X = v.x;
	        result.Y = v.y;
	    }

	    public static BEPUutilities.Vector3 ToBepu( UnityEngine.Vector3 v )
	    {
	        return new BEPUutilities.Vector3(v.x, v.y, v.z);
	    }

	    public static void ToBepu( UnityEngine.Vector3 v, out BEPUutilities.Vector3 result )
	    {
	        result.X = v.x;
	        result.Y = v.y;
	        result.Z = v.z;
	    }

	    public static BEPUutilities.Vector4 ToBepu( UnityEngine.Vector4 v )
	    {
	        return new BEPUutilities.Vector4(v.x, v.y, v.z, v.w);
	    }

	    /// <summary>
	    /// Takes result by ref rather than out, so the caller must initialize the variable before
	    /// passing it, although all four fields are overwritten.
	    /// </summary>
	    public static void ToBepu( UnityEngine.Vector4 v, ref BEPUutilities.Vector4 result )
	    {
	        result.X = v.x;
	        result.Y = v.y;
	        result.Z = v.z;
	        result.W = v.w;
	    }

	    /// <summary>
	    /// Both libraries take the vector part first and w last, so no reordering happens, and a
	    /// non-unit input stays non-unit.
	    /// </summary>
	    public static BEPUutilities.Quaternion ToBepu( UnityEngine.Quaternion q )
	    {
	        return new BEPUutilities.Quaternion(q.x, q.y, q.z, q.w);
	    }

	    public static void ToBepu( UnityEngine.Quaternion q, out BEPUutilities.Quaternion result )
	    {
	        result.X = q.x;
	        result.Y = q.y;
	        result.Z = q.z;
	        result.W = q.w;
	    }

	    /// <summary>
	    /// Element mIJ maps to M(J+1)(I+1): Unity's matrices act on column vectors and BEPU's on
	    /// row vectors, so the matrix is transposed and the translation moves to the fourth row.
	    /// </summary>
	    public static Matrix ToBepu( UnityEngine.Matrix4x4 m )
	    {
	        // Unity keeps translation in m03, m13, m23, and these land in M41, M42, M43, so a
	        // Unity translation (5, 6, 7) becomes the BEPU fourth row (5, 6, 7, 1) when m33 is 1.
	        return new Matrix (m.m00, m.m10, m.m20, m.m30,
	                                m.m01, m.m11, m.m21, m.m31,
	                                m.m02, m.m12, m.m22, m.m32,
	                                m.m03, m.m13, m.m23, m.m33);
	    }

	    /// <summary>
	    /// Uses the same mapping as the returning overload, written field by field so all 16 fields
	    /// of the out parameter are set.
	    /// </summary>
	    public static void ToBepu( UnityEngine.Matrix4x4 m, out Matrix result )
	    {
	        result.M11 = m.m00;
	        result.M12 = m.m10;
	        result.M13 = m.m20;
	        result.M14 = m.m30;
	        result.M21 = m.m01;
	        result.M22 = m.m11;
	        result.M23 = m.m21;
	        result.M24 = m.m31;
	        result.M31 = m.m02;
	        result.M32 = m.m12;
	        result.M33 = m.m22;
	        result.M34 = m.m32;
	        result.M41 = m.m03;
	        result.M42 = m.m13;
	        result.M43 = m.m23;
	        result.M44 = m.m33;

        }
        #endregion Unity -> BEPU


        // -----------------------------------
        #region BEPU -> Unity

        public static UnityEngine.Vector2 ToUnity( BEPUutilities.Vector2 v )
        {
            return new UnityEngine.Vector2 (v.X, v.Y);
        }

        public static void ToUnity( BEPUutilities.Vector2 v, out UnityEngine.Vector2 result )
        {
            result.x = v.X;
            result.y = v.Y;
        }

        /// <summary>
        /// Declared with this, so it can also be called as an extension, as in v.ToUnity().
        /// </summary>
        public static UnityEngine.Vector3 ToUnity( this BEPUutilities.Vector3 v )
        {
            return new UnityEngine.Vector3(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// This is the ref form, so unlike the out overloads the caller's vector must be assigned
        /// before the call.
        /// </summary>
        public static void ToUnity( BEPUutilities.Vector3 v, ref UnityEngine.Vector3 result )
        {
            result.x = v.X;
            result.y = v.Y;
            result.z = v.Z;
        }

        public static UnityEngine.Vector4 ToUnity( BEPUutilities.Vector4 v )
        {
            return new UnityEngine.Vector4 (v.X, v.Y, v.Z, v.W);
        }

        public static  void ToUnity( BEPUutilities.Vector4 v, out UnityEngine.Vector4 result )
        {
            result.x = v.X;
            result.y = v.Y;
            result.z = v.Z;
            result.w = v.W;
        }

        public static UnityEngine.Quaternion ToUnity( this BEPUutilities.Quaternion q )
        {
            return new UnityEngine.Quaternion (q.X, q.Y, q.Z, q.W);
        }

        public static void ToUnity( BEPUutilities.Quaternion q, out UnityEngine.Quaternion result )
        {
            result.x = q.X;
            result.y = q.Y;
            result.z = q.Z;
            result.w = q.W;
        }

        /// <summary>
        /// Delegates to the out overload so both use one mapping, and result needs no
        /// initialization because out fills it.
        /// </summary>
        public static UnityEngine.Matrix4x4 ToUnity( Matrix m )
        {
            UnityEngine.Matrix4x4 result;
            ToUnity( m, out result );
            return result;
        }

        /// <summary>
        /// Inverse of ToBepu: M(I)(J) goes to m(J-1)(I-1), so converting there and back gives the
        /// same matrix.
        /// </summary>
        public static void ToUnity( Matrix m, out UnityEngine.Matrix4x4 result )
        {
            // BEPU's translation row M41, M42, M43 goes back to Unity's column m03, m13, m23.
            result.m00 = m.M11;
            result.m01 = m.M21;
            result.m02 = m.M31;
            result.m03 = m.M41;
            result.m10 = m.M12;
            result.m11 = m.M22;
            result.m12 = m.M32;
            result.m13 = m.M42;
            result.m20 = m.M13;
            result.m21 = m.M23;
            result.m22 = m.M33;
            result.m23 = m.M43;
            result.m30 = m.M14;
            result.m31 = m.M24;
            result.m32 = m.M34;
            result.m33 = m.M44;
        }

        #endregion BEPU -> Unity
    }
}
