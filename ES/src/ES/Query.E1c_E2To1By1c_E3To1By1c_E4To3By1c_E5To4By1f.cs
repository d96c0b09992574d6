/*
 * Builds and runs chained joins over entity component tables. Sets 2 and 3 are matched by keys
 * read from set 1's component, set 4 by keys read from set 3's component, and a fifth set added
 * through Join by keys read from set 4's component, optionally narrowed by a filter. Each nested
 * node keeps a reference to its parent, so a Prepared runner walks that chain to reach every table
 * selector and key function. Exec gathers each set's ids and row indexes into pooled executor
 * buffers, then alternates FillReferences and Join, widening a table of partial row tuples by one
 * column per stage. Each surviving tuple reaches the caller's Processor, and every pooled buffer
 * is returned in finally blocks.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace ES {
    public partial class Query {

        public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
            public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
                public partial class Entity2JoinTo1By1<TS2> where TS2 : new() {                 
                    public partial class E2Components1c<E2C1> where E2C1 : IComponent, new() {                     
                        public partial class Entity3JoinTo1By1<TS3> where TS3 : new() {                         
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {                             
                                public partial class Entity4JoinTo3By1<TS4> where TS4 : new() {                                 
                                    public partial class E4Components1c<E4C1> where E4C1 : IComponent, new() {

                                        /// <summary>
                                        /// Adds a fifth entity set matched against this set's
                                        /// component. The key function reads a ulong from an E4C1
                                        /// component, and the five-set Exec compares that value
                                        /// with the fifth set's gathered entity ids.
                                        /// </summary>
                                        public Entity5JoinTo4By1<TS5> Join<TS5>(Func<TS4, Table<E4C1>> joinTable, Func<E4C1, ulong> key) where TS5 : new() {
                                            return new Entity5JoinTo4By1<TS5>(this, joinTable, key);
                                        }

                                        /// <summary>
                                        /// Same as Join, except the key function reads set 2's E2C1
                                        /// component. The fifth set is then matched against set 2
                                        /// rather than set 4.
                                        /// </summary>
                                        public Entity5JoinTo2By1<TS5> JoinTo2<TS5>(Func<TS2, Table<E2C1>> joinTable, Func<E2C1, ulong> key) where TS5 : new() {
                                            return new Entity5JoinTo2By1<TS5>(this, joinTable, key);
                                        }

                                        /// <summary>
                                        /// Reusable runner for the four-set query. It allocates its
                                        /// enumerators once, and each Exec call resets them against
                                        /// the tables it resolves from that call's state arguments.
                                        /// </summary>
                                        public class Prepared {
                                            public QueryExecutor queryExecutor;
                                            public E4Components1c<E4C1> e4c;

                                            /// <summary>
                                            /// Each set has one-slot arrays because it has a single
                                            /// component, and GatherEntity takes arrays in this
                                            /// shape. Slot 0 of the enumerator array is the same
                                            /// object as e1c1enum, and slot 0 of the table array is
                                            /// refilled with the table's id array on every Exec.
                                            /// </summary>
                                            IEnumerator<int>[] e1enumarray;
                                            ulong[][] e1tablearray;
                                            IndexEnumerator<E1C1> e1c1enum;

                                            IEnumerator<int>[] e2enumarray;
                                            ulong[][] e2tablearray;
                                            IndexEnumerator<E2C1> e2c1enum;

                                            IEnumerator<int>[] e3enumarray;
                                            ulong[][] e3tablearray;
                                            IndexEnumerator<E3C1> e3c1enum;

                                            IEnumerator<int>[] e4enumarray;
                                            ulong[][] e4tablearray;
                                            IndexEnumerator<E4C1> e4c1enum;

                                            /// <summary>
                                            /// Only wires each set's enumerator into its array
                                            /// slot. No table is read here, so one instance can run
                                            /// against different state values in later Exec calls.
                                            /// </summary>
                                            public Prepared(QueryExecutor queryExecutor, E4Components1c<E4C1> e4c) {
                                                this.queryExecutor = queryExecutor;
                                                this.e4c = e4c;
                                                var e1c = e4c.parent.e3c.parent.e2c.parent.e1c;

                                                e1enumarray = new IEnumerator<int>[1];
                                                e1tablearray = new ulong[1][];
                                                e1c1enum = new IndexEnumerator<E1C1>();
                                                e1enumarray[0] = e1c1enum;

                                                e2enumarray = new IEnumerator<int>[1];
                                                e2tablearray = new ulong[1][];
                                                e2c1enum = new IndexEnumerator<E2C1>();
                                                e2enumarray[0] = e2c1enum;

                                                e3enumarray = new IEnumerator<int>[1];
                                                e3tablearray = new ulong[1][];
                                                e3c1enum = new IndexEnumerator<E3C1>();
                                                e3enumarray[0] = e3c1enum;

                                                e4enumarray = new IEnumerator<int>[1];
                                                e4tablearray = new ulong[1][];
                                                e4c1enum = new IndexEnumerator<E4C1>();
                                                e4enumarray[0] = e4c1enum;
                                            }

                                            /// <summary>
                                            /// Resolves each set's table from its state argument,
                                            /// gathers rows, joins them stage by stage and calls f
                                            /// once per joined four-way tuple. If any set's
                                            /// enumerator yields nothing, it returns without
                                            /// calling f and without taking any pooled buffer.
                                            /// </summary>
                                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f) {
                                                var e3c = e4c.parent.e3c;
                                                var e2c = e3c.parent.e2c;
                                                var e1c = e2c.parent.e1c;

                                                // The selector stored on the set-1 node is called
                                                // with the caller's state. Its ids array is what
                                                // GatherEntity later reads through e1tablearray.
                                                var table1 = e1c.table1(ts1);
                                                e1tablearray[0] = table1.ids;
                                                e1c1enum.Reset(table1);
                                                // A false first MoveNext means this set has no rows,
                                                // so no tuple can form. Returning here, before any
                                                // buffer is taken, leaves nothing to release. On the
                                                // other path the enumerator reaches GatherEntity
                                                // already positioned on its first row.
                                                if (!e1c1enum.MoveNext()) return;

                                                var table2 = e2c.table1(ts2);
                                                e2tablearray[0] = table2.ids;
                                                e2c1enum.Reset(table2);
                                                if (!e2c1enum.MoveNext()) return;

                                                var table3 = e3c.table1(ts3);
                                                e3tablearray[0] = table3.ids;
                                                e3c1enum.Reset(table3);
                                                if (!e3c1enum.MoveNext()) return;

                                                var table4 = e4c.table1(ts4);
                                                e4tablearray[0] = table4.ids;
                                                e4c1enum.Reset(table4);
                                                if (!e4c1enum.MoveNext()) return;

                                                // One index list per set, each holding one buffer
                                                // because each set has one component. The count of 1
                                                // must match the count later given to
                                                // ReleaseIdxBufferList.
                                                var eidxs1a = queryExecutor.GetIdxBufferList(1);
                                                var eidxs2a = queryExecutor.GetIdxBufferList(1);
                                                var eidxs3a = queryExecutor.GetIdxBufferList(1);
                                                var eidxs4a = queryExecutor.GetIdxBufferList(1);

                                                // Id buffers receive the gathered entity ids. The
                                                // callback's lookups pair position k of e1ids with
                                                // eidxs1a[0][k], the row of that entity's component
                                                // in table1.data.
                                                var e1ids = queryExecutor.GetIDBuffer();
                                                var e2ids = queryExecutor.GetIDBuffer();
                                                var e3ids = queryExecutor.GetIDBuffer();
                                                var e4ids = queryExecutor.GetIDBuffer();

                                                try {
                                                    // GatherEntity fills the id buffer and index list
                                                    // from the enumerators and returns how many rows it
                                                    // gathered. These counts bound every later loop and
                                                    // Join call.
                                                    var e1count = QueryExecutor.GatherEntity(e1ids, eidxs1a, e1tablearray, e1enumarray);
                                                    var e2count = QueryExecutor.GatherEntity(e2ids, eidxs2a, e2tablearray, e2enumarray);
                                                    var e3count = QueryExecutor.GatherEntity(e3ids, eidxs3a, e3tablearray, e3enumarray);
                                                    var e4count = QueryExecutor.GatherEntity(e4ids, eidxs4a, e4tablearray, e4enumarray);

                                                    // The join scratch buffers are taken only when at
                                                    // least one set gathered a row. Otherwise the outer
                                                    // finally still returns the gather buffers.
                                                    if(e1count + e2count + e3count + e4count > 0) {
                                                        // g0 holds one join key per current partial tuple,
                                                        // and ja and jb receive matched pairs from Join. In
                                                        // j0 and j, column c of a tuple holds a position
                                                        // into set c+1's gathered buffers.
                                                        var g0 = queryExecutor.GetIDBuffer();
                                                        var ja = queryExecutor.GetIdxBuffer();
                                                        var jb = queryExecutor.GetIdxBuffer();
                                                        var j0 = queryExecutor.GetJoinIdxBuffer();
                                                        var j = queryExecutor.GetJoinIdxBuffer();
                                                        try {
                                                            // Stage 0 makes each gathered set-1 row a one-column
                                                            // tuple holding its own position. For example, with
                                                            // e1count 3, rows 0, 1 and 2 hold 0, 1 and 2.
                                                            for(int i = 0; i < e1count; ++i) {
                                                                j0[i, 0] = i;
                                                            }

                                                            // FillReferences receives source column 0, set 1's
                                                            // component data with its row index list, set 2's
                                                            // key function and a width of 1. Afterwards g0
                                                            // carries one key per tuple for Join, and j carries
                                                            // the tuples that ja indexes, as the reads below
                                                            // rely on.
                                                            queryExecutor.FillReferences(g0, e1count, j0, j, 0, table1.data, eidxs1a[0], e2c.parent.key, 1);

                                                            // Join compares the g0 keys with set 2's gathered
                                                            // ids and returns the number of matches. For match
                                                            // i, ja[i] is the tuple's row in j and jb[i] is the
                                                            // position in e2ids.
                                                            var o1 = QueryExecutor.Join(g0, e1count, e2ids, e2count, ja, jb);
                                                            // Rebuilds j0 as two-column tuples. For example, if
                                                            // ja is [1, 1] and jb is [0, 4], both new rows copy
                                                            // the set-1 position j[1,0] and take set-2 positions
                                                            // 0 and 4, so a tuple matched twice becomes two
                                                            // rows.
                                                            for(int i = 0; i < o1; ++i) {
                                                                var jkey = ja[i];
                                                                j0[i, 0] = j[jkey, 0];
                                                                j0[i, 1] = jb[i];
                                                            }

                                                            // Set 3 is also keyed from set 1's component, so the
                                                            // source column stays 0 and table1.data and
                                                            // eidxs1a[0] are reused. The width grows to 2 so
                                                            // both existing columns are carried into j.
                                                            queryExecutor.FillReferences(g0, o1, j0, j, 0, table1.data, eidxs1a[0], e3c.parent.key, 2);

                                                            // Only tuples that matched in this Join reach the
                                                            // rebuilt j0, so o2 counts the tuples that also have
                                                            // a set-3 entity.
                                                            var o2 = QueryExecutor.Join(g0, o1, e3ids, e3count, ja, jb);
                                                            for(int i = 0; i < o2; ++i) {
                                                                var jkey = ja[i];
                                                                j0[i, 0] = j[jkey, 0];
                                                                j0[i, 1] = j[jkey, 1];
                                                                j0[i, 2] = jb[i];
                                                            }

                                                            // Set 4 is keyed from set 3's component, so keys are
                                                            // read through column 2 with table3.data and
                                                            // eidxs3a[0]. A width of 3 carries all three columns
                                                            // into j.
                                                            queryExecutor.FillReferences(g0, o2, j0, j, 2, table3.data, eidxs3a[0], e4c.parent.key, 3);

                                                            // No j0 rebuild follows this last Join. Each matched
                                                            // tuple is read directly from j, and jb supplies the
                                                            // set-4 position.
                                                            var o3 = QueryExecutor.Join(g0, o2, e4ids, e4count, ja, jb);
                                                            for(int i = 0; i < o3; ++i) {
                                                                var jkey = ja[i];
                                                                // t1 to t4 are positions into the gathered buffers.
                                                                // Indexing that set's eidxs list with one of them
                                                                // gives the row in that set's data array.
                                                                var t1 = j[jkey, 0];
                                                                var t2 = j[jkey, 1];
                                                                var t3 = j[jkey, 2];
                                                                var t4 = jb[i];

                                                                // Components are passed by ref into the tables' data
                                                                // arrays, so assignments the callback makes land in
                                                                // table storage. Exceptions thrown by f pass through
                                                                // the catch blocks below.
                                                                f(gs, e1ids[t1], ref table1.data[eidxs1a[0][t1]], e2ids[t2], ref table2.data[eidxs2a[0][t2]], e3ids[t3], ref table3.data[eidxs3a[0][t3]], e4ids[t4], ref table4.data[eidxs4a[0][t4]]);

                                                            }
                                                        }
                                                        catch(QueryExecutor.HandledException) { throw; }
                                                        catch(Exception e) {
                                                            // Any other exception is reported to the executor
                                                            // once and then wrapped. The catch above lets an
                                                            // already wrapped exception through untouched, so
                                                            // the outer catch does not report it again.
                                                            queryExecutor.HandleException(e);
                                                            throw new QueryExecutor.HandledException(e);
                                                        }
                                                        finally {
                                                            // Scratch buffers go back to the executor in the
                                                            // reverse of the order they were taken, before the
                                                            // outer finally returns the gather buffers.
                                                            queryExecutor.ReleaseJoinIdxBuffer(j);
                                                            queryExecutor.ReleaseJoinIdxBuffer(j0);
                                                            queryExecutor.ReleaseIdxBuffer(jb);
                                                            queryExecutor.ReleaseIdxBuffer(ja);
                                                            queryExecutor.ReleaseIDBuffer(g0);
                                                        }

                                                    }
                                                }
                                                catch(QueryExecutor.HandledException) { throw; }
                                                catch(Exception e) {
                                                    // Wraps failures from gathering. A HandledException
                                                    // from the inner block is rethrown by the catch just
                                                    // above without a second report.
                                                    queryExecutor.HandleException(e);
                                                    throw new QueryExecutor.HandledException(e);
                                                } finally {
                                                    // Runs on every path once the gather buffers are
                                                    // taken, including when the callback throws. The
                                                    // list count of 1 matches the GetIdxBufferList
                                                    // calls.
                                                    queryExecutor.ReleaseIDBuffer(e4ids);
                                                    queryExecutor.ReleaseIDBuffer(e3ids);
                                                    queryExecutor.ReleaseIDBuffer(e2ids);
                                                    queryExecutor.ReleaseIDBuffer(e1ids);
                                                    queryExecutor.ReleaseIdxBufferList(eidxs4a, 1);
                                                    queryExecutor.ReleaseIdxBufferList(eidxs3a, 1);
                                                    queryExecutor.ReleaseIdxBufferList(eidxs2a, 1);
                                                    queryExecutor.ReleaseIdxBufferList(eidxs1a, 1);
                                                }
                                            }

                                            /// <summary>
                                            /// Callback for one joined tuple. gs is the caller's
                                            /// state, passed through unchanged, and each set
                                            /// contributes its entity id and a reference to its
                                            /// component in table storage.
                                            /// </summary>
                                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1);
                                        }

                                        public partial class Entity5JoinTo4By1<TS5> where TS5 : new() {
                                            /// <summary>
                                            /// Link back to the set-4 node, through which the fifth
                                            /// set's runner reaches every earlier selector and key
                                            /// function.
                                            /// </summary>
                                            public E4Components1c<E4C1> e4c;
                                            public Func<TS4, Table<E4C1>> joinTable;
                                            /// <summary>
                                            /// Maps a set-4 component to the id a set-5 entity must
                                            /// have to join; the five-set Exec reads it through
                                            /// e5c.parent.key.
                                            /// </summary>
                                            public Func<E4C1, ulong> key;

                                            public Entity5JoinTo4By1(E4Components1c<E4C1> e4c, Func<TS4, Table<E4C1>> joinTable, Func<E4C1, ulong> key) {
                                                this.e4c = e4c;
                                                this.joinTable = joinTable;
                                                this.key = key;
                                            }

                                            /// <summary>
                                            /// Selects the fifth set's component with a filter.
                                            /// Only components for which filter1 returns true are
                                            /// gathered, through a FilteredIndexEnumerator.
                                            /// </summary>
                                            public E5Components1f<E5C1> Components<E5C1>(Func<TS5, Table<E5C1>> table1, Func<E5C1, bool> filter1) where E5C1 : IComponent, new() {
                                                return new E5Components1f<E5C1>(this, table1, filter1);
                                            }

                                            /// <summary>
                                            /// Selects the fifth set's component with no filter.
                                            /// </summary>
                                            public E5Components1c<E5C1> Components<E5C1>(Func<TS5, Table<E5C1>> table1) where E5C1 : IComponent, new() {
                                                return new E5Components1c<E5C1>(this, table1);
                                            }

                                            /// <summary>
                                            /// Query node for the filtered fifth set. It holds the
                                            /// table selector and filter that its Prepared runner
                                            /// reads.
                                            /// </summary>
                                            public class E5Components1f<E5C1> where E5C1 : IComponent, new() {
                                                public Entity5JoinTo4By1<TS5> parent;
                                                public Func<TS5, Table<E5C1>> table1;
                                                public System.Func<E5C1, bool> filter1;
                                                public E5Components1f(Entity5JoinTo4By1<TS5> parent, Func<TS5, Table<E5C1>> table1, System.Func<E5C1, bool> filter1) {
                                                    this.parent = parent;
                                                    this.table1 = table1;
                                                    this.filter1 = filter1;
                                                }

                                                /// <summary>
                                                /// Each call builds a new runner bound to the given
                                                /// executor, with its own enumerators.
                                                /// </summary>
                                                public Prepared Prepare(QueryExecutor queryExecutor) {
                                                    return new Prepared(queryExecutor, this);
                                                }

                                                /// <summary>
                                                /// Runner for the five-set query. It follows the
                                                /// four-set runner's steps with one more gather stage
                                                /// and one more join stage.
                                                /// </summary>
                                                public class Prepared {
                                                    public QueryExecutor queryExecutor;
                                                    public E5Components1f<E5C1> e5c;

                                                    /// <summary>
                                                    /// Same one-slot arrays per set as the four-set
                                                    /// runner, shared by every Exec call on this instance
                                                    /// and reset at its start.
                                                    /// </summary>
                                                    IEnumerator<int>[] e1enumarray;
                                                    ulong[][] e1tablearray;
                                                    IndexEnumerator<E1C1> e1c1enum;

                                                    IEnumerator<int>[] e2enumarray;
                                                    ulong[][] e2tablearray;
                                                    IndexEnumerator<E2C1> e2c1enum;

                                                    IEnumerator<int>[] e3enumarray;
                                                    ulong[][] e3tablearray;
                                                    IndexEnumerator<E3C1> e3c1enum;

                                                    IEnumerator<int>[] e4enumarray;
                                                    ulong[][] e4tablearray;
                                                    IndexEnumerator<E4C1> e4c1enum;

                                                    /// <summary>
                                                    /// The fifth set uses a filtering enumerator, so it
                                                    /// gathers only rows whose component passes filter1.
                                                    /// </summary>
                                                    IEnumerator<int>[] e5enumarray;
                                                    ulong[][] e5tablearray;
                                                    FilteredIndexEnumerator<E5C1> e5c1enum;

                                                    /// <summary>
                                                    /// Builds five enumerators and their one-slot arrays.
                                                    /// The filter is taken from the node here, so it
                                                    /// stays fixed for the life of this runner.
                                                    /// </summary>
                                                    public Prepared(QueryExecutor queryExecutor, E5Components1f<E5C1> e5c) {
                                                    this.queryExecutor = queryExecutor;
                                                    this.e5c = e5c;
                                                    var e1c = e5c.parent.e4c.parent.e3c.parent.e2c.parent.e1c;

                                                        e1enumarray = new IEnumerator<int>[1];
                                                        e1tablearray = new ulong[1][];
                                                        e1c1enum = new IndexEnumerator<E1C1>();
                                                        e1enumarray[0] = e1c1enum;

                                                        e2enumarray = new IEnumerator<int>[1];
                                                        e2tablearray = new ulong[1][];
                                                        e2c1enum = new IndexEnumerator<E2C1>();
                                                        e2enumarray[0] = e2c1enum;

                                                        e3enumarray = new IEnumerator<int>[1];
                                                        e3tablearray = new ulong[1][];
                                                        e3c1enum = new IndexEnumerator<E3C1>();
                                                        e3enumarray[0] = e3c1enum;

                                                        e4enumarray = new IEnumerator<int>[1];
                                                        e4tablearray = new ulong[1][];
                                                        e4c1enum = new IndexEnumerator<E4C1>();
                                                        e4enumarray[0] = e4c1enum;

                                                        e5enumarray = new IEnumerator<int>[1];
                                                        e5tablearray = new ulong[1][];
                                                        e5c1enum = new FilteredIndexEnumerator<E5C1>(e5c.filter1);
                                                        e5enumarray[0] = e5c1enum;
                                                    }

                                                    /// <summary>
                                                    /// Same flow as the four-set Exec, with ts5 selecting
                                                    /// the fifth table. f runs once per five-way tuple.
                                                    /// </summary>
                                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, TS5 ts5, Processor<GS> f) {
                                                        var e4c = e5c.parent.e4c;
                                                        var e3c = e4c.parent.e3c;
                                                        var e2c = e3c.parent.e2c;
                                                        var e1c = e2c.parent.e1c;

                                                        var table1 = e1c.table1(ts1);
                                                        e1tablearray[0] = table1.ids;
                                                        e1c1enum.Reset(table1);
                                                        if(!e1c1enum.MoveNext()) return;

                                                        var table2 = e2c.table1(ts2);
                                                        e2tablearray[0] = table2.ids;
                                                        e2c1enum.Reset(table2);
                                                        if(!e2c1enum.MoveNext()) return;

                                                        var table3 = e3c.table1(ts3);
                                                        e3tablearray[0] = table3.ids;
                                                        e3c1enum.Reset(table3);
                                                        if(!e3c1enum.MoveNext()) return;

                                                        var table4 = e4c.table1(ts4);
                                                        e4tablearray[0] = table4.ids;
                                                        e4c1enum.Reset(table4);
                                                        if(!e4c1enum.MoveNext()) return;

                                                        // If the filtering enumerator has no first element,
                                                        // Exec ends here, before any buffer is taken, and f
                                                        // is never called.
                                                        var table5 = e5c.table1(ts5);
                                                        e5tablearray[0] = table5.ids;
                                                        e5c1enum.Reset(table5);
                                                        if(!e5c1enum.MoveNext()) return;

                                                        // These b buffers play the role of the four-set
                                                        // runner's a buffers: one list of one buffer per
                                                        // set, released with the same count.
                                                        var eidxs1b = queryExecutor.GetIdxBufferList(1);
                                                        var eidxs2b = queryExecutor.GetIdxBufferList(1);
                                                        var eidxs3b = queryExecutor.GetIdxBufferList(1);
                                                        var eidxs4b = queryExecutor.GetIdxBufferList(1);
                                                        var eidxs5b = queryExecutor.GetIdxBufferList(1);

                                                        var e1ids = queryExecutor.GetIDBuffer();
                                                        var e2ids = queryExecutor.GetIDBuffer();
                                                        var e3ids = queryExecutor.GetIDBuffer();
                                                        var e4ids = queryExecutor.GetIDBuffer();
                                                        var e5ids = queryExecutor.GetIDBuffer();

                                                        try {
                                                            // Each count is the number of rows gathered for that
                                                            // set; for set 5 these are only the filtered rows.
                                                            var e1count = QueryExecutor.GatherEntity(e1ids, eidxs1b, e1tablearray, e1enumarray);
                                                            var e2count = QueryExecutor.GatherEntity(e2ids, eidxs2b, e2tablearray, e2enumarray);
                                                            var e3count = QueryExecutor.GatherEntity(e3ids, eidxs3b, e3tablearray, e3enumarray);
                                                            var e4count = QueryExecutor.GatherEntity(e4ids, eidxs4b, e4tablearray, e4enumarray);
                                                            var e5count = QueryExecutor.GatherEntity(e5ids, eidxs5b, e5tablearray, e5enumarray);

                                                            // The join scratch buffers are taken only when some
                                                            // set gathered a row.
                                                            if(e1count + e2count + e3count + e4count + e5count > 0) {
                                                                var g0 = queryExecutor.GetIDBuffer();
                                                                var ja = queryExecutor.GetIdxBuffer();
                                                                var jb = queryExecutor.GetIdxBuffer();
                                                                var j0 = queryExecutor.GetJoinIdxBuffer();
                                                                var j = queryExecutor.GetJoinIdxBuffer();
                                                                try {
                                                                    // Stage 0 makes each set-1 row a one-column tuple
                                                                    // holding its own position.
                                                                    for(int i = 0; i < e1count; ++i) {
                                                                        j0[i, 0] = i;
                                                                    }

                                                                    // Set 2's key is read from set 1's component in
                                                                    // column 0, with a width of 1.
                                                                    queryExecutor.FillReferences(g0, e1count, j0, j, 0, table1.data, eidxs1b[0], e2c.parent.key, 1);

                                                                    var o1 = QueryExecutor.Join(g0, e1count, e2ids, e2count, ja, jb);
                                                                    for(int i = 0; i < o1; ++i) {
                                                                        var jkey = ja[i];
                                                                        j0[i, 0] = j[jkey, 0];
                                                                        j0[i, 1] = jb[i];
                                                                    }

                                                                    // Set 3 is again keyed from set 1's component, so
                                                                    // the source column stays 0 while the width grows to
                                                                    // 2.
                                                                    queryExecutor.FillReferences(g0, o1, j0, j, 0, table1.data, eidxs1b[0], e3c.parent.key, 2);

                                                                    var o2 = QueryExecutor.Join(g0, o1, e3ids, e3count, ja, jb);
                                                                    for(int i = 0; i < o2; ++i) {
                                                                        var jkey = ja[i];
                                                                        j0[i, 0] = j[jkey, 0];
                                                                        j0[i, 1] = j[jkey, 1];
                                                                        j0[i, 2] = jb[i];
                                                                    }

                                                                    // Set 4 is keyed from set 3's component through
                                                                    // column 2, with a width of 3.
                                                                    queryExecutor.FillReferences(g0, o2, j0, j, 2, table3.data, eidxs3b[0], e4c.parent.key, 3);

                                                                    // Unlike the four-set runner, this third Join is
                                                                    // followed by a rebuild to four columns, because one
                                                                    // more stage remains.
                                                                    var o3 = QueryExecutor.Join(g0, o2, e4ids, e4count, ja, jb);
                                                                    for(int i = 0; i < o3; ++i) {
                                                                        var jkey = ja[i];
                                                                        // Carries the three earlier positions of matched
                                                                        // tuple jkey forward and appends the set-4 position
                                                                        // from jb.
                                                                        j0[i, 0] = j[jkey, 0];
                                                                        j0[i, 1] = j[jkey, 1];
                                                                        j0[i, 2] = j[jkey, 2];
                                                                        j0[i, 3] = jb[i];
                                                                    }

                                                                    // Set 5 is keyed from set 4's component through the
                                                                    // key stored on the Entity5JoinTo4By1 node. Keys are
                                                                    // read through column 3 with table4.data and
                                                                    // eidxs4b[0], and a width of 4 keeps all four
                                                                    // columns.
                                                                    queryExecutor.FillReferences(g0, o3, j0, j, 3, table4.data, eidxs4b[0], e5c.parent.key, 4);

                                                                    // o4 counts five-way matches. Each set-5 position
                                                                    // comes from jb, and the earlier four come from j
                                                                    // through ja.
                                                                    var o4 = QueryExecutor.Join(g0, o3, e5ids, e5count, ja, jb);
                                                                    for(int i = 0; i < o4; ++i) {
                                                                        var jkey = ja[i];
                                                                        var t1 = j[jkey, 0];
                                                                        var t2 = j[jkey, 1];
                                                                        var t3 = j[jkey, 2];
                                                                        var t4 = j[jkey, 3];
                                                                        var t5 = jb[i];

                                                                        // Passes each set's id and a by-ref component, so
                                                                        // the callback can change stored components in all
                                                                        // five tables.
                                                                        f(gs, e1ids[t1], ref table1.data[eidxs1b[0][t1]], e2ids[t2], ref table2.data[eidxs2b[0][t2]], e3ids[t3], ref table3.data[eidxs3b[0][t3]], e4ids[t4], ref table4.data[eidxs4b[0][t4]], e5ids[t5], ref table5.data[eidxs5b[0][t5]]);
                                                                    }
                                                                }
                                                                catch(QueryExecutor.HandledException) { throw; }
                                                                catch(Exception e) {
                                                                    // Reports a non-wrapped exception once and then
                                                                    // wraps it, so the outer catch only rethrows it.
                                                                    queryExecutor.HandleException(e);
                                                                    throw new QueryExecutor.HandledException(e);
                                                                }
                                                                finally {
                                                                    // Scratch buffers are returned in the reverse of the
                                                                    // order they were taken.
                                                                    queryExecutor.ReleaseJoinIdxBuffer(j);
                                                                    queryExecutor.ReleaseJoinIdxBuffer(j0);
                                                                    queryExecutor.ReleaseIdxBuffer(jb);
                                                                    queryExecutor.ReleaseIdxBuffer(ja);
                                                                    queryExecutor.ReleaseIDBuffer(g0);
                                                                }
                                                            }
                                                        }
                                                        catch(QueryExecutor.HandledException) { throw; }
                                                        catch(Exception e) {
                                                            // Wraps failures from gathering. An exception
                                                            // already wrapped by the inner block is passed on
                                                            // unchanged.
                                                            queryExecutor.HandleException(e);
                                                            throw new QueryExecutor.HandledException(e);
                                                        } finally {
                                                            // Returns all ten gather buffers on every path after
                                                            // they were taken; the list counts of 1 match the
                                                            // GetIdxBufferList calls.
                                                            queryExecutor.ReleaseIDBuffer(e5ids);
                                                            queryExecutor.ReleaseIDBuffer(e4ids);
                                                            queryExecutor.ReleaseIDBuffer(e3ids);
                                                            queryExecutor.ReleaseIDBuffer(e2ids);
                                                            queryExecutor.ReleaseIDBuffer(e1ids);
                                                            queryExecutor.ReleaseIdxBufferList(eidxs5b, 1);
                                                            queryExecutor.ReleaseIdxBufferList(eidxs4b, 1);
                                                            queryExecutor.ReleaseIdxBufferList(eidxs3b, 1);
                                                            queryExecutor.ReleaseIdxBufferList(eidxs2b, 1);
                                                            queryExecutor.ReleaseIdxBufferList(eidxs1b, 1);
                                                        }
                                                    }

                                                    /// <summary>
                                                    /// Callback for one five-way tuple, with the caller's
                                                    /// state, then each set's id and a reference to its
                                                    /// component.
                                                    /// </summary>
                                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1, ulong e5id, ref E5C1 e5c1);
                                                }
                                            }

                                            public partial class E5Components1c<E5C1> where E5C1 : IComponent, new() {
                                                /// <summary>
                                                /// Node for the unfiltered fifth set, holding the
                                                /// link to the set-4 node and the fifth table's
                                                /// selector.
                                                /// </summary>
                                                public Entity5JoinTo4By1<TS5> parent;
                                                public Func<TS5, Table<E5C1>> table1;

                                                public E5Components1c(Entity5JoinTo4By1<TS5> parent, Func<TS5, Table<E5C1>> table1) {
                                                    this.parent = parent;
                                                    this.table1 = table1;
                                                }

                                                /// <summary>
                                                /// Builds a runner for this unfiltered selection,
                                                /// bound to the given executor.
                                                /// </summary>
                                                public Prepared Prepare(QueryExecutor queryExecutor) {
                                                    return new Prepared(queryExecutor, this);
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
        }
    }
}
