/*
 * Runs a chained join query over component tables. Entities of a first set (two components, the
 * second read through a time filter) are matched to entities of a second set (three components) by
 * a key read from the first set's second component. The result can be joined again to a third set
 * (four components) by a key read from the second set's third component. Each builder level stores
 * table selectors as Funcs over a table-set object, so the tables are fetched only when Exec runs.
 * Prepare builds a Prepared that allocates its enumerators once, and each Exec gathers entities
 * per set, joins them using buffers borrowed from the QueryExecutor, and calls a callback with
 * references to every joined row.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ES {
    public partial class Query {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
            public partial class E1Components2ct<E1C1, E1C2>
                where E1C1 : IComponent, new()
                where E1C2 : IComponent, new() {
                public partial class Entity2JoinTo1By2<TS2> where TS2 : new() {
                    /// <summary>
                    /// Second join level: holds the three entity-2 component table selectors and
                    /// links back to the join node. Prepare runs this two-set query, and Join
                    /// extends it to a third set.
                    /// </summary>
                    public class E2Components3ccc<E2C1, E2C2, E2C3>
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new()
                        where E2C3 : IComponent, new() {
                        /// <summary>
                        /// Join node whose key is applied to entity-1 rows in Exec, and whose own
                        /// parent supplies the entity-1 tables and filter.
                        /// </summary>
                        public Entity2JoinTo1By2<TS2> parent;
                        /// <summary>
                        /// Selectors called with the TS2 passed to Exec to fetch the entity-2
                        /// tables, in the order the Processor receives them.
                        /// </summary>
                        public Func<TS2, Table<E2C1>> table1;
                        public Func<TS2, Table<E2C2>> table2;
                        public Func<TS2, Table<E2C3>> table3;
                        public E2Components3ccc(Entity2JoinTo1By2<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3) {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                            this.table3 = table3;
                        }
                        /// <summary>
                        /// Reusable execution state for the two-set join. Exec overwrites these
                        /// enumerators and id slots on each call, so two Exec calls running on one
                        /// instance at the same time would share them.
                        /// </summary>
                        public class Prepared {
                            public QueryExecutor queryExecutor;
                            public E2Components3ccc<E2C1, E2C2, E2C3> e2c;
                            /// <summary>
                            /// Holds the same objects as e1c1iter and e1c2iter, in table order, so
                            /// GatherEntity can walk them without their types while Exec resets
                            /// them through the typed fields.
                            /// </summary>
                            private IEnumerator<int>[] e1iter;
                            /// <summary>
                            /// Slot k receives the ids array of entity-1 table k at the start of
                            /// each Exec.
                            /// </summary>
                            private ulong[][] tables1id;
                            private IndexEnumerator<E1C1> e1c1iter;
                            /// <summary>
                            /// Enumerator for the second entity-1 table, built with the entity-1
                            /// node's filter2 and reset with the Exec time.
                            /// </summary>
                            private FilteredTimeIndexEnumerator<E1C2> e1c2iter;
                            private IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter;
                            private IndexEnumerator<E2C2> e2c2iter;
                            private IndexEnumerator<E2C3> e2c3iter;
                            public Prepared(QueryExecutor queryExecutor, E2Components3ccc<E2C1, E2C2, E2C3> e2c) {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                e1iter = new IEnumerator<int>[2];
                                tables1id = new ulong[2][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                // filter2 is read once here, so assigning a new value to
                                // e1c.filter2 later does not reach this Prepared.
                                e1c2iter = new FilteredTimeIndexEnumerator<E1C2>(e1c.filter2);
                                e1iter[1] = e1c2iter;
                                // Same arrangement for the three entity-2 tables, with no filter
                                // on any of them.
                                e2iter = new IEnumerator<int>[3];
                                tables2id = new ulong[3][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>();
                                e2iter[1] = e2c2iter;
                                e2c3iter = new IndexEnumerator<E2C3>();
                                e2iter[2] = e2c3iter;
                            }
                            /// <summary>
                            /// ts1 and ts2 supply the tables for each set, time goes to the
                            /// filtered enumerator, and f is called once per joined
                            /// entity-1/entity-2 pair.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, int time, Processor<GS> f) {
                                var e1c = e2c.parent.e1c;
                                var tables1 = e1c.table1(ts1);
                                tables1id[0] = tables1.ids;
                                e1c1iter.Reset(tables1);
                                // Each table is fetched, recorded and reset in turn, and Exec
                                // returns as soon as one yields no first element, since no entity
                                // can then have every component. This happens before any buffer is
                                // borrowed, so nothing needs releasing.
                                if (!e1c1iter.MoveNext()) return;
                                var tables2 = e1c.table2(ts1);
                                tables1id[1] = tables2.ids;
                                e1c2iter.Reset(tables2, time);
                                if (!e1c2iter.MoveNext()) return;
                                var tables3 = e2c.table1(ts2);
                                tables2id[0] = tables3.ids;
                                e2c1iter.Reset(tables3);
                                if (!e2c1iter.MoveNext()) return;
                                var tables4 = e2c.table2(ts2);
                                tables2id[1] = tables4.ids;
                                e2c2iter.Reset(tables4);
                                if (!e2c2iter.MoveNext()) return;
                                var tables5 = e2c.table3(ts2);
                                tables2id[2] = tables5.ids;
                                e2c3iter.Reset(tables5);
                                if (!e2c3iter.MoveNext()) return;
                                // One row-index array per table in each set: two for entity 1 and
                                // three for entity 2.
                                int[][] idx1 = queryExecutor.GetIdxBufferList(2);
                                int[][] idx2 = queryExecutor.GetIdxBufferList(3);
                                ulong[] id1 = queryExecutor.GetIDBuffer();
                                ulong[] id2 = queryExecutor.GetIDBuffer();
                                // The finally below returns the four buffers borrowed just above
                                // whether gathering, joining or the callback throws.
                                try {
                                    // Returns how many entities were gathered. As the reads below
                                    // show, id1[j] is the j-th entity's id and idx1[k][j] is its
                                    // row in entity-1 table k.
                                    int num = QueryExecutor.GatherEntity(id1, idx1, tables1id, e1iter);
                                    int num2 = QueryExecutor.GatherEntity(id2, idx2, tables2id, e2iter);
                                    // When both counts are zero no join buffers are borrowed.
                                    if (num + num2 > 0) {
                                        ulong[] tempIDBuffer = queryExecutor.GetIDBuffer();
                                        int[] rightIdxBuffer = queryExecutor.GetIdxBuffer();
                                        int[] leftIdxBuffer = queryExecutor.GetIdxBuffer();
                                        int[,] matchIdxBuffer = queryExecutor.GetJoinIdxBuffer();
                                        int[,] idxBuffer = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            // Seeds one candidate per gathered entity-1 entry,
                                            // with column 0 holding its position in id1.
                                            // FillReferences then works on level 0.
                                            for (int i = 0; i < num; i++) matchIdxBuffer[i, 0] = i;
                                            // Applies the join key to the E1C2 row of each
                                            // candidate (located through idx1[1]) and writes keys
                                            // into tempIDBuffer. The loop below reads
                                            // idxBuffer[a,0] as the entity-1 position behind
                                            // tempIDBuffer entry a.
                                            queryExecutor.FillReferences(tempIDBuffer, num, matchIdxBuffer, idxBuffer, 0, tables2.data, idx1[1], e2c.parent.key, 1);
                                            // Matches the first num keys of tempIDBuffer against
                                            // the first num2 entity-2 ids and returns the number
                                            // of matched pairs. For match i, rightIdxBuffer[i] is
                                            // the tempIDBuffer position and leftIdxBuffer[i] is
                                            // the id2 position.
                                            int num6 = QueryExecutor.Join(tempIDBuffer, num, id2, num2, rightIdxBuffer, leftIdxBuffer);
                                            for (int i = 0; i < num6; i++) {
                                                var a = rightIdxBuffer[i];
                                                // Example: if match 0 pairs key 3, which idxBuffer
                                                // maps to entity-1 entry 7, with id2 entry 4, then a
                                                // = 3, a_id = 7 and b = 4.
                                                var a_id = idxBuffer[a,0];
                                                var b = leftIdxBuffer[i];
                                                // Components are passed by ref into the tables' data
                                                // arrays, so anything f writes lands directly in the
                                                // tables.
                                                f(gs,
                                                    id1[a_id], ref tables1.data[idx1[0][a_id]], ref tables2.data[idx1[1][a_id]],
                                                    id2[b], ref tables3.data[idx2[0][b]], ref tables4.data[idx2[1][b]], ref tables5.data[idx2[2][b]]);
                                            }
                                        } catch (QueryExecutor.HandledException) {
                                            // Already reported by a deeper handler, so it is
                                            // rethrown as is and the outer catch does not report
                                            // it a second time.
                                            throw;
                                        } catch (Exception ex) {
                                            // Reported once here, then wrapped so that the outer
                                            // catch only rethrows it.
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        } finally {
                                            // Returns the join buffers before the outer finally
                                            // returns the gather buffers.
                                            queryExecutor.ReleaseJoinIdxBuffer(idxBuffer);
                                            queryExecutor.ReleaseJoinIdxBuffer(matchIdxBuffer);
                                            queryExecutor.ReleaseIdxBuffer(leftIdxBuffer);
                                            queryExecutor.ReleaseIdxBuffer(rightIdxBuffer);
                                            queryExecutor.ReleaseIDBuffer(tempIDBuffer);
                                        }
                                    }
                                } catch (QueryExecutor.HandledException) {
                                    throw;
                                } catch (Exception ex) {
                                    queryExecutor.HandleException(ex);
                                    throw new QueryExecutor.HandledException(ex);
                                } finally {
                                    // Returns the gather buffers. The list sizes match those
                                    // passed to GetIdxBufferList.
                                    queryExecutor.ReleaseIDBuffer(id2);
                                    queryExecutor.ReleaseIDBuffer(id1);
                                    queryExecutor.ReleaseIdxBufferList(idx2, 3);
                                    queryExecutor.ReleaseIdxBufferList(idx1, 2);
                                }
                            }
                            /// <summary>
                            /// Callback for one joined pair: each entity's id followed by refs to
                            /// its components, in table-selector order.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3);
                        }
                        /// <summary>
                        /// Each call builds a new Prepared with its own enumerators bound to
                        /// queryExecutor.
                        /// </summary>
                        public Prepared Prepare(QueryExecutor queryExecutor) {
                            return new Prepared(queryExecutor, this);
                        }
                        /// <summary>
                        /// Starts the third join level. key maps an E2C3 value to the ulong matched
                        /// against entity-3 ids in the three-set Exec.
                        /// </summary>
                        public Entity3JoinTo2By3<TS3> Join<TS3>(Func<TS2, Table<E2C3>> joinTable, Func<E2C3, ulong> key) where TS3 : new() {
                            return new Entity3JoinTo2By3<TS3>(this, joinTable, key);
                        }
                        /// <summary>
                        /// Join node between the second and third sets. It stores the key, and
                        /// Components selects the entity-3 tables.
                        /// </summary>
                        public class Entity3JoinTo2By3<TS3> where TS3 : new() {
                            public E2Components3ccc<E2C1, E2C2, E2C3> e2c;
                            public Func<TS2, Table<E2C3>> joinTable;
                            public Func<E2C3, ulong> key;
                            public Entity3JoinTo2By3(E2Components3ccc<E2C1, E2C2, E2C3> e2c, Func<TS2, Table<E2C3>> joinTable, Func<E2C3, ulong> key) {
                                this.e2c = e2c;
                                this.joinTable = joinTable;
                                this.key = key;
                            }
                            /// <summary>
                            /// Selects the four entity-3 component tables; each selector is called
                            /// with the TS3 passed to Exec.
                            /// </summary>
                            public E3Components4cccc<E3C1, E3C2, E3C3, E3C4> Components<E3C1, E3C2, E3C3, E3C4>(
                                    Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3, Func<TS3, Table<E3C4>> table4)
                                    where E3C1 : IComponent, new() where E3C2 : IComponent, new() where E3C3 : IComponent, new() where E3C4 : IComponent, new() {
                                return new E3Components4cccc<E3C1, E3C2, E3C3, E3C4>(this, table1, table2, table3, table4);
                            }
                            /// <summary>
                            /// Third join level: holds the four entity-3 table selectors, and
                            /// Prepare runs the full three-set query.
                            /// </summary>
                            public class E3Components4cccc<E3C1, E3C2, E3C3, E3C4>
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                                where E3C3 : IComponent, new()
                                where E3C4 : IComponent, new() {
                                /// <summary>
                                /// Join node whose key is applied to entity-2 rows; through its e2c
                                /// the first two levels are reached.
                                /// </summary>
                                public Entity3JoinTo2By3<TS3> parent;
                                public Func<TS3, Table<E3C1>> table1;
                                public Func<TS3, Table<E3C2>> table2;
                                public Func<TS3, Table<E3C3>> table3;
                                public Func<TS3, Table<E3C4>> table4;
                                public E3Components4cccc(Entity3JoinTo2By3<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3, Func<TS3, Table<E3C4>> table4) {
                                    this.parent = parent;
                                    this.table1 = table1;
                                    this.table2 = table2;
                                    this.table3 = table3;
                                    this.table4 = table4;
                                }
                                /// <summary>
                                /// Reusable execution state for the three-set join, built like the
                                /// two-set Prepared plus four entity-3 enumerators. Concurrent Exec
                                /// calls on one instance would share them.
                                /// </summary>
                                public class Prepared {
                                    public QueryExecutor queryExecutor;
                                    public E3Components4cccc<E3C1, E3C2, E3C3, E3C4> e3c;
                                    private IEnumerator<int>[] e1iter;
                                    private ulong[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;
                                    private FilteredTimeIndexEnumerator<E1C2> e1c2iter;
                                    private IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;
                                    private IndexEnumerator<E2C2> e2c2iter;
                                    private IndexEnumerator<E2C3> e2c3iter;
                                    /// <summary>
                                    /// Holds the four entity-3 enumerators in table order for
                                    /// GatherEntity, with tables3id slot k receiving table k's ids.
                                    /// </summary>
                                    private IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;
                                    private IndexEnumerator<E3C2> e3c2iter;
                                    private IndexEnumerator<E3C3> e3c3iter;
                                    private IndexEnumerator<E3C4> e3c4iter;
                                    /// <summary>
                                    /// Every enumerator is created here once and reused by each
                                    /// Exec. Only the second entity-1 table is filtered.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, E3Components4cccc<E3C1, E3C2, E3C3, E3C4> e3c) {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        var e1c = e3c.parent.e2c.parent.e1c;
                                        e1iter = new IEnumerator<int>[2];
                                        tables1id = new ulong[2][];
                                        e1c1iter = new IndexEnumerator<E1C1>();
                                        e1iter[0] = e1c1iter;
                                        e1c2iter = new FilteredTimeIndexEnumerator<E1C2>(e1c.filter2);
                                        e1iter[1] = e1c2iter;
                                        e2iter = new IEnumerator<int>[3];
                                        tables2id = new ulong[3][];
                                        e2c1iter = new IndexEnumerator<E2C1>();
                                        e2iter[0] = e2c1iter;
                                        e2c2iter = new IndexEnumerator<E2C2>();
                                        e2iter[1] = e2c2iter;
                                        e2c3iter = new IndexEnumerator<E2C3>();
                                        e2iter[2] = e2c3iter;
                                        e3iter = new IEnumerator<int>[4];
                                        tables3id = new ulong[4][];
                                        e3c1iter = new IndexEnumerator<E3C1>();
                                        e3iter[0] = e3c1iter;
                                        e3c2iter = new IndexEnumerator<E3C2>();
                                        e3iter[1] = e3c2iter;
                                        e3c3iter = new IndexEnumerator<E3C3>();
                                        e3iter[2] = e3c3iter;
                                        e3c4iter = new IndexEnumerator<E3C4>();
                                        e3iter[3] = e3c4iter;
                                    }
                                    /// <summary>
                                    /// Same flow as the two-set Exec, with a second join step:
                                    /// entity-1/entity-2 matches are joined to entity-3 ids.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, int time, Processor<GS> f) {
                                        // Walks up the builder chain to reach the entity-2 and
                                        // entity-1 selectors.
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;
                                        var tables1 = e1c.table1(ts1);
                                        tables1id[0] = tables1.ids;
                                        e1c1iter.Reset(tables1);
                                        if (!e1c1iter.MoveNext()) return;
                                        var tables2 = e1c.table2(ts1);
                                        tables1id[1] = tables2.ids;
                                        e1c2iter.Reset(tables2, time);
                                        if (!e1c2iter.MoveNext()) return;
                                        var tables3 = e2c.table1(ts2);
                                        tables2id[0] = tables3.ids;
                                        e2c1iter.Reset(tables3);
                                        if (!e2c1iter.MoveNext()) return;
                                        var tables4 = e2c.table2(ts2);
                                        tables2id[1] = tables4.ids;
                                        e2c2iter.Reset(tables4);
                                        if (!e2c2iter.MoveNext()) return;
                                        var tables5 = e2c.table3(ts2);
                                        tables2id[2] = tables5.ids;
                                        e2c3iter.Reset(tables5);
                                        if (!e2c3iter.MoveNext()) return;
                                        // Entity-3 tables follow the same fetch-reset-check
                                        // pattern. Any empty one ends Exec before buffers are
                                        // borrowed.
                                        var tables6 = e3c.table1(ts3);
                                        tables3id[0] = tables6.ids;
                                        e3c1iter.Reset(tables6);
                                        if (!e3c1iter.MoveNext()) return;
                                        var tables7 = e3c.table2(ts3);
                                        tables3id[1] = tables7.ids;
                                        e3c2iter.Reset(tables7);
                                        if (!e3c2iter.MoveNext()) return;
                                        var tables8 = e3c.table3(ts3);
                                        tables3id[2] = tables8.ids;
                                        e3c3iter.Reset(tables8);
                                        if (!e3c3iter.MoveNext()) return;
                                        var tables9 = e3c.table4(ts3);
                                        tables3id[3] = tables9.ids;
                                        e3c4iter.Reset(tables9);
                                        if (!e3c4iter.MoveNext()) return;
                                        // Row-index lists sized two, three and four to match each
                                        // set's table count.
                                        int[][] idx1 = queryExecutor.GetIdxBufferList(2);
                                        int[][] idx2 = queryExecutor.GetIdxBufferList(3);
                                        int[][] idx3 = queryExecutor.GetIdxBufferList(4);
                                        ulong[] id1 = queryExecutor.GetIDBuffer();
                                        ulong[] id2 = queryExecutor.GetIDBuffer();
                                        ulong[] id3 = queryExecutor.GetIDBuffer();
                                        try {
                                            int num1 = QueryExecutor.GatherEntity(id1, idx1, tables1id, e1iter);
                                            int num2 = QueryExecutor.GatherEntity(id2, idx2, tables2id, e2iter);
                                            int num3 = QueryExecutor.GatherEntity(id3, idx3, tables3id, e3iter);
                                            // Join buffers are borrowed only when at least one set
                                            // gathered an entity.
                                            if (num1 + num2 + num3 > 0) {
                                                ulong[] tempIDBuffer = queryExecutor.GetIDBuffer();
                                                int[] rightIdxBuffer = queryExecutor.GetIdxBuffer();
                                                int[] leftIdxBuffer = queryExecutor.GetIdxBuffer();
                                                int[,] matchIdxBuffer = queryExecutor.GetJoinIdxBuffer();
                                                int[,] idxBuffer = queryExecutor.GetJoinIdxBuffer();
                                                try {
                                                    // Level 0: one candidate per entity-1 entry, keyed
                                                    // through its E1C2 row, as in the two-set Exec.
                                                    for (int i = 0; i < num1; i++) matchIdxBuffer[i, 0] = i;
                                                    queryExecutor.FillReferences(tempIDBuffer, num1, matchIdxBuffer, idxBuffer, 0, tables2.data, idx1[1], e2c.parent.key, 1);
                                                    // num6 is the number of entity-1/entity-2 pairs that
                                                    // matched.
                                                    int num6 = QueryExecutor.Join(tempIDBuffer, num1, id2, num2, rightIdxBuffer, leftIdxBuffer);
                                                    // Compacts the matches into matchIdxBuffer rows of
                                                    // (entity-1 position, entity-2 position) as input
                                                    // for the level-1 FillReferences. Writing
                                                    // matchIdxBuffer while reading idxBuffer depends on
                                                    // them being separate buffers. Both index buffers
                                                    // are read here before the next Join overwrites
                                                    // them.
                                                    for (int i = 0; i < num6; i++) {
                                                        var a = rightIdxBuffer[i];
                                                        matchIdxBuffer[i, 0] = idxBuffer[a, 0];
                                                        matchIdxBuffer[i, 1] = leftIdxBuffer[i];
                                                    }
                                                    // Level 1: the third-level key is applied to each
                                                    // pair's E2C3 row (through idx2[2]), producing keys
                                                    // in tempIDBuffer and rows in idxBuffer whose
                                                    // columns 0 and 1 are read below.
                                                    queryExecutor.FillReferences(tempIDBuffer, num6, matchIdxBuffer, idxBuffer, 1, tables5.data, idx2[2], e3c.parent.key, 2);
                                                    // Matches the pair keys against the entity-3 ids.
                                                    // rightIdxBuffer gives the pair and leftIdxBuffer
                                                    // gives the entity-3 position.
                                                    int num7 = QueryExecutor.Join(tempIDBuffer, num6, id3, num3, rightIdxBuffer, leftIdxBuffer);
                                                    for (int i = 0; i < num7; i++) {
                                                        var a = rightIdxBuffer[i];
                                                        // Example: if match i has a = 2 and idxBuffer row 2
                                                        // is (5, 1), then entity-1 entry 5 and entity-2
                                                        // entry 1 are passed with entity-3 entry b.
                                                        var a_id = idxBuffer[a, 0];
                                                        var b_id = idxBuffer[a, 1];
                                                        var b = leftIdxBuffer[i];
                                                        // Every component is passed by ref, so writes by f
                                                        // go straight into the nine tables.
                                                        f(gs,
                                                            id1[a_id], ref tables1.data[idx1[0][a_id]], ref tables2.data[idx1[1][a_id]],
                                                            id2[b_id], ref tables3.data[idx2[0][b_id]], ref tables4.data[idx2[1][b_id]], ref tables5.data[idx2[2][b_id]],
                                                            id3[b], ref tables6.data[idx3[0][b]], ref tables7.data[idx3[1][b]], ref tables8.data[idx3[2][b]], ref tables9.data[idx3[3][b]]);
                                                    }
                                                } catch (QueryExecutor.HandledException) {
                                                    // Already reported, so it is passed through
                                                    // untouched.
                                                    throw;
                                                } catch (Exception ex) {
                                                    // Reported once, then wrapped so that the outer
                                                    // catch does not report it again.
                                                    queryExecutor.HandleException(ex);
                                                    throw new QueryExecutor.HandledException(ex);
                                                } finally {
                                                    // Join buffers go back before the gather buffers
                                                    // released by the outer finally.
                                                    queryExecutor.ReleaseJoinIdxBuffer(idxBuffer);
                                                    queryExecutor.ReleaseJoinIdxBuffer(matchIdxBuffer);
                                                    queryExecutor.ReleaseIdxBuffer(leftIdxBuffer);
                                                    queryExecutor.ReleaseIdxBuffer(rightIdxBuffer);
                                                    queryExecutor.ReleaseIDBuffer(tempIDBuffer);
                                                }
                                            }
                                        } catch (QueryExecutor.HandledException) {
                                            throw;
                                        } catch (Exception ex) {
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        } finally {
                                            // Returns all six gather buffers, with list sizes
                                            // matching the borrow calls.
                                            queryExecutor.ReleaseIDBuffer(id3);
                                            queryExecutor.ReleaseIDBuffer(id2);
                                            queryExecutor.ReleaseIDBuffer(id1);
                                            queryExecutor.ReleaseIdxBufferList(idx3, 4);
                                            queryExecutor.ReleaseIdxBufferList(idx2, 3);
                                            queryExecutor.ReleaseIdxBufferList(idx1, 2);
                                        }
                                    }
                                    /// <summary>
                                    /// Callback for one joined triple: each entity's id followed by
                                    /// refs to its components, in table-selector order.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3, ref E3C4 e3c4);
                                }
                                /// <summary>
                                /// Each call builds a new Prepared with fresh enumerators bound to
                                /// queryExecutor.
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
