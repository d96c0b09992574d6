/*
 * Builds and runs join queries of fixed shape: a first entity with two component tables links to a
 * second entity, and in one shape also to a third, through key values taken from component rows.
 * The builder objects only capture table selectors and key functions. Prepare creates a Prepared
 * object that allocates the per-table enumerators once. Its Exec fetches the actual tables from
 * the supplied table sets, gathers the entities on each side, pairs them with
 * QueryExecutor.FillReferences and QueryExecutor.Join, and calls a Processor with each match's ids
 * and component references. Scratch buffers are rented from the QueryExecutor and returned in
 * finally blocks, and a failure is reported to HandleException once before it is rethrown as
 * HandledException.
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

            public partial class E1Components2fc<E1C1, E1C2>
                where E1C1 : IComponent, new()
                where E1C2 : IComponent, new()
            {
                public partial class Entity2JoinTo1By2<TS2>
                    where TS2 : new()
                {
                    /// <summary>
                    /// Captures entity 2's two component tables as selectors over a TS2 table set.
                    /// The tables are only fetched when Exec runs, so one builder serves any TS2
                    /// instance passed later.
                    /// </summary>
                    public E2Components2cc<E2C1, E2C2> Components<E2C1, E2C2>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2)
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new()
                    {
                        // The new stage keeps this join as its parent, which is how Prepared later
                        // reaches entity 1's stage and the join key.
                        return new E2Components2cc<E2C1, E2C2>(this, table1, table2);
                    }

                    /// <summary>
                    /// Query stage in which entity 1's components, the join and entity 2's two
                    /// tables are all fixed; its only job is to hand them to Prepare.
                    /// </summary>
                    public class E2Components2cc<E2C1, E2C2>
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new()
                    {
                        /// <summary>
                        /// Link back to the join stage; Prepared and Exec read e1c and key through
                        /// it.
                        /// </summary>
                        public Entity2JoinTo1By2<TS2> parent;
                        /// <summary>
                        /// Selectors for entity 2's first and second component tables, invoked with
                        /// the TS2 given to Exec.
                        /// </summary>
                        public Func<TS2, Table<E2C1>> table1;
                        public Func<TS2, Table<E2C2>> table2;

                        public E2Components2cc(Entity2JoinTo1By2<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                        }

                        /// <summary>
                        /// Allocates the enumerators once, so the returned object can run Exec
                        /// repeatedly against different table sets.
                        /// </summary>
                        public Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// Runnable form of the query, holding the enumerators and id-array slots
                        /// that each Exec call resets and refills.
                        /// </summary>
                        public class Prepared
                        {
                            public QueryExecutor queryExecutor;
                            public E2Components2cc<E2C1, E2C2> e2c;
                            /// <summary>
                            /// Entity 1's enumerators in table order. The typed fields below point
                            /// at the same objects so that Exec can Reset them with a concrete
                            /// table, while GatherEntity walks them through this array.
                            /// </summary>
                            IEnumerator<int>[] e1iter;
                            /// <summary>
                            /// Ids arrays matching e1iter by position. Exec overwrites them on
                            /// every call with the current tables' ids, so one instance serves one
                            /// Exec at a time.
                            /// </summary>
                            ulong[][] tables1id;
                            /// <summary>
                            /// Only entity 1's first table is walked through a filter, built from
                            /// e1c.filter1 at construction.
                            /// </summary>
                            FilteredIndexEnumerator<E1C1> e1c1iter;
                            IndexEnumerator<E1C2> e1c2iter;
                            /// <summary>
                            /// Same pairing of enumerators and ids arrays for entity 2's two
                            /// tables, none of them filtered.
                            /// </summary>
                            IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            IndexEnumerator<E2C1> e2c1iter;
                            IndexEnumerator<E2C2> e2c2iter;


                            /// <summary>
                            /// Wires slot 0 to the first component table and slot 1 to the second
                            /// on both sides. Exec indexes table1.data through e1idx[0] and
                            /// table2.data through e1idx[1], so this order ties each index list to
                            /// its table.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, E2Components2cc<E2C1, E2C2> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;

                                // e1c is reached through parent because the entity-1 stage is
                                // stored on the join, not on this stage.
                                var e1c = e2c.parent.e1c;

                                e1iter = new IEnumerator<int>[2];
                                tables1id = new ulong[2][];
                                e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                                e1iter[0] = e1c1iter;
                                e1c2iter = new IndexEnumerator<E1C2>();
                                e1iter[1] = e1c2iter;

                                e2iter = new IEnumerator<int>[2];
                                tables2id = new ulong[2][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>();
                                e2iter[1] = e2c2iter;

                            }
                            /// <summary>
                            /// Runs the query once. ts1 supplies entity 1's tables and ts2 supplies
                            /// entity 2's. gs is passed untouched to every callback, and f is
                            /// called once per joined pair.
                            /// </summary>
                            public void Exec<GS>(GS gs,
    TS1 ts1,
    TS2 ts2,

    Processor<GS> f
)
                            {


                                var e1c = e2c.parent.e1c;

                                // Each table is fetched, its ids are recorded for GatherEntity,
                                // and its enumerator is reset and advanced once. If any table
                                // yields nothing, no entity can match, so Exec returns before
                                // renting a buffer and has nothing to release.
                                var table1 = e1c.table1(ts1);
                                tables1id[0] = table1.ids;
                                e1c1iter.Reset(table1);
                                if (!e1c1iter.MoveNext())
                                    return;
                                var table2 = e1c.table2(ts1);
                                tables1id[1] = table2.ids;
                                e1c2iter.Reset(table2);
                                if (!e1c2iter.MoveNext())
                                    return;

                                // Entity 2's tables get the same treatment, but they are looked up
                                // in ts2.
                                var table1_1 = e2c.table1(ts2);
                                tables2id[0] = table1_1.ids;
                                e2c1iter.Reset(table1_1);
                                if (!e2c1iter.MoveNext())
                                    return;
                                var table2_2 = e2c.table2(ts2);
                                tables2id[1] = table2_2.ids;
                                e2c2iter.Reset(table2_2);
                                if (!e2c2iter.MoveNext())
                                    return;



                                // One index list per table of each entity, then one id buffer per
                                // entity. All four are returned in the outer finally, whether
                                // GatherEntity or the callback completes or throws.
                                var e1idx = queryExecutor.GetIdxBufferList(2);

                                var e2idx = queryExecutor.GetIdxBufferList(2);

                                var e1idbuffer = queryExecutor.GetIDBuffer();
                                var e2idbuffer = queryExecutor.GetIDBuffer();
                                try
                                {


                                    // GatherEntity receives enumerators already positioned on
                                    // their first element and returns the number of slots it
                                    // wrote. As the callback arguments below rely on, for slot s
                                    // e1idbuffer[s] is the entity id and e1idx[0][s] and
                                    // e1idx[1][s] are its rows in the first and second table.
                                    var countEntity1 = QueryExecutor.GatherEntity(e1idbuffer, e1idx, tables1id, e1iter);
                                    var countEntity2 = QueryExecutor.GatherEntity(e2idbuffer, e2idx, tables2id, e2iter);

                                    // The join stage runs only when the gathers produced
                                    // something; when both counts are zero, no join buffers are
                                    // rented.
                                    if (countEntity1 + countEntity2 > 0)
                                    {
                                        // Inner scratch space. e2id receives the values that are
                                        // matched against entity 2's ids, the two idx buffers
                                        // receive Join's matched index pairs, and the two
                                        // join-index buffers carry entity-1 slots alongside those
                                        // values.
                                        var e2id = queryExecutor.GetIDBuffer();
                                        var e2_e1_e = queryExecutor.GetIdxBuffer();
                                        var e2_e2_e = queryExecutor.GetIdxBuffer();


                                        var e2firstIdx = queryExecutor.GetJoinIdxBuffer();
                                        var e2allIdx = queryExecutor.GetJoinIdxBuffer();

                                        try
                                        {
                                            // Seeds column 0 with each entity-1 slot number; with
                                            // 3 gathered entities the rows read 0, 1 and 2. After
                                            // FillReferences, column 0 of e2allIdx is read back as
                                            // an entity-1 slot.
                                            for (int i = 0; i < countEntity1; i++)
                                            {
                                                e2firstIdx[i, 0] = i;
                                            }



                                            // FillReferences is handed the E1C2 data, the entity-1
                                            // row list for that table, the join key and source
                                            // column 0. It writes to e2id and e2allIdx, which the
                                            // Join call and the loop below read as the reference
                                            // values and the entity-1 slot behind each.
                                            queryExecutor.FillReferences(e2id, countEntity1, e2firstIdx, e2allIdx, 0, table2.data, e1idx[1], e2c.parent.key, 1);

                                            // Join matches the first countEntity1 entries of e2id
                                            // against entity 2's gathered ids and returns the
                                            // number of pairs. For pair i, e2_e1_e[i] is a row of
                                            // e2id and e2allIdx, and e2_e2_e[i] is an entity-2
                                            // slot.
                                            var countE2 = QueryExecutor.Join(e2id, countEntity1, e2idbuffer, countEntity2, e2_e1_e, e2_e2_e);

                                            for (int i = 0; i < countE2; i++)
                                            {
                                                // Example: if pair i has e2_e1_e[i] = 2 and
                                                // e2_e2_e[i] = 5, entity 1 is the slot stored at
                                                // e2allIdx[2, 0], and entity 2 is slot 5, with
                                                // component rows e2idx[0][5] and e2idx[1][5].
                                                var e2 = e2_e1_e[i];
                                                var firstIdx = e2allIdx[e2, 0];
                                                var e2_e2_idx = e2_e2_e[i];
                                                // Each component is passed by ref to an element of
                                                // its table's data array, so the callback edits the
                                                // stored values in place rather than copies.
                                                f(gs, e1idbuffer[firstIdx], ref table1.data[e1idx[0][firstIdx]], ref table2.data[e1idx[1][firstIdx]], e2idbuffer[e2_e2_idx], ref table1_1.data[e2idx[0][e2_e2_idx]], ref table2_2.data[e2idx[1][e2_e2_idx]]);
                                            }

                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception e)
                                        {
                                            // Any other exception is reported to the executor once
                                            // and then wrapped. The outer catch rethrows
                                            // HandledException unchanged, so the report is not
                                            // repeated as the exception climbs out.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally
                                        {
                                            // The inner buffers go back as soon as the join ends,
                                            // before the outer finally returns the gather buffers.
                                            queryExecutor.ReleaseJoinIdxBuffer(e2allIdx);
                                            queryExecutor.ReleaseJoinIdxBuffer(e2firstIdx);
                                            queryExecutor.ReleaseIdxBuffer(e2_e2_e);
                                            queryExecutor.ReleaseIdxBuffer(e2_e1_e);
                                            queryExecutor.ReleaseIDBuffer(e2id);
                                        }
                                    }
                                }
                                catch (QueryExecutor.HandledException) { throw; }
                                catch (Exception e)
                                {
                                    // Covers failures in GatherEntity and while renting the inner
                                    // buffers, which the inner try does not reach.
                                    queryExecutor.HandleException(e);
                                    throw new QueryExecutor.HandledException(e);
                                }
                                finally
                                {
                                    // The counts passed to ReleaseIdxBufferList equal the sizes
                                    // rented, 2 for each entity here.
                                    queryExecutor.ReleaseIDBuffer(e2idbuffer);
                                    queryExecutor.ReleaseIDBuffer(e1idbuffer);
                                    queryExecutor.ReleaseIdxBufferList(e2idx, 2);
                                    queryExecutor.ReleaseIdxBufferList(e1idx, 2);
                                }
                            }

                            /// <summary>
                            /// Callback shape: the caller's state, then for each entity its id
                            /// followed by a ref to each of its components in table order.
                            /// </summary>
                            public delegate void Processor<GS>(
                                GS gs,
    ulong e1id,
    ref E1C1 e1c1,
    ref E1C2 e1c2,
    ulong e2id,
    ref E2C1 e2c1,
    ref E2C2 e2c2
);
                        }
                    }

                    /// <summary>
                    /// Variant of the stage above with a single entity-2 table. Besides running as
                    /// it is, it can be extended with a third entity through Join.
                    /// </summary>
                    public class E2Components1c<E2C1>
                        where E2C1 : IComponent, new()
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
                        /// Starts a third entity joined to entity 2. The key is applied to E2C1
                        /// rows; the three-entity Exec reads those rows from this stage's table1.
                        /// </summary>
                        public Entity3JoinTo2By1<TS3> Join<TS3>(Func<TS2, Table<E2C1>> joinTable, Func<E2C1, ulong> key)
                            where TS3 : new()
                        {
                            return new Entity3JoinTo2By1<TS3>(this, joinTable, key);
                        }

                        /// <summary>
                        /// Same structure as the two-table Prepared, with a single enumerator slot
                        /// for entity 2.
                        /// </summary>
                        public class Prepared
                        {
                            public QueryExecutor queryExecutor;
                            public E2Components1c<E2C1> e2c;
                            IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            FilteredIndexEnumerator<E1C1> e1c1iter;
                            IndexEnumerator<E1C2> e1c2iter;
                            IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            IndexEnumerator<E2C1> e2c1iter;


                            public Prepared(QueryExecutor queryExecutor, E2Components1c<E2C1> e2c)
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

                                // Entity 2 has one table here, so its arrays and the index list
                                // rented in Exec have length 1.
                                e2iter = new IEnumerator<int>[1];
                                tables2id = new ulong[1][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;

                            }
                            /// <summary>
                            /// Same flow as the two-table Exec, except that the callback receives
                            /// only E2C1 for entity 2.
                            /// </summary>
                            public void Exec<GS>(GS gs,
    TS1 ts1,
    TS2 ts2,

    Processor<GS> f
)
                            {


                                var e1c = e2c.parent.e1c;

                                // Every table must be non-empty before any buffer is rented; an
                                // empty one ends the call with nothing to release.
                                var table1 = e1c.table1(ts1);
                                tables1id[0] = table1.ids;
                                e1c1iter.Reset(table1);
                                if (!e1c1iter.MoveNext())
                                    return;
                                var table2 = e1c.table2(ts1);
                                tables1id[1] = table2.ids;
                                e1c2iter.Reset(table2);
                                if (!e1c2iter.MoveNext())
                                    return;

                                var table1_1 = e2c.table1(ts2);
                                tables2id[0] = table1_1.ids;
                                e2c1iter.Reset(table1_1);
                                if (!e2c1iter.MoveNext())
                                    return;



                                // List sizes follow the table counts, 2 for entity 1 and 1 for
                                // entity 2, and the same counts are used on release.
                                var e1idx = queryExecutor.GetIdxBufferList(2);

                                var e2idx = queryExecutor.GetIdxBufferList(1);

                                var e1idbuffer = queryExecutor.GetIDBuffer();
                                var e2idbuffer = queryExecutor.GetIDBuffer();
                                try
                                {


                                    var countEntity1 = QueryExecutor.GatherEntity(e1idbuffer, e1idx, tables1id, e1iter);
                                    var countEntity2 = QueryExecutor.GatherEntity(e2idbuffer, e2idx, tables2id, e2iter);

                                    // The join buffers are rented only when a gather produced
                                    // something.
                                    if (countEntity1 + countEntity2 > 0)
                                    {
                                        var e2id = queryExecutor.GetIDBuffer();
                                        var e2_e1_e = queryExecutor.GetIdxBuffer();
                                        var e2_e2_e = queryExecutor.GetIdxBuffer();


                                        var e2firstIdx = queryExecutor.GetJoinIdxBuffer();
                                        var e2allIdx = queryExecutor.GetJoinIdxBuffer();

                                        try
                                        {
                                            // Seeds column 0 with entity-1 slots 0 through
                                            // countEntity1 - 1 as the source for FillReferences.
                                            for (int i = 0; i < countEntity1; i++)
                                            {
                                                e2firstIdx[i, 0] = i;
                                            }



                                            // Entity 2 is still matched through entity 1's second
                                            // table and the join's key, as in the two-table stage.
                                            queryExecutor.FillReferences(e2id, countEntity1, e2firstIdx, e2allIdx, 0, table2.data, e1idx[1], e2c.parent.key, 1);

                                            // countE2 pairs come back; e2_e1_e indexes e2allIdx
                                            // and e2_e2_e indexes entity 2's slots.
                                            var countE2 = QueryExecutor.Join(e2id, countEntity1, e2idbuffer, countEntity2, e2_e1_e, e2_e2_e);

                                            for (int i = 0; i < countE2; i++)
                                            {
                                                var e2 = e2_e1_e[i];
                                                var firstIdx = e2allIdx[e2, 0];
                                                var e2_e2_idx = e2_e2_e[i];
                                                // For each pair, entity 1 comes from the slot held
                                                // in e2allIdx, and entity 2 from slot e2_e2_idx,
                                                // whose only component row is e2idx[0][e2_e2_idx].
                                                f(gs, e1idbuffer[firstIdx], ref table1.data[e1idx[0][firstIdx]], ref table2.data[e1idx[1][firstIdx]], e2idbuffer[e2_e2_idx], ref table1_1.data[e2idx[0][e2_e2_idx]]);
                                            }

                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception e)
                                        {
                                            // Reported once and then wrapped, as in the two-table
                                            // Exec.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally
                                        {
                                            // Inner buffers are released before the outer finally
                                            // returns the gather buffers.
                                            queryExecutor.ReleaseJoinIdxBuffer(e2allIdx);
                                            queryExecutor.ReleaseJoinIdxBuffer(e2firstIdx);
                                            queryExecutor.ReleaseIdxBuffer(e2_e2_e);
                                            queryExecutor.ReleaseIdxBuffer(e2_e1_e);
                                            queryExecutor.ReleaseIDBuffer(e2id);
                                        }
                                    }
                                }
                                catch (QueryExecutor.HandledException) { throw; }
                                catch (Exception e)
                                {
                                    queryExecutor.HandleException(e);
                                    throw new QueryExecutor.HandledException(e);
                                }
                                finally
                                {
                                    // e2idx goes back with count 1, matching its rental.
                                    queryExecutor.ReleaseIDBuffer(e2idbuffer);
                                    queryExecutor.ReleaseIDBuffer(e1idbuffer);
                                    queryExecutor.ReleaseIdxBufferList(e2idx, 1);
                                    queryExecutor.ReleaseIdxBufferList(e1idx, 2);
                                }
                            }

                            /// <summary>
                            /// Callback for this shape: entity 1's id and two components, then
                            /// entity 2's id and its single component.
                            /// </summary>
                            public delegate void Processor<GS>(
                                GS gs,
    ulong e1id,
    ref E1C1 e1c1,
    ref E1C2 e1c2,
    ulong e2id,
    ref E2C1 e2c1
);
                        }

                        /// <summary>
                        /// Builder for a third entity reached from entity 2: the stage it extends,
                        /// a table selector and a key on E2C1 rows.
                        /// </summary>
                        public class Entity3JoinTo2By1<TS3>
                            where TS3 : new()
                        {
                            /// <summary>
                            /// Entity-2 stage that this join extends; the three-entity Prepared
                            /// reaches entity 1 and the first join through it.
                            /// </summary>
                            public E2Components1c<E2C1> e2c;
                            public Func<TS2, Table<E2C1>> joinTable;
                            /// <summary>
                            /// Key applied to E2C1 rows in the second join step of Exec.
                            /// </summary>
                            public Func<E2C1, ulong> key;

                            public Entity3JoinTo2By1(E2Components1c<E2C1> e2c, Func<TS2, Table<E2C1>> joinTable, Func<E2C1, ulong> key)
                            {
                                this.e2c = e2c;
                                this.joinTable = joinTable;
                                this.key = key;
                            }

                            /// <summary>
                            /// Captures entity 3's single table as a TS3 selector; the lookup waits
                            /// until Exec.
                            /// </summary>
                            public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1)
                                where E3C1 : IComponent, new()
                            {
                                return new E3Components1c<E3C1>(this, table1);
                            }

                            /// <summary>
                            /// Complete three-entity query definition; Prepare turns it into a
                            /// runnable object.
                            /// </summary>
                            public class E3Components1c<E3C1>
                                where E3C1 : IComponent, new()
                            {
                                public Entity3JoinTo2By1<TS3> parent;
                                public Func<TS3, Table<E3C1>> table1;

                                public E3Components1c(Entity3JoinTo2By1<TS3> parent, Func<TS3, Table<E3C1>> table1)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                }

                                public Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new Prepared(queryExecutor, this);
                                }

                                /// <summary>
                                /// Holds enumerators for all three entities. Exec joins in two
                                /// steps, entity 1 to entity 2 and then those pairs to entity 3.
                                /// </summary>
                                public class Prepared
                                {
                                    public QueryExecutor queryExecutor;
                                    public E3Components1c<E3C1> e3c;
                                    IEnumerator<int>[] e1iter;
                                    ulong[][] tables1id;
                                    FilteredIndexEnumerator<E1C1> e1c1iter;
                                    IndexEnumerator<E1C2> e1c2iter;
                                    IEnumerator<int>[] e2iter;
                                    ulong[][] tables2id;
                                    IndexEnumerator<E2C1> e2c1iter;
                                    /// <summary>
                                    /// Entity 3 has one table and no filter.
                                    /// </summary>
                                    IEnumerator<int>[] e3iter;
                                    ulong[][] tables3id;
                                    IndexEnumerator<E3C1> e3c1iter;


                                    public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c)
                                    {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;

                                        // Entity 1's stage is reached through this stage's join,
                                        // the entity-2 stage and the first join.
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

                                        e3iter = new IEnumerator<int>[1];
                                        tables3id = new ulong[1][];
                                        e3c1iter = new IndexEnumerator<E3C1>();
                                        e3iter[0] = e3c1iter;

                                    }
                                    /// <summary>
                                    /// Takes one table set per entity. gs and f behave as in the
                                    /// two-entity queries, with f receiving one triple per match.
                                    /// </summary>
                                    public void Exec<GS>(GS gs,
    TS1 ts1,
    TS2 ts2,
    TS3 ts3,

    Processor<GS> f
)
                                    {


                                        // A local alias for the entity-2 stage, which supplies
                                        // entity 2's table selector and, through its parent, the
                                        // first join's key.
                                        var e2c = e3c.parent.e2c;



                                        var e1c = e2c.parent.e1c;

                                        var table1 = e1c.table1(ts1);
                                        tables1id[0] = table1.ids;
                                        e1c1iter.Reset(table1);
                                        if (!e1c1iter.MoveNext())
                                            return;
                                        var table2 = e1c.table2(ts1);
                                        tables1id[1] = table2.ids;
                                        e1c2iter.Reset(table2);
                                        if (!e1c2iter.MoveNext())
                                            return;

                                        var table1_1 = e2c.table1(ts2);
                                        tables2id[0] = table1_1.ids;
                                        e2c1iter.Reset(table1_1);
                                        if (!e2c1iter.MoveNext())
                                            return;

                                        // Entity 3's table is checked last. All four tables must
                                        // be non-empty before any buffer is rented.
                                        var table1_2 = e3c.table1(ts3);
                                        tables3id[0] = table1_2.ids;
                                        e3c1iter.Reset(table1_2);
                                        if (!e3c1iter.MoveNext())
                                            return;



                                        // Index lists sized 2, 1 and 1 by table count, plus one id
                                        // buffer per entity; all six go back in the outer finally.
                                        var e1idx = queryExecutor.GetIdxBufferList(2);

                                        var e2idx = queryExecutor.GetIdxBufferList(1);

                                        var e3idx = queryExecutor.GetIdxBufferList(1);

                                        var e1idbuffer = queryExecutor.GetIDBuffer();
                                        var e2idbuffer = queryExecutor.GetIDBuffer();
                                        var e3idbuffer = queryExecutor.GetIDBuffer();
                                        try
                                        {


                                            // Entity 3 is gathered up front with the other two,
                                            // although only the second join step uses it.
                                            var countEntity1 = QueryExecutor.GatherEntity(e1idbuffer, e1idx, tables1id, e1iter);
                                            var countEntity2 = QueryExecutor.GatherEntity(e2idbuffer, e2idx, tables2id, e2iter);
                                            var countEntity3 = QueryExecutor.GatherEntity(e3idbuffer, e3idx, tables3id, e3iter);

                                            // Any non-zero total lets the join stage run, but f is
                                            // reached only when both join steps find matches.
                                            if (countEntity1 + countEntity2 + countEntity3 > 0)
                                            {
                                                // One set of join buffers serves both steps. Each
                                                // step's results are read before the next step
                                                // overwrites them.
                                                var e2id = queryExecutor.GetIDBuffer();
                                                var e2_e1_e = queryExecutor.GetIdxBuffer();
                                                var e2_e2_e = queryExecutor.GetIdxBuffer();


                                                var e2firstIdx = queryExecutor.GetJoinIdxBuffer();
                                                var e2allIdx = queryExecutor.GetJoinIdxBuffer();
                                                try
                                                {
                                                    for (int i = 0; i < countEntity1; i++)
                                                    {
                                                        e2firstIdx[i, 0] = i;
                                                    }



                                                    // Step one is identical to the two-entity query and
                                                    // links entity-1 slots to entity-2 slots.
                                                    queryExecutor.FillReferences(e2id, countEntity1, e2firstIdx, e2allIdx, 0, table2.data, e1idx[1], e2c.parent.key, 1);

                                                    var countE2 = QueryExecutor.Join(e2id, countEntity1, e2idbuffer, countEntity2, e2_e1_e, e2_e2_e);

                                                    // Rewrites e2firstIdx so that row i holds the i-th
                                                    // pair: column 0 is the entity-1 slot and column 1
                                                    // is the entity-2 slot. It must be a buffer separate
                                                    // from e2allIdx, because this loop reads e2allIdx
                                                    // while writing, and it must finish before the
                                                    // second Join reuses e2_e1_e and e2_e2_e.
                                                    for (int i = 0; i < countE2; i++)
                                                    {
                                                        var e2 = e2_e1_e[i];
                                                        var firstIdx = e2allIdx[e2, 0];
                                                        var e2_e2_idx = e2_e2_e[i];
                                                        // If step one matched entity-1 slot 0 with entity-2
                                                        // slot 4, and slot 2 with slot 1, the rows become
                                                        // [0, 4] and [2, 1].
                                                        e2firstIdx[i, 0] = firstIdx;
                                                        e2firstIdx[i, 1] = e2_e2_idx;
                                                    }
                                                    // Step two takes reference values from E2C1 rows,
                                                    // located through the entity-2 slots in column 1,
                                                    // using the entity-3 join's key. The loop below
                                                    // reads two slot columns from each e2allIdx row, one
                                                    // for entity 1 and one for entity 2.
                                                    queryExecutor.FillReferences(e2id, countE2, e2firstIdx, e2allIdx, 1, table1_1.data, e2idx[0], e3c.parent.key, 2);

                                                    // Matches the first countE2 entries of e2id against
                                                    // entity 3's gathered ids, reusing e2_e1_e and
                                                    // e2_e2_e for the output.
                                                    var countE2I = QueryExecutor.Join(e2id, countE2, e3idbuffer, countEntity3, e2_e1_e, e2_e2_e);

                                                    // Each final match carries both earlier slots
                                                    // through e2allIdx row e2. If that row holds [2, 1],
                                                    // the call uses entity-1 slot 2 and entity-2 slot 1,
                                                    // plus entity-3 slot e2_e2_e[i].
                                                    for (int i = 0; i < countE2I; i++)
                                                    {
                                                        var e2 = e2_e1_e[i];
                                                        var firstIdx = e2allIdx[e2, 0];
                                                        var e2_e2_idx = e2allIdx[e2, 1];
                                                        var e3_idx = e2_e2_e[i];
                                                        // All component arguments are refs into the three
                                                        // tables' data arrays, indexed through each entity's
                                                        // index lists.
                                                        f(gs, e1idbuffer[firstIdx], ref table1.data[e1idx[0][firstIdx]], ref table2.data[e1idx[1][firstIdx]], e2idbuffer[e2_e2_idx], ref table1_1.data[e2idx[0][e2_e2_idx]], e3idbuffer[e3_idx], ref table1_2.data[e3idx[0][e3_idx]]);
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException) { throw; }
                                                catch (Exception e)
                                                {
                                                    // Reported once and then wrapped, as in the other
                                                    // Exec methods.
                                                    queryExecutor.HandleException(e);
                                                    throw new QueryExecutor.HandledException(e);
                                                }
                                                finally
                                                {
                                                    // The shared join buffers are released once, after
                                                    // both steps.
                                                    queryExecutor.ReleaseJoinIdxBuffer(e2allIdx);
                                                    queryExecutor.ReleaseJoinIdxBuffer(e2firstIdx);
                                                    queryExecutor.ReleaseIdxBuffer(e2_e2_e);
                                                    queryExecutor.ReleaseIdxBuffer(e2_e1_e);
                                                    queryExecutor.ReleaseIDBuffer(e2id);
                                                }
                                            }
                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception e)
                                        {
                                            // Covers the gathers and the renting of the join
                                            // buffers, which lie outside the inner try.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally
                                        {
                                            // Releases every buffer rented at the top of Exec,
                                            // with list counts 1, 1 and 2 matching the rental
                                            // sizes.
                                            queryExecutor.ReleaseIDBuffer(e3idbuffer);
                                            queryExecutor.ReleaseIDBuffer(e2idbuffer);
                                            queryExecutor.ReleaseIDBuffer(e1idbuffer);
                                            queryExecutor.ReleaseIdxBufferList(e3idx, 1);
                                            queryExecutor.ReleaseIdxBufferList(e2idx, 1);
                                            queryExecutor.ReleaseIdxBufferList(e1idx, 2);
                                        }
                                    }

                                    /// <summary>
                                    /// Callback carrying the ids and component refs of all three
                                    /// entities in a match.
                                    /// </summary>
                                    public delegate void Processor<GS>(
                                        GS gs,
    ulong e1id,
    ref E1C1 e1c1,
    ref E1C2 e1c2,
    ulong e2id,
    ref E2C1 e2c1,
    ulong e3id,
    ref E3C1 e3c1
);
                                }
                            }
                        }
                    }
                }

                public partial class Entity2JoinTo1By1<TS2>
                    where TS2 : new()
                {
                    /// <summary>
                    /// Entity-1 stage that this join extends; its entity-2 stages read filter1 and
                    /// the table selectors from it.
                    /// </summary>
                    public E1Components2fc<E1C1, E1C2> e1c;
                    /// <summary>
                    /// Selector for an E1C1 table and a key on E1C1 rows, stored as given.
                    /// </summary>
                    public Func<TS1, Table<E1C1>> joinTable;
                    public Func<E1C1, ulong> key;

                    public Entity2JoinTo1By1(E1Components2fc<E1C1, E1C2> e1c, Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key)
                    {
                        this.e1c = e1c;
                        this.joinTable = joinTable;
                        this.key = key;
                    }

                    /// <summary>
                    /// Entity-2 stage with one table under this join.
                    /// </summary>
                    public E2Components1c<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1)
                        where E2C1 : IComponent, new()
                    {
                        return new E2Components1c<E2C1>(this, table1);
                    }

                    /// <summary>
                    /// Entity-2 stage with three tables; it reaches the same join and entity-1
                    /// context through this object.
                    /// </summary>
                    public E2Components3ccc<E2C1, E2C2, E2C3> Components<E2C1, E2C2, E2C3>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3)
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new()
                        where E2C3 : IComponent, new()
                    {
                        return new E2Components3ccc<E2C1, E2C2, E2C3>(this, table1, table2, table3);
                    }

                    public partial class E2Components1c<E2C1>
                        where E2C1 : IComponent, new()
                    {
                        public Entity2JoinTo1By1<TS2> parent;
                        public Func<TS2, Table<E2C1>> table1;

                        public E2Components1c(Entity2JoinTo1By1<TS2> parent, Func<TS2, Table<E2C1>> table1)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                        }

                        public Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// Chains a third entity that also joins back to entity 1, through an E1C1
                        /// table selector and a key.
                        /// </summary>
                        public Entity3JoinTo1By1<TS3> JoinTo1<TS3>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key)
                            where TS3 : new()
                        {
                            return new Entity3JoinTo1By1<TS3>(this, joinTable, key);
                        }

                        public partial class Prepared
                        {
                            /// <summary>
                            /// Enumerator layout for this shape: two entity-1 tables, the first of
                            /// them filtered, and one entity-2 table.
                            /// </summary>
                            public QueryExecutor queryExecutor;
                            public E2Components1c<E2C1> e2c;
                            IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            FilteredIndexEnumerator<E1C1> e1c1iter;
                            IndexEnumerator<E1C2> e1c2iter;
                            IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            IndexEnumerator<E2C1> e2c1iter;


                            /// <summary>
                            /// Wires the slots in table order, as the other Prepared constructors
                            /// do.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, E2Components1c<E2C1> e2c)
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

                                // Entity 2 has a single table here, so its arrays have length 1.
                                e2iter = new IEnumerator<int>[1];
                                tables2id = new ulong[1][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;

                            }
                        }
                    }
                }
            }
        }
    }
}
