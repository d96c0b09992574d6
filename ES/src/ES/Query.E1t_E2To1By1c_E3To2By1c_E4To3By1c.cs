/*
 * Runs prepared entity queries that gather the rows of each entity's component tables and pass
 * them to a caller-supplied delegate, either for one entity with two components or for chains of
 * entities linked by a key read from a component. Builder objects (constructors, Components, Join
 * and Prepare) record table selectors and key functions in parent-linked objects; Prepared
 * instances follow those links back to the first entity when executing. Each Exec resolves tables
 * from the state arguments and returns early if any table iterator is empty. It then gathers ids
 * and row positions per entity into buffers rented from a QueryExecutor, chains key-based joins
 * across entity levels, and invokes the delegate once per resulting combination with refs into the
 * table data. Every rented buffer is returned in finally blocks. Exceptions raised while
 * gathering, joining or calling back are reported to the executor once and rethrown wrapped in
 * HandledException.
 */
using System;
using System.Collections.Generic;

namespace ES
{
    public partial class Query
    {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
        {
            // ---- implementation -------------------------------------------------  

            public partial class E1Components1t<E1C1> where E1C1 : IComponent, new()
            {
                public partial class Entity2JoinTo1By1<TS2> where TS2 : new()
                {
                    public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
                    {
                        public partial class Entity3JoinTo2By1<TS3> where TS3 : new()
                        {
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                            {
                                public partial class Entity4JoinTo3By1<TS4> where TS4 : new()
                                {
                                    public partial class E4Components1c<E4C1> where E4C1 : IComponent, new()
                                    {
                                        public partial class Prepared
                                        {
                                            /// <summary>
                                            /// Joins entity 1 to 2, 2 to 3 and 3 to 4, each through
                                            /// the key function stored on the next level's join
                                            /// object, and calls f once per matching quadruple. ts1
                                            /// to ts4 pick each level's tables. time is passed only
                                            /// to the first entity's iterator reset. Refs handed to
                                            /// f point into the table data arrays, so writes made
                                            /// by f change the stored components.
                                            /// </summary>
                                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, int time, Processor<GS> f)
                                            {
                                                // This Prepared holds only the last level; the
                                                // earlier levels are reached through the parent
                                                // links recorded by the builder.
                                                var e3c = e4c.parent.e3c;
                                                var e2c = e3c.parent.e2c;
                                                var e1c = e2c.parent.e1c;

                                                Table<E1C1> table1;
                                                // tables1id slot 0 receives this call's id array.
                                                // These arrays and the iterators are instance fields
                                                // overwritten on every Exec, so all calls on one
                                                // Prepared share them.
                                                table1 = e1c.table1(ts1);
                                                tables1id[0] = table1.ids;

                                                // If the reset iterator yields nothing, no
                                                // combination can exist, and Exec returns before any
                                                // buffer is rented.
                                                e1c1iter.Reset(table1, time);
                                                if (!e1c1iter.MoveNext()) { return; }

                                                Table<E2C1> table2;
                                                table2 = e2c.table1(ts2);
                                                tables2id[0] = table2.ids;

                                                // Later levels reset without a time value. An empty
                                                // level here also ends the call before renting, so
                                                // these returns need no release.
                                                e2c1iter.Reset(table2);
                                                if (!e2c1iter.MoveNext()) { return; }

                                                Table<E3C1> table3;
                                                table3 = e3c.table1(ts3);
                                                tables3id[0] = table3.ids;

                                                e3c1iter.Reset(table3);
                                                if (!e3c1iter.MoveNext()) { return; }

                                                Table<E4C1> table4;
                                                table4 = e4c.table1(ts4);
                                                tables4id[0] = table4.ids;

                                                e4c1iter.Reset(table4);
                                                if (!e4c1iter.MoveNext()) { return; }

                                                // One index list per component table of each entity
                                                // (one each here) and one id buffer per entity. All
                                                // eight are released in the outer finally, in
                                                // reverse order of renting.
                                                var e1idx = queryExecutor.GetIdxBufferList(1);
                                                var e2idx = queryExecutor.GetIdxBufferList(1);
                                                var e3idx = queryExecutor.GetIdxBufferList(1);
                                                var e4idx = queryExecutor.GetIdxBufferList(1);
                                                var e1id = queryExecutor.GetIDBuffer();
                                                var e2id = queryExecutor.GetIDBuffer();
                                                var e3id = queryExecutor.GetIDBuffer();
                                                var e4id = queryExecutor.GetIDBuffer();
                                                // Covers gathering and joining; the matching finally
                                                // releases the id and index buffers whether this
                                                // block completes or throws.
                                                try
                                                {
                                                    // GatherEntity fills e1id with entity ids and
                                                    // e1idx[0] with matching row positions in table1,
                                                    // and returns how many it gathered. Position i in
                                                    // both buffers describes the same entity, which the
                                                    // callback indexing below relies on.
                                                    var cnt1 = QueryExecutor.GatherEntity(e1id, e1idx, tables1id, e1iter);
                                                    var cnt2 = QueryExecutor.GatherEntity(e2id, e2idx, tables2id, e2iter);
                                                    var cnt3 = QueryExecutor.GatherEntity(e3id, e3idx, tables3id, e3iter);
                                                    var cnt4 = QueryExecutor.GatherEntity(e4id, e4idx, tables4id, e4iter);
                                                    // The five join buffers are rented only when at
                                                    // least one level gathered something.
                                                    if (cnt1 + cnt2 + cnt3 + cnt4 > 0)
                                                    {
                                                        var tmpID = queryExecutor.GetIDBuffer();
                                                        var joinOutL = queryExecutor.GetIdxBuffer();
                                                        var joinOutR = queryExecutor.GetIdxBuffer();
                                                        var joinL = queryExecutor.GetJoinIdxBuffer();
                                                        var joinR = queryExecutor.GetJoinIdxBuffer();
                                                        // This try exists so the join buffers go back to the
                                                        // executor, in reverse order of renting, even when f
                                                        // throws.
                                                        try
                                                        {
                                                            // HandledException is rethrown unchanged, so an
                                                            // exception already reported is not reported again
                                                            // by the outer catch. Any other exception goes to
                                                            // HandleException once and is then wrapped.
                                                            try
                                                            {
                                                                int joinedCount1, joinedCount2, joinedCount3;
                                                                // Each join tuple starts as one column holding the
                                                                // entity-1 gathered position i.
                                                                for (int i = 0; i < cnt1; ++i) { joinL[i, 0] = i; }
                                                                // Pairs tuple column 0 with table1.data through
                                                                // e1idx[0] and the key function stored on the
                                                                // level-2 join object; the last argument is the
                                                                // tuple width carried so far. Afterwards, tmpID row
                                                                // r and joinR row r describe the same left tuple,
                                                                // which the loops below rely on when they read
                                                                // joinR[outL, k].
                                                                queryExecutor.FillReferences(tmpID, cnt1, joinL, joinR, 0, table1.data, e1idx[0], e2c.parent.key, 1);
                                                                // Matches tmpID keys against entity-2 ids and
                                                                // returns the match count. For match i, joinOutL[i]
                                                                // is the left row in tmpID and joinR, and
                                                                // joinOutR[i] is the gathered entity-2 position.
                                                                joinedCount1 = QueryExecutor.Join(tmpID, cnt1, e2id, cnt2, joinOutL, joinOutR);
                                                                // Rebuilds joinL as two-column tuples of (entity-1
                                                                // position, entity-2 position). With joinOutL = [0,
                                                                // 2] and joinOutR = [1, 0], tuple 0 becomes
                                                                // (joinR[0,0], 1) and tuple 1 becomes (joinR[2,0],
                                                                // 0).
                                                                for (int i = 0; i < joinedCount1; ++i)
                                                                {
                                                                    var outL = joinOutL[i];
                                                                    joinL[i, 0] = joinR[outL, 0];
                                                                    joinL[i, 1] = joinOutR[i];
                                                                }
                                                                // The second step reads keys from entity 2's
                                                                // component: tuple column 1 selects the row through
                                                                // e2idx[0], the level-3 key function is applied, and
                                                                // two columns are carried into joinR.
                                                                queryExecutor.FillReferences(tmpID, joinedCount1, joinL, joinR, 1, table2.data, e2idx[0], e3c.parent.key, 2);
                                                                joinedCount2 = QueryExecutor.Join(tmpID, joinedCount1, e3id, cnt3, joinOutL, joinOutR);
                                                                // Widens the tuples to three columns, copying the
                                                                // first two from joinR and appending the matched
                                                                // entity-3 position.
                                                                for (int i = 0; i < joinedCount2; ++i)
                                                                {
                                                                    var outL = joinOutL[i];
                                                                    joinL[i, 0] = joinR[outL, 0];
                                                                    joinL[i, 1] = joinR[outL, 1];
                                                                    joinL[i, 2] = joinOutR[i];
                                                                }
                                                                // The third step keys on entity 3's component
                                                                // through column 2 and the level-4 key function,
                                                                // carrying three columns.
                                                                queryExecutor.FillReferences(tmpID, joinedCount2, joinL, joinR, 2, table3.data, e3idx[0], e4c.parent.key, 3);
                                                                joinedCount3 = QueryExecutor.Join(tmpID, joinedCount2, e4id, cnt4, joinOutL, joinOutR);
                                                                // Final matches are not written back into joinL;
                                                                // each one is dispatched to f directly.
                                                                for (int i = 0; i < joinedCount3; ++i)
                                                                {
                                                                    var outL = joinOutL[i];
                                                                    var joinIndex1 = joinR[outL, 0];
                                                                    var joinIndex2 = joinR[outL, 1];
                                                                    var joinIndex3 = joinR[outL, 2];
                                                                    var outR = joinOutR[i];
                                                                    // Ids come from the per-entity id buffers, and each
                                                                    // component is passed by ref at table row
                                                                    // e_idx[0][position] for that entity's gathered
                                                                    // position.
                                                                    f(gs, e1id[joinIndex1], ref table1.data[e1idx[0][joinIndex1]], e2id[joinIndex2], ref table2.data[e2idx[0][joinIndex2]], e3id[joinIndex3], ref table3.data[e3idx[0][joinIndex3]], e4id[outR], ref table4.data[e4idx[0][outR]]);
                                                                }
                                                            }
                                                            catch (QueryExecutor.HandledException) { throw; }
                                                            catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                                                        }
                                                        finally { queryExecutor.ReleaseJoinIdxBuffer(joinR); queryExecutor.ReleaseJoinIdxBuffer(joinL); queryExecutor.ReleaseIdxBuffer(joinOutR); queryExecutor.ReleaseIdxBuffer(joinOutL); queryExecutor.ReleaseIDBuffer(tmpID); }
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException) { throw; }
                                                catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                                                finally { queryExecutor.ReleaseIDBuffer(e4id); queryExecutor.ReleaseIDBuffer(e3id); queryExecutor.ReleaseIDBuffer(e2id); queryExecutor.ReleaseIDBuffer(e1id); queryExecutor.ReleaseIdxBufferList(e4idx, 1); queryExecutor.ReleaseIdxBufferList(e3idx, 1); queryExecutor.ReleaseIdxBufferList(e2idx, 1); queryExecutor.ReleaseIdxBufferList(e1idx, 1); }
                                            }

                                            /// <summary>
                                            /// Callback for one joined quadruple: each entity's id
                                            /// followed by a ref to its component.
                                            /// </summary>
                                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            public partial class E1Components2cc<E1C1, E1C2> where E1C1 : IComponent, new() where E1C2 : IComponent, new()
            {
                /// <summary>
                /// Executes a query over one entity that must appear in both component tables; no
                /// join takes place.
                /// </summary>
                public class Prepared
                {
                    /// <summary>
                    /// Executor that rents and takes back every buffer used by Exec and receives
                    /// reported exceptions.
                    /// </summary>
                    public QueryExecutor queryExecutor;
                    public E1Components2cc<E1C1, E1C2> e1c;

                    /// <summary>
                    /// Iterators and id arrays are indexed by component slot: slot 0 for E1C1 and
                    /// slot 1 for E1C2.
                    /// </summary>
                    System.Collections.Generic.IEnumerator<int>[] e1iter;
                    ulong[][] tables1id;
                    IndexEnumerator<E1C1> e1c1iter;
                    IndexEnumerator<E1C2> e1c2iter;

                    /// <summary>
                    /// Allocates each iterator once and stores it both in its own field and in the
                    /// entity's array. Exec can then reset it through the field and gather through
                    /// the array.
                    /// </summary>
                    public Prepared(QueryExecutor queryExecutor, E1Components2cc<E1C1, E1C2> e1c)
                    {
                        this.queryExecutor = queryExecutor;
                        this.e1c = e1c;
                        e1iter = new System.Collections.Generic.IEnumerator<int>[2];
                        tables1id = new ulong[2][];
                        e1c1iter = new IndexEnumerator<E1C1>();
                        e1iter[0] = e1c1iter;
                        e1c2iter = new IndexEnumerator<E1C2>();
                        e1iter[1] = e1c2iter;
                    }
                    
                    /// <summary>
                    /// Calls f once per gathered entity, with refs to both of its components.
                    /// </summary>
                    public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f)
                    {
                        Table<E1C1> table1;
                        table1 = e1c.table1(ts1);
                        tables1id[0] = table1.ids;

                        // Unlike the four-entity query, this reset takes no time value.
                        e1c1iter.Reset(table1);
                        if (!e1c1iter.MoveNext()) { return; }

                        Table<E1C2> table2;
                        table2 = e1c.table2(ts1);
                        tables1id[1] = table2.ids;

                        e1c2iter.Reset(table2);
                        if (!e1c2iter.MoveNext()) { return; }

                        // Entity 1 has two index lists here, and they are released with the same
                        // count, 2.
                        var e1idx = queryExecutor.GetIdxBufferList(2);
                        var e1id = queryExecutor.GetIDBuffer();
                        try
                        {
                            // With two iterators, GatherEntity fills e1idx[0] and e1idx[1]. The
                            // loop reads both at the same i, so entry i of each list gives that
                            // entity's row in table1 and table2.
                            var cnt1 = QueryExecutor.GatherEntity(e1id, e1idx, tables1id, e1iter);
                            for (int i = 0; i < cnt1; ++i) { f(gs, e1id[i], ref table1.data[e1idx[0][i]], ref table2.data[e1idx[1][i]]); }
                        }
                        catch (QueryExecutor.HandledException) { throw; }
                        catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                        finally { queryExecutor.ReleaseIDBuffer(e1id); queryExecutor.ReleaseIdxBufferList(e1idx, 2); }
                    }

                    /// <summary>
                    /// Callback receiving the entity id and refs to both components.
                    /// </summary>
                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2);
                }

				/// <summary>
				/// Builder state: the parent link and the selectors that pick each component table
				/// from the state value.
				/// </summary>
				public Entity1JoinTo0By0<TS1> parent;
                public Func<TS1, Table<E1C1>> table1;
                public Func<TS1, Table<E1C2>> table2;
                public E1Components2cc(Entity1JoinTo0By0<TS1> parent, Func<TS1, Table<E1C1>> table1, Func<TS1, Table<E1C2>> table2)
                {
                    this.parent = parent;
                    this.table1 = table1;
                    this.table2 = table2;
                }

                /// <summary>
                /// The Prepared keeps a reference to this builder and calls table1 and table2 on
                /// every Exec, so it sees whatever selectors are stored at call time.
                /// </summary>
                public Prepared Prepare(QueryExecutor queryExecutor)
                {
                    return new Prepared(queryExecutor, this);
                }

                /// <summary>
                /// Starts a second entity level joined by key. key maps each E1C2 component to a
                /// ulong that is matched against the second entity's gathered ids.
                /// </summary>
                public Entity2JoinTo1By2<TS2> Join<TS2>(Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key) where TS2 : new()
                {
                    return new Entity2JoinTo1By2<TS2>(this, joinTable, key);
                }

                /// <summary>
                /// This overload takes no key function and creates a different join type.
                /// </summary>
                public Entity2JoinTo1ByID<TS2> Join<TS2>() where TS2 : new()
                {
                    return new Entity2JoinTo1ByID<TS2>(this);
                }

                public partial class Entity2JoinTo1By2<TS2> where TS2 : new()
                {
                    public E1Components2cc<E1C1, E1C2> e1c;
                    public Func<TS1, Table<E1C2>> joinTable;
                    /// <summary>
                    /// key is read by E2Components1c.Prepared, through its parent link, when it
                    /// builds the join keys.
                    /// </summary>
                    public Func<E1C2, ulong> key;
                    public Entity2JoinTo1By2(E1Components2cc<E1C1, E1C2> e1c, Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key)
                    {
                        this.e1c = e1c;
                        this.joinTable = joinTable;
                        this.key = key;
                    }

                    /// <summary>
                    /// Each Components overload fixes the second entity's component types and table
                    /// selectors, and returns a builder linked back to this join.
                    /// </summary>
                    public E2Components1c<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new()
                    {
                        return new E2Components1c<E2C1>(this, table1);
                    }

                    public E2Components2cc<E2C1, E2C2> Components<E2C1, E2C2>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2) where E2C1 : IComponent, new() where E2C2 : IComponent, new()
                    {
                        return new E2Components2cc<E2C1, E2C2>(this, table1, table2);
                    }

                    public E2Components3ccc<E2C1, E2C2, E2C3> Components<E2C1, E2C2, E2C3>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new()
                    {
                        return new E2Components3ccc<E2C1, E2C2, E2C3>(this, table1, table2, table3);
                    }

                    public E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> Components<E2C1, E2C2, E2C3, E2C4, E2C5>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4, Func<TS2, Table<E2C5>> table5) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() where E2C5 : IComponent, new()
                    {
                        return new E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>(this, table1, table2, table3, table4, table5);
                    }

                    public E2Components7ccccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6, E2C7> Components<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6, E2C7>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4, Func<TS2, Table<E2C5>> table5, Func<TS2, Table<E2C6>> table6, Func<TS2, Table<E2C7>> table7) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() where E2C5 : IComponent, new() where E2C6 : IComponent, new() where E2C7 : IComponent, new()
                    {
                        return new E2Components7ccccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6, E2C7>(this, table1, table2, table3, table4, table5, table6, table7);
                    }

                    public E2Components4cccc<E2C1, E2C2, E2C3, E2C4> Components<E2C1, E2C2, E2C3, E2C4>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new()
                    {
                        return new E2Components4cccc<E2C1, E2C2, E2C3, E2C4>(this, table1, table2, table3, table4);
                    }

                    public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
                    {
                        /// <summary>
                        /// Executes the two-entity query: entity 1 with two components, joined by
                        /// key to entity 2 with one component, with the key read from entity 1's
                        /// E1C2.
                        /// </summary>
                        public class Prepared
                        {
                            public QueryExecutor queryExecutor;
                            public E2Components1c<E2C1> e2c;

                            /// <summary>
                            /// Per-entity iterator arrays sized by component count: 2 for entity 1
                            /// and 1 for entity 2.
                            /// </summary>
                            System.Collections.Generic.IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            IndexEnumerator<E1C1> e1c1iter;
                            IndexEnumerator<E1C2> e1c2iter;
                            System.Collections.Generic.IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            IndexEnumerator<E2C1> e2c1iter;

                            public Prepared(QueryExecutor queryExecutor, E2Components1c<E2C1> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                e1iter = new System.Collections.Generic.IEnumerator<int>[2];
                                tables1id = new ulong[2][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e1c2iter = new IndexEnumerator<E1C2>();
                                e1iter[1] = e1c2iter;
                                e2iter = new System.Collections.Generic.IEnumerator<int>[1];
                                tables2id = new ulong[1][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                            }
                            
                            /// <summary>
                            /// Calls f once per (entity 1, entity 2) match found by a single join
                            /// step.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                var e1c = e2c.parent.e1c;
                                Table<E1C1> table1;
                                table1 = e1c.table1(ts1);
                                tables1id[0] = table1.ids;

                                e1c1iter.Reset(table1);
                                if (!e1c1iter.MoveNext()) { return; }

                                Table<E1C2> table2;
                                table2 = e1c.table2(ts1);
                                tables1id[1] = table2.ids;

                                e1c2iter.Reset(table2);
                                if (!e1c2iter.MoveNext()) { return; }

                                // table3 is entity 2's table; local names number the tables across
                                // the whole query, not per entity.
                                Table<E2C1> table3;
                                table3 = e2c.table1(ts2);
                                tables2id[0] = table3.ids;

                                e2c1iter.Reset(table3);
                                if (!e2c1iter.MoveNext()) { return; }

                                // Entity 1 needs two index lists, one per component table; entity
                                // 2 needs one.
                                var e1idx = queryExecutor.GetIdxBufferList(2);
                                var e2idx = queryExecutor.GetIdxBufferList(1);
                                var e1id = queryExecutor.GetIDBuffer();
                                var e2id = queryExecutor.GetIDBuffer();
                                try
                                {
                                    var cnt1 = QueryExecutor.GatherEntity(e1id, e1idx, tables1id, e1iter);
                                    var cnt2 = QueryExecutor.GatherEntity(e2id, e2idx, tables2id, e2iter);
                                    if (cnt1 + cnt2 > 0)
                                    {
                                        var tmpID = queryExecutor.GetIDBuffer();
                                        var joinOutL = queryExecutor.GetIdxBuffer();
                                        var joinOutR = queryExecutor.GetIdxBuffer();
                                        var joinL = queryExecutor.GetJoinIdxBuffer();
                                        var joinR = queryExecutor.GetJoinIdxBuffer();
                                        try
                                        {
                                            try
                                            {
                                                int joinedCount;
                                                // One-column tuples holding the entity-1 gathered
                                                // positions.
                                                for (int i = 0; i < cnt1; ++i) { joinL[i, 0] = i; }
                                                // Keys come from entity 1's E1C2 rows (table2.data
                                                // through e1idx[1]) via the stored key function,
                                                // because the join was declared on that component.
                                                queryExecutor.FillReferences(tmpID, cnt1, joinL, joinR, 0, table2.data, e1idx[1], e2c.parent.key, 1);
                                                joinedCount = QueryExecutor.Join(tmpID, cnt1, e2id, cnt2, joinOutL, joinOutR);
                                                // With a single join step, matches go straight to f:
                                                // joinR[outL, 0] recovers the entity-1 position, and
                                                // joinOutR[i] gives the entity-2 position.
                                                for (int i = 0; i < joinedCount; ++i)
                                                {
                                                    var outL = joinOutL[i];
                                                    var joinIndex = joinR[outL, 0];
                                                    var outR = joinOutR[i];
                                                    // Both entity-1 components use the same gathered
                                                    // position, each indexing its own table through its
                                                    // own index list.
                                                    f(gs, e1id[joinIndex], ref table1.data[e1idx[0][joinIndex]], ref table2.data[e1idx[1][joinIndex]], e2id[outR], ref table3.data[e2idx[0][outR]]);
                                                }
                                            }
                                            catch (QueryExecutor.HandledException) { throw; }
                                            catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                                        }
                                        finally { queryExecutor.ReleaseJoinIdxBuffer(joinR); queryExecutor.ReleaseJoinIdxBuffer(joinL); queryExecutor.ReleaseIdxBuffer(joinOutR); queryExecutor.ReleaseIdxBuffer(joinOutL); queryExecutor.ReleaseIDBuffer(tmpID); }
                                    }
                                }
                                catch (QueryExecutor.HandledException) { throw; }
                                catch (Exception ex) { queryExecutor.HandleException(ex); throw new QueryExecutor.HandledException(ex); }
                                finally { queryExecutor.ReleaseIDBuffer(e2id); queryExecutor.ReleaseIDBuffer(e1id); queryExecutor.ReleaseIdxBufferList(e2idx, 1); queryExecutor.ReleaseIdxBufferList(e1idx, 2); }
                            }

                            /// <summary>
                            /// Callback taking entity 1's id and two components, then entity 2's id
                            /// and component.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1);
                        }

                        /// <summary>
                        /// Link to the join level, whose key and e1c the Prepared reaches during
                        /// Exec.
                        /// </summary>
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
                        /// With a key, the chain continues from entity 2, reading the key from
                        /// E2C1.
                        /// </summary>
                        public Entity3JoinTo2By1<TS3> Join<TS3>(Func<TS2, Table<E2C1>> joinTable, Func<E2C1, ulong> key) where TS3 : new()
                        {
                            return new Entity3JoinTo2By1<TS3>(this, joinTable, key);
                        }

                        public Entity3JoinTo2ByID<TS3> Join<TS3>() where TS3 : new()
                        {
                            return new Entity3JoinTo2ByID<TS3>(this);
                        }

                        /// <summary>
                        /// JoinTo1 attaches the third entity back to entity 1, keyed on E1C2, while
                        /// this level remains the builder parent.
                        /// </summary>
                        public Entity3JoinTo1By2<TS3> JoinTo1<TS3>(Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key) where TS3 : new()
                        {
                            return new Entity3JoinTo1By2<TS3>(this, joinTable, key);
                        }
                        
                        public partial class Entity3JoinTo2ByID<TS3> where TS3 : new()
                        {
                            /// <summary>
                            /// Join level with no key function; it holds only the link to the
                            /// entity-2 builder.
                            /// </summary>
                            public E2Components1c<E2C1> e2c;
                            public Entity3JoinTo2ByID(E2Components1c<E2C1> e2c)
                            {
                                this.e2c = e2c;
                            }

                            /// <summary>
                            /// Components overloads with one or two component types for entity 3,
                            /// each linked back to this join level.
                            /// </summary>
                            public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new()
                            {
                                return new E3Components1c<E3C1>(this, table1);
                            }

                            public E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) where E3C1 : IComponent, new() where E3C2 : IComponent, new()
                            {
                                return new E3Components2cc<E3C1, E3C2>(this, table1, table2);
                            }

                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                            {
                                public partial class Prepared
                                {
                                    /// <summary>
                                    /// Per-entity iterator arrays and id slots for a three-entity
                                    /// query whose entities have 2, 1 and 1 components.
                                    /// </summary>
                                    public QueryExecutor queryExecutor;
                                    public E3Components1c<E3C1> e3c;

                                    System.Collections.Generic.IEnumerator<int>[] e1iter;
                                    ulong[][] tables1id;
                                    IndexEnumerator<E1C1> e1c1iter;
                                    IndexEnumerator<E1C2> e1c2iter;
                                    System.Collections.Generic.IEnumerator<int>[] e2iter;
                                    ulong[][] tables2id;
                                    IndexEnumerator<E2C1> e2c1iter;
                                    System.Collections.Generic.IEnumerator<int>[] e3iter;
                                    ulong[][] tables3id;
                                    IndexEnumerator<E3C1> e3c1iter;

                                    /// <summary>
                                    /// Each iterator is created once and registered in its entity's
                                    /// array at the slot that matches its table.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c)
                                    {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;
                                        e1iter = new System.Collections.Generic.IEnumerator<int>[2];
                                        tables1id = new ulong[2][];
                                        e1c1iter = new IndexEnumerator<E1C1>();
                                        e1iter[0] = e1c1iter;
                                        e1c2iter = new IndexEnumerator<E1C2>();
                                        e1iter[1] = e1c2iter;
                                        e2iter = new System.Collections.Generic.IEnumerator<int>[1];
                                        tables2id = new ulong[1][];
                                        e2c1iter = new IndexEnumerator<E2C1>();
                                        e2iter[0] = e2c1iter;
                                        e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                                        tables3id = new ulong[1][];
                                        e3c1iter = new IndexEnumerator<E3C1>();
                                        e3iter[0] = e3c1iter;
                                    }
                                }

                                /// <summary>
                                /// The parent is the ID-based join level, so this builder reaches
                                /// entity 2 through parent.e2c.
                                /// </summary>
                                public Entity3JoinTo2ByID<TS3> parent;
                                public Func<TS3, Table<E3C1>> table1;
                                public E3Components1c(Entity3JoinTo2ByID<TS3> parent, Func<TS3, Table<E3C1>> table1)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                }

                                /// <summary>
                                /// Binds an executor to a new Prepared for this three-entity query.
                                /// </summary>
                                public Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new Prepared(queryExecutor, this);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
