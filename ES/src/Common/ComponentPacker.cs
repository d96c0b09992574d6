/*
 * Serializes and deserializes component type C through a BitPacker using per-type delegates held
 * in static fields. Reference types use by-value delegates and value types use by-reference ones,
 * so a struct can be filled in place. The delegates come from one of two places. Init emits them
 * at runtime from C's fields. Otherwise each Pack or Unpack call binds them on first use to
 * DoCPack or DoCUnpack in a prebuilt ILGenerated type, when that assembly can be loaded. If
 * neither has happened, the delegate is still null when it is invoked.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Common
{
    public static class ComponentPacker<C>
    {
        /// <summary>
        /// Used for reference types, where changes to the fields are visible to the caller without
        /// ref.
        /// </summary>
        public delegate void PackActionDelegate(C c, BitPacker packer);
        public delegate void PackActionDelegateRef(ref C c, BitPacker packer);
        public static PackActionDelegate packAction;
        public static PackActionDelegateRef packActionRef;
        public static PackActionDelegate unpackAction;
        public static PackActionDelegateRef unpackActionRef;

        /// <summary>
        /// On first use, binds packAction to a prebuilt DoCPack overload matching (C, BitPacker) if
        /// the generated assembly resolves. A delegate already built by Init is kept as it is.
        /// </summary>
        public static void PackComponentData(C c, BitPacker packer)
        {
            if (packAction == null 
                && Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly") != null)
            {
                MethodInfo methodInfo = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoCPack", new Type[] { typeof(C), typeof(BitPacker) });
                packAction = (PackActionDelegate)Delegate.CreateDelegate(typeof(PackActionDelegate), methodInfo);
            }
            // If the generated type is absent and Init never ran, packAction is null here.
            packAction(c, packer);
        }

        /// <summary>
        /// By-reference form for structs. It binds to the DoCPack overload whose first parameter is
        /// C by reference.
        /// </summary>
        public static void PackComponentData(ref C c, BitPacker packer)
        {
            if (packActionRef == null
                && Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly") != null)
            {
                MethodInfo methodInfo = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoCPack", new Type[] { typeof(C).MakeByRefType(), typeof(BitPacker) });
                packActionRef = (PackActionDelegateRef)Delegate.CreateDelegate(typeof(PackActionDelegateRef), methodInfo);
            }
            packActionRef(ref c, packer);
        }

        public static void UnpackComponentData(C c, BitPacker packer)
        {
            if (unpackAction == null
                && Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly") != null)
            {
                MethodInfo methodInfo = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoCUnpack", new Type[] { typeof(C), typeof(BitPacker) });
                unpackAction = (PackActionDelegate)Delegate.CreateDelegate(typeof(PackActionDelegate), methodInfo);
            }
            unpackAction(c, packer);
        }

        /// <summary>
        /// Unpacking into a struct needs this by-reference form, because the by-value overload
        /// would fill a copy the caller never sees.
        /// </summary>
        public static void UnpackComponentData(ref C c, BitPacker packer)
        {
            if (unpackActionRef == null
                && Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly") != null)
            {
                MethodInfo methodInfo = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoCUnpack", new Type[] { typeof(C).MakeByRefType(), typeof(BitPacker) });
                unpackActionRef = (PackActionDelegateRef)Delegate.CreateDelegate(typeof(PackActionDelegateRef), methodInfo);
            }
            unpackActionRef(ref c, packer);
        }

        /// <summary>
        /// Sorting by name fixes one field order shared by pack and unpack, independent of
        /// reflection's order, so data written by one is read back field for field by the other.
        /// </summary>
        private static IOrderedEnumerable<FieldInfo> GetFields()
        {
            return typeof(C).GetFields(BindingFlags.Instance | BindingFlags.Public)
               .Where(fld => !fld.GetCustomAttributes(typeof(DontPackAttribute), false).Any())
               .OrderBy(fld => fld.Name);
        }

        /// <summary>
        /// Emits a method with no return value whose body is the per-field code produced by
        /// generate, followed by Ret. It is returned as delegate type P. Fields for which
        /// DataPacker has no packer are skipped entirely and neither written nor read. A field's
        /// own SizeAttribute overrides the packer's default size.
        /// </summary>
        static Delegate CreatePackAction<P>(string name, Type[] args, Action<ILGenerator, DataPacker.TypePacker, FieldInfo, SizeAttribute> generate)
        {
            DynamicMethod test_method = new DynamicMethod(name + "." + typeof(C).Name, null, args,
                                                        Assembly.GetExecutingAssembly().ManifestModule, true);
            ILGenerator generator = test_method.GetILGenerator();

            foreach (FieldInfo field in GetFields())
            {
                var typePacker = DataPacker.FindPacker(field.FieldType);
                if (typePacker != null)
                {
                    SizeAttribute packArg = (SizeAttribute)field.GetCustomAttributes(typeof(SizeAttribute), false).FirstOrDefault();
                    if (packArg == null) packArg = typePacker.defaultSize;

                    generate(generator, typePacker, field, packArg);
                }
            }

            generator.Emit(OpCodes.Ret);
            return test_method.CreateDelegate(typeof(P));
        }

        public static void Init()
        {
            // Classes get only the by-value delegates and structs get only the by-reference ones,
            // so a struct should be packed through the ref overloads after Init.
            if (typeof(C).IsClass)
            {
                // Null checks keep a delegate that is already bound, whether by an earlier Init or
                // by the generated assembly.
                if (packAction == null)
                {
                    packAction = (PackActionDelegate)CreatePackAction<PackActionDelegate>("Pack", new Type[] { typeof(C), typeof(BitPacker) }, (generator, typePacker, field, size) =>
                    {
                        typePacker.MakePackerCode(generator, field, size);
                    });
                }

                if (unpackAction == null)
                {
                    unpackAction = (PackActionDelegate)CreatePackAction<PackActionDelegate>("Unpack", new Type[] { typeof(C), typeof(BitPacker) }, (generator, typePacker, field, size) =>
                    {
                        typePacker.MakeUnpackerCode(generator, field, size);
                    });
                }
            }
            else
            {
                if (packActionRef == null)
                {
                    packActionRef = (PackActionDelegateRef)CreatePackAction<PackActionDelegateRef>("Pack", new Type[] { typeof(C).MakeByRefType(), typeof(BitPacker) }, (generator, typePacker, field, size) =>
                    {
                        typePacker.MakePackerCode(generator, field, size);
                    });
                }
                if (unpackActionRef == null)
                {
                    unpackActionRef = (PackActionDelegateRef)CreatePackAction<PackActionDelegateRef>("Unpack", new Type[] { typeof(C).MakeByRefType(), typeof(BitPacker) }, (generator, typePacker, field, size) =>
                    {
                        typePacker.MakeUnpackerCode(generator, field, size);
                    });
                }

            }
        }
    }
}
