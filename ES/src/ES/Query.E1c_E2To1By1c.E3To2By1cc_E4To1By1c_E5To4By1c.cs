/*
 * Runs prepared join queries that link several entities through a chain of component descriptors.
 * Each Exec reads the tables chosen for every entity slot and gathers each slot's entity ids and
 * row positions into buffers borrowed from queryExecutor. It then joins one slot at a time:
 * FillReferences (or FillIDReferences) turns the current partial rows into join values,
 * QueryExecutor.Join matches them against the next slot's gathered ids, and the matched rows are
 * rebuilt one column wider. After the last stage the Processor callback runs once per full match,
 * getting entity ids and references into the component tables. Borrowed buffers are returned in
 * finally blocks, and other failures go to queryExecutor.HandleException and are rethrown wrapped
 * in QueryExecutor.HandledException.
 */
using System;
using System.Collections.Generic;

namespace ES
{
    public partial class Query
    {
        public partial class Entity1JoinTo0By0<TS1>
            where TS1 : new()
        {
            public partial class E1Components1c<E1C1>
                where E1C1 : IComponent, new()
            {
                public partial class Entity2JoinTo1By1<TS2>
                    where TS2 : new()
                {
                    public partial class E2Components1c<E2C1>
                        where E2C1 : IComponent, new()
                    {
                        public partial class Entity3JoinTo2By1<TS3>
                            where TS3 : new()
                        {
                            public partial class E3Components2cc<E3C1, E3C2>

                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                            {
                                public partial class Entity4JoinTo1By1<TS4>
                                    where TS4 : new()
                                {
                                    public partial class E4Components1c<E4C1>
                                        where E4C1 : IComponent, new()
                                    {
                                        public partial class Entity5JoinTo4By1<TS5>
                                            where TS5 : new()
                                        {
                                            public partial class E5Components1c<E5C1>
                                                where E5C1 : IComponent, new()
                                            {
                                                public partial class Prepared
                                                {
                                                    /// <summary>
                                                    /// Joins five entity slots: entity 2 to entity 1
                                                    /// through a key taken from E1C1, entity 3 to entity
                                                    /// 2 through a key taken from E2C1, entity 4 to
                                                    /// entity 1 through E1C1 again, and entity 5 to
                                                    /// entity 4 through E4C1. ts1 to ts5 are passed to
                                                    /// each slot's table selectors, so the same prepared
                                                    /// query can run against different state objects. f
                                                    /// is invoked once per complete five-way match and
                                                    /// not at all when any table is empty.
                                                    /// </summary>
                                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, TS5 ts5, Processor<GS> f)
                                                    {
                                                        // Climbs the parent links from the innermost
                                                        // descriptor to reach each slot's descriptor, which
                                                        // holds that slot's table selectors and the key
                                                        // selector used to join it to an earlier slot.
                                                        var e5c = this.e5c;
                                                        var e4c = e5c.parent.e4c;
                                                        var e3c = e4c.parent.e3c;
                                                        var e2c = e3c.parent.e2c;
                                                        var e1c = e2c.parent.e1c;

                                                        // Set up each iterator from the tables OR return if any iterator is empty
                                                        var table1 = e1c.table1(ts1);
                                                        // Slot k of tablesNid lines up with component k of
                                                        // entity N, and this array is what GatherEntity
                                                        // receives together with eNiter.
                                                        tables1id[0] = table1.ids;
                                                        e1c1iter.Reset(table1);
                                                        // MoveNext returning false means table1 has nothing
                                                        // to enumerate, so no joined tuple can exist.
                                                        // Returning here happens before any buffer is
                                                        // borrowed, so there is nothing to release.
                                                        if (!e1c1iter.MoveNext()) { return; }
                                                        var table2 = e2c.table1(ts2);
                                                        tables2id[0] = table2.ids;
                                                        e2c1iter.Reset(table2);
                                                        if (!e2c1iter.MoveNext()) { return; }
                                                        var table3 = e3c.table1(ts3);
                                                        tables3id[0] = table3.ids;
                                                        e3c1iter.Reset(table3);
                                                        if (!e3c1iter.MoveNext()) { return; }
                                                        // Entity 3 has two component tables. table4, from
                                                        // e3c.table2, fills slot 1 of tables3id and drives
                                                        // the second iterator, so entity 3 is gathered over
                                                        // both tables.
                                                        var table4 = e3c.table2(ts3);
                                                        tables3id[1] = table4.ids;
                                                        e3c2iter.Reset(table4);
                                                        if (!e3c2iter.MoveNext()) { return; }
                                                        // The tableN numbering counts tables across the
                                                        // whole query and not per entity: table5 belongs to
                                                        // entity 4 and table6 to entity 5.
                                                        var table5 = e4c.table1(ts4);
                                                        tables4id[0] = table5.ids;
                                                        e4c1iter.Reset(table5);
                                                        if (!e4c1iter.MoveNext()) { return; }
                                                        var table6 = e5c.table1(ts5);
                                                        tables5id[0] = table6.ids;
                                                        e5c1iter.Reset(table6);
                                                        if (!e5c1iter.MoveNext()) { return; }

                                                        // Buffers
                                                        var e1c1idxBuffers = queryExecutor.GetIdxBufferList(1);
                                                        // The argument is the number of component tables of
                                                        // the entity. e3c12idxBuffers has two lists, index 0
                                                        // for E3C1 and index 1 for E3C2, and the matching
                                                        // ReleaseIdxBufferList calls in the finally block
                                                        // pass the same counts.
                                                        var e2c1idxBuffers = queryExecutor.GetIdxBufferList(1);
                                                        var e3c12idxBuffers = queryExecutor.GetIdxBufferList(2);
                                                        var e4c1idxBuffers = queryExecutor.GetIdxBufferList(1);
                                                        var e5c1idxBuffers = queryExecutor.GetIdxBufferList(1);
                                                        // One id buffer per entity slot, filled by
                                                        // GatherEntity with the ids of the entities it
                                                        // collects.
                                                        var e1ids = queryExecutor.GetIDBuffer();
                                                        var e2ids = queryExecutor.GetIDBuffer();
                                                        var e3ids = queryExecutor.GetIDBuffer();
                                                        var e4ids = queryExecutor.GetIDBuffer();
                                                        var e5ids = queryExecutor.GetIDBuffer();

                                                        // Everything borrowed above is returned in this
                                                        // try's finally block, so these acquisitions must
                                                        // stay ahead of the try.
                                                        try
                                                        {
                                                            // Scan the tables for values to fill in
                                                            int e1c1idxCount = QueryExecutor.GatherEntity(e1ids, e1c1idxBuffers, tables1id, e1iter);
                                                            // Each GatherEntity call returns how many entities
                                                            // it collected for that slot. Position p in eNids
                                                            // and position p in each of that slot's index lists
                                                            // describe the same entity. For example, if entity 1
                                                            // yields 3, the callback later pairs e1ids[p] with
                                                            // table1.data[e1c1idxBuffers[0][p]] for p from 0 to
                                                            // 2.
                                                            int e2c1idxCount = QueryExecutor.GatherEntity(e2ids, e2c1idxBuffers, tables2id, e2iter);
                                                            int e3c12idxCount = QueryExecutor.GatherEntity(e3ids, e3c12idxBuffers, tables3id, e3iter);
                                                            int e4c1idxCount = QueryExecutor.GatherEntity(e4ids, e4c1idxBuffers, tables4id, e4iter);
                                                            int e5c1idxCount = QueryExecutor.GatherEntity(e5ids, e5c1idxBuffers, tables5id, e5iter);
                                                            // The condition tests the sum of the counts, so the
                                                            // join block is skipped only when all five counts
                                                            // are zero. With counts 0, 4, 0, 0, 0 the block
                                                            // still runs, and the first Join receives zero rows
                                                            // on its left side.
                                                            if ((e1c1idxCount + e2c1idxCount + e3c12idxCount + e4c1idxCount + e5c1idxCount) > 0)
                                                            {
                                                                // Reconcile the JOIN
                                                                var joinBuffer = queryExecutor.GetIDBuffer();
                                                                // At every stage Join writes each match into these
                                                                // two buffers. The loops read e2c1idxJoinBuffer[j]
                                                                // as a row of joinIdxBuffers2 and
                                                                // e3c12idxJoinBuffer[j] as a position in the right
                                                                // side's id buffer. Both buffers are reused for all
                                                                // four stages whatever their names say.
                                                                var e2c1idxJoinBuffer = queryExecutor.GetIdxBuffer();
                                                                var e3c12idxJoinBuffer = queryExecutor.GetIdxBuffer();

                                                                // Both buffers are two-dimensional, [row, column].
                                                                // In joinIdxBuffers, column 0 holds an entity-1
                                                                // position, column 1 an entity-2 position, column 2
                                                                // an entity-3 position and column 3 an entity-4
                                                                // position. joinIdxBuffers2 is written by
                                                                // FillReferences and read back by joinSource in the
                                                                // loops below.
                                                                var joinIdxBuffers = queryExecutor.GetJoinIdxBuffer();
                                                                var joinIdxBuffers2 = queryExecutor.GetJoinIdxBuffer();

                                                                // This inner try returns the join buffers even when
                                                                // Join, FillReferences or the callback throws. An
                                                                // exception that is already a HandledException
                                                                // passes outward unchanged.
                                                                try
                                                                {
                                                                    // Massage the query indexes into the join indexes and the query ids into the join ids
                                                                    for (int j = 0; j < e1c1idxCount; j++) { joinIdxBuffers[j, 0] = j; }
                                                                    // Column 0 with table1.data, e1c1idxBuffers[0] and
                                                                    // e2c.parent.key means the values later compared
                                                                    // with e2ids come from entity 1's E1C1 component
                                                                    // through entity 2's key selector. The final 1 is
                                                                    // the number of columns each row has so far.
                                                                    queryExecutor.FillReferences(joinBuffer, e1c1idxCount, joinIdxBuffers, joinIdxBuffers2, 0, table1.data, e1c1idxBuffers[0], e2c.parent.key, 1);

                                                                    // Matches the e1c1idxCount join values against the
                                                                    // e2c1idxCount gathered entity-2 ids and returns the
                                                                    // number of matches, count1. Only those matches take
                                                                    // part in the later stages.
                                                                    var count1 = QueryExecutor.Join(joinBuffer, e1c1idxCount, e2ids, e2c1idxCount, e2c1idxJoinBuffer, e3c12idxJoinBuffer);

                                                                    // Widens each match into a two-column row: column 0
                                                                    // is copied from left row joinSource of
                                                                    // joinIdxBuffers2 and column 1 is the entity-2
                                                                    // position. For example, with e2c1idxJoinBuffer =
                                                                    // [2, 0] and e3c12idxJoinBuffer = [5, 1], row 0
                                                                    // becomes [joinIdxBuffers2[2,0], 5] and row 1
                                                                    // becomes [joinIdxBuffers2[0,0], 1].
                                                                    for (int j = 0; j < count1; j++)
                                                                    {
                                                                        var joinSource = e2c1idxJoinBuffer[j];
                                                                        joinIdxBuffers[j, 0] = joinIdxBuffers2[joinSource, 0];
                                                                        joinIdxBuffers[j, 1] = e3c12idxJoinBuffer[j];
                                                                    }
                                                                    // Column 1 with table2.data, e2c1idxBuffers[0] and
                                                                    // e3c.parent.key takes the next join values from
                                                                    // entity 2's E2C1 component through entity 3's key
                                                                    // selector. Width 2 covers the columns built by the
                                                                    // loop above.
                                                                    queryExecutor.FillReferences(joinBuffer, count1, joinIdxBuffers, joinIdxBuffers2, 1, table2.data, e2c1idxBuffers[0], e3c.parent.key, 2);

                                                                    // Matches the count1 partial rows against the
                                                                    // gathered entity-3 ids. A row with no entity-3
                                                                    // partner drops out here.
                                                                    var count2 = QueryExecutor.Join(joinBuffer, count1, e3ids, e3c12idxCount, e2c1idxJoinBuffer, e3c12idxJoinBuffer);

                                                                    // Same widening as before, now to three columns: the
                                                                    // two earlier positions are copied from the matched
                                                                    // left row, and the entity-3 position comes from
                                                                    // e3c12idxJoinBuffer.
                                                                    for (int j = 0; j < count2; j++)
                                                                    {
                                                                        var joinSource = e2c1idxJoinBuffer[j];
                                                                        joinIdxBuffers[j, 0] = joinIdxBuffers2[joinSource, 0];
                                                                        joinIdxBuffers[j, 1] = joinIdxBuffers2[joinSource, 1];
                                                                        joinIdxBuffers[j, 2] = e3c12idxJoinBuffer[j];
                                                                    }
                                                                    // Column 0 is used again because entity 4 joins to
                                                                    // entity 1 and not to entity 3. Its key is read from
                                                                    // E1C1 through e4c.parent.key, and width 3 carries
                                                                    // all columns built so far.
                                                                    queryExecutor.FillReferences(joinBuffer, count2, joinIdxBuffers, joinIdxBuffers2, 0, table1.data, e1c1idxBuffers[0], e4c.parent.key, 3);

                                                                    // Matches the count2 three-column rows against the
                                                                    // gathered entity-4 ids.
                                                                    var count3 = QueryExecutor.Join(joinBuffer, count2, e4ids, e4c1idxCount, e2c1idxJoinBuffer, e3c12idxJoinBuffer);

                                                                    // Widens to four columns, appending the entity-4
                                                                    // position as column 3.
                                                                    for (int j = 0; j < count3; j++)
                                                                    {
                                                                        var joinSource = e2c1idxJoinBuffer[j];
                                                                        joinIdxBuffers[j, 0] = joinIdxBuffers2[joinSource, 0];
                                                                        joinIdxBuffers[j, 1] = joinIdxBuffers2[joinSource, 1];
                                                                        joinIdxBuffers[j, 2] = joinIdxBuffers2[joinSource, 2];
                                                                        joinIdxBuffers[j, 3] = e3c12idxJoinBuffer[j];
                                                                    }
                                                                    // Column 3 is entity 4's position and table5 holds
                                                                    // E4C1, so entity 5 joins to entity 4 through a key
                                                                    // read from that component via e5c.parent.key. Width
                                                                    // 4 covers every column.
                                                                    queryExecutor.FillReferences(joinBuffer, count3, joinIdxBuffers, joinIdxBuffers2, 3, table5.data, e4c1idxBuffers[0], e5c.parent.key, 4);

                                                                    // The last Join yields the number of complete
                                                                    // matches, and so the number of callback
                                                                    // invocations.
                                                                    var count = QueryExecutor.Join(joinBuffer, count3, e5ids, e5c1idxCount, e2c1idxJoinBuffer, e3c12idxJoinBuffer);

                                                                    // The fifth column is never written back into
                                                                    // joinIdxBuffers. Entity 5's position is read
                                                                    // straight from e3c12idxJoinBuffer, and the other
                                                                    // four positions come from joinIdxBuffers2 at the
                                                                    // matched row.
                                                                    for (int j = 0; j < count; j++)
                                                                    {
                                                                        var joinSource = e2c1idxJoinBuffer[j];
                                                                        var joinSource1 = joinIdxBuffers2[joinSource, 0];
                                                                        var joinSource2 = joinIdxBuffers2[joinSource, 1];
                                                                        var joinSource3 = joinIdxBuffers2[joinSource, 2];
                                                                        var joinSource4 = joinIdxBuffers2[joinSource, 3];
                                                                        var joinSource5 = e3c12idxJoinBuffer[j];
                                                                        // Each id and its component reference are reached
                                                                        // through the same gather position, for example
                                                                        // e3ids[joinSource3] with
                                                                        // table3.data[e3c12idxBuffers[0][joinSource3]] and
                                                                        // table4.data[e3c12idxBuffers[1][joinSource3]].
                                                                        // Because the components are passed by ref into the
                                                                        // table data, changes f makes land in the tables.
                                                                        f(gs, e1ids[joinSource1], ref table1.data[e1c1idxBuffers[0][joinSource1]], e2ids[joinSource2], ref table2.data[e2c1idxBuffers[0][joinSource2]], e3ids[joinSource3], ref table3.data[e3c12idxBuffers[0][joinSource3]], ref table4.data[e3c12idxBuffers[1][joinSource3]], e4ids[joinSource4], ref table5.data[e4c1idxBuffers[0][joinSource4]], e5ids[joinSource5], ref table6.data[e5c1idxBuffers[0][joinSource5]]);
                                                                    }
                                                                }
                                                                catch (QueryExecutor.HandledException)
                                                                {
                                                                    // Rethrows without wrapping again, so the outer
                                                                    // catch also passes it on and HandleException runs
                                                                    // only once for a given failure.
                                                                    throw;
                                                                }
                                                                catch (Exception e)
                                                                {
                                                                    // Any other exception is reported to the executor
                                                                    // first and then wrapped, which marks it as handled
                                                                    // for the outer catch.
                                                                    queryExecutor.HandleException(e);
                                                                    throw new QueryExecutor.HandledException(e);
                                                                }
                                                                finally
                                                                {
                                                                    // Returns the join buffers in reverse order of
                                                                    // acquisition.
                                                                    queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffers2);
                                                                    queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffers);
                                                                    queryExecutor.ReleaseIdxBuffer(e3c12idxJoinBuffer);
                                                                    queryExecutor.ReleaseIdxBuffer(e2c1idxJoinBuffer);
                                                                    queryExecutor.ReleaseIDBuffer(joinBuffer);
                                                                }
                                                            }
                                                        }
                                                        catch (QueryExecutor.HandledException)
                                                        {
                                                            // Passes on exceptions already reported, whether
                                                            // from the join block or from the gather calls.
                                                            throw;
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            // Covers failures in the gather calls and in
                                                            // borrowing the join buffers, which happen outside
                                                            // the inner try.
                                                            queryExecutor.HandleException(e);
                                                            throw new QueryExecutor.HandledException(e);
                                                        }
                                                        finally
                                                        {
                                                            // Returns every per-entity buffer, including on the
                                                            // early exit where all counts are zero. The list
                                                            // counts match the counts used when borrowing.
                                                            queryExecutor.ReleaseIDBuffer(e5ids);
                                                            queryExecutor.ReleaseIDBuffer(e4ids);
                                                            queryExecutor.ReleaseIDBuffer(e3ids);
                                                            queryExecutor.ReleaseIDBuffer(e2ids);
                                                            queryExecutor.ReleaseIDBuffer(e1ids);
                                                            queryExecutor.ReleaseIdxBufferList(e5c1idxBuffers, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e4c1idxBuffers, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e3c12idxBuffers, 2);
                                                            queryExecutor.ReleaseIdxBufferList(e2c1idxBuffers, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e1c1idxBuffers, 1);
                                                        }
                                                    }
                                                    /// <summary>
                                                    /// Callback shape for the five-way join: per slot,
                                                    /// the entity id followed by references to that
                                                    /// entity's components in query order, with entity 3
                                                    /// supplying two. GS is an extra value that Exec
                                                    /// passes through unchanged.
                                                    /// </summary>
                                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ulong e4id, ref E4C1 e4c1, ulong e5id, ref E5C1 e5c1);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        public partial class Entity3JoinTo2ByID<TS3>
                            where TS3 : new()
                        {
                            /// <summary>
                            /// Back link to entity 2's component descriptor. The Prepared
                            /// constructors and Exec methods go from it via parent.e1c to entity
                            /// 1's descriptor.
                            /// </summary>
                            public E2Components1c<E2C1> e2c;
                            /// <summary>
                            /// Only stores the link. Tables are chosen later through the Components
                            /// overloads and read only when a prepared query runs.
                            /// </summary>
                            public Entity3JoinTo2ByID(E2Components1c<E2C1> e2c)
                            {
                                this.e2c = e2c;
                            }
                            /// <summary>
                            /// Each Components overload bundles the table selectors into a
                            /// descriptor whose parent is this object. The selectors are invoked
                            /// with TS3 only when a prepared query executes, not here.
                            /// </summary>
                            public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1)
                                where E3C1 : IComponent, new()
                            {
                                return new E3Components1c<E3C1>(this, table1);
                            }
                            /// <summary>
                            /// Two-table variant. Its Prepared gathers entity 3 across both tables
                            /// and passes both components to the callback.
                            /// </summary>
                            public E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2)
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                            {
                                return new E3Components2cc<E3C1, E3C2>(this, table1, table2);
                            }
                            /// <summary>
                            /// Five-table variant. It only stores the five selectors with this as
                            /// parent.
                            /// </summary>
                            public E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5> Components<E3C1, E3C2, E3C3, E3C4, E3C5>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3, Func<TS3, Table<E3C4>> table4, Func<TS3, Table<E3C5>> table5)
                                 where E3C1 : IComponent, new()
                                 where E3C2 : IComponent, new()
                                 where E3C3 : IComponent, new()
                                 where E3C4 : IComponent, new()
                                 where E3C5 : IComponent, new()
                            {
                                return new E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5>(this, table1, table2, table3, table4, table5);
                            }

                            /// <summary>
                            /// Descriptor for entity 3 read from a single component table. Together
                            /// with its parent chain it fully describes the three-entity query that
                            /// Prepare turns into an executable form.
                            /// </summary>
                            public class E3Components1c<E3C1>
                                where E3C1 : IComponent, new()
                            {
                                /// <summary>
                                /// Link used by Prepared to reach entity 2's descriptor and,
                                /// through it, entity 1's.
                                /// </summary>
                                public Entity3JoinTo2ByID<TS3> parent;
                                /// <summary>
                                /// Invoked with the TS3 value given to Exec to pick the entity-3
                                /// table for that run.
                                /// </summary>
                                public Func<TS3, Table<E3C1>> table1;

                                public E3Components1c(Entity3JoinTo2ByID<TS3> parent, Func<TS3, Table<E3C1>> table1)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                }

                                /// <summary>
                                /// Binds the descriptor chain to a QueryExecutor that supplies and
                                /// takes back the buffers. The returned object can run Exec
                                /// repeatedly.
                                /// </summary>
                                public Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new Prepared(queryExecutor, this);
                                }

                                /// <summary>
                                /// Holds iterators and id-array slots that every Exec call
                                /// overwrites and resets, so all Exec calls on one instance share
                                /// this state.
                                /// </summary>
                                public class Prepared
                                {
                                    public QueryExecutor queryExecutor;
                                    public E3Components1c<E3C1> e3c;

                                    // indexing: entity and table
                                    private IEnumerator<int>[] e1iter;
                                    /// <summary>
                                    /// One slot per component table of entity 1. Exec stores the
                                    /// current table's ids here before gathering.
                                    /// </summary>
                                    private ulong[][] tables1id;
                                    /// <summary>
                                    /// Typed handle on the same iterator stored in e1iter[0], so
                                    /// Reset through this field changes what GatherEntity sees.
                                    /// </summary>
                                    private IndexEnumerator<E1C1> e1c1iter;

                                    // indexing: entity and table
                                    private IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;

                                    // indexing: entity and table
                                    private IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;

                                    /// <summary>
                                    /// Sizes each array by the entity's component count (one table
                                    /// each here) and stores the typed iterators into the untyped
                                    /// arrays. The order of slots must match the order in which
                                    /// Exec fills tablesNid.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c)
                                    {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;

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
                                    /// Three-entity join. Entity 2 joins to entity 1 through a key
                                    /// from E1C1, and entity 3 joins to entity 2 by entity 2's id
                                    /// rather than by a component key. f runs once per matched
                                    /// triple.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        var e3c = this.e3c;
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;

                                        // Set up each iterator from the tables OR return if any iterator is empty
                                        var table1 = e1c.table1(ts1);
                                        // Same setup as the five-entity Exec: the ids go into slot
                                        // 0 and the iterator is reset to the table.
                                        tables1id[0] = table1.ids;
                                        e1c1iter.Reset(table1);
                                        // Leaves before borrowing buffers if entity 1's table
                                        // yields nothing.
                                        if (!e1c1iter.MoveNext()) { return; }
                                        var table2 = e2c.table1(ts2);
                                        tables2id[0] = table2.ids;
                                        e2c1iter.Reset(table2);
                                        if (!e2c1iter.MoveNext()) { return; }
                                        var table3 = e3c.table1(ts3);
                                        tables3id[0] = table3.ids;
                                        e3c1iter.Reset(table3);
                                        if (!e3c1iter.MoveNext()) { return; }

                                        // Buffers
                                        var e1c1idxBuffers = queryExecutor.GetIdxBufferList(1);
                                        var e2c1idxBuffers = queryExecutor.GetIdxBufferList(1);
                                        var e3c1idxBuffers = queryExecutor.GetIdxBufferList(1);
                                        var e1ids = queryExecutor.GetIDBuffer();
                                        var e2ids = queryExecutor.GetIDBuffer();
                                        var e3ids = queryExecutor.GetIDBuffer();

                                        try
                                        {
                                            // Scan the tables for values to fill in
                                            int e1c1idxCount = QueryExecutor.GatherEntity(e1ids, e1c1idxBuffers, tables1id, e1iter);
                                            int e2c1idxCount = QueryExecutor.GatherEntity(e2ids, e2c1idxBuffers, tables2id, e2iter);
                                            int e3c1idxCount = QueryExecutor.GatherEntity(e3ids, e3c1idxBuffers, tables3id, e3iter);
                                            // Skipped only when all three gather counts are zero.
                                            if ((e1c1idxCount + e2c1idxCount + e3c1idxCount) > 0)
                                            {
                                                // Reconcile the JOIN
                                                var joinBuffer = queryExecutor.GetIDBuffer();
                                                var e2c1idxJoinBuffer = queryExecutor.GetIdxBuffer();
                                                var e3c1idxJoinBuffer = queryExecutor.GetIdxBuffer();

                                                var joinIdxBuffers = queryExecutor.GetJoinIdxBuffer();
                                                var joinIdxBuffers2 = queryExecutor.GetJoinIdxBuffer();

                                                try
                                                {
                                                    // Massage the query indexes into the join indexes and the query ids into the join ids
                                                    for (int j = 0; j < e1c1idxCount; j++) { joinIdxBuffers[j, 0] = j; }
                                                    // Builds the entity-1 join values from E1C1 through
                                                    // entity 2's key selector. Width 1 is the single
                                                    // column seeded just above.
                                                    queryExecutor.FillReferences(joinBuffer, e1c1idxCount, joinIdxBuffers, joinIdxBuffers2, 0, table1.data, e1c1idxBuffers[0], e2c.parent.key, 1);

                                                    // count1 is the number of (entity 1, entity 2) pairs
                                                    // whose values matched.
                                                    var count1 = QueryExecutor.Join(joinBuffer, e1c1idxCount, e2ids, e2c1idxCount, e2c1idxJoinBuffer, e3c1idxJoinBuffer);

                                                    // Rows become [entity-1 position, entity-2
                                                    // position], with column 0 copied from the matched
                                                    // left row of joinIdxBuffers2.
                                                    for (int j = 0; j < count1; j++)
                                                    {
                                                        var joinSource = e2c1idxJoinBuffer[j];
                                                        joinIdxBuffers[j, 0] = joinIdxBuffers2[joinSource, 0];
                                                        joinIdxBuffers[j, 1] = e3c1idxJoinBuffer[j];
                                                    }
                                                    // Unlike FillReferences, this call receives
                                                    // table2.ids with no key selector. The values
                                                    // compared against e3ids are therefore entity 2's
                                                    // own ids, read at entity 2's gather positions in
                                                    // column 1.
                                                    queryExecutor.FillIDReferences(joinBuffer, count1, joinIdxBuffers, joinIdxBuffers2, 1, table2.ids, e2c1idxBuffers[0], 2);

                                                    // count is the number of complete triples, and so
                                                    // the number of callback invocations.
                                                    var count = QueryExecutor.Join(joinBuffer, count1, e3ids, e3c1idxCount, e2c1idxJoinBuffer, e3c1idxJoinBuffer);

                                                    // Entity 3's position comes straight from the match
                                                    // buffer, and the first two positions from the
                                                    // matched row of joinIdxBuffers2.
                                                    for (int j = 0; j < count; j++)
                                                    {
                                                        var joinSource = e2c1idxJoinBuffer[j];
                                                        var joinSource1 = joinIdxBuffers2[joinSource, 0];
                                                        var joinSource2 = joinIdxBuffers2[joinSource, 1];
                                                        var joinSource3 = e3c1idxJoinBuffer[j];
                                                        // Ids and component references share gather
                                                        // positions as in the five-entity Exec, and writes
                                                        // through the ref parameters land in the table data.
                                                        f(gs, e1ids[joinSource1], ref table1.data[e1c1idxBuffers[0][joinSource1]], e2ids[joinSource2], ref table2.data[e2c1idxBuffers[0][joinSource2]], e3ids[joinSource3], ref table3.data[e3c1idxBuffers[0][joinSource3]]);
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException)
                                                {
                                                    // Already reported, so passed on unchanged and not
                                                    // reported a second time by the outer catch.
                                                    throw;
                                                }
                                                catch (Exception e)
                                                {
                                                    // Reported once to the executor and then wrapped.
                                                    queryExecutor.HandleException(e);
                                                    throw new QueryExecutor.HandledException(e);
                                                }
                                                finally
                                                {
                                                    // Join buffers are returned in reverse order of
                                                    // acquisition.
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffers2);
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffers);
                                                    queryExecutor.ReleaseIdxBuffer(e3c1idxJoinBuffer);
                                                    queryExecutor.ReleaseIdxBuffer(e2c1idxJoinBuffer);
                                                    queryExecutor.ReleaseIDBuffer(joinBuffer);
                                                }
                                            }
                                        }
                                        catch (QueryExecutor.HandledException)
                                        {
                                            // Passes on exceptions already reported by the inner
                                            // block.
                                            throw;
                                        }
                                        catch (Exception e)
                                        {
                                            // Covers the gather calls and the borrowing of join
                                            // buffers.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally
                                        {
                                            // Returns the per-entity buffers, with list counts
                                            // equal to those used when borrowing.
                                            queryExecutor.ReleaseIDBuffer(e3ids);
                                            queryExecutor.ReleaseIDBuffer(e2ids);
                                            queryExecutor.ReleaseIDBuffer(e1ids);
                                            queryExecutor.ReleaseIdxBufferList(e3c1idxBuffers, 1);
                                            queryExecutor.ReleaseIdxBufferList(e2c1idxBuffers, 1);
                                            queryExecutor.ReleaseIdxBufferList(e1c1idxBuffers, 1);
                                        }
                                    }
                                    /// <summary>
                                    /// Callback shape for the three-way join: id then component
                                    /// reference for each entity in order.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);
                                }

                            }

                            /// <summary>
                            /// Descriptor for entity 3 read from two component tables. An entity
                            /// counts for slot 3 only as far as GatherEntity accepts it across both
                            /// tables.
                            /// </summary>
                            public class E3Components2cc<E3C1, E3C2>
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                            {
                                /// <summary>
                                /// Link to the entity-3 join step, from which Prepared reaches
                                /// entity 2's and entity 1's descriptors.
                                /// </summary>
                                public Entity3JoinTo2ByID<TS3> parent;
                                /// <summary>
                                /// Both selectors take the same TS3 value in Exec, so both tables
                                /// come from one state object.
                                /// </summary>
                                public Func<TS3, Table<E3C1>> table1;
                                public Func<TS3, Table<E3C2>> table2;

                                public E3Components2cc(Entity3JoinTo2ByID<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                    this.table2 = table2;
                                }

                                /// <summary>
                                /// Binds to the executor that supplies buffers. Each Exec call on
                                /// the result reuses its iterators.
                                /// </summary>
                                public Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new Prepared(queryExecutor, this);
                                }

                                /// <summary>
                                /// Same layout as the single-table Prepared, except that entity 3
                                /// has two iterator slots.
                                /// </summary>
                                public class Prepared
                                {
                                    public QueryExecutor queryExecutor;
                                    public E3Components2cc<E3C1, E3C2> e3c;

                                    // indexing: entity and table
                                    private IEnumerator<int>[] e1iter;
                                    private ulong[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;

                                    // indexing: entity and table
                                    private IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;

                                    // indexing: entity and table
                                    private IEnumerator<int>[] e3iter;
                                    /// <summary>
                                    /// Two slots: index 0 for the E3C1 table's ids and index 1 for
                                    /// the E3C2 table's ids.
                                    /// </summary>
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;
                                    /// <summary>
                                    /// Typed handle for e3iter[1]. It is reset to table4 in Exec.
                                    /// </summary>
                                    private IndexEnumerator<E3C2> e3c2iter;

                                    /// <summary>
                                    /// Entity 3's arrays are sized 2 so both of its tables take
                                    /// part in GatherEntity. The slot order, E3C1 first, must match
                                    /// both Exec and the index-list order read in the callback.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, E3Components2cc<E3C1, E3C2> e3c)
                                    {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;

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
                                    /// Like the single-table three-entity Exec, except that entity
                                    /// 3 is gathered across two tables and the callback receives
                                    /// both of its components.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        var e3c = this.e3c;
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;

                                        // Set up each iterator from the tables OR return if any iterator is empty
                                        var table1 = e1c.table1(ts1);
                                        tables1id[0] = table1.ids;
                                        e1c1iter.Reset(table1);
                                        if (!e1c1iter.MoveNext()) { return; }
                                        var table2 = e2c.table1(ts2);
                                        tables2id[0] = table2.ids;
                                        e2c1iter.Reset(table2);
                                        if (!e2c1iter.MoveNext()) { return; }
                                        // The two entity-3 tables fill slots 0 and 1 of tables3id.
                                        // Either one being empty ends the call before buffers are
                                        // borrowed.
                                        var table3 = e3c.table1(ts3);
                                        tables3id[0] = table3.ids;
                                        e3c1iter.Reset(table3);
                                        if (!e3c1iter.MoveNext()) { return; }
                                        var table4 = e3c.table2(ts3);
                                        tables3id[1] = table4.ids;
                                        e3c2iter.Reset(table4);
                                        if (!e3c2iter.MoveNext()) { return; }

                                        // Buffers
                                        var e1c1idxBuffers = queryExecutor.GetIdxBufferList(1);
                                        var e2c1idxBuffers = queryExecutor.GetIdxBufferList(1);
                                        // Two index lists for entity 3, read as [0] for table3 and
                                        // [1] for table4 when the callback runs.
                                        var e3c12idxBuffers = queryExecutor.GetIdxBufferList(2);
                                        var e1ids = queryExecutor.GetIDBuffer();
                                        var e2ids = queryExecutor.GetIDBuffer();
                                        var e3ids = queryExecutor.GetIDBuffer();

                                        try
                                        {
                                            // Scan the tables for values to fill in
                                            int e1c1idxCount = QueryExecutor.GatherEntity(e1ids, e1c1idxBuffers, tables1id, e1iter);
                                            int e2c1idxCount = QueryExecutor.GatherEntity(e2ids, e2c1idxBuffers, tables2id, e2iter);
                                            int e3c12idxCount = QueryExecutor.GatherEntity(e3ids, e3c12idxBuffers, tables3id, e3iter);
                                            // Skipped only when all three gather counts are zero.
                                            if ((e1c1idxCount + e2c1idxCount + e3c12idxCount) > 0)
                                            {
                                                // Reconcile the JOIN
                                                var joinBuffer = queryExecutor.GetIDBuffer();
                                                var e2c1idxJoinBuffer = queryExecutor.GetIdxBuffer();
                                                var e3c12idxJoinBuffer = queryExecutor.GetIdxBuffer();

                                                var joinIdxBuffers = queryExecutor.GetJoinIdxBuffer();
                                                var joinIdxBuffers2 = queryExecutor.GetJoinIdxBuffer();

                                                try
                                                {
                                                    // Massage the query indexes into the join indexes and the query ids into the join ids
                                                    for (int j = 0; j < e1c1idxCount; j++) { joinIdxBuffers[j, 0] = j; }
                                                    // Entity 2 joins to entity 1 through a key read from
                                                    // E1C1, as in the other variants.
                                                    queryExecutor.FillReferences(joinBuffer, e1c1idxCount, joinIdxBuffers, joinIdxBuffers2, 0, table1.data, e1c1idxBuffers[0], e2c.parent.key, 1);

                                                    // count1 is the number of (entity 1, entity 2) pairs
                                                    // that matched.
                                                    var count1 = QueryExecutor.Join(joinBuffer, e1c1idxCount, e2ids, e2c1idxCount, e2c1idxJoinBuffer, e3c12idxJoinBuffer);

                                                    // Widens each match to [entity-1 position, entity-2
                                                    // position].
                                                    for (int j = 0; j < count1; j++)
                                                    {
                                                        var joinSource = e2c1idxJoinBuffer[j];
                                                        joinIdxBuffers[j, 0] = joinIdxBuffers2[joinSource, 0];
                                                        joinIdxBuffers[j, 1] = e3c12idxJoinBuffer[j];
                                                    }
                                                    // Join values for entity 3 are entity 2's ids from
                                                    // table2.ids, not a component key.
                                                    queryExecutor.FillIDReferences(joinBuffer, count1, joinIdxBuffers, joinIdxBuffers2, 1, table2.ids, e2c1idxBuffers[0], 2);

                                                    // count is the number of complete triples.
                                                    var count = QueryExecutor.Join(joinBuffer, count1, e3ids, e3c12idxCount, e2c1idxJoinBuffer, e3c12idxJoinBuffer);

                                                    // A single entity-3 position selects rows in both of
                                                    // its tables through the two index lists.
                                                    for (int j = 0; j < count; j++)
                                                    {
                                                        var joinSource = e2c1idxJoinBuffer[j];
                                                        var joinSource1 = joinIdxBuffers2[joinSource, 0];
                                                        var joinSource2 = joinIdxBuffers2[joinSource, 1];
                                                        var joinSource3 = e3c12idxJoinBuffer[j];
                                                        // Entity 3 contributes two references, one into
                                                        // table3.data and one into table4.data, both reached
                                                        // through position joinSource3.
                                                        f(gs, e1ids[joinSource1], ref table1.data[e1c1idxBuffers[0][joinSource1]], e2ids[joinSource2], ref table2.data[e2c1idxBuffers[0][joinSource2]], e3ids[joinSource3], ref table3.data[e3c12idxBuffers[0][joinSource3]], ref table4.data[e3c12idxBuffers[1][joinSource3]]);
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException)
                                                {
                                                    // Passes on exceptions already reported, without
                                                    // wrapping them again.
                                                    throw;
                                                }
                                                catch (Exception e)
                                                {
                                                    // Reported once, then wrapped so the outer catch
                                                    // passes it on.
                                                    queryExecutor.HandleException(e);
                                                    throw new QueryExecutor.HandledException(e);
                                                }
                                                finally
                                                {
                                                    // Returns the join buffers in reverse order of
                                                    // acquisition.
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffers2);
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffers);
                                                    queryExecutor.ReleaseIdxBuffer(e3c12idxJoinBuffer);
                                                    queryExecutor.ReleaseIdxBuffer(e2c1idxJoinBuffer);
                                                    queryExecutor.ReleaseIDBuffer(joinBuffer);
                                                }
                                            }
                                        }
                                        catch (QueryExecutor.HandledException)
                                        {
                                            // Passes on exceptions already reported.
                                            throw;
                                        }
                                        catch (Exception e)
                                        {
                                            // Covers the gather calls and the borrowing of join
                                            // buffers.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally
                                        {
                                            // The count of 2 for e3c12idxBuffers matches the count
                                            // used when borrowing it.
                                            queryExecutor.ReleaseIDBuffer(e3ids);
                                            queryExecutor.ReleaseIDBuffer(e2ids);
                                            queryExecutor.ReleaseIDBuffer(e1ids);
                                            queryExecutor.ReleaseIdxBufferList(e3c12idxBuffers, 2);
                                            queryExecutor.ReleaseIdxBufferList(e2c1idxBuffers, 1);
                                            queryExecutor.ReleaseIdxBufferList(e1c1idxBuffers, 1);
                                        }
                                    }
                                    /// <summary>
                                    /// Same as the single-table callback plus a second reference
                                    /// for entity 3's E3C2 component.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);
                                }
                            }

                            public partial class E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5>
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                                where E3C3 : IComponent, new()
                                where E3C4 : IComponent, new()
                                where E3C5 : IComponent, new()
                            {
                                /// <summary>
                                /// Link to the entity-3 join step, giving access to entity 2's
                                /// descriptor.
                                /// </summary>
                                public Entity3JoinTo2ByID<TS3> parent;
                                /// <summary>
                                /// The five selectors are stored in the order given to the
                                /// constructor. Each takes a TS3 value and returns one of entity
                                /// 3's component tables.
                                /// </summary>
                                public Func<TS3, Table<E3C1>> table1;
                                public Func<TS3, Table<E3C2>> table2;
                                public Func<TS3, Table<E3C3>> table3;
                                public Func<TS3, Table<E3C4>> table4;
                                public Func<TS3, Table<E3C5>> table5;

                                /// <summary>
                                /// Only stores the parent and selectors. No table is read here.
                                /// </summary>
                                public E3Components5ccccc(Entity3JoinTo2ByID<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3, Func<TS3, Table<E3C4>> table4, Func<TS3, Table<E3C5>> table5)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                    this.table2 = table2;
                                    this.table3 = table3;
                                    this.table4 = table4;
                                    this.table5 = table5;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
