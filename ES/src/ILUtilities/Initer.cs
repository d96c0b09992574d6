/*
 * Scans every loaded assembly by reflection and calls static parameterless init methods on generic
 * helper classes closed over each matching type. Types implementing ES.IComponent get their
 * interpolate action set up. Types implementing ES.ITableSet get reset, clear, copy and merge
 * actions, plus packer and interpolator functions, each only where the closed helper has no open
 * generic parameters.
 */
using System;
using System.Linq;

namespace ILUtilities
{
    public static class Initer
    {
        public static void Init()
        {
            // A zero-length array, reused as the argument list for each parameterless Invoke
            // below.
            Type[] types = Type.EmptyTypes;
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type t in a.GetTypes().Where(t => t.GetInterface("ES.IComponent") != null))
                {
                    Type cifType = typeof(ES.ComponentInterpolatorFunctions<>).MakeGenericType(t);
                    cifType.GetMethod("InitInterpolateAction", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                        .Invoke(cifType, types);
                }

                // Skips the open TableSet<> definition so it is never used as its own type
                // argument.
                foreach (Type t in a.GetTypes().Where(t => t.GetInterface("ES.ITableSet") != null && t != typeof(ES.TableSet<>)))
                {
                    Type tsType = typeof(ES.TableSet<>).MakeGenericType(t);
                    // A type argument that is itself open generic leaves the closed type with
                    // unbound parameters, and reflection cannot invoke methods on such a type, so
                    // it skips these four calls.
                    if (tsType.ContainsGenericParameters == false)
                    {
                        tsType.GetMethod("InitResetAction", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                            .Invoke(tsType, types);
                        tsType.GetMethod("InitClearAction", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                            .Invoke(tsType, types);
                        tsType.GetMethod("InitCopyAction", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                            .Invoke(tsType, types);
                        tsType.GetMethod("InitMergeAction", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                            .Invoke(tsType, types);
                    }
                    Type tspfType = typeof(ES.TableSetPackerFunctions<>).MakeGenericType(t);
                    System.Reflection.MethodInfo importFn = tspfType.GetMethod("InitPackerFunctions", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    // Same guard as above, checked on the method found on the packer helper.
                    if (importFn.ContainsGenericParameters == false)
                    {
                        importFn.Invoke(tspfType, types);
                    }
                    Type tsifType = typeof(ES.TableSetInterpolatorFunctions<>).MakeGenericType(t);
                    System.Reflection.MethodInfo tsifFn = tsifType.GetMethod("InitInterpolateAction", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    if (tsifFn.ContainsGenericParameters == false)
                    {                    
                        tsifFn.Invoke(tsifType, types);
                    }
                }
            }
        }
    }
}
