/*
 * Builds a table of processor actions indexed by name, by scanning the public methods of the given
 * static types and objects for ProcessorMaker attributes. Each match whose name's condition flags
 * overlap activeFlags is invoked once with the query executor. The Action<S> it returns is stored
 * in that name's integer slot. List then reports every slot with its flags and bound method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

using ES;

namespace Common.Game {
	/// <summary>
	/// Searches and Stores processors.
	/// </summary>
	/// <typeparam name="S">The state type needed by the processors</typeparam>
	public class Processors<S> {

		public Action<S>[] actions;

		public Processors(Type[] staticClasses, object[] processorObjects, QueryExecutor queryExecutor, ProcessorFlags activeFlags) {
			// Sized to the largest ProcessorName value plus one, so each name indexes directly;
			// slots with no processor stay null.
			this.actions = new Action<S>[((ProcessorName[])Enum.GetValues(typeof(ProcessorName))).Cast<int>().Max() + 1];

			foreach (var staticType in staticClasses) {
				foreach (var method in staticType.GetMethods()) {
					SetAction(actions, null, method, queryExecutor, activeFlags);
				}
			}
			// Instance processors are scanned after static ones; a duplicate name across both
			// throws.
			foreach (var tick in processorObjects) {
				foreach (var method in tick.GetType().GetMethods()) {
					SetAction(actions, tick, method, queryExecutor, activeFlags);
				}
			}
		}
		
		private static void SetAction(Action<S>[] actions, object o, MethodInfo method, QueryExecutor queryExecutor, ProcessorFlags activeFlags) {
			var fmkAttribute = (ProcessorMakerAttribute)method.GetCustomAttributes(typeof(ProcessorMakerAttribute), true).FirstOrDefault();
			if (fmkAttribute == null) {
				return;
			}
			
			if ((GetProcessorFlags(fmkAttribute.Name) & activeFlags) == ProcessorFlags.None) {
				return;
			}

			if (actions[(int)fmkAttribute.Name] != null) {
				throw new Exception("Multiple processors for " + fmkAttribute.Name);
			}

			// A maker must take a single QueryExecutor and return Action<S>, or Invoke or the cast
			// throws; o is null for static methods.
			var action = (Action<S>)method.Invoke(o, new object[] { queryExecutor });
			actions[(int)fmkAttribute.Name] = action;
		}

		/// <summary>
		/// Every ProcessorName member must carry a ProcessorCondition attribute, or the [0] lookup
		/// throws.
		/// </summary>
		static ProcessorFlags GetProcessorFlags(ProcessorName p) {
			return ((ProcessorConditionAttribute)typeof(ProcessorName).GetMember(p.ToString())[0]
				.GetCustomAttributes(typeof(ProcessorConditionAttribute), false)[0]).Flags;
		}

		public string List() {
			var sb = new StringBuilder();
			sb.Append("[");
			for (int i = 0; i < actions.Length; i++) {
				// Every index is cast to a name, so a gap in ProcessorName values gives a numeric
				// name whose GetMember result is empty, and the flags lookup throws.
				var name = (ProcessorName)i;
				string action = "";
				if (actions[i] != null) {
					action = actions[i].Method.Name;
				}
                sb.Append("{name:'" + name + "',flags:'" + GetProcessorFlags(name) + "',action:'" + action + "'},\n");
            }
			sb.Append("]\n");
			return sb.ToString();
		}
	}
}
