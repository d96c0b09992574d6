/*
 * Keeps a fixed ring of table set snapshots, each stored at version & MaxHistoryMask. Get and
 * Exists succeed only when that slot still holds exactly the requested version. PackDiff writes
 * the change between two stored versions, and ApplyDiff rebuilds a set from a stored base plus
 * such a diff. A base version of 1 or less is diffed against an empty set, so sender and receiver
 * must agree on which base was used.
 */
using System;
using ES;
using Common.Debug;

namespace Common.Game
{
	public class HistoryTableSet<T> where T : TableSet<T>, new()
	{
		public HistoryTableSet(int maxHistoryCount, ILogger log, TablePacker tablePacker)
		{
			// The count must be a power of two, at least 2, so that masking works as a modulo. For
			// example, 64 gives mask 63, while 48 and 1 are rejected.
			if (maxHistoryCount < 2 || (maxHistoryCount & (maxHistoryCount - 1)) != 0)
				throw new Exception("HistoryTableSet maxHistoryCount: " + maxHistoryCount + " is not power of two!");

			this.MaxHistoryCount = maxHistoryCount;
			this.MaxHistoryMask = maxHistoryCount - 1;
			this.log = log;
			this.tablePacker = tablePacker;

			history = new T[MaxHistoryCount];
			emptyTS = new T();
			for (int i = 0; i < MaxHistoryCount; ++i)
				history[i] = new T();
		}

		public int MaxHistoryCount { get; private set; }
		public int MaxHistoryMask { get; private set; }

		/// <summary>
		/// Clears every record and marks its version as invalid
		/// </summary>
		public void Clear()
		{
			for (int i = 0; i < MaxHistoryCount; ++i)
			{
				history[i].Clear();
				// -1 makes Get and Exists miss for every non-negative version until a record is
				// pushed.
				history[i].Version = -1;
			}
		}

		public T Get(int version)
		{
			// With 64 slots, version 70 maps to slot 6. If slot 6 still holds version 6, this
			// returns null.
			var t = history[version & MaxHistoryMask];
			if (t != null && t.Version == version)
				return t;
			else
				return null;
		}

		public bool Exists(int version)
		{
			var t = history[version & MaxHistoryMask];
			return t != null && t.Version == version;
		}

		/// <summary>
		/// The history table is overtaken
		/// </summary>
		public void PushRecordByRef(T record)
		{
			// The caller's instance itself becomes the slot, so later changes to it show up in the
			// history. The instance it displaces is dropped.
			history[record.Version & MaxHistoryMask] = record;
		}

		/// <summary>
		/// The pushed record is copied into the oldest record in the history
		/// </summary>
		public void PushRecordCopy(T record)
		{
			// A slot already at this version is left alone. Otherwise the older version in the
			// slot is overwritten in place.
			var historyRecord = history[record.Version & MaxHistoryMask];

			if (historyRecord.Version == record.Version)
				return;

			historyRecord.Copy(record);
			historyRecord.Version = record.Version;
		}

		public void PackDiff(int from, int to, BitPacker packer)
		{
			T toRecord = history[to & MaxHistoryMask];
			if (toRecord.Version != to)
				throw new Exception("HistoryTableSet[" + typeof(T).Name + "]: PackDiff to version not found: " + to);

			// Versions of 1 or less have no stored base, so the full set is packed as a diff from
			// empty.
			if (from <= 1)
			{
				TableSetPacker.Diff(tablePacker, emptyTS, toRecord, packer);
				return;
			}

			T fromRecord = history[from & MaxHistoryMask];
			if (fromRecord.Version != from)
				throw new Exception("HistoryTableSet[" + typeof(T).Name + "]: PackDiff from version not found: " + from);

			TableSetPacker.Diff(tablePacker, fromRecord, toRecord, packer);
		}

		/// <summary>
		/// Returns false and logs when the base version has already been overwritten, leaving
		/// outTables unchanged. The caller then needs a diff from another base.
		/// </summary>
		public bool ApplyDiff(int from, BitPacker packer, T outTables)
		{
			if (from <= 1)
			{
				TableSetPacker.Apply(tablePacker, emptyTS, outTables, packer);
				return true;
			}

			T fromRecord = history[from & MaxHistoryMask];
			if (fromRecord.Version != from)
			{
				log.Log(LogTag.NETWORK, "HistoryTableSet[" + typeof(T).Name + "]: ApplyDiff version not found: " + from);
				return false;
			}

			TableSetPacker.Apply(tablePacker, fromRecord, outTables, packer);
			return true;
		}

		private T[] history;
		private T emptyTS;
		private ILogger log;
		private TablePacker tablePacker;
	}
}
