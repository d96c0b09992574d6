/*
 * Attributes read by reflection in Processors: condition flags on each ProcessorName member, and
 * the name that a processor maker method supplies.
 */
using System;

namespace Common.Game {
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public class ProcessorConditionAttribute : Attribute {
		public ProcessorFlags Flags { get; private set; }

		public ProcessorConditionAttribute(ProcessorFlags flags) {
			Flags = flags;
		}
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public class ProcessorMakerAttribute : Attribute {
		public ProcessorName Name { get; private set; }

		public ProcessorMakerAttribute(ProcessorName name) {
			Name = name;
		}
	}
}
