/*
 * Runs inner joins over the component tables of several entity kinds and passes each matching
 * combination to a callback. The builder objects nest: each Components call stores a selector that
 * picks a Table from a per-entity state value, and each join level keeps its parent plus a key
 * selector that reads a foreign key from an earlier entity's component. Prepare builds a Prepared
 * object that owns reusable enumerators. Exec resolves the tables, gathers ids and data positions
 * per entity into buffers borrowed from the QueryExecutor, joins level by level on keys, and calls
 * the Processor with ids and component references. Borrowed buffers return to the executor in
 * finally blocks, and failures reach the caller once as a HandledException.
 */
using System.Collections.Generic;
using System;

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
                    public partial class Entity5JoinTo2By1<TS5> where TS5 : new() {
                        public partial class E5Components1c<E5C1> where E5C1 : IComponent, new() {
                            public partial class Entity6JoinTo5By1<TS6> where TS6 : new() {

                                /// <summary>
                                /// Only captures the selector. No table is read until Exec runs the
                                /// selector against the TS6 value passed to that call.
                                /// </summary>
                                public E6Components1c<E6C1> Components<E6C1>(Func<TS6, Table<E6C1>> table1) where E6C1 : IComponent, new() {
                                    return new E6Components1c<E6C1>(this, table1);
                                }

                                /// <summary>
                                /// The last builder step of the six-entity chain. It holds the
                                /// entity 6 table selector and a link back through the parents to
                                /// the earlier levels, and Prepared follows that link to reach
                                /// their selectors and keys.
                                /// </summary>
                                public class E6Components1c<E6C1> where E6C1 : IComponent, new() {
                                    public Entity6JoinTo5By1<TS6> parent;
                                    /// <summary>
                                    /// Runs once per Exec on the ts6 argument, so one prepared
                                    /// query can read different state objects on different calls.
                                    /// </summary>
                                    public Func<TS6, Table<E6C1>> table1;

                                    public E6Components1c(Entity6JoinTo5By1<TS6> parent, Func<TS6, Table<E6C1>> table1) {
                                        this.parent = parent;
                                        this.table1 = table1;
                                    }

                                    /// <summary>
                                    /// The QueryExecutor given here supplies every scratch buffer
                                    /// that the Prepared object borrows and returns during Exec.
                                    /// </summary>
                                    public Prepared Prepare(QueryExecutor queryExecutor) {
                                        return new Prepared(queryExecutor, this);
                                    }

                                    /// <summary>
                                    /// Holds per-entity enumerators and single-slot arrays that are
                                    /// allocated once and reused on every Exec. Exec overwrites
                                    /// their contents on each call, so these fields are shared by
                                    /// all calls on one instance.
                                    /// </summary>
                                    public class Prepared {
                                        public QueryExecutor queryExecutor;
                                        public E6Components1c<E6C1> e6c;

                                        /// <summary>
                                        /// Each entity here reads exactly one component table, so
                                        /// its enumerator array and id-table array each have length
                                        /// one. These arrays are the shapes that GatherEntity
                                        /// accepts.
                                        /// </summary>
                                        private IEnumerator<int>[] e1iter;
                                        private ulong[][] tables1id;
                                        /// <summary>
                                        /// Stored in its own field as well as inside e1iter, so
                                        /// Exec can Reset and probe it by its concrete type before
                                        /// gathering through the array.
                                        /// </summary>
                                        private IndexEnumerator<E1C1> e1c1iter;
                                        private IEnumerator<int>[] e2iter;
                                        private ulong[][] tables2id;
                                        private IndexEnumerator<E2C1> e2c1iter;
                                        private IEnumerator<int>[] e3iter;
                                        private ulong[][] tables3id;
                                        private IndexEnumerator<E3C1> e3c1iter;
                                        private IEnumerator<int>[] e4iter;
                                        private ulong[][] tables4id;
                                        private IndexEnumerator<E4C1> e4c1iter;
                                        private IEnumerator<int>[] e5iter;
                                        private ulong[][] tables5id;
                                        private IndexEnumerator<E5C1> e5c1iter;
                                        private IEnumerator<int>[] e6iter;
                                        private ulong[][] tables6id;
                                        private IndexEnumerator<E6C1> e6c1iter;

                                        /// <summary>
                                        /// Builds one enumerator per entity and places it in slot 0
                                        /// of that entity's iterator array. The matching tablesNid
                                        /// slot stays null until Exec assigns the table's ids.
                                        /// </summary>
                                        public Prepared(QueryExecutor queryExecutor, E6Components1c<E6C1> e6c) {
                                            this.queryExecutor = queryExecutor;
                                            this.e6c = e6c;
                                            // Reading the chain dereferences each link down to the
                                            // Entity2 level. A null link there therefore throws
                                            // when the prepared query is built, not later inside
                                            // Exec.
                                            _ = e6c.parent.e5c.parent.e4c.parent.e3c.parent.e2c.parent.e1c;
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
                                            e4iter = new IEnumerator<int>[1];
                                            tables4id = new ulong[1][];
                                            e4c1iter = new IndexEnumerator<E4C1>();
                                            e4iter[0] = e4c1iter;
                                            e5iter = new IEnumerator<int>[1];
                                            tables5id = new ulong[1][];
                                            e5c1iter = new IndexEnumerator<E5C1>();
                                            e5iter[0] = e5c1iter;
                                            e6iter = new IEnumerator<int>[1];
                                            tables6id = new ulong[1][];
                                            e6c1iter = new IndexEnumerator<E6C1>();
                                            e6iter[0] = e6c1iter;
                                        }

                                        /// <summary>
                                        /// Gets its result in three phases: it resolves and probes
                                        /// each entity's table, gathers ids and data positions,
                                        /// then joins level by level and calls f once for each
                                        /// fully joined row. The ts arguments feed the table
                                        /// selectors of levels 1 to 6 in order. f receives refs
                                        /// into the table data arrays, so any writes it makes
                                        /// change the stored components.
                                        /// </summary>
                                        public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, TS5 ts5, TS6 ts6, Processor<GS> f) {
                                            // Walks up the parent links once, so each level's
                                            // table selector and join key are reachable below
                                            // without repeating the chain.
                                            E5Components1c<E5C1> e5c = e6c.parent.e5c;
                                            E4Components1c<E4C1> e4c = e5c.parent.e4c;
                                            E3Components1c<E3C1> e3c = e4c.parent.e3c;
                                            E2Components1c<E2C1> e2c = e3c.parent.e2c;

                                            // Every level follows the same steps. It runs the
                                            // selector on its state value, records the table's id
                                            // array for gathering, and points the reusable
                                            // enumerator at the table.
                                            Table<E1C1> e1table = e2c.parent.e1c.table1(ts1);
                                            tables1id[0] = e1table.ids;
                                            e1c1iter.Reset(e1table);
                                            // A joined row needs a gathered entry from every
                                            // entity. If any table yields no first element, no row
                                            // can form, so Exec returns before borrowing any
                                            // buffers.
                                            if (!e1c1iter.MoveNext()) {
                                                return;
                                            }
                                            Table<E2C1> e2table = e2c.table1(ts2);
                                            tables2id[0] = e2table.ids;
                                            e2c1iter.Reset(e2table);
                                            if (!e2c1iter.MoveNext()) {
                                                return;
                                            }
                                            Table<E3C1> e3table = e3c.table1(ts3);
                                            tables3id[0] = e3table.ids;
                                            e3c1iter.Reset(e3table);
                                            if (!e3c1iter.MoveNext()) {
                                                return;
                                            }
                                            Table<E4C1> e4table = e4c.table1(ts4);
                                            tables4id[0] = e4table.ids;
                                            e4c1iter.Reset(e4table);
                                            if (!e4c1iter.MoveNext()) {
                                                return;
                                            }
                                            Table<E5C1> e5table = e5c.table1(ts5);
                                            tables5id[0] = e5table.ids;
                                            e5c1iter.Reset(e5table);
                                            if (!e5c1iter.MoveNext()) {
                                                return;
                                            }
                                            Table<E6C1> e6table = e6c.table1(ts6);
                                            tables6id[0] = e6table.ids;
                                            e6c1iter.Reset(e6table);
                                            if (!e6c1iter.MoveNext()) {
                                                return;
                                            }

                                            // Each index list is borrowed with length one,
                                            // matching the single component table per entity. For
                                            // each gathered entry, slot 0 later holds that entry's
                                            // position in the table's data array.
                                            int[][] e1idx = queryExecutor.GetIdxBufferList(1);
                                            int[][] e2idx = queryExecutor.GetIdxBufferList(1);
                                            int[][] e3idx = queryExecutor.GetIdxBufferList(1);
                                            int[][] e4idx = queryExecutor.GetIdxBufferList(1);
                                            int[][] e5idx = queryExecutor.GetIdxBufferList(1);
                                            int[][] e6idx = queryExecutor.GetIdxBufferList(1);
                                            // Receives the gathered entity ids. The index a row
                                            // uses here is the same index it uses in the matching
                                            // idx list, which is how the callback pairs an id with
                                            // its component.
                                            ulong[] e1ids = queryExecutor.GetIDBuffer();
                                            ulong[] e2ids = queryExecutor.GetIDBuffer();
                                            ulong[] e3ids = queryExecutor.GetIDBuffer();
                                            ulong[] e4ids = queryExecutor.GetIDBuffer();
                                            ulong[] e5ids = queryExecutor.GetIDBuffer();
                                            ulong[] e6ids = queryExecutor.GetIDBuffer();
                                            // These buffers are released only by the finally
                                            // below. Any return or throw after this point still
                                            // gives them back to the executor.
                                            try {
                                                // Returns how many entries were gathered. Positions
                                                // 0 to count-1 of the ids buffer and of idx[0] are
                                                // then valid for this entity.
                                                int e1count = QueryExecutor.GatherEntity(e1ids, e1idx, tables1id, e1iter);
                                                int e2count = QueryExecutor.GatherEntity(e2ids, e2idx, tables2id, e2iter);
                                                int e3count = QueryExecutor.GatherEntity(e3ids, e3idx, tables3id, e3iter);
                                                int e4count = QueryExecutor.GatherEntity(e4ids, e4idx, tables4id, e4iter);
                                                int e5count = QueryExecutor.GatherEntity(e5ids, e5idx, tables5id, e5iter);
                                                int e6count = QueryExecutor.GatherEntity(e6ids, e6idx, tables6id, e6iter);
                                                // The join phase, with its five extra buffers, runs
                                                // only when the gathers returned something in total.
                                                if (e1count + e2count + e3count + e4count + e5count + e6count > 0) {
                                                    ulong[] joinIds = queryExecutor.GetIDBuffer();
                                                    int[] leftIdx = queryExecutor.GetIdxBuffer();
                                                    int[] rightIdx = queryExecutor.GetIdxBuffer();
                                                    // rows and refs are two-dimensional. The first index
                                                    // is a joined row, and the second is an entity
                                                    // column (0 for entity 1 up to 5 for entity 6). Each
                                                    // cell holds that entity's gathered position.
                                                    int[,] rows = queryExecutor.GetJoinIdxBuffer();
                                                    int[,] refs = queryExecutor.GetJoinIdxBuffer();
                                                    try {
                                                        try {
                                                            int joined2, joined3, joined4, joined5, joined6;
                                                            // Seeds the join with one row per gathered entity 1
                                                            // entry, where column 0 is the entry itself. For
                                                            // example, with e1count = 3 the rows become 0, 1 and
                                                            // 2.
                                                            for (int n = 0; n < e1count; n++) {
                                                                rows[n, 0] = n;
                                                            }
                                                            // The arguments are the source column (0), entity
                                                            // 1's data and index list, the key selector of the
                                                            // entity 2 join, and the number of filled columns
                                                            // (1). The loops below read refs[src, c] for columns
                                                            // below that count, so refs must mirror rows, while
                                                            // joinIds receives the keys Join matches on.
                                                            queryExecutor.FillReferences<E1C1>(joinIds, e1count, rows, refs, 0, e1table.data, e1idx[0], e2c.parent.key, 1);

                                                            // Matches the joinIds of the current rows against
                                                            // entity 2's gathered ids. For each match n it
                                                            // writes the left row into leftIdx[n] and the entity
                                                            // 2 position into rightIdx[n], and it returns the
                                                            // match count.
                                                            joined2 = QueryExecutor.Join(joinIds, e1count, e2ids, e2count, leftIdx, rightIdx);
                                                            // Rebuilds rows from the matches by copying the
                                                            // earlier columns of left row leftIdx[n] and
                                                            // appending the new entity's position. For example,
                                                            // leftIdx = [0, 2] and rightIdx = [1, 0] give row 0
                                                            // = (refs[0,0], 1) and row 1 = (refs[2,0], 0).
                                                            for (int n = 0; n < joined2; n++) {
                                                                int src = leftIdx[n];
                                                                rows[n, 0] = refs[src, 0];
                                                                rows[n, 1] = rightIdx[n];
                                                            }
                                                            // Entity 3 joins to entity 1, so the keys come from
                                                            // column 0 and entity 1's data again, now over
                                                            // joined2 rows with two columns filled.
                                                            queryExecutor.FillReferences<E1C1>(joinIds, joined2, rows, refs, 0, e1table.data, e1idx[0], e3c.parent.key, 2);

                                                            joined3 = QueryExecutor.Join(joinIds, joined2, e3ids, e3count, leftIdx, rightIdx);
                                                            for (int n = 0; n < joined3; n++) {
                                                                int src = leftIdx[n];
                                                                rows[n, 0] = refs[src, 0];
                                                                rows[n, 1] = refs[src, 1];
                                                                rows[n, 2] = rightIdx[n];
                                                            }
                                                            // Entity 4 joins to entity 3, so the keys come from
                                                            // column 2 and are read with entity 3's data and
                                                            // index list.
                                                            queryExecutor.FillReferences<E3C1>(joinIds, joined3, rows, refs, 2, e3table.data, e3idx[0], e4c.parent.key, 3);

                                                            joined4 = QueryExecutor.Join(joinIds, joined3, e4ids, e4count, leftIdx, rightIdx);
                                                            for (int n = 0; n < joined4; n++) {
                                                                int src = leftIdx[n];
                                                                rows[n, 0] = refs[src, 0];
                                                                rows[n, 1] = refs[src, 1];
                                                                rows[n, 2] = refs[src, 2];
                                                                rows[n, 3] = rightIdx[n];
                                                            }
                                                            // Entity 5 joins to entity 2, so the source column
                                                            // is 1 and the data comes from entity 2's table. The
                                                            // selector's type E2C1 must match the column chosen
                                                            // here.
                                                            queryExecutor.FillReferences<E2C1>(joinIds, joined4, rows, refs, 1, e2table.data, e2idx[0], e5c.parent.key, 4);

                                                            joined5 = QueryExecutor.Join(joinIds, joined4, e5ids, e5count, leftIdx, rightIdx);
                                                            for (int n = 0; n < joined5; n++) {
                                                                int src = leftIdx[n];
                                                                rows[n, 0] = refs[src, 0];
                                                                rows[n, 1] = refs[src, 1];
                                                                rows[n, 2] = refs[src, 2];
                                                                rows[n, 3] = refs[src, 3];
                                                                rows[n, 4] = rightIdx[n];
                                                            }
                                                            // Entity 6 joins to entity 5 through column 4 and
                                                            // entity 5's data. This call fills refs with all
                                                            // five columns, which the final loop reads.
                                                            queryExecutor.FillReferences<E5C1>(joinIds, joined5, rows, refs, 4, e5table.data, e5idx[0], e6c.parent.key, 5);

                                                            // The final match does not build rows again. Each
                                                            // match goes straight to the callback, with entity 6
                                                            // taken from rightIdx.
                                                            joined6 = QueryExecutor.Join(joinIds, joined5, e6ids, e6count, leftIdx, rightIdx);
                                                            for (int n = 0; n < joined6; n++) {
                                                                int src = leftIdx[n];
                                                                int r1 = refs[src, 0];
                                                                int r2 = refs[src, 1];
                                                                int r3 = refs[src, 2];
                                                                int r4 = refs[src, 3];
                                                                int r5 = refs[src, 4];
                                                                int r6 = rightIdx[n];
                                                                // Each id and component come from the same gathered
                                                                // position r. The data slot is found through
                                                                // idx[0][r], which maps a gathered entry to its
                                                                // index in the table's data array.
                                                                f(gs,
                                                                  e1ids[r1], ref e1table.data[e1idx[0][r1]],
                                                                  e2ids[r2], ref e2table.data[e2idx[0][r2]],
                                                                  e3ids[r3], ref e3table.data[e3idx[0][r3]],
                                                                  e4ids[r4], ref e4table.data[e4idx[0][r4]],
                                                                  e5ids[r5], ref e5table.data[e5idx[0][r5]],
                                                                  e6ids[r6], ref e6table.data[e6idx[0][r6]]);
                                                            }
                                                        } catch (QueryExecutor.HandledException) {
                                                            // Already reported by the executor, so it passes
                                                            // through unchanged. The outer catch also rethrows
                                                            // it, so HandleException runs only once per failure.
                                                            throw;
                                                        } catch (Exception ex) {
                                                            queryExecutor.HandleException(ex);
                                                            // Any other failure, including one thrown by f, is
                                                            // reported to the executor and then wrapped. The
                                                            // wrapping tells the outer handler that reporting is
                                                            // done.
                                                            throw new QueryExecutor.HandledException(ex);
                                                        }
                                                    } finally {
                                                        // Join buffers go back in reverse order of
                                                        // borrowing, before the outer finally returns the
                                                        // gather buffers.
                                                        queryExecutor.ReleaseJoinIdxBuffer(refs);
                                                        queryExecutor.ReleaseJoinIdxBuffer(rows);
                                                        queryExecutor.ReleaseIdxBuffer(rightIdx);
                                                        queryExecutor.ReleaseIdxBuffer(leftIdx);
                                                        queryExecutor.ReleaseIDBuffer(joinIds);
                                                    }
                                                }
                                                return;
                                            } catch (QueryExecutor.HandledException) {
                                                throw;
                                            } catch (Exception ex) {
                                                queryExecutor.HandleException(ex);
                                                // Covers failures in the gathers or in the buffer
                                                // calls above, which the inner handler never saw.
                                                throw new QueryExecutor.HandledException(ex);
                                            } finally {
                                                // Returns the ids and then the index lists, in
                                                // reverse order of borrowing. The length passed with
                                                // each list must equal the length it was borrowed
                                                // with.
                                                queryExecutor.ReleaseIDBuffer(e6ids);
                                                queryExecutor.ReleaseIDBuffer(e5ids);
                                                queryExecutor.ReleaseIDBuffer(e4ids);
                                                queryExecutor.ReleaseIDBuffer(e3ids);
                                                queryExecutor.ReleaseIDBuffer(e2ids);
                                                queryExecutor.ReleaseIDBuffer(e1ids);
                                                queryExecutor.ReleaseIdxBufferList(e6idx, 1);
                                                queryExecutor.ReleaseIdxBufferList(e5idx, 1);
                                                queryExecutor.ReleaseIdxBufferList(e4idx, 1);
                                                queryExecutor.ReleaseIdxBufferList(e3idx, 1);
                                                queryExecutor.ReleaseIdxBufferList(e2idx, 1);
                                                queryExecutor.ReleaseIdxBufferList(e1idx, 1);
                                            }
                                        }

                                        /// <summary>
                                        /// Called once per joined row. It receives the shared gs
                                        /// value, then an id and a reference to the component for
                                        /// each of the six entities, in join order.
                                        /// </summary>
                                        public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1, ulong e5id, ref E5C1 e5c1, ulong e6id, ref E6C1 e6c1);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public partial class Entity3JoinTo2By1<TS3> where TS3 : new() {
        /// <summary>
        /// The level above, whose parent link and entity 1 selector Prepared uses. Entity 3 joins
        /// to entity 2, not to the root.
        /// </summary>
        public E2Components1c<E2C1> e2c;
        public Func<TS2, Table<E2C1>> joinTable;
        /// <summary>
        /// Reads the foreign key from an entity 2 component. Exec applies it to column 1 and
        /// matches the result against entity 3's gathered ids.
        /// </summary>
        public Func<E2C1, ulong> key;

        public Entity3JoinTo2By1(E2Components1c<E2C1> e2c, Func<TS2, Table<E2C1>> joinTable, Func<E2C1, ulong> key) {
            this.e2c = e2c;
            this.joinTable = joinTable;
            this.key = key;
        }

        /// <summary>
        /// Stores the entity 3 table selector for a single component per row.
        /// </summary>
        public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new() {
            return new E3Components1c<E3C1>(this, table1);
        }

        /// <summary>
        /// A variant that takes two table selectors for entity 3 components. Both run on the same
        /// TS3 value.
        /// </summary>
        public E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) where E3C1 : IComponent, new() where E3C2 : IComponent, new() {
            return new E3Components2cc<E3C1, E3C2>(this, table1, table2);
        }

        public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
            public Entity3JoinTo2By1<TS3> parent;
            public Func<TS3, Table<E3C1>> table1;

            public E3Components1c(Entity3JoinTo2By1<TS3> parent, Func<TS3, Table<E3C1>> table1) {
                this.parent = parent;
                this.table1 = table1;
            }

            public Prepared Prepare(QueryExecutor queryExecutor) {
                return new Prepared(queryExecutor, this);
            }

            /// <summary>
            /// Starts a level 4 that uses only this level as its parent and takes no key selector.
            /// </summary>
            public Entity4JoinTo3ByID<TS4> Join<TS4>() where TS4 : new() {
                return new Entity4JoinTo3ByID<TS4>(this);
            }

            /// <summary>
            /// Starts a level 4 joined to entity 3. The key selector reads the foreign key from
            /// entity 3's component.
            /// </summary>
            public Entity4JoinTo3By1<TS4> Join<TS4>(Func<TS3, Table<E3C1>> joinTable, Func<E3C1, ulong> key) where TS4 : new() {
                return new Entity4JoinTo3By1<TS4>(this, joinTable, key);
            }

            /// <summary>
            /// Starts a level 4 joined back to entity 1. The key comes from an entity 1 component
            /// rather than from this level.
            /// </summary>
            public Entity4JoinTo1By1<TS4> JoinTo1<TS4>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) where TS4 : new() {
                return new Entity4JoinTo1By1<TS4>(this, joinTable, key);
            }

            /// <summary>
            /// The three-entity form of the prepared query. It reuses one enumerator per entity
            /// across Exec calls.
            /// </summary>
            public class Prepared {
                public QueryExecutor queryExecutor;
                public E3Components1c<E3C1> e3c;

                private IEnumerator<int>[] e1iter;
                private ulong[][] tables1id;
                private IndexEnumerator<E1C1> e1c1iter;
                private IEnumerator<int>[] e2iter;
                private ulong[][] tables2id;
                private IndexEnumerator<E2C1> e2c1iter;
                private IEnumerator<int>[] e3iter;
                private ulong[][] tables3id;
                private IndexEnumerator<E3C1> e3c1iter;

                /// <summary>
                /// Fills slot 0 of each single-slot iterator array with that entity's enumerator.
                /// Exec later fills each tablesNid slot.
                /// </summary>
                public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
                    this.queryExecutor = queryExecutor;
                    this.e3c = e3c;
                    // Dereferences the chain down to the Entity2 level, so a null link there
                    // throws while preparing.
                    _ = e3c.parent.e2c.parent.e1c;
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

                /// <summary>
                /// Follows the same phases as the six-entity Exec. It probes each table, gathers,
                /// joins entity 2 on entity 1 keys and entity 3 on entity 2 keys, then calls f for
                /// each match.
                /// </summary>
                public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                    E2Components1c<E2C1> e2c = e3c.parent.e2c;

                    // The entity 1 selector sits on the root level's components, two parent links
                    // above this level.
                    Table<E1C1> e1table = e2c.parent.e1c.table1(ts1);
                    tables1id[0] = e1table.ids;
                    e1c1iter.Reset(e1table);
                    if (!e1c1iter.MoveNext()) {
                        return;
                    }
                    Table<E2C1> e2table = e2c.table1(ts2);
                    tables2id[0] = e2table.ids;
                    e2c1iter.Reset(e2table);
                    if (!e2c1iter.MoveNext()) {
                        return;
                    }
                    Table<E3C1> e3table = e3c.table1(ts3);
                    tables3id[0] = e3table.ids;
                    e3c1iter.Reset(e3table);
                    if (!e3c1iter.MoveNext()) {
                        return;
                    }

                    int[][] e1idx = queryExecutor.GetIdxBufferList(1);
                    int[][] e2idx = queryExecutor.GetIdxBufferList(1);
                    int[][] e3idx = queryExecutor.GetIdxBufferList(1);
                    ulong[] e1ids = queryExecutor.GetIDBuffer();
                    ulong[] e2ids = queryExecutor.GetIDBuffer();
                    ulong[] e3ids = queryExecutor.GetIDBuffer();
                    try {
                        int e1count = QueryExecutor.GatherEntity(e1ids, e1idx, tables1id, e1iter);
                        int e2count = QueryExecutor.GatherEntity(e2ids, e2idx, tables2id, e2iter);
                        int e3count = QueryExecutor.GatherEntity(e3ids, e3idx, tables3id, e3iter);
                        // The join work, and the borrowing of its buffers, happens only when the
                        // gathers produced entries.
                        if (e1count + e2count + e3count > 0) {
                            ulong[] joinIds = queryExecutor.GetIDBuffer();
                            int[] leftIdx = queryExecutor.GetIdxBuffer();
                            int[] rightIdx = queryExecutor.GetIdxBuffer();
                            int[,] rows = queryExecutor.GetJoinIdxBuffer();
                            int[,] refs = queryExecutor.GetJoinIdxBuffer();
                            try {
                                try {
                                    int joined2, joined3;
                                    for (int n = 0; n < e1count; n++) {
                                        rows[n, 0] = n;
                                    }
                                    // Seeds the join keys from column 0 with entity 1's data and
                                    // the key selector of the entity 2 join. One column is filled
                                    // at this point.
                                    queryExecutor.FillReferences<E1C1>(joinIds, e1count, rows, refs, 0, e1table.data, e1idx[0], e2c.parent.key, 1);

                                    // Returns the number of matches. leftIdx holds each match's
                                    // current row and rightIdx its entity 2 position.
                                    joined2 = QueryExecutor.Join(joinIds, e1count, e2ids, e2count, leftIdx, rightIdx);
                                    for (int n = 0; n < joined2; n++) {
                                        int src = leftIdx[n];
                                        rows[n, 0] = refs[src, 0];
                                        rows[n, 1] = rightIdx[n];
                                    }
                                    // Because entity 3 joins to entity 2, the keys come from
                                    // column 1 and entity 2's data, with the selector stored on
                                    // this level.
                                    queryExecutor.FillReferences<E2C1>(joinIds, joined2, rows, refs, 1, e2table.data, e2idx[0], e3c.parent.key, 2);

                                    // The last match calls the callback directly instead of
                                    // building rows again.
                                    joined3 = QueryExecutor.Join(joinIds, joined2, e3ids, e3count, leftIdx, rightIdx);
                                    for (int n = 0; n < joined3; n++) {
                                        int src = leftIdx[n];
                                        int r1 = refs[src, 0];
                                        int r2 = refs[src, 1];
                                        int r3 = rightIdx[n];
                                        // Gets each component through its gathered position and
                                        // the idx[0] mapping, then passes it by reference so f can
                                        // change it in place.
                                        f(gs,
                                          e1ids[r1], ref e1table.data[e1idx[0][r1]],
                                          e2ids[r2], ref e2table.data[e2idx[0][r2]],
                                          e3ids[r3], ref e3table.data[e3idx[0][r3]]);
                                    }
                                } catch (QueryExecutor.HandledException) {
                                    throw;
                                } catch (Exception ex) {
                                    queryExecutor.HandleException(ex);
                                    throw new QueryExecutor.HandledException(ex);
                                }
                            } finally {
                                queryExecutor.ReleaseJoinIdxBuffer(refs);
                                queryExecutor.ReleaseJoinIdxBuffer(rows);
                                queryExecutor.ReleaseIdxBuffer(rightIdx);
                                queryExecutor.ReleaseIdxBuffer(leftIdx);
                                queryExecutor.ReleaseIDBuffer(joinIds);
                            }
                        }
                        return;
                    } catch (QueryExecutor.HandledException) {
                        // A failure the inner handler already reported passes through unchanged,
                        // so it is not reported again.
                        throw;
                    } catch (Exception ex) {
                        queryExecutor.HandleException(ex);
                        throw new QueryExecutor.HandledException(ex);
                    } finally {
                        // Returns the gather buffers in reverse order of borrowing. The list
                        // length 1 matches the length used to borrow them.
                        queryExecutor.ReleaseIDBuffer(e3ids);
                        queryExecutor.ReleaseIDBuffer(e2ids);
                        queryExecutor.ReleaseIDBuffer(e1ids);
                        queryExecutor.ReleaseIdxBufferList(e3idx, 1);
                        queryExecutor.ReleaseIdxBufferList(e2idx, 1);
                        queryExecutor.ReleaseIdxBufferList(e1idx, 1);
                    }
                }

                /// <summary>
                /// Called once per matching triple. It receives an id and a component reference for
                /// each entity, in join order.
                /// </summary>
                public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);
            }

            public partial class Entity4JoinTo3ByID<TS4> where TS4 : new() {
                /// <summary>
                /// The level this ID join starts from, passed by Join&lt;TS4&gt;().
                /// </summary>
                public E3Components1c<E3C1> e3c;
            }
        }
    }
}
}
}
}
}
}
