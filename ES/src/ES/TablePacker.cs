using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Common;

namespace ES
{
    /// <summary>
    /// Bit-packs tables. A full pack writes every row; a diff writes the rows added and deleted
    /// since a base table, then the columns of every row through the column patchers that
    /// TableColumnsPatcher emits, as a delta against the base row where there is one.
    /// </summary>
    public class TablePacker
    {
        public ColumnPatcher columnPatcher = new ColumnPatcher();

        // the row count, then the id and the component of every row
        public static void PackFull<C>(Table<C> table, BitPacker packer) where C : IComponent
        {
            ComponentPacker<C>.Init();
            packer.PackUInt32((uint)table.count);
            for (int i = 0; i < table.count; i++)
            {
                packer.PackUInt64(table.ids[i]);
                if (typeof(C).IsValueType)
                    ComponentPacker<C>.PackComponentData(ref table.data[i], packer);
                else
                    ComponentPacker<C>.PackComponentData(table.data[i], packer);
            }
        }

        public static void UnpackFull<C>(Table<C> table, BitPacker packer) where C : IComponent
        {
            ComponentPacker<C>.Init();
            table.Clear();
            int count = (int)packer.UnpackUInt32();
            for (int i = 0; i < count; i++)
            {
                ulong id = packer.UnpackUInt64();
                C c = typeof(C).IsValueType ? default(C) : Activator.CreateInstance<C>();
                if (typeof(C).IsValueType)
                    ComponentPacker<C>.UnpackComponentData(ref c, packer);
                else
                    ComponentPacker<C>.UnpackComponentData(c, packer);
                table.Add(id, ref c);
            }
        }

        /// <summary>
        /// Runs one column patcher over every row of t2, with the row of the same id in t1 as its
        /// base (-1 when t1 has none). Diff and apply both come here: t2 already holds the rows
        /// of the new table.
        /// </summary>
        public void ProcessPatch<C>(int tableNum, Table<C> t1, Table<C> t2, TableColumnsPatcher<C>.TableColumnFieldPacker patcher) where C : IComponent
        {
            for (int i = 0; i < t2.count; i++)
            {
                int prev = Array.BinarySearch(t1.ids, 0, t1.count, t2.ids[i]);
                patcher(columnPatcher, t1, prev < 0 ? -1 : prev, t2, i);
            }
        }

        // one bit for "rows changed"; then the deleted rows as indexes into t1, and the added ids
        void DiffRows<C>(Table<C> t1, Table<C> t2) where C : IComponent
        {
            var packer = columnPatcher.bitPacker;
            int deleted = 0, added = 0;
            Walk(t1, t2, i => deleted++, j => added++);

            if (deleted == 0 && added == 0)
            {
                packer.PackByte(0, 1);
                return;
            }
            packer.PackByte(1, 1);

            int bits = Utility.CalcUsedBits(t1.count);
            packer.PackUInt32((uint)deleted, bits);
            Walk(t1, t2, i => packer.PackUInt32((uint)i, bits), j => { });
            packer.PackUInt32((uint)added);
            Walk(t1, t2, i => { }, j => packer.PackUInt64(t2.ids[j]));
        }

        // t2 becomes t1 less the deleted rows plus the added ones, which start empty
        void ApplyRows<C>(Table<C> t1, Table<C> t2) where C : IComponent
        {
            var packer = columnPatcher.bitPacker;
            t2.Copy(t1);
            if (packer.UnpackByte(1) == 0)
                return;

            int bits = Utility.CalcUsedBits(t1.count);
            int deleted = (int)packer.UnpackUInt32(bits);
            for (int i = 0; i < deleted; i++)
                t2.Delete(t1.ids[packer.UnpackUInt32(bits)]);

            int added = (int)packer.UnpackUInt32();
            for (int i = 0; i < added; i++)
                t2.Add(packer.UnpackUInt64());
        }

        // merge walk over two sorted tables: onlyIn1 gets rows of t1 missing in t2, onlyIn2 the reverse
        static void Walk<C>(Table<C> t1, Table<C> t2, Action<int> onlyIn1, Action<int> onlyIn2) where C : IComponent
        {
            int i = 0, j = 0;
            while (i < t1.count && j < t2.count)
            {
                if (t1.ids[i] == t2.ids[j]) { i++; j++; }
                else if (t1.ids[i] < t2.ids[j]) onlyIn1(i++);
                else onlyIn2(j++);
            }
            while (i < t1.count) onlyIn1(i++);
            while (j < t2.count) onlyIn2(j++);
        }
    }

    /// <summary>
    /// Table-set level packing: every table field of T in the order of their names.
    /// </summary>
    public static class TableSetPacker
    {
        // the component fields that packing and patching visit, in a fixed order
        public static IEnumerable<FieldInfo> GetComponentFields(Type componentType)
        {
            return componentType.GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(f => !f.GetCustomAttributes(typeof(DontPackAttribute), false).Any())
                .OrderBy(f => f.Name, StringComparer.Ordinal);
        }

        public static void PackFull<T>(T ts, BitPacker packer) where T : class, new()
        {
            TableSetPackerFunctions<T>.InitPackerFunctions();
            TableSetPackerFunctions<T>.packFullAction(ts, packer);
        }

        public static void UnpackFull<T>(T ts, BitPacker packer) where T : class, new()
        {
            TableSetPackerFunctions<T>.InitPackerFunctions();
            TableSetPackerFunctions<T>.unpackFullAction(ts, packer);
        }

        // packs what turns ts1 into ts2
        public static void Diff<T>(TablePacker tablePacker, T ts1, T ts2, BitPacker packer) where T : class, new()
        {
            TableSetPackerFunctions<T>.InitPackerFunctions();
            TableSetPackerFunctions<T>.diffAction(tablePacker, packer, ts1, ts2);
        }

        // rebuilds into ts2 the table set that a diff against ts1 describes
        public static void Apply<T>(TablePacker tablePacker, T ts1, T ts2, BitPacker packer) where T : class, new()
        {
            TableSetPackerFunctions<T>.InitPackerFunctions();
            TableSetPackerFunctions<T>.applyAction(tablePacker, packer, ts1, ts2);
        }
    }

    /// <summary>
    /// The packing routines of table set type T, emitted once by InitPackerFunctions.
    /// </summary>
    public static class TableSetPackerFunctions<T> where T : class, new()
    {
        public delegate void PatchAction(TablePacker tablePacker, BitPacker packer, T ts1, T ts2);

        public static Action<T, BitPacker> packFullAction;
        public static Action<T, BitPacker> unpackFullAction;
        public static PatchAction diffAction;
        public static PatchAction applyAction;

        public static IEnumerable<FieldInfo> GetTableFields()
        {
            return typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(f => typeof(ITable).IsAssignableFrom(f.FieldType) && !f.GetCustomAttributes(typeof(DontPackAttribute), false).Any())
                .OrderBy(f => f.Name, StringComparer.Ordinal);
        }

        public static void InitPackerFunctions()
        {
            if (applyAction != null)
                return;
            packFullAction = (Action<T, BitPacker>)EmitFull("PackFull");
            unpackFullAction = (Action<T, BitPacker>)EmitFull("UnpackFull");
            diffAction = EmitPatch("Diff", "DiffRows", "InitColumnDiff");
            applyAction = EmitPatch("Apply", "ApplyRows", "InitColumnApply");
        }

        // calls TablePacker.name<C>(ts.table, packer) for every table
        static Delegate EmitFull(string name)
        {
            var method = new DynamicMethod(name + "." + typeof(T).Name, null, new Type[] { typeof(T), typeof(BitPacker) }, Assembly.GetExecutingAssembly().ManifestModule, true);
            var generator = method.GetILGenerator();
            foreach (var field in GetTableFields())
            {
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldfld, field);
                generator.Emit(OpCodes.Ldarg_1);
                generator.Emit(OpCodes.Call, typeof(TablePacker).GetMethod(name).MakeGenericMethod(field.FieldType.GetGenericArguments()[0]));
            }
            generator.Emit(OpCodes.Ret);
            return method.CreateDelegate(typeof(Action<T, BitPacker>));
        }

        // (tablePacker, packer, ts1, ts2): the rows of every table first, so that every referred id
        // is known, then the columns of every table
        static PatchAction EmitPatch(string name, string rows, string columns)
        {
            var method = new DynamicMethod(name + "." + typeof(T).Name, null, new Type[] { typeof(TablePacker), typeof(BitPacker), typeof(T), typeof(T) }, Assembly.GetExecutingAssembly().ManifestModule, true);
            var generator = method.GetILGenerator();
            var cpVar = generator.DeclareLocal(typeof(ColumnPatcher));
            var sizeVar = generator.DeclareLocal(typeof(SizeAttribute));

            generator.Emit(OpCodes.Ldarg_0);
            generator.Emit(OpCodes.Ldfld, typeof(TablePacker).GetField("columnPatcher"));
            generator.Emit(OpCodes.Stloc, cpVar);
            generator.Emit(OpCodes.Ldloc, cpVar);
            generator.Emit(OpCodes.Ldarg_1);
            generator.Emit(OpCodes.Stfld, typeof(ColumnPatcher).GetField("bitPacker"));
            generator.Emit(OpCodes.Ldloc, cpVar);
            generator.Emit(OpCodes.Ldfld, typeof(ColumnPatcher).GetField("size"));
            generator.Emit(OpCodes.Stloc, sizeVar);

            var tables = GetTableFields().ToArray();
            foreach (var field in tables)
            {
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldarg_2);
                generator.Emit(OpCodes.Ldfld, field);
                generator.Emit(OpCodes.Ldarg_3);
                generator.Emit(OpCodes.Ldfld, field);
                generator.Emit(OpCodes.Call, typeof(TablePacker).GetMethod(rows, BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(field.FieldType.GetGenericArguments()[0]));
            }
            for (int tableNum = 0; tableNum < tables.Length; tableNum++)
            {
                var patcherType = typeof(TableColumnsPatcher<>).MakeGenericType(tables[tableNum].FieldType.GetGenericArguments()[0]);
                patcherType.GetMethod(columns).Invoke(null, new object[] { typeof(T), generator, cpVar, sizeVar, tables[tableNum], tableNum });
            }
            generator.Emit(OpCodes.Ret);
            return (PatchAction)method.CreateDelegate(typeof(PatchAction));
        }
    }
}
