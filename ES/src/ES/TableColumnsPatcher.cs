/*
 * For each component type C, builds one IL-compiled delegate per packable field to diff columns
 * and one to apply them, and emits IL that passes each delegate to TablePacker.ProcessPatch.
 * InitColumnDiff and InitColumnApply fill the static diff or apply array through GeneratePatchers
 * on first use. They then call InitPatchers, which walks the same fields again and emits a size
 * initialiser and a ProcessPatch call for each field. The emitted code reads the array by position
 * at run time, so the array and the emitted calls must follow the same field order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Common;
using ES.Constraints;

namespace ES
{
	public class TableColumnsPatcher<C> where C : IComponent
	{
		/// <summary>
		/// Diff delegates for C, in the field order GeneratePatchers uses; filled on the first
		/// InitColumnDiff and read at run time by the emitted IL.
		/// </summary>
		public static TableColumnFieldPacker[] diff;

		/// <summary>
		/// Apply counterpart of diff, filled on the first InitColumnApply.
		/// </summary>
		public static TableColumnFieldPacker[] apply;

		public delegate void TableColumnFieldPacker(ColumnPatcher packer, Table<C> table1, int idx1, Table<C> table2, int idx2);

		public TableColumnsPatcher()
		{
		}

		/// <summary>
		/// Creates one dynamic method per field of C whose packer has a table diff generator; the
		/// apply pass uses the same test. Fields with a ReferAttribute get their body from
		/// generateIDPatcher. Other fields get theirs from the generator that
		/// getDataPatcherGenerator picks, passing the field's SizeAttribute or null. Both table
		/// parameters take tableField's type.
		/// </summary>
		private static TableColumnFieldPacker[] GeneratePatchers(string name, FieldInfo tableField, int tableNum, Func<DataPacker.TypePacker, Action<ILGenerator, FieldInfo, FieldInfo, SizeAttribute>> getDataPatcherGenerator, Action<ILGenerator, FieldInfo, FieldInfo> generateIDPatcher)
		{
			List<TableColumnFieldPacker> list = new List<TableColumnFieldPacker>();
			// This filter must match the one in InitPatchers exactly. The index patcherIndex in
			// InitPatchers addresses the arrays built here, so the two loops have to visit the
			// same fields in the same order.
			foreach (FieldInfo fieldInfo in TableSetPacker.GetComponentFields(typeof(C)))
			{
				DataPacker.TypePacker typePacker = Common.DataPacker.FindPacker(fieldInfo.FieldType);
				if (typePacker != null && typePacker.GenerateTableComponentDiff != null)
				{
					object obj = fieldInfo.GetCustomAttributes(typeof(ReferAttribute), false).FirstOrDefault<object>();
					DynamicMethod dynamicMethod = new DynamicMethod(string.Concat(new string[]
					{
						name,
						".",
						typeof(C).Name,
						".",
						fieldInfo.Name
					}), null, new Type[]
					{
						typeof(ColumnPatcher),
						tableField.FieldType,
						typeof(int),
						tableField.FieldType,
						typeof(int)
					}, Assembly.GetExecutingAssembly().ManifestModule, true);
					ILGenerator ilgenerator = dynamicMethod.GetILGenerator();
					if (obj != null)
					{
						generateIDPatcher(ilgenerator, tableField, fieldInfo);
					}
					else
					{
						SizeAttribute sizeAttribute = (SizeAttribute)fieldInfo.GetCustomAttributes(typeof(SizeAttribute), false).FirstOrDefault<object>();
						getDataPatcherGenerator(typePacker)(ilgenerator, tableField, fieldInfo, sizeAttribute);
					}
					Type delegateType = typeof(TableColumnsPatcher<>.TableColumnFieldPacker).MakeGenericType(new Type[]
					{
						typeof(C)
					});
					TableColumnFieldPacker item = (TableColumnFieldPacker)dynamicMethod.CreateDelegate(delegateType);
					list.Add(item);
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// For each field that passes the GeneratePatchers filter, emits a size initialiser into
		/// sizeVar and then the call ProcessPatch&lt;C&gt;(arg0, tableNum, arg2.tableField,
		/// arg3.tableField, patchers[patcherIndex]). Reference fields use the ID initialiser. Other
		/// fields use the packer's own column size initialiser, or the generic one with the
		/// SizeAttribute or the packer's default size.
		/// </summary>
		private static void InitPatchers(Type tsType, ILGenerator generator, LocalBuilder cpVar, LocalBuilder sizeVar, FieldInfo tableField, int tableNum, FieldInfo patchersField)
		{
			MethodInfo method = typeof(TablePacker).GetMethod("ProcessPatch").MakeGenericMethod(new Type[]
			{
				typeof(C)
			});
			int patcherIndex = 0;
			foreach (FieldInfo fieldInfo in TableSetPacker.GetComponentFields(typeof(C)))
			{
				DataPacker.TypePacker typePacker = Common.DataPacker.FindPacker(fieldInfo.FieldType);
				if (typePacker != null && typePacker.GenerateTableComponentDiff != null)
				{
					ReferAttribute referAttribute = (ReferAttribute)fieldInfo.GetCustomAttributes(typeof(ReferAttribute), false).FirstOrDefault<object>();
					if (referAttribute != null)
					{
						DataPackerAssembler.MakeIDPatcherInitialiser(tsType, generator, cpVar, sizeVar, referAttribute, fieldInfo);
					}
					else
					{
						SizeAttribute sizeAttribute = (SizeAttribute)fieldInfo.GetCustomAttributes(typeof(SizeAttribute), false).FirstOrDefault<object>();
						if (typePacker.MakeTableColumnSizeInitialiser != null)
						{
							typePacker.MakeTableColumnSizeInitialiser(generator, sizeVar, fieldInfo, sizeAttribute);
						}
						else
						{
							DataPackerAssembler.MakeTableColumnSizeInitialiser(generator, sizeVar, (sizeAttribute == null) ? typePacker.defaultSize : sizeAttribute, null);
						}
					}
					generator.Emit(OpCodes.Ldarg_0);
					generator.Emit(OpCodes.Ldc_I4, tableNum);
					generator.Emit(OpCodes.Ldarg_2);
					generator.Emit(OpCodes.Ldfld, tableField);
					generator.Emit(OpCodes.Ldarg_3);
					generator.Emit(OpCodes.Ldfld, tableField);
					generator.Emit(OpCodes.Ldsfld, patchersField);
					generator.Emit(OpCodes.Ldc_I4, patcherIndex);
					generator.Emit(OpCodes.Ldelem_Ref);
					generator.Emit(OpCodes.Call, method);
					// Advances only for fields that received a patcher, so it stays aligned with
					// the array index.
					patcherIndex++;
				}
			}
		}

		public static void InitColumnDiff(Type tsType, ILGenerator generator, LocalBuilder cpVar, LocalBuilder sizeVar, FieldInfo tableField, int tableNum)
		{
			// Built once per closed C; the tableField and tableNum of later calls only change the
			// emitted calls, not the array.
			if (TableColumnsPatcher<C>.diff == null)
			{
				TableColumnsPatcher<C>.diff = TableColumnsPatcher<C>.GeneratePatchers("Diff", tableField, tableNum, (DataPacker.TypePacker dp) => dp.GenerateTableComponentDiff, delegate(ILGenerator g, FieldInfo tf, FieldInfo f)
				{
					DataPackerAssembler.GenerateTableComponentFieldDiff(g, tf, f, "PackID");
				});
			}
			// Passed as a FieldInfo so the emitted IL loads the array at run time instead of
			// embedding the delegates.
			FieldInfo patchersField = typeof(TableColumnsPatcher<C>).GetField("diff");
			TableColumnsPatcher<C>.InitPatchers(tsType, generator, cpVar, sizeVar, tableField, tableNum, patchersField);
		}

		public static void InitColumnApply(Type tsType, ILGenerator generator, LocalBuilder cpVar, LocalBuilder sizeVar, FieldInfo tableField, int tableNum)
		{
			if (TableColumnsPatcher<C>.apply == null)
			{
				TableColumnsPatcher<C>.apply = TableColumnsPatcher<C>.GeneratePatchers("Apply", tableField, tableNum, (DataPacker.TypePacker dp) => dp.GenerateTableComponentApply, delegate(ILGenerator g, FieldInfo tf, FieldInfo f)
				{
					DataPackerAssembler.GenerateTableComponentFieldApply(g, tf, f, "UnpackID");
				});
			}
			FieldInfo patchersField = typeof(TableColumnsPatcher<C>).GetField("apply");
			TableColumnsPatcher<C>.InitPatchers(tsType, generator, cpVar, sizeVar, tableField, tableNum, patchersField);
		}
	}
}
