/*
 * Base class for a set of tables, where T is the concrete set type. Reset, clear, copy and merge
 * run through static delegates shared by every instance of one T. These delegates walk T's public
 * instance fields and are either emitted by the Init methods or bound from the generated
 * assembly's Do…TableSet methods. The set also writes itself as line-based JSON and reads it back.
 * It applies editor messages to a named table while raising Version, and it queues deferred
 * deleters that Commit runs and recycles.
 */
using BEPUutilities;
using Common;
using ES.Constraints;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
namespace ES
{
	public class TableSet<T> : ITableSet where T : class, new()
	{
		/// <summary>
		/// Starts at 1, rises by one on each editor update, add or delete, and is taken from the
		/// source by Copy.
		/// </summary>
		public int Version { get; set; }

		/// <summary>
		/// Emits a method that gives public fields of T new values, visiting them in name order. An
		/// EIDRange field gets new EIDRange(min) from its first attribute, which must be a
		/// RangeAttribute; for example, min 100 builds new EIDRange(100). Any other field gets its
		/// type's public parameterless constructor, and a field whose type has none keeps its
		/// value.
		/// </summary>
		public static void InitResetAction()
		{
			if (TableSet<T>.resetAction != null)
			{
				return;
			}
			DynamicMethod dynamicMethod = new DynamicMethod("DoReset" + typeof(T), null, new Type[]
			{
				typeof(T)
			}, Assembly.GetExecutingAssembly().ManifestModule, true);
			ILGenerator ilgenerator = dynamicMethod.GetILGenerator();
			foreach (FieldInfo fieldInfo in (from fld in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public)
			orderby fld.Name
			select fld).ToArray<FieldInfo>())
			{
				ConstructorInfo constructorInfo = null;
				if (fieldInfo.FieldType == typeof(EIDRange))
				{
					RangeAttribute rangeAttribute = (RangeAttribute)fieldInfo.GetCustomAttributes(true)[0];
					constructorInfo = fieldInfo.FieldType.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, new Type[]
					{
						typeof(ulong)
					}, null);
					if (constructorInfo != null)
					{
						ilgenerator.Emit(OpCodes.Ldarg_0);
						// Ldc_I8 takes a long, but the cast keeps the bits, so a ulong min above
						// long.MaxValue still reaches the constructor unchanged.
						ilgenerator.Emit(OpCodes.Ldc_I8, (long)rangeAttribute.min);
						ilgenerator.Emit(OpCodes.Newobj, constructorInfo);
						ilgenerator.Emit(OpCodes.Stfld, fieldInfo);
					}
					else
					{
						ilgenerator.Emit(OpCodes.Nop);
					}
				}
				else
				{
					constructorInfo = fieldInfo.FieldType.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
					if (constructorInfo != null)
					{
						ilgenerator.Emit(OpCodes.Ldarg_0);
						ilgenerator.Emit(OpCodes.Newobj, constructorInfo);
						ilgenerator.Emit(OpCodes.Stfld, fieldInfo);
					}
					else
					{
						ilgenerator.Emit(OpCodes.Nop);
					}
				}
			}
			ilgenerator.Emit(OpCodes.Ret);
			TableSet<T>.resetAction = (Action<T>)dynamicMethod.CreateDelegate(typeof(Action<T>));
		}

		/// <summary>
		/// Calls Clear on each field whose type implements ES.ITable; other fields, EIDRange
		/// included, keep their values.
		/// </summary>
		public static void InitClearAction()
		{
			if (TableSet<T>.clearAction != null)
			{
				return;
			}
			DynamicMethod dynamicMethod = new DynamicMethod("DoClear" + typeof(T), null, new Type[]
			{
				typeof(T)
			}, Assembly.GetExecutingAssembly().ManifestModule, true);
			ILGenerator ilgenerator = dynamicMethod.GetILGenerator();
			foreach (FieldInfo fieldInfo in (from fld in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public)
			orderby fld.Name
			select fld).ToArray<FieldInfo>())
			{
				if (fieldInfo.FieldType.GetInterface("ES.ITable") != null)
				{
					ilgenerator.Emit(OpCodes.Ldarg_0);
					ilgenerator.Emit(OpCodes.Ldfld, fieldInfo);
					ilgenerator.Emit(OpCodes.Callvirt, fieldInfo.FieldType.GetMethod("Clear", Type.EmptyTypes));
				}
			}
			ilgenerator.Emit(OpCodes.Ret);
			TableSet<T>.clearAction = (Action<T>)dynamicMethod.CreateDelegate(typeof(Action<T>));
		}

		/// <summary>
		/// Copies from the second argument into the first. Table fields use their own Copy, and
		/// value-type and string fields are assigned. Any other reference field is only reported on
		/// the console and left as it was.
		/// </summary>
		public static void InitCopyAction()
		{
			if (TableSet<T>.copyAction != null)
			{
				return;
			}
			DynamicMethod dynamicMethod = new DynamicMethod("DoCopy" + typeof(T), null, new Type[]
			{
				typeof(T),
				typeof(T)
			}, Assembly.GetExecutingAssembly().ManifestModule, true);
			ILGenerator ilgenerator = dynamicMethod.GetILGenerator();
			foreach (FieldInfo fieldInfo in (from fld in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public)
			orderby fld.Name
			select fld).ToArray<FieldInfo>())
			{
				if (fieldInfo.FieldType.GetInterface("ES.ITable") != null)
				{
					ilgenerator.Emit(OpCodes.Ldarg_0);
					ilgenerator.Emit(OpCodes.Ldfld, fieldInfo);
					ilgenerator.Emit(OpCodes.Ldarg_1);
					ilgenerator.Emit(OpCodes.Ldfld, fieldInfo);
					ilgenerator.Emit(OpCodes.Callvirt, fieldInfo.FieldType.GetMethod("Copy", new Type[]
					{
						fieldInfo.FieldType
					}));
				}
				else if (fieldInfo.FieldType.IsValueType || fieldInfo.FieldType == typeof(string))
				{
					ilgenerator.Emit(OpCodes.Ldarg_0);
					ilgenerator.Emit(OpCodes.Ldarg_1);
					ilgenerator.Emit(OpCodes.Ldfld, fieldInfo);
					ilgenerator.Emit(OpCodes.Stfld, fieldInfo);
				}
				else
				{
					Console.WriteLine("not copy " + fieldInfo.FieldType.FullName + " " + fieldInfo.Name);
				}
			}
			ilgenerator.Emit(OpCodes.Ret);
			TableSet<T>.copyAction = (Action<T, T>)dynamicMethod.CreateDelegate(typeof(Action<T, T>));
		}

		/// <summary>
		/// Merges the second argument into the first. Table fields use their own Merge; fields that
		/// are neither tables nor EIDRange are untouched.
		/// </summary>
		public static void InitMergeAction()
		{
			if (TableSet<T>.mergeAction != null)
			{
				return;
			}
			DynamicMethod dynamicMethod = new DynamicMethod("DoMerge" + typeof(T), null, new Type[]
			{
				typeof(T),
				typeof(T)
			}, Assembly.GetExecutingAssembly().ManifestModule, true);
			ILGenerator ilgenerator = dynamicMethod.GetILGenerator();
			foreach (FieldInfo fieldInfo in (from fld in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public)
			orderby fld.Name
			select fld).ToArray<FieldInfo>())
			{
				// Ble skips the assignment unless this nextID is greater than the source's. With
				// 50 here and 30 in the source, the source range is copied in; with 30 here and 50
				// there, this one stays.
				if (fieldInfo.FieldType == typeof(EIDRange))
				{
					FieldInfo field = typeof(EIDRange).GetField("nextID");
					Label label = ilgenerator.DefineLabel();
					ilgenerator.Emit(OpCodes.Ldarg_0);
					ilgenerator.Emit(OpCodes.Ldfld, fieldInfo);
					ilgenerator.Emit(OpCodes.Ldfld, field);
					ilgenerator.Emit(OpCodes.Ldarg_1);
					ilgenerator.Emit(OpCodes.Ldfld, fieldInfo);
					ilgenerator.Emit(OpCodes.Ldfld, field);
					ilgenerator.Emit(OpCodes.Ble, label);
					ilgenerator.Emit(OpCodes.Ldarg_0);
					ilgenerator.Emit(OpCodes.Ldarg_1);
					ilgenerator.Emit(OpCodes.Ldfld, fieldInfo);
					ilgenerator.Emit(OpCodes.Stfld, fieldInfo);
					ilgenerator.MarkLabel(label);
				}
				else if (fieldInfo.FieldType.GetInterface("ES.ITable") != null)
				{
					ilgenerator.Emit(OpCodes.Ldarg_0);
					ilgenerator.Emit(OpCodes.Ldfld, fieldInfo);
					ilgenerator.Emit(OpCodes.Ldarg_1);
					ilgenerator.Emit(OpCodes.Ldfld, fieldInfo);
					ilgenerator.Emit(OpCodes.Callvirt, fieldInfo.FieldType.GetMethod("Merge", new Type[]
					{
						fieldInfo.FieldType
					}));
				}
			}
			ilgenerator.Emit(OpCodes.Ret);
			TableSet<T>.mergeAction = (Action<T, T>)dynamicMethod.CreateDelegate(typeof(Action<T, T>));
		}

		/// <summary>
		/// this_ must be set before Reset, since the reset delegate receives it; it is null if the
		/// object is not a T. Because Reset runs here, a reset action must exist before the first
		/// instance is built.
		/// </summary>
		public TableSet()
		{
			this.this_ = (this as T);
			this.Version = 1;
			this.Reset();
		}

		/// <summary>
		/// Uses the InitClearAction delegate if it is set, or else binds DoClearTableSet from the
		/// generated assembly when that type loads. If neither exists, the delegate is still null
		/// at the call. Reset, Copy and Merge use the same lookup.
		/// </summary>
		public void Clear()
		{
			if (TableSet<T>.clearAction == null && Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly") != null)
			{
				MethodInfo method = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoClearTableSet", new Type[]
				{
					typeof(T)
				});
				if (method == null)
				{
					throw new Exception("Cannot find reset action");
				}
				TableSet<T>.clearAction = (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), method);
			}
			TableSet<T>.clearAction(this.this_);
		}

		public void Reset()
		{
			if (TableSet<T>.resetAction == null && Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly") != null)
			{
				MethodInfo method = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoResetTableSet", new Type[]
				{
					typeof(T)
				});
				if (method == null)
				{
					throw new Exception("Cannot find reset action");
				}
				TableSet<T>.resetAction = (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), method);
			}
			TableSet<T>.resetAction(this.this_);
		}

		/// <summary>
		/// t2 is the source; this set also takes t2's Version.
		/// </summary>
		public void Copy(TableSet<T> t2)
		{
			if (TableSet<T>.copyAction == null && Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly") != null)
			{
				MethodInfo method = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoCopyTableSet", new Type[]
				{
					typeof(T),
					typeof(T)
				});
				if (method == null)
				{
					throw new Exception("Cannot find reset action");
				}
				TableSet<T>.copyAction = (Action<T, T>)Delegate.CreateDelegate(typeof(Action<T, T>), method);
			}
			TableSet<T>.copyAction(this.this_, t2.this_);
			this.Version = t2.Version;
		}

		/// <summary>
		/// Merges t2 into this set; Version is not changed.
		/// </summary>
		public void Merge(TableSet<T> t2)
		{
			if (TableSet<T>.mergeAction == null && Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly") != null)
			{
				MethodInfo method = Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").GetMethod("DoMergeTableSet", new Type[]
				{
					typeof(T),
					typeof(T)
				});
				if (method == null)
				{
					throw new Exception("Cannot find merge action");
				}
				TableSet<T>.mergeAction = (Action<T, T>)Delegate.CreateDelegate(typeof(Action<T, T>), method);
			}
			TableSet<T>.mergeAction(this.this_, t2.this_);
		}

		/// <summary>
		/// Yields each public ITable field, sorted by the field's type name rather than by its own
		/// name.
		/// </summary>
		public void ForTableFields(Action<FieldInfo> f)
		{
			foreach (FieldInfo field in (from fld in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public)
			where typeof(ITable).IsAssignableFrom(fld.FieldType)
			orderby fld.FieldType.Name
			select fld).ToArray<FieldInfo>())
			{
				f(field);
			}
		}

		/// <summary>
		/// Writes {, then one name:value, line per table and per EIDRange field, then }. Every
		/// entry ends with a comma, and UnpackJSON depends on this line layout; for example, a
		/// range Ids with nextID 7 gives the line Ids:7,.
		/// </summary>
		internal string JSON(Func<ITable, string> t, Func<EIDRange, string> r)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{{\n", new object[0]);
			this.ForTableFields(delegate(FieldInfo field)
			{
				sb.AppendFormat("{0}:{1},\n", field.Name, t((ITable)field.GetValue(this)));
			});
			this.ForEIDRangeFields(delegate(FieldInfo field)
			{
				sb.AppendFormat("{0}:{1},\n", field.Name, r((EIDRange)field.GetValue(this)));
			});
			sb.AppendFormat("}}", new object[0]);
			return sb.ToString();
		}

		public string PackJSON()
		{
			TableSet<T>.SetLocale();
			// Accepts every key.
			return this.PackJSON((ulong k) => true);
		}

		public string PackJSON(Predicate<ulong> filter)
		{
			TableSet<T>.SetLocale();
			return this.JSON((ITable t) => t.PackJSON(filter), (EIDRange r) => r.nextID.ToString());
		}

		public string PackDescJSON()
		{
			TableSet<T>.SetLocale();
			// Ranges are written as {}, so this output holds no nextID values.
			return this.JSON((ITable t) => t.PackDescJSON(), (EIDRange r) => "{}");
		}

		/// <summary>
		/// Skips the first and last lines, which hold the braces, and splits each entry on ':'. A
		/// value starting with [ is a table, and that table's UnpackJSON reads on from lineIndex
		/// and returns how many lines it used. Any other value is a range: Ids:7, yields 7 once the
		/// trailing comma is cut. An unknown name throws.
		/// </summary>
		public void UnpackJSON(string[] lines)
		{
			TableSet<T>.SetLocale();
			int lineIndex = 1;
			while (lineIndex < lines.Length - 1)
			{
				string[] parts = lines[lineIndex++].Split(new char[]
				{
					':'
				});
				if (parts[1][0] == '[')
				{
					FieldInfo field = typeof(T).GetField(parts[0]);
					if (field == null)
					{
						throw new Exception("table " + parts[0] + " does not exist in tableset " + typeof(T).Name);
					}
					lineIndex += ((ITable)field.GetValue(this)).UnpackJSON(lines, lineIndex);
				}
				else
				{
					FieldInfo field2 = typeof(T).GetField(parts[0]);
					if (field2 == null)
					{
						throw new Exception("range " + parts[0] + " does not exist in tableset " + typeof(T).Name);
					}
					EIDRange range = (EIDRange)field2.GetValue(this);
					range.UnpackJSON(parts[1].Substring(0, parts[1].Length - 1));
					// If EIDRange is a value type, GetValue returned a boxed copy, so the parsed
					// range is written back into the field.
					field2.SetValue(this, range);
				}
			}
		}

		public void ForEIDRanges(Action<EIDRange> f)
		{
			this.ForEIDRangeFields(delegate(FieldInfo field)
			{
				f((EIDRange)field.GetValue(this));
			});
		}

		public void ForEIDRangeFields(Action<FieldInfo> f)
		{
			// All matching fields share one type name, so the sort keeps the order GetFields
			// returns.
			foreach (FieldInfo field in (from fld in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public)
			where fld.FieldType == typeof(EIDRange)
			orderby fld.FieldType.Name
			select fld).ToArray<FieldInfo>())
			{
				f(field);
			}
		}

		/// <summary>
		/// The message lines are table name, column, an ID parsed as a ulong, and the value.
		/// Version rises only after the table has taken the update.
		/// </summary>
		public string ApplyEditorUpdate(string msg)
		{
			TableSet<T>.SetLocale();
			string[] lines = msg.Split(new char[]
			{
				'\n'
			});
			FieldInfo field = typeof(T).GetField(lines[0]);
			ulong eid = ulong.Parse(lines[2]);
			((ITable)field.GetValue(this)).ApplyEditorUpdate(lines[1], eid, lines[3]);
			this.Version++;
			return "";
		}

		/// <summary>
		/// The message lines are table name and new ID, followed by column and value pairs. An odd
		/// number of trailing lines makes lines[i + 1] go out of range partway through, after the
		/// add has already happened.
		/// </summary>
		public string ApplyEditorAdd(string msg)
		{
			TableSet<T>.SetLocale();
			string[] lines = msg.Split(new char[]
			{
				'\n'
			});
			FieldInfo field = typeof(T).GetField(lines[0]);
			ulong eid = ulong.Parse(lines[1]);
			ITable table = (ITable)field.GetValue(this);
			table.ApplyEditorAdd(eid);
			for (int i = 2; i < lines.Length; i += 2)
			{
				table.ApplyEditorUpdate(lines[i], eid, lines[i + 1]);
			}
			this.Version++;
			return "";
		}

		/// <summary>
		/// The message lines are table name and an ID that must parse as a ulong.
		/// </summary>
		public string ApplyEditorDelete(string msg)
		{
			TableSet<T>.SetLocale();
			string[] lines = msg.Split(new char[]
			{
				'\n'
			});
			FieldInfo field = typeof(T).GetField(lines[0]);
			ulong eid = ulong.Parse(lines[1]);
			((ITable)field.GetValue(this)).ApplyEditorDelete(eid);
			this.Version++;
			return "";
		}

		/// <summary>
		/// Sets both cultures of the calling thread to en-US and leaves them set, so JSON and
		/// editor numbers format and parse the same on any machine.
		/// </summary>
		internal static void SetLocale()
		{
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
		}

		/// <summary>
		/// Reuses a pooled deleter reset to t, or else creates one; the list and the pool are
		/// created together. Each deleter handed out joins the pending list that Commit runs.
		/// </summary>
		public DeferredDeleter GetDeferredDeleter(ITable t)
		{
			DeferredDeleter deferredDeleter;
			if (this.deferredDeletersPool != null && this.deferredDeletersPool.Count > 0)
			{
				deferredDeleter = this.deferredDeletersPool.Pop();
				deferredDeleter.Reset(t);
			}
			else
			{
				if (this.deferredDeleters == null)
				{
					this.deferredDeleters = new List<DeferredDeleter>();
					this.deferredDeletersPool = new Stack<DeferredDeleter>();
				}
				deferredDeleter = new DeferredDeleter(t);
			}
			this.deferredDeleters.Add(deferredDeleter);
			return deferredDeleter;
		}

		/// <summary>
		/// Commits pending deleters in the order they were handed out, returns each to the pool,
		/// and then empties the list.
		/// </summary>
		public void Commit()
		{
			if (this.deferredDeleters == null || this.deferredDeleters.Count == 0)
			{
				return;
			}
			int count = this.deferredDeleters.Count;
			for (int i = 0; i < count; i++)
			{
				this.deferredDeleters[i].Commit();
				this.deferredDeletersPool.Push(this.deferredDeleters[i]);
			}
			this.deferredDeleters.Clear();
		}

		/// <summary>
		/// Deleters handed out since the last Commit.
		/// </summary>
		private List<DeferredDeleter> deferredDeleters;

		/// <summary>
		/// Committed deleters waiting to be reused.
		/// </summary>
		private Stack<DeferredDeleter> deferredDeletersPool;

		private static Action<T> resetAction;

		private static Action<T> clearAction;

		private static Action<T, T> copyAction;

		private static Action<T, T> mergeAction;

		/// <summary>
		/// This instance typed as T, the argument passed to the static delegates.
		/// </summary>
		private T this_;
	}
}
