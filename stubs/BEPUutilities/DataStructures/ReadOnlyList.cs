// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.
using System.Collections;
using System.Collections.Generic;

namespace BEPUutilities.DataStructures {
	/// <summary>Read-only view of a list; it sees later changes to the list.</summary>
	public struct ReadOnlyList<T> : IEnumerable<T> {
		readonly IList<T> list;

		public ReadOnlyList(IList<T> list) {
			this.list = list;
		}

		public IEnumerator<T> GetEnumerator() {
			return list == null ? ((IEnumerable<T>)System.Array.Empty<T>()).GetEnumerator() : list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
