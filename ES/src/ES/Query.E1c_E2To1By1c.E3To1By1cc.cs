/*
 * Builds and runs multi-entity joins: each entity set is read from component tables that delegates
 * pick from a per-call argument (TS1 to TS4). The builder classes store table selectors, join keys
 * and filters. Prepare binds a builder to a QueryExecutor and creates reusable iterators. Exec
 * gathers the ids and table rows of each set, then joins each later set on keys computed from
 * entity 1's first component, and calls the processor once per matched tuple with ref access to
 * the stored component rows. Every Exec here rents scratch arrays from the executor, returns them
 * in finally blocks, and reports an exception to the executor once before rethrowing it wrapped in
 * HandledException.
 */
using BEPUutilities;
using System;
using System.Collections.Generic;
using System.Linq;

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
                        public partial class Entity3JoinTo1By1<TS3> where TS3 : new()
                        {
                            public partial class E3Components2cc<E3C1, E3C2>
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                            {
                                public partial class Prepared
                                {
                                    /// <summary>
                                    /// Called once per matched tuple in which entity 3 has both
                                    /// components; gs is passed through unchanged to every call,
                                    /// and each ref points into a table's data array, so writes
                                    /// change the stored component.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);

                                    /// <summary>
                                    /// Runs the join for one set of table arguments. Entity 2 and
                                    /// then entity 3 are matched against keys computed from entity
                                    /// 1's component, and f is invoked for each surviving triple.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        // The entity-2 builder is reached through entity 3's
                                        // parent; Exec later needs both its table selector and its
                                        // parent's join key.
                                        var e2c = e3c.parent.e2c;

                                        // Tables are chosen anew on each call from ts1, so one
                                        // Prepared instance can run against different tables.
                                        var table1list = e2c.parent.e1c.table1(ts1);
                                        // GatherEntity reads ids through tables1id, so slot 0 must
                                        // hold the current table's ids before gathering.
                                        tables1id[0] = table1list.ids;
                                        e1c1iter.Reset(table1list);

                                        // If the iterator yields nothing, no tuple can match, so
                                        // Exec returns before selecting later tables or renting
                                        // any pooled buffer.
                                        if (!e1c1iter.MoveNext()) return;

                                        // Entity 2 gets the same treatment as entity 1: its table
                                        // comes from ts2, its ids go into slot 0 and its iterator
                                        // is reset on the new table.
                                        var table2list = e2c.table1(ts2);
                                        tables2id[0] = table2list.ids;
                                        e2c1iter.Reset(table2list);


                                        // Any set that yields nothing ends the query early, since
                                        // every result needs one row from each set.
                                        if (!e2c1iter.MoveNext()) return;

                                        // Entity 3 reads two tables, both chosen from ts3; this is
                                        // the first of them.
                                        var table3list = e3c.table1(ts3);
                                        tables3id[0] = table3list.ids;
                                        e3c1iter.Reset(table3list);


                                        // An empty first entity-3 table ends the call before the
                                        // second table is selected.
                                        if (!e3c1iter.MoveNext()) return;

                                        // The second entity-3 table goes into slot 1 of tables3id,
                                        // so gathering sees both id arrays for entity 3.
                                        var table32list = e3c.table2(ts3);
                                        tables3id[1] = table32list.ids;
                                        e3c2iter.Reset(table32list);

                                        // Entity 3 needs rows in both tables, so an empty second
                                        // table also ends the call here.
                                        if (!e3c2iter.MoveNext()) return;


                                        // The count passed to GetIdxBufferList is the number of
                                        // component tables of that entity: one row-index list per
                                        // table. Entity 3 has two tables and gets two lists.
                                        var table1indexBuffer = queryExecutor.GetIdxBufferList(1);
                                        var table2indexBuffer = queryExecutor.GetIdxBufferList(1);
                                        var table3indexBuffer = queryExecutor.GetIdxBufferList(2);

                                        // One id buffer per entity set, filled by GatherEntity and
                                        // read again when f is called.
                                        var entityBuffer1 = queryExecutor.GetIDBuffer();
                                        var entityBuffer2 = queryExecutor.GetIDBuffer();
                                        var entityBuffer3 = queryExecutor.GetIDBuffer();

                                        // The outer try covers gathering and joining, so the
                                        // buffers rented above are returned even if GatherEntity
                                        // throws.
                                        try
                                        {
                                            // GatherEntity writes each gathered entity id to the
                                            // id buffer and, for each table k, that entity's row
                                            // in table k to indexBuffer[k]. It returns the count.
                                            // Position i in both buffers refers to the same
                                            // entity, as the reads in the final loop show.
                                            int e1 = QueryExecutor.GatherEntity(entityBuffer1, table1indexBuffer, tables1id, e1iter);
                                            int e2 = QueryExecutor.GatherEntity(entityBuffer2, table2indexBuffer, tables2id, e2iter);
                                            int e3 = QueryExecutor.GatherEntity(entityBuffer3, table3indexBuffer, tables3id, e3iter);
                                            // The join buffers are rented only when at least one
                                            // set gathered entities; when all three counts are
                                            // zero the method goes straight to the finally block.
                                            if (e1 + e2 + e3 > 0)
                                            {
                                                // sortIDBuffer receives the join keys, join and
                                                // join2 receive matching positions, and the two 2-D
                                                // buffers hold rows of per-entity gather indexes.
                                                // Two join buffers are needed because each
                                                // FillReferences reads one and writes the other.
                                                ulong[] sortIDBuffer = queryExecutor.GetIDBuffer();
                                                int[] join = queryExecutor.GetIdxBuffer();
                                                int[] join2 = queryExecutor.GetIdxBuffer();
                                                int[,] joinedIdxBuffer = queryExecutor.GetJoinIdxBuffer();
                                                int[,] joinedIdxBuffer2 = queryExecutor.GetJoinIdxBuffer();
                                                try
                                                {


                                                    // Seeds one index row per gathered entity 1, with
                                                    // column 0 holding its gather index. For example, e1
                                                    // = 3 gives rows 0, 1 and 2 holding 0, 1 and 2.
                                                    for (int i = 0; i < e1; i++) joinedIdxBuffer[i, 0] = i;

                                                    // Keys come from entity 1's component rows
                                                    // (table1list.data through table1indexBuffer[0]) via
                                                    // e2c.parent.key. They are written to sortIDBuffer,
                                                    // and the index rows are copied to joinedIdxBuffer2
                                                    // at matching positions. The last argument equals
                                                    // the number of filled columns, 1 here.
                                                    queryExecutor.FillReferences(sortIDBuffer, e1, joinedIdxBuffer, joinedIdxBuffer2,
                                                        0, table1list.data, table1indexBuffer[0], e2c.parent.key, 1);

                                                    // Join compares the keys with entity-2 ids and
                                                    // returns the number of matches. For match i,
                                                    // join[i] is a position in sortIDBuffer and so a row
                                                    // of joinedIdxBuffer2, and join2[i] is a position in
                                                    // entityBuffer2. Example: A and B have keys 20 and
                                                    // 21, and the entity-2 ids are [22, 20]. Only 20
                                                    // matches, so the count is 1 and join2[0] is 1.
                                                    int joinedCount1 = QueryExecutor.Join(sortIDBuffer, e1, entityBuffer2, e2, join, join2);

                                                    // Rebuilds joinedIdxBuffer with one row per match:
                                                    // column 0 gets the entity-1 gather index carried in
                                                    // joinedIdxBuffer2 and column 1 gets the entity-2
                                                    // gather index. In the example, row 0 becomes (0,
                                                    // 1), meaning A paired with the second entity-2 id.
                                                    for (int i = 0; i < joinedCount1; i++)
                                                    {
                                                        int tmpIdx = join[i];
                                                        joinedIdxBuffer[i, 0] = joinedIdxBuffer2[tmpIdx, 0];
                                                        joinedIdxBuffer[i, 1] = join2[i];
                                                    }
                                                    // Second key pass, again over entity 1's component
                                                    // but through e3c.parent.key, with two columns now
                                                    // filled. Each surviving pair gets a key for
                                                    // matching entity 3, and its row is rewritten into
                                                    // joinedIdxBuffer2 at the key's position.
                                                    queryExecutor.FillReferences(sortIDBuffer, joinedCount1, joinedIdxBuffer, joinedIdxBuffer2,
                                                        0, table1list.data, table1indexBuffer[0], e3c.parent.key, 2);

                                                    // Same contract as the first Join, now between the
                                                    // pair keys and the entity-3 ids; its count is the
                                                    // number of times f will be called.
                                                    int joinedCount = QueryExecutor.Join(sortIDBuffer, joinedCount1, entityBuffer3, e3, join, join2);

                                                    // Resolves each match: join[i] selects the
                                                    // joinedIdxBuffer2 row holding the entity-1 and
                                                    // entity-2 gather indexes, and join2[i] is the
                                                    // entity-3 gather index.
                                                    for (int i = 0; i < joinedCount; i++)
                                                    {
                                                        int tmpIdx = join[i];
                                                        int tmpIdx2 = join2[i];
                                                        int tmpIdx3 = joinedIdxBuffer2[tmpIdx, 0];
                                                        int tmpIdx4 = joinedIdxBuffer2[tmpIdx, 1];

                                                        // Each gather index is mapped through that table's
                                                        // row-index list into its data array. Entity 3's two
                                                        // components share tmpIdx2 but read
                                                        // table3indexBuffer[0] and [1], because each table
                                                        // has its own row list.
                                                        f.Invoke(gs, entityBuffer1[tmpIdx3], ref table1list.data[table1indexBuffer[0][tmpIdx3]],
                                                            entityBuffer2[tmpIdx4], ref table2list.data[table2indexBuffer[0][tmpIdx4]],
                                                            entityBuffer3[tmpIdx2], ref table3list.data[table3indexBuffer[0][tmpIdx2]],
                                                            ref table32list.data[table3indexBuffer[1][tmpIdx2]]);
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException)
                                                {
                                                    // this exception was handled by queryExecutor before and rethrow with preserved stack trace
                                                    throw;
                                                }
                                                catch (System.Exception ex)
                                                {
                                                    // this exception was not handled by anyone yet. handle and rethrow.
                                                    queryExecutor.HandleException(ex);
                                                    // Wrapping marks the exception as already reported,
                                                    // so the outer catch below rethrows it without
                                                    // calling HandleException a second time.
                                                    throw new QueryExecutor.HandledException(ex);
                                                }
                                                finally
                                                {
                                                    // The join buffers go back to the executor whether
                                                    // the loop finishes or f throws.
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinedIdxBuffer2);
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinedIdxBuffer);
                                                    queryExecutor.ReleaseIdxBuffer(join2);
                                                    queryExecutor.ReleaseIdxBuffer(join);
                                                    queryExecutor.ReleaseIDBuffer(sortIDBuffer);
                                                }
                                            }
                                        }
                                        catch (QueryExecutor.HandledException)
                                        {
                                            // this exception was handled by queryExecutor before and rethrow with preserved stack trace
                                            throw;
                                        }
                                        catch (System.Exception ex)
                                        {
                                            // this exception was not handled by anyone yet. handle and rethrow.
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        }
                                        finally
                                        {
                                            // Runs on every path after the buffers are rented,
                                            // including a failure inside GatherEntity.
                                            queryExecutor.ReleaseIDBuffer(entityBuffer3);
                                            queryExecutor.ReleaseIDBuffer(entityBuffer2);
                                            queryExecutor.ReleaseIDBuffer(entityBuffer1);

                                            // Each list is released with the same count it was
                                            // rented with; entity 3's holds two lists, so it
                                            // passes 2.
                                            queryExecutor.ReleaseIdxBufferList(table3indexBuffer, 2);
                                            queryExecutor.ReleaseIdxBufferList(table2indexBuffer, 1);
                                            queryExecutor.ReleaseIdxBufferList(table1indexBuffer, 1);
                                        }
                                    }
                                }
                            }
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                            {
                                /// <summary>
                                /// Exec walks this reference to reach entity 2's builder
                                /// (parent.e2c) and the key that joins entity 3 (parent.key).
                                /// </summary>
                                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> parent;
                                /// <summary>
                                /// Chooses entity 3's single component table from the TS3 argument
                                /// that Exec receives.
                                /// </summary>
                                public Func<TS3, Table<E3C1>> table1;

                                public E3Components1c(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> parent, Func<TS3, Table<E3C1>> table1)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                }

                                /// <summary>
                                /// Binds this builder to an executor. The returned object creates
                                /// its iterators once and can then run Exec repeatedly with
                                /// different table arguments.
                                /// </summary>
                                public E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new E3Components1c<E3C1>.Prepared(queryExecutor, this);
                                }

                                /// <summary>
                                /// Starts a fourth entity joined on a key computed from entity 1's
                                /// E1C1 component. The Exec of that branch feeds this key to
                                /// FillReferences over entity 1's rows.
                                /// </summary>
                                public Entity4JoinTo1By1<TS4> JoinTo1<TS4>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) where TS4 : new()
                                {
                                    return new Entity4JoinTo1By1<TS4>(this, joinTable, key);
                                }

                                /// <summary>
                                /// Starts a fourth entity whose join key is computed from entity
                                /// 3's E3C1 component rather than entity 1's.
                                /// </summary>
                                public Entity4JoinTo3By1<TS4> Join<TS4>(Func<TS3, Table<E3C1>> joinTable, Func<E3C1, ulong> key) where TS4 : new()
                                {
                                    return new Entity4JoinTo3By1<TS4>(this, joinTable, key);
                                }

                                public partial class Prepared 
                                {
                                    /// <summary>
                                    /// Called once per matched (entity 1, entity 2, entity 3)
                                    /// triple. gs is passed through unchanged, and the refs allow f
                                    /// to modify the stored components in place.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);

                                    /// <summary>
                                    /// Supplies the pooled buffers and the exception reporting used
                                    /// by Exec.
                                    /// </summary>
                                    public QueryExecutor queryExecutor;
                                    /// <summary>
                                    /// Root of the builder chain: Exec reaches entity 2 and entity
                                    /// 1 through e3c.parent.
                                    /// </summary>
                                    public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> e3c;


                                    /// <summary>
                                    /// One-element arrays because each entity here reads one
                                    /// component table. GatherEntity receives the iterator array
                                    /// and the ids array side by side.
                                    /// </summary>
                                    private IEnumerator<int>[] e1iter;
                                    /// <summary>
                                    /// Exec overwrites slot 0 with the current table's ids on every
                                    /// run.
                                    /// </summary>
                                    private ulong[][] tables1id;
                                    /// <summary>
                                    /// The same object as e1iter[0], kept with its concrete type so
                                    /// Exec can Reset it on a new table.
                                    /// </summary>
                                    private IndexEnumerator<E1C1> e1c1iter;

                                    private IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;

                                    private IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;

                                    /// <summary>
                                    /// Creates the iterators and their arrays once, so repeated
                                    /// Exec calls only reset them.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> e3c)
                                    {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;

                                        e1iter = new IEnumerator<Int32>[1];
                                        tables1id = new ulong[1][];
                                        e1c1iter = new IndexEnumerator<E1C1>();
                                        // Storing the iterator in the array links the two, so
                                        // resetting e1c1iter also changes what GatherEntity
                                        // enumerates.
                                        e1iter[0] = e1c1iter;

                                        e2iter = new IEnumerator<Int32>[1];
                                        tables2id = new ulong[1][];
                                        e2c1iter = new IndexEnumerator<E2C1>();
                                        e2iter[0] = e2c1iter;

                                        e3iter = new IEnumerator<Int32>[1];
                                        tables3id = new ulong[1][];
                                        e3c1iter = new IndexEnumerator<E3C1>();
                                        e3iter[0] = e3c1iter;
                                    }

                                    /// <summary>
                                    /// Same pipeline as the two-component entity-3 form, but with
                                    /// one table per entity: gather three id sets, join entity 2
                                    /// and then entity 3 on keys taken from entity 1's component,
                                    /// and call f per match.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        // Entity 2's builder is the parent of entity 3's; entity
                                        // 1's builder is reached one step further up, through
                                        // e2c.parent.
                                        var e2c = e3c.parent.e2c;
                                        var table1list = e2c.parent.e1c.table1(ts1);
                                        tables1id[0] = table1list.ids;
                                        e1c1iter.Reset(table1list);

                                        // An iterator that yields nothing ends the call before any
                                        // buffer is rented, so there is nothing to release.
                                        if (!e1c1iter.MoveNext()) return;

                                        var table2list = e2c.table1(ts2);
                                        tables2id[0] = table2list.ids;
                                        e2c1iter.Reset(table2list);


                                        if (!e2c1iter.MoveNext()) return;

                                        var table3list = e3c.table1(ts3);
                                        tables3id[0] = table3list.ids;
                                        e3c1iter.Reset(table3list);


                                        if (!e3c1iter.MoveNext()) return;

                                        // Every entity reads one table, so each list is rented
                                        // with count 1 and must be released with 1.
                                        var table1indexBuffer = queryExecutor.GetIdxBufferList(1);
                                        var table2indexBuffer = queryExecutor.GetIdxBufferList(1);
                                        var table3indexBuffer = queryExecutor.GetIdxBufferList(1);

                                        var entityBuffer1 = queryExecutor.GetIDBuffer();
                                        var entityBuffer2 = queryExecutor.GetIDBuffer();
                                        var entityBuffer3 = queryExecutor.GetIDBuffer();

                                        try
                                        {
                                            int e1 = QueryExecutor.GatherEntity(entityBuffer1, table1indexBuffer, tables1id, e1iter);
                                            int e2 = QueryExecutor.GatherEntity(entityBuffer2, table2indexBuffer, tables2id, e2iter);
                                            // The three counts are independent; each bounds how
                                            // far into its id and index buffers the joins may
                                            // read.
                                            int e3 = QueryExecutor.GatherEntity(entityBuffer3, table3indexBuffer, tables3id, e3iter);

                                            // Skips renting the join buffers only when all three
                                            // sets gathered nothing.
                                            if (e1 + e2 + e3 > 0)
                                            {
                                                ulong[] sortIDBuffer = queryExecutor.GetIDBuffer();
                                                int[] join = queryExecutor.GetIdxBuffer();
                                                int[] join2 = queryExecutor.GetIdxBuffer();
                                                int[,] joinedIdxBuffer = queryExecutor.GetJoinIdxBuffer();
                                                int[,] joinedIdxBuffer2 = queryExecutor.GetJoinIdxBuffer();
                                                try
                                                {

                                                    // Identity seeding: row i of the first index table
                                                    // starts as entity-1 gather index i.
                                                    for (int i = 0; i < e1; i++) joinedIdxBuffer[i, 0] = i;

                                                    // Computes, for each entity-1 row, the key entity 2
                                                    // must match using e2c.parent.key. The key and the
                                                    // one-column row are stored at the same position in
                                                    // sortIDBuffer and joinedIdxBuffer2.
                                                    queryExecutor.FillReferences(sortIDBuffer, e1, joinedIdxBuffer, joinedIdxBuffer2,
                                                        0, table1list.data, table1indexBuffer[0], e2c.parent.key, 1);

                                                    // join holds positions into sortIDBuffer and
                                                    // joinedIdxBuffer2, and join2 holds positions into
                                                    // entityBuffer2. Both are reused by the second Join,
                                                    // so their contents are consumed in the loop below.
                                                    int joinedCount1 = QueryExecutor.Join(sortIDBuffer, e1, entityBuffer2, e2, join, join2);

                                                    // Compacts the matches into joinedIdxBuffer as
                                                    // (entity-1 index, entity-2 index) rows, so the next
                                                    // key pass sees only pairs that survived the first
                                                    // join.
                                                    for (int i = 0; i < joinedCount1; i++)
                                                    {
                                                        int tmpIdx = join[i];
                                                        joinedIdxBuffer[i, 0] = joinedIdxBuffer2[tmpIdx, 0];
                                                        joinedIdxBuffer[i, 1] = join2[i];
                                                    }
                                                    // Entity 3 is keyed from entity 1's component
                                                    // through e3c.parent.key, not from entity 2. The
                                                    // width 2 makes the pair travel with its key into
                                                    // joinedIdxBuffer2.
                                                    queryExecutor.FillReferences(sortIDBuffer, joinedCount1, joinedIdxBuffer, joinedIdxBuffer2,
                                                        0, table1list.data, table1indexBuffer[0], e3c.parent.key, 2);

                                                    // The returned count is the number of processor
                                                    // calls.
                                                    int joinedCount = QueryExecutor.Join(sortIDBuffer, joinedCount1, entityBuffer3, e3, join, join2);

                                                    // Example: if join = [4] and join2 = [2], row 4 of
                                                    // joinedIdxBuffer2 supplies the entity-1 and
                                                    // entity-2 gather indexes, and entity 3's gather
                                                    // index is 2.
                                                    for (int i = 0; i < joinedCount; i++)
                                                    {
                                                        int tmpIdx = join[i];
                                                        int tmpIdx2 = join2[i];
                                                        int tmpIdx3 = joinedIdxBuffer2[tmpIdx, 0];
                                                        int tmpIdx4 = joinedIdxBuffer2[tmpIdx, 1];

                                                        // Every ref goes through the table's row-index list,
                                                        // because a gather index is a position in the id
                                                        // buffer, not a row number in the table.
                                                        f.Invoke(gs, entityBuffer1[tmpIdx3], ref table1list.data[table1indexBuffer[0][tmpIdx3]],
                                                            entityBuffer2[tmpIdx4], ref table2list.data[table2indexBuffer[0][tmpIdx4]],
                                                            entityBuffer3[tmpIdx2], ref table3list.data[table3indexBuffer[0][tmpIdx2]]);
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException)
                                                {
                                                    // this exception was handled by queryExecutor before and rethrow with preserved stack trace
                                                    throw;
                                                }
                                                catch (System.Exception ex)
                                                {
                                                    // this exception was not handled by anyone yet. handle and rethrow.
                                                    queryExecutor.HandleException(ex);
                                                    // The wrapper tells the outer catch that
                                                    // HandleException already ran for this exception.
                                                    throw new QueryExecutor.HandledException(ex);
                                                }
                                                finally
                                                {
                                                    // Returned in reverse order of renting, and always,
                                                    // even when f throws.
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinedIdxBuffer2);
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinedIdxBuffer);
                                                    queryExecutor.ReleaseIdxBuffer(join2);
                                                    queryExecutor.ReleaseIdxBuffer(join);
                                                    queryExecutor.ReleaseIDBuffer(sortIDBuffer);
                                                }
                                            }
                                        }
                                        catch (QueryExecutor.HandledException)
                                        {
                                            // this exception was handled by queryExecutor before and rethrow with preserved stack trace
                                            throw;
                                        }
                                        catch (System.Exception ex)
                                        {
                                            // this exception was not handled by anyone yet. handle and rethrow.
                                            queryExecutor.HandleException(ex);
                                            // Reached only for exceptions from the gathering phase
                                            // or from code outside the inner try; inner failures
                                            // arrive already wrapped.
                                            throw new QueryExecutor.HandledException(ex);
                                        }
                                        finally
                                        {
                                            // These buffers were rented before the try, so this
                                            // finally covers every path after the early returns.
                                            queryExecutor.ReleaseIDBuffer(entityBuffer3);
                                            queryExecutor.ReleaseIDBuffer(entityBuffer2);
                                            queryExecutor.ReleaseIDBuffer(entityBuffer1);

                                            // Counts match the 1 passed to GetIdxBufferList for
                                            // each list.
                                            queryExecutor.ReleaseIdxBufferList(table3indexBuffer,1);
                                            queryExecutor.ReleaseIdxBufferList(table2indexBuffer,1);
                                            queryExecutor.ReleaseIdxBufferList(table1indexBuffer,1);
                                        }
                                    }
                                }


                                public partial class Entity4JoinTo1By1<TS4> where TS4 : new()
                                {
                                    /// <summary>
                                    /// Entity 3's builder. Exec walks e3c.parent to reach entity 2
                                    /// and entity 1.
                                    /// </summary>
                                    public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> e3c;
                                    /// <summary>
                                    /// Entity-1 table selector given to JoinTo1 together with the
                                    /// key.
                                    /// </summary>
                                    public Func<TS1, Table<E1C1>> joinTable;
                                    /// <summary>
                                    /// Maps an entity-1 component to the id entity 4 must have.
                                    /// Exec reaches it as e4c.parent.key and applies it to entity
                                    /// 1's rows.
                                    /// </summary>
                                    public Func<E1C1, ulong> key;

                                    public Entity4JoinTo1By1(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> e3c, Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key)
                                    {
                                        this.e3c = e3c;
                                        this.joinTable = joinTable;
                                        this.key = key;
                                    }

                                    /// <summary>
                                    /// Names entity 4's table and a row filter; the filter is
                                    /// passed to the FilteredIndexEnumerator that Prepared builds.
                                    /// </summary>
                                    public Entity4JoinTo1By1<TS4>.E4Components1f<E4C1> Components<E4C1>(Func<TS4, Table<E4C1>> table1, Func<E4C1, bool> filter1) where E4C1 : IComponent, new()
                                    {
                                        return new Entity4JoinTo1By1<TS4>.E4Components1f<E4C1>(this, table1, filter1);
                                    }

                                    public partial class E4Components1f<E4C1> where E4C1 : IComponent, new()
                                    {
                                        /// <summary>
                                        /// Link back to the join node; Exec reads parent.key from
                                        /// it and reaches parent.e3c from it.
                                        /// </summary>
                                        public Entity4JoinTo1By1<TS4> parent;
                                        public Func<TS4, Table<E4C1>> table1;
                                        /// <summary>
                                        /// Row predicate for entity 4's table, passed to the
                                        /// FilteredIndexEnumerator that Prepared builds for entity
                                        /// 4.
                                        /// </summary>
                                        public Func<E4C1, bool> filter1;

                                        public E4Components1f(Entity4JoinTo1By1<TS4> parent, Func<TS4, Table<E4C1>> table1, Func<E4C1, bool> filter1)
                                        {
                                            this.parent = parent;
                                            this.table1 = table1;
                                            this.filter1 = filter1;
                                        }

                                        /// <summary>
                                        /// Creates the filtered iterator for entity 4 once, at
                                        /// preparation time.
                                        /// </summary>
                                        public E4Components1f<E4C1>.Prepared Prepare(QueryExecutor queryExecutor)
                                        {
                                            return new Entity4JoinTo1By1<TS4>.E4Components1f<E4C1>.Prepared(queryExecutor, this);
                                        }

                                        public partial class Prepared 
                                        {
                                            /// <summary>
                                            /// Called once per matched quadruple; every component
                                            /// arrives by ref into its table's data array.
                                            /// </summary>
                                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1);

                                            /// <summary>
                                            /// Source of every pooled buffer used by Exec and
                                            /// receiver of unhandled exceptions.
                                            /// </summary>
                                            public QueryExecutor queryExecutor;
                                            public Entity4JoinTo1By1<TS4>.E4Components1f<E4C1> e4c;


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
                                            /// Same layout as entities 1 to 3: one table, so
                                            /// one-element arrays.
                                            /// </summary>
                                            private IEnumerator<int>[] e4iter;
                                            private ulong[][] tables4id;
                                            /// <summary>
                                            /// Entity 4 is enumerated through filter1 rather than a
                                            /// plain IndexEnumerator; it is reset like the others
                                            /// on each Exec.
                                            /// </summary>
                                            private FilteredIndexEnumerator<E4C1> e4c1iter;

                                            /// <summary>
                                            /// Builds all four iterator arrays. Only entity 4's
                                            /// iterator depends on the builder, since it captures
                                            /// filter1.
                                            /// </summary>
                                            public Prepared(QueryExecutor queryExecutor, E4Components1f<E4C1> e4c)
                                            {
                                                this.queryExecutor = queryExecutor;
                                                this.e4c = e4c;

                                                e1iter = new IEnumerator<Int32>[1];
                                                tables1id = new ulong[1][];
                                                e1c1iter = new IndexEnumerator<E1C1>();
                                                e1iter[0] = e1c1iter;

                                                e2iter = new IEnumerator<Int32>[1];
                                                tables2id = new ulong[1][];
                                                e2c1iter = new IndexEnumerator<E2C1>();
                                                e2iter[0] = e2c1iter;

                                                e3iter = new IEnumerator<Int32>[1];
                                                tables3id = new ulong[1][];
                                                e3c1iter = new IndexEnumerator<E3C1>();
                                                e3iter[0] = e3c1iter;

                                                e4iter = new IEnumerator<Int32>[1];
                                                tables4id = new ulong[1][];
                                                // The filter is fixed at construction, so a Prepared
                                                // instance keeps the filter the builder had when
                                                // Prepare ran.
                                                e4c1iter = new FilteredIndexEnumerator<E4C1>(e4c.filter1);
                                                e4iter[0] = e4c1iter;
                                            }

                                            /// <summary>
                                            /// Extends the three-entity join by a third Join step:
                                            /// entities 2, 3 and 4 are each matched against keys
                                            /// computed from entity 1's component.
                                            /// </summary>
                                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f)
                                            {
                                                // The builder chain is walked upward from entity 4
                                                // to reach entity 3's table selector and entity 2's
                                                // builder.
                                                var e3c = e4c.parent.e3c;
                                                var e2c = e3c.parent.e2c;
                                                var table1list = e2c.parent.e1c.table1(ts1);
                                                tables1id[0] = table1list.ids;
                                                e1c1iter.Reset(table1list);

                                                if (!e1c1iter.MoveNext()) return;

                                                var table2list = e2c.table1(ts2);
                                                tables2id[0] = table2list.ids;
                                                e2c1iter.Reset(table2list);


                                                if (!e2c1iter.MoveNext()) return;

                                                var table3list = e3c.table1(ts3);
                                                tables3id[0] = table3list.ids;
                                                e3c1iter.Reset(table3list);


                                                if (!e3c1iter.MoveNext()) return;

                                                // Entity 4's table comes from ts4, the only argument
                                                // this Exec adds.
                                                var table4list = e4c.table1(ts4);
                                                tables4id[0] = table4list.ids;
                                                e4c1iter.Reset(table4list);


                                                // The filtered iterator drives this check, so a
                                                // table whose rows all fail filter1 ends the call
                                                // here.
                                                if (!e4c1iter.MoveNext()) return;

                                                // One row-index list per entity, each for a single
                                                // table.
                                                var table1indexBuffer = queryExecutor.GetIdxBufferList(1);
                                                var table2indexBuffer = queryExecutor.GetIdxBufferList(1);
                                                var table3indexBuffer = queryExecutor.GetIdxBufferList(1);
                                                var table4indexBuffer = queryExecutor.GetIdxBufferList(1);

                                                var entityBuffer1 = queryExecutor.GetIDBuffer();
                                                var entityBuffer2 = queryExecutor.GetIDBuffer();
                                                var entityBuffer3 = queryExecutor.GetIDBuffer();
                                                var entityBuffer4 = queryExecutor.GetIDBuffer();

                                                try
                                                {
                                                    int e1 = QueryExecutor.GatherEntity(entityBuffer1, table1indexBuffer, tables1id, e1iter);
                                                    int e2 = QueryExecutor.GatherEntity(entityBuffer2, table2indexBuffer, tables2id, e2iter);
                                                    int e3 = QueryExecutor.GatherEntity(entityBuffer3, table3indexBuffer, tables3id, e3iter);
                                                    // Entity 4 is gathered through the filtered
                                                    // iterator, so e4 counts only the rows the filtered
                                                    // iterator yields.
                                                    int e4 = QueryExecutor.GatherEntity(entityBuffer4, table4indexBuffer, tables4id, e4iter);

                                                    // The join buffers are rented only when at least one
                                                    // of the four sets gathered entities.
                                                    if (e1 + e2 + e3 + e4 > 0)
                                                    {
                                                        ulong[] sortIDBuffer = queryExecutor.GetIDBuffer();
                                                        int[] join = queryExecutor.GetIdxBuffer();
                                                        int[] join2 = queryExecutor.GetIdxBuffer();
                                                        int[,] joinedIdxBuffer = queryExecutor.GetJoinIdxBuffer();
                                                        int[,] joinedIdxBuffer2 = queryExecutor.GetJoinIdxBuffer();
                                                        try
                                                        {
                                                            // Seeds column 0 with each entity-1 gather index
                                                            // before the first key pass.
                                                            for (int i = 0; i < e1; i++) joinedIdxBuffer[i, 0] = i;

                                                            // First pass: keys for entity 2 come from entity 1's
                                                            // component via e2c.parent.key, with one column in
                                                            // use.
                                                            queryExecutor.FillReferences(sortIDBuffer, e1, joinedIdxBuffer, joinedIdxBuffer2,
                                                                0, table1list.data, table1indexBuffer[0], e2c.parent.key, 1);

                                                            // First Join: join indexes the key positions and
                                                            // join2 indexes entityBuffer2. Both arrays are
                                                            // overwritten by every later Join.
                                                            int joinedCount1 = QueryExecutor.Join(sortIDBuffer, e1, entityBuffer2, e2, join, join2);

                                                            // Keeps only matched pairs: column 0 is entity 1 and
                                                            // column 1 is entity 2.
                                                            for (int i = 0; i < joinedCount1; i++)
                                                            {
                                                                int tmpIdx = join[i];
                                                                joinedIdxBuffer[i, 0] = joinedIdxBuffer2[tmpIdx, 0];
                                                                joinedIdxBuffer[i, 1] = join2[i];
                                                            }
                                                            // Second pass uses e3c.parent.key on entity 1's
                                                            // component, with two columns carried per row.
                                                            queryExecutor.FillReferences(sortIDBuffer, joinedCount1, joinedIdxBuffer, joinedIdxBuffer2,
                                                                0, table1list.data, table1indexBuffer[0], e3c.parent.key, 2);

                                                            // joinedCount2 counts the triples that survive; it
                                                            // bounds the next key pass.
                                                            int joinedCount2 = QueryExecutor.Join(sortIDBuffer, joinedCount1, entityBuffer3, e3, join, join2);

                                                            // Now three columns: the entity-1 and entity-2
                                                            // indexes are copied from the matched
                                                            // joinedIdxBuffer2 row, and the entity-3 index comes
                                                            // from join2. Example: join = [2] and join2 = [5]
                                                            // give row 0 = (joinedIdxBuffer2[2,0],
                                                            // joinedIdxBuffer2[2,1], 5).
                                                            for (int i = 0; i < joinedCount2; i++)
                                                            {
                                                                int tmpIdx = join[i];
                                                                joinedIdxBuffer[i, 0] = joinedIdxBuffer2[tmpIdx, 0];
                                                                joinedIdxBuffer[i, 1] = joinedIdxBuffer2[tmpIdx, 1];
                                                                joinedIdxBuffer[i, 2] = join2[i];
                                                            }
                                                            // Third pass: e4c.parent.key, the key given to
                                                            // JoinTo1, is applied to entity 1's component, and
                                                            // all three columns travel with each key.
                                                            queryExecutor.FillReferences(sortIDBuffer, joinedCount2, joinedIdxBuffer, joinedIdxBuffer2,
                                                                0, table1list.data, table1indexBuffer[0], e4c.parent.key, 3);

                                                            // The final Join matches entity 4's filtered ids.
                                                            // Its count is the number of calls to f.
                                                            int joinedCount = QueryExecutor.Join(sortIDBuffer, joinedCount2, entityBuffer4, e4, join, join2);

                                                            // join[i] selects the joinedIdxBuffer2 row holding
                                                            // the indexes of entities 1 to 3, and join2[i] is
                                                            // entity 4's gather index.
                                                            for (int i = 0; i < joinedCount; i++)
                                                            {
                                                                int tmpIdx = join[i];
                                                                int tmpIdx2 = joinedIdxBuffer2[tmpIdx, 0];
                                                                int tmpIdx3 = joinedIdxBuffer2[tmpIdx, 1];
                                                                int tmpIdx4 = joinedIdxBuffer2[tmpIdx, 2];
                                                                int tmpIdx5 = join2[i];

                                                                // Each ref is resolved through the owning table's
                                                                // row-index list, so f edits the component rows
                                                                // stored in the four tables.
                                                                f.Invoke(gs, entityBuffer1[tmpIdx2], ref table1list.data[table1indexBuffer[0][tmpIdx2]],
                                                                    entityBuffer2[tmpIdx3], ref table2list.data[table2indexBuffer[0][tmpIdx3]],
                                                                    entityBuffer3[tmpIdx4], ref table3list.data[table3indexBuffer[0][tmpIdx4]],
                                                                    entityBuffer4[tmpIdx5], ref table4list.data[table4indexBuffer[0][tmpIdx5]]);
                                                            }
                                                        }
                                                        catch (QueryExecutor.HandledException)
                                                        {
                                                            // this exception was handled by queryExecutor before and rethrow with preserved stack trace
                                                            throw;
                                                        }
                                                        catch (System.Exception ex)
                                                        {
                                                            // this exception was not handled by anyone yet. handle and rethrow.
                                                            queryExecutor.HandleException(ex);
                                                            // Reported here, then marked so the outer catch does
                                                            // not report it again.
                                                            throw new QueryExecutor.HandledException(ex);
                                                        }
                                                        finally
                                                        {
                                                            // Join buffers are released on every path out of the
                                                            // inner try.
                                                            queryExecutor.ReleaseJoinIdxBuffer(joinedIdxBuffer2);
                                                            queryExecutor.ReleaseJoinIdxBuffer(joinedIdxBuffer);
                                                            queryExecutor.ReleaseIdxBuffer(join2);
                                                            queryExecutor.ReleaseIdxBuffer(join);
                                                            queryExecutor.ReleaseIDBuffer(sortIDBuffer);
                                                        }
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException)
                                                {
                                                    // this exception was handled by queryExecutor before and rethrow with preserved stack trace
                                                    throw;
                                                }
                                                catch (System.Exception ex)
                                                {
                                                    // this exception was not handled by anyone yet. handle and rethrow.
                                                    queryExecutor.HandleException(ex);
                                                    // Covers failures in GatherEntity, including any
                                                    // thrown by filter1 while entity 4 is enumerated.
                                                    throw new QueryExecutor.HandledException(ex);
                                                }
                                                finally
                                                {
                                                    // The four id buffers rented before the outer try
                                                    // are returned here.
                                                    queryExecutor.ReleaseIDBuffer(entityBuffer4);
                                                    queryExecutor.ReleaseIDBuffer(entityBuffer3);
                                                    queryExecutor.ReleaseIDBuffer(entityBuffer2);
                                                    queryExecutor.ReleaseIDBuffer(entityBuffer1);

                                                    // Each index list is released with the count 1 used
                                                    // when renting it.
                                                    queryExecutor.ReleaseIdxBufferList(table4indexBuffer,1);
                                                    queryExecutor.ReleaseIdxBufferList(table3indexBuffer,1);
                                                    queryExecutor.ReleaseIdxBufferList(table2indexBuffer,1);
                                                    queryExecutor.ReleaseIdxBufferList(table1indexBuffer,1);
                                                }
                                            }
                                        }
                                    }
                                }

                                public partial class Entity4JoinTo3By1<TS4> where TS4 : new()
                                {
                                    /// <summary>
                                    /// Entity 3's builder, from which this join node continues the
                                    /// chain.
                                    /// </summary>
                                    public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> e3c;
                                    /// <summary>
                                    /// Entity-3 table selector given to Join, stored together with
                                    /// the key.
                                    /// </summary>
                                    public Func<TS3, Table<E3C1>> joinTable;
                                    /// <summary>
                                    /// Maps an entity-3 component to the id a fourth entity must
                                    /// have; in this branch the key comes from entity 3, not entity
                                    /// 1.
                                    /// </summary>
                                    public Func<E3C1, ulong> key;

                                    public Entity4JoinTo3By1(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> e3c, Func<TS3, Table<E3C1>> joinTable, Func<E3C1, ulong> key)
                                    {
                                        this.e3c = e3c;
                                        this.joinTable = joinTable;
                                        this.key = key;
                                    }

                                    /// <summary>
                                    /// Names entity 4's single component table, with no filter.
                                    /// </summary>
                                    public Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> Components<E4C1>(Func<TS4, Table<E4C1>> table1) where E4C1 : IComponent, new()
                                    {
                                        return new Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>(this, table1);
                                    }

                                    public partial class E4Components1c<E4C1> where E4C1 : IComponent, new()
                                    {
                                        /// <summary>
                                        /// Link back to the join node, which holds the entity-3 key
                                        /// and, through e3c, the rest of the builder chain.
                                        /// </summary>
                                        public Entity4JoinTo3By1<TS4> parent;
                                        /// <summary>
                                        /// Chooses entity 4's table from the TS4 argument at
                                        /// execution time.
                                        /// </summary>
                                        public Func<TS4, Table<E4C1>> table1;

                                        public E4Components1c(Entity4JoinTo3By1<TS4> parent, Func<TS4, Table<E4C1>> table1)
                                        {
                                            this.parent = parent;
                                            this.table1 = table1;
                                        }

                                        /// <summary>
                                        /// Binds this four-entity builder to an executor for
                                        /// repeated execution.
                                        /// </summary>
                                        public E4Components1c<E4C1>.Prepared Prepare(QueryExecutor queryExecutor)
                                        {
                                            return new Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>.Prepared(queryExecutor, this);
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
