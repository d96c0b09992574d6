/*
 * Measures how much each table of a TableSet adds to the bit size of a diff between two history
 * snapshots, both before and after RLE0 compression. CalcCompressedTablesSizes diffs the full
 * snapshots once. Then, for each table, it sets that table's Count to zero in both snapshots,
 * diffs again and subtracts. JSON reports the results of the last successful run. The caller's
 * packer and compression buffers are reused for every diff.
 */
using System.Text;
using System.Reflection;
using System.Linq;

namespace Common.Game {
	public class TableCompressionChecker<T> where T : ES.TableSet<T>, new() {
		System.Reflection.FieldInfo[] tableFields;

		int from, to;
		struct TableStats {
			public int count;
			public int packed, compressed;
		}
		TableStats[] tables;
		TableStats total;
		Compressor.RLE0 compressor;
		ES.TablePacker tablePacker;
		byte[] packerBuffer, compressionBuffer;

		public TableCompressionChecker(Compressor.RLE0 compressor, ES.TablePacker tablePacker, byte[] packerBuffer, byte[] compressionBuffer) {
			this.compressor = compressor;
			this.tablePacker = tablePacker;
			this.packerBuffer = packerBuffer;
			this.compressionBuffer = compressionBuffer;

			tableFields = ES.TableSetPackerFunctions<T>.GetTableFields().ToArray();
			tables = new TableStats[tableFields.Length];
		}

		/// <summary>
		/// Any exception yields -1 for both sizes instead of propagating, which also keeps the
		/// Count restore in the caller reachable.
		/// </summary>
		TableStats CalcSize(T ts1, T ts2) {
			try {
				BitPacker packerBitPacker = new BitPacker(packerBuffer);
				ES.TableSetPacker.Diff<T>(tablePacker, ts1, ts2, packerBitPacker);
				
				BitPacker compressionBitPacker = new BitPacker(compressionBuffer);
				compressor.Compress(packerBuffer, packerBitPacker.Length, compressionBitPacker);

				return new TableStats {
					packed = packerBitPacker.BitLength,
					compressed = compressionBitPacker.BitLength
				};
			}
			catch {
				return new TableStats {
					packed = -1,
					compressed = -1
				};
			}
		}

		/// <summary>
		/// Returns false and leaves the stored results unchanged when either snapshot is missing
		/// from history.
		/// </summary>
		public bool CalcCompressedTablesSizes(HistoryTableSet<T> history, int from, int to) {
			var ts1 = history.Get(from);
			if (ts1 == null) {
				return false;
			}
			var ts2 = history.Get(to);
			if (ts2 == null) {
				return false;
			}
			this.from = from;
			this.to = to;

			total = CalcSize(ts1, ts2);
			
			for (int i = 0; i < tableFields.Length; i++) {
				var tf = tableFields[i];
				var a = ((ES.ITable)tf.GetValue(ts1));
				var b = ((ES.ITable)tf.GetValue(ts2));
				var tmpCount1 = a.Count;
				var tmpCount2 = b.Count;
				// Emptying the table in both snapshots removes its share of the diff; for example,
				// a total of 5000 packed bits that drops to 3800 with the table empty gives it
				// 1200.
				a.Count = 0;
				b.Count = 0;
				tables[i] = CalcSize(ts1, ts2);
				tables[i].packed = total.packed - tables[i].packed;
				tables[i].compressed = total.compressed - tables[i].compressed;
				// The count comes from the to snapshot.
				tables[i].count = tmpCount2;
				// The counts are put back because the snapshots belong to history and are used
				// elsewhere.
				a.Count = tmpCount1;
				b.Count = tmpCount2;
			}

			return true;
		}

		public string JSON() {
			StringBuilder sb = new StringBuilder();
			sb.Append("{\n");
			sb.Append("\tfrom:" + from + ",\n");
			sb.Append("\tto:" + to + ",\n");
			sb.Append("\ttables:{\n");
			for (int i = 0; i < tableFields.Length; i++) {
				sb.Append("\t\t" + tableFields[i].Name + ":{" +
					"count:" + tables[i].count + "," +
					"packed:" + tables[i].packed + "," +
					"compressed:" + tables[i].compressed +
					"},\n");
			}
			sb.Append("\t}\t");
			sb.Append("}");
			return sb.ToString();
		}
	}
}
