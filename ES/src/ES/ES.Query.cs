/*
 * Builds and runs four-entity join queries. A chain of nested generic builders records, for each
 * entity, a selector that picks its component table out of a per-call state value, plus the key
 * used to match it to an earlier entity. Prepare binds a finished chain to a QueryExecutor and
 * creates reusable enumerators. Exec then gathers entries from each table, joins them in stages (1
 * with 2, then 3, then 4) on ulong keys, and calls the supplied Processor once per joined row with
 * entity ids and ref access to components. Scratch buffers are rented from the executor and
 * returned in finally blocks.
 */
using System;
using System.Collections.Generic;

namespace ES
{
    public partial class Query
    {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
        {
            public partial class E1Components1c<E1C1> where E1C1 : IComponent, new()
            {
                public partial class Entity2JoinTo1By1<TS2> where TS2 : new()
                {
                    public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
                    {
                        public partial class Entity3JoinTo2By1<TS3> where TS3 : new()
                        {
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                            {
                                public partial class Entity4JoinTo3ByID<TS4> where TS4 : new()
                                {
                                    /// <summary>
                                    /// Keeps entity 3's stage so Exec can walk back up the chain to
                                    /// entities 3, 2 and 1. Entity 4 is matched against entity 3's
                                    /// own id here, so this stage takes no key selector.
                                    /// </summary>
                                    public Entity4JoinTo3ByID(E3Components1c<E3C1> e3c)
                                    {
                                        this.e3c = e3c;
                                    }

                                    /// <summary>
                                    /// Only records how to get entity 4's component table from a
                                    /// TS4 value. The selector itself runs once per Exec, with that
                                    /// call's TS4.
                                    /// </summary>
                                    public E4Components1c<E4C1> Components<E4C1>(Func<TS4, Table<E4C1>> table1) where E4C1 : IComponent, new()
                                    {
                                        return new E4Components1c<E4C1>(this, table1);
                                    }

                                    public class E4Components1c<E4C1> where E4C1 : IComponent, new()
                                    {
                                        /// <summary>
                                        /// Link back to the join stage. Exec follows parent.e3c
                                        /// from here to reach the earlier entities.
                                        /// </summary>
                                        public Entity4JoinTo3ByID<TS4> parent;
                                        /// <summary>
                                        /// Selector for entity 4's table. It is called at the start
                                        /// of each Exec, so every run sees the table that the
                                        /// current state value returns.
                                        /// </summary>
                                        public Func<TS4, Table<E4C1>> table1;

                                        public E4Components1c(Entity4JoinTo3ByID<TS4> parent, Func<TS4, Table<E4C1>> table1)
                                        {
                                            this.parent = parent;
                                            this.table1 = table1;
                                        }

                                        /// <summary>
                                        /// Binds this finished chain to an executor. The returned
                                        /// Prepared can run Exec many times with different state
                                        /// values.
                                        /// </summary>
                                        public Prepared Prepare(QueryExecutor queryExecutor)
                                        {
                                            return new Prepared(queryExecutor, this);
                                        }

                                        /// <summary>
                                        /// Holds enumerators and one-slot arrays that are built
                                        /// once and reused by every Exec. Exec overwrites this
                                        /// state on each run, so Exec calls on one instance must
                                        /// not overlap.
                                        /// </summary>
                                        public class Prepared
                                        {
                                            public QueryExecutor queryExecutor;
                                            public E4Components1c<E4C1> e4c;
                                            /// <summary>
                                            /// Has length 1 because entity 1 reads a single
                                            /// component type. GatherEntity walks this array.
                                            /// </summary>
                                            private IEnumerator<int>[] e1iter;
                                            /// <summary>
                                            /// Parallel to e1iter. Exec writes into slot 0 the ids
                                            /// array of the table that e1iter[0] walks.
                                            /// </summary>
                                            private ulong[][] tables1id;
                                            /// <summary>
                                            /// The same object as e1iter[0], kept typed so that
                                            /// Exec can call Reset with the concrete
                                            /// Table&lt;E1C1&gt;.
                                            /// </summary>
                                            private IndexEnumerator<E1C1> e1c1iter;
                                            /// <summary>
                                            /// Entities 2, 3 and 4 repeat the same trio: an
                                            /// enumerator array, an id-slot array and a typed
                                            /// enumerator.
                                            /// </summary>
                                            private IEnumerator<int>[] e2iter;
                                            private ulong[][] tables2id;
                                            private IndexEnumerator<E2C1> e2c1iter;
                                            private IEnumerator<int>[] e3iter;
                                            private ulong[][] tables3id;
                                            private IndexEnumerator<E3C1> e3c1iter;
                                            private IEnumerator<int>[] e4iter;
                                            private ulong[][] tables4id;
                                            private IndexEnumerator<E4C1> e4c1iter;

                                            public Prepared(QueryExecutor queryExecutor, E4Components1c<E4C1> e4c)
                                            {
                                                this.queryExecutor = queryExecutor;
                                                this.e4c = e4c;
                                                // Each enumerator is stored twice: once in its typed
                                                // field, used for Reset, and once in the untyped
                                                // array that GatherEntity reads. Both must be the
                                                // same instance, or gathering would read an
                                                // enumerator that Exec never reset.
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
                                            }

                                            /// <summary>
                                            /// Runs the query once. ts1 to ts4 choose each entity's
                                            /// table, and gs is handed through unchanged to f. f is
                                            /// called once per row of the four-way join, with ids
                                            /// and refs into the tables' data arrays, so writes
                                            /// through those refs change the stored components.
                                            /// </summary>
                                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f)
                                            {
                                                // Walks up the builder chain. Entity 4's stage holds
                                                // entity 3's stage, whose parent holds entity 2's
                                                // stage, whose parent holds entity 1's stage with
                                                // its table selector.
                                                var e3c = e4c.parent.e3c;
                                                var e2c = e3c.parent.e2c;

                                                // The table is fetched fresh on every call from the
                                                // state value. Its ids array goes into the slot that
                                                // GatherEntity reads alongside the enumerator.
                                                var e1table = e2c.parent.e1c.table1(ts1);
                                                tables1id[0] = e1table.ids;
                                                // Reset points the enumerator at this table, and
                                                // MoveNext moves it to the first entry. If there is
                                                // none, Exec returns before renting any buffer,
                                                // because no joined row can exist. The enumerator
                                                // reaches GatherEntity already positioned on that
                                                // first entry.
                                                e1c1iter.Reset(e1table);
                                                if (!e1c1iter.MoveNext())
                                                    return;

                                                // Same check for entity 2. An empty table here ends
                                                // the query before the selectors for entities 3 and
                                                // 4 run.
                                                var e2table = e2c.table1(ts2);
                                                tables2id[0] = e2table.ids;
                                                e2c1iter.Reset(e2table);
                                                if (!e2c1iter.MoveNext())
                                                    return;

                                                // Entity 3's table comes from its own stage's
                                                // selector, applied to ts3.
                                                var e3table = e3c.table1(ts3);
                                                tables3id[0] = e3table.ids;
                                                e3c1iter.Reset(e3table);
                                                if (!e3c1iter.MoveNext())
                                                    return;

                                                // Last table check. Past this point all four tables
                                                // have at least one entry.
                                                var e4table = e4c.table1(ts4);
                                                tables4id[0] = e4table.ids;
                                                e4c1iter.Reset(e4table);
                                                if (!e4c1iter.MoveNext())
                                                    return;

                                                // One index list per entity, each with one list
                                                // because each entity has one component table. The
                                                // size 1 must match the count given to
                                                // ReleaseIdxBufferList below.
                                                var e1idx = queryExecutor.GetIdxBufferList(1);
                                                var e2idx = queryExecutor.GetIdxBufferList(1);
                                                var e3idx = queryExecutor.GetIdxBufferList(1);
                                                var e4idx = queryExecutor.GetIdxBufferList(1);
                                                // One id buffer per entity. Together with the index
                                                // lists, these eight buffers are returned in the
                                                // outer finally.
                                                var e1ids = queryExecutor.GetIDBuffer();
                                                var e2ids = queryExecutor.GetIDBuffer();
                                                var e3ids = queryExecutor.GetIDBuffer();
                                                var e4ids = queryExecutor.GetIDBuffer();
                                                try
                                                {
                                                    // Each GatherEntity call returns how many entries it
                                                    // gathered, and its id buffer and index list stay
                                                    // parallel. The final loop relies on this: position
                                                    // i pairs e1ids[i] with e1table.data[e1idx[0][i]].
                                                    var e1count = QueryExecutor.GatherEntity(e1ids, e1idx, tables1id, e1iter);
                                                    var e2count = QueryExecutor.GatherEntity(e2ids, e2idx, tables2id, e2iter);
                                                    var e3count = QueryExecutor.GatherEntity(e3ids, e3idx, tables3id, e3iter);
                                                    var e4count = QueryExecutor.GatherEntity(e4ids, e4idx, tables4id, e4iter);
                                                    // Join buffers are rented only when something was
                                                    // gathered. A zero total skips everything below, and
                                                    // f is never called.
                                                    if (e1count + e2count + e3count + e4count > 0)
                                                    {
                                                        // joinIds holds the current left side's join keys,
                                                        // and leftIdx and rightIdx receive the matched pairs
                                                        // from Join. rows and refRows are two-dimensional
                                                        // tables of gathered positions, with one column per
                                                        // entity joined so far.
                                                        var joinIds = queryExecutor.GetIDBuffer();
                                                        var leftIdx = queryExecutor.GetIdxBuffer();
                                                        var rightIdx = queryExecutor.GetIdxBuffer();
                                                        var rows = queryExecutor.GetJoinIdxBuffer();
                                                        var refRows = queryExecutor.GetJoinIdxBuffer();
                                                        // The inner try reports errors from the join steps
                                                        // or from f. Its finally returns the five join
                                                        // buffers before the outer handlers run.
                                                        try
                                                        {
                                                            try
                                                            {
                                                                // Seeds a one-column row table in which row r is
                                                                // entity 1's gathered position r.
                                                                for (int r = 0; r < e1count; r++)
                                                                    rows[r, 0] = r;
                                                                // Entity 2 is matched by a key read from entity 1's
                                                                // component. The call gets column 0 of rows (an
                                                                // index into e1idx[0] and e1table.data), entity 2's
                                                                // key selector and a width of 1. It fills joinIds
                                                                // and refRows for the join that follows.
                                                                queryExecutor.FillReferences<E1C1>(joinIds, e1count, rows, refRows, 0, e1table.data, e1idx[0], e2c.parent.key, 1);

                                                                // Matches joinIds against entity 2's gathered ids
                                                                // and returns the number of pairs. Pair r links left
                                                                // position leftIdx[r] to entity-2 position
                                                                // rightIdx[r]. A count of zero leaves every later
                                                                // loop empty.
                                                                int count12 = QueryExecutor.Join(joinIds, e1count, e2ids, e2count, leftIdx, rightIdx);
                                                                // Example: with pairs (leftIdx 2, rightIdx 0) and
                                                                // (leftIdx 0, rightIdx 5), rows becomes
                                                                // [refRows[2,0], 0] and [refRows[0,0], 5]. Earlier
                                                                // columns are read from refRows and not from rows,
                                                                // because rows is overwritten as the loop goes.
                                                                for (int r = 0; r < count12; r++)
                                                                {
                                                                    int src = leftIdx[r];
                                                                    rows[r, 0] = refRows[src, 0];
                                                                    rows[r, 1] = rightIdx[r];
                                                                }
                                                                // Entity 3's key comes from entity 2's component.
                                                                // Column 1 of each two-column row locates the E2C1
                                                                // through e2idx[0], it is read with entity 3's stage
                                                                // key, and refRows now carries width 2.
                                                                queryExecutor.FillReferences<E2C1>(joinIds, count12, rows, refRows, 1, e2table.data, e2idx[0], e3c.parent.key, 2);

                                                                // Second join, between the two-entity rows and
                                                                // entity 3's gathered ids. count123 rows survive it.
                                                                int count123 = QueryExecutor.Join(joinIds, count12, e3ids, e3count, leftIdx, rightIdx);
                                                                // Extends each surviving row to three columns,
                                                                // copying the first two from refRows at the left
                                                                // position.
                                                                for (int r = 0; r < count123; r++)
                                                                {
                                                                    int src = leftIdx[r];
                                                                    rows[r, 0] = refRows[src, 0];
                                                                    rows[r, 1] = refRows[src, 1];
                                                                    rows[r, 2] = rightIdx[r];
                                                                }
                                                                // Entity 4 is matched by entity 3's own id, not by a
                                                                // component field. The call takes e3table.ids with
                                                                // e3idx[0] in place of a data array and a key
                                                                // selector, reading column 2 of the three-column
                                                                // rows.
                                                                queryExecutor.FillIDReferences(joinIds, count123, rows, refRows, 2, e3table.ids, e3idx[0], 3);

                                                                // Final join, against entity 4's gathered ids. Each
                                                                // resulting pair becomes one call to f.
                                                                int count1234 = QueryExecutor.Join(joinIds, count123, e4ids, e4count, leftIdx, rightIdx);
                                                                for (int r = 0; r < count1234; r++)
                                                                {
                                                                    // i1 to i3 come from the left row's columns, and i4
                                                                    // comes from the right side. Each is a gathered
                                                                    // position that indexes eNids for the id and
                                                                    // eNidx[0] for the slot in that table's data array.
                                                                    int src = leftIdx[r];
                                                                    int i1 = refRows[src, 0];
                                                                    int i2 = refRows[src, 1];
                                                                    int i3 = refRows[src, 2];
                                                                    int i4 = rightIdx[r];
                                                                    // Components are passed by ref into the data arrays
                                                                    // of the tables fetched at the start of this call,
                                                                    // so f edits the stored values in place.
                                                                    f(gs,
                                                                        e1ids[i1], ref e1table.data[e1idx[0][i1]],
                                                                        e2ids[i2], ref e2table.data[e2idx[0][i2]],
                                                                        e3ids[i3], ref e3table.data[e3idx[0][i3]],
                                                                        e4ids[i4], ref e4table.data[e4idx[0][i4]]);
                                                                }
                                                            }
                                                            catch (QueryExecutor.HandledException)
                                                            {
                                                                // Already reported, either by a nested query or by a
                                                                // deeper level, so it is passed on unchanged instead
                                                                // of being reported again.
                                                                throw;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // Any other exception is reported to the executor
                                                                // once and then wrapped. The wrapper lets the outer
                                                                // catch recognise it as handled and not report it a
                                                                // second time.
                                                                queryExecutor.HandleException(ex);
                                                                throw new QueryExecutor.HandledException(ex);
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            // The join buffers go back to the executor whether
                                                            // the join finished or threw. This finally runs
                                                            // before the outer catch and finally blocks.
                                                            queryExecutor.ReleaseJoinIdxBuffer(refRows);
                                                            queryExecutor.ReleaseJoinIdxBuffer(rows);
                                                            queryExecutor.ReleaseIdxBuffer(rightIdx);
                                                            queryExecutor.ReleaseIdxBuffer(leftIdx);
                                                            queryExecutor.ReleaseIDBuffer(joinIds);
                                                        }
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException)
                                                {
                                                    // Catches the inner wrapper and any HandledException
                                                    // from gathering, so each failure is reported once.
                                                    throw;
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Errors from gathering, or from renting the join
                                                    // buffers, are reported and wrapped here.
                                                    queryExecutor.HandleException(ex);
                                                    throw new QueryExecutor.HandledException(ex);
                                                }
                                                finally
                                                {
                                                    // Every buffer rented before the try is returned
                                                    // here: on success, on exception, and when nothing
                                                    // was gathered. The early returns above happen
                                                    // before any rent, so they leave nothing to release.
                                                    queryExecutor.ReleaseIDBuffer(e4ids);
                                                    queryExecutor.ReleaseIDBuffer(e3ids);
                                                    queryExecutor.ReleaseIDBuffer(e2ids);
                                                    queryExecutor.ReleaseIDBuffer(e1ids);
                                                    // The count 1 matches the size passed to
                                                    // GetIdxBufferList for each entity.
                                                    queryExecutor.ReleaseIdxBufferList(e4idx, 1);
                                                    queryExecutor.ReleaseIdxBufferList(e3idx, 1);
                                                    queryExecutor.ReleaseIdxBufferList(e2idx, 1);
                                                    queryExecutor.ReleaseIdxBufferList(e1idx, 1);
                                                }
                                            }

                                            /// <summary>
                                            /// Callback for each joined row. gs is the caller's
                                            /// value passed through, followed by each entity's id
                                            /// and a ref to its component, in entity order 1 to 4.
                                            /// </summary>
                                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1);
                                        }
                                    }
                                }

                                /// <summary>
                                /// Variant in which entity 4 joins to entity 3 by a key read from
                                /// entity 3's component. It keeps the key selector that Exec passes
                                /// to the third FillReferences.
                                /// </summary>
                                public class Entity4JoinTo3By1<TS4> where TS4 : new()
                                {
                                    /// <summary>
                                    /// Entity 3's stage. Exec walks from here back to entities 2
                                    /// and 1.
                                    /// </summary>
                                    public E3Components1c<E3C1> e3c;
                                    public Func<TS3, Table<E3C1>> joinTable;
                                    /// <summary>
                                    /// Maps entity 3's component to the ulong that is matched
                                    /// against entity 4's gathered ids. Exec reads it as
                                    /// e4c.parent.key.
                                    /// </summary>
                                    public Func<E3C1, ulong> key;

                                    public Entity4JoinTo3By1(E3Components1c<E3C1> e3c, Func<TS3, Table<E3C1>> joinTable, Func<E3C1, ulong> key)
                                    {
                                        this.e3c = e3c;
                                        this.joinTable = joinTable;
                                        this.key = key;
                                    }

                                    /// <summary>
                                    /// Records entity 4's table selector for this variant. The
                                    /// selector runs on each Exec.
                                    /// </summary>
                                    public E4Components1c<E4C1> Components<E4C1>(Func<TS4, Table<E4C1>> table1) where E4C1 : IComponent, new()
                                    {
                                        return new E4Components1c<E4C1>(this, table1);
                                    }

                                    public class E4Components1c<E4C1> where E4C1 : IComponent, new()
                                    {
                                        /// <summary>
                                        /// Link back to the join stage that holds entity 3's stage
                                        /// and the key.
                                        /// </summary>
                                        public Entity4JoinTo3By1<TS4> parent;
                                        public Func<TS4, Table<E4C1>> table1;

                                        public E4Components1c(Entity4JoinTo3By1<TS4> parent, Func<TS4, Table<E4C1>> table1)
                                        {
                                            this.parent = parent;
                                            this.table1 = table1;
                                        }

                                        /// <summary>
                                        /// Creates a Prepared bound to the executor that lends its
                                        /// buffers and receives its error reports.
                                        /// </summary>
                                        public Prepared Prepare(QueryExecutor queryExecutor)
                                        {
                                            return new Prepared(queryExecutor, this);
                                        }

                                        /// <summary>
                                        /// Same layout as the id variant's Prepared. Only the third
                                        /// key step in Exec differs.
                                        /// </summary>
                                        public class Prepared
                                        {
                                            public QueryExecutor queryExecutor;
                                            public E4Components1c<E4C1> e4c;
                                            private IEnumerator<int>[] e1iter;
                                            private ulong[][] tables1id;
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

                                            /// <summary>
                                            /// One enumerator per entity, each shared between its
                                            /// typed field and slot 0 of the array that
                                            /// GatherEntity reads.
                                            /// </summary>
                                            public Prepared(QueryExecutor queryExecutor, E4Components1c<E4C1> e4c)
                                            {
                                                this.queryExecutor = queryExecutor;
                                                this.e4c = e4c;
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
                                            }

                                            /// <summary>
                                            /// Same pipeline as the id variant: fetch the tables,
                                            /// stop if any is empty, gather, run three joins, and
                                            /// call f once per row.
                                            /// </summary>
                                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f)
                                            {
                                                var e3c = e4c.parent.e3c;
                                                var e2c = e3c.parent.e2c;

                                                // Tables are fetched and checked in entity order, so
                                                // an empty earlier table means the later selectors
                                                // are not called.
                                                var e1table = e2c.parent.e1c.table1(ts1);
                                                tables1id[0] = e1table.ids;
                                                e1c1iter.Reset(e1table);
                                                if (!e1c1iter.MoveNext())
                                                    return;

                                                var e2table = e2c.table1(ts2);
                                                tables2id[0] = e2table.ids;
                                                e2c1iter.Reset(e2table);
                                                if (!e2c1iter.MoveNext())
                                                    return;

                                                var e3table = e3c.table1(ts3);
                                                tables3id[0] = e3table.ids;
                                                e3c1iter.Reset(e3table);
                                                if (!e3c1iter.MoveNext())
                                                    return;

                                                var e4table = e4c.table1(ts4);
                                                tables4id[0] = e4table.ids;
                                                e4c1iter.Reset(e4table);
                                                if (!e4c1iter.MoveNext())
                                                    return;

                                                // Rented only after all four tables proved
                                                // non-empty. They are released in the outer finally.
                                                var e1idx = queryExecutor.GetIdxBufferList(1);
                                                var e2idx = queryExecutor.GetIdxBufferList(1);
                                                var e3idx = queryExecutor.GetIdxBufferList(1);
                                                var e4idx = queryExecutor.GetIdxBufferList(1);
                                                var e1ids = queryExecutor.GetIDBuffer();
                                                var e2ids = queryExecutor.GetIDBuffer();
                                                var e3ids = queryExecutor.GetIDBuffer();
                                                var e4ids = queryExecutor.GetIDBuffer();
                                                try
                                                {
                                                    // The gathered counts bound the row indices used in
                                                    // every join below.
                                                    var e1count = QueryExecutor.GatherEntity(e1ids, e1idx, tables1id, e1iter);
                                                    var e2count = QueryExecutor.GatherEntity(e2ids, e2idx, tables2id, e2iter);
                                                    var e3count = QueryExecutor.GatherEntity(e3ids, e3idx, tables3id, e3iter);
                                                    var e4count = QueryExecutor.GatherEntity(e4ids, e4idx, tables4id, e4iter);
                                                    // A zero total skips renting the join buffers and
                                                    // never calls f.
                                                    if (e1count + e2count + e3count + e4count > 0)
                                                    {
                                                        var joinIds = queryExecutor.GetIDBuffer();
                                                        var leftIdx = queryExecutor.GetIdxBuffer();
                                                        var rightIdx = queryExecutor.GetIdxBuffer();
                                                        var rows = queryExecutor.GetJoinIdxBuffer();
                                                        var refRows = queryExecutor.GetJoinIdxBuffer();
                                                        try
                                                        {
                                                            try
                                                            {
                                                                // Row r starts as entity 1's gathered position r.
                                                                for (int r = 0; r < e1count; r++)
                                                                    rows[r, 0] = r;
                                                                // Keys for the first join come from entity 1's
                                                                // component via entity 2's stage key.
                                                                queryExecutor.FillReferences<E1C1>(joinIds, e1count, rows, refRows, 0, e1table.data, e1idx[0], e2c.parent.key, 1);

                                                                // Pairs from this join rebuild rows as two columns;
                                                                // the old column is read from refRows at leftIdx.
                                                                int count12 = QueryExecutor.Join(joinIds, e1count, e2ids, e2count, leftIdx, rightIdx);
                                                                for (int r = 0; r < count12; r++)
                                                                {
                                                                    int src = leftIdx[r];
                                                                    rows[r, 0] = refRows[src, 0];
                                                                    rows[r, 1] = rightIdx[r];
                                                                }
                                                                // Keys for the second join come from entity 2's
                                                                // component via entity 3's stage key, with refRows
                                                                // two columns wide.
                                                                queryExecutor.FillReferences<E2C1>(joinIds, count12, rows, refRows, 1, e2table.data, e2idx[0], e3c.parent.key, 2);

                                                                int count123 = QueryExecutor.Join(joinIds, count12, e3ids, e3count, leftIdx, rightIdx);
                                                                for (int r = 0; r < count123; r++)
                                                                {
                                                                    int src = leftIdx[r];
                                                                    rows[r, 0] = refRows[src, 0];
                                                                    rows[r, 1] = refRows[src, 1];
                                                                    rows[r, 2] = rightIdx[r];
                                                                }
                                                                // Entity 4's key comes from entity 3's component.
                                                                // Column 2 locates the E3C1 through e3idx[0],
                                                                // e4c.parent.key turns it into a ulong, and refRows
                                                                // gets three columns.
                                                                queryExecutor.FillReferences<E3C1>(joinIds, count123, rows, refRows, 2, e3table.data, e3idx[0], e4c.parent.key, 3);

                                                                // Matches those keys against entity 4's ids. Each
                                                                // pair yields one call to f.
                                                                int count1234 = QueryExecutor.Join(joinIds, count123, e4ids, e4count, leftIdx, rightIdx);
                                                                for (int r = 0; r < count1234; r++)
                                                                {
                                                                    int src = leftIdx[r];
                                                                    int i1 = refRows[src, 0];
                                                                    int i2 = refRows[src, 1];
                                                                    int i3 = refRows[src, 2];
                                                                    int i4 = rightIdx[r];
                                                                    // Each call gets refs into the data arrays fetched
                                                                    // at the start of this Exec, so edits made by f
                                                                    // persist in those tables.
                                                                    f(gs,
                                                                        e1ids[i1], ref e1table.data[e1idx[0][i1]],
                                                                        e2ids[i2], ref e2table.data[e2idx[0][i2]],
                                                                        e3ids[i3], ref e3table.data[e3idx[0][i3]],
                                                                        e4ids[i4], ref e4table.data[e4idx[0][i4]]);
                                                                }
                                                            }
                                                            catch (QueryExecutor.HandledException)
                                                            {
                                                                // Passes on an exception that was already reported,
                                                                // without a second report.
                                                                throw;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // Reports a new exception once, then wraps it so the
                                                                // outer handler leaves it alone.
                                                                queryExecutor.HandleException(ex);
                                                                throw new QueryExecutor.HandledException(ex);
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            // Returns the join buffers on every path through the
                                                            // join.
                                                            queryExecutor.ReleaseJoinIdxBuffer(refRows);
                                                            queryExecutor.ReleaseJoinIdxBuffer(rows);
                                                            queryExecutor.ReleaseIdxBuffer(rightIdx);
                                                            queryExecutor.ReleaseIdxBuffer(leftIdx);
                                                            queryExecutor.ReleaseIDBuffer(joinIds);
                                                        }
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException)
                                                {
                                                    // Keeps a single report for exceptions wrapped by
                                                    // the inner block or raised already handled.
                                                    throw;
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Reports gathering errors and join-buffer rent
                                                    // errors, then wraps them.
                                                    queryExecutor.HandleException(ex);
                                                    throw new QueryExecutor.HandledException(ex);
                                                }
                                                finally
                                                {
                                                    // Returns the four id buffers and the four index
                                                    // lists on every path after renting.
                                                    queryExecutor.ReleaseIDBuffer(e4ids);
                                                    queryExecutor.ReleaseIDBuffer(e3ids);
                                                    queryExecutor.ReleaseIDBuffer(e2ids);
                                                    queryExecutor.ReleaseIDBuffer(e1ids);
                                                    queryExecutor.ReleaseIdxBufferList(e4idx, 1);
                                                    queryExecutor.ReleaseIdxBufferList(e3idx, 1);
                                                    queryExecutor.ReleaseIdxBufferList(e2idx, 1);
                                                    queryExecutor.ReleaseIdxBufferList(e1idx, 1);
                                                }
                                            }

                                            /// <summary>
                                            /// Per-row callback: the pass-through value, then the
                                            /// id and component ref of entities 1 to 4.
                                            /// </summary>
                                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1);
                                        }
                                    }
                                }

                                public partial class Entity4JoinTo1By1<TS4> where TS4 : new()
                                {
                                    /// <summary>
                                    /// Entity 3's stage, reached the same way as in the other
                                    /// variants.
                                    /// </summary>
                                    public E3Components1c<E3C1> e3c;
                                    /// <summary>
                                    /// Selects entity 1's table from TS1, so the key below reads
                                    /// entity 1's component and not entity 3's.
                                    /// </summary>
                                    public Func<TS1, Table<E1C1>> joinTable;
                                    /// <summary>
                                    /// Maps entity 1's component to the ulong used to match entity
                                    /// 4.
                                    /// </summary>
                                    public Func<E1C1, ulong> key;

                                    public Entity4JoinTo1By1(E3Components1c<E3C1> e3c, Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key)
                                    {
                                        this.e3c = e3c;
                                        this.joinTable = joinTable;
                                        this.key = key;
                                    }

                                    /// <summary>
                                    /// Records entity 4's table selector and returns the stage that
                                    /// can be prepared or extended with a fifth entity.
                                    /// </summary>
                                    public E4Components1c<E4C1> Components<E4C1>(Func<TS4, Table<E4C1>> table1) where E4C1 : IComponent, new()
                                    {
                                        return new E4Components1c<E4C1>(this, table1);
                                    }

                                    public partial class E4Components1c<E4C1> where E4C1 : IComponent, new()
                                    {
                                        /// <summary>
                                        /// Link back to the stage holding entity 3's stage and the
                                        /// key over entity 1.
                                        /// </summary>
                                        public Entity4JoinTo1By1<TS4> parent;
                                        /// <summary>
                                        /// Selector for entity 4's table from the TS4 state value.
                                        /// </summary>
                                        public Func<TS4, Table<E4C1>> table1;

                                        public E4Components1c(Entity4JoinTo1By1<TS4> parent, Func<TS4, Table<E4C1>> table1)
                                        {
                                            this.parent = parent;
                                            this.table1 = table1;
                                        }

                                        /// <summary>
                                        /// Binds this four-entity chain to an executor.
                                        /// </summary>
                                        public Prepared Prepare(QueryExecutor queryExecutor)
                                        {
                                            return new Prepared(queryExecutor, this);
                                        }

                                        /// <summary>
                                        /// Starts a fifth-entity stage from this one. The new stage
                                        /// keeps this stage, a selector for entity 4's table and a
                                        /// key over E4C1 used to match entity 5.
                                        /// </summary>
                                        public Entity5JoinTo4By1<TS5> Join<TS5>(Func<TS4, Table<E4C1>> joinTable, Func<E4C1, ulong> key) where TS5 : new()
                                        {
                                            return new Entity5JoinTo4By1<TS5>(this, joinTable, key);
                                        }

                                        public partial class Prepared
                                        {
                                            /// <summary>
                                            /// Executor that lends buffers and receives error
                                            /// reports for this prepared query.
                                            /// </summary>
                                            public QueryExecutor queryExecutor;
                                            public E4Components1c<E4C1> e4c;
                                            /// <summary>
                                            /// The same per-entity enumerator, id-slot and
                                            /// typed-enumerator fields as in the other Prepared
                                            /// classes, one trio per entity.
                                            /// </summary>
                                            private IEnumerator<int>[] e1iter;
                                            private ulong[][] tables1id;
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
