/*
 * Blends two snapshots of a table set. InitInterpolateAction emits a method per table-set type
 * that calls Interpolator.Interpolate on each table whose component has a field marked
 * [Interpolate]. Interpolate uses that delegate, or, if none was built, a DoInterpolate method
 * looked up by name in a generated assembly.
 */
using System;
using BEPUutilities;
using System.Linq;
using System.Xml.Serialization;
using System.Reflection;
using System.Reflection.Emit;

namespace ES {
    /// <summary>
    /// Table set holding a single table of EmptyIdComponent.
    /// </summary>
    public class IdTables : TableSet<IdTables> {
        public Table<EmptyIdComponent> ids;
        public IdTables() {
        }
        
    }
    /// <summary>
    /// Marks a component field. Only the marker's presence on any public instance field is checked.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class InterpolateAttribute : Attribute {
        public InterpolateAttribute() {
        }
    }
    public class TableSetInterpolatorFunctions<T> where T : class, new() {
        /// <summary>
        /// One delegate per T, shared by every caller and filled either lazily by Interpolate or by
        /// InitInterpolateAction.
        /// </summary>
        public static Action<TableSet<T>, TableSet<T>, float> interpolateAction;
        public static void Interpolate(TableSet<T> t1, TableSet<T> t2, float factor) {
            // When no delegate is set, the generated type is resolved by its assembly-qualified
            // name. If that type cannot be found, an exception is thrown.
            if(interpolateAction == null) {
                if(Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly") != null) {
                    var method = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoInterpolate", new Type[] { typeof(TableSet<T>), typeof(TableSet<T>), typeof(float) });
                    interpolateAction = (Action<TableSet<T>, TableSet<T>, float>)Delegate.CreateDelegate(typeof(Action<TableSet<T>, TableSet<T>, float>), method);
                } else throw new Exception("TableSetInterpolatorFunctions<" + typeof(T).Name + "> haven't been inited before usage");
            }
            interpolateAction(t1, t2, factor);
        }
        public static void InitInterpolateAction() {
            if(interpolateAction != null) return;
            // The emitted method takes (t1, t2, factor), returns nothing, and belongs to the
            // executing assembly's module.
            var method = new DynamicMethod("DoInterpolateTableSet_" + typeof(T).ToString(), null, new Type[] { typeof(TableSet<T>), typeof(TableSet<T>), typeof(float) }, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule, true);
            var generator = method.GetILGenerator();
            // Selects the Interpolate overload with one generic parameter that takes two Table<T0>
            // and a float.
            var interMeth = typeof(Interpolator).GetMethod("Interpolate", 1, new Type[] { typeof(Table<>).MakeGenericType(Type.MakeGenericMethodParameter(0)), typeof(Table<>).MakeGenericType(Type.MakeGenericMethodParameter(0)), typeof(float) });
            // Fields are ordered by name, so the emitted calls follow a fixed order.
            foreach(var fld in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(fld => typeof(ITable).IsAssignableFrom(fld.FieldType)).OrderBy(f => f.Name)) {
                var type = fld.FieldType.GetGenericArguments()[0];
                bool hasInterpolate = false;
                // A table is included if any public instance field of its component carries the
                // marker.
                foreach(var comfld in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if(comfld.GetCustomAttributes(typeof(InterpolateAttribute), false).Any()) {
                        hasInterpolate = true;
                        break;
                    }
                if(hasInterpolate) {
                    var meth = interMeth.MakeGenericMethod(new Type[] { type });
                    // Emits Interpolator.Interpolate<C>(t1.fld, t2.fld, factor) for this table.
                    generator.Emit(OpCodes.Ldarg_0);
                    generator.Emit(OpCodes.Ldfld, fld);
                    generator.Emit(OpCodes.Ldarg_1);
                    generator.Emit(OpCodes.Ldfld, fld);
                    generator.Emit(OpCodes.Ldarg_2);
                    generator.Emit(OpCodes.Call, meth);
                }
            }
            // If no table qualified, the method consists of this return alone.
            generator.Emit(OpCodes.Ret);
            interpolateAction = (Action<TableSet<T>, TableSet<T>, float>)method.CreateDelegate(typeof(Action<TableSet<T>, TableSet<T>, float>));
        }
    }
    public partial class Interpolator {
        /// <summary>
        /// Walks both id arrays in step, which finds every shared id only if both are in ascending
        /// order. Example: ids1 [1,3,5] and ids2 [3,4,5] blend the rows for 3 and 5 and skip 1 and
        /// 4.
        /// </summary>
        public static void Interpolate<C>(Table<C> table1, Table<C> table2, float factor) where C : IComponent, new() {
            int id1 = 0;
            int id2 = 0;
            int count1 = table1.count;
            int count2 = table2.count;
            while(id1 < count1 && id2 < count2) {
                if(table1.ids[id1] == table2.ids[id2]){
                    // Only table1's row is updated in place. table2's row is passed by value.
                    ComponentInterpolatorFunctions<C>.Interpolate(ref table1.data[id1], table2.data[id2], factor);
                    id1++;
                    id2++;
                } else if(table1.ids[id1] > table2.ids[id2]) {
                    id2++;
                } else {
                    id1++;
                }
            }
        }
    }
}
