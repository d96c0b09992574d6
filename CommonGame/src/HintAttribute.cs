using System;

namespace Common.Game {

	/// <summary>
	/// Tells the editor how to read a field's value, for example "seconds".
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public class HintAttribute : Attribute {
		public string hint;

		public HintAttribute(string hint) {
			this.hint = hint;
		}
	}

}
