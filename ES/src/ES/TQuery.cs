/*
 * Builds chained join queries over component tables and runs them. Query.Join fixes the first
 * state type, and Components picks one to five tables from it, some with a per-row filter. A
 * further Join or JoinTo1 adds another entity set, linked either by a ulong key read from a
 * component or by entity ID. Prepare binds a finished chain to a QueryExecutor and creates
 * enumerators that later calls reuse. Exec reads the tables from the state objects it is given,
 * gathers matching rows into buffers rented from the executor, and calls a callback with refs into
 * the tables' data arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ES {
	public partial class Query {
		/// <summary>
		/// Starts a chain; the returned builder only carries TS1, the type from which every later
		/// table selector of the first set reads its table.
		/// </summary>
		public Entity1JoinTo0By0<TS1> Join<TS1>()  where TS1 : new() { return new Entity1JoinTo0By0<TS1>(); }
	public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
		 
		/// <summary>
		/// Each Components overload only stores its selectors and filters together with this
		/// builder, and no table is read until Exec runs. The overloads differ in how many tables
		/// they take and which tables get a filter on the component alone or on the component and
		/// an int.
		/// </summary>
		public E1Components1c<E1C1> Components<E1C1>(Func<TS1, Table<E1C1>> table1)  where E1C1 : IComponent, new() { return new E1Components1c<E1C1>(this, table1); }
		public E1Components1f<E1C1> Components<E1C1>(Func<TS1, Table<E1C1>> table1, Func<E1C1, bool> filter1)  where E1C1 : IComponent, new() { return new E1Components1f<E1C1>(this, table1, filter1); }
		public E1Components1t<E1C1> Components<E1C1>(Func<TS1, Table<E1C1>> table1, Func<E1C1, int, bool> filter1)  where E1C1 : IComponent, new() { return new E1Components1t<E1C1>(this, table1, filter1); }
		public E1Components2cc<E1C1,E1C2> Components<E1C1,E1C2>(Func<TS1, Table<E1C1>> table1, Func<TS1, Table<E1C2>> table2)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() { return new E1Components2cc<E1C1,E1C2>(this, table1, table2); }
		public E1Components2cf<E1C1,E1C2> Components<E1C1,E1C2>(Func<TS1, Table<E1C1>> table1, Func<TS1, Table<E1C2>> table2, Func<E1C2, bool> filter2)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() { return new E1Components2cf<E1C1,E1C2>(this, table1, table2, filter2); }
		public E1Components2fc<E1C1,E1C2> Components<E1C1,E1C2>(Func<TS1, Table<E1C1>> table1, Func<E1C1, bool> filter1, Func<TS1, Table<E1C2>> table2)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() { return new E1Components2fc<E1C1,E1C2>(this, table1, filter1, table2); }
		public E1Components2ff<E1C1,E1C2> Components<E1C1,E1C2>(Func<TS1, Table<E1C1>> table1, Func<E1C1, bool> filter1, Func<TS1, Table<E1C2>> table2, Func<E1C2, bool> filter2)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() { return new E1Components2ff<E1C1,E1C2>(this, table1, filter1, table2, filter2); }
		public E1Components3fcc<E1C1,E1C2,E1C3> Components<E1C1,E1C2,E1C3>(Func<TS1, Table<E1C1>> table1, Func<E1C1, bool> filter1, Func<TS1, Table<E1C2>> table2, Func<TS1, Table<E1C3>> table3)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() { return new E1Components3fcc<E1C1,E1C2,E1C3>(this, table1, filter1, table2, table3); }
		public E1Components4fccc<E1C1,E1C2,E1C3,E1C4> Components<E1C1,E1C2,E1C3,E1C4>(Func<TS1, Table<E1C1>> table1, Func<E1C1, bool> filter1, Func<TS1, Table<E1C2>> table2, Func<TS1, Table<E1C3>> table3, Func<TS1, Table<E1C4>> table4)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() where E1C4 : IComponent, new() { return new E1Components4fccc<E1C1,E1C2,E1C3,E1C4>(this, table1, filter1, table2, table3, table4); }
		public E1Components3ccc<E1C1,E1C2,E1C3> Components<E1C1,E1C2,E1C3>(Func<TS1, Table<E1C1>> table1, Func<TS1, Table<E1C2>> table2, Func<TS1, Table<E1C3>> table3)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() { return new E1Components3ccc<E1C1,E1C2,E1C3>(this, table1, table2, table3); }
		public E1Components5fcccc<E1C1,E1C2,E1C3,E1C4,E1C5> Components<E1C1,E1C2,E1C3,E1C4,E1C5>(Func<TS1, Table<E1C1>> table1, Func<E1C1, bool> filter1, Func<TS1, Table<E1C2>> table2, Func<TS1, Table<E1C3>> table3, Func<TS1, Table<E1C4>> table4, Func<TS1, Table<E1C5>> table5)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() where E1C4 : IComponent, new() where E1C5 : IComponent, new() { return new E1Components5fcccc<E1C1,E1C2,E1C3,E1C4,E1C5>(this, table1, filter1, table2, table3, table4, table5); }
		public E1Components2tc<E1C1,E1C2> Components<E1C1,E1C2>(Func<TS1, Table<E1C1>> table1, Func<E1C1, int, bool> filter1, Func<TS1, Table<E1C2>> table2)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() { return new E1Components2tc<E1C1,E1C2>(this, table1, filter1, table2); }
		public E1Components5ccccc<E1C1,E1C2,E1C3,E1C4,E1C5> Components<E1C1,E1C2,E1C3,E1C4,E1C5>(Func<TS1, Table<E1C1>> table1, Func<TS1, Table<E1C2>> table2, Func<TS1, Table<E1C3>> table3, Func<TS1, Table<E1C4>> table4, Func<TS1, Table<E1C5>> table5)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() where E1C4 : IComponent, new() where E1C5 : IComponent, new() { return new E1Components5ccccc<E1C1,E1C2,E1C3,E1C4,E1C5>(this, table1, table2, table3, table4, table5); }
		public E1Components3tcc<E1C1,E1C2,E1C3> Components<E1C1,E1C2,E1C3>(Func<TS1, Table<E1C1>> table1, Func<E1C1, int, bool> filter1, Func<TS1, Table<E1C2>> table2, Func<TS1, Table<E1C3>> table3)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() { return new E1Components3tcc<E1C1,E1C2,E1C3>(this, table1, filter1, table2, table3); }
		public E1Components4cccc<E1C1,E1C2,E1C3,E1C4> Components<E1C1,E1C2,E1C3,E1C4>(Func<TS1, Table<E1C1>> table1, Func<TS1, Table<E1C2>> table2, Func<TS1, Table<E1C3>> table3, Func<TS1, Table<E1C4>> table4)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() where E1C4 : IComponent, new() { return new E1Components4cccc<E1C1,E1C2,E1C3,E1C4>(this, table1, table2, table3, table4); }
		public E1Components2ct<E1C1,E1C2> Components<E1C1,E1C2>(Func<TS1, Table<E1C1>> table1, Func<TS1, Table<E1C2>> table2, Func<E1C2, int, bool> filter2)  where E1C1 : IComponent, new() where E1C2 : IComponent, new() { return new E1Components2ct<E1C1,E1C2>(this, table1, table2, filter2); }
public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
	public Entity1JoinTo0By0<TS1> parent;
	/// <summary>
	/// Picks the component table out of a TS1 state object. It is called again on every Exec, so
	/// the ts1 passed to Exec decides which table is read.
	/// </summary>
	public Func<TS1, Table<E1C1>> table1;
	
	public E1Components1c(Entity1JoinTo0By0<TS1> parent, Func<TS1, Table<E1C1>> table1) {
		this.parent = parent;
		this.table1 = table1;
	}
	/// <summary>
	/// Each call makes a new Prepared with its own enumerators and ID arrays, which that Prepared
	/// reuses on every Exec.
	/// </summary>
	public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }
	
	/// <summary>
	/// Links a second entity set to this one. The key delegate reads a ulong from each first-set
	/// component, and Exec passes it to FillReferences and then joins the result against second-set
	/// IDs.
	/// </summary>
	public Entity2JoinTo1By1<TS2> Join<TS2>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key)  where TS2 : new() { return new Entity2JoinTo1By1<TS2>(this, joinTable, key); }
	/// <summary>
	/// Links a second entity set by entity ID instead of a component key.
	/// </summary>
	public Entity2JoinTo1ByID<TS2> Join<TS2>()  where TS2 : new() { return new Entity2JoinTo1ByID<TS2>(this); }
public partial class Prepared {
	public QueryExecutor queryExecutor;
	public E1Components1c<E1C1> e1c;
	
	/// <summary>
	/// Holds one enumerator per table of this entity set and is handed whole to GatherEntity; entry
	/// 0 is e1c1iter.
	/// </summary>
	IEnumerator<int>[] e1iter;
	/// <summary>
	/// Holds the ids array of each table, refreshed from the current table at the start of every
	/// Exec.
	/// </summary>
	ulong[][] tables1id;
	IndexEnumerator<E1C1> e1c1iter;
	
	/// <summary>
	/// Creates the enumerators once so that repeated Exec calls can reset and reuse them. The
	/// arrays are sized to this set's table count, which is one.
	/// </summary>
	public Prepared(QueryExecutor queryExecutor, E1Components1c<E1C1> e1c) {
		this.queryExecutor = queryExecutor;
		this.e1c = e1c;
		e1iter = new IEnumerator<int>[1];
		tables1id = new ulong[1][];
		e1c1iter = new IndexEnumerator<E1C1>();
		e1iter[0] = e1c1iter;
	}
	/// <summary>
	/// Calls f once per gathered row with the entity ID and a ref to its component, so writes in f
	/// land directly in the table. Exec overwrites the shared enumerator and ID-array fields each
	/// time it runs.
	/// </summary>
	public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f)  {
		Table<E1C1> e1c1 = e1c.table1(ts1);
		tables1id[0] = e1c1.ids;
		// The enumerator is reset on the current table and moved once before gathering. If that
		// first MoveNext fails, Exec returns before renting any buffer, and f is never called.
		e1c1iter.Reset(e1c1);
		if (!e1c1iter.MoveNext()) { return; }
		// These buffers are rented for this call only, and each must be handed back by the
		// matching Release call in the finally block.
		int[][] e1 = queryExecutor.GetIdxBufferList(1);
		ulong[] e1id = queryExecutor.GetIDBuffer();
		// A HandledException is rethrown unchanged, so an error already passed to HandleException
		// is not reported again. Any other exception goes to HandleException once and is then
		// wrapped in a HandledException.
		try {
			// GatherEntity returns the count l. The loop below relies on e1id[i] being an entity
			// ID and e1[0][i] being that entity's index into e1c1.data, for every i below l.
			int l = QueryExecutor.GatherEntity( e1id, e1, tables1id, e1iter);
			for (int i = 0; i < l; i++) {
				f(gs, e1id[i], ref e1c1.data[e1[0][i]]);
			}
		} catch( QueryExecutor.HandledException ) { throw;
		} catch( System.Exception e ) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
		finally {
			// These buffers are released in finally, so they go back even when f or GatherEntity
			// throws.
			queryExecutor.ReleaseIDBuffer(e1id);
			queryExecutor.ReleaseIdxBufferList(e1, 1);
		}
	}
	/// <summary>
	/// GS is caller state passed through unchanged. The component is passed by ref into the table's
	/// data array, so f can update it in place.
	/// </summary>
	public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1);
}
public partial class Entity2JoinTo1By1<TS2> where TS2 : new() {
	/// <summary>
	/// Gives access to the first set's table selector, which the two-set Exec calls with ts1.
	/// </summary>
	public E1Components1c<E1C1> e1c;
	public Func<TS1, Table<E1C1>> joinTable;
	/// <summary>
	/// Reads from each first-set component the ulong that is matched against second-set entity IDs.
	/// </summary>
	public Func<E1C1, ulong> key;
	
	public Entity2JoinTo1By1(E1Components1c<E1C1> e1c, Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) {
		this.e1c = e1c;
		this.joinTable = joinTable;
		this.key = key;
	}
	
	/// <summary>
	/// Follows the same builder pattern as the first set, but the selectors now read tables from
	/// TS2.
	/// </summary>
	public E2Components2cc<E2C1,E2C2> Components<E2C1,E2C2>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2)  where E2C1 : IComponent, new() where E2C2 : IComponent, new() { return new E2Components2cc<E2C1,E2C2>(this, table1, table2); }
	public E2Components3ccc<E2C1,E2C2,E2C3> Components<E2C1,E2C2,E2C3>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3)  where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() { return new E2Components3ccc<E2C1,E2C2,E2C3>(this, table1, table2, table3); }
	public E2Components4cccc<E2C1,E2C2,E2C3,E2C4> Components<E2C1,E2C2,E2C3,E2C4>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4)  where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() { return new E2Components4cccc<E2C1,E2C2,E2C3,E2C4>(this, table1, table2, table3, table4); }
	public E2Components5ccccc<E2C1,E2C2,E2C3,E2C4,E2C5> Components<E2C1,E2C2,E2C3,E2C4,E2C5>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4, Func<TS2, Table<E2C5>> table5)  where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() where E2C5 : IComponent, new() { return new E2Components5ccccc<E2C1,E2C2,E2C3,E2C4,E2C5>(this, table1, table2, table3, table4, table5); }
	public E2Components1c<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1)  where E2C1 : IComponent, new() { return new E2Components1c<E2C1>(this, table1); }
	public E2Components2fc<E2C1,E2C2> Components<E2C1,E2C2>(Func<TS2, Table<E2C1>> table1, Func<E2C1, bool> filter1, Func<TS2, Table<E2C2>> table2)  where E2C1 : IComponent, new() where E2C2 : IComponent, new() { return new E2Components2fc<E2C1,E2C2>(this, table1, filter1, table2); }
	public E2Components1f<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1, Func<E2C1, bool> filter1)  where E2C1 : IComponent, new() { return new E2Components1f<E2C1>(this, table1, filter1); }
public partial class E2Components2cc<E2C1,E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new() {
	public Entity2JoinTo1By1<TS2> parent;
	public Func<TS2, Table<E2C1>> table1;
	public Func<TS2, Table<E2C2>> table2;
	
	public E2Components2cc(Entity2JoinTo1By1<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2) {
		this.parent = parent;
		this.table1 = table1;
		this.table2 = table2;
	}
	public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }
	
	/// <summary>
	/// JoinTo1 links a third set by a key read from the first set's component, while Join uses this
	/// set's second table. The ByID overloads match by entity ID.
	/// </summary>
	public Entity3JoinTo1By1<TS3> JoinTo1<TS3>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key)  where TS3 : new() { return new Entity3JoinTo1By1<TS3>(this, joinTable, key); }
	public Entity3JoinTo2By2<TS3> Join<TS3>(Func<TS2, Table<E2C2>> joinTable, Func<E2C2, ulong> key)  where TS3 : new() { return new Entity3JoinTo2By2<TS3>(this, joinTable, key); }
	public Entity3JoinTo1ByID<TS3> JoinTo1<TS3>()  where TS3 : new() { return new Entity3JoinTo1ByID<TS3>(this); }
	public Entity3JoinTo2ByID<TS3> Join<TS3>()  where TS3 : new() { return new Entity3JoinTo2ByID<TS3>(this); }
public partial class Prepared {
	public QueryExecutor queryExecutor;
	public E2Components2cc<E2C1,E2C2> e2c;
	
	IEnumerator<int>[] e1iter;
	ulong[][] tables1id;
	IndexEnumerator<E1C1> e1c1iter;
	/// <summary>
	/// Has two entries, one per table of the second set, so GatherEntity walks both tables for the
	/// same entities.
	/// </summary>
	IEnumerator<int>[] e2iter;
	ulong[][] tables2id;
	IndexEnumerator<E2C1> e2c1iter;
	IndexEnumerator<E2C2> e2c2iter;
	
	/// <summary>
	/// Builds enumerators for both sets: one table for the first set and two for the second.
	/// </summary>
	public Prepared(QueryExecutor queryExecutor, E2Components2cc<E2C1,E2C2> e2c) {
		this.queryExecutor = queryExecutor;
		this.e2c = e2c;
		var e1c = e2c.parent.e1c;
		e1iter = new IEnumerator<int>[1];
		tables1id = new ulong[1][];
		e1c1iter = new IndexEnumerator<E1C1>();
		e1iter[0] = e1c1iter;
		e2iter = new IEnumerator<int>[2];
		tables2id = new ulong[2][];
		e2c1iter = new IndexEnumerator<E2C1>();
		e2iter[0] = e2c1iter;
		e2c2iter = new IndexEnumerator<E2C2>();
		e2iter[1] = e2c2iter;
	}
	/// <summary>
	/// Gathers the first set and the second set separately, joins them through the key, and calls f
	/// once per matched pair. Both sets' components are passed by ref.
	/// </summary>
	public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)  {
		Table<E1C1> e1c1 = e2c.parent.e1c.table1(ts1);
		tables1id[0] = e1c1.ids;
		e1c1iter.Reset(e1c1);
		// Each table's enumerator is reset and advanced once. If any of the three tables yields
		// nothing, Exec returns before renting buffers.
		if (!e1c1iter.MoveNext()) { return; }
		Table<E2C1> e2c1 = e2c.table1(ts2);
		tables2id[0] = e2c1.ids;
		e2c1iter.Reset(e2c1);
		if (!e2c1iter.MoveNext()) { return; }
		Table<E2C2> e2c2 = e2c.table2(ts2);
		tables2id[1] = e2c2.ids;
		e2c2iter.Reset(e2c2);
		if (!e2c2iter.MoveNext()) { return; }
		// The index buffer lists are sized to each set's table count: 1 for the first set and 2
		// for the second.
		int[][] e1 = queryExecutor.GetIdxBufferList(1);
		int[][] e2 = queryExecutor.GetIdxBufferList(2);
		ulong[] e1id = queryExecutor.GetIDBuffer();
		ulong[] e2id = queryExecutor.GetIDBuffer();
		try {
			int l1 = QueryExecutor.GatherEntity( e1id, e1, tables1id, e1iter);
			// The callback uses e2[0][k] and e2[1][k] as the rows of the same entity e2id[k] in
			// the second set's two tables.
			int l2 = QueryExecutor.GatherEntity( e2id, e2, tables2id, e2iter);
			if(l1 + l2 > 0) {
				ulong[] e3id = queryExecutor.GetIDBuffer();
				int[] el = queryExecutor.GetIdxBuffer();
				int[] er = queryExecutor.GetIdxBuffer();
				// These two-dimensional buffers are used only through column 0 here.
				int[,] el2 = queryExecutor.GetJoinIdxBuffer();
				int[,] er2 = queryExecutor.GetJoinIdxBuffer();
				try {
					// Column 0 of el2 is filled with 0 to l1-1, the positions of the gathered
					// first-set entities, before el2 is given to FillReferences.
					for(int i = 0; i < l1; i++) {
						el2[i,0] = i;
					}
					// Receives the first set's data, its row list e1[0] and the key delegate, and
					// writes into e3id and er2. The loop below reads er2[row,0] as a first-set
					// position.
					queryExecutor.FillReferences<E1C1>( e3id, l1, el2, er2, 0, e1c1.data, e1[0], e2c.parent.key, 1);
					
					// Join pairs the l1 entries of e3id with the l2 IDs in e2id and returns the
					// match count n. For each j below n, el[j] is a row of e3id and er[j] is a
					// second-set position.
					int n = QueryExecutor.Join ( e3id, l1, e2id, l2, el, er);
					for (int j = 0; j < n; j++) {
						int el_ = el[j];
						// er2 maps a row of e3id back to a first-set position. For example, with
						// el[j]=3 and er2[3,0]=1, f receives e1id[1] and the component at
						// e1[0][1].
						int er1 = er2[el_,0];
						int er_ = er[j];
						f(gs, e1id[er1], ref e1c1.data[e1[0][er1]], e2id[er_], ref e2c1.data[e2[0][er_]], ref e2c2.data[e2[1][er_]]);
					}
				} catch( QueryExecutor.HandledException ) { throw;
				} catch( System.Exception e ) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
				finally {
					// The join buffers are released here in the inner finally, before the outer
					// finally returns the gathered ID and index buffers.
					queryExecutor.ReleaseJoinIdxBuffer(er2);
					queryExecutor.ReleaseJoinIdxBuffer(el2);
					queryExecutor.ReleaseIdxBuffer(er);
					queryExecutor.ReleaseIdxBuffer(el);
					queryExecutor.ReleaseIDBuffer(e3id);
				}
			}
		} catch( QueryExecutor.HandledException ) { throw;
		} catch( System.Exception e ) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
		finally {
			// These buffers were rented before the outer try, and they are released whether or not
			// the join block ran or threw.
			queryExecutor.ReleaseIDBuffer(e2id);
			queryExecutor.ReleaseIDBuffer(e1id);
			queryExecutor.ReleaseIdxBufferList(e2, 2);
			queryExecutor.ReleaseIdxBufferList(e1, 1);
		}
	}
	/// <summary>
	/// Passes the first-set entity with its component and the second-set entity with both of its
	/// components. All components are refs into their tables' data arrays.
	/// </summary>
	public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);
}
public partial class Entity3JoinTo1By1<TS3> where TS3 : new() {
	/// <summary>
	/// Keeps the two-set builder, which lets the chain reach both earlier sets. joinTable and key
	/// refer to the first set's component table and type.
	/// </summary>
	public E2Components2cc<E2C1,E2C2> e2c;
	public Func<TS1, Table<E1C1>> joinTable;
	public Func<E1C1, ulong> key;
	
	public Entity3JoinTo1By1(E2Components2cc<E2C1,E2C2> e2c, Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) {
		this.e2c = e2c;
		this.joinTable = joinTable;
		this.key = key;
	}
	
	/// <summary>
	/// Picks the third set's table from TS3.
	/// </summary>
	public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1)  where E3C1 : IComponent, new() { return new E3Components1c<E3C1>(this, table1); }
public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
	public Entity3JoinTo1By1<TS3> parent;
	/// <summary>
	/// Reads the third set's table from a TS3 state object.
	/// </summary>
	public Func<TS3, Table<E3C1>> table1;
	
	public E3Components1c(Entity3JoinTo1By1<TS3> parent, Func<TS3, Table<E3C1>> table1) {
		this.parent = parent;
		this.table1 = table1;
	}
	/// <summary>
	/// Each call creates a new Prepared bound to this executor.
	/// </summary>
	public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }
	public partial class Prepared {
	public QueryExecutor queryExecutor;
	public E3Components1c<E3C1> e3c;
	
	IEnumerator<int>[] e1iter;
	ulong[][] tables1id;
	IndexEnumerator<E1C1> e1c1iter;
	IEnumerator<int>[] e2iter;
	ulong[][] tables2id;
	IndexEnumerator<E2C1> e2c1iter;
	IndexEnumerator<E2C2> e2c2iter;
	/// <summary>
	/// Holds one enumerator for the third set's single table.
	/// </summary>
	IEnumerator<int>[] e3iter;
	ulong[][] tables3id;
	IndexEnumerator<E3C1> e3c1iter;
	
	/// <summary>
	/// Builds enumerators for all three sets: one table for the first, two for the second and one
	/// for the third. The first set is reached through e3c.parent.e2c.parent.e1c.
	/// </summary>
	public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
		this.queryExecutor = queryExecutor;
		this.e3c = e3c;
		var e1c = e3c.parent.e2c.parent.e1c;
		e1iter = new IEnumerator<int>[1];
		tables1id = new ulong[1][];
		e1c1iter = new IndexEnumerator<E1C1>();
		e1iter[0] = e1c1iter;
		e2iter = new IEnumerator<int>[2];
		tables2id = new ulong[2][];
		e2c1iter = new IndexEnumerator<E2C1>();
		e2iter[0] = e2c1iter;
		e2c2iter = new IndexEnumerator<E2C2>();
		e2iter[1] = e2c2iter;
		e3iter = new IEnumerator<int>[1];
		tables3id = new ulong[1][];
		e3c1iter = new IndexEnumerator<E3C1>();
		e3iter[0] = e3c1iter;
	}
	}
}
}
}
}
}
	}
	}
}
