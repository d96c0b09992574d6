/*
 * Runs prepared join queries over entity tables and hands each matching row's ids and component
 * references to a caller-supplied callback. The query shapes are nested builder classes: each
 * level holds its parent, the functions that pick its component tables from a state object, and
 * for key joins the function that reads the join key. Prepare returns a Prepared object that
 * builds its enumerators and id slots once. Each Exec then resolves the tables, gathers the rows
 * of each entity, and joins them in chain order. Scratch buffers are rented from the QueryExecutor
 * and returned in finally blocks, and failures are reported to it once before being rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ES {
   public partial class Query {
 
    public partial class Entity1JoinTo0By0<TS1> where TS1:new() {
        public partial class E1Components1c<E1C1> where E1C1:IComponent, new() {
            public partial class Entity2JoinTo1ByID<TS2> where TS2:new() {
                public partial class E2Components1c<E2C1> where E2C1:IComponent, new() {
                    public partial class Entity3JoinTo2By1<TS3> where TS3:new() {
                        public partial class E3Components1c<E3C1> where E3C1:IComponent, new() {
                            public partial class Entity4JoinTo3By1<TS4> where TS4:new() {
                                public partial class E4Components1c<E4C1> where E4C1:IComponent, new() {
                                    public partial class Entity5JoinTo1ByID<TS5> where TS5:new() {
                                        public partial class E5Components1c<E5C1> where E5C1:IComponent, new() {
                                            public partial class Prepared {
                                                /// <summary>
                                                /// Callback for the five-entity chain, called once
                                                /// per joined row with each entity's id and a ref
                                                /// into its component table, so writes through the
                                                /// refs land in the table data itself.
                                                /// </summary>
                                                public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1, ulong e5id, ref E5C1 e5c1);
                                                /// <summary>
                                                /// Joins entity 1 with entity 2 by entity-1 id,
                                                /// entity 3 by a key read from entity 2's component,
                                                /// entity 4 by a key read from entity 3's component,
                                                /// and entity 5 by entity-1 id again, then calls f
                                                /// for every surviving five-way row. gs is passed
                                                /// through to f untouched. The tables are chosen
                                                /// afresh on each call from ts1 to ts5.
                                                /// </summary>
                                                public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, TS5 ts5, Processor<GS> f) {
                                                    // The builder objects for entities 4, 3 and 2 are
                                                    // reached by walking parent links up from e5c,
                                                    // because each level keeps only its own parent. The
                                                    // key functions read further down come from these
                                                    // parents.
                                                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> e4c = e5c.parent.e4c;
                                                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1> e3c = e4c.parent.e3c;
                                                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c = e3c.parent.e2c;
                                                    // Each table is resolved from its state object, its
                                                    // id array is stored in the slot GatherEntity reads,
                                                    // and the shared enumerator is rewound onto it. That
                                                    // makes the per-Prepared enumerators reusable across
                                                    // calls.
                                                    Table<E1C1> table1 = e2c.parent.e1c.table1(ts1); tables1id[0] = table1.ids; e1c1iter.Reset(table1);
                                                    // If an enumerator has no first element, that entity
                                                    // has no rows and no joined row can exist. The
                                                    // method returns before any buffer is rented, so
                                                    // there is nothing to release on this path.
                                                    if (!e1c1iter.MoveNext()) return;
                                                    Table<E2C1> table2 = e2c.table1(ts2); tables2id[0] = table2.ids; e2c1iter.Reset(table2);
                                                    if (!e2c1iter.MoveNext()) return;
                                                    Table<E3C1> table3 = e3c.table1(ts3); tables3id[0] = table3.ids; e3c1iter.Reset(table3);
                                                    if (!e3c1iter.MoveNext()) return;
                                                    Table<E4C1> table4 = e4c.table1(ts4); tables4id[0] = table4.ids; e4c1iter.Reset(table4);
                                                    if (!e4c1iter.MoveNext()) return;
                                                    Table<E5C1> table5 = e5c.table1(ts5); tables5id[0] = table5.ids; e5c1iter.Reset(table5);
                                                    if (!e5c1iter.MoveNext()) return;

                                                    // One index list per entity, because each of these
                                                    // entities contributes one component table. The
                                                    // requested count must match the count passed to
                                                    // ReleaseIdxBufferList in the outer finally.
                                                    int[][] idxb1 = queryExecutor.GetIdxBufferList(1);
                                                    int[][] idxb2 = queryExecutor.GetIdxBufferList(1);
                                                    int[][] idxb3 = queryExecutor.GetIdxBufferList(1);
                                                    int[][] idxb4 = queryExecutor.GetIdxBufferList(1);
                                                    int[][] idxb5 = queryExecutor.GetIdxBufferList(1);
                                                    // The per-entity id buffers GatherEntity fills.
                                                    // Entry r of idbuffN is the id of gathered row r,
                                                    // and idxbN[0][r] is that row's position in the
                                                    // entity's table data, which is how the callback
                                                    // later reaches both.
                                                    ulong[] idbuff1 = queryExecutor.GetIDBuffer();
                                                    ulong[] idbuff2 = queryExecutor.GetIDBuffer();
                                                    ulong[] idbuff3 = queryExecutor.GetIDBuffer();
                                                    ulong[] idbuff4 = queryExecutor.GetIDBuffer();
                                                    ulong[] idbuff5 = queryExecutor.GetIDBuffer();
                                                    // Everything that rents buffers runs inside this
                                                    // try, so the outer finally returns all ten buffers
                                                    // even when gathering, joining or the callback
                                                    // throws.
                                                    try {
                                                        // Each call returns how many rows it gathered for
                                                        // that entity, and the right-hand side of every
                                                        // later Join is limited to that count.
                                                        int t1count = QueryExecutor.GatherEntity(idbuff1, idxb1, tables1id, e1iter);
                                                        int t2count = QueryExecutor.GatherEntity(idbuff2, idxb2, tables2id, e2iter);
                                                        int t3count = QueryExecutor.GatherEntity(idbuff3, idxb3, tables3id, e3iter);
                                                        int t4count = QueryExecutor.GatherEntity(idbuff4, idxb4, tables4id, e4iter);
                                                        int t5count = QueryExecutor.GatherEntity(idbuff5, idxb5, tables5id, e5iter);
                                                        // The counts are summed, so this block runs whenever
                                                        // any entity gathered a row. An empty side then
                                                        // shows up as a zero match count from Join rather
                                                        // than being filtered out here.
                                                        int tcount = t1count + t2count + t3count + t4count + t5count;
                                                        if (tcount > 0) {
                                                            // Scratch buffers for the join pipeline. idb1 holds
                                                            // the current left-side keys. idxb and left receive
                                                            // Join's matched pairs. joinIdxb and joinLeft are
                                                            // two-dimensional row tuples, one column per entity
                                                            // joined so far.
                                                            ulong[] idb1 = queryExecutor.GetIDBuffer();
                                                            int[] idxb = queryExecutor.GetIdxBuffer();
                                                            int[] left = queryExecutor.GetIdxBuffer();
                                                            int[,] joinIdxb = queryExecutor.GetJoinIdxBuffer();
                                                            int[,] joinLeft = queryExecutor.GetJoinIdxBuffer();
                                                            try {
                                                                // Seeds the tuple table with one single-column row
                                                                // per entity-1 row, so row i points at gathered row
                                                                // i. For t1count 3 this gives rows [0], [1], [2].
                                                                for (int i = 0; i < t1count; i++) {
                                                                    joinIdxb[i, 0] = i;
                                                                }
                                                                // Builds the left keys for the join to entity 2 from
                                                                // tuple column 0, reading each key from table1.ids
                                                                // at that row's table index, because entity 2 joins
                                                                // on entity 1's id. The last argument is the tuple
                                                                // width carried so far, 1 here. The loop below reads
                                                                // joinLeft, so this call is where joinLeft gets its
                                                                // rows.
                                                                queryExecutor.FillIDReferences(idb1, t1count, joinIdxb, joinLeft, 0, table1.ids, idxb1[0], 1);
                                                                // Returns the number of matches j1. For match i,
                                                                // idxb[i] is read as a row of joinLeft and left[i]
                                                                // as a row of entity 2's gathered buffers. The same
                                                                // idxb and left arrays are overwritten by every
                                                                // later Join.
                                                                int j1 = QueryExecutor.Join(idb1, t1count, idbuff2, t2count, idxb, left);
                                                                // Rebuilds the tuples for the matched rows only,
                                                                // copying the left columns from joinLeft and
                                                                // appending the entity-2 row. If left-side row 2
                                                                // held [5] and matched entity-2 row 7, the new tuple
                                                                // i is [5, 7]. One left row can match several right
                                                                // rows and so appear more than once.
                                                                for (int i = 0; i < j1; i++) {
                                                                    int k = idxb[i];
                                                                    joinIdxb[i, 0] = joinLeft[k, 0];
                                                                    joinIdxb[i, 1] = left[i];
                                                                }
                                                                // The next left keys come from tuple column 1, the
                                                                // entity-2 row, by applying entity 3's key function
                                                                // to table2.data at that row's index. The width is
                                                                // now 2. The key function belongs to entity 3's join
                                                                // node, reached through e3c.parent.
                                                                queryExecutor.FillReferences(idb1, j1, joinIdxb, joinLeft, 1, table2.data, idxb2[0], e3c.parent.key, 2);
                                                                // Joins the keyed rows against entity 3's gathered
                                                                // ids. j2 can be zero, in which case the loops that
                                                                // follow do nothing and the callback is never
                                                                // reached.
                                                                int j2 = QueryExecutor.Join(idb1, j1, idbuff3, t3count, idxb, left);
                                                                // Extends each matched tuple to three columns:
                                                                // entity 1 and entity 2 rows from joinLeft, then the
                                                                // matching entity-3 row.
                                                                for (int i = 0; i < j2; i++) {
                                                                    int k = idxb[i];
                                                                    joinIdxb[i, 0] = joinLeft[k, 0];
                                                                    joinIdxb[i, 1] = joinLeft[k, 1];
                                                                    joinIdxb[i, 2] = left[i];
                                                                }
                                                                // Same step for entity 4: keys are read from entity
                                                                // 3's component through tuple column 2, using entity
                                                                // 4's key function, with width 3.
                                                                queryExecutor.FillReferences(idb1, j2, joinIdxb, joinLeft, 2, table3.data, idxb3[0], e4c.parent.key, 3);
                                                                int j3 = QueryExecutor.Join(idb1, j2, idbuff4, t4count, idxb, left);
                                                                for (int i = 0; i < j3; i++) {
                                                                    int k = idxb[i];
                                                                    joinIdxb[i, 0] = joinLeft[k, 0];
                                                                    joinIdxb[i, 1] = joinLeft[k, 1];
                                                                    joinIdxb[i, 2] = joinLeft[k, 2];
                                                                    joinIdxb[i, 3] = left[i];
                                                                }
                                                                // Entity 5 joins to entity 1 by id, so the keys come
                                                                // back to tuple column 0 and table1.ids rather than
                                                                // the latest entity's data. The width is 4, because
                                                                // all four columns must survive this join.
                                                                queryExecutor.FillIDReferences(idb1, j3, joinIdxb, joinLeft, 0, table1.ids, idxb1[0], 4);
                                                                // Final join against entity 5's gathered ids. Only
                                                                // the j4 matches reach the callback.
                                                                int j4 = QueryExecutor.Join(idb1, j3, idbuff5, t5count, idxb, left);
                                                                // The last tuples are not stored. Each entity's row
                                                                // is read straight from joinLeft and left, then
                                                                // mapped through idbuffN for the id and through
                                                                // idxbN[0] for the data slot.
                                                                for (int i = 0; i < j4; i++) {
                                                                    int k = idxb[i];
                                                                    int k1 = joinLeft[k,0];
                                                                    int k2 = joinLeft[k,1];
                                                                    int k3 = joinLeft[k,2];
                                                                    int k4 = joinLeft[k,3];
                                                                    int l = left[i];
                                                                    // The callback runs inside the try, so an exception
                                                                    // it throws is reported and wrapped like any other,
                                                                    // and every rented buffer is still released.
                                                                    f(gs, idbuff1[k1], ref table1.data[idxb1[0][k1]], idbuff2[k2], ref table2.data[idxb2[0][k2]], idbuff3[k3], ref table3.data[idxb3[0][k3]], idbuff4[k4], ref table4.data[idxb4[0][k4]], idbuff5[l], ref table5.data[idxb5[0][l]]);
                                                                }
                                                            }
                                                            catch (QueryExecutor.HandledException) { throw; }
                                                            catch (Exception e) {
                                                                // The executor is told about the failure once, here
                                                                // at the innermost level. The wrapped
                                                                // HandledException is then let through unchanged by
                                                                // the outer catch, so HandleException is not called
                                                                // a second time.
                                                                queryExecutor.HandleException(e);
                                                                throw new QueryExecutor.HandledException(e);
                                                            }
                                                            finally {
                                                                // Releases the join scratch buffers in reverse order
                                                                // of renting, before the outer finally returns the
                                                                // gather buffers.
                                                                queryExecutor.ReleaseJoinIdxBuffer(joinLeft);
                                                                queryExecutor.ReleaseJoinIdxBuffer(joinIdxb);
                                                                queryExecutor.ReleaseIdxBuffer(left);
                                                                queryExecutor.ReleaseIdxBuffer(idxb);
                                                                queryExecutor.ReleaseIDBuffer(idb1);
                                                            }
                                                        }
                                                    }
                                                    catch (QueryExecutor.HandledException) { throw; }
                                                    catch (System.Exception e) {
                                                        queryExecutor.HandleException(e);
                                                        throw new QueryExecutor.HandledException(e);
                                                    }
                                                    finally {
                                                        // Returns the id buffers and index lists, with list
                                                        // counts matching the ones requested. This runs on
                                                        // normal exit, on the zero-count path and after any
                                                        // exception.
                                                        queryExecutor.ReleaseIDBuffer(idbuff5);
                                                        queryExecutor.ReleaseIDBuffer(idbuff4);
                                                        queryExecutor.ReleaseIDBuffer(idbuff3);
                                                        queryExecutor.ReleaseIDBuffer(idbuff2);
                                                        queryExecutor.ReleaseIDBuffer(idbuff1);
                                                        queryExecutor.ReleaseIdxBufferList(idxb5, 1);
                                                        queryExecutor.ReleaseIdxBufferList(idxb4, 1);
                                                        queryExecutor.ReleaseIdxBufferList(idxb3, 1);
                                                        queryExecutor.ReleaseIdxBufferList(idxb2, 1);
                                                        queryExecutor.ReleaseIdxBufferList(idxb1, 1);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        /// <summary>
                        /// Query level for an entity 3 that is joined to entity 2 by a key from
                        /// entity 2's component and reads two component tables. Both tables are
                        /// picked from the same TS3 state.
                        /// </summary>
                        public class E3Components2cc<E3C1, E3C2> where E3C1:IComponent, new() where E3C2:IComponent, new() {
                            public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3> parent;
                            /// <summary>
                            /// Selectors for entity 3's two component tables. Exec calls both with
                            /// the same ts3 value.
                            /// </summary>
                            public Func<TS3,Table<E3C1>> table1;
                            public Func<TS3,Table<E3C2>> table2;
                            public E3Components2cc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3> parent, Func<TS3,Table<E3C1>> table1, Func<TS3,Table<E3C2>> table2) {
                                this.parent = parent;
                                this.table1 = table1;
                                this.table2 = table2;
                            }
                            /// <summary>
                            /// Wraps this query level and an executor in a Prepared object, so its
                            /// enumerators and id slots are built once and reused across Exec
                            /// calls.
                            /// </summary>
                            public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1, E3C2>.Prepared Prepare(QueryExecutor queryExecutor) { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1, E3C2>.Prepared(queryExecutor, this); }
                            /// <summary>
                            /// Holds the per-entity enumerator arrays and id slots for the
                            /// three-entity query whose third entity has two components. Exec fills
                            /// and rewinds these on every call.
                            /// </summary>
                            public class Prepared {
                                public QueryExecutor queryExecutor;
                                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1, E3C2> e3c;

                                /// <summary>
                                /// For each entity, the enumerators and id arrays are paired by
                                /// position. Slot c of eNiter and tablesNid both refer to the
                                /// entity's c-th component table, and GatherEntity receives them
                                /// together.
                                /// </summary>
                                IEnumerator<int>[] e1iter;
                                ulong[][] tables1id;
                                IndexEnumerator<E1C1> e1c1iter;
                                IEnumerator<int>[] e2iter;
                                ulong[][] tables2id;
                                IndexEnumerator<E2C1> e2c1iter;
                                /// <summary>
                                /// Entity 3 has two slots, one per component table, so gathered
                                /// entity-3 rows carry an index into each table.
                                /// </summary>
                                IEnumerator<int>[] e3iter;
                                ulong[][] tables3id;
                                IndexEnumerator<E3C1> e3c1iter;
                                IndexEnumerator<E3C2> e3c2iter;
                                /// <summary>
                                /// Creates one enumerator per component table and places it in the
                                /// array GatherEntity will read. The id slots stay empty until Exec
                                /// assigns the table id arrays.
                                /// </summary>
                                public Prepared(QueryExecutor queryExecutor, E3Components2cc<E3C1, E3C2> e3c) {
                                    this.queryExecutor = queryExecutor;
                                    this.e3c = e3c;
                                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1> e1c = e3c.parent.e2c.parent.e1c;
                                    e1iter = new IEnumerator<int>[1];
                                    tables1id = new ulong[1][];
                                    e1c1iter = new IndexEnumerator<E1C1>();
                                    e1iter[0] = e1c1iter;
                                    e2iter = new IEnumerator<int>[1];
                                    tables2id = new ulong[1][];
                                    e2c1iter = new IndexEnumerator<E2C1>();
                                    e2iter[0] = e2c1iter;
                                    e3iter = new IEnumerator<int>[2];
                                    tables3id = new ulong[2][];
                                    e3c1iter = new IndexEnumerator<E3C1>();
                                    e3iter[0] = e3c1iter;
                                    e3c2iter = new IndexEnumerator<E3C2>();
                                    e3iter[1] = e3c2iter;
                                }
                                /// <summary>
                                /// Callback for this shape. Entity 3 has one id but two component
                                /// refs, one into each of its tables.
                                /// </summary>
                                public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);
                                /// <summary>
                                /// Same pipeline as the five-entity Exec, stopping after entity 3.
                                /// Entity 2 joins on entity 1's id, and entity 3 joins on a key
                                /// from entity 2's component.
                                /// </summary>
                                public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c = e3c.parent.e2c;
                                    Table<E1C1> table1 = e2c.parent.e1c.table1(ts1); tables1id[0] = table1.ids; e1c1iter.Reset(table1);
                                    if (!e1c1iter.MoveNext()) return;
                                    Table<E2C1> table2 = e2c.table1(ts2); tables2id[0] = table2.ids; e2c1iter.Reset(table2);
                                    if (!e2c1iter.MoveNext()) return;
                                    Table<E3C1> table3 = e3c.table1(ts3); tables3id[0] = table3.ids; e3c1iter.Reset(table3);
                                    if (!e3c1iter.MoveNext()) return;
                                    // Entity 3's second table goes into slot 1 with its own
                                    // enumerator. If it is empty, the method returns before
                                    // renting anything, just as when any earlier table is empty.
                                    Table<E3C2> table4 = e3c.table2(ts3); tables3id[1] = table4.ids; e3c2iter.Reset(table4);
                                    if (!e3c2iter.MoveNext()) return;

                                    int[][] idxb1 = queryExecutor.GetIdxBufferList(1);
                                    int[][] idxb2 = queryExecutor.GetIdxBufferList(1);
                                    // Two index lists for entity 3, one per component table.
                                    // Release passes the same count, 2.
                                    int[][] idxb3 = queryExecutor.GetIdxBufferList(2);
                                    ulong[] idbuff1 = queryExecutor.GetIDBuffer();
                                    ulong[] idbuff2 = queryExecutor.GetIDBuffer();
                                    ulong[] idbuff3 = queryExecutor.GetIDBuffer();
                                    try {
                                        int t1count = QueryExecutor.GatherEntity(idbuff1, idxb1, tables1id, e1iter);
                                        int t2count = QueryExecutor.GatherEntity(idbuff2, idxb2, tables2id, e2iter);
                                        // Gathers entity 3 across both of its tables. Row l has
                                        // idxb3[0][l] into the first table and idxb3[1][l] into
                                        // the second.
                                        int t3count = QueryExecutor.GatherEntity(idbuff3, idxb3, tables3id, e3iter);
                                        int tcount = t1count + t2count + t3count;
                                        if (tcount > 0) {
                                            ulong[] idb1 = queryExecutor.GetIDBuffer();
                                            int[] idxb = queryExecutor.GetIdxBuffer();
                                            int[] left = queryExecutor.GetIdxBuffer();
                                            int[,] joinIdxb = queryExecutor.GetJoinIdxBuffer();
                                            int[,] joinLeft = queryExecutor.GetJoinIdxBuffer();
                                            try {
                                                // One tuple per entity-1 row, as in the five-entity
                                                // pipeline.
                                                for (int i = 0; i < t1count; i++) {
                                                    joinIdxb[i, 0] = i;
                                                }
                                                // Entity 2 joins on entity 1's id, so keys come from
                                                // table1.ids through column 0, with width 1.
                                                queryExecutor.FillIDReferences(idb1, t1count, joinIdxb, joinLeft, 0, table1.ids, idxb1[0], 1);
                                                int j1 = QueryExecutor.Join(idb1, t1count, idbuff2, t2count, idxb, left);
                                                for (int i = 0; i < j1; i++) {
                                                    int k = idxb[i];
                                                    joinIdxb[i, 0] = joinLeft[k, 0];
                                                    joinIdxb[i, 1] = left[i];
                                                }
                                                // Keys for entity 3 are computed from entity 2's
                                                // component through tuple column 1, using the key
                                                // function on entity 3's parent node. The width is
                                                // now 2.
                                                queryExecutor.FillReferences(idb1, j1, joinIdxb, joinLeft, 1, table2.data, idxb2[0], e3c.parent.key, 2);
                                                int j2 = QueryExecutor.Join(idb1, j1, idbuff3, t3count, idxb, left);
                                                // Final join. Each match yields entity-1 and
                                                // entity-2 rows from joinLeft and the entity-3 row
                                                // from left.
                                                for (int i = 0; i < j2; i++) {
                                                    int k = idxb[i];
                                                    int k1 = joinLeft[k,0];
                                                    int k2 = joinLeft[k,1];
                                                    int l = left[i];
                                                    // Both of entity 3's components come from the same
                                                    // gathered row l, through the two index lists.
                                                    // table4 is entity 3's second table, not a fourth
                                                    // entity.
                                                    f(gs, idbuff1[k1], ref table1.data[idxb1[0][k1]], idbuff2[k2], ref table2.data[idxb2[0][k2]], idbuff3[l], ref table3.data[idxb3[0][l]], ref table4.data[idxb3[1][l]]);
                                                }
                                            }
                                            catch (QueryExecutor.HandledException) { throw; }
                                            catch (System.Exception e) {
                                                // Same handling as the other levels: report once and
                                                // wrap, so the outer catch passes it through
                                                // unchanged.
                                                queryExecutor.HandleException(e);
                                                throw new QueryExecutor.HandledException(e);
                                            }
                                            finally {
                                                // Join scratch buffers go back first. The gather
                                                // buffers are released in the outer finally.
                                                queryExecutor.ReleaseJoinIdxBuffer(joinLeft);
                                                queryExecutor.ReleaseJoinIdxBuffer(joinIdxb);
                                                queryExecutor.ReleaseIdxBuffer(left);
                                                queryExecutor.ReleaseIdxBuffer(idxb);
                                                queryExecutor.ReleaseIDBuffer(idb1);
                                            }
                                        }
                                    }
                                    catch (QueryExecutor.HandledException) { throw; }
                                    catch (System.Exception e) {
                                        queryExecutor.HandleException(e);
                                        throw new QueryExecutor.HandledException(e);
                                    }
                                    finally {
                                        queryExecutor.ReleaseIDBuffer(idbuff3);
                                        queryExecutor.ReleaseIDBuffer(idbuff2);
                                        queryExecutor.ReleaseIDBuffer(idbuff1);
                                        // Released list counts match the rented ones: 2 for entity
                                        // 3, 1 each for entities 1 and 2.
                                        queryExecutor.ReleaseIdxBufferList(idxb3, 2);
                                        queryExecutor.ReleaseIdxBufferList(idxb2, 1);
                                        queryExecutor.ReleaseIdxBufferList(idxb1, 1);
                                    }
                                }
                            }
                        }
                    }
                    /// <summary>
                    /// Query level for an entity 3 that joins to entity 1, not entity 2. Its key is
                    /// read from entity 1's component, while entity 2 still joins on entity 1's id.
                    /// </summary>
                    public class Entity3JoinTo1By1<TS3> where TS3:new() {
                        public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c;
                        public Func<TS1, Table<E1C1>> joinTable;
                        /// <summary>
                        /// Reads the join key from an entity-1 component. Exec applies it to
                        /// table1.data to build the keys matched against entity 3's ids.
                        /// </summary>
                        public Func<E1C1, ulong> key;
                        public Entity3JoinTo1By1(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c, Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) {
                            this.e2c = e2c;
                            this.joinTable = joinTable;
                            this.key = key;
                        }
                        /// <summary>
                        /// Picks entity 3's single component table and returns the level that can
                        /// be prepared.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3,Table<E3C1>> table1) where E3C1:IComponent, new() { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1>(this, table1); }
                        /// <summary>
                        /// Query level for that entity 3 with one component table. It keeps its
                        /// parent so Exec can reach the key function and the entity-1 and entity-2
                        /// table selectors.
                        /// </summary>
                        public class E3Components1c<E3C1> where E3C1:IComponent, new() {
                            public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> parent;
                            public Func<TS3,Table<E3C1>> table1;
                            public E3Components1c(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> parent, Func<TS3,Table<E3C1>> table1) {
                                this.parent = parent;
                                this.table1 = table1;
                            }
                            /// <summary>
                            /// Builds the reusable Prepared object for this three-entity shape.
                            /// </summary>
                            public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor) { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1>.Prepared(queryExecutor, this); }
                            public class Prepared {
                                public QueryExecutor queryExecutor;
                                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> e3c;

                                IEnumerator<int>[] e1iter;
                                ulong[][] tables1id;
                                IndexEnumerator<E1C1> e1c1iter;
                                IEnumerator<int>[] e2iter;
                                ulong[][] tables2id;
                                IndexEnumerator<E2C1> e2c1iter;
                                IEnumerator<int>[] e3iter;
                                ulong[][] tables3id;
                                IndexEnumerator<E3C1> e3c1iter;
                                /// <summary>
                                /// One enumerator and one id slot per entity, since each of the
                                /// three entities reads one table.
                                /// </summary>
                                public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
                                    this.queryExecutor = queryExecutor;
                                    this.e3c = e3c;
                                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1> e1c = e3c.parent.e2c.parent.e1c;
                                    e1iter = new IEnumerator<int>[1];
                                    tables1id = new ulong[1][];
                                    e1c1iter = new IndexEnumerator<E1C1>();
                                    e1iter[0] = e1c1iter;
                                    e2iter = new IEnumerator<int>[1];
                                    tables2id = new ulong[1][];
                                    e2c1iter = new IndexEnumerator<E2C1>();
                                    e2iter[0] = e2c1iter;
                                    e3iter = new IEnumerator<int>[1];
                                    tables3id = new ulong[1][];
                                    e3c1iter = new IndexEnumerator<E3C1>();
                                    e3iter[0] = e3c1iter;
                                }
                                public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);
                                /// <summary>
                                /// Joins entity 2 to entity 1 by id, then joins entity 3 on a key
                                /// read from entity 1's component, and calls f for each matching
                                /// triple.
                                /// </summary>
                                public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c = e3c.parent.e2c;
                                    Table<E1C1> table1 = e2c.parent.e1c.table1(ts1); tables1id[0] = table1.ids; e1c1iter.Reset(table1);
                                    if (!e1c1iter.MoveNext()) return;
                                    Table<E2C1> table2 = e2c.table1(ts2); tables2id[0] = table2.ids; e2c1iter.Reset(table2);
                                    if (!e2c1iter.MoveNext()) return;
                                    Table<E3C1> table3 = e3c.table1(ts3); tables3id[0] = table3.ids; e3c1iter.Reset(table3);
                                    if (!e3c1iter.MoveNext()) return;

                                    int[][] idxb1 = queryExecutor.GetIdxBufferList(1);
                                    int[][] idxb2 = queryExecutor.GetIdxBufferList(1);
                                    int[][] idxb3 = queryExecutor.GetIdxBufferList(1);
                                    ulong[] idbuff1 = queryExecutor.GetIDBuffer();
                                    ulong[] idbuff2 = queryExecutor.GetIDBuffer();
                                    ulong[] idbuff3 = queryExecutor.GetIDBuffer();
                                    try {
                                        int t1count = QueryExecutor.GatherEntity(idbuff1, idxb1, tables1id, e1iter);
                                        int t2count = QueryExecutor.GatherEntity(idbuff2, idxb2, tables2id, e2iter);
                                        int t3count = QueryExecutor.GatherEntity(idbuff3, idxb3, tables3id, e3iter);
                                        int tcount = t1count + t2count + t3count;
                                        if (tcount > 0) {
                                            ulong[] idb1 = queryExecutor.GetIDBuffer();
                                            int[] idxb = queryExecutor.GetIdxBuffer();
                                            int[] left = queryExecutor.GetIdxBuffer();
                                            int[,] joinIdxb = queryExecutor.GetJoinIdxBuffer();
                                            int[,] joinLeft = queryExecutor.GetJoinIdxBuffer();
                                            try {
                                                for (int i = 0; i < t1count; i++) {
                                                    joinIdxb[i, 0] = i;
                                                }
                                                // First join keys are entity 1's ids from
                                                // table1.ids, through tuple column 0.
                                                queryExecutor.FillIDReferences(idb1, t1count, joinIdxb, joinLeft, 0, table1.ids, idxb1[0], 1);
                                                int j1 = QueryExecutor.Join(idb1, t1count, idbuff2, t2count, idxb, left);
                                                for (int i = 0; i < j1; i++) {
                                                    int k = idxb[i];
                                                    joinIdxb[i, 0] = joinLeft[k, 0];
                                                    joinIdxb[i, 1] = left[i];
                                                }
                                                // Unlike the chained shape, the key column here is
                                                // 0. Keys are computed from table1.data for the
                                                // entity-1 row of each tuple, but the width stays 2,
                                                // so the entity-2 column is kept for the callback.
                                                queryExecutor.FillReferences(idb1, j1, joinIdxb, joinLeft, 0, table1.data, idxb1[0], e3c.parent.key, 2);
                                                // Matches those keys against entity 3's gathered
                                                // ids. A tuple whose entity-1 key finds no entity-3
                                                // row is dropped.
                                                int j2 = QueryExecutor.Join(idb1, j1, idbuff3, t3count, idxb, left);
                                                for (int i = 0; i < j2; i++) {
                                                    int k = idxb[i];
                                                    int k1 = joinLeft[k,0];
                                                    int k2 = joinLeft[k,1];
                                                    int l = left[i];
                                                    // Both entity 1 and entity 2 come from the carried
                                                    // tuple, and entity 3 from the right side of the
                                                    // last join.
                                                    f(gs, idbuff1[k1], ref table1.data[idxb1[0][k1]], idbuff2[k2], ref table2.data[idxb2[0][k2]], idbuff3[l], ref table3.data[idxb3[0][l]]);
                                                }
                                            }
                                            catch (QueryExecutor.HandledException) { throw; }
                                            catch (System.Exception e) {
                                                // Reports the failure once and wraps it, so outer
                                                // handlers pass it through unchanged.
                                                queryExecutor.HandleException(e);
                                                throw new QueryExecutor.HandledException(e);
                                            }
                                            finally {
                                                // Join scratch buffers go back before the outer
                                                // gather buffers.
                                                queryExecutor.ReleaseJoinIdxBuffer(joinLeft);
                                                queryExecutor.ReleaseJoinIdxBuffer(joinIdxb);
                                                queryExecutor.ReleaseIdxBuffer(left);
                                                queryExecutor.ReleaseIdxBuffer(idxb);
                                                queryExecutor.ReleaseIDBuffer(idb1);
                                            }
                                        }
                                    }
                                    catch (QueryExecutor.HandledException) { throw; }
                                    catch (System.Exception e) {
                                        queryExecutor.HandleException(e);
                                        throw new QueryExecutor.HandledException(e);
                                    }
                                    finally {
                                        // Returns the gather buffers with list counts of 1 each,
                                        // matching the rents for this shape.
                                        queryExecutor.ReleaseIDBuffer(idbuff3);
                                        queryExecutor.ReleaseIDBuffer(idbuff2);
                                        queryExecutor.ReleaseIDBuffer(idbuff1);
                                        queryExecutor.ReleaseIdxBufferList(idxb3, 1);
                                        queryExecutor.ReleaseIdxBufferList(idxb2, 1);
                                        queryExecutor.ReleaseIdxBufferList(idxb1, 1);
                                    }
                                }
                            }
                        }
                    }
                }
                public partial class E2Components2cc<E2C1, E2C2> where E2C1:IComponent, new() where E2C2:IComponent, new() {
                    /// <summary>
                    /// Entity 1's builder node, on which this level depends when joining to entity
                    /// 1.
                    /// </summary>
                    public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent;
                    /// <summary>
                    /// Selectors for entity 2's two component tables, both picked from the TS2
                    /// state.
                    /// </summary>
                    public Func<TS2,Table<E2C1>> table1;
                    public Func<TS2,Table<E2C2>> table2;
                    public E2Components2cc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent, Func<TS2,Table<E2C1>> table1, Func<TS2,Table<E2C2>> table2) {
                        this.parent = parent;
                        this.table1 = table1;
                        this.table2 = table2;
                    }
                    /// <summary>
                    /// Builds the reusable Prepared object for the two-entity shape whose second
                    /// entity has two components.
                    /// </summary>
                    public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Prepared Prepare(QueryExecutor queryExecutor) { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Prepared(queryExecutor, this); }
                    /// <summary>
                    /// Starts an entity-3 join keyed on entity 2's id.
                    /// </summary>
                    public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2ByID<TS3> Join<TS3>() where TS3:new() { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2ByID<TS3>(this); }
                    /// <summary>
                    /// Starts an entity-3 join whose key is read by key from an E2C2 component of
                    /// entity 2, in the table chosen by joinTable.
                    /// </summary>
                    public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3> Join<TS3>(Func<TS2, Table<E2C2>> joinTable, Func<E2C2,ulong> key) where TS3:new() { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>(this, joinTable, key); }

                    public partial class Prepared {
                        /// <summary>
                        /// Shared state for this shape's Exec: per-entity enumerator arrays, id
                        /// slots and reusable enumerators.
                        /// </summary>
                        public QueryExecutor queryExecutor;
                        public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2> e2c;
                        IEnumerator<int>[] e1iter;
                        ulong[][] tables1id;
                        IndexEnumerator<E1C1> e1c1iter;
                        IEnumerator<int>[] e2iter;
                        ulong[][] tables2id;
                        IndexEnumerator<E2C1> e2c1iter;
                        /// <summary>
                        /// Entity 2 has a second enumerator for its second component table, so its
                        /// gathered rows carry an index into each of its two tables.
                        /// </summary>
                        IndexEnumerator<E2C2> e2c2iter;
                    }
                }
            }
        }
    }
   }
}
