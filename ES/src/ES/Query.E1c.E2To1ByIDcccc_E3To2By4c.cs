/*
 * Runs prepared entity queries in which entity 1 has one component table, entity 2 has four or
 * six, and an optional entity 3 has one, calling a delegate once per matched combination with IDs
 * and refs into the component data. Component-list objects hold Func selectors that pick each
 * table from a per-entity state value, and Prepare wraps one of them in a Prepared object. Exec
 * resolves the tables, gathers rows per entity through QueryExecutor, joins entity 1 to entity 2,
 * and then joins entity 3 on a key read from the last entity 2 component. Pooled buffers are
 * returned in finally blocks, and failures surface as QueryExecutor.HandledException.
 */
using System;

namespace ES {
    public partial class Query {

        public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
            public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
                public partial class Entity2JoinTo1ByID<TS2> where TS2 : new() {
                    public partial class E2Components4cccc<E2C1, E2C2, E2C3, E2C4> where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() {
                        public partial class Entity3JoinTo2By4<TS3> where TS3 : new() {
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                                /// <summary>
                                /// Reusable executor for entity 1 with one component, entity 2 with
                                /// four, and entity 3 with one, joined on entity 2's fourth
                                /// component. For each entity it keeps an IEnumerator&lt;int&gt;
                                /// array and a ulong[][] of ID arrays with the same slot order as
                                /// the components, so slot i belongs to component i. Exec rewrites
                                /// these fields on every call, so concurrent Exec calls on one
                                /// instance share the same enumerators and slots.
                                /// </summary>
                                public class Prepared {
                                    /// <summary>
                                    /// Source of pooled buffers and of the gather, join, fill and
                                    /// exception-reporting helpers that Exec uses.
                                    /// </summary>
                                    public QueryExecutor queryExecutor;
                                    /// <summary>
                                    /// Entity 3 component list; Exec reaches entity 2 through
                                    /// e3c.parent.e2c and entity 1 through e2c.parent.e1c.
                                    /// </summary>
                                    public E3Components1c<E3C1> e3c;
                                    /// <summary>
                                    /// Holds the same object as e1c1iter, typed as
                                    /// IEnumerator&lt;int&gt; so that GatherEntity can take all of
                                    /// an entity's enumerators as one array.
                                    /// </summary>
                                    private System.Collections.Generic.IEnumerator<int>[] e1iter;
                                    /// <summary>
                                    /// Exec stores table1.ids in slot 0 and passes the array to
                                    /// GatherEntity together with e1iter, slot for slot.
                                    /// </summary>
                                    private ulong[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;
                                    /// <summary>
                                    /// Four slots in E2C1..E2C4 order, paired index by index with
                                    /// tables2id.
                                    /// </summary>
                                    private System.Collections.Generic.IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;
                                    private IndexEnumerator<E2C2> e2c2iter;
                                    private IndexEnumerator<E2C3> e2c3iter;
                                    private IndexEnumerator<E2C4> e2c4iter;
                                    /// <summary>
                                    /// Single slot for entity 3's only component, paired with
                                    /// tables3id.
                                    /// </summary>
                                    private System.Collections.Generic.IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;
                                    /// <summary>
                                    /// Only allocates and wires the enumerators; no table is read
                                    /// here, so the selectors are consulted afresh on each Exec.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;
                                        // The array lengths 1, 4 and 1 equal the component counts
                                        // and must agree with the GetIdxBufferList sizes in Exec.
                                        // Each typed enumerator is kept in a field so Exec can
                                        // call Reset on it, and it also sits in its array slot.
                                        e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                        tables1id = new ulong[1][];
                                        e1c1iter = new IndexEnumerator<E1C1>(); e1iter[0] = e1c1iter;
                                        e2iter = new System.Collections.Generic.IEnumerator<int>[4];
                                        tables2id = new ulong[4][];
                                        e2c1iter = new IndexEnumerator<E2C1>(); e2iter[0] = e2c1iter;
                                        e2c2iter = new IndexEnumerator<E2C2>(); e2iter[1] = e2c2iter;
                                        e2c3iter = new IndexEnumerator<E2C3>(); e2iter[2] = e2c3iter;
                                        e2c4iter = new IndexEnumerator<E2C4>(); e2iter[3] = e2c4iter;
                                        e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                                        tables3id = new ulong[1][];
                                        e3c1iter = new IndexEnumerator<E3C1>(); e3iter[0] = e3c1iter;
                                    }
                                    /// <summary>
                                    /// Calls f once per matched entity 1, entity 2 and entity 3
                                    /// combination; ts1, ts2 and ts3 feed the table selectors, and
                                    /// gs is passed to f untouched. If any of the six tables yields
                                    /// no first element, it returns before renting buffers and f is
                                    /// never called.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;
                                        // Each line resolves a table, records its ID array in that
                                        // component's slot and rewinds its enumerator. The
                                        // following MoveNext tests for emptiness and leaves the
                                        // enumerator advanced once before GatherEntity receives
                                        // it.
                                        var table1 = e1c.table1(ts1); tables1id[0] = table1.ids; e1c1iter.Reset(table1);
                                        // An empty component table leaves nothing to match, so the
                                        // method exits with nothing rented and nothing to release.
                                        if (!e1c1iter.MoveNext()) return;
                                        var table2 = e2c.table1(ts2); tables2id[0] = table2.ids; e2c1iter.Reset(table2);
                                        if (!e2c1iter.MoveNext()) return;
                                        var table3 = e2c.table2(ts2); tables2id[1] = table3.ids; e2c2iter.Reset(table3);
                                        if (!e2c2iter.MoveNext()) return;
                                        var table4 = e2c.table3(ts2); tables2id[2] = table4.ids; e2c3iter.Reset(table4);
                                        if (!e2c3iter.MoveNext()) return;
                                        var table5 = e2c.table4(ts2); tables2id[3] = table5.ids; e2c4iter.Reset(table5);
                                        if (!e2c4iter.MoveNext()) return;
                                        var table6 = e3c.table1(ts3); tables3id[0] = table6.ids; e3c1iter.Reset(table6);
                                        if (!e3c1iter.MoveNext()) return;
                                        // Rented only after every table proved non-empty. The list
                                        // sizes 1, 4 and 1 are repeated in the
                                        // ReleaseIdxBufferList calls, so a change to a component
                                        // count has to be made in both places.
                                        var idxBufferList1 = queryExecutor.GetIdxBufferList(1);
                                        var idxBufferList2 = queryExecutor.GetIdxBufferList(4);
                                        var idxBufferList3 = queryExecutor.GetIdxBufferList(1);
                                        var idBuffer1 = queryExecutor.GetIDBuffer();
                                        var idBuffer2 = queryExecutor.GetIDBuffer();
                                        var idBuffer3 = queryExecutor.GetIDBuffer();
                                        // Everything rented above goes back in the matching
                                        // finally, whether gathering, joining or f throws.
                                        try {
                                        // Each call fills the entity's ID buffer and one index
                                        // list per component, and returns the row count. Below,
                                        // idxBufferListN[c][i] is used as gathered entity i's row
                                        // in component table c's data array.
                                        var count1 = QueryExecutor.GatherEntity(idBuffer1, idxBufferList1, tables1id, e1iter);
                                        var count2 = QueryExecutor.GatherEntity(idBuffer2, idxBufferList2, tables2id, e2iter);
                                        var count3 = QueryExecutor.GatherEntity(idBuffer3, idxBufferList3, tables3id, e3iter);
                                        // This is a sum, so the join stage runs if any entity
                                        // gathered rows; an entity with none passes a zero count
                                        // into its Join.
                                        var totalCount = count1 + count2 + count3;
                                        if (totalCount > 0) {
                                            // Join-stage buffers, rented only when there is
                                            // something to join and returned in the inner finally.
                                            var Join0idBuffer = queryExecutor.GetIDBuffer();
                                            var Join1indices = queryExecutor.GetIdxBuffer();
                                            var Join2indices = queryExecutor.GetIdxBuffer();
                                            var joinIndices1 = queryExecutor.GetJoinIdxBuffer();
                                            var joinIndices2 = queryExecutor.GetJoinIdxBuffer();
                                            try {
                                                {
                                                    // Seeds joinIndices1 with one single-column tuple
                                                    // per gathered entity 1, where tuple i holds i;
                                                    // these are the starting tuples of the join chain.
                                                    for (int Join0idx = 0; Join0idx < count1; Join0idx++) joinIndices1[Join0idx, 0] = Join0idx;
                                                    // Builds Join0idBuffer, the left side of the first
                                                    // Join, from entity 1's ID table for the count1
                                                    // tuples, using tuple column 0 and width 1. After
                                                    // this call the code reads joinIndices2[p, 0] as the
                                                    // entity 1 index behind position p of Join0idBuffer.
                                                    queryExecutor.FillIDReferences(Join0idBuffer, count1, joinIndices1, joinIndices2, 0, table1.ids, idxBufferList1[0], 1);
                                                    // Returns the number of matched pairs. Pair k links
                                                    // Join0idBuffer position Join1indices[k] to gathered
                                                    // entity 2 index Join2indices[k].
                                                    var Join1totalCount = QueryExecutor.Join(Join0idBuffer, count1, idBuffer2, count2, Join1indices, Join2indices);
                                                    // Rebuilds joinIndices1 as two-column tuples (entity
                                                    // 1 index, entity 2 index), one per pair. This has
                                                    // to finish before the second Join, because that
                                                    // call receives the same Join1indices and
                                                    // Join2indices buffers. Example: with
                                                    // Join1indices[0] = 1, joinIndices2[1, 0] = 1 and
                                                    // Join2indices[0] = 0, tuple 0 becomes (1, 0).
                                                    for (int Join1idx = 0; Join1idx < Join1totalCount; Join1idx++) { var Join0idx = Join1indices[Join1idx]; joinIndices1[Join1idx, 0] = joinIndices2[Join0idx, 0]; joinIndices1[Join1idx, 1] = Join2indices[Join1idx]; }
                                                    // Rebuilds Join0idBuffer as the left side of the
                                                    // second join. It passes tuple column 1 (entity 2),
                                                    // the fourth entity 2 component's data with its
                                                    // index list idxBufferList2[3], the key selector
                                                    // held on the entity 3 join level, and the new tuple
                                                    // width of 2.
                                                    queryExecutor.FillReferences(Join0idBuffer, Join1totalCount, joinIndices1, joinIndices2, 1, table5.data, idxBufferList2[3], e3c.parent.key, 2);
                                                    // Matches those keys against entity 3's gathered
                                                    // IDs. Pair k links Join0idBuffer position
                                                    // Join1indices[k] to entity 3 index Join2indices[k].
                                                    var Join2totalCount = QueryExecutor.Join(Join0idBuffer, Join1totalCount, idBuffer3, count3, Join1indices, Join2indices);
                                                    // One f call per match that survives both joins.
                                                    for (int Join2idx = 0; Join2idx < Join2totalCount; Join2idx++) {
                                                        // Despite the names, Join0idx below is the entity 1
                                                        // index, Join2idx1 is the entity 2 index and
                                                        // Join1idx1 is the entity 3 index. The first two are
                                                        // read from the joinIndices2 tuple at the matched
                                                        // join position.
                                                        var Join1idx = Join1indices[Join2idx];
                                                        var Join0idx = joinIndices2[Join1idx, 0];
                                                        var Join2idx1 = joinIndices2[Join1idx, 1];
                                                        var Join1idx1 = Join2indices[Join2idx];
                                                        // IDs are read from the ID buffers by gathered
                                                        // index. Each component ref goes through that
                                                        // component's index list to its row in table.data,
                                                        // so writes made through the ref change the table's
                                                        // data.
                                                        f(
                                                            gs,
                                                            idBuffer1[Join0idx],
                                                            ref table1.data[idxBufferList1[0][Join0idx]],
                                                            idBuffer2[Join2idx1],
                                                            ref table2.data[idxBufferList2[0][Join2idx1]],
                                                            ref table3.data[idxBufferList2[1][Join2idx1]],
                                                            ref table4.data[idxBufferList2[2][Join2idx1]],
                                                            ref table5.data[idxBufferList2[3][Join2idx1]],
                                                            idBuffer3[Join1idx1],
                                                            ref table6.data[idxBufferList3[0][Join1idx1]]);
                                                    }
                                                }
                                            }
                                            catch (QueryExecutor.HandledException) {
                                                // Already reported at a deeper level, so it is
                                                // rethrown unchanged and HandleException runs only
                                                // once per failure.
                                                throw;
                                            }
                                            catch (Exception ex) {
                                                // Any other failure, including one thrown by f, is
                                                // reported to the QueryExecutor and then wrapped, so
                                                // the outer catch only rethrows it.
                                                queryExecutor.HandleException(ex);
                                                throw new QueryExecutor.HandledException(ex);
                                            }
                                            finally {
                                                // Returns the join-stage buffers in reverse order of
                                                // renting.
                                                queryExecutor.ReleaseJoinIdxBuffer(joinIndices2);
                                                queryExecutor.ReleaseJoinIdxBuffer(joinIndices1);
                                                queryExecutor.ReleaseIdxBuffer(Join2indices);
                                                queryExecutor.ReleaseIdxBuffer(Join1indices);
                                                queryExecutor.ReleaseIDBuffer(Join0idBuffer);
                                            }
                                        }
                                        }
                                        catch (QueryExecutor.HandledException) {
                                            // Lets the wrapped exception from the join stage pass
                                            // without a second report.
                                            throw;
                                        }
                                        catch (Exception ex) {
                                            // Mainly catches failures from the GatherEntity calls,
                                            // which run outside the inner try.
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        }
                                        finally {
                                            // Releases in reverse order of renting; the counts 1,
                                            // 4 and 1 match the ones requested.
                                            queryExecutor.ReleaseIDBuffer(idBuffer3);
                                            queryExecutor.ReleaseIDBuffer(idBuffer2);
                                            queryExecutor.ReleaseIDBuffer(idBuffer1);
                                            queryExecutor.ReleaseIdxBufferList(idxBufferList3, 1);
                                            queryExecutor.ReleaseIdxBufferList(idxBufferList2, 4);
                                            queryExecutor.ReleaseIdxBufferList(idxBufferList1, 1);
                                        }
                                    }
                                    /// <summary>
                                    /// Parameters follow entity order: each entity's ID, then refs
                                    /// to its components in component order.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4, ulong e3id, ref E3C1 e3c1);
                                }
                            }
                        }
                    }
                    public partial class E2Components6cccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6> where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() where E2C5 : IComponent, new() where E2C6 : IComponent, new() {
                        /// <summary>
                        /// Entity 2 join level; Exec reaches entity 1's component list through
                        /// parent.e1c.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent;
                        /// <summary>
                        /// Selectors from entity 2's state value to its six component tables; Exec
                        /// calls each one once, from table1 to table6.
                        /// </summary>
                        public Func<TS2, Table<E2C1>> table1;
                        public Func<TS2, Table<E2C2>> table2;
                        public Func<TS2, Table<E2C3>> table3;
                        public Func<TS2, Table<E2C4>> table4;
                        public Func<TS2, Table<E2C5>> table5;
                        public Func<TS2, Table<E2C6>> table6;
                        /// <summary>
                        /// Stores the selectors only; no table is read until a Prepared runs.
                        /// </summary>
                        public E2Components6cccccc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4, Func<TS2, Table<E2C5>> table5, Func<TS2, Table<E2C6>> table6) {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                            this.table3 = table3;
                            this.table4 = table4;
                            this.table5 = table5;
                            this.table6 = table6;
                        }
                        /// <summary>
                        /// Each call builds a new Prepared with its own enumerators; keep and reuse
                        /// the returned object across runs.
                        /// </summary>
                        public Prepared Prepare(QueryExecutor queryExecutor) {
                            return new Prepared(queryExecutor, this);
                        }
                        /// <summary>
                        /// Adds an entity 3 whose IDs are matched against the values that key
                        /// extracts from each E2C6 row.
                        /// </summary>
                        public Entity3JoinTo2By6<TS3> Join<TS3>(Func<TS2, Table<E2C6>> joinTable, Func<E2C6, ulong> key) where TS3 : new() {
                            return new Entity3JoinTo2By6<TS3>(this, joinTable, key);
                        }
                        /// <summary>
                        /// Two-entity form with no entity 3. It performs one Join, and each pair
                        /// goes straight to f without joinIndices1 being rebuilt.
                        /// </summary>
                        public class Prepared {
                            public QueryExecutor queryExecutor;
                            /// <summary>
                            /// Component list whose selectors and parent chain Exec reads.
                            /// </summary>
                            public E2Components6cccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6> e2c;
                            private System.Collections.Generic.IEnumerator<int>[] e1iter;
                            private ulong[][] tables1id;
                            private IndexEnumerator<E1C1> e1c1iter;
                            /// <summary>
                            /// Six slots in E2C1..E2C6 order, matching tables2id and the six index
                            /// lists rented in Exec.
                            /// </summary>
                            private System.Collections.Generic.IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter;
                            private IndexEnumerator<E2C2> e2c2iter;
                            private IndexEnumerator<E2C3> e2c3iter;
                            private IndexEnumerator<E2C4> e2c4iter;
                            private IndexEnumerator<E2C5> e2c5iter;
                            private IndexEnumerator<E2C6> e2c6iter;
                            /// <summary>
                            /// Allocates enumerators for one entity 1 component and six entity 2
                            /// components; the array lengths must stay equal to the
                            /// GetIdxBufferList sizes.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, E2Components6cccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6> e2c) {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                tables1id = new ulong[1][];
                                e1c1iter = new IndexEnumerator<E1C1>(); e1iter[0] = e1c1iter;
                                e2iter = new System.Collections.Generic.IEnumerator<int>[6];
                                tables2id = new ulong[6][];
                                e2c1iter = new IndexEnumerator<E2C1>(); e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>(); e2iter[1] = e2c2iter;
                                e2c3iter = new IndexEnumerator<E2C3>(); e2iter[2] = e2c3iter;
                                e2c4iter = new IndexEnumerator<E2C4>(); e2iter[3] = e2c4iter;
                                e2c5iter = new IndexEnumerator<E2C5>(); e2iter[4] = e2c5iter;
                                e2c6iter = new IndexEnumerator<E2C6>(); e2iter[5] = e2c6iter;
                            }
                            /// <summary>
                            /// Calls f once per matched entity 1 and entity 2 pair. It returns
                            /// without renting buffers if any of the seven tables has no first
                            /// element.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
                                var e1c = e2c.parent.e1c;
                                var table1 = e1c.table1(ts1); tables1id[0] = table1.ids; e1c1iter.Reset(table1);
                                if (!e1c1iter.MoveNext()) return;
                                // The same resolve, record, Reset and MoveNext step is repeated
                                // for each of entity 2's six tables, each into its own slot.
                                var table2 = e2c.table1(ts2); tables2id[0] = table2.ids; e2c1iter.Reset(table2);
                                if (!e2c1iter.MoveNext()) return;
                                var table3 = e2c.table2(ts2); tables2id[1] = table3.ids; e2c2iter.Reset(table3);
                                if (!e2c2iter.MoveNext()) return;
                                var table4 = e2c.table3(ts2); tables2id[2] = table4.ids; e2c3iter.Reset(table4);
                                if (!e2c3iter.MoveNext()) return;
                                var table5 = e2c.table4(ts2); tables2id[3] = table5.ids; e2c4iter.Reset(table5);
                                if (!e2c4iter.MoveNext()) return;
                                var table6 = e2c.table5(ts2); tables2id[4] = table6.ids; e2c5iter.Reset(table6);
                                if (!e2c5iter.MoveNext()) return;
                                var table7 = e2c.table6(ts2); tables2id[5] = table7.ids; e2c6iter.Reset(table7);
                                if (!e2c6iter.MoveNext()) return;
                                // Sizes 1 and 6 are repeated in the ReleaseIdxBufferList calls
                                // below.
                                var idxBufferList1 = queryExecutor.GetIdxBufferList(1);
                                var idxBufferList2 = queryExecutor.GetIdxBufferList(6);
                                var idBuffer1 = queryExecutor.GetIDBuffer();
                                var idBuffer2 = queryExecutor.GetIDBuffer();
                                try {
                                // Returned counts are the row counts used for each entity's ID
                                // buffer and index lists.
                                var count1 = QueryExecutor.GatherEntity(idBuffer1, idxBufferList1, tables1id, e1iter);
                                var count2 = QueryExecutor.GatherEntity(idBuffer2, idxBufferList2, tables2id, e2iter);
                                // Any non-zero count enters the join stage, where a zero on either
                                // side reaches Join as a zero count.
                                var totalCount = count1 + count2;
                                if (totalCount > 0) {
                                    var Join0idBuffer = queryExecutor.GetIDBuffer();
                                    var Join1indices = queryExecutor.GetIdxBuffer();
                                    var Join2indices = queryExecutor.GetIdxBuffer();
                                    var joinIndices1 = queryExecutor.GetJoinIdxBuffer();
                                    var joinIndices2 = queryExecutor.GetJoinIdxBuffer();
                                    try {
                                        {
                                            // One single-column tuple per entity 1 row, holding
                                            // its own index.
                                            for (int Join0idx = 0; Join0idx < count1; Join0idx++) joinIndices1[Join0idx, 0] = Join0idx;
                                            // Same left side as in the three-entity case: entity 1
                                            // IDs, tuple column 0, width 1.
                                            queryExecutor.FillIDReferences(Join0idBuffer, count1, joinIndices1, joinIndices2, 0, table1.ids, idxBufferList1[0], 1);
                                            // The match count is the exact number of f calls that
                                            // follow.
                                            var Join1totalCount = QueryExecutor.Join(Join0idBuffer, count1, idBuffer2, count2, Join1indices, Join2indices);
                                            // Example: if Join1indices[k] = 2, joinIndices2[2, 0]
                                            // = 2 and Join2indices[k] = 5, then f receives
                                            // idBuffer1[2], entity 1's row idxBufferList1[0][2],
                                            // idBuffer2[5], and each entity 2 row
                                            // idxBufferList2[c][5].
                                            for (int Join1idx = 0; Join1idx < Join1totalCount; Join1idx++) {
                                                var Join0idx = joinIndices2[Join1indices[Join1idx], 0];
                                                var Join1idx1 = Join2indices[Join1idx];
                                                f(
                                                    gs,
                                                    idBuffer1[Join0idx],
                                                    ref table1.data[idxBufferList1[0][Join0idx]],
                                                    idBuffer2[Join1idx1],
                                                    ref table2.data[idxBufferList2[0][Join1idx1]],
                                                    ref table3.data[idxBufferList2[1][Join1idx1]],
                                                    ref table4.data[idxBufferList2[2][Join1idx1]],
                                                    ref table5.data[idxBufferList2[3][Join1idx1]],
                                                    ref table6.data[idxBufferList2[4][Join1idx1]],
                                                    ref table7.data[idxBufferList2[5][Join1idx1]]);
                                            }
                                        }
                                    }
                                    catch (QueryExecutor.HandledException) {
                                        // Passes through exceptions that were already reported.
                                        throw;
                                    }
                                    catch (Exception ex) {
                                        // Reports the failure once and wraps it, so the outer
                                        // catch rethrows it unchanged.
                                        queryExecutor.HandleException(ex);
                                        throw new QueryExecutor.HandledException(ex);
                                    }
                                    finally {
                                        // Returns the join-stage buffers even when f throws.
                                        queryExecutor.ReleaseJoinIdxBuffer(joinIndices2);
                                        queryExecutor.ReleaseJoinIdxBuffer(joinIndices1);
                                        queryExecutor.ReleaseIdxBuffer(Join2indices);
                                        queryExecutor.ReleaseIdxBuffer(Join1indices);
                                        queryExecutor.ReleaseIDBuffer(Join0idBuffer);
                                    }
                                }
                                }
                                catch (QueryExecutor.HandledException) {
                                    // A wrapped exception from the join stage leaves this method
                                    // unchanged.
                                    throw;
                                }
                                catch (Exception ex) {
                                    // Reached for failures outside the join stage, such as those
                                    // from GatherEntity.
                                    queryExecutor.HandleException(ex);
                                    throw new QueryExecutor.HandledException(ex);
                                }
                                finally {
                                    // Releases ID buffers and index lists in reverse order of
                                    // renting, with counts 6 and 1 matching the rental.
                                    queryExecutor.ReleaseIDBuffer(idBuffer2);
                                    queryExecutor.ReleaseIDBuffer(idBuffer1);
                                    queryExecutor.ReleaseIdxBufferList(idxBufferList2, 6);
                                    queryExecutor.ReleaseIdxBufferList(idxBufferList1, 1);
                                }
                            }
                            /// <summary>
                            /// Gives f the entity 1 ID and component, then the entity 2 ID and its
                            /// six components in E2C1..E2C6 order.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4, ref E2C5 e2c5, ref E2C6 e2c6);
                        }
                        public partial class Entity3JoinTo2By6<TS3> where TS3 : new() {
                            /// <summary>
                            /// Entity 2 component list; the Prepared below reads its table
                            /// selectors and, through e2c.parent.e1c, entity 1's.
                            /// </summary>
                            public E2Components6cccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6> e2c;
                            public Func<TS2, Table<E2C6>> joinTable;
                            /// <summary>
                            /// Maps an E2C6 value to the ID that Exec's second Join matches against
                            /// entity 3's IDs.
                            /// </summary>
                            public Func<E2C6, ulong> key;
                            public Entity3JoinTo2By6(E2Components6cccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6> e2c, Func<TS2, Table<E2C6>> joinTable, Func<E2C6, ulong> key) {
                                this.e2c = e2c;
                                this.joinTable = joinTable;
                                this.key = key;
                            }
                            /// <summary>
                            /// Fixes entity 3's single component type and table selector; Prepare
                            /// is called on the result.
                            /// </summary>
                            public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new() {
                                return new E3Components1c<E3C1>(this, table1);
                            }
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                                /// <summary>
                                /// Join level whose key the three-entity Exec passes to
                                /// FillReferences.
                                /// </summary>
                                public Entity3JoinTo2By6<TS3> parent;
                                /// <summary>
                                /// Selector from entity 3's state value to its component table,
                                /// called once per Exec.
                                /// </summary>
                                public Func<TS3, Table<E3C1>> table1;
                                public E3Components1c(Entity3JoinTo2By6<TS3> parent, Func<TS3, Table<E3C1>> table1) {
                                    this.parent = parent;
                                    this.table1 = table1;
                                }
                                /// <summary>
                                /// Allocates a new executor with its own enumerators for every
                                /// call.
                                /// </summary>
                                public Prepared Prepare(QueryExecutor queryExecutor) {
                                    return new Prepared(queryExecutor, this);
                                }
                                public partial class Prepared {
                                    public QueryExecutor queryExecutor;
                                    public E3Components1c<E3C1> e3c;
                                    private System.Collections.Generic.IEnumerator<int>[] e1iter;
                                    private ulong[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;
                                    private System.Collections.Generic.IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;
                                    private IndexEnumerator<E2C2> e2c2iter;
                                    private IndexEnumerator<E2C3> e2c3iter;
                                    private IndexEnumerator<E2C4> e2c4iter;
                                    private IndexEnumerator<E2C5> e2c5iter;
                                    private IndexEnumerator<E2C6> e2c6iter;
                                    private System.Collections.Generic.IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;
                                    /// <summary>
                                    /// The array lengths 1, 6 and 1 equal the component counts of
                                    /// the three entities.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;
                                        e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                        tables1id = new ulong[1][];
                                        e1c1iter = new IndexEnumerator<E1C1>(); e1iter[0] = e1c1iter;
                                        e2iter = new System.Collections.Generic.IEnumerator<int>[6];
                                        tables2id = new ulong[6][];
                                        e2c1iter = new IndexEnumerator<E2C1>(); e2iter[0] = e2c1iter;
                                        e2c2iter = new IndexEnumerator<E2C2>(); e2iter[1] = e2c2iter;
                                        e2c3iter = new IndexEnumerator<E2C3>(); e2iter[2] = e2c3iter;
                                        e2c4iter = new IndexEnumerator<E2C4>(); e2iter[3] = e2c4iter;
                                        e2c5iter = new IndexEnumerator<E2C5>(); e2iter[4] = e2c5iter;
                                        e2c6iter = new IndexEnumerator<E2C6>(); e2iter[5] = e2c6iter;
                                        e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                                        tables3id = new ulong[1][];
                                        e3c1iter = new IndexEnumerator<E3C1>(); e3iter[0] = e3c1iter;
                                    }
                                    /// <summary>
                                    /// Calls f once per combination matched by both joins, and
                                    /// returns early when any of the eight tables is empty.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;
                                        var table1 = e1c.table1(ts1); tables1id[0] = table1.ids; e1c1iter.Reset(table1);
                                        if (!e1c1iter.MoveNext()) return;
                                        var table2 = e2c.table1(ts2); tables2id[0] = table2.ids; e2c1iter.Reset(table2);
                                        if (!e2c1iter.MoveNext()) return;
                                        var table3 = e2c.table2(ts2); tables2id[1] = table3.ids; e2c2iter.Reset(table3);
                                        if (!e2c2iter.MoveNext()) return;
                                        var table4 = e2c.table3(ts2); tables2id[2] = table4.ids; e2c3iter.Reset(table4);
                                        if (!e2c3iter.MoveNext()) return;
                                        var table5 = e2c.table4(ts2); tables2id[3] = table5.ids; e2c4iter.Reset(table5);
                                        if (!e2c4iter.MoveNext()) return;
                                        var table6 = e2c.table5(ts2); tables2id[4] = table6.ids; e2c5iter.Reset(table6);
                                        if (!e2c5iter.MoveNext()) return;
                                        var table7 = e2c.table6(ts2); tables2id[5] = table7.ids; e2c6iter.Reset(table7);
                                        if (!e2c6iter.MoveNext()) return;
                                        // table8 is entity 3's only component table and lands in
                                        // tables3id slot 0.
                                        var table8 = e3c.table1(ts3); tables3id[0] = table8.ids; e3c1iter.Reset(table8);
                                        if (!e3c1iter.MoveNext()) return;
                                        // List sizes 1, 6 and 1 must match the release calls in
                                        // the final finally.
                                        var idxBufferList1 = queryExecutor.GetIdxBufferList(1);
                                        var idxBufferList2 = queryExecutor.GetIdxBufferList(6);
                                        var idxBufferList3 = queryExecutor.GetIdxBufferList(1);
                                        var idBuffer1 = queryExecutor.GetIDBuffer();
                                        var idBuffer2 = queryExecutor.GetIDBuffer();
                                        var idBuffer3 = queryExecutor.GetIDBuffer();
                                        try {
                                        // The three gathers fill separate buffers, so their order
                                        // does not affect one another.
                                        var count1 = QueryExecutor.GatherEntity(idBuffer1, idxBufferList1, tables1id, e1iter);
                                        var count2 = QueryExecutor.GatherEntity(idBuffer2, idxBufferList2, tables2id, e2iter);
                                        var count3 = QueryExecutor.GatherEntity(idBuffer3, idxBufferList3, tables3id, e3iter);
                                        var totalCount = count1 + count2 + count3;
                                        if (totalCount > 0) {
                                            var Join0idBuffer = queryExecutor.GetIDBuffer();
                                            var Join1indices = queryExecutor.GetIdxBuffer();
                                            var Join2indices = queryExecutor.GetIdxBuffer();
                                            var joinIndices1 = queryExecutor.GetJoinIdxBuffer();
                                            var joinIndices2 = queryExecutor.GetJoinIdxBuffer();
                                            try {
                                                {
                                                    // Starts the tuple chain with one single-column
                                                    // tuple per entity 1 row.
                                                    for (int Join0idx = 0; Join0idx < count1; Join0idx++) joinIndices1[Join0idx, 0] = Join0idx;
                                                    // Left side of the first join, built from entity 1's
                                                    // IDs with tuple column 0 and width 1.
                                                    queryExecutor.FillIDReferences(Join0idBuffer, count1, joinIndices1, joinIndices2, 0, table1.ids, idxBufferList1[0], 1);
                                                    // Pair k links join position Join1indices[k] to
                                                    // entity 2 index Join2indices[k].
                                                    var Join1totalCount = QueryExecutor.Join(Join0idBuffer, count1, idBuffer2, count2, Join1indices, Join2indices);
                                                    // Copies each pair into a two-column tuple before
                                                    // the second Join reuses Join1indices and
                                                    // Join2indices. Example: Join1indices[3] = 0,
                                                    // joinIndices2[0, 0] = 4 and Join2indices[3] = 7
                                                    // give tuple 3 = (4, 7).
                                                    for (int Join1idx = 0; Join1idx < Join1totalCount; Join1idx++) {
                                                        var Join0idx = Join1indices[Join1idx];
                                                        joinIndices1[Join1idx, 0] = joinIndices2[Join0idx, 0];
                                                        joinIndices1[Join1idx, 1] = Join2indices[Join1idx];
                                                    }
                                                    // The key now comes from table7.data, the sixth
                                                    // entity 2 component, through idxBufferList2[5],
                                                    // using tuple column 1 and width 2.
                                                    queryExecutor.FillReferences(Join0idBuffer, Join1totalCount, joinIndices1, joinIndices2, 1, table7.data, idxBufferList2[5], e3c.parent.key, 2);
                                                    // Pair k links join position Join1indices[k] to
                                                    // entity 3 index Join2indices[k].
                                                    var Join2totalCount = QueryExecutor.Join(Join0idBuffer, Join1totalCount, idBuffer3, count3, Join1indices, Join2indices);
                                                    for (int Join2idx = 0; Join2idx < Join2totalCount; Join2idx++) {
                                                        // pairIdx selects a two-column tuple in
                                                        // joinIndices2, whose columns give the entity 1 and
                                                        // entity 2 indices; e3Idx comes straight from the
                                                        // join output.
                                                        var pairIdx = Join1indices[Join2idx];
                                                        var e1Idx = joinIndices2[pairIdx, 0];
                                                        var e2Idx = joinIndices2[pairIdx, 1];
                                                        var e3Idx = Join2indices[Join2idx];
                                                        // Each ref points into a table's data at the row
                                                        // named by that component's index list, so f edits
                                                        // the stored components in place.
                                                        f(
                                                            gs,
                                                            idBuffer1[e1Idx],
                                                            ref table1.data[idxBufferList1[0][e1Idx]],
                                                            idBuffer2[e2Idx],
                                                            ref table2.data[idxBufferList2[0][e2Idx]],
                                                            ref table3.data[idxBufferList2[1][e2Idx]],
                                                            ref table4.data[idxBufferList2[2][e2Idx]],
                                                            ref table5.data[idxBufferList2[3][e2Idx]],
                                                            ref table6.data[idxBufferList2[4][e2Idx]],
                                                            ref table7.data[idxBufferList2[5][e2Idx]],
                                                            idBuffer3[e3Idx],
                                                            ref table8.data[idxBufferList3[0][e3Idx]]);
                                                    }
                                                }
                                            }
                                            catch (QueryExecutor.HandledException) {
                                                // Rethrows already reported failures as they are.
                                                throw;
                                            }
                                            catch (Exception ex) {
                                                // A failure in the join chain or in f is reported
                                                // here once and then wrapped.
                                                queryExecutor.HandleException(ex);
                                                throw new QueryExecutor.HandledException(ex);
                                            }
                                            finally {
                                                // Returns the five join-stage buffers in reverse
                                                // order of renting.
                                                queryExecutor.ReleaseJoinIdxBuffer(joinIndices2);
                                                queryExecutor.ReleaseJoinIdxBuffer(joinIndices1);
                                                queryExecutor.ReleaseIdxBuffer(Join2indices);
                                                queryExecutor.ReleaseIdxBuffer(Join1indices);
                                                queryExecutor.ReleaseIDBuffer(Join0idBuffer);
                                            }
                                        }
                                        }
                                        catch (QueryExecutor.HandledException) {
                                            // The wrapped exception keeps its original inside it
                                            // and is not reported again.
                                            throw;
                                        }
                                        catch (Exception ex) {
                                            // Reports failures from the gather step, which lies
                                            // outside the inner try.
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        }
                                        finally {
                                            // Releases the ID buffers, then the index lists with
                                            // the same counts 1, 6 and 1 used when renting.
                                            queryExecutor.ReleaseIDBuffer(idBuffer3);
                                            queryExecutor.ReleaseIDBuffer(idBuffer2);
                                            queryExecutor.ReleaseIDBuffer(idBuffer1);
                                            queryExecutor.ReleaseIdxBufferList(idxBufferList3, 1);
                                            queryExecutor.ReleaseIdxBufferList(idxBufferList2, 6);
                                            queryExecutor.ReleaseIdxBufferList(idxBufferList1, 1);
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
