/*
 * Runs prepared component queries over tables picked from per-call state objects. The builder
 * classes hold delegates that return a Table for each component, and Prepare binds a builder to a
 * QueryExecutor and creates the index enumerators once, so later Exec calls reuse them. Exec
 * resets those enumerators against the current tables and gathers the entities present in every
 * table of one entity group. For the join variants, it then matches keys computed from entity 1's
 * first component against the other groups' entity ids, and calls the processor with each entity
 * id and refs to its components. Every buffer rented from the executor is returned in finally
 * blocks, and errors are reported through QueryExecutor.HandleException only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ES
{
    public partial class Query
    {
        public partial class Entity1JoinTo0By0<TS1>
            where TS1 : new()
        {
            public partial class E1Components2fc<E1C1, E1C2>
                where E1C1 : IComponent, new()
                where E1C2 : IComponent, new()
            {                
                public partial class Entity2JoinTo1By1<TS2>
                    where TS2 : new()
                {
                    public partial class E2Components1c<E2C1>
                        where E2C1 : IComponent, new()
                    {
                        public partial class Prepared
                        {
                            /// <summary>
                            /// Joins entity 1 (two components, the first filtered) to entity 2 (one
                            /// component) and calls f once per matched pair. The enumerators and
                            /// the tables1id/tables2id arrays are fields of this Prepared instance
                            /// and are overwritten here, so two Exec calls running at the same time
                            /// on one instance would interfere with each other.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                // The entity-1 table delegates live on the E1Components2fc
                                // builder, which is reached through the entity-2 join's parent
                                // link.
                                var e1c = e2c.parent.e1c;

                                // The state object ts1 picks the concrete table on every call, so
                                // a single prepared query can run against different tables.
                                var table1 = e1c.table1(ts1);
                                // Slot 0 of tables1id must line up with slot 0 of e1iter (the E1C1
                                // enumerator), because GatherEntity pairs the ids and enumerators
                                // by position.
                                tables1id[0] = table1.ids;
                                // Reset rebinds the reused enumerator to this call's table.
                                // MoveNext then checks that there is at least one position and
                                // leaves the enumerator on its first element before it is handed
                                // to GatherEntity.
                                e1c1iter.Reset(table1);
                                // If any table has nothing to yield, no entity can match, so Exec
                                // returns before any buffer is rented and there is nothing to
                                // release.
                                if (e1c1iter.MoveNext() == false)
                                    return;

                                var table2 = e1c.table2(ts1);
                                tables1id[1] = table2.ids;
                                e1c2iter.Reset(table2);
                                if (e1c2iter.MoveNext() == false)
                                    return;

                                // Entity 2's only component goes into slot 0 of tables2id and
                                // e2iter.
                                var table3 = e2c.table1(ts2);
                                tables2id[0] = table3.ids;
                                e2c1iter.Reset(table3);
                                if (e2c1iter.MoveNext() == false)
                                    return;

                                // The list counts (2 for entity 1, 1 for entity 2) equal the
                                // component counts of each entity group. The finally block passes
                                // the same counts back to ReleaseIdxBufferList.
                                var idx1 = queryExecutor.GetIdxBufferList(2);
                                var idx2 = queryExecutor.GetIdxBufferList(1);
                                var ids1 = queryExecutor.GetIDBuffer();
                                var ids2 = queryExecutor.GetIDBuffer();
                                // A non-HandledException is passed to HandleException and rethrown
                                // wrapped as HandledException. When the inner block has already
                                // wrapped it, this outer catch sees the wrapper and rethrows it
                                // untouched, so each failure, including one thrown inside f, is
                                // reported once.
                                try
                                {
                                    // GatherEntity writes the ids of entities found in every
                                    // entity-1 table into ids1. For each component c and entity
                                    // position k, idx1[c][k] holds that entity's row in table c.
                                    // The return value is the number of entities gathered.
                                    var count1 = QueryExecutor.GatherEntity(ids1, idx1, tables1id, e1iter);
                                    var count2 = QueryExecutor.GatherEntity(ids2, idx2, tables2id, e2iter);
                                    // The join buffers are rented only when at least one gather
                                    // produced entities.
                                    if (count1 + count2 > 0)
                                    {
                                        // ids3 will hold one join key per gathered entity 1. idx3
                                        // and idx4 receive the paired positions that Join
                                        // produces.
                                        var ids3 = queryExecutor.GetIDBuffer();
                                        var idx3 = queryExecutor.GetIdxBuffer();
                                        var idx4 = queryExecutor.GetIdxBuffer();

                                        var joinidx = queryExecutor.GetJoinIdxBuffer();
                                        var joinidx2 = queryExecutor.GetJoinIdxBuffer();
                                        // Exceptions raised while joining or inside f get the same
                                        // report-once wrapping as the outer block, and the join
                                        // buffers are freed in this block's own finally.
                                        try
                                        {
                                            // Column 0 of joinidx starts as the identity mapping,
                                            // so row i refers to entity-1 position i. For example,
                                            // with count1 = 3 the rows hold 0, 1 and 2.
                                            for (int i = 0; i < count1; i++)
                                            {
                                                joinidx[i, 0] = i;
                                            }

                                            // Fill ids3 with e1 references
                                            queryExecutor.FillReferences(ids3, count1, joinidx, joinidx2, 0, table1.data, idx1[0], e2c.parent.key, 1);

                                            // Makes the action for each joined component manually by known index
                                            var count3 = QueryExecutor.Join(ids3, count1, ids2, count2, idx3, idx4);
                                            // Each match links an ids3 slot (idx3[i]) to an ids2
                                            // position (idx4[i]).
                                            for (int i = 0; i < count3; i++)
                                            {
                                                // idx3 indexes ids3 slots, not entity-1 positions,
                                                // so the position is read back from joinidx2, the
                                                // mapping FillReferences filled in.
                                                var i3 = idx3[i];
                                                // Worked example: if Join pairs ids3 slot 2 with
                                                // ids2 position 1, then i3 = 2, k = joinidx2[2, 0]
                                                // is the entity-1 position and k2 = 1.
                                                var k = joinidx2[i3, 0];
                                                var k2 = idx4[i];

                                                // Components are passed by ref into the tables'
                                                // data, so any write that f makes lands directly in
                                                // table storage. The row of each component comes
                                                // from the per-component index list at the entity's
                                                // gathered position.
                                                f(gs, ids1[k], ref table1.data[idx1[0][k]], ref table2.data[idx1[1][k]], ids2[k2], ref table3.data[idx2[0][k2]]);
                                            }
                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                                        finally
                                        {
                                            // Join buffers are returned in reverse order of
                                            // renting. This runs on success and on failure, so
                                            // pooled buffers are never held past Exec.
                                            queryExecutor.ReleaseJoinIdxBuffer(joinidx2);
                                            queryExecutor.ReleaseJoinIdxBuffer(joinidx);
                                            queryExecutor.ReleaseIdxBuffer(idx4);
                                            queryExecutor.ReleaseIdxBuffer(idx3);
                                            queryExecutor.ReleaseIDBuffer(ids3);
                                        }
                                    }
                                }
                                catch (QueryExecutor.HandledException) { throw; }
                                catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                                finally
                                {
                                    // The outer buffers are returned after the inner finally has
                                    // run, with the same list counts (1 and 2) that were used to
                                    // rent them.
                                    queryExecutor.ReleaseIDBuffer(ids2);
                                    queryExecutor.ReleaseIDBuffer(ids1);
                                    queryExecutor.ReleaseIdxBufferList(idx2, 1);
                                    queryExecutor.ReleaseIdxBufferList(idx1, 2);
                                }
                            }

                            /// <param name="f">Params are: e1id, e1c1, e1c2, e2id, e2c1</param> 
                            public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, ref E1C2 e1c2, UInt64 e2id, ref E2C1 e2c1);
                        }

                        /// <summary>
                        /// Adds a third entity group to the entity-1/entity-2 join, linked to
                        /// entity 1 through the key delegate.
                        /// </summary>
                        public class Entity3JoinTo1By1<TS3>
                            where TS3 : new()
                        {
                            /// <summary>
                            /// Entity-2 builder, used to reach the entity-1 and entity-2 table
                            /// delegates and the first join's key.
                            /// </summary>
                            public E2Components1c<E2C1> e2c;
                            public Func<TS1, Table<E1C1>> joinTable;
                            /// <summary>
                            /// Computes, from an entity-1 E1C1 component, the value that Exec
                            /// matches against entity-3 ids in the second join.
                            /// </summary>
                            public Func<E1C1, UInt64> key;
                            public Entity3JoinTo1By1(E2Components1c<E2C1> e2c, Func<TS1, Table<E1C1>> joinTable, Func<E1C1, UInt64> key)
                            {
                                this.e2c = e2c;
                                this.joinTable = joinTable;
                                this.key = key;
                            }

                            /// <summary>
                            /// Fixes two component types for entity 3 and captures the delegates
                            /// that pick their tables from the entity-3 state object.
                            /// </summary>
                            public E3Components2cс<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2)
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                            {
                                return new E3Components2cс<E3C1, E3C2>(this, table1, table2);
                            }

                            /// <summary>
                            /// Builder holding entity 3's table delegates. Its parent link leads
                            /// back through the entity-2 builder to entity 1.
                            /// </summary>
                            public class E3Components2cс<E3C1, E3C2>
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                            {
                                public Entity3JoinTo1By1<TS3> parent;
                                public Func<TS3, Table<E3C1>> table1;
                                public Func<TS3, Table<E3C2>> table2;

                                public E3Components2cс(Entity3JoinTo1By1<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                    this.table2 = table2;
                                }

                                /// <summary>
                                /// Creates a new Prepared instance, with its own enumerators, for
                                /// each call. A separate Prepare per concurrent user keeps their
                                /// Exec state apart.
                                /// </summary>
                                public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }

                                /// <summary>
                                /// Holds the reusable enumerators and the id-array slots for the
                                /// three-entity join. Exec refills these on every call.
                                /// </summary>
                                public class Prepared
                                {
                                    public QueryExecutor queryExecutor;
                                    public E3Components2cс<E3C1, E3C2> e3c;

                                    /// <summary>
                                    /// Per-entity arrays of enumerators. Their order matches the
                                    /// tables*id arrays and the idx lists that GatherEntity fills.
                                    /// </summary>
                                    IEnumerator<int>[] e1iter;
                                    ulong[][] tables1id;
                                    /// <summary>
                                    /// Only E1C1 gets a filtering enumerator. All the other
                                    /// components use plain IndexEnumerator.
                                    /// </summary>
                                    FilteredIndexEnumerator<E1C1> e1c1iter;
                                    IndexEnumerator<E1C2> e1c2iter;
                                    IEnumerator<int>[] e2iter;
                                    ulong[][] tables2id;
                                    IndexEnumerator<E2C1> e2c1iter;
                                    IEnumerator<int>[] e3iter;
                                    ulong[][] tables3id;
                                    IndexEnumerator<E3C1> e3c1iter;
                                    IndexEnumerator<E3C2> e3c2iter;
                                    /// <summary>
                                    /// The enumerators are built once here and only reset in Exec.
                                    /// Each e*iter array is filled in the same order as its
                                    /// tables*id array, and later Exec code depends on that order.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, E3Components2cс<E3C1, E3C2> e3c)
                                    {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        // filter1 comes from the entity-1 builder three parent
                                        // links up.
                                        var e1c = e3c.parent.e2c.parent.e1c;

                                        e1iter = new IEnumerator<int>[2];
                                        tables1id = new ulong[2][];
                                        e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                                        e1iter[0] = e1c1iter;
                                        e1c2iter = new IndexEnumerator<E1C2>();
                                        e1iter[1] = e1c2iter;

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
                                    /// Joins entity 1 to entity 2, then the result to entity 3, and
                                    /// calls f once per matched triple. f receives each entity's id
                                    /// and refs to all five components.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        // Both builders are read from the entity-3 builder so that
                                        // each table delegate and key comes from the same chain.
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;

                                        var table1 = e1c.table1(ts1);
                                        tables1id[0] = table1.ids;
                                        e1c1iter.Reset(table1);
                                        if (e1c1iter.MoveNext() == false)
                                            return;

                                        var table2 = e1c.table2(ts1);
                                        tables1id[1] = table2.ids;
                                        e1c2iter.Reset(table2);
                                        if (e1c2iter.MoveNext() == false)
                                            return;

                                        var table3 = e2c.table1(ts2);
                                        tables2id[0] = table3.ids;
                                        e2c1iter.Reset(table3);
                                        if (e2c1iter.MoveNext() == false)
                                            return;

                                        // The entity-3 tables use slots 0 and 1 of tables3id and
                                        // e3iter, in the same order as in the constructor.
                                        var table4 = e3c.table1(ts3);
                                        tables3id[0] = table4.ids;
                                        e3c1iter.Reset(table4);
                                        if (e3c1iter.MoveNext() == false)
                                            return;

                                        var table5 = e3c.table2(ts3);
                                        tables3id[1] = table5.ids;
                                        e3c2iter.Reset(table5);
                                        // Each of the five tables must yield at least one
                                        // position. Otherwise, Exec returns before renting any
                                        // buffer.
                                        if (e3c2iter.MoveNext() == false)
                                            return;

                                        // Index list counts 2, 1 and 2 match each entity group's
                                        // component count and are repeated in the release calls.
                                        var idx1 = queryExecutor.GetIdxBufferList(2);
                                        var idx2 = queryExecutor.GetIdxBufferList(1);
                                        var idx3 = queryExecutor.GetIdxBufferList(2);
                                        var ids1 = queryExecutor.GetIDBuffer();
                                        var ids2 = queryExecutor.GetIDBuffer();
                                        var ids3 = queryExecutor.GetIDBuffer();                                        
                                        try
                                        {
                                            // All three groups are gathered before any join, so
                                            // count1, count2 and count3 are the sizes of the
                                            // inputs to both joins.
                                            var count1 = QueryExecutor.GatherEntity(ids1, idx1, tables1id, e1iter);
                                            var count2 = QueryExecutor.GatherEntity(ids2, idx2, tables2id, e2iter);
                                            var count3 = QueryExecutor.GatherEntity(ids3, idx3, tables3id, e3iter);
                                            // The joins are skipped only when all three gathers
                                            // are empty.
                                            if (count1 + count2 + count3 > 0)
                                            {
                                                // ids4 and idx4/idx5 are each used by both joins.
                                                // idx4/idx5 are overwritten by the second Join, so
                                                // the loop that copies them must run first.
                                                var ids4 = queryExecutor.GetIDBuffer();
                                                var idx4 = queryExecutor.GetIdxBuffer();
                                                var idx5 = queryExecutor.GetIdxBuffer();

                                                var joinidx = queryExecutor.GetJoinIdxBuffer();
                                                var joinidx2 = queryExecutor.GetJoinIdxBuffer();
                                                // Failures in either join or in f are wrapped once,
                                                // and the join buffers are freed in this block's
                                                // finally.
                                                try
                                                {
                                                    // Preparation join 1-2
                                                    for (int i = 0; i < count1; i++)
                                                    {
                                                        // Before the first join, joinidx column 0 maps each
                                                        // row to the entity-1 position of the same number.
                                                        joinidx[i, 0] = i;
                                                    }
                                                    // FillReferences builds ids4 from the entity-1 E1C1
                                                    // rows (idx1[0]) using entity 2's key. The
                                                    // final-loop reads show that it leaves in joinidx2
                                                    // the mapping from each ids4 slot back to its
                                                    // joinidx row.
                                                    queryExecutor.FillReferences(ids4, count1, joinidx, joinidx2, 0, table1.data, idx1[0], e2c.parent.key, 1);

                                                    // Join 1-2
                                                    var count4 = QueryExecutor.Join(ids4, count1, ids2, count2, idx4, idx5);

                                                    // Preparation join 12-3
                                                    for (int i = 0; i < count4; i++)
                                                    {
                                                        // idx4[i] is an ids4 slot from the first join.
                                                        // joinidx2 turns it into an entity-1 position, which
                                                        // must be read now because the next FillReferences
                                                        // rewrites joinidx2.
                                                        var i4 = idx4[i];
                                                        joinidx[i, 0] = joinidx2[i4, 0];
                                                        // Column 1 keeps the matched entity-2 position, so
                                                        // each joinidx row now carries a pair of entity-1
                                                        // and entity-2 positions. For example, if match 0
                                                        // paired slot 2 with ids2 position 0 and joinidx2[2,
                                                        // 0] = 1, row 0 becomes (1, 0).
                                                        joinidx[i, 1] = idx5[i];
                                                    }

                                                    // Fill ids4 with e1 references
                                                    queryExecutor.FillReferences(ids4, count4, joinidx, joinidx2, 0, table1.data, idx1[0], e3c.parent.key, 2);

                                                    // Join 12-3 to 123
                                                    var count5 = QueryExecutor.Join(ids4, count4, ids3, count3, idx4, idx5);

                                                    // Makes the action for each joined component manually by known index
                                                    for (int i = 0; i < count5; i++)
                                                    {
                                                        // idx4 now comes from the second join and again
                                                        // points to ids4 slots. Through joinidx2 it recovers
                                                        // both stored columns.
                                                        var i4 = idx4[i];
                                                        var k = joinidx2[i4, 0];
                                                        // Column 1 carries through from the first join, so
                                                        // j2 is the entity-2 position paired with entity-1
                                                        // position k.
                                                        var j2 = joinidx2[i4, 1];

                                                        // idx5 from the second join indexes the gathered
                                                        // entity-3 arrays directly.
                                                        var i5 = idx5[i];

                                                        // Entity 3's two components are read through idx3[0]
                                                        // and idx3[1] at the same position i5, so they
                                                        // belong to the same entity-3 id.
                                                        f(gs, ids1[k], ref table1.data[idx1[0][k]], ref table2.data[idx1[1][k]], ids2[j2], ref table3.data[idx2[0][j2]], ids3[i5], ref table4.data[idx3[0][i5]], ref table5.data[idx3[1][i5]]);
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException) { throw; }
                                                catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                                                finally
                                                {
                                                    // Join buffers are returned in reverse order of
                                                    // renting, whether the joins completed or failed.
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinidx2);
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinidx);
                                                    queryExecutor.ReleaseIdxBuffer(idx5);
                                                    queryExecutor.ReleaseIdxBuffer(idx4);
                                                    queryExecutor.ReleaseIDBuffer(ids4);
                                                }
                                            }
                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                                        finally
                                        {
                                            // All three id buffers and the three index lists are
                                            // returned, with the same list counts (2, 1, 2) used
                                            // to rent them.
                                            queryExecutor.ReleaseIDBuffer(ids3);
                                            queryExecutor.ReleaseIDBuffer(ids2);
                                            queryExecutor.ReleaseIDBuffer(ids1);
                                            queryExecutor.ReleaseIdxBufferList(idx3, 2);
                                            queryExecutor.ReleaseIdxBufferList(idx2, 1);
                                            queryExecutor.ReleaseIdxBufferList(idx1, 2);
                                        }
                                    }

                                    /// <param name="f">Params are: e1id, e1c1, e1c2, e2id, e2c1, e3id, e3c1, e3c2</param> 
                                    public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, ref E1C2 e1c2, UInt64 e2id, ref E2C1 e2c1, UInt64 e3id, ref E3C1 e3c1, ref E3C2 e3c2);
                                }
                            }
                        }
                    }

                    /// <summary>
                    /// Alternative entity-2 builder that takes three unfiltered components, joined
                    /// to the same entity-1 pair by the parent's key.
                    /// </summary>
                    public class E2Components3ccc<E2C1, E2C2, E2C3>
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new()
                        where E2C3 : IComponent, new()
                    {
                        /// <summary>
                        /// The parent supplies the entity-1 builder and the key used by the join.
                        /// </summary>
                        public Entity2JoinTo1By1<TS2> parent;
                        public Func<TS2, Table<E2C1>> table1;
                        public Func<TS2, Table<E2C2>> table2;
                        public Func<TS2, Table<E2C3>> table3;
                        public E2Components3ccc(Entity2JoinTo1By1<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                            this.table3 = table3;
                        }

                        /// <summary>
                        /// Each call creates a Prepared instance with fresh enumerators. Exec then
                        /// reuses them on later calls.
                        /// </summary>
                        public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }

                        public class Prepared
                        {

                            public QueryExecutor queryExecutor;
                            public E2Components3ccc<E2C1, E2C2, E2C3> e2c;

                            /// <summary>
                            /// The entity-2 arrays have three slots, one per component, in the
                            /// order table1, table2, table3.
                            /// </summary>
                            IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            FilteredIndexEnumerator<E1C1> e1c1iter;
                            IndexEnumerator<E1C2> e1c2iter;
                            IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            IndexEnumerator<E2C1> e2c1iter;
                            IndexEnumerator<E2C2> e2c2iter;
                            IndexEnumerator<E2C3> e2c3iter;
                            /// <summary>
                            /// As in the other Prepared classes, only E1C1 gets a
                            /// FilteredIndexEnumerator, built with the entity-1 builder's filter1.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, E2Components3ccc<E2C1, E2C2, E2C3> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;

                                e1iter = new IEnumerator<int>[2];
                                tables1id = new ulong[2][];
                                e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                                e1iter[0] = e1c1iter;
                                e1c2iter = new IndexEnumerator<E1C2>();
                                e1iter[1] = e1c2iter;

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
                            /// Same single join as the one-component entity-2 query, but f receives
                            /// three entity-2 components taken at the same gathered position.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                var e1c = e2c.parent.e1c;

                                var table1 = e1c.table1(ts1);
                                tables1id[0] = table1.ids;
                                e1c1iter.Reset(table1);
                                if (e1c1iter.MoveNext() == false)
                                    return;

                                var table2 = e1c.table2(ts1);
                                tables1id[1] = table2.ids;
                                e1c2iter.Reset(table2);
                                if (e1c2iter.MoveNext() == false)
                                    return;

                                // The three entity-2 tables fill tables2id slots 0 to 2, in the
                                // same order as e2iter.
                                var table3 = e2c.table1(ts2);
                                tables2id[0] = table3.ids;
                                e2c1iter.Reset(table3);
                                if (e2c1iter.MoveNext() == false)
                                    return;

                                var table4 = e2c.table2(ts2);
                                tables2id[1] = table4.ids;
                                e2c2iter.Reset(table4);
                                if (e2c2iter.MoveNext() == false)
                                    return;

                                var table5 = e2c.table3(ts2);
                                tables2id[2] = table5.ids;
                                e2c3iter.Reset(table5);
                                // An empty result from any of the five tables ends Exec before any
                                // buffer is rented.
                                if (e2c3iter.MoveNext() == false)
                                    return;

                                // The entity-2 index list has three entries because three entity-2
                                // components are gathered.
                                var idx1 = queryExecutor.GetIdxBufferList(2);
                                var idx2 = queryExecutor.GetIdxBufferList(3);
                                var ids1 = queryExecutor.GetIDBuffer();
                                var ids2 = queryExecutor.GetIDBuffer();                               
                                try
                                {
                                    // GatherEntity returns the number of entities found in all
                                    // tables of the group. idx2[c][k] is that entity's row in
                                    // entity-2 table c.
                                    var count1 = QueryExecutor.GatherEntity(ids1, idx1, tables1id, e1iter);
                                    var count2 = QueryExecutor.GatherEntity(ids2, idx2, tables2id, e2iter);
                                    if (count1 + count2 > 0)
                                    {
                                        var ids3 = queryExecutor.GetIDBuffer();
                                        var idx3 = queryExecutor.GetIdxBuffer();
                                        var idx4 = queryExecutor.GetIdxBuffer();

                                        var joinidx = queryExecutor.GetJoinIdxBuffer();
                                        var joinidx2 = queryExecutor.GetJoinIdxBuffer();
                                        try
                                        {
                                            // Identity mapping in joinidx column 0, so each ids3
                                            // slot can be traced back to its entity-1 position
                                            // through joinidx2.
                                            for (int i = 0; i < count1; i++)
                                            {
                                                joinidx[i, 0] = i;
                                            }

                                            // Fill ids3 with e1 references
                                            queryExecutor.FillReferences(ids3, count1, joinidx, joinidx2, 0, table1.data, idx1[0], e2c.parent.key, 1);
                                                                                        
                                            // Makes the action for each joined component manually by known index
                                            var count3 = QueryExecutor.Join(ids3, count1, ids2, count2, idx3, idx4);
                                            for (int i = 0; i < count3; i++)
                                            {
                                                // Join reports matches as ids3 slots (idx3) and ids2
                                                // positions (idx4). The entity-1 position comes from
                                                // joinidx2.
                                                var i3 = idx3[i];
                                                var k = joinidx2[i3, 0];
                                                var k2 = idx4[i];

                                                // All three entity-2 components are indexed with the
                                                // same k2, so they belong to entity ids2[k2].
                                                f(gs, ids1[k], ref table1.data[idx1[0][k]], ref table2.data[idx1[1][k]], ids2[k2], ref table3.data[idx2[0][k2]], ref table4.data[idx2[1][k2]], ref table5.data[idx2[2][k2]]);
                                            }
                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                                        finally
                                        {
                                            // Join buffers are freed first, in reverse order of
                                            // renting.
                                            queryExecutor.ReleaseJoinIdxBuffer(joinidx2);
                                            queryExecutor.ReleaseJoinIdxBuffer(joinidx);
                                            queryExecutor.ReleaseIdxBuffer(idx4);
                                            queryExecutor.ReleaseIdxBuffer(idx3);
                                            queryExecutor.ReleaseIDBuffer(ids3);
                                        }

                                    }
                                }
                                catch (QueryExecutor.HandledException) { throw; }
                                catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                                finally
                                {
                                    // Outer buffers are released with list counts 3 and 2,
                                    // matching GetIdxBufferList.
                                    queryExecutor.ReleaseIDBuffer(ids2);
                                    queryExecutor.ReleaseIDBuffer(ids1);
                                    queryExecutor.ReleaseIdxBufferList(idx2, 3);
                                    queryExecutor.ReleaseIdxBufferList(idx1, 2);
                                }
                            }

                            /// <param name="f">Params are: e1id, e1c1, e1c2, e2id, e2c1, e2c2, e2c3</param> 
                            public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, ref E1C2 e1c2, UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3);
                        }
                    }
                }
                                
            }

            /// <summary>
            /// Single-entity query over two components, each with its own filter, with no join.
            /// </summary>
            public class E1Components2ff<E1C1, E1C2>
                where E1C1 : IComponent, new()
                where E1C2 : IComponent, new()
            {
                public Entity1JoinTo0By0<TS1> parent;
                public Func<TS1, Table<E1C1>> table1;
                /// <summary>
                /// filter1 is handed to the E1C1 enumerator and filter2 to the E1C2 enumerator.
                /// </summary>
                public Func<E1C1, bool> filter1;
                public Func<TS1, Table<E1C2>> table2;
                public Func<E1C2, bool> filter2;

                public E1Components2ff(Entity1JoinTo0By0<TS1> parent, Func<TS1, Table<E1C1>> table1, Func<E1C1, bool> filter1, Func<TS1, Table<E1C2>> table2, Func<E1C2, bool> filter2)
                {
                    this.parent = parent;
                    this.table1 = table1;
                    this.filter1 = filter1;
                    this.table2 = table2;
                    this.filter2 = filter2;
                }

                /// <summary>
                /// Creates a Prepared instance whose two filtering enumerators are reused on every
                /// Exec call.
                /// </summary>
                public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }

                /// <summary>
                /// Holds the enumerators and id slots for this two-component query. Exec overwrites
                /// them on each call.
                /// </summary>
                public class Prepared
                {
                    public QueryExecutor queryExecutor;
                    public E1Components2ff<E1C1, E1C2> e1c;

                    IEnumerator<int>[] e1iter;
                    ulong[][] tables1id;
                    FilteredIndexEnumerator<E1C1> e1c1iter;
                    FilteredIndexEnumerator<E1C2> e1c2iter;
                    /// <summary>
                    /// Both enumerators are built with filters, and their order in e1iter matches
                    /// tables1id.
                    /// </summary>
                    public Prepared(QueryExecutor queryExecutor, E1Components2ff<E1C1, E1C2> e1c)
                    {
                        this.queryExecutor = queryExecutor;
                        this.e1c = e1c;

                        e1iter = new IEnumerator<int>[2];
                        tables1id = new ulong[2][];
                        e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                        e1iter[0] = e1c1iter;
                        e1c2iter = new FilteredIndexEnumerator<E1C2>(e1c.filter2);
                        e1iter[1] = e1c2iter;
                    }

                    /// <summary>
                    /// Gathers the entities present in both tables and calls f once for each, with
                    /// refs into the table data.
                    /// </summary>
                    public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f)
                    {
                        var table1 = e1c.table1(ts1);
                        tables1id[0] = table1.ids;
                        e1c1iter.Reset(table1);
                        // MoveNext both checks for an empty result and positions the enumerator
                        // before GatherEntity uses it.
                        if (e1c1iter.MoveNext() == false)
                            return;

                        var table2 = e1c.table2(ts1);
                        tables1id[1] = table2.ids;
                        e1c2iter.Reset(table2);
                        if (e1c2iter.MoveNext() == false)
                            return;

                        // One index list per component (2) and one id buffer, released together in
                        // finally.
                        var idx = queryExecutor.GetIdxBufferList(2);
                        var ids = queryExecutor.GetIDBuffer();
                        try
                        {
                            // count is the number of entities found in both tables. When it is
                            // zero, the loop below does nothing.
                            var count = QueryExecutor.GatherEntity(ids, idx, tables1id, e1iter);

                            for (int i = 0; i < count; i++)
                            {
                                // ids[i] and the rows idx[0][i] and idx[1][i] all describe the
                                // same gathered entity, so f receives matching components.
                                f(gs, ids[i], ref table1.data[idx[0][i]], ref table2.data[idx[1][i]]);
                            }
                        }
                        catch (QueryExecutor.HandledException) { throw; }
                        catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                        finally
                        {
                            // Buffers are returned whether or not f throws. The list count 2
                            // matches the rent.
                            queryExecutor.ReleaseIDBuffer(ids);
                            queryExecutor.ReleaseIdxBufferList(idx, 2);
                        }
                    }
                    /// <param name="f">Params are: e1id, e1c1, e1c2</param>
                    public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, ref E1C2 e1c2);
                }
            }

            /// <summary>
            /// Single-entity query over three components where only the first is filtered, with no
            /// join.
            /// </summary>
            public class E1Components3fcc<E1C1, E1C2, E1C3>
                where E1C1 : IComponent, new()
                where E1C2 : IComponent, new()
                where E1C3 : IComponent, new()
            {
                public Entity1JoinTo0By0<TS1> parent;
                public Func<TS1, Table<E1C1>> table1;
                /// <summary>
                /// Only E1C1 has a filter. E1C2 and E1C3 are plain tables.
                /// </summary>
                public Func<E1C1, bool> filter1;
                public Func<TS1, Table<E1C2>> table2;                
                public Func<TS1, Table<E1C3>> table3;
                public E1Components3fcc(Entity1JoinTo0By0<TS1> parent, Func<TS1, Table<E1C1>> table1, Func<E1C1, bool> filter1, Func<TS1, Table<E1C2>> table2, 
                    Func<TS1, Table<E1C3>> table3)
                {
                    this.parent = parent;
                    this.table1 = table1;
                    this.filter1 = filter1;
                    this.table2 = table2;                    
                    this.table3 = table3;
                }



                /// <summary>
                /// Creates a Prepared instance with its own reusable enumerators.
                /// </summary>
                public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }


                /// <summary>
                /// Holds three enumerators and three id slots that are reset on each Exec call.
                /// </summary>
                public class Prepared
                {
                    public QueryExecutor queryExecutor;
                    public E1Components3fcc<E1C1, E1C2, E1C3> e1c;

                    IEnumerator<int>[] e1iter;
                    ulong[][] tables1id;
                    FilteredIndexEnumerator<E1C1> e1c1iter;
                    IndexEnumerator<E1C2> e1c2iter;
                    IndexEnumerator<E1C3> e1c3iter;
                    /// <summary>
                    /// Only e1c1iter receives the filter. All three enumerators are stored in
                    /// e1iter in table order.
                    /// </summary>
                    public Prepared(QueryExecutor queryExecutor, E1Components3fcc<E1C1, E1C2, E1C3> e1c)
                    {
                        this.queryExecutor = queryExecutor;
                        this.e1c = e1c;

                        e1iter = new IEnumerator<int>[3];
                        tables1id = new ulong[3][];
                        e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                        e1iter[0] = e1c1iter;
                        e1c2iter = new IndexEnumerator<E1C2>();
                        e1iter[1] = e1c2iter;
                        e1c3iter = new IndexEnumerator<E1C3>();
                        e1iter[2] = e1c3iter;
                    }


                    /// <summary>
                    /// Gathers the entities present in all three tables and calls f once for each,
                    /// with refs to its three components.
                    /// </summary>
                    public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f)
                    {

                        var table1 = e1c.table1(ts1);
                        tables1id[0] = table1.ids;
                        e1c1iter.Reset(table1);
                        if (e1c1iter.MoveNext() == false)
                            return;

                        var table2 = e1c.table2(ts1);
                        tables1id[1] = table2.ids;
                        e1c2iter.Reset(table2);
                        if (e1c2iter.MoveNext() == false)
                            return;

                        var table3 = e1c.table3(ts1);
                        tables1id[2] = table3.ids;
                        e1c3iter.Reset(table3);
                        // The third table's emptiness check is the last exit before any buffer is
                        // rented.
                        if (e1c3iter.MoveNext() == false)
                            return;

                        // Three index lists, one per component, and the finally passes the same
                        // count 3 back.
                        var idx = queryExecutor.GetIdxBufferList(3);
                        var ids = queryExecutor.GetIDBuffer();
                        try
                        {
                            // After gathering, idx[c][i] is the row in table c for the entity
                            // ids[i].
                            var count = QueryExecutor.GatherEntity(ids, idx, tables1id, e1iter);

                            for (int i = 0; i < count; i++)
                            {
                                // All three refs use the same position i, so they belong to entity
                                // ids[i], and writes through them land in table storage.
                                f(gs, ids[i], ref table1.data[idx[0][i]], ref table2.data[idx[1][i]], ref table3.data[idx[2][i]]);
                            }
                        }
                        catch (QueryExecutor.HandledException) { throw; }
                        catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                        finally
                        {
                            // The id buffer and the three index lists are returned on both success
                            // and failure.
                            queryExecutor.ReleaseIDBuffer(ids);
                            queryExecutor.ReleaseIdxBufferList(idx, 3);
                        }
                    }
                    /// <param name="f">Params are: e1id, e1c1, e1c2, e1c3</param>
                    public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3);
                }


            }


        }
    }
}
