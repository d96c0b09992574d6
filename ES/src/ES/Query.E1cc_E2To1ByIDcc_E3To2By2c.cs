/*
 * Runs entity queries over component tables, either over one entity group alone or joined to one
 * or two further groups, and hands each result row to a processor delegate with the components
 * passed by ref so it can change them in place. A chain of nested builder objects records table
 * selectors, optional filters and join key extractors; Prepare binds a QueryExecutor and creates
 * the enumerators once, and Exec does the work on each call. Exec resolves every table from the TS
 * values it is given, gathers the rows each group yields, joins the groups pairwise through key
 * buffers, and then calls the processor once per joined row. Every scratch buffer is rented from
 * the QueryExecutor and returned in finally blocks. An exception that is not yet wrapped is
 * reported to the executor once and rethrown as QueryExecutor.HandledException.
 */
using System;
using System.Collections.Generic;

namespace ES
{
    public partial class Query
    {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
        {
            public partial class E1Components2cc<E1C1, E1C2> where E1C1 : IComponent, new() where E1C2 : IComponent, new()
            {
                public partial class Entity2JoinTo1ByID<TS2> where TS2 : new()
                {
                    public partial class E2Components2cc<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new()
                    {
                        public partial class Entity3JoinTo2By2<TS3> where TS3 : new()
                        {
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                            {
                                public partial class Prepared
                                {
                                    /// <summary>
                                    /// Runs the query and calls the processor once for every joined row of the three entity groups.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        // The entity-2 and entity-1 component holders are reached
                                        // through parent links from e3c on every call, so the
                                        // table selectors used are whatever the builder objects
                                        // hold when Exec runs.
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;

                                        // Each table is fetched from its TS value, its ids are
                                        // stored in the id slot array, and its enumerator is reset
                                        // and advanced once. If any enumerator yields no first
                                        // index, the method returns before renting buffers, so
                                        // nothing needs releasing and the processor is never
                                        // called.
                                        Table<E1C1> e1Table1 = e1c.table1(ts1);
                                        // Slot 0 of tables1id must describe the same table as the
                                        // iterator in slot 0 of e1iter, because GatherEntity
                                        // receives both arrays side by side.
                                        tables1id[0] = e1Table1.ids;
                                        // After this MoveNext the enumerator is not reset again,
                                        // so it reaches GatherEntity through e1iter already
                                        // advanced past its first step.
                                        e1c1iter.Reset(e1Table1);
                                        if (!e1c1iter.MoveNext())
                                            return;

                                        // Same pattern for the second entity-1 table; its ids fill
                                        // slot 1.
                                        Table<E1C2> e1Table2 = e1c.table2(ts1);
                                        tables1id[1] = e1Table2.ids;
                                        e1c2iter.Reset(e1Table2);
                                        if (!e1c2iter.MoveNext())
                                            return;

                                        // Entity-2 tables come from the TS2 value and fill
                                        // tables2id slots 0 and 1, in step with the iterators in
                                        // e2iter.
                                        Table<E2C1> e2Table1 = e2c.table1(ts2);
                                        tables2id[0] = e2Table1.ids;
                                        e2c1iter.Reset(e2Table1);
                                        if (!e2c1iter.MoveNext())
                                            return;

                                        Table<E2C2> e2Table2 = e2c.table2(ts2);
                                        tables2id[1] = e2Table2.ids;
                                        e2c2iter.Reset(e2Table2);
                                        if (!e2c2iter.MoveNext())
                                            return;

                                        // Entity 3 reads a single table, so tables3id has only
                                        // slot 0.
                                        Table<E3C1> e3Table1 = e3c.table1(ts3);
                                        tables3id[0] = e3Table1.ids;
                                        e3c1iter.Reset(e3Table1);
                                        if (!e3c1iter.MoveNext())
                                            return;

                                        // Index lists are rented with one inner array per table of
                                        // each group (2, 2 and 1). The finally block passes the
                                        // same counts back when it releases them.
                                        int[][] e1Indices = queryExecutor.GetIdxBufferList(2);
                                        int[][] e2Indices = queryExecutor.GetIdxBufferList(2);
                                        int[][] e3Indices = queryExecutor.GetIdxBufferList(1);
                                        // One id buffer per group; GatherEntity writes each
                                        // gathered row's entity id into it.
                                        ulong[] e1Ids = queryExecutor.GetIDBuffer();
                                        ulong[] e2Ids = queryExecutor.GetIDBuffer();
                                        ulong[] e3Ids = queryExecutor.GetIDBuffer();
                                        try
                                        {
                                            // Each call returns that group's row count and fills
                                            // its id buffer and index lists. Row r of a group
                                            // later reads its components at
                                            // data[indices[slot][r]], as the processor call below
                                            // shows.
                                            int e1Count = QueryExecutor.GatherEntity(e1Ids, e1Indices, tables1id, e1iter);
                                            int e2Count = QueryExecutor.GatherEntity(e2Ids, e2Indices, tables2id, e2iter);
                                            int e3Count = QueryExecutor.GatherEntity(e3Ids, e3Indices, tables3id, e3iter);
                                            // Join buffers are rented only when the summed count
                                            // is non-zero. When every group gathered zero rows,
                                            // the join and processor steps are skipped entirely.
                                            if (e1Count + e2Count + e3Count > 0)
                                            {
                                                // joinKeys holds one key per pending row.
                                                // leftMatches and rightMatches receive the pairs
                                                // reported by Join. pending and references are
                                                // two-dimensional row maps with one column per group
                                                // joined so far.
                                                ulong[] joinKeys = queryExecutor.GetIDBuffer();
                                                int[] leftMatches = queryExecutor.GetIdxBuffer();
                                                int[] rightMatches = queryExecutor.GetIdxBuffer();
                                                int[,] pending = queryExecutor.GetJoinIdxBuffer();
                                                int[,] references = queryExecutor.GetJoinIdxBuffer();
                                                try
                                                {
                                                    try
                                                    {
                                                        // pending starts as an identity map: entity-1 row r
                                                        // sits in row r, column 0.
                                                        for (int row = 0; row < e1Count; row++)
                                                            pending[row, 0] = row;
                                                        // The first join key comes from entity-1 ids, read
                                                        // through e1Table1.ids and index list 0. Afterwards
                                                        // references column 0 is read back as an entity-1
                                                        // row. The trailing argument pair (0, 1) here and
                                                        // (1, 2) in the later FillReferences call grow by
                                                        // one per joined group, in step with the columns
                                                        // read from pending and references.
                                                        queryExecutor.FillIDReferences(joinKeys, e1Count, pending, references, 0, e1Table1.ids, e1Indices[0], 1);

                                                        // Join returns the number of matches. Each
                                                        // leftMatches entry indexes a references row, and
                                                        // each rightMatches entry is an entity-2 row, as the
                                                        // loop below reads them.
                                                        int firstJoinCount = QueryExecutor.Join(joinKeys, e1Count, e2Ids, e2Count, leftMatches, rightMatches);
                                                        // Rebuilds pending from the matches. Column 0
                                                        // carries the entity-1 row forward from references,
                                                        // and column 1 records the matched entity-2 row.
                                                        // Example: a match with leftMatches[m] pointing at a
                                                        // references row that holds entity-1 row 3, and
                                                        // rightMatches[m] = 5, becomes pending[m,0] = 3 and
                                                        // pending[m,1] = 5.
                                                        for (int match = 0; match < firstJoinCount; match++)
                                                        {
                                                            int left = leftMatches[match];
                                                            pending[match, 0] = references[left, 0];
                                                            pending[match, 1] = rightMatches[match];
                                                        }
                                                        // The second join key is taken from each pending
                                                        // row's E2C2 component. It is found through column 1
                                                        // and e2Indices[1] and converted by the key stored
                                                        // on e3c.parent, so entity 3 joins on a value held
                                                        // in entity 2's second component.
                                                        queryExecutor.FillReferences<E2C2>(joinKeys, firstJoinCount, pending, references, 1, e2Table2.data, e2Indices[1], e3c.parent.key, 2);

                                                        // The second join compares those keys with entity-3
                                                        // ids. Its left indices point into the references
                                                        // rows that FillReferences just wrote.
                                                        int secondJoinCount = QueryExecutor.Join(joinKeys, firstJoinCount, e3Ids, e3Count, leftMatches, rightMatches);
                                                        for (int match = 0; match < secondJoinCount; match++)
                                                        {
                                                            int left = leftMatches[match];
                                                            // Columns 0 and 1 of references give the entity-1
                                                            // and entity-2 rows carried through both joins, and
                                                            // the right index gives the entity-3 row.
                                                            int e1Row = references[left, 0];
                                                            int e2Row = references[left, 1];
                                                            int e3Row = rightMatches[match];
                                                            // Components go by ref straight into the table data
                                                            // arrays, so writes made by the processor land in
                                                            // the tables. The first argument is the gs value
                                                            // given to Exec, handed through unchanged.
                                                            f(gs,
                                                                e1Ids[e1Row], ref e1Table1.data[e1Indices[0][e1Row]], ref e1Table2.data[e1Indices[1][e1Row]],
                                                                e2Ids[e2Row], ref e2Table1.data[e2Indices[0][e2Row]], ref e2Table2.data[e2Indices[1][e2Row]],
                                                                e3Ids[e3Row], ref e3Table1.data[e3Indices[0][e3Row]]);
                                                        }
                                                    }
                                                    catch (QueryExecutor.HandledException)
                                                    {
                                                        // Exceptions that are already wrapped pass through
                                                        // untouched, so HandleException runs only once even
                                                        // with the nested try blocks.
                                                        throw;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Any other exception, including one thrown by the
                                                        // processor, is reported to the executor and then
                                                        // wrapped, with the original passed to the
                                                        // HandledException constructor.
                                                        queryExecutor.HandleException(ex);
                                                        throw new QueryExecutor.HandledException(ex);
                                                    }
                                                }
                                                finally
                                                {
                                                    // Join buffers are returned in the reverse order of
                                                    // renting, on every exit path, before the outer
                                                    // finally releases the gather buffers.
                                                    queryExecutor.ReleaseJoinIdxBuffer(references);
                                                    queryExecutor.ReleaseJoinIdxBuffer(pending);
                                                    queryExecutor.ReleaseIdxBuffer(rightMatches);
                                                    queryExecutor.ReleaseIdxBuffer(leftMatches);
                                                    queryExecutor.ReleaseIDBuffer(joinKeys);
                                                }
                                            }
                                        }
                                        catch (QueryExecutor.HandledException)
                                        {
                                            throw;
                                        }
                                        catch (Exception ex)
                                        {
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        }
                                        finally
                                        {
                                            // Gather buffers are released even when the wrapped
                                            // exception is rethrown. The list counts (1, 2, 2)
                                            // must equal the counts used when renting, and the
                                            // order is again the reverse of renting.
                                            queryExecutor.ReleaseIDBuffer(e3Ids);
                                            queryExecutor.ReleaseIDBuffer(e2Ids);
                                            queryExecutor.ReleaseIDBuffer(e1Ids);
                                            queryExecutor.ReleaseIdxBufferList(e3Indices, 1);
                                            queryExecutor.ReleaseIdxBufferList(e2Indices, 2);
                                            queryExecutor.ReleaseIdxBufferList(e1Indices, 2);
                                        }
                                    }

                                    /// <summary>
                                    /// Receives one joined row: for each group in order, its entity
                                    /// id by value, then refs to its components in table order.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Builder for an entity-1 query over two tables in which only the second table is
            /// filtered, by filter2. It can be prepared on its own, or joined to an entity-2 group
            /// on a key drawn from the E1C2 component.
            /// </summary>
            public class E1Components2cf<E1C1, E1C2> where E1C1 : IComponent, new() where E1C2 : IComponent, new()
            {
                public Entity1JoinTo0By0<TS1> parent;
                /// <summary>
                /// Selectors are called with the TS1 value on each Exec, so one builder can run
                /// against different data.
                /// </summary>
                public Func<TS1, Table<E1C1>> table1;
                public Func<TS1, Table<E1C2>> table2;
                /// <summary>
                /// Predicate handed to the FilteredIndexEnumerator for the second table in every
                /// Prepared built from this class and its joins.
                /// </summary>
                public Func<E1C2, bool> filter2;

                public E1Components2cf(Entity1JoinTo0By0<TS1> parent, Func<TS1, Table<E1C1>> table1, Func<TS1, Table<E1C2>> table2, Func<E1C2, bool> filter2)
                {
                    this.parent = parent;
                    this.table1 = table1;
                    this.table2 = table2;
                    this.filter2 = filter2;
                }

                /// <summary>
                /// Each call builds a new Prepared with its own enumerators and slot arrays, bound
                /// to the given executor.
                /// </summary>
                public Prepared Prepare(QueryExecutor queryExecutor)
                {
                    return new Prepared(queryExecutor, this);
                }

                /// <summary>
                /// The returned join step keeps this builder as its e1c. Its key is what the
                /// two-group Exec methods pass to FillReferences to compute each entity-1 row's
                /// join value from E1C2.
                /// </summary>
                public Entity2JoinTo1By2<TS2> Join<TS2>(Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key) where TS2 : new()
                {
                    return new Entity2JoinTo1By2<TS2>(this, joinTable, key);
                }

                /// <summary>
                /// Per-query state: one enumerator per table, plus two parallel slot arrays,
                /// iterators and table id arrays, filled in matching order. Exec overwrites the id
                /// slots and resets the enumerators, so this state is carried in the instance
                /// between calls.
                /// </summary>
                public class Prepared
                {
                    public QueryExecutor queryExecutor;
                    public E1Components2cf<E1C1, E1C2> e1c;
                    /// <summary>
                    /// Slot i of e1iter and slot i of tables1id must refer to the same table, since
                    /// GatherEntity consumes both together.
                    /// </summary>
                    private IEnumerator<int>[] e1iter;
                    private ulong[][] tables1id;
                    private IndexEnumerator<E1C1> e1c1iter;
                    private FilteredIndexEnumerator<E1C2> e1c2iter;

                    public Prepared(QueryExecutor queryExecutor, E1Components2cf<E1C1, E1C2> e1c)
                    {
                        this.queryExecutor = queryExecutor;
                        this.e1c = e1c;
                        // Both slot arrays have length 2: slot 0 holds the plain first table and
                        // slot 1 the filtered second table.
                        e1iter = new IEnumerator<int>[2];
                        tables1id = new ulong[2][];
                        e1c1iter = new IndexEnumerator<E1C1>();
                        e1iter[0] = e1c1iter;
                        // The filter is read from the builder once, here, and given to the
                        // enumerator.
                        e1c2iter = new FilteredIndexEnumerator<E1C2>(e1c.filter2);
                        e1iter[1] = e1c2iter;
                    }

                    /// <summary>
                    /// Single-group Exec: no join step. Every gathered row goes straight to the
                    /// processor.
                    /// </summary>
                    public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f)
                    {
                        // Either table whose enumerator yields no first index ends the call before
                        // any buffer is rented.
                        Table<E1C1> e1Table1 = e1c.table1(ts1);
                        tables1id[0] = e1Table1.ids;
                        e1c1iter.Reset(e1Table1);
                        if (!e1c1iter.MoveNext())
                            return;

                        Table<E1C2> e1Table2 = e1c.table2(ts1);
                        tables1id[1] = e1Table2.ids;
                        e1c2iter.Reset(e1Table2);
                        if (!e1c2iter.MoveNext())
                            return;

                        // Two index arrays, one per table, plus one id buffer. Both are released
                        // in the finally block.
                        int[][] indices = queryExecutor.GetIdxBufferList(2);
                        ulong[] ids = queryExecutor.GetIDBuffer();
                        try
                        {
                            // Row r's components sit at data[indices[0][r]] in the first table and
                            // at data[indices[1][r]] in the second. Processor calls follow the row
                            // order that GatherEntity writes.
                            int count = QueryExecutor.GatherEntity(ids, indices, tables1id, e1iter);
                            for (int row = 0; row < count; row++)
                                f(gs, ids[row], ref e1Table1.data[indices[0][row]], ref e1Table2.data[indices[1][row]]);
                        }
                        catch (QueryExecutor.HandledException)
                        {
                            // Already-wrapped exceptions are rethrown as they are, so callers with
                            // their own handlers do not report them twice.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Other failures, including those from the processor, are reported
                            // once and then wrapped.
                            queryExecutor.HandleException(ex);
                            throw new QueryExecutor.HandledException(ex);
                        }
                        finally
                        {
                            // Buffers go back to the executor on every exit path, and the list
                            // count 2 matches the rent call.
                            queryExecutor.ReleaseIDBuffer(ids);
                            queryExecutor.ReleaseIdxBufferList(indices, 2);
                        }
                    }

                    /// <summary>
                    /// Gets the entity id and refs to both components, so the processor can change
                    /// them in place.
                    /// </summary>
                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2);
                }

                /// <summary>
                /// Join step after an E1Components2cf builder. It keeps the entity-1 builder and a
                /// key extractor over E1C2, and Components chooses whether entity 2 reads one table
                /// or two.
                /// </summary>
                public class Entity2JoinTo1By2<TS2> where TS2 : new()
                {
                    public E1Components2cf<E1C1, E1C2> e1c;
                    public Func<TS1, Table<E1C2>> joinTable;
                    public Func<E1C2, ulong> key;

                    public Entity2JoinTo1By2(E1Components2cf<E1C1, E1C2> e1c, Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key)
                    {
                        this.e1c = e1c;
                        this.joinTable = joinTable;
                        this.key = key;
                    }

                    /// <summary>
                    /// Entity 2 reads one table, selected from the TS2 value.
                    /// </summary>
                    public E2Components1c<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new()
                    {
                        return new E2Components1c<E2C1>(this, table1);
                    }

                    /// <summary>
                    /// Entity 2 reads two tables, both selected from the TS2 value.
                    /// </summary>
                    public E2Components2cc<E2C1, E2C2> Components<E2C1, E2C2>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2) where E2C1 : IComponent, new() where E2C2 : IComponent, new()
                    {
                        return new E2Components2cc<E2C1, E2C2>(this, table1, table2);
                    }

                    /// <summary>
                    /// Two-group query in which entity 2 has a single table and is matched on its
                    /// id.
                    /// </summary>
                    public class E2Components1c<E2C1> where E2C1 : IComponent, new()
                    {
                        public Entity2JoinTo1By2<TS2> parent;
                        public Func<TS2, Table<E2C1>> table1;

                        public E2Components1c(Entity2JoinTo1By2<TS2> parent, Func<TS2, Table<E2C1>> table1)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                        }

                        public Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// Holds two iterator groups: entity 1 with two slots, the second filtered
                        /// by filter2, and entity 2 with one slot.
                        /// </summary>
                        public class Prepared
                        {
                            public QueryExecutor queryExecutor;
                            public E2Components1c<E2C1> e2c;
                            private IEnumerator<int>[] e1iter;
                            private ulong[][] tables1id;
                            private IndexEnumerator<E1C1> e1c1iter;
                            private FilteredIndexEnumerator<E1C2> e1c2iter;
                            private IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter;

                            public Prepared(QueryExecutor queryExecutor, E2Components1c<E2C1> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                // The entity-1 builder is reached through the join step, so its
                                // filter2 is the one used for the first group.
                                var e1c = e2c.parent.e1c;
                                e1iter = new IEnumerator<int>[2];
                                tables1id = new ulong[2][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e1c2iter = new FilteredIndexEnumerator<E1C2>(e1c.filter2);
                                e1iter[1] = e1c2iter;
                                // The entity-2 arrays have length 1, matching its single table and
                                // the list count used at rent and release.
                                e2iter = new IEnumerator<int>[1];
                                tables2id = new ulong[1][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                            }

                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                // Looked up on every call, so the selectors in use are those on
                                // the builder at the time of the call.
                                var e1c = e2c.parent.e1c;

                                Table<E1C1> e1Table1 = e1c.table1(ts1);
                                tables1id[0] = e1Table1.ids;
                                e1c1iter.Reset(e1Table1);
                                if (!e1c1iter.MoveNext())
                                    return;

                                Table<E1C2> e1Table2 = e1c.table2(ts1);
                                tables1id[1] = e1Table2.ids;
                                e1c2iter.Reset(e1Table2);
                                if (!e1c2iter.MoveNext())
                                    return;

                                Table<E2C1> e2Table1 = e2c.table1(ts2);
                                tables2id[0] = e2Table1.ids;
                                e2c1iter.Reset(e2Table1);
                                if (!e2c1iter.MoveNext())
                                    return;

                                // Index list counts 2 and 1 follow the table count of each group
                                // and are repeated at release.
                                int[][] e1Indices = queryExecutor.GetIdxBufferList(2);
                                int[][] e2Indices = queryExecutor.GetIdxBufferList(1);
                                ulong[] e1Ids = queryExecutor.GetIDBuffer();
                                ulong[] e2Ids = queryExecutor.GetIDBuffer();
                                try
                                {
                                    int e1Count = QueryExecutor.GatherEntity(e1Ids, e1Indices, tables1id, e1iter);
                                    int e2Count = QueryExecutor.GatherEntity(e2Ids, e2Indices, tables2id, e2iter);
                                    // Join buffers are rented only if at least one group gathered
                                    // rows.
                                    if (e1Count + e2Count > 0)
                                    {
                                        ulong[] joinKeys = queryExecutor.GetIDBuffer();
                                        int[] leftMatches = queryExecutor.GetIdxBuffer();
                                        int[] rightMatches = queryExecutor.GetIdxBuffer();
                                        int[,] pending = queryExecutor.GetJoinIdxBuffer();
                                        int[,] references = queryExecutor.GetJoinIdxBuffer();
                                        try
                                        {
                                            try
                                            {
                                                // Identity setup: each entity-1 row starts as its
                                                // own pending entry in column 0.
                                                for (int row = 0; row < e1Count; row++)
                                                    pending[row, 0] = row;
                                                // Join keys come from each entity-1 row's E1C2
                                                // component, read from the second table's data
                                                // through index list 1 and converted by the key on
                                                // e2c.parent. With one group joined so far, the
                                                // trailing arguments are 0 and 1.
                                                queryExecutor.FillReferences<E1C2>(joinKeys, e1Count, pending, references, 0, e1Table2.data, e1Indices[1], e2c.parent.key, 1);

                                                // Join compares those keys with e2Ids and returns
                                                // how many pairs it wrote. Example: if it reports
                                                // leftMatches[0] = 0 and rightMatches[0] = 2, the
                                                // processor gets the entity-1 row stored at
                                                // references[0,0] together with entity-2 row 2.
                                                int joinCount = QueryExecutor.Join(joinKeys, e1Count, e2Ids, e2Count, leftMatches, rightMatches);
                                                for (int match = 0; match < joinCount; match++)
                                                {
                                                    int left = leftMatches[match];
                                                    int e1Row = references[left, 0];
                                                    int e2Row = rightMatches[match];
                                                    // Refs point into the table data arrays, so changes
                                                    // made by the processor persist in the tables.
                                                    f(gs,
                                                        e1Ids[e1Row], ref e1Table1.data[e1Indices[0][e1Row]], ref e1Table2.data[e1Indices[1][e1Row]],
                                                        e2Ids[e2Row], ref e2Table1.data[e2Indices[0][e2Row]]);
                                                }
                                            }
                                            catch (QueryExecutor.HandledException)
                                            {
                                                // Passes wrapped exceptions through unchanged.
                                                throw;
                                            }
                                            catch (Exception ex)
                                            {
                                                // Reports the failure once, then wraps it for the
                                                // outer handlers.
                                                queryExecutor.HandleException(ex);
                                                throw new QueryExecutor.HandledException(ex);
                                            }
                                        }
                                        finally
                                        {
                                            // Returned in the reverse order of renting, whether
                                            // the join finished or threw.
                                            queryExecutor.ReleaseJoinIdxBuffer(references);
                                            queryExecutor.ReleaseJoinIdxBuffer(pending);
                                            queryExecutor.ReleaseIdxBuffer(rightMatches);
                                            queryExecutor.ReleaseIdxBuffer(leftMatches);
                                            queryExecutor.ReleaseIDBuffer(joinKeys);
                                        }
                                    }
                                }
                                catch (QueryExecutor.HandledException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    queryExecutor.HandleException(ex);
                                    throw new QueryExecutor.HandledException(ex);
                                }
                                finally
                                {
                                    // Releases the gather buffers with the same list counts (1 and
                                    // 2) used when renting them.
                                    queryExecutor.ReleaseIDBuffer(e2Ids);
                                    queryExecutor.ReleaseIDBuffer(e1Ids);
                                    queryExecutor.ReleaseIdxBufferList(e2Indices, 1);
                                    queryExecutor.ReleaseIdxBufferList(e1Indices, 2);
                                }
                            }

                            /// <summary>
                            /// One joined row: the entity-1 id and both of its components, then the
                            /// entity-2 id and its component.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1);
                        }
                    }

                    /// <summary>
                    /// Two-group query in which entity 2 reads two tables and is matched on its id.
                    /// </summary>
                    public class E2Components2cc<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new()
                    {
                        public Entity2JoinTo1By2<TS2> parent;
                        public Func<TS2, Table<E2C1>> table1;
                        public Func<TS2, Table<E2C2>> table2;

                        public E2Components2cc(Entity2JoinTo1By2<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                        }

                        public Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// Like the one-table variant, but entity 2 has two iterator slots and two
                        /// id slots.
                        /// </summary>
                        public class Prepared
                        {
                            public QueryExecutor queryExecutor;
                            public E2Components2cc<E2C1, E2C2> e2c;
                            private IEnumerator<int>[] e1iter;
                            private ulong[][] tables1id;
                            private IndexEnumerator<E1C1> e1c1iter;
                            private FilteredIndexEnumerator<E1C2> e1c2iter;
                            private IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter;
                            private IndexEnumerator<E2C2> e2c2iter;

                            /// <summary>
                            /// Builds both groups' enumerators. Only entity-1 slot 1 is filtered.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, E2Components2cc<E2C1, E2C2> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                e1iter = new IEnumerator<int>[2];
                                tables1id = new ulong[2][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e1c2iter = new FilteredIndexEnumerator<E1C2>(e1c.filter2);
                                e1iter[1] = e1c2iter;
                                // Entity-2 slot 0 pairs with table1 and slot 1 with table2.
                                // tables2id is filled in the same order in Exec.
                                e2iter = new IEnumerator<int>[2];
                                tables2id = new ulong[2][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>();
                                e2iter[1] = e2c2iter;
                            }

                            /// <summary>
                            /// Gathers both groups, joins entity-1 E1C2 keys to entity-2 ids, and
                            /// calls the processor once per reported match.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                // The entity-1 builder is fetched through the parent link on each
                                // call.
                                var e1c = e2c.parent.e1c;

                                Table<E1C1> e1Table1 = e1c.table1(ts1);
                                tables1id[0] = e1Table1.ids;
                                e1c1iter.Reset(e1Table1);
                                if (!e1c1iter.MoveNext())
                                    return;

                                Table<E1C2> e1Table2 = e1c.table2(ts1);
                                tables1id[1] = e1Table2.ids;
                                e1c2iter.Reset(e1Table2);
                                if (!e1c2iter.MoveNext())
                                    return;

                                Table<E2C1> e2Table1 = e2c.table1(ts2);
                                tables2id[0] = e2Table1.ids;
                                e2c1iter.Reset(e2Table1);
                                if (!e2c1iter.MoveNext())
                                    return;

                                // Either entity-2 table whose enumerator yields no first index
                                // ends the call before any buffer is rented.
                                Table<E2C2> e2Table2 = e2c.table2(ts2);
                                tables2id[1] = e2Table2.ids;
                                e2c2iter.Reset(e2Table2);
                                if (!e2c2iter.MoveNext())
                                    return;

                                // Two index arrays per group, because each group reads two tables.
                                int[][] e1Indices = queryExecutor.GetIdxBufferList(2);
                                int[][] e2Indices = queryExecutor.GetIdxBufferList(2);
                                ulong[] e1Ids = queryExecutor.GetIDBuffer();
                                ulong[] e2Ids = queryExecutor.GetIDBuffer();
                                try
                                {
                                    // Each count is the number of rows its group yields. Only the
                                    // rows up to that count are valid in the id and index buffers.
                                    int e1Count = QueryExecutor.GatherEntity(e1Ids, e1Indices, tables1id, e1iter);
                                    int e2Count = QueryExecutor.GatherEntity(e2Ids, e2Indices, tables2id, e2iter);
                                    // With every count at zero, no join buffers are rented and the
                                    // processor is never called.
                                    if (e1Count + e2Count > 0)
                                    {
                                        ulong[] joinKeys = queryExecutor.GetIDBuffer();
                                        int[] leftMatches = queryExecutor.GetIdxBuffer();
                                        int[] rightMatches = queryExecutor.GetIdxBuffer();
                                        int[,] pending = queryExecutor.GetJoinIdxBuffer();
                                        int[,] references = queryExecutor.GetJoinIdxBuffer();
                                        try
                                        {
                                            try
                                            {
                                                // Column 0 of pending starts as the identity map
                                                // over entity-1 rows.
                                                for (int row = 0; row < e1Count; row++)
                                                    pending[row, 0] = row;
                                                // The key for each entity-1 row is computed from its
                                                // E1C2 component through the key extractor on the
                                                // join step.
                                                queryExecutor.FillReferences<E1C2>(joinKeys, e1Count, pending, references, 0, e1Table2.data, e1Indices[1], e2c.parent.key, 1);

                                                // Left indices returned here index references rows,
                                                // and right indices are entity-2 rows.
                                                int joinCount = QueryExecutor.Join(joinKeys, e1Count, e2Ids, e2Count, leftMatches, rightMatches);
                                                for (int match = 0; match < joinCount; match++)
                                                {
                                                    // The entity-1 row is recovered through references
                                                    // column 0, not used directly, because left indexes
                                                    // the reference rows written by FillReferences.
                                                    int left = leftMatches[match];
                                                    int e1Row = references[left, 0];
                                                    int e2Row = rightMatches[match];
                                                    // Each group contributes its id followed by refs to
                                                    // its components in table order.
                                                    f(gs,
                                                        e1Ids[e1Row], ref e1Table1.data[e1Indices[0][e1Row]], ref e1Table2.data[e1Indices[1][e1Row]],
                                                        e2Ids[e2Row], ref e2Table1.data[e2Indices[0][e2Row]], ref e2Table2.data[e2Indices[1][e2Row]]);
                                                }
                                            }
                                            catch (QueryExecutor.HandledException)
                                            {
                                                // Passes wrapped exceptions through unchanged.
                                                throw;
                                            }
                                            catch (Exception ex)
                                            {
                                                // Reports the failure once, then wraps it for the
                                                // outer handlers.
                                                queryExecutor.HandleException(ex);
                                                throw new QueryExecutor.HandledException(ex);
                                            }
                                        }
                                        finally
                                        {
                                            // Released in the reverse order of renting, on every
                                            // exit path.
                                            queryExecutor.ReleaseJoinIdxBuffer(references);
                                            queryExecutor.ReleaseJoinIdxBuffer(pending);
                                            queryExecutor.ReleaseIdxBuffer(rightMatches);
                                            queryExecutor.ReleaseIdxBuffer(leftMatches);
                                            queryExecutor.ReleaseIDBuffer(joinKeys);
                                        }
                                    }
                                }
                                catch (QueryExecutor.HandledException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    queryExecutor.HandleException(ex);
                                    throw new QueryExecutor.HandledException(ex);
                                }
                                finally
                                {
                                    // The counts 2 and 2 match the GetIdxBufferList calls above.
                                    queryExecutor.ReleaseIDBuffer(e2Ids);
                                    queryExecutor.ReleaseIDBuffer(e1Ids);
                                    queryExecutor.ReleaseIdxBufferList(e2Indices, 2);
                                    queryExecutor.ReleaseIdxBufferList(e1Indices, 2);
                                }
                            }

                            /// <summary>
                            /// Parameter order follows the groups, then the tables within each
                            /// group.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);
                        }
                    }
                }
            }

            public partial class E1Components2fc<E1C1, E1C2> where E1C1 : IComponent, new() where E1C2 : IComponent, new()
            {
                public Entity1JoinTo0By0<TS1> parent;
                public Func<TS1, Table<E1C1>> table1;
                /// <summary>
                /// Here filter1 filters the first table, so the enumerator order is filtered then
                /// plain, the reverse of E1Components2cf.
                /// </summary>
                public Func<E1C1, bool> filter1;
                public Func<TS1, Table<E1C2>> table2;

                public E1Components2fc(Entity1JoinTo0By0<TS1> parent, Func<TS1, Table<E1C1>> table1, Func<E1C1, bool> filter1, Func<TS1, Table<E1C2>> table2)
                {
                    this.parent = parent;
                    this.table1 = table1;
                    this.filter1 = filter1;
                    this.table2 = table2;
                }

                /// <summary>
                /// Each call builds a fresh Prepared bound to the given executor.
                /// </summary>
                public Prepared Prepare(QueryExecutor queryExecutor)
                {
                    return new Prepared(queryExecutor, this);
                }

                /// <summary>
                /// Join keyed on a value taken from the E1C2 component of each entity-1 row.
                /// </summary>
                public Entity2JoinTo1By2<TS2> Join<TS2>(Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key) where TS2 : new()
                {
                    return new Entity2JoinTo1By2<TS2>(this, joinTable, key);
                }

                /// <summary>
                /// Overload keyed on the E1C1 component instead. The join step type returned is
                /// chosen by which component the selector and key work on.
                /// </summary>
                public Entity2JoinTo1By1<TS2> Join<TS2>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) where TS2 : new()
                {
                    return new Entity2JoinTo1By1<TS2>(this, joinTable, key);
                }

                /// <summary>
                /// Single-group state for this builder: iterator slot 0 is filtered by filter1 and
                /// slot 1 is plain.
                /// </summary>
                public class Prepared
                {
                    public QueryExecutor queryExecutor;
                    public E1Components2fc<E1C1, E1C2> e1c;
                    private IEnumerator<int>[] e1iter;
                    private ulong[][] tables1id;
                    private FilteredIndexEnumerator<E1C1> e1c1iter;
                    private IndexEnumerator<E1C2> e1c2iter;

                    public Prepared(QueryExecutor queryExecutor, E1Components2fc<E1C1, E1C2> e1c)
                    {
                        this.queryExecutor = queryExecutor;
                        this.e1c = e1c;
                        e1iter = new IEnumerator<int>[2];
                        tables1id = new ulong[2][];
                        // The filter comes from the builder and applies to the first table's rows.
                        e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                        e1iter[0] = e1c1iter;
                        e1c2iter = new IndexEnumerator<E1C2>();
                        e1iter[1] = e1c2iter;
                    }

                    /// <summary>
                    /// Same flow as the other single-group Exec: fetch both tables, return early if
                    /// either yields nothing, gather, then call the processor for each row.
                    /// </summary>
                    public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f)
                    {
                        Table<E1C1> e1Table1 = e1c.table1(ts1);
                        tables1id[0] = e1Table1.ids;
                        e1c1iter.Reset(e1Table1);
                        if (!e1c1iter.MoveNext())
                            return;

                        Table<E1C2> e1Table2 = e1c.table2(ts1);
                        tables1id[1] = e1Table2.ids;
                        e1c2iter.Reset(e1Table2);
                        if (!e1c2iter.MoveNext())
                            return;

                        // Two index arrays, one per table, with the count 2 repeated at release.
                        int[][] indices = queryExecutor.GetIdxBufferList(2);
                        ulong[] ids = queryExecutor.GetIDBuffer();
                        try
                        {
                            // Row r reads its components through indices[0][r] and indices[1][r].
                            int count = QueryExecutor.GatherEntity(ids, indices, tables1id, e1iter);
                            for (int row = 0; row < count; row++)
                                f(gs, ids[row], ref e1Table1.data[indices[0][row]], ref e1Table2.data[indices[1][row]]);
                        }
                        catch (QueryExecutor.HandledException)
                        {
                            // Already-wrapped exceptions are rethrown unchanged.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Other exceptions are reported once and then wrapped.
                            queryExecutor.HandleException(ex);
                            throw new QueryExecutor.HandledException(ex);
                        }
                        finally
                        {
                            // Buffers go back to the executor even when an exception escapes.
                            queryExecutor.ReleaseIDBuffer(ids);
                            queryExecutor.ReleaseIdxBufferList(indices, 2);
                        }
                    }

                    /// <summary>
                    /// Gets the entity id and refs to both components of one row.
                    /// </summary>
                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2);
                }

                public partial class Entity2JoinTo1By2<TS2> where TS2 : new()
                {
                    /// <summary>
                    /// The entity-1 builder, kept so later stages can reach its tables and filter1.
                    /// </summary>
                    public E1Components2fc<E1C1, E1C2> e1c;
                    public Func<TS1, Table<E1C2>> joinTable;
                    /// <summary>
                    /// Converts an E1C2 component into the ulong join key.
                    /// </summary>
                    public Func<E1C2, ulong> key;

                    /// <summary>
                    /// Stores the builder, table selector and key extractor unchanged.
                    /// </summary>
                    public Entity2JoinTo1By2(E1Components2fc<E1C1, E1C2> e1c, Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key)
                    {
                        this.e1c = e1c;
                        this.joinTable = joinTable;
                        this.key = key;
                    }

                    /// <summary>
                    /// Returns a holder built from this join step and the entity-2 table selector.
                    /// </summary>
                    public E2Components1c<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new()
                    {
                        return new E2Components1c<E2C1>(this, table1);
                    }
                }
            }
        }
    }
}
