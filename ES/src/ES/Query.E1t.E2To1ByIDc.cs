/*
 * Extends a time-filtered query over one component table of a first entity kind with a second
 * entity kind, pairing them where an entity-1 ID equals an entity-2 ID, and reads one or two
 * component tables of the second kind. Components stores the entity-2 table selectors, and Prepare
 * builds a Prepared object that owns reusable enumerators and ids arrays. Each Exec resolves the
 * tables from the given table sets and gathers rows on each side. It then builds join keys from
 * entity-1 IDs, joins them against entity-2 IDs and calls the processor once per matched pair with
 * refs into table data. Scratch buffers are rented from the QueryExecutor per call and returned in
 * finally blocks, and failures are reported once and rethrown as HandledException.
 */
namespace ES {
    public partial class Query {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
            public partial class E1Components1t<E1C1> where E1C1 : IComponent, new() {
                /// <summary>
                /// Builder stage carrying the entity-1 query forward; TS2 is the type of the table
                /// set from which the selectors given to Components pick entity-2 tables at Exec
                /// time.
                /// </summary>
                public class Entity2JoinTo1ByID<TS2> where TS2 : new() {
                    /// <summary>
                    /// Entity-1 query being extended; Prepared reads its filter1 once at
                    /// construction but calls its table1 selector again on every Exec.
                    /// </summary>
                    public E1Components1t<E1C1> e1c;

                    public Entity2JoinTo1ByID(E1Components1t<E1C1> e1c) {
                        this.e1c = e1c;
                    }

                    /// <summary>
                    /// The selector is only stored here; it is invoked with the ts2 passed to each
                    /// Exec, so the table can differ between calls.
                    /// </summary>
                    public E2Components1c<E2C1> Components<E2C1>(
                            System.Func<TS2, Table<E2C1>> table1)
                            where E2C1 : IComponent, new() {
                        return new E2Components1c<E2C1>(this,
                            table1);
                    }

                    /// <summary>
                    /// Argument order matters: table1 becomes enumerator slot 0 and idx2[0], table2
                    /// slot 1 and idx2[1], and the processor receives their components in that
                    /// order.
                    /// </summary>
                    public E2Components2cc<E2C1, E2C2> Components<E2C1, E2C2>(
                            System.Func<TS2, Table<E2C1>> table1,
                            System.Func<TS2, Table<E2C2>> table2)
                            where E2C1 : IComponent, new()
                            where E2C2 : IComponent, new() {
                        return new E2Components2cc<E2C1, E2C2>(this,
                            table1, table2);
                    }

                    /// <summary>
                    /// Join
                    ///   e2.e2c1
                    /// </summary>
                    public class E2Components1c<E2C1> where E2C1 : IComponent, new() {
                        public Entity2JoinTo1ByID<TS2> parent;
                        public System.Func<TS2, Table<E2C1>> table1;

                        public E2Components1c(Entity2JoinTo1ByID<TS2> parent,
                                System.Func<TS2, Table<E2C1>> table1) {
                            this.parent = parent;
                            this.table1 = table1;
                        }

                        /// <summary>
                        /// Each call builds independent enumerators; prepare once and reuse the
                        /// result across Exec calls, since Exec only resets what the constructor
                        /// allocated.
                        /// </summary>
                        public Prepared Prepare(QueryExecutor queryExecutor) {
                            return new Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// Holds mutable iteration state in fields, so one instance must not start
                        /// a second Exec while one is running, for example from inside the
                        /// processor.
                        /// </summary>
                        public class Prepared {
                            public QueryExecutor queryExecutor;
                            public E2Components1c<E2C1> e2c;

                            /// <summary>
                            /// Parallel arrays handed to GatherEntity: e1iter[k] enumerates rows of
                            /// the table whose ids Exec stores in tables1id[k]; entity 1 reads one
                            /// table, so both have length 1.
                            /// </summary>
                            System.Collections.Generic.IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            /// <summary>
                            /// Kept with its concrete type so Exec can call Reset(table, time); the
                            /// same object is e1iter[0].
                            /// </summary>
                            FilteredTimeIndexEnumerator<E1C1> e1c1iter;

                            System.Collections.Generic.IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            /// <summary>
                            /// Entity-2 rows are enumerated without a filter or a time.
                            /// </summary>
                            IndexEnumerator<E2C1> e2c1iter;

                            public Prepared(QueryExecutor queryExecutor,
                                    E2Components1c<E2C1> e2c) {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;

                                e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                tables1id = new ulong[1][];
                                // filter1 is read once here, so reassigning e1c.filter1 after
                                // Prepare does not reach this enumerator.
                                e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
                                e1iter[0] = e1c1iter;

                                e2iter = new System.Collections.Generic.IEnumerator<int>[1];
                                tables2id = new ulong[1][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                            }

                            /// <summary>
                            /// GS carries caller state through unchanged; the ref parameters alias
                            /// slots of the tables' data, so writes to e1c1 or e2c1 change the
                            /// stored components.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs,
                                ulong e1id, ref E1C1 e1c1,
                                ulong e2id, ref E2C1 e2c1);

                            /// <summary>
                            /// time drives the entity-1 filter; when either side yields no row the
                            /// method returns without renting buffers or calling f.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, int time,
                                    Processor<GS> f) {
                                // The table is resolved on each call, and its ids array must be
                                // stored in tables1id before GatherEntity reads it.
                                var t1 = e2c.parent.e1c.table1(ts1);
                                tables1id[0] = t1.ids;
                                e1c1iter.Reset(t1, time);
                                // MoveNext doubles as the emptiness test and leaves the enumerator
                                // advanced onto its first row when GatherEntity receives it.
                                if (!e1c1iter.MoveNext()) {
                                    return;
                                }

                                var t2 = e2c.table1(ts2);
                                tables2id[0] = t2.ids;
                                e2c1iter.Reset(t2);
                                if (!e2c1iter.MoveNext()) {
                                    return;
                                }

                                // Pooled buffers rented here must go back with the matching
                                // release calls in the outer finally; the size given to
                                // GetIdxBufferList is the table count and is passed again on
                                // release.
                                var idx1 = queryExecutor.GetIdxBufferList(1);
                                var idx2 = queryExecutor.GetIdxBufferList(1);
                                var id1 = queryExecutor.GetIDBuffer();
                                var id2 = queryExecutor.GetIDBuffer();
                                try {
                                    // Returns how many entities were gathered; for each position
                                    // i, id1[i] is the entity ID and idx1[0][i] its row in t1, and
                                    // both arrays are read together when calling f.
                                    int count1 = QueryExecutor.GatherEntity(
                                        id1, idx1, tables1id, e1iter);
                                    int count2 = QueryExecutor.GatherEntity(
                                        id2, idx2, tables2id, e2iter);
                                    // The join buffers are rented only when at least one side
                                    // gathered rows.
                                    if (count1 + count2 > 0) {
                                        var fromIDTemp = queryExecutor.GetIDBuffer();
                                        var fromTemp = queryExecutor.GetIdxBuffer();
                                        var toTemp = queryExecutor.GetIdxBuffer();
                                        var fromIdxTemp = queryExecutor.GetJoinIdxBuffer();
                                        var toIdxTemp = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            // Column 0 of fromIdxTemp receives the identity
                                            // mapping, so key slot k starts out pointing at
                                            // gathered entity-1 position k; for count1 = 3 it
                                            // holds 0, 1, 2.
                                            for (int i = 0; i < count1; i++) {
                                                fromIdxTemp[i, 0] = i;
                                            }
                                            // Writes count1 join keys into fromIDTemp, taken from
                                            // t1.ids at the gathered rows idx1[0], and records in
                                            // toIdxTemp column 0 the gathered entity-1 position
                                            // behind each key.
                                            queryExecutor.FillIDReferences(
                                                fromIDTemp, count1, fromIdxTemp,
                                                toIdxTemp, 0,
                                                t1.ids,
                                                idx1[0], 1);
                                            {
                                                // Returns the number of matched pairs; for pair i,
                                                // fromTemp[i] indexes fromIDTemp and toTemp[i]
                                                // indexes id2. Example: keys 5 and 9 against
                                                // entity-2 IDs [3, 9] give one pair whose key is 9
                                                // and whose id2 position is 1, so f sees e1id 9 and
                                                // e2id 9.
                                                var count = QueryExecutor.Join(
                                                    fromIDTemp, count1,
                                                    id2, count2,
                                                    fromTemp, toTemp
                                                );
                                                for (int i = 0; i < count; i++) {
                                                    var ij1 = fromTemp[i];
                                                    // Maps the key slot back through toIdxTemp to the
                                                    // gathered entity-1 position, which indexes both id1
                                                    // and idx1[0].
                                                    var i1 = toIdxTemp[ij1, 0];
                                                    var j2 = toTemp[i];
                                                    f(gs, id1[i1], ref t1.data[idx1[0][i1]],
                                                        id2[j2], ref t2.data[idx2[0][j2]]);
                                                }
                                            }
                                        } catch (QueryExecutor.HandledException) {
                                            // Exceptions already reported pass through unchanged,
                                            // so the enclosing catch below does not report them a
                                            // second time.
                                            throw;
                                        } catch (System.Exception e) {
                                            // Any other failure, including one thrown by f, is
                                            // reported to the executor once and wrapped so
                                            // enclosing handlers recognise it as reported.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        } finally {
                                            // Returns the join buffers in reverse order of
                                            // renting; this runs even when f throws, so every
                                            // rented buffer goes back to its pool.
                                            queryExecutor.ReleaseJoinIdxBuffer(toIdxTemp);
                                            queryExecutor.ReleaseJoinIdxBuffer(fromIdxTemp);
                                            queryExecutor.ReleaseIdxBuffer(toTemp);
                                            queryExecutor.ReleaseIdxBuffer(fromTemp);
                                            queryExecutor.ReleaseIDBuffer(fromIDTemp);
                                        }
                                    }
                                } catch (QueryExecutor.HandledException) {
                                    throw;
                                } catch (System.Exception e) {
                                    queryExecutor.HandleException(e);
                                    throw new QueryExecutor.HandledException(e);
                                } finally {
                                    // Runs after the inner finally has already returned the join
                                    // buffers; the list sizes 1 and 1 must match the
                                    // GetIdxBufferList calls.
                                    queryExecutor.ReleaseIDBuffer(id2);
                                    queryExecutor.ReleaseIDBuffer(id1);
                                    queryExecutor.ReleaseIdxBufferList(idx2, 1);
                                    queryExecutor.ReleaseIdxBufferList(idx1, 1);
                                }
                            }
                        }
                    }

                    /// <summary>
                    /// Join
                    ///   e2.e2c1, e2.e2c2
                    /// </summary>
                    public class E2Components2cc<E2C1, E2C2>
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new() {
                        public Entity2JoinTo1ByID<TS2> parent;
                        public System.Func<TS2, Table<E2C1>> table1;
                        public System.Func<TS2, Table<E2C2>> table2;

                        public E2Components2cc(Entity2JoinTo1ByID<TS2> parent,
                                System.Func<TS2, Table<E2C1>> table1,
                                System.Func<TS2, Table<E2C2>> table2) {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                        }

                        public Prepared Prepare(QueryExecutor queryExecutor) {
                            return new Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// Same flow as the one-table Prepared, except entity 2 is gathered across
                        /// two tables; the single-Exec-at-a-time rule applies equally.
                        /// </summary>
                        public class Prepared {
                            public QueryExecutor queryExecutor;
                            public E2Components2cc<E2C1, E2C2> e2c;

                            System.Collections.Generic.IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            FilteredTimeIndexEnumerator<E1C1> e1c1iter;

                            System.Collections.Generic.IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            IndexEnumerator<E2C1> e2c1iter;
                            IndexEnumerator<E2C2> e2c2iter;

                            public Prepared(QueryExecutor queryExecutor,
                                    E2Components2cc<E2C1, E2C2> e2c) {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;

                                e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                tables1id = new ulong[1][];
                                e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
                                e1iter[0] = e1c1iter;

                                // Two slots because entity 2 reads two tables; slot k must line up
                                // with tables2id[k] and with idx2[k] when calling f.
                                e2iter = new System.Collections.Generic.IEnumerator<int>[2];
                                tables2id = new ulong[2][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>();
                                e2iter[1] = e2c2iter;
                            }

                            public delegate void Processor<GS>(GS gs,
                                ulong e1id, ref E1C1 e1c1,
                                ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);

                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, int time,
                                    Processor<GS> f) {
                                var t1 = e2c.parent.e1c.table1(ts1);
                                tables1id[0] = t1.ids;
                                e1c1iter.Reset(t1, time);
                                if (!e1c1iter.MoveNext()) {
                                    return;
                                }

                                var t2 = e2c.table1(ts2);
                                tables2id[0] = t2.ids;
                                e2c1iter.Reset(t2);
                                if (!e2c1iter.MoveNext()) {
                                    return;
                                }

                                // Resolved from the same ts2 as t2; an empty second table also
                                // ends the call before any buffer is rented.
                                var t3 = e2c.table2(ts2);
                                tables2id[1] = t3.ids;
                                e2c2iter.Reset(t3);
                                if (!e2c2iter.MoveNext()) {
                                    return;
                                }

                                var idx1 = queryExecutor.GetIdxBufferList(1);
                                // One row-index list per entity-2 table, so size 2, returned with
                                // the same size in the outer finally.
                                var idx2 = queryExecutor.GetIdxBufferList(2);
                                var id1 = queryExecutor.GetIDBuffer();
                                var id2 = queryExecutor.GetIDBuffer();
                                try {
                                    int count1 = QueryExecutor.GatherEntity(
                                        id1, idx1, tables1id, e1iter);
                                    // Each gathered entity-2 position j has its row in t2 at
                                    // idx2[0][j] and its row in t3 at idx2[1][j].
                                    int count2 = QueryExecutor.GatherEntity(
                                        id2, idx2, tables2id, e2iter);
                                    if (count1 + count2 > 0) {
                                        var fromIDTemp = queryExecutor.GetIDBuffer();
                                        var fromTemp = queryExecutor.GetIdxBuffer();
                                        var toTemp = queryExecutor.GetIdxBuffer();
                                        var fromIdxTemp = queryExecutor.GetJoinIdxBuffer();
                                        var toIdxTemp = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            for (int i = 0; i < count1; i++) {
                                                fromIdxTemp[i, 0] = i;
                                            }
                                            queryExecutor.FillIDReferences(
                                                fromIDTemp, count1, fromIdxTemp,
                                                toIdxTemp, 0,
                                                t1.ids,
                                                idx1[0], 1);
                                            {
                                                var count = QueryExecutor.Join(
                                                    fromIDTemp, count1,
                                                    id2, count2,
                                                    fromTemp, toTemp
                                                );
                                                for (int i = 0; i < count; i++) {
                                                    var ij1 = fromTemp[i];
                                                    var i1 = toIdxTemp[ij1, 0];
                                                    var j2 = toTemp[i];
                                                    // Both entity-2 refs come from the same position j2,
                                                    // one row in each table.
                                                    f(gs, id1[i1], ref t1.data[idx1[0][i1]],
                                                        id2[j2],
                                                        ref t2.data[idx2[0][j2]],
                                                        ref t3.data[idx2[1][j2]]);
                                                }
                                            }
                                        } catch (QueryExecutor.HandledException) {
                                            throw;
                                        } catch (System.Exception e) {
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        } finally {
                                            queryExecutor.ReleaseJoinIdxBuffer(toIdxTemp);
                                            queryExecutor.ReleaseJoinIdxBuffer(fromIdxTemp);
                                            queryExecutor.ReleaseIdxBuffer(toTemp);
                                            queryExecutor.ReleaseIdxBuffer(fromTemp);
                                            queryExecutor.ReleaseIDBuffer(fromIDTemp);
                                        }
                                    }
                                } catch (QueryExecutor.HandledException) {
                                    throw;
                                } catch (System.Exception e) {
                                    queryExecutor.HandleException(e);
                                    throw new QueryExecutor.HandledException(e);
                                } finally {
                                    queryExecutor.ReleaseIDBuffer(id2);
                                    queryExecutor.ReleaseIDBuffer(id1);
                                    queryExecutor.ReleaseIdxBufferList(idx2, 2);
                                    queryExecutor.ReleaseIdxBufferList(idx1, 1);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
