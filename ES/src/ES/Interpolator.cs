/*
 * Builds one delegate per component type that blends the [Interpolate] fields of one snapshot
 * toward another. InitInterpolateAction emits IL for each such field in name order: it pushes a.f,
 * b.f and the factor, runs the code registered for the field's type, and stores the result back
 * into a. Float fields get their code only after InitInterpolatorCodes has run, so that call must
 * come first. Interpolate uses the cached delegate. Without one, it binds DoInterpolate from the
 * pre-generated assembly, and if that assembly is absent it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace ES
{
    /// <summary>
    /// Blends table sets for display between two snapshots. The fields marked [Interpolate] are
    /// blended by the code registered for their type; InitInterpolatorCodes registers float, and
    /// a subclass adds its own types.
    /// </summary>
    public partial class Interpolator
    {
        /// <summary>
        /// Keyed by field type. Each entry emits IL that takes a, b and the factor off the stack
        /// and leaves the blended value. A field type with no entry makes InitInterpolateAction
        /// throw.
        /// </summary>
        public static Dictionary<Type, Action<ILGenerator>> interpolators = new Dictionary<Type, Action<ILGenerator>>();

        public static float Interpolate(float a, float b, float factor)
        {
            // A factor of 0 gives a and a factor of 1 gives b. For example, a = 10, b = 20 and
            // factor 0.25 give 12.5. Factors outside 0 to 1 extrapolate past a or b.
            return a + (b - a) * factor;
        }

        public static void InitInterpolatorCodes()
        {
            interpolators[typeof(float)] = delegate (ILGenerator generator)
            {
                GenerateInterpolateCode<Interpolator, float>(generator);
            };
        }

        // with a, b and the factor on the stack, leaves TInterp.Interpolate(a, b, factor)
        public static void GenerateInterpolateCode<TInterp, T>(ILGenerator generator)
        {
            // Looks up Interpolate(T, T, float) on TInterp. A subclass that registers a type must
            // declare a public static method with exactly that signature, since the call passes no
            // instance.
            generator.Emit(OpCodes.Call, typeof(TInterp).GetMethod("Interpolate", new Type[] { typeof(T), typeof(T), typeof(float) }));
        }

        public static void Interpolate<T>(TableSet<T> ts1, TableSet<T> ts2, float factor) where T : class, new()
        {
            TableSetInterpolatorFunctions<T>.Interpolate(ts1, ts2, factor);
        }
    }

    /// <summary>
    /// Holds one delegate per component type C that blends its [Interpolate] fields, built once
    /// by InitInterpolateAction.
    /// </summary>
    public static class ComponentInterpolatorFunctions<C>
    {
        public delegate void InterpolateAction(ref C a, C b, float factor);

        public static InterpolateAction interpolateAction;

        public static void Interpolate(ref C a, C b, float factor)
        {
            if (interpolateAction == null)
            {
                if (Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly") != null)
                {
                    var method = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoInterpolate", new Type[] { typeof(C).MakeByRefType(), typeof(C), typeof(float) });
                    interpolateAction = (InterpolateAction)Delegate.CreateDelegate(typeof(InterpolateAction), method);
                }
                else throw new Exception("ComponentInterpolatorFunctions<" + typeof(C).Name + "> haven't been inited before usage");
            }
            interpolateAction(ref a, b, factor);
        }

        public static void InitInterpolateAction()
        {
            // Runs once per C; later calls keep the first delegate.
            if (interpolateAction != null) return;
            // The final true skips visibility checks, so the IL can read and write fields of
            // components from any assembly.
            var method = new DynamicMethod("DoInterpolate_" + typeof(C).ToString(), null, new Type[] { typeof(C).MakeByRefType(), typeof(C), typeof(float) }, Assembly.GetExecutingAssembly().ManifestModule, true);
            var generator = method.GetILGenerator();
            // Only public instance fields marked [Interpolate] are blended. Every other field of a
            // keeps its value.
            foreach (var fld in typeof(C).GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(f => f.GetCustomAttributes(typeof(InterpolateAttribute), false).Any()).OrderBy(f => f.Name))
            {
                Action<ILGenerator> code;
                if (!Interpolator.interpolators.TryGetValue(fld.FieldType, out code))
                    throw new Exception("no interpolator for " + typeof(C).Name + "." + fld.Name + " of type " + fld.FieldType.Name);
                // a.f = Interpolate(a.f, b.f, factor)
                generator.Emit(OpCodes.Ldarg_0);
                // The first Ldarg_0 leaves the address that Stfld writes to. This second one is
                // the address Ldfld reads a.f through.
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldfld, fld);
                // b arrives by value, so its address is taken to let Ldfld read the field.
                generator.Emit(OpCodes.Ldarga_S, (byte)1);
                generator.Emit(OpCodes.Ldfld, fld);
                generator.Emit(OpCodes.Ldarg_2);
                code(generator);
                generator.Emit(OpCodes.Stfld, fld);
            }
            generator.Emit(OpCodes.Ret);
            // Caches the delegate in the static field so later Interpolate calls skip generation.
            interpolateAction = (InterpolateAction)method.CreateDelegate(typeof(InterpolateAction));
        }
    }
}
