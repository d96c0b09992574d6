/*
 * Runs joined entity queries over component tables and hands each matching combination to a
 * caller-supplied callback, with every component passed by reference. Builder classes hold table
 * selectors and filters. Prepare binds a builder to a QueryExecutor and creates reusable
 * enumerators and id-array slots. Exec then gathers each entity's rows with GatherEntity, joins
 * them with FillReferences or FillIDReferences plus Join, and invokes the Processor. Scratch
 * buffers borrowed from the executor are released in finally blocks. Any exception is reported
 * once through HandleException and rethrown wrapped in HandledException.
 */
using System.Collections.Generic;
using System;
using BEPUutilities;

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
                    public partial class E2Components1f<E2C1> where E2C1 : IComponent, new()
                    {
                        public partial class Entity3JoinTo1By1<TS3> where TS3 : new()
                        {
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                            {
                                public partial class Prepared
                                {
                                    /// <summary>
                                    /// Three-way join. Entity 2 and entity 3 rows are both matched
                                    /// against keys read from each entity-1 component. The callback
                                    /// runs once per surviving (entity 1, entity 2, entity 3)
                                    /// triple, receiving each id and a ref into the backing
                                    /// component arrays. Changes the callback makes therefore land
                                    /// in the tables themselves.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        // The builder chain is walked upward: e3c's parent leads
                                        // to the entity-2 builder, whose parent leads to entity 1.
                                        // Each level supplies its own table selector and join key.
                                        var e2c = e3c.parent.e2c;
                                        var c1 = e2c.parent.e1c.table1(ts1);
                                        tables1id[0] = c1.ids;
                                        e1c1iter.Reset(c1);
                                        // An empty first table means nothing can join, so Exec
                                        // returns before any buffer is borrowed and nothing needs
                                        // releasing. The successful MoveNext also leaves the
                                        // enumerator advanced once before GatherEntity receives it
                                        // through the iterator array.
                                        if (!e1c1iter.MoveNext())
                                            return;
                                        var c2 = e2c.table1(ts2);
                                        tables2id[0] = c2.ids;
                                        e2c1iter.Reset(c2);
                                        if (!e2c1iter.MoveNext())
                                            return;
                                        var c3 = e3c.table1(ts3);
                                        tables3id[0] = c3.ids;
                                        e3c1iter.Reset(c3);
                                        if (!e3c1iter.MoveNext())
                                            return;

                                        // Each list holds one index array per component table of
                                        // that entity. Here every entity has a single table, so
                                        // each list is requested and later released with a count
                                        // of 1.
                                        var indices1 = queryExecutor.GetIdxBufferList(1);
                                        var indices2 = queryExecutor.GetIdxBufferList(1);
                                        var indices3 = queryExecutor.GetIdxBufferList(1);

                                        var tables1idbuffer = queryExecutor.GetIDBuffer();
                                        var tables2idbuffer = queryExecutor.GetIDBuffer();
                                        var tables3idbuffer = queryExecutor.GetIDBuffer();

                                        try
                                        {
                                            // Each n is the number of gathered rows. For row r,
                                            // the id buffer holds the entity id, and
                                            // indicesN[0][r] is that row's position in the
                                            // component table's data array.
                                            var n1 = QueryExecutor.GatherEntity(tables1idbuffer, indices1, tables1id, e1iter);
                                            var n2 = QueryExecutor.GatherEntity(tables2idbuffer, indices2, tables2id, e2iter);
                                            var n3 = QueryExecutor.GatherEntity(tables3idbuffer, indices3, tables3id, e3iter);

                                            // This exits only when all three counts are zero; a
                                            // single empty side falls through to the joins.
                                            // Because the return sits inside the try, the outer
                                            // finally still hands the id buffers and index lists
                                            // back.
                                            if (n1 + n2 + n3 == 0)
                                                return;

                                            // allocate intermediate buffers
                                            var buffer = queryExecutor.GetIDBuffer();
                                            var index = queryExecutor.GetIdxBuffer();
                                            var index2 = queryExecutor.GetIdxBuffer();
                                            // A join-index buffer is a two-column table of row
                                            // numbers. Column 0 holds an entity-1 row, and column
                                            // 1 holds an entity-2 row once the first join has run.
                                            var joinIndices = queryExecutor.GetJoinIdxBuffer();
                                            var joinIndices2 = queryExecutor.GetJoinIdxBuffer();

                                            try
                                            {
                                                // join 1 - 2
                                                for (int i = 0; i < n1; i++)
                                                {
                                                    // Seeds an identity mapping so that joinIndices row
                                                    // i refers to gathered entity-1 row i before the
                                                    // first join.
                                                    joinIndices[i, 0] = i;
                                                }
                                                // Builds the probe keys from each entity-1 component
                                                // using the entity-2 join key, with width 1 since
                                                // only entity-1 rows are tracked yet. The final loop
                                                // reads joinIndices2 at positions Join reports in
                                                // buffer, so joinIndices2 row k must carry the row
                                                // numbers that produced buffer[k].
                                                queryExecutor.FillReferences<E1C1>(buffer, n1, joinIndices, joinIndices2, 0, c1.data, indices1[0], e2c.parent.key, 1);
                                                // Join returns the match count n4. For match i,
                                                // index[i] is a position in buffer and index2[i] is
                                                // a row of tables2idbuffer.
                                                int n4 = QueryExecutor.Join(buffer, n1, tables2idbuffer, n2, index, index2);

                                                // join 3
                                                for (int i = 0; i < n4; i++)
                                                {
                                                    // Rebuilds the row pairs for the surviving matches.
                                                    // For example, if Join reported index=[0,2] and
                                                    // index2=[1,0], the rows become (joinIndices2[0,0],
                                                    // 1) and (joinIndices2[2,0], 0): an entity-1 row
                                                    // plus the matched entity-2 row.
                                                    joinIndices[i, 0] = joinIndices2[index[i], 0];
                                                    joinIndices[i, 1] = index2[i];
                                                }
                                                // The second key is again read from the entity-1
                                                // component (c1.data, indices1[0]), now with entity
                                                // 3's join key and width 2. Each probe therefore
                                                // still carries both row numbers of its pair.
                                                queryExecutor.FillReferences<E1C1>(buffer, n4, joinIndices, joinIndices2, 0, c1.data, indices1[0], e3c.parent.key, 2);
                                                // index and index2 are overwritten here. This is
                                                // safe because the first join's results were already
                                                // copied into joinIndices above.
                                                int n5 = QueryExecutor.Join(buffer, n4, tables3idbuffer, n3, index, index2);

                                                for (int i = 0; i < n5; i++)
                                                {
                                                    // ii locates the probe in buffer; joinIndices2 at
                                                    // that position gives the entity-1 and entity-2
                                                    // rows, and index2 gives the entity-3 row.
                                                    var ii = index[i];
                                                    var ii1 = joinIndices2[ii, 0];
                                                    var ii2 = joinIndices2[ii, 1];
                                                    var idx = index2[i];
                                                    // Each id comes from the gathered id buffer. Each
                                                    // ref is resolved through the per-table index list,
                                                    // so it points into the live data array rather than
                                                    // a copy.
                                                    f(gs, tables1idbuffer[ii1], ref c1.data[indices1[0][ii1]],
                                                                             tables2idbuffer[ii2], ref c2.data[indices2[0][ii2]],
                                                                             tables3idbuffer[idx], ref c3.data[indices3[0][idx]]);
                                                }
                                            }
                                            catch (QueryExecutor.HandledException)
                                            {
                                                // A HandledException has already been reported by an
                                                // inner handler. It is rethrown unchanged so
                                                // HandleException runs once per failure even though
                                                // try blocks are nested.
                                                throw;
                                            }
                                            catch (Exception exception)
                                            {
                                                // Any other failure, including one thrown by the
                                                // callback, is reported to the executor and then
                                                // wrapped. The outer catch recognises the wrapper
                                                // and only rethrows it.
                                                queryExecutor.HandleException(exception);
                                                throw new QueryExecutor.HandledException(exception);
                                            }
                                            finally
                                            {
                                                // The intermediate buffers are returned in reverse
                                                // order of borrowing. This happens on every exit
                                                // from the join phase, including the callback
                                                // throwing.
                                                queryExecutor.ReleaseJoinIdxBuffer(joinIndices2);
                                                queryExecutor.ReleaseJoinIdxBuffer(joinIndices);
                                                queryExecutor.ReleaseIdxBuffer(index2);
                                                queryExecutor.ReleaseIdxBuffer(index);
                                                queryExecutor.ReleaseIDBuffer(buffer);
                                            }
                                        }
                                        catch (QueryExecutor.HandledException)
                                        {
                                            throw;
                                        }
                                        catch (Exception exception)
                                        {
                                            queryExecutor.HandleException(exception);
                                            throw new QueryExecutor.HandledException(exception);
                                        }
                                        finally
                                        {
                                            // The id buffers and index lists borrowed before the
                                            // outer try are returned here. Each list is released
                                            // with the same count it was requested with.
                                            queryExecutor.ReleaseIDBuffer(tables3idbuffer);
                                            queryExecutor.ReleaseIDBuffer(tables2idbuffer);
                                            queryExecutor.ReleaseIDBuffer(tables1idbuffer);
                                            queryExecutor.ReleaseIdxBufferList(indices3, 1);
                                            queryExecutor.ReleaseIdxBufferList(indices2, 1);
                                            queryExecutor.ReleaseIdxBufferList(indices1, 1);
                                        }
                                    }

                                    /// <summary>
                                    /// Callback signature: one id and one ref component per joined
                                    /// entity, in entity order. GS is caller state passed through
                                    /// untouched.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);
                                }
                            }
                        }
                    }
                }
                // entity 2 join on entityID
                public partial class Entity2JoinTo1ByID<TS2> where TS2 : new()
                {
                    /// <summary>
                    /// The entity-1 builder that this entity-2 join hangs from. Prepared reads
                    /// entity 1's table selector through it.
                    /// </summary>
                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1> e1c;
                    public Entity2JoinTo1ByID(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1> e1c) { this.e1c = e1c; }

                    /// <summary>
                    /// Each Components overload wraps this join together with the given table
                    /// selectors and filters into a builder whose class name encodes the shape. In
                    /// that name, c is an unfiltered table, f a table with a Func&lt;T,bool&gt;
                    /// filter, and t a table with a Func&lt;T,int,bool&gt; filter. The overloads
                    /// are told apart by their number of type arguments and their parameter lists.
                    /// </summary>
                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2fc<E2C1, E2C2> Components<E2C1, E2C2>(Func<TS2, Table<E2C1>> table1, Func<E2C1, bool> filter1, Func<TS2, Table<E2C2>> table2) where E2C1 : IComponent, new() where E2C2 : IComponent, new()
                    {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2fc<E2C1, E2C2>(this, table1, filter1, table2);
                    }

                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2ff<E2C1, E2C2> Components<E2C1, E2C2>(Func<TS2, Table<E2C1>> table1, Func<E2C1, bool> filter1, Func<TS2, Table<E2C2>> table2, Func<E2C2, bool> filter2) where E2C1 : IComponent, new() where E2C2 : IComponent, new()
                    {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2ff<E2C1, E2C2>(this, table1, filter1, table2, filter2);
                    }

                    /// <summary>
                    /// The only overload whose filter takes an extra int. It produces the t-shaped
                    /// builder, which uses FilteredTimeIndexEnumerator.
                    /// </summary>
                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1t<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1, Func<E2C1, int, bool> filter1) where E2C1 : IComponent, new()
                    {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1t<E2C1>(this, table1, filter1);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new()
                    {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>(this, table1);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2> Components<E2C1, E2C2>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2) where E2C1 : IComponent, new() where E2C2 : IComponent, new()
                    {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>(this, table1, table2);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> Components<E2C1, E2C2, E2C3>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new()
                    {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>(this, table1, table2, table3);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> Components<E2C1, E2C2, E2C3, E2C4, E2C5>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4, Func<TS2, Table<E2C5>> table5) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() where E2C5 : IComponent, new()
                    {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>(this, table1, table2, table3, table4, table5);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components4cccc<E2C1, E2C2, E2C3, E2C4> Components<E2C1, E2C2, E2C3, E2C4>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new()
                    {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components4cccc<E2C1, E2C2, E2C3, E2C4>(this, table1, table2, table3, table4);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components6cccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6> Components<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4, Func<TS2, Table<E2C5>> table5, Func<TS2, Table<E2C6>> table6) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() where E2C5 : IComponent, new() where E2C6 : IComponent, new()
                    {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components6cccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6>(this, table1, table2, table3, table4, table5, table6);
                    }

                    /// <summary>
                    /// Builder for entity 2 with two component tables: the first filtered, the
                    /// second unfiltered. Entity 2 is joined to entity 1 on entity id rather than
                    /// on a component key.
                    /// </summary>
                    public class E2Components2fc<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new()
                    {
                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent;
                        public Func<TS2, Table<E2C1>> table1;
                        public Func<E2C1, bool> filter1;
                        public Func<TS2, Table<E2C2>> table2;

                        public E2Components2fc(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<E2C1, bool> filter1, Func<TS2, Table<E2C2>> table2)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                            this.filter1 = filter1;
                            this.table2 = table2;
                       }

                        /// <summary>
                        /// A new Prepared is created on each call, so separate Prepared instances
                        /// do not share enumerators or id-array slots.
                        /// </summary>
                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2fc<E2C1, E2C2>.Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2fc<E2C1, E2C2>.Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// Holds per-query state reused across Exec calls. The enumerators and
                        /// id-array slots are fields and are overwritten by each Exec, so one
                        /// instance should not run two Exec calls at the same time.
                        /// </summary>
                        public class Prepared
                        {
                            public QueryExecutor queryExecutor;
                            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2fc<E2C1, E2C2> e2c;

                            /// <summary>
                            /// Parallel arrays per entity: slot k of the id array and slot k of the
                            /// enumerator array describe the same component table. GatherEntity
                            /// receives them together.
                            /// </summary>
                            IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            IndexEnumerator<E1C1> e1c1iter;
                            IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            FilteredIndexEnumerator<E2C1> e2c1iter;
                            IndexEnumerator<E2C2> e2c2iter;

                            /// <summary>
                            /// Entity 2 gets two slots. The filtered enumerator goes in slot 0 and
                            /// the plain one in slot 1, matching the order Exec fills tables2id and
                            /// reads indices2.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2fc<E2C1, E2C2> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                e1iter = new IEnumerator<int>[1];
                                tables1id = new ulong[1][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e2iter = new IEnumerator<int>[2];
                                tables2id = new ulong[2][];
                                e2c1iter = new FilteredIndexEnumerator<E2C1>(e2c.filter1);
                                e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>();
                                e2iter[1] = e2c2iter;
                            }

                            /// <summary>
                            /// Two-entity join by id: an entity-1 row pairs with an entity-2 row
                            /// when the ids match. Entity 2 only yields rows that have both
                            /// components and pass filter1 in its first table.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                var c1 = e2c.parent.e1c.table1(ts1);
                                tables1id[0] = c1.ids;
                                e1c1iter.Reset(c1);
                                if (!e1c1iter.MoveNext())
                                    return;
                                var c2 = e2c.table1(ts2);
                                tables2id[0] = c2.ids;
                                e2c1iter.Reset(c2);
                                if (!e2c1iter.MoveNext())
                                    return;
                                // Despite the name, c3 is entity 2's second component table, read
                                // from the same TS2 source as c2.
                                var c3 = e2c.table2(ts2);
                                tables2id[1] = c3.ids;
                                e2c2iter.Reset(c3);
                                if (!e2c2iter.MoveNext())
                                    return;

                                // Entity 2 needs one index array per component table, so its list
                                // is requested with 2. It must be released with the same count.
                                var indices1 = queryExecutor.GetIdxBufferList(1);
                                var indices2 = queryExecutor.GetIdxBufferList(2);

                                var tables1idbuffer = queryExecutor.GetIDBuffer();
                                var tables2idbuffer = queryExecutor.GetIDBuffer();

                                try
                                {
                                    var n1 = QueryExecutor.GatherEntity(tables1idbuffer, indices1, tables1id, e1iter);
                                    // For gathered row r, tables2idbuffer[r] is the id,
                                    // indices2[0][r] is its position in c2.data, and
                                    // indices2[1][r] is its position in c3.data.
                                    var n2 = QueryExecutor.GatherEntity(tables2idbuffer, indices2, tables2id, e2iter);

                                    // This exits only if both sides are empty. Otherwise the join
                                    // proceeds, and the finally blocks still release every buffer.
                                    if (n1 + n2 == 0)
                                        return;

                                    // allocate intermediate buffers
                                    var buffer = queryExecutor.GetIDBuffer();
                                    var index = queryExecutor.GetIdxBuffer();
                                    var index2 = queryExecutor.GetIdxBuffer();
                                    var joinIndices = queryExecutor.GetJoinIdxBuffer();
                                    var joinIndices2 = queryExecutor.GetJoinIdxBuffer();

                                    try
                                    {
                                        // Identity seed: joinIndices row i refers to entity-1 row
                                        // i.
                                        for (int i = 0; i < n1; i++)
                                            joinIndices[i, 0] = i;
                                        // Unlike FillReferences, the probe keys come from entity
                                        // 1's ids array (c1.ids), not its component data. That is
                                        // what makes this an id-to-id join.
                                        queryExecutor.FillIDReferences(buffer, n1, joinIndices, joinIndices2, 0, c1.ids, indices1[0], 1);
                                        // n3 counts id matches. Probe index[i] matched entity-2
                                        // row index2[i].
                                        int n3 = QueryExecutor.Join(buffer, n1, tables2idbuffer, n2, index, index2);
                                        for (int i = 0; i < n3; i++)
                                        {
                                            // joinIndices2 at the probe's buffer position maps it
                                            // back to the entity-1 row. index2 gives the entity-2
                                            // row directly.
                                            var ii = index[i];
                                            var idx1 = joinIndices2[ii, 0];
                                            var idx2 = index2[i];
                                            // Both entity-2 refs use the same gathered row idx2,
                                            // through its two index arrays, so they belong to the
                                            // same entity.
                                            f(gs, tables1idbuffer[idx1], ref c1.data[indices1[0][idx1]],
                                                                        tables2idbuffer[idx2], ref c2.data[indices2[0][idx2]],
                                                                                               ref c3.data[indices2[1][idx2]]);
                                        }
                                    }
                                    catch (QueryExecutor.HandledException)
                                    {
                                        throw;
                                    }
                                    catch (Exception exception)
                                    {
                                        queryExecutor.HandleException(exception);
                                        throw new QueryExecutor.HandledException(exception);
                                    }
                                    finally
                                    {
                                        queryExecutor.ReleaseJoinIdxBuffer(joinIndices2);
                                        queryExecutor.ReleaseJoinIdxBuffer(joinIndices);
                                        queryExecutor.ReleaseIdxBuffer(index2);
                                        queryExecutor.ReleaseIdxBuffer(index);
                                        queryExecutor.ReleaseIDBuffer(buffer);
                                    }
                                }
                                catch (QueryExecutor.HandledException)
                                {
                                    throw;
                                }
                                catch (Exception exception)
                                {
                                    queryExecutor.HandleException(exception);
                                    throw new QueryExecutor.HandledException(exception);
                                }
                                finally
                                {
                                    queryExecutor.ReleaseIDBuffer(tables2idbuffer);
                                    queryExecutor.ReleaseIDBuffer(tables1idbuffer);
                                    // The counts passed here must equal the ones used in
                                    // GetIdxBufferList above (2 and 1).
                                    queryExecutor.ReleaseIdxBufferList(indices2, 2);
                                    queryExecutor.ReleaseIdxBufferList(indices1, 1);
                                }
                            }
                            /// <summary>
                            /// The two entity-2 components share the single entity-2 id e2id.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);
                        }
                    }
                    /// <summary>
                    /// Same as the 2fc builder except that the second entity-2 table also has a
                    /// filter.
                    /// </summary>
                    public class E2Components2ff<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new()
                    {
                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent;
                        public Func<TS2, Table<E2C1>> table1;
                        public Func<E2C1, bool> filter1;
                        public Func<TS2, Table<E2C2>> table2;
                        public Func<E2C2, bool> filter2;

                        public E2Components2ff(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<E2C1, bool> filter1, Func<TS2, Table<E2C2>> table2, Func<E2C2, bool> filter2)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                            this.filter1 = filter1;
                            this.table2 = table2;
                            this.filter2 = filter2;
                       }

                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2ff<E2C1, E2C2>.Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2ff<E2C1, E2C2>.Prepared(queryExecutor, this);
                        }

                        public class Prepared
                        {
                            public QueryExecutor queryExecutor;
                            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2ff<E2C1, E2C2> e2c;

                            IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            IndexEnumerator<E1C1> e1c1iter;
                            IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            FilteredIndexEnumerator<E2C1> e2c1iter;
                            FilteredIndexEnumerator<E2C2> e2c2iter;

                            public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2ff<E2C1, E2C2> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                e1iter = new IEnumerator<int>[1];
                                tables1id = new ulong[1][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e2iter = new IEnumerator<int>[2];
                                tables2id = new ulong[2][];
                                e2c1iter = new FilteredIndexEnumerator<E2C1>(e2c.filter1);
                                e2iter[0] = e2c1iter;
                                // The second table gets a filtered enumerator too. A row is
                                // gathered only when both filters pass, and Exec is otherwise
                                // identical to the 2fc version.
                                e2c2iter = new FilteredIndexEnumerator<E2C2>(e2c.filter2);
                                e2iter[1] = e2c2iter;
                            }

                            /// <summary>
                            /// The early returns check the filtered enumerators, so a table with no
                            /// entries passing its filter stops Exec before any buffer is borrowed.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                var c1 = e2c.parent.e1c.table1(ts1);
                                tables1id[0] = c1.ids;
                                e1c1iter.Reset(c1);
                                if (!e1c1iter.MoveNext())
                                    return;
                                var c2 = e2c.table1(ts2);
                                tables2id[0] = c2.ids;
                                e2c1iter.Reset(c2);
                                if (!e2c1iter.MoveNext())
                                    return;
                                var c3 = e2c.table2(ts2);
                                tables2id[1] = c3.ids;
                                e2c2iter.Reset(c3);
                                if (!e2c2iter.MoveNext())
                                    return;

                                var indices1 = queryExecutor.GetIdxBufferList(1);
                                var indices2 = queryExecutor.GetIdxBufferList(2);

                                var tables1idbuffer = queryExecutor.GetIDBuffer();
                                var tables2idbuffer = queryExecutor.GetIDBuffer();

                                try
                                {
                                    var n1 = QueryExecutor.GatherEntity(tables1idbuffer, indices1, tables1id, e1iter);
                                    var n2 = QueryExecutor.GatherEntity(tables2idbuffer, indices2, tables2id, e2iter);

                                    if (n1 + n2 == 0)
                                        return;

                                    // allocate intermediate buffers
                                    var buffer = queryExecutor.GetIDBuffer();
                                    var index = queryExecutor.GetIdxBuffer();
                                    var index2 = queryExecutor.GetIdxBuffer();
                                    var joinIndices = queryExecutor.GetJoinIdxBuffer();
                                    var joinIndices2 = queryExecutor.GetJoinIdxBuffer();

                                    try
                                    {
                                        for (int i = 0; i < n1; i++)
                                            joinIndices[i, 0] = i;
                                        queryExecutor.FillIDReferences(buffer, n1, joinIndices, joinIndices2, 0, c1.ids, indices1[0], 1);
                                        int n3 = QueryExecutor.Join(buffer, n1, tables2idbuffer, n2, index, index2);
                                        for (int i = 0; i < n3; i++)
                                        {
                                            var ii = index[i];
                                            var idx1 = joinIndices2[ii, 0];
                                            var idx2 = index2[i];
                                            f(gs, tables1idbuffer[idx1], ref c1.data[indices1[0][idx1]],
                                                                        tables2idbuffer[idx2], ref c2.data[indices2[0][idx2]],
                                                                                               ref c3.data[indices2[1][idx2]]);
                                        }
                                    }
                                    catch (QueryExecutor.HandledException)
                                    {
                                        throw;
                                    }
                                    catch (Exception exception)
                                    {
                                        queryExecutor.HandleException(exception);
                                        throw new QueryExecutor.HandledException(exception);
                                    }
                                    finally
                                    {
                                        queryExecutor.ReleaseJoinIdxBuffer(joinIndices2);
                                        queryExecutor.ReleaseJoinIdxBuffer(joinIndices);
                                        queryExecutor.ReleaseIdxBuffer(index2);
                                        queryExecutor.ReleaseIdxBuffer(index);
                                        queryExecutor.ReleaseIDBuffer(buffer);
                                    }
                                }
                                catch (QueryExecutor.HandledException)
                                {
                                    throw;
                                }
                                catch (Exception exception)
                                {
                                    queryExecutor.HandleException(exception);
                                    throw new QueryExecutor.HandledException(exception);
                                }
                                finally
                                {
                                    queryExecutor.ReleaseIDBuffer(tables2idbuffer);
                                    queryExecutor.ReleaseIDBuffer(tables1idbuffer);
                                    queryExecutor.ReleaseIdxBufferList(indices2, 2);
                                    queryExecutor.ReleaseIdxBufferList(indices1, 1);
                                }
                            }
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);
                        }
                    }
                    public partial class E2Components1t<E2C1> where E2C1 : IComponent, new()
                    {
                        /// <summary>
                        /// The id-join this builder extends; Prepared reaches entity 1's table
                        /// selector through it.
                        /// </summary>
                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent;
                        public Func<TS2, Table<E2C1>> table1;
                        /// <summary>
                        /// This filter receives an extra int argument besides the component. It is
                        /// handed unchanged to FilteredTimeIndexEnumerator.
                        /// </summary>
                        public Func<E2C1, int, bool> filter1;

                        public E2Components1t(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<E2C1, int, bool> filter1)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                            this.filter1 = filter1;
                       }

                        /// <summary>
                        /// A new Prepared is built for each call, each holding its own enumerators.
                        /// </summary>
                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1t<E2C1>.Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1t<E2C1>.Prepared(queryExecutor, this);
                        }

                        public partial class Prepared
                        {
                            public QueryExecutor queryExecutor;
                            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1t<E2C1> e2c;

                            IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            IndexEnumerator<E1C1> e1c1iter;
                            IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            /// <summary>
                            /// The one entity-2 table is walked by an enumerator driven by the
                            /// two-argument filter.
                            /// </summary>
                            FilteredTimeIndexEnumerator<E2C1> e2c1iter;

                            /// <summary>
                            /// Sets up a single slot per entity: entity 1's plain enumerator and
                            /// entity 2's time-filtered enumerator. Each table's ids array is
                            /// assigned to its slot when Exec runs.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1t<E2C1> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                e1iter = new IEnumerator<int>[1];
                                tables1id = new ulong[1][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e2iter = new IEnumerator<int>[1];
                                tables2id = new ulong[1][];
                                e2c1iter = new FilteredTimeIndexEnumerator<E2C1>(e2c.filter1);
                                e2iter[0] = e2c1iter;
                            }
                        }
                    }
                }
            }
        }
    }
}
