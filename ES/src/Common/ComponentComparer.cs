/*
 * Builds, once per component type C, a runtime-emitted method that compares two C values passed by
 * reference, field by field, and keeps it in the static equals delegate. Init must run before
 * equals is called, because equals stays null until then. Primitive and enum fields are compared
 * directly. Structs with an equality operator use that operator. Other structs are compared
 * through their own public fields, one level deep. String fields use the string equality operator.
 * Any mismatch jumps to a shared label that returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Common
{
    public static class ComponentComparer<C>
    {
        /// <summary>
        /// Both arguments are by reference, so comparing large structs copies nothing at the call
        /// site.
        /// </summary>
        public delegate bool ComparerDelegate(ref C c1, ref C c2);

        public static ComparerDelegate equals;

        /// <summary>
        /// Only public instance fields count, and fields marked DontPack are left out of the
        /// comparison.
        /// </summary>
        public static IEnumerable<FieldInfo> GetFields()
        {
            return typeof(C).GetFields(BindingFlags.Instance | BindingFlags.Public)
               .Where(fld => !fld.GetCustomAttributes(typeof(DontPackAttribute), false).Any());
        }

        /// <summary>
        /// Emits one comparison per field of the two struct locals, each branching to notEqual on a
        /// mismatch. A nested field that is neither primitive nor enum throws NotSupportedException
        /// while the method is being generated, not when it is called.
        /// </summary>
        public static void GenerateStructComparer(ILGenerator generator, Label notEqual, LocalBuilder v1, LocalBuilder v2, IEnumerable<FieldInfo> fields)
        {
            foreach (FieldInfo field in fields)
            {
                generator.Emit(OpCodes.Ldloc, v1); // s1
                generator.Emit(OpCodes.Ldfld, field);
                generator.Emit(OpCodes.Ldloc, v2); // s2
                generator.Emit(OpCodes.Ldfld, field);

                if (field.FieldType.IsPrimitive || field.FieldType.IsEnum)
                {
                    // Bne_Un also branches on unordered floats, so a NaN in either field makes the
                    // two values unequal.
                    generator.Emit(OpCodes.Bne_Un, notEqual);
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
        }

        private static ComparerDelegate CreateComparer()
        {
            // Passing true skips visibility checks, and attaching the method to this module lets
            // the emitted IL read fields of types it could not otherwise reach.
            DynamicMethod test_method = new DynamicMethod("Compare." + typeof(C).Name, typeof(bool),
                                                        new Type[] { typeof(C).MakeByRefType(), typeof(C).MakeByRefType() },
                                                        Assembly.GetExecutingAssembly().ManifestModule, true);
            ILGenerator generator = test_method.GetILGenerator();

            Label notEqual = generator.DefineLabel();

            foreach (FieldInfo field in GetFields())
            {
                if (field.FieldType.IsPrimitive || field.FieldType.IsEnum)
                {
                    generator.Emit(OpCodes.Ldarg_0); // c1
                    generator.Emit(OpCodes.Ldfld, field);
                    generator.Emit(OpCodes.Ldarg_1); // c2
                    generator.Emit(OpCodes.Ldfld, field);
                    generator.Emit(OpCodes.Bne_Un, notEqual);
                }
                else if (field.FieldType.IsValueType)
                {
                    generator.Emit(OpCodes.Ldarg_0); // c1
                    generator.Emit(OpCodes.Ldfld, field);
                    generator.Emit(OpCodes.Ldarg_1); // c2
                    generator.Emit(OpCodes.Ldfld, field);

                    // Structs that define their own equality operator, such as those keeping their
                    // state in private fields, are compared with it.
                    var equalityOp = field.FieldType.GetMethod("op_Equality", BindingFlags.Public | BindingFlags.Static, null,
                                                               new Type[] { field.FieldType, field.FieldType }, null);
                    if (equalityOp != null)
                    {
                        generator.Emit(OpCodes.Call, equalityOp);
                        generator.Emit(OpCodes.Brfalse, notEqual);
                        continue;
                    }

                    // The stores pop c2's field first, so v1 holds c2's value and v2 holds c1's;
                    // equality is symmetric, so the swap has no effect.
                    LocalBuilder v1 = generator.DeclareLocal(field.FieldType);
                    generator.Emit(OpCodes.Stloc, v1);
                    LocalBuilder v2 = generator.DeclareLocal(field.FieldType);
                    generator.Emit(OpCodes.Stloc, v2);

                    GenerateStructComparer(generator, notEqual, v1, v2, field.FieldType.GetFields(BindingFlags.Instance | BindingFlags.Public));
                }
                else if (field.FieldType == typeof(string))
                {
                    generator.Emit(OpCodes.Ldarg_0);
                    generator.Emit(OpCodes.Ldfld, field);
                    generator.Emit(OpCodes.Ldarg_1);
                    generator.Emit(OpCodes.Ldfld, field);

                    var equalityOp = field.FieldType.GetMethod("op_Equality");
                    generator.Emit(OpCodes.Call, equalityOp);
                    generator.Emit(OpCodes.Brfalse, notEqual);
                }

            }

            // Reaching this point means no branch was taken, so every compared field matched and
            // the method returns true.
            generator.Emit(OpCodes.Ldc_I4_1);
            generator.Emit(OpCodes.Ret);
            // All mismatches from any field land here and return false.
            generator.MarkLabel(notEqual);
            generator.Emit(OpCodes.Ldc_I4_0);
            generator.Emit(OpCodes.Ret);

            return (ComparerDelegate)test_method.CreateDelegate(typeof(ComparerDelegate));
        }

        public static void Init()
        {
            // The comparer is generated only on the first call; later calls reuse it.
            if (equals == null) equals = CreateComparer();
        }
    }
}
