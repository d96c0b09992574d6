/*
 * Runs prepared join queries over component tables and hands each joined row to a caller's
 * callback. For each entity group, Exec fetches that group's tables from a per-call state object
 * and stops early if any table's enumerator yields nothing. It then gathers each group's ids and
 * row positions, reads a reference id out of one component with a key function, and joins those
 * ids against the next group's ids. Builder objects are linked through parent fields, and Exec
 * walks that chain back to reach every group's table accessors and keys. Pooled QueryExecutor
 * buffers are borrowed on each call and returned in finally blocks, while enumerators and id slots
 * belong to the Prepared instance and are reused on every call.
 */
using System;
using System.Collections.Generic;

namespace ES {
    public partial class Query {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
            public partial class E1Components2cc<E1C1, E1C2>
                where E1C1 : IComponent, new()
                where E1C2 : IComponent, new() {
                public partial class Entity2JoinTo1By2<TS2> where TS2 : new() {
                    public partial class E2Components7ccccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6, E2C7>
                        where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new()
                        where E2C5 : IComponent, new() where E2C6 : IComponent, new() where E2C7 : IComponent, new() {
                        public partial class Prepared {
                            /// <summary>
                            /// Two-group join in which entity 1's second component refers to an
                            /// entity-2 id, and entity 2 has seven tables. Each table is checked
                            /// for emptiness before any buffer is borrowed. Next, both groups' rows
                            /// are gathered, entity-1 reference ids are built from E1C2 through the
                            /// parent's key, and they are joined with entity-2 ids. f is called
                            /// once per matched pair, and the component arguments are refs into the
                            /// tables' storage.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
                                // The entity-1 accessors are not stored on this Prepared. They are
                                // reached through the join step that owns this component set, so
                                // Exec depends on that parent chain having been built.
                                E1Components2cc<E1C1, E1C2> e1c = e2c.parent.e1c;
                                Table<E1C1> e1t1 = e1c.table1(ts1);
                                // Slot k of tables1id must describe the same table that the
                                // enumerator in slot k of e1iter walks, because GatherEntity
                                // receives both arrays side by side.
                                tables1id[0] = e1t1.ids;
                                e1c1iter.Reset(e1t1);
                                // The first MoveNext serves as an emptiness test and leaves the
                                // enumerator on its first element. Returning here happens before
                                // any pooled buffer is taken, so there is nothing to release and f
                                // is not called.
                                if (!e1c1iter.MoveNext()) {
                                    return;
                                }
                                Table<E1C2> e1t2 = e1c.table2(ts1);
                                tables1id[1] = e1t2.ids;
                                e1c2iter.Reset(e1t2);
                                if (!e1c2iter.MoveNext()) {
                                    return;
                                }
                                // Entity-2 tables are resolved from ts2, not ts1, so the two
                                // groups can live in different state objects.
                                Table<E2C1> e2t1 = e2c.table1(ts2);
                                tables2id[0] = e2t1.ids;
                                e2c1iter.Reset(e2t1);
                                if (!e2c1iter.MoveNext()) {
                                    return;
                                }
                                Table<E2C2> e2t2 = e2c.table2(ts2);
                                tables2id[1] = e2t2.ids;
                                e2c2iter.Reset(e2t2);
                                if (!e2c2iter.MoveNext()) {
                                    return;
                                }
                                Table<E2C3> e2t3 = e2c.table3(ts2);
                                tables2id[2] = e2t3.ids;
                                e2c3iter.Reset(e2t3);
                                if (!e2c3iter.MoveNext()) {
                                    return;
                                }
                                Table<E2C4> e2t4 = e2c.table4(ts2);
                                tables2id[3] = e2t4.ids;
                                e2c4iter.Reset(e2t4);
                                if (!e2c4iter.MoveNext()) {
                                    return;
                                }
                                Table<E2C5> e2t5 = e2c.table5(ts2);
                                tables2id[4] = e2t5.ids;
                                e2c5iter.Reset(e2t5);
                                if (!e2c5iter.MoveNext()) {
                                    return;
                                }
                                Table<E2C6> e2t6 = e2c.table6(ts2);
                                tables2id[5] = e2t6.ids;
                                e2c6iter.Reset(e2t6);
                                if (!e2c6iter.MoveNext()) {
                                    return;
                                }
                                Table<E2C7> e2t7 = e2c.table7(ts2);
                                tables2id[6] = e2t7.ids;
                                e2c7iter.Reset(e2t7);
                                if (!e2c7iter.MoveNext()) {
                                    return;
                                }
                                // The list sizes equal the number of tables per group. In the
                                // callback, e1idx[k][row] is a position in the data of entity 1's
                                // k-th table, and e2idx[k][row] does the same for entity 2.
                                int[][] e1idx = queryExecutor.GetIdxBufferList(2);
                                int[][] e2idx = queryExecutor.GetIdxBufferList(7);
                                ulong[] e1ids = queryExecutor.GetIDBuffer();
                                ulong[] e2ids = queryExecutor.GetIDBuffer();
                                try {
                                    // The returned counts bound every later loop: rows 0 to count
                                    // minus 1 of the id buffer and of each index list are the ones
                                    // gathered.
                                    int e1count = QueryExecutor.GatherEntity(e1ids, e1idx, tables1id, e1iter);
                                    int e2count = QueryExecutor.GatherEntity(e2ids, e2idx, tables2id, e2iter);
                                    // The join buffers are borrowed only when gathering produced
                                    // at least one row in either group.
                                    if (e1count + e2count > 0) {
                                        ulong[] refIds = queryExecutor.GetIDBuffer();
                                        int[] leftIdx = queryExecutor.GetIdxBuffer();
                                        int[] rightIdx = queryExecutor.GetIdxBuffer();
                                        int[,] joinIdx = queryExecutor.GetJoinIdxBuffer();
                                        int[,] refJoinIdx = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            // Column 0 of joinIdx is seeded with entity-1 row
                                            // numbers, so FillReferences starts from each gathered
                                            // entity-1 row. For example, an e1count of 3 fills
                                            // rows 0, 1 and 2 with 0, 1 and 2.
                                            for (int n = 0; n < e1count; n++) {
                                                joinIdx[n, 0] = n;
                                            }
                                            // Reads E1C2 for each seeded row through e1idx[1] into
                                            // e1t2.data and applies the parent's key to obtain a
                                            // referenced id. The results go into refIds and
                                            // refJoinIdx for the Join below.
                                            queryExecutor.FillReferences<E1C2>(refIds, e1count, joinIdx, refJoinIdx, 0, e1t2.data, e1idx[1], e2c.parent.key, 1);
                                            // Matches the first e1count reference ids against the
                                            // first e2count entity-2 ids. Each matched pair j is
                                            // reported as leftIdx[j], an index into refJoinIdx,
                                            // and rightIdx[j], an entity-2 row.
                                            int joinCount = QueryExecutor.Join(refIds, e1count, e2ids, e2count, leftIdx, rightIdx);
                                            for (int j = 0; j < joinCount; j++) {
                                                int left = leftIdx[j];
                                                // The entity-1 row is taken from column 0 of
                                                // refJoinIdx, not from leftIdx directly, because
                                                // leftIdx indexes the reference rows built by
                                                // FillReferences.
                                                int e1row = refJoinIdx[left, 0];
                                                int e2row = rightIdx[j];
                                                // Because the components are passed by ref into
                                                // table storage, anything the callback writes
                                                // changes the tables themselves.
                                                f(gs,
                                                    e1ids[e1row], ref e1t1.data[e1idx[0][e1row]], ref e1t2.data[e1idx[1][e1row]],
                                                    e2ids[e2row], ref e2t1.data[e2idx[0][e2row]], ref e2t2.data[e2idx[1][e2row]], ref e2t3.data[e2idx[2][e2row]],
                                                    ref e2t4.data[e2idx[3][e2row]], ref e2t5.data[e2idx[4][e2row]], ref e2t6.data[e2idx[5][e2row]], ref e2t7.data[e2idx[6][e2row]]);
                                            }
                                        } catch (QueryExecutor.HandledException) {
                                            // An exception that is already a HandledException
                                            // passes through untouched, so the outer catch
                                            // rethrows it instead of reporting it a second time.
                                            throw;
                                        } catch (Exception ex) {
                                            // Any other failure is passed to HandleException once
                                            // and then wrapped. The outer catch therefore sees a
                                            // HandledException and does not repeat the report.
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        } finally {
                                            // Runs on success and on failure alike, and returns
                                            // the five join buffers in the reverse order of
                                            // borrowing.
                                            queryExecutor.ReleaseJoinIdxBuffer(refJoinIdx);
                                            queryExecutor.ReleaseJoinIdxBuffer(joinIdx);
                                            queryExecutor.ReleaseIdxBuffer(rightIdx);
                                            queryExecutor.ReleaseIdxBuffer(leftIdx);
                                            queryExecutor.ReleaseIDBuffer(refIds);
                                        }
                                    }
                                } catch (QueryExecutor.HandledException) {
                                    // This covers failures from GatherEntity and from the inner
                                    // block, which are already wrapped.
                                    throw;
                                } catch (Exception ex) {
                                    // Failures from GatherEntity reach here unwrapped and are
                                    // reported and wrapped in the same way as in the inner block.
                                    queryExecutor.HandleException(ex);
                                    throw new QueryExecutor.HandledException(ex);
                                } finally {
                                    // Returned whether the join ran or was skipped. The list
                                    // counts passed below match the counts used to borrow those
                                    // lists.
                                    queryExecutor.ReleaseIDBuffer(e2ids);
                                    queryExecutor.ReleaseIDBuffer(e1ids);
                                    queryExecutor.ReleaseIdxBufferList(e2idx, 7);
                                    queryExecutor.ReleaseIdxBufferList(e1idx, 2);
                                }
                            }

                            /// <summary>
                            /// Callback for the seven-component join. gs is forwarded from Exec
                            /// unchanged, and every component parameter is a ref into its table's
                            /// data.
                            /// </summary>
                            public delegate void Processor<GS>(
                                GS gs,
                                ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2,
                                ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4, ref E2C5 e2c5, ref E2C6 e2c6, ref E2C7 e2c7
                            );
                        }
                    }

                    /// <summary>
                    /// Entity-2 component set with four tables. Besides preparing a two-group
                    /// query, it can start a third-group join keyed on its fourth component.
                    /// </summary>
                    public class E2Components4cccc<E2C1, E2C2, E2C3, E2C4>
                        where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() {
                        /// <summary>
                        /// Exec uses this link to reach the entity-1 accessors and the key that
                        /// turns E1C2 into an entity-2 id.
                        /// </summary>
                        public Entity2JoinTo1By2<TS2> parent;
                        /// <summary>
                        /// Each accessor is called once per Exec with the caller's TS2 value to
                        /// obtain the table for that run.
                        /// </summary>
                        public Func<TS2, Table<E2C1>> table1;
                        public Func<TS2, Table<E2C2>> table2;
                        public Func<TS2, Table<E2C3>> table3;
                        public Func<TS2, Table<E2C4>> table4;

                        public E2Components4cccc(Entity2JoinTo1By2<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4) {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                            this.table3 = table3;
                            this.table4 = table4;
                        }

                        /// <summary>
                        /// Each call builds a separate Prepared with its own enumerators and id
                        /// slots, so two prepared queries do not share that state.
                        /// </summary>
                        public Prepared Prepare(QueryExecutor queryExecutor) {
                            return new Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// The key passed here maps an E2C4 component to an id. The three-group
                        /// Exec applies it to entity 2's fourth table to look up entity 3.
                        /// </summary>
                        public Entity3JoinTo2By4<TS3> Join<TS3>(Func<TS2, Table<E2C4>> joinTable, Func<E2C4, ulong> key) where TS3 : new() {
                            return new Entity3JoinTo2By4<TS3>(this, joinTable, key);
                        }

                        /// <summary>
                        /// Holds the reusable per-query state for the two-group, four-component
                        /// join. Its arrays are filled anew at the start of every Exec.
                        /// </summary>
                        public class Prepared {
                            public QueryExecutor queryExecutor;
                            public E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c;
                            /// <summary>
                            /// The same enumerator objects as the typed fields, in table order, so
                            /// GatherEntity can walk them without knowing the component types.
                            /// </summary>
                            private IEnumerator<int>[] e1iter;
                            /// <summary>
                            /// Filled with each table's ids array during Exec. The slot order
                            /// matches e1iter.
                            /// </summary>
                            private ulong[][] tables1id;
                            private IndexEnumerator<E1C1> e1c1iter;
                            private IndexEnumerator<E1C2> e1c2iter;
                            private IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter;
                            private IndexEnumerator<E2C2> e2c2iter;
                            private IndexEnumerator<E2C3> e2c3iter;
                            private IndexEnumerator<E2C4> e2c4iter;

                            /// <summary>
                            /// The arrays are sized by the number of component tables: two for
                            /// entity 1 and four for entity 2. Each enumerator is stored both in
                            /// its typed field and in the matching array slot.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c) {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                e1iter = new IEnumerator<int>[2];
                                tables1id = new ulong[2][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e1c2iter = new IndexEnumerator<E1C2>();
                                e1iter[1] = e1c2iter;
                                e2iter = new IEnumerator<int>[4];
                                tables2id = new ulong[4][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>();
                                e2iter[1] = e2c2iter;
                                e2c3iter = new IndexEnumerator<E2C3>();
                                e2iter[2] = e2c3iter;
                                e2c4iter = new IndexEnumerator<E2C4>();
                                e2iter[3] = e2c4iter;
                            }

                            /// <summary>
                            /// The same flow as the seven-component Exec, but with four entity-2
                            /// tables. Entity 1 still refers to entity 2 through E1C2 and the
                            /// parent's key.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
                                // Reached through the parent link, as the entity-1 accessors are
                                // kept only there.
                                E1Components2cc<E1C1, E1C2> e1c = e2c.parent.e1c;
                                Table<E1C1> e1t1 = e1c.table1(ts1);
                                tables1id[0] = e1t1.ids;
                                e1c1iter.Reset(e1t1);
                                if (!e1c1iter.MoveNext()) {
                                    return;
                                }
                                Table<E1C2> e1t2 = e1c.table2(ts1);
                                tables1id[1] = e1t2.ids;
                                e1c2iter.Reset(e1t2);
                                if (!e1c2iter.MoveNext()) {
                                    return;
                                }
                                // This and the following three blocks repeat the emptiness check
                                // for each entity-2 table in the order of the e2iter slots.
                                Table<E2C1> e2t1 = e2c.table1(ts2);
                                tables2id[0] = e2t1.ids;
                                e2c1iter.Reset(e2t1);
                                if (!e2c1iter.MoveNext()) {
                                    return;
                                }
                                Table<E2C2> e2t2 = e2c.table2(ts2);
                                tables2id[1] = e2t2.ids;
                                e2c2iter.Reset(e2t2);
                                if (!e2c2iter.MoveNext()) {
                                    return;
                                }
                                Table<E2C3> e2t3 = e2c.table3(ts2);
                                tables2id[2] = e2t3.ids;
                                e2c3iter.Reset(e2t3);
                                if (!e2c3iter.MoveNext()) {
                                    return;
                                }
                                Table<E2C4> e2t4 = e2c.table4(ts2);
                                tables2id[3] = e2t4.ids;
                                e2c4iter.Reset(e2t4);
                                if (!e2c4iter.MoveNext()) {
                                    return;
                                }
                                // Four lists are borrowed for entity 2, one per table, and the
                                // same count is passed back when they are released below.
                                int[][] e1idx = queryExecutor.GetIdxBufferList(2);
                                int[][] e2idx = queryExecutor.GetIdxBufferList(4);
                                ulong[] e1ids = queryExecutor.GetIDBuffer();
                                ulong[] e2ids = queryExecutor.GetIDBuffer();
                                try {
                                    // Entity 1 is gathered first and entity 2 second. Their rows
                                    // are later combined only through refIds and the join indices.
                                    int e1count = QueryExecutor.GatherEntity(e1ids, e1idx, tables1id, e1iter);
                                    int e2count = QueryExecutor.GatherEntity(e2ids, e2idx, tables2id, e2iter);
                                    if (e1count + e2count > 0) {
                                        ulong[] refIds = queryExecutor.GetIDBuffer();
                                        int[] leftIdx = queryExecutor.GetIdxBuffer();
                                        int[] rightIdx = queryExecutor.GetIdxBuffer();
                                        int[,] joinIdx = queryExecutor.GetJoinIdxBuffer();
                                        int[,] refJoinIdx = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            // Seeds the entity-1 rows as the starting join rows,
                                            // exactly as in the seven-component Exec.
                                            for (int n = 0; n < e1count; n++) {
                                                joinIdx[n, 0] = n;
                                            }
                                            // The referenced id comes from entity 1's second
                                            // table, so e1idx[1] is the row map paired with
                                            // e1t2.data.
                                            queryExecutor.FillReferences<E1C2>(refIds, e1count, joinIdx, refJoinIdx, 0, e1t2.data, e1idx[1], e2c.parent.key, 1);
                                            int joinCount = QueryExecutor.Join(refIds, e1count, e2ids, e2count, leftIdx, rightIdx);
                                            for (int j = 0; j < joinCount; j++) {
                                                int left = leftIdx[j];
                                                // leftIdx indexes reference rows, so the entity-1
                                                // row is read through column 0 of refJoinIdx.
                                                int e1row = refJoinIdx[left, 0];
                                                int e2row = rightIdx[j];
                                                // Refs into table storage let the callback change
                                                // the components in place.
                                                f(gs,
                                                    e1ids[e1row], ref e1t1.data[e1idx[0][e1row]], ref e1t2.data[e1idx[1][e1row]],
                                                    e2ids[e2row], ref e2t1.data[e2idx[0][e2row]], ref e2t2.data[e2idx[1][e2row]], ref e2t3.data[e2idx[2][e2row]], ref e2t4.data[e2idx[3][e2row]]);
                                            }
                                        } catch (QueryExecutor.HandledException) {
                                            // Passes already-handled failures through so that they
                                            // are reported only once.
                                            throw;
                                        } catch (Exception ex) {
                                            // Reports a new failure once and wraps it for the
                                            // outer catch.
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        } finally {
                                            // The five join buffers are returned in the reverse
                                            // order of borrowing.
                                            queryExecutor.ReleaseJoinIdxBuffer(refJoinIdx);
                                            queryExecutor.ReleaseJoinIdxBuffer(joinIdx);
                                            queryExecutor.ReleaseIdxBuffer(rightIdx);
                                            queryExecutor.ReleaseIdxBuffer(leftIdx);
                                            queryExecutor.ReleaseIDBuffer(refIds);
                                        }
                                    }
                                } catch (QueryExecutor.HandledException) {
                                    throw;
                                } catch (Exception ex) {
                                    queryExecutor.HandleException(ex);
                                    throw new QueryExecutor.HandledException(ex);
                                } finally {
                                    // The id buffers and index lists are returned even when the
                                    // join was skipped or failed.
                                    queryExecutor.ReleaseIDBuffer(e2ids);
                                    queryExecutor.ReleaseIDBuffer(e1ids);
                                    queryExecutor.ReleaseIdxBufferList(e2idx, 4);
                                    queryExecutor.ReleaseIdxBufferList(e1idx, 2);
                                }
                            }

                            /// <summary>
                            /// Callback for the four-component join. gs is passed through and the
                            /// components arrive as refs.
                            /// </summary>
                            public delegate void Processor<GS>(
                                GS gs,
                                ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2,
                                ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4
                            );
                        }

                        /// <summary>
                        /// Join step that adds a third entity group, whose ids are referenced by
                        /// entity 2's fourth component through key.
                        /// </summary>
                        public class Entity3JoinTo2By4<TS3> where TS3 : new() {
                            public E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c;
                            /// <summary>
                            /// Accessor from TS2 to a table of E2C4, kept as it was given to Join.
                            /// </summary>
                            public Func<TS2, Table<E2C4>> joinTable;
                            /// <summary>
                            /// Applied in the three-group Exec to each E2C4 value to obtain the
                            /// entity-3 id it refers to.
                            /// </summary>
                            public Func<E2C4, ulong> key;

                            public Entity3JoinTo2By4(E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c, Func<TS2, Table<E2C4>> joinTable, Func<E2C4, ulong> key) {
                                this.e2c = e2c;
                                this.joinTable = joinTable;
                                this.key = key;
                            }

                            /// <summary>
                            /// Chooses the two entity-3 tables. Both accessors take the TS3 state
                            /// object that Exec receives.
                            /// </summary>
                            public E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2)
                                where E3C1 : IComponent, new() where E3C2 : IComponent, new() {
                                return new E3Components2cc<E3C1, E3C2>(this, table1, table2);
                            }

                            /// <summary>
                            /// Entity-3 component set with two tables. Its parent link leads back
                            /// through the entity-2 set to entity 1.
                            /// </summary>
                            public class E3Components2cc<E3C1, E3C2> where E3C1 : IComponent, new() where E3C2 : IComponent, new() {
                                public Entity3JoinTo2By4<TS3> parent;
                                public Func<TS3, Table<E3C1>> table1;
                                public Func<TS3, Table<E3C2>> table2;

                                public E3Components2cc(Entity3JoinTo2By4<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) {
                                    this.parent = parent;
                                    this.table1 = table1;
                                    this.table2 = table2;
                                }

                                /// <summary>
                                /// Builds a fresh Prepared, so each prepared query owns its own
                                /// enumerators and id slots.
                                /// </summary>
                                public Prepared Prepare(QueryExecutor queryExecutor) {
                                    return new Prepared(queryExecutor, this);
                                }

                                /// <summary>
                                /// Per-query state for a chain of three groups. It holds one
                                /// enumerator and one id slot for every table of each group.
                                /// </summary>
                                public class Prepared {
                                    public QueryExecutor queryExecutor;
                                    public E3Components2cc<E3C1, E3C2> e3c;
                                    /// <summary>
                                    /// Typed enumerators are stored again in these arrays in table
                                    /// order so that GatherEntity can take any component types.
                                    /// </summary>
                                    private IEnumerator<int>[] e1iter;
                                    private ulong[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;
                                    private IndexEnumerator<E1C2> e1c2iter;
                                    private IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;
                                    private IndexEnumerator<E2C2> e2c2iter;
                                    private IndexEnumerator<E2C3> e2c3iter;
                                    private IndexEnumerator<E2C4> e2c4iter;
                                    private IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;
                                    private IndexEnumerator<E3C2> e3c2iter;

                                    /// <summary>
                                    /// Entity 1 gets two slots, entity 2 four and entity 3 two. In
                                    /// each group, array slot k and its typed field refer to the
                                    /// same enumerator.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, E3Components2cc<E3C1, E3C2> e3c) {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        e1iter = new IEnumerator<int>[2];
                                        tables1id = new ulong[2][];
                                        e1c1iter = new IndexEnumerator<E1C1>();
                                        e1iter[0] = e1c1iter;
                                        e1c2iter = new IndexEnumerator<E1C2>();
                                        e1iter[1] = e1c2iter;
                                        e2iter = new IEnumerator<int>[4];
                                        tables2id = new ulong[4][];
                                        e2c1iter = new IndexEnumerator<E2C1>();
                                        e2iter[0] = e2c1iter;
                                        e2c2iter = new IndexEnumerator<E2C2>();
                                        e2iter[1] = e2c2iter;
                                        e2c3iter = new IndexEnumerator<E2C3>();
                                        e2iter[2] = e2c3iter;
                                        e2c4iter = new IndexEnumerator<E2C4>();
                                        e2iter[3] = e2c4iter;
                                        e3iter = new IEnumerator<int>[2];
                                        tables3id = new ulong[2][];
                                        e3c1iter = new IndexEnumerator<E3C1>();
                                        e3iter[0] = e3c1iter;
                                        e3c2iter = new IndexEnumerator<E3C2>();
                                        e3iter[1] = e3c2iter;
                                    }

                                    /// <summary>
                                    /// Joins in two stages. First, E1C2 references are matched
                                    /// against entity-2 ids. Then, for each matched pair, E2C4
                                    /// references are matched against entity-3 ids. f receives one
                                    /// call per full three-way match.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                                        // Walks back from entity 3 to entity 2 and then to entity
                                        // 1. The keys used below come from the parents at each
                                        // step.
                                        E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c = e3c.parent.e2c;
                                        E1Components2cc<E1C1, E1C2> e1c = e2c.parent.e1c;
                                        Table<E1C1> e1t1 = e1c.table1(ts1);
                                        tables1id[0] = e1t1.ids;
                                        e1c1iter.Reset(e1t1);
                                        if (!e1c1iter.MoveNext()) {
                                            return;
                                        }
                                        Table<E1C2> e1t2 = e1c.table2(ts1);
                                        tables1id[1] = e1t2.ids;
                                        e1c2iter.Reset(e1t2);
                                        if (!e1c2iter.MoveNext()) {
                                            return;
                                        }
                                        Table<E2C1> e2t1 = e2c.table1(ts2);
                                        tables2id[0] = e2t1.ids;
                                        e2c1iter.Reset(e2t1);
                                        if (!e2c1iter.MoveNext()) {
                                            return;
                                        }
                                        Table<E2C2> e2t2 = e2c.table2(ts2);
                                        tables2id[1] = e2t2.ids;
                                        e2c2iter.Reset(e2t2);
                                        if (!e2c2iter.MoveNext()) {
                                            return;
                                        }
                                        Table<E2C3> e2t3 = e2c.table3(ts2);
                                        tables2id[2] = e2t3.ids;
                                        e2c3iter.Reset(e2t3);
                                        if (!e2c3iter.MoveNext()) {
                                            return;
                                        }
                                        Table<E2C4> e2t4 = e2c.table4(ts2);
                                        tables2id[3] = e2t4.ids;
                                        e2c4iter.Reset(e2t4);
                                        if (!e2c4iter.MoveNext()) {
                                            return;
                                        }
                                        // Entity-3 tables come from ts3 and go through the same
                                        // early empty-table exit, still before any buffer is
                                        // borrowed.
                                        Table<E3C1> e3t1 = e3c.table1(ts3);
                                        tables3id[0] = e3t1.ids;
                                        e3c1iter.Reset(e3t1);
                                        if (!e3c1iter.MoveNext()) {
                                            return;
                                        }
                                        Table<E3C2> e3t2 = e3c.table2(ts3);
                                        tables3id[1] = e3t2.ids;
                                        e3c2iter.Reset(e3t2);
                                        if (!e3c2iter.MoveNext()) {
                                            return;
                                        }
                                        // One index list per table in each group, sized 2, 4 and
                                        // 2. The same sizes are used at release.
                                        int[][] e1idx = queryExecutor.GetIdxBufferList(2);
                                        int[][] e2idx = queryExecutor.GetIdxBufferList(4);
                                        int[][] e3idx = queryExecutor.GetIdxBufferList(2);
                                        ulong[] e1ids = queryExecutor.GetIDBuffer();
                                        ulong[] e2ids = queryExecutor.GetIDBuffer();
                                        ulong[] e3ids = queryExecutor.GetIDBuffer();
                                        try {
                                            int e1count = QueryExecutor.GatherEntity(e1ids, e1idx, tables1id, e1iter);
                                            int e2count = QueryExecutor.GatherEntity(e2ids, e2idx, tables2id, e2iter);
                                            int e3count = QueryExecutor.GatherEntity(e3ids, e3idx, tables3id, e3iter);
                                            // The join buffers are borrowed only when at least one
                                            // of the three groups produced rows.
                                            if (e1count + e2count + e3count > 0) {
                                                ulong[] refIds = queryExecutor.GetIDBuffer();
                                                int[] leftIdx = queryExecutor.GetIdxBuffer();
                                                int[] rightIdx = queryExecutor.GetIdxBuffer();
                                                int[,] joinIdx = queryExecutor.GetJoinIdxBuffer();
                                                int[,] refJoinIdx = queryExecutor.GetJoinIdxBuffer();
                                                try {
                                                    for (int n = 0; n < e1count; n++) {
                                                        joinIdx[n, 0] = n;
                                                    }
                                                    // Stage one reads E1C2 through e1idx[1] and applies
                                                    // entity 2's parent key, producing reference ids for
                                                    // the gathered entity-1 rows.
                                                    queryExecutor.FillReferences<E1C2>(refIds, e1count, joinIdx, refJoinIdx, 0, e1t2.data, e1idx[1], e2c.parent.key, 1);
                                                    // joinCount12 is the number of matched entity-1 and
                                                    // entity-2 pairs. It becomes the row count for stage
                                                    // two.
                                                    int joinCount12 = QueryExecutor.Join(refIds, e1count, e2ids, e2count, leftIdx, rightIdx);
                                                    // Rewrites joinIdx as rows of entity-1 and entity-2
                                                    // positions, reading from refJoinIdx, which is a
                                                    // separate buffer, so nothing is overwritten
                                                    // mid-read. For example, if leftIdx[0] is 2,
                                                    // refJoinIdx[2,0] is 4 and rightIdx[0] is 7, then
                                                    // row 0 becomes (4, 7).
                                                    for (int j = 0; j < joinCount12; j++) {
                                                        int left = leftIdx[j];
                                                        joinIdx[j, 0] = refJoinIdx[left, 0];
                                                        joinIdx[j, 1] = rightIdx[j];
                                                    }
                                                    // Stage two reads E2C4 for the entity-2 position in
                                                    // column 1 of each pair row, mapping it through
                                                    // e2idx[3] into e2t4.data. It then applies entity
                                                    // 3's parent key to get the referenced ids.
                                                    queryExecutor.FillReferences<E2C4>(refIds, joinCount12, joinIdx, refJoinIdx, 1, e2t4.data, e2idx[3], e3c.parent.key, 2);
                                                    // Reuses leftIdx and rightIdx, which replaces the
                                                    // stage-one results. Those results are no longer
                                                    // needed because the pairs now sit in joinIdx and
                                                    // refJoinIdx.
                                                    int joinCount23 = QueryExecutor.Join(refIds, joinCount12, e3ids, e3count, leftIdx, rightIdx);
                                                    for (int j = 0; j < joinCount23; j++) {
                                                        int left = leftIdx[j];
                                                        // After stage two, column 0 of refJoinIdx holds the
                                                        // entity-1 row and column 1 holds the entity-2 row,
                                                        // while the entity-3 row comes from rightIdx.
                                                        int e1row = refJoinIdx[left, 0];
                                                        int e2row = refJoinIdx[left, 1];
                                                        int e3row = rightIdx[j];
                                                        // All eleven component arguments are refs into the
                                                        // three groups' tables, so writes made by the
                                                        // callback persist.
                                                        f(gs,
                                                            e1ids[e1row], ref e1t1.data[e1idx[0][e1row]], ref e1t2.data[e1idx[1][e1row]],
                                                            e2ids[e2row], ref e2t1.data[e2idx[0][e2row]], ref e2t2.data[e2idx[1][e2row]], ref e2t3.data[e2idx[2][e2row]], ref e2t4.data[e2idx[3][e2row]],
                                                            e3ids[e3row], ref e3t1.data[e3idx[0][e3row]], ref e3t2.data[e3idx[1][e3row]]);
                                                    }
                                                } catch (QueryExecutor.HandledException) {
                                                    // Already-handled failures pass through unchanged.
                                                    throw;
                                                } catch (Exception ex) {
                                                    // New failures are reported once and wrapped so that
                                                    // the outer catch only rethrows them.
                                                    queryExecutor.HandleException(ex);
                                                    throw new QueryExecutor.HandledException(ex);
                                                } finally {
                                                    // Join buffers are returned in the reverse order of
                                                    // borrowing, on every path.
                                                    queryExecutor.ReleaseJoinIdxBuffer(refJoinIdx);
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinIdx);
                                                    queryExecutor.ReleaseIdxBuffer(rightIdx);
                                                    queryExecutor.ReleaseIdxBuffer(leftIdx);
                                                    queryExecutor.ReleaseIDBuffer(refIds);
                                                }
                                            }
                                        } catch (QueryExecutor.HandledException) {
                                            // Covers failures that the inner block has already
                                            // wrapped.
                                            throw;
                                        } catch (Exception ex) {
                                            // Gathering failures arrive here unwrapped and are
                                            // reported and wrapped once.
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        } finally {
                                            // Every buffer borrowed before the outer try is
                                            // returned here, with each index list given the same
                                            // count it was borrowed with.
                                            queryExecutor.ReleaseIDBuffer(e3ids);
                                            queryExecutor.ReleaseIDBuffer(e2ids);
                                            queryExecutor.ReleaseIDBuffer(e1ids);
                                            queryExecutor.ReleaseIdxBufferList(e3idx, 2);
                                            queryExecutor.ReleaseIdxBufferList(e2idx, 4);
                                            queryExecutor.ReleaseIdxBufferList(e1idx, 2);
                                        }
                                    }

                                    /// <summary>
                                    /// Callback for the three-group join. gs is forwarded, followed
                                    /// by each group's id and component refs in group order.
                                    /// </summary>
                                    public delegate void Processor<GS>(
                                        GS gs,
                                        ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2,
                                        ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4,
                                        ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2
                                    );
                                }
                            }
                        }
                    }
                }

                public partial class Entity2JoinTo1ByID<TS2> where TS2 : new() {
                    /// <summary>
                    /// Entity-1 component set whose tables this join step is attached to.
                    /// </summary>
                    public E1Components2cc<E1C1, E1C2> e1c;

                    /// <summary>
                    /// Only the entity-1 set is stored. The entity-2 tables are supplied later
                    /// through Components.
                    /// </summary>
                    public Entity2JoinTo1ByID(E1Components2cc<E1C1, E1C2> e1c) {
                        this.e1c = e1c;
                    }

                    /// <summary>
                    /// Single-table entity-2 set. Its accessor is resolved with the TS2 state
                    /// object.
                    /// </summary>
                    public E2Components1c<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new() {
                        return new E2Components1c<E2C1>(this, table1);
                    }

                    /// <summary>
                    /// Two-table entity-2 set. Both accessors take the same TS2 state object.
                    /// </summary>
                    public E2Components2cc<E2C1, E2C2> Components<E2C1, E2C2>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2)
                        where E2C1 : IComponent, new() where E2C2 : IComponent, new() {
                        return new E2Components2cc<E2C1, E2C2>(this, table1, table2);
                    }

                    public partial class E2Components1c<E2C1> where E2C1 : IComponent, new() {
                        /// <summary>
                        /// Link back to the join step, which gives access to the entity-1 component
                        /// set.
                        /// </summary>
                        public Entity2JoinTo1ByID<TS2> parent;
                        /// <summary>
                        /// Called with the caller's TS2 value to obtain the entity-2 table.
                        /// </summary>
                        public Func<TS2, Table<E2C1>> table1;

                        /// <summary>
                        /// Stores the link and the accessor. Tables are resolved only when a query
                        /// is executed.
                        /// </summary>
                        public E2Components1c(Entity2JoinTo1ByID<TS2> parent, Func<TS2, Table<E2C1>> table1) {
                            this.parent = parent;
                            this.table1 = table1;
                        }

                        /// <summary>
                        /// Each call creates a new Prepared bound to this component set and the
                        /// given executor.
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
