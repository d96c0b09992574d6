/*
 * Builds typed join queries over component tables as a chain of nested generic classes: each step
 * keeps its parent plus functions that pick a Table from a state object, and Prepare turns the
 * last step into a Prepared object bound to a QueryExecutor. Prepared.Exec picks each entity's
 * table from the state arguments and resets an index enumerator over it. It then gathers entity
 * IDs and data row indices into rented buffers and joins the gathered lists one level at a time
 * with QueryExecutor.Join. Each matched tuple goes to the Processor callback with entity IDs and
 * ref access to the component rows. Every rented buffer is released in a finally block, and an
 * exception that is not already a HandledException is reported once to the executor and rethrown
 * wrapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ES
{
    public partial class Query
    {
        public partial class Entity1JoinTo0By0<TS1>
            where TS1 : new()
        {
            public partial class E1Components1c<E1C1> where E1C1 : IComponent, new()
            {
                public partial class Entity2JoinTo1ByID<TS2>
                    where TS2 : new()
                {
                    public partial class E2Components1t<E2C1> where E2C1 : IComponent, new()
                    {
                        public partial class Prepared
                        {
                            /// <summary>
                            /// Joins entity 1 to entity 2 and calls f once per matched pair. It
                            /// differs from the untimed Exec of E2Components1c.Prepared only in
                            /// passing time to the entity-2 enumerator's Reset. The fields it
                            /// writes (tables1id, the enumerators) are overwritten on each call, so
                            /// one Prepared instance holds the state of one running Exec at a time.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, int time, Processor<GS> f)
                            {
                                // The table is chosen from ts1 on every call by walking up the
                                // builder chain to entity 1's selector, so one Prepared can run
                                // against different state objects.
                                var table1 = e2c.parent.e1c.table1(ts1);
                                // GatherEntity reads the ID arrays through tables1id, so the slot
                                // must point at this call's table before gathering.
                                tables1id[0] = table1.ids;
                                e1c1iter.Reset(table1);
                                // An empty table means no pair can match. Returning here, before
                                // any buffer is rented, means nothing has to be released. MoveNext
                                // also leaves the enumerator on its first element before
                                // GatherEntity receives it.
                                if (!e1c1iter.MoveNext())
                                    return;
                                var table2 = e2c.table1(ts2);
                                tables2id[0] = table2.ids;
                                // time goes only to the entity-2 enumerator; entity 1 is reset
                                // without it.
                                e2c1iter.Reset(table2, time);
                                if (!e2c1iter.MoveNext())
                                    return;

                                // Each list holds one index array because each entity has a single
                                // component table. The four buffers are rented before the try, and
                                // its finally returns them.
                                var listBuffer1 = queryExecutor.GetIdxBufferList(1);
                                var listBuffer2 = queryExecutor.GetIdxBufferList(1);
                                var refIds1 = queryExecutor.GetIDBuffer();
                                var refIds2 = queryExecutor.GetIDBuffer();

                                // Buffers rented above are returned in the finally below even when
                                // gathering, joining or the callback throws.
                                try
                                {
                                    // After this, refIds1[k] is the ID of gathered entity k and
                                    // listBuffer1[0][k] its row in table1.data, which is how the
                                    // callback below reaches the component.
                                    int iterCount1 = ES.QueryExecutor.GatherEntity(refIds1, listBuffer1, tables1id, e1iter);
                                    int iterCount2 = ES.QueryExecutor.GatherEntity(refIds2, listBuffer2, tables2id, e2iter);

                                    // The join buffers are rented only when at least one side
                                    // gathered something; with both counts zero the method skips
                                    // straight to the outer finally.
                                    if (iterCount1 + iterCount2 > 0)
                                    {
                                        // Five more buffers: joinedId0 holds the left-side join
                                        // keys, joinedIdx1 and joinedIdx2 receive Join's matched
                                        // positions, and the two 2-D buffers hold, per join row,
                                        // the gathered index of each entity already joined.
                                        var joinedId0 = queryExecutor.GetIDBuffer();
                                        var joinedIdx1 = queryExecutor.GetIdxBuffer();
                                        var joinedIdx2 = queryExecutor.GetIdxBuffer();
                                        var joinedIdRefs0 = queryExecutor.GetJoinIdxBuffer();
                                        var joinedIdRefs1 = queryExecutor.GetJoinIdxBuffer();
                                        // A HandledException is rethrown untouched, and any other
                                        // exception is reported to queryExecutor first and then
                                        // wrapped. The outer catch therefore sees a
                                        // HandledException and does not report it a second time.
                                        try
                                        {
                                            // Seeds one row per gathered entity-1 item, with
                                            // column 0 set to its own gathered index (row 2 holds
                                            // 2), as the starting input for FillIDReferences.
                                            for (int i = 0; i < iterCount1; ++i)
                                            {
                                                joinedIdRefs0[i, 0] = i;
                                            }

                                            // Column 0 of each row, read with table1.ids and the
                                            // row indices in listBuffer1[0], supplies the key; the
                                            // final 1 matches the one column filled per row. The
                                            // loop below reads joinedIdRefs1 by the row index Join
                                            // reports, so this call must leave joinedIdRefs1
                                            // aligned with joinedId0.
                                            queryExecutor.FillIDReferences(joinedId0, iterCount1, joinedIdRefs0, joinedIdRefs1, 0, table1.ids, listBuffer1[0], 1);
                                            // Matches the keys in joinedId0 against the gathered
                                            // entity-2 IDs in refIds2. For the k-th match,
                                            // joinedIdx1[k] is the row in joinedId0 and
                                            // joinedIdx2[k] the gathered entity-2 index.
                                            var joinedCount = QueryExecutor.Join(joinedId0, iterCount1, refIds2, iterCount2, joinedIdx1,
                                                                                joinedIdx2);
                                            // Example: with joinedCount 2, joinedIdx1 = [0, 2] and
                                            // joinedIdx2 = [1, 0], the first call uses i10 =
                                            // joinedIdRefs1[0, 0] and i11 = 1, so refIds2[1] and
                                            // table2.data[listBuffer2[0][1]].
                                            for (int i = 0; i < joinedCount; ++i)
                                            {
                                                var i0 = joinedIdx1[i];
                                                var i10 = joinedIdRefs1[i0, 0];
                                                var i11 = joinedIdx2[i];
                                                // The components are passed by ref into table data,
                                                // so writes made by f change the stored rows
                                                // directly.
                                                f(gs, refIds1[i10],
                                                    ref table1.data[listBuffer1[0][i10]],
                                                    refIds2[i11],
                                                    ref table2.data[listBuffer2[0][i11]]);
                                            }
                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                        finally
                                        {

                                            // Join buffers go back in the reverse of their rental
                                            // order.
                                            queryExecutor.ReleaseJoinIdxBuffer(joinedIdRefs1);
                                            queryExecutor.ReleaseJoinIdxBuffer(joinedIdRefs0);
                                            queryExecutor.ReleaseIdxBuffer(joinedIdx2);
                                            queryExecutor.ReleaseIdxBuffer(joinedIdx1);
                                            queryExecutor.ReleaseIDBuffer(joinedId0);

                                        }

                                    }
                                }
                                catch (QueryExecutor.HandledException) { throw; }
                                catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                finally
                                {
                                    // The outer buffers are also returned in the reverse of their
                                    // rental order. This runs on normal exit, on the no-data path
                                    // and after an exception.
                                    queryExecutor.ReleaseIDBuffer(refIds2);
                                    queryExecutor.ReleaseIDBuffer(refIds1);
                                    queryExecutor.ReleaseIdxBufferList(listBuffer2, 1);
                                    queryExecutor.ReleaseIdxBufferList(listBuffer1, 1);
                                }

                            }

                            /// <summary>
                            /// Callback for one matched pair: entity IDs plus ref access to each
                            /// entity's component row.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1);
                        }
                    }

                    public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
                    {

                        /// <summary>
                        /// The previous builder step, through which Prepared reaches entity 1's
                        /// table selector.
                        /// </summary>
                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent;
                        /// <summary>
                        /// Selects entity 2's component table from the state object passed to Exec.
                        /// </summary>
                        public Func<TS2, Table<E2C1>> table1;

                        /// <summary>
                        /// Stores the parent step and the selector. Nothing is evaluated until Exec
                        /// calls the selector.
                        /// </summary>
                        public E2Components1c(
                            Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent,
                            Func<TS2, Table<E2C1>> table1)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                        }

                        /// <summary>
                        /// Binds this query shape to an executor and allocates the per-query
                        /// enumerators once, so repeated Exec calls reuse them.
                        /// </summary>
                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// Extends the chain with a third entity joined by ID. The returned step
                        /// keeps this instance as its e2c.
                        /// </summary>
                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3> Join<TS3>()
                            where TS3 : new()
                        {
                            return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>(this);
                        }

                        /// <summary>
                        /// Extends the chain with a third entity through the given table selector
                        /// and key function on entity 2's component. Both are stored in the new
                        /// step with this instance.
                        /// </summary>
                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3> Join<TS3>(Func<TS2, Table<E2C1>> joinTable, Func<E2C1, UInt64> key)
                            where TS3 : new()
                        {
                            return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>(this, joinTable, key);
                        }

                        /// <summary>
                        /// Like the overload above, but joinTable and key are typed on entity 1's
                        /// state and component.
                        /// </summary>
                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> JoinTo1<TS3>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, UInt64> key)
                            where TS3 : new()
                        {
                            return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>(this, joinTable, key);
                        }

                        /// <summary>
                        /// Runs the two-entity join. Its fields are allocated once here and
                        /// overwritten by each Exec.
                        /// </summary>
                        public class Prepared
                        {
                            /// <summary>
                            /// Source of every rented buffer and receiver of reported exceptions.
                            /// </summary>
                            public QueryExecutor queryExecutor;
                            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c;
                            /// <summary>
                            /// Per-entity arrays of enumerators and ID arrays, one slot each
                            /// because each entity has one component table. GatherEntity takes them
                            /// in this array form.
                            /// </summary>
                            private IEnumerator<int>[] e1iter;
                            private UInt64[][] tables1id;
                            /// <summary>
                            /// Typed handle to the same object stored in e1iter[0], kept so Exec
                            /// can call Reset with a typed table.
                            /// </summary>
                            private IndexEnumerator<E1C1> e1c1iter;
                            private IEnumerator<int>[] e2iter;
                            private UInt64[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter;

                            /// <summary>
                            /// Builds one IndexEnumerator per component table and stores it both
                            /// typed and in the enumerator array, so a Reset through the typed
                            /// field is seen by GatherEntity through the array.
                            /// </summary>
                            public Prepared(
                                QueryExecutor queryExecutor,
                                Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c)
                            {

                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var parent1 = e2c.parent.e1c;
                                e1iter = new IEnumerator<int>[1];
                                tables1id = new UInt64[1][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e2iter = new IEnumerator<int>[1];
                                tables2id = new UInt64[1][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                            }

                            /// <summary>
                            /// Same steps as the timed Exec above, without a time argument. The
                            /// fields written here are shared across calls on this instance.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                // Table choice happens per call from ts1 via the parent chain,
                                // before the enumerator is reset onto it.
                                var table1 = e2c.parent.e1c.table1(ts1);
                                tables1id[0] = table1.ids;
                                e1c1iter.Reset(table1);
                                // Returns before renting buffers when entity 1's table yields
                                // nothing.
                                if (!e1c1iter.MoveNext())
                                    return;
                                var table2 = e2c.table1(ts2);
                                tables2id[0] = table2.ids;
                                // Reset here takes only the table.
                                e2c1iter.Reset(table2);
                                // An empty entity-2 table also ends the call early, with nothing
                                // rented yet.
                                if (!e2c1iter.MoveNext())
                                    return;

                                // Both index lists have one array each, matching one component
                                // table per entity.
                                var listBuffer1 = queryExecutor.GetIdxBufferList(1);
                                var listBuffer2 = queryExecutor.GetIdxBufferList(1);
                                var refIds1 = queryExecutor.GetIDBuffer();
                                var refIds2 = queryExecutor.GetIDBuffer();

                                try
                                {
                                    // The gathered counts bound every later index into refIds1,
                                    // refIds2 and the list buffers.
                                    int iterCount1 = ES.QueryExecutor.GatherEntity(refIds1, listBuffer1, tables1id, e1iter);
                                    int iterCount2 = ES.QueryExecutor.GatherEntity(refIds2, listBuffer2, tables2id, e2iter);

                                    // Join buffers are rented only when something was gathered.
                                    if (iterCount1 + iterCount2 > 0)
                                    {
                                        var joinedId0 = queryExecutor.GetIDBuffer();
                                        var joinedIdx1 = queryExecutor.GetIdxBuffer();
                                        var joinedIdx2 = queryExecutor.GetIdxBuffer();
                                        // 2-D buffers: row r holds the gathered index of each
                                        // entity already in the join for join row r.
                                        var joinedIdRefs0 = queryExecutor.GetJoinIdxBuffer();
                                        var joinedIdRefs1 = queryExecutor.GetJoinIdxBuffer();
                                        try
                                        {
                                            for (int i = 0; i < iterCount1; ++i)
                                            {
                                                // Row i initially points at gathered entity-1 item
                                                // i.
                                                joinedIdRefs0[i, 0] = i;
                                            }

                                            // Builds the left-side key list in joinedId0 from
                                            // column 0 of each row, with one column per row, and
                                            // writes the matching rows to joinedIdRefs1.
                                            queryExecutor.FillIDReferences(joinedId0, iterCount1, joinedIdRefs0, joinedIdRefs1, 0, table1.ids, listBuffer1[0], 1);
                                            // Entity-2 items match when their gathered ID in
                                            // refIds2 equals a key in joinedId0. joinedCount is
                                            // the number of matched pairs.
                                            var joinedCount = QueryExecutor.Join(joinedId0, iterCount1, refIds2, iterCount2, joinedIdx1,
                                                                                joinedIdx2);
                                            // Maps each match back: joinedIdRefs1 gives the
                                            // entity-1 gathered index of the matched left row, and
                                            // joinedIdx2 gives the entity-2 gathered index
                                            // directly.
                                            for (int i = 0; i < joinedCount; ++i)
                                            {
                                                var i0 = joinedIdx1[i];
                                                var i10 = joinedIdRefs1[i0, 0];
                                                var i11 = joinedIdx2[i];
                                                // Gathered indices go through listBuffer1[0] and
                                                // listBuffer2[0] to reach the data rows, and IDs
                                                // come from refIds.
                                                f(gs, refIds1[i10],
                                                    ref table1.data[listBuffer1[0][i10]],
                                                    refIds2[i11],
                                                    ref table2.data[listBuffer2[0][i11]]);
                                            }
                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                        finally
                                        {

                                            // Join buffers are released in reverse of rental
                                            // order, whether or not f threw.
                                            queryExecutor.ReleaseJoinIdxBuffer(joinedIdRefs1);
                                            queryExecutor.ReleaseJoinIdxBuffer(joinedIdRefs0);
                                            queryExecutor.ReleaseIdxBuffer(joinedIdx2);
                                            queryExecutor.ReleaseIdxBuffer(joinedIdx1);
                                            queryExecutor.ReleaseIDBuffer(joinedId0);

                                        }

                                    }
                                }
                                catch (QueryExecutor.HandledException) { throw; }
                                catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                finally
                                {
                                    // The outer finally covers the gather step as well as the
                                    // join, so the first four buffers return even if GatherEntity
                                    // throws.
                                    queryExecutor.ReleaseIDBuffer(refIds2);
                                    queryExecutor.ReleaseIDBuffer(refIds1);
                                    queryExecutor.ReleaseIdxBufferList(listBuffer2, 1);
                                    queryExecutor.ReleaseIdxBufferList(listBuffer1, 1);
                                }

                            }

                            /// <summary>
                            /// Receives both entities' IDs and ref access to their component rows.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1);
                        }
                        public partial class Entity3JoinTo2ByID<TS3>
                            where TS3 : new()
                        {
                            /// <summary>
                            /// The two-entity step this third entity joins onto. Prepared walks
                            /// from here to entity 2's and entity 1's selectors.
                            /// </summary>
                            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c;

                            /// <summary>
                            /// Only stores the previous step; the component tables are chosen by
                            /// one of the Components overloads.
                            /// </summary>
                            public Entity3JoinTo2ByID(
                                        Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c)
                            {
                                this.e2c = e2c;
                            }

                            /// <summary>
                            /// Picks one component table for entity 3, giving a step that can be
                            /// prepared and executed as a three-way join.
                            /// </summary>
                            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1)
                                where E3C1 : IComponent, new()
                            {
                                return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1>(this, table1);
                            }

                            /// <summary>
                            /// Five component tables for entity 3, each passed as its own selector
                            /// on TS3.
                            /// </summary>
                            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5> Components<E3C1, E3C2, E3C3, E3C4, E3C5>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3, Func<TS3, Table<E3C4>> table4, Func<TS3, Table<E3C5>> table5)
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                                where E3C3 : IComponent, new()
                                where E3C4 : IComponent, new()
                                where E3C5 : IComponent, new()
                            {
                                return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5>(this, table1, table2, table3, table4, table5);
                            }

                            /// <summary>
                            /// Three component tables for entity 3.
                            /// </summary>
                            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components3ccc<E3C1, E3C2, E3C3> Components<E3C1, E3C2, E3C3>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3)
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                                where E3C3 : IComponent, new()
                            {
                                return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components3ccc<E3C1, E3C2, E3C3>(this, table1, table2, table3);
                            }

                            /// <summary>
                            /// Four component tables for entity 3.
                            /// </summary>
                            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4> Components<E3C1, E3C2, E3C3, E3C4>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3, Func<TS3, Table<E3C4>> table4)
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                                where E3C3 : IComponent, new()
                                where E3C4 : IComponent, new()
                            {
                                return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4>(this, table1, table2, table3, table4);
                            }
                            /// <summary>
                            /// Third-entity step with a single component table. Its Prepared runs
                            /// the full three-entity join.
                            /// </summary>
                            public class E3Components1c<E3C1>
                                where E3C1 : IComponent, new()
                            {
                                /// <summary>
                                /// Previous step; its e2c field leads to entity 2, and that step's
                                /// parent leads on to entity 1.
                                /// </summary>
                                public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3> parent;
                                /// <summary>
                                /// Selects entity 3's component table from the TS3 state given to
                                /// Exec.
                                /// </summary>
                                public Func<TS3, Table<E3C1>> table1;

                                public E3Components1c(
                                    Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3> parent,
                                    Func<TS3, Table<E3C1>> table1)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                }

                                /// <summary>
                                /// Binds this three-entity query to an executor and allocates its
                                /// enumerators once.
                                /// </summary>
                                public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1>.Prepared(queryExecutor, this);
                                }

                                /// <summary>
                                /// Holds per-entity enumerators and ID arrays for the three-entity
                                /// join, reused and overwritten on every Exec.
                                /// </summary>
                                public class Prepared
                                {
                                    public QueryExecutor queryExecutor;
                                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1> e3c;
                                    private IEnumerator<int>[] e1iter;
                                    private UInt64[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;
                                    private IEnumerator<int>[] e2iter;
                                    private UInt64[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;
                                    private IEnumerator<int>[] e3iter;
                                    private UInt64[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;

                                    /// <summary>
                                    /// Creates one single-slot enumerator array and ID array per
                                    /// entity, storing each enumerator both typed and in its array.
                                    /// </summary>
                                    public Prepared(
                                        QueryExecutor queryExecutor,
                                        Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1> e3c)
                                    {

                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        var parent2 = e3c.parent.e2c;
                                        var parent1 = parent2.parent.e1c;
                                        e1iter = new IEnumerator<int>[1];
                                        tables1id = new UInt64[1][];
                                        e1c1iter = new IndexEnumerator<E1C1>();
                                        e1iter[0] = e1c1iter;
                                        e2iter = new IEnumerator<int>[1];
                                        tables2id = new UInt64[1][];
                                        e2c1iter = new IndexEnumerator<E2C1>();
                                        e2iter[0] = e2c1iter;
                                        e3iter = new IEnumerator<int>[1];
                                        tables3id = new UInt64[1][];
                                        e3c1iter = new IndexEnumerator<E3C1>();
                                        e3iter[0] = e3c1iter;
                                    }

                                    /// <summary>
                                    /// Joins entity 1 to entity 2, then the resulting pairs to
                                    /// entity 3, and calls f once per matched triple. Any empty
                                    /// table ends the call before buffers are rented.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        // Walks back up the chain to reach entity 2's and entity
                                        // 1's table selectors.
                                        var parent2 = e3c.parent.e2c;
                                        var parent1 = parent2.parent.e1c;
                                        var table1 = parent1.table1(ts1);
                                        tables1id[0] = table1.ids;
                                        e1c1iter.Reset(table1);
                                        if (!e1c1iter.MoveNext())
                                            return;
                                        // Entity 2's table is picked from ts2 only after entity 1
                                        // proved non-empty.
                                        var table2 = parent2.table1(ts2);
                                        tables2id[0] = table2.ids;
                                        e2c1iter.Reset(table2);
                                        if (!e2c1iter.MoveNext())
                                            return;
                                        var table3 = e3c.table1(ts3);
                                        tables3id[0] = table3.ids;
                                        e3c1iter.Reset(table3);
                                        // Returns before renting if entity 3's table is empty,
                                        // since no triple can match.
                                        if (!e3c1iter.MoveNext())
                                            return;

                                        // Six outer buffers, an index list and an ID buffer per
                                        // entity, all rented before the try and returned in its
                                        // finally.
                                        var listBuffer1 = queryExecutor.GetIdxBufferList(1);
                                        var listBuffer2 = queryExecutor.GetIdxBufferList(1);
                                        var listBuffer3 = queryExecutor.GetIdxBufferList(1);
                                        var refIds1 = queryExecutor.GetIDBuffer();
                                        var refIds2 = queryExecutor.GetIDBuffer();
                                        var refIds3 = queryExecutor.GetIDBuffer();

                                        try
                                        {
                                            int iterCount1 = ES.QueryExecutor.GatherEntity(refIds1, listBuffer1, tables1id, e1iter);
                                            int iterCount2 = ES.QueryExecutor.GatherEntity(refIds2, listBuffer2, tables2id, e2iter);
                                            // Entity 3 is gathered up front even though it is used
                                            // only in the second join.
                                            int iterCount3 = ES.QueryExecutor.GatherEntity(refIds3, listBuffer3, tables3id, e3iter);

                                            // The join buffers are rented only if any entity
                                            // gathered something.
                                            if (iterCount1 + iterCount2 + iterCount3 > 0)
                                            {
                                                var joinedId0 = queryExecutor.GetIDBuffer();
                                                var joinedIdx1 = queryExecutor.GetIdxBuffer();
                                                var joinedIdx2 = queryExecutor.GetIdxBuffer();
                                                var joinedIdRefs0 = queryExecutor.GetJoinIdxBuffer();
                                                var joinedIdRefs1 = queryExecutor.GetJoinIdxBuffer();
                                                try
                                                {
                                                    // Seeds the first join: row i refers to gathered
                                                    // entity-1 item i in column 0.
                                                    for (int i = 0; i < iterCount1; ++i)
                                                    {
                                                        joinedIdRefs0[i, 0] = i;
                                                    }

                                                    // First step: keys come from column 0 via table1.ids
                                                    // and listBuffer1[0], with one column per row.
                                                    queryExecutor.FillIDReferences(joinedId0, iterCount1, joinedIdRefs0, joinedIdRefs1, 0, table1.ids, listBuffer1[0], 1);
                                                    // First join, of entity-1 keys against entity-2 IDs.
                                                    // joinedIdx1 and joinedIdx2 hold its matches until
                                                    // the loop below consumes them.
                                                    var joinedCount = QueryExecutor.Join(joinedId0, iterCount1, refIds2, iterCount2, joinedIdx1,
                                                                                        joinedIdx2);
                                                    // Rewrites joinedIdRefs0 as two-column rows, one per
                                                    // matched pair. It reads only from joinedIdRefs1, so
                                                    // overwriting joinedIdRefs0 in place is allowed.
                                                    // Example: joinedIdx1 = [1, 0] and joinedIdx2 = [3,
                                                    // 0] give row 0 = (joinedIdRefs1[1, 0], 3) and row 1
                                                    // = (joinedIdRefs1[0, 0], 0).
                                                    for (int i = 0; i < joinedCount; ++i)
                                                    {
                                                        var i20 = joinedIdx1[i];
                                                        // Carries the entity-1 gathered index of the matched
                                                        // left row into column 0.
                                                        joinedIdRefs0[i, 0] = joinedIdRefs1[i20, 0];
                                                        // Column 1 takes the entity-2 gathered index from
                                                        // the match.
                                                        joinedIdRefs0[i, 1] = joinedIdx2[i];
                                                    }
                                                    // Second step: keys now come from column 1, the
                                                    // entity-2 side, via table2.ids and listBuffer2[0].
                                                    // The 2 matches the two columns each row now holds.
                                                    queryExecutor.FillIDReferences(joinedId0, joinedCount, joinedIdRefs0, joinedIdRefs1, 1, table2.ids, listBuffer2[0], 2);
                                                    // Reuses joinedIdx1 and joinedIdx2, which is allowed
                                                    // because the first join's results were already
                                                    // copied into the rows above. Entity-3 items match
                                                    // when their ID in refIds3 equals a key.
                                                    var joinedCount2 = QueryExecutor.Join(joinedId0, joinedCount, refIds3, iterCount3, joinedIdx1,
                                                                                        joinedIdx2);
                                                    // Each match gives a row of joinedIdRefs1 carrying
                                                    // the entity-1 and entity-2 gathered indices, plus
                                                    // the entity-3 gathered index from joinedIdx2.
                                                    for (int i = 0; i < joinedCount2; ++i)
                                                    {
                                                        var i30 = joinedIdx1[i];
                                                        var i20 = joinedIdRefs1[i30, 0];
                                                        var i21 = joinedIdRefs1[i30, 1];
                                                        var i31 = joinedIdx2[i];
                                                        // All three components are passed by ref into their
                                                        // tables' data, so f can update them in place.
                                                        f(gs, refIds1[i20],
                                                            ref table1.data[listBuffer1[0][i20]],
                                                            refIds2[i21],
                                                            ref table2.data[listBuffer2[0][i21]],
                                                            refIds3[i31],
                                                            ref table3.data[listBuffer3[0][i31]]);
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException) { throw; }
                                                catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                                finally
                                                {

                                                    // Releases the join buffers in reverse rental order
                                                    // on every exit path from the join.
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinedIdRefs1);
                                                    queryExecutor.ReleaseJoinIdxBuffer(joinedIdRefs0);
                                                    queryExecutor.ReleaseIdxBuffer(joinedIdx2);
                                                    queryExecutor.ReleaseIdxBuffer(joinedIdx1);
                                                    queryExecutor.ReleaseIDBuffer(joinedId0);

                                                }

                                            }
                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                        finally
                                        {
                                            // Returns the ID buffers, then the index lists, in
                                            // reverse of rental order.
                                            queryExecutor.ReleaseIDBuffer(refIds3);
                                            queryExecutor.ReleaseIDBuffer(refIds2);
                                            queryExecutor.ReleaseIDBuffer(refIds1);
                                            queryExecutor.ReleaseIdxBufferList(listBuffer3, 1);
                                            queryExecutor.ReleaseIdxBufferList(listBuffer2, 1);
                                            queryExecutor.ReleaseIdxBufferList(listBuffer1, 1);
                                        }

                                    }

                                    /// <summary>
                                    /// Callback for one matched triple: each entity's ID and a ref
                                    /// to its component row.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1, UInt64 e3id, ref E3C1 e3c1);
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
                                /// Previous step, through which entity 1's and entity 2's selectors
                                /// are reached.
                                /// </summary>
                                public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3> parent;
                                /// <summary>
                                /// Five selectors, one per component table of entity 3; each index
                                /// lines up with the enumerator at the same position in
                                /// Prepared.e3iter.
                                /// </summary>
                                public Func<TS3, Table<E3C1>> table1;
                                public Func<TS3, Table<E3C2>> table2;
                                public Func<TS3, Table<E3C3>> table3;
                                public Func<TS3, Table<E3C4>> table4;
                                public Func<TS3, Table<E3C5>> table5;

                                /// <summary>
                                /// Stores the parent and all five selectors; none is called until
                                /// execution.
                                /// </summary>
                                public E3Components5ccccc(
                                    Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3> parent,
                                    Func<TS3, Table<E3C1>> table1,
                                    Func<TS3, Table<E3C2>> table2,
                                    Func<TS3, Table<E3C3>> table3,
                                    Func<TS3, Table<E3C4>> table4,
                                    Func<TS3, Table<E3C5>> table5)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                    this.table2 = table2;
                                    this.table3 = table3;
                                    this.table4 = table4;
                                    this.table5 = table5;
                                }

                                /// <summary>
                                /// Binds this five-component query to an executor and allocates its
                                /// enumerators once.
                                /// </summary>
                                public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5>.Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5>.Prepared(queryExecutor, this);
                                }

                                public partial class Prepared
                                {
                                    /// <summary>
                                    /// Entities 1 and 2 keep single-slot arrays while entity 3
                                    /// keeps one enumerator per component table.
                                    /// </summary>
                                    public QueryExecutor queryExecutor;
                                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5> e3c;
                                    private IEnumerator<int>[] e1iter;
                                    private UInt64[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;
                                    private IEnumerator<int>[] e2iter;
                                    private UInt64[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;
                                    /// <summary>
                                    /// Array form of entity 3's five enumerators, in the form
                                    /// GatherEntity takes.
                                    /// </summary>
                                    private IEnumerator<int>[] e3iter;
                                    private UInt64[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;
                                    /// <summary>
                                    /// Typed handles to the enumerators in e3iter slots 1 to 4,
                                    /// kept so each can be reset with its own typed table.
                                    /// </summary>
                                    private IndexEnumerator<E3C2> e3c2iter;
                                    private IndexEnumerator<E3C3> e3c3iter;
                                    private IndexEnumerator<E3C4> e3c4iter;
                                    private IndexEnumerator<E3C5> e3c5iter;

                                    /// <summary>
                                    /// Builds single-slot arrays for entities 1 and 2 and five-slot
                                    /// arrays for entity 3, storing each enumerator both typed and
                                    /// in its array slot.
                                    /// </summary>
                                    public Prepared(
                                        QueryExecutor queryExecutor,
                                        Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5> e3c)
                                    {

                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        var parent2 = e3c.parent.e2c;
                                        var parent1 = parent2.parent.e1c;
                                        e1iter = new IEnumerator<int>[1];
                                        tables1id = new UInt64[1][];
                                        e1c1iter = new IndexEnumerator<E1C1>();
                                        e1iter[0] = e1c1iter;
                                        e2iter = new IEnumerator<int>[1];
                                        tables2id = new UInt64[1][];
                                        e2c1iter = new IndexEnumerator<E2C1>();
                                        e2iter[0] = e2c1iter;
                                        // Five slots, one per component table, filled in the same
                                        // order as table1 through table5.
                                        e3iter = new IEnumerator<int>[5];
                                        tables3id = new UInt64[5][];
                                        e3c1iter = new IndexEnumerator<E3C1>();
                                        e3iter[0] = e3c1iter;
                                        e3c2iter = new IndexEnumerator<E3C2>();
                                        e3iter[1] = e3c2iter;
                                        e3c3iter = new IndexEnumerator<E3C3>();
                                        e3iter[2] = e3c3iter;
                                        e3c4iter = new IndexEnumerator<E3C4>();
                                        e3iter[3] = e3c4iter;
                                        e3c5iter = new IndexEnumerator<E3C5>();
                                        e3iter[4] = e3c5iter;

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
