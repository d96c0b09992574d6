/*
 * Runs joined queries over an entity-component store: each query gathers entities holding all five
 * E1 component types from tables chosen by a TS1 value, gathers entities holding the E2 component
 * types from tables chosen by a TS2 value, matches them on a key, and calls a user delegate once
 * per matched pair. Query objects are built as a chain in which each level keeps a parent
 * reference, so Prepared can reach the E1 table selectors and the join key through e2c.parent.
 * Prepare binds that chain to a QueryExecutor. The executor lends pooled ID and index buffers for
 * each Exec call, and Exec returns them in finally blocks. One variant reads the key from the
 * fifth E1 component, another uses the E1 entity ID, and a third level adds an E3 entity whose key
 * comes from an E1C1 table.
 */
using System;
using System.Collections.Generic;

namespace ES {
    public partial class Query {

   // ###### Entity1JoinTo0By0

        // Specify the key component type.
        // If either component is not found for an Entity, it is not a matching entity.
        public partial class Entity1JoinTo0By0<TS1> where TS1:new() {
    // ###### E1.C 5c
    
            public partial class E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5> 
                where E1C1:IComponent,new()
                where E1C2:IComponent,new()
                where E1C3:IComponent,new()
                where E1C4:IComponent,new()
                where E1C5:IComponent,new()
            {
        // ###### JoinTo1By5
                public partial class Entity2JoinTo1By5<TS2> where TS2:new() {
        // ###### E2.C 4c
                    public partial class E2Components4cccc<E2C1, E2C2, E2C3, E2C4>
                        where E2C1:IComponent,new()
                        where E2C2:IComponent,new()
                        where E2C3:IComponent,new()
                        where E2C4:IComponent,new()
                    {
        // ###### Processor
                        public partial class Prepared {
                            /// <param name="f">e1id, e1c1, e1c2, e1c3, e1c4, e1c5, e2id, e2c1, e2c2, e2c3, e2c4</param>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4, ref E1C5 e1c5, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4);
                            /// <summary>
                            /// Runs the whole query for one pair of table sources: table selectors,
                            /// then gather, then key fill, then join, then the callback. The
                            /// callback receives refs into the component tables, so anything it
                            /// writes lands in the stored components.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
                                // The E1 table selectors sit on the E1 component set two levels up
                                // the chain, reached through the parent link of this query's E2
                                // component set.
                                var e1c = e2c.parent.e1c;
                                var table1 = e1c.table1(ts1);
                                // Each id array goes into the slot that matches its iterator's
                                // slot in e1iter, so GatherEntity can pair ids with positions
                                // table by table.
                                tables1id[0] = table1.ids;
                                e1c1iter.Reset(table1);
                                // If any table has no first element, no entity can hold all the
                                // components, so Exec returns before it rents any buffer and there
                                // is nothing to release.
                                if(!e1c1iter.MoveNext()) return;
                                var table2 = e1c.table2(ts1);
                                tables1id[1] = table2.ids;
                                e1c2iter.Reset(table2);
                                if(!e1c2iter.MoveNext()) return;
                                var table3 = e1c.table3(ts1);
                                tables1id[2] = table3.ids;
                                e1c3iter.Reset(table3);
                                if(!e1c3iter.MoveNext()) return;
                                var table4 = e1c.table4(ts1);
                                tables1id[3] = table4.ids;
                                e1c4iter.Reset(table4);
                                if(!e1c4iter.MoveNext()) return;
                                var table5 = e1c.table5(ts1);
                                tables1id[4] = table5.ids;
                                e1c5iter.Reset(table5);
                                if(!e1c5iter.MoveNext()) return;
                                // E2 tables come from the TS2 selectors on e2c, and the same
                                // empty-table check applies to each of the four.
                                var table6 = e2c.table1(ts2);
                                tables2id[0] = table6.ids;
                                e2c1iter.Reset(table6);
                                if(!e2c1iter.MoveNext()) return;
                                var table7 = e2c.table2(ts2);
                                tables2id[1] = table7.ids;
                                e2c2iter.Reset(table7);
                                if(!e2c2iter.MoveNext()) return;
                                var table8 = e2c.table3(ts2);
                                tables2id[2] = table8.ids;
                                e2c3iter.Reset(table8);
                                if(!e2c3iter.MoveNext()) return;
                                var table9 = e2c.table4(ts2);
                                tables2id[3] = table9.ids;
                                e2c4iter.Reset(table9);
                                if(!e2c4iter.MoveNext()) return;
                                // Rents pooled buffers: one index list per component type (five
                                // for E1, four for E2) and one ID buffer per entity side. The
                                // finally block below returns each of them.
                                var E1Idxs = queryExecutor.GetIdxBufferList(5);
                                var E2Idxs = queryExecutor.GetIdxBufferList(4);
                                var E1IDs = queryExecutor.GetIDBuffer();
                                var E2IDs = queryExecutor.GetIDBuffer();
                                // The outer try covers everything that uses the rented buffers, so
                                // they go back to the executor even when gathering, joining or the
                                // callback throws.
                                try {
                                    // Returns how many E1 entities appear in all five tables. For
                                    // the k-th of them it fills E1IDs[k] with the entity ID and
                                    // E1Idxs[c][k] with that entity's position in component table
                                    // c.
                                    var E1count = QueryExecutor.GatherEntity(E1IDs, E1Idxs, tables1id, e1iter);
                                    var E2count = QueryExecutor.GatherEntity(E2IDs, E2Idxs, tables2id, e2iter);
                                    // The join section, with its own rented buffers, runs only
                                    // when at least one gather returned entities.
                                    if(E1count+E2count>0) {
                                        // A second set of buffers for the join: keys derived from
                                        // E1 rows, the two sides of each match, and two 2-D index
                                        // maps.
                                        var JoinedE1IDs = queryExecutor.GetIDBuffer();
                                        var JoinToIdx = queryExecutor.GetIdxBuffer();
                                        var JoinFromIdx = queryExecutor.GetIdxBuffer();
                                        var JoinedE1Idxs = queryExecutor.GetJoinIdxBuffer();
                                        var JoinToEntityIdxs = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            // Column 0 of JoinedE1Idxs starts as the identity map,
                                            // so each E1 row k points back to gather position k
                                            // before the key fill.
                                            for(int i=0; i<E1count; i++) {
                                                JoinedE1Idxs[i,0] = i;
                                            }
        // ###### ComponentKey2
                                            queryExecutor.FillReferences<E1C5> ( JoinedE1IDs, E1count, JoinedE1Idxs, JoinToEntityIdxs, 0, table5.data, E1Idxs[4], e2c.parent.key, 1 );
                                            // The FillReferences call above takes each gathered E1
                                            // entity's E1C5 component from table5.data at
                                            // E1Idxs[4], runs it through the parent's key
                                            // function, writes the keys into JoinedE1IDs, and
                                            // records in JoinToEntityIdxs which gather position
                                            // each key came from. Join then matches those keys
                                            // against E2IDs, writing one pair per match into
                                            // JoinToIdx and JoinFromIdx, and returns how many
                                            // pairs it wrote.
                                            var joinCount = QueryExecutor.Join(JoinedE1IDs, E1count, E2IDs, E2count, JoinToIdx, JoinFromIdx);
                                            // One callback per matched pair, not per E1 entity. An
                                            // E1 entity whose key matches nothing is not passed to
                                            // the callback at all.
                                            for(int i=0; i<joinCount; i++){
                                                var JoinToIdxResult = JoinToIdx[i];
                                                // Maps the matched key row back to an E1 gather
                                                // position. Example: if pair i has JoinToIdx[i] = 2
                                                // and JoinToEntityIdxs[2,0] = 1, then the E1 side is
                                                // E1IDs[1], with components at
                                                // table1.data[E1Idxs[0][1]] and so on.
                                                var FromJoinResults = JoinToEntityIdxs[JoinToIdxResult,0];
                                                var JoinFromIdxResult = JoinFromIdx[i];
                                                // Each ref argument is an element of a table's data
                                                // array at the gathered index. E1 rows are indexed
                                                // by the gather position mapped from the key row,
                                                // and E2 rows by JoinFromIdx[i] directly.
                                                f(gs, E1IDs[FromJoinResults], ref table1.data[E1Idxs[0][FromJoinResults]], ref table2.data[E1Idxs[1][FromJoinResults]], ref table3.data[E1Idxs[2][FromJoinResults]], ref table4.data[E1Idxs[3][FromJoinResults]], ref table5.data[E1Idxs[4][FromJoinResults]], E2IDs[JoinFromIdxResult], ref table6.data[E2Idxs[0][JoinFromIdxResult]], ref table7.data[E2Idxs[1][JoinFromIdxResult]], ref table8.data[E2Idxs[2][JoinFromIdxResult]], ref table9.data[E2Idxs[3][JoinFromIdxResult]]);
                                            }
        // ###### End ComponentKey2
                                        } catch(QueryExecutor.HandledException) {
                                            // An exception that is already a HandledException
                                            // passes through unchanged, so the outer catch does
                                            // not report or wrap it a second time.
                                            throw;
                                        } catch(Exception ex) {
                                            // Any other exception is first given to the executor's
                                            // handler, then wrapped, so the outer try sees a
                                            // HandledException and only rethrows it.
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        } finally {
                                            // Join buffers go back in the reverse of the order
                                            // they were rented. This runs whether the join ends
                                            // normally or by an exception.
                                            queryExecutor.ReleaseJoinIdxBuffer(JoinToEntityIdxs);
                                            queryExecutor.ReleaseJoinIdxBuffer(JoinedE1Idxs);
                                            queryExecutor.ReleaseIdxBuffer(JoinFromIdx);
                                            queryExecutor.ReleaseIdxBuffer(JoinToIdx);
                                            queryExecutor.ReleaseIDBuffer(JoinedE1IDs);
                                        }
                                    }
                                } catch(QueryExecutor.HandledException) {
                                    // Same pass-through as the inner block, so an exception from
                                    // the join section is reported once.
                                    throw;
                                } catch(Exception ex) {
                                    queryExecutor.HandleException(ex);
                                    throw new QueryExecutor.HandledException(ex);
                                } finally {
                                    // Releases the gather buffers. Each ReleaseIdxBufferList count
                                    // matches the count given to GetIdxBufferList: 4 for E2, 5 for
                                    // E1.
                                    queryExecutor.ReleaseIDBuffer(E2IDs);
                                    queryExecutor.ReleaseIDBuffer(E1IDs);
                                    queryExecutor.ReleaseIdxBufferList(E2Idxs, 4);
                                    queryExecutor.ReleaseIdxBufferList(E1Idxs, 5);
                                }
                            }
                        }
                    }

        // ###### E2.C 1c
                    public class E2Components1c<E2C1> 
                        where E2C1:IComponent,new()
                    {
                        /// <summary>
                        /// The join level this one-component E2 set belongs to. Prepared reads the
                        /// E1 table selectors and the key function through this reference.
                        /// </summary>
                        public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1By5<TS2> parent;
                        /// <summary>
                        /// Chooses the E2C1 table from the TS2 value passed to Exec.
                        /// </summary>
                        public Func<TS2, Table<E2C1>> table1;
                        
                        /// <summary>
                        /// Stores the chain link and the table selector. Tables are only looked up
                        /// later, once per Exec call.
                        /// </summary>
                        public E2Components1c(E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1By5<TS2> parent, Func<TS2, Table<E2C1>> table1)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                        }
                        /// <summary>
                        /// Binds this query description to an executor. The returned object keeps
                        /// its iterators and reuses them across Exec calls.
                        /// </summary>
                        public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1By5<TS2>.E2Components1c<E2C1>.Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1By5<TS2>.E2Components1c<E2C1>.Prepared(queryExecutor, this);
                        }
        // ###### Processor
                        public class Prepared {
                            /// <summary>
                            /// Source of the pooled buffers and of the exception handling used by
                            /// Exec.
                            /// </summary>
                            public QueryExecutor queryExecutor;
                            /// <summary>
                            /// The query description, which supplies the table selectors and,
                            /// through its parent, the E1 side and the key.
                            /// </summary>
                            public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1By5<TS2>.E2Components1c<E2C1> e2c;
                            /// <summary>
                            /// The same enumerators as the typed fields below, viewed as
                            /// IEnumerator&lt;int&gt; so GatherEntity can step through them without
                            /// knowing the component types.
                            /// </summary>
                            IEnumerator<int>[] e1iter;
                            /// <summary>
                            /// Per-table entity id arrays, with slots matching e1iter. Each Exec
                            /// overwrites them with the ids of the tables it just resolved.
                            /// </summary>
                            ulong[][] tables1id;
                            /// <summary>
                            /// Typed handle on the enumerator stored in e1iter[0], needed so Reset
                            /// can take the strongly typed Table&lt;E1C1&gt;.
                            /// </summary>
                            IndexEnumerator<E1C1> e1c1iter;
                            IndexEnumerator<E1C2> e1c2iter;
                            IndexEnumerator<E1C3> e1c3iter;
                            IndexEnumerator<E1C4> e1c4iter;
                            IndexEnumerator<E1C5> e1c5iter;
                            /// <summary>
                            /// A single slot, because this E2 set has one component type.
                            /// </summary>
                            IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            IndexEnumerator<E2C1> e2c1iter;
                            /// <summary>
                            /// Builds the enumerators once, so repeated Exec calls only Reset them
                            /// instead of allocating new ones.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1By5<TS2>.E2Components1c<E2C1> e2c) {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                // Array sizes match the number of E1 component types (five). Exec
                                // fills tables1id slots 0 to 4.
                                e1iter = new IEnumerator<int>[5];
                                tables1id = new ulong[5][];
                                // Each enumerator is stored twice, as a typed field and in the
                                // untyped array. Both names refer to one object, so a Reset
                                // through the typed field also affects what GatherEntity reads.
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e1c2iter = new IndexEnumerator<E1C2>();
                                e1iter[1] = e1c2iter;
                                e1c3iter = new IndexEnumerator<E1C3>();
                                e1iter[2] = e1c3iter;
                                e1c4iter = new IndexEnumerator<E1C4>();
                                e1iter[3] = e1c4iter;
                                e1c5iter = new IndexEnumerator<E1C5>();
                                e1iter[4] = e1c5iter;
                                // The E2 side gets one-slot arrays to match its single component
                                // table.
                                e2iter = new IEnumerator<int>[1];
                                tables2id = new ulong[1][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                            }
                            /// <param name="f">e1id, e1c1, e1c2, e1c3, e1c4, e1c5, e2id, e2c1</param>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4, ref E1C5 e1c5, ulong e2id, ref E2C1 e2c1);
                            /// <summary>
                            /// Same flow as the four-component Exec, with one E2 table (table6).
                            /// The callback gets one E2 component ref.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
                                var e1c = e2c.parent.e1c;
                                var table1 = e1c.table1(ts1);
                                tables1id[0] = table1.ids;
                                e1c1iter.Reset(table1);
                                // Returns early when the first MoveNext on an E1 table fails,
                                // before any buffer is rented.
                                if(!e1c1iter.MoveNext()) return;
                                var table2 = e1c.table2(ts1);
                                tables1id[1] = table2.ids;
                                e1c2iter.Reset(table2);
                                if(!e1c2iter.MoveNext()) return;
                                var table3 = e1c.table3(ts1);
                                tables1id[2] = table3.ids;
                                e1c3iter.Reset(table3);
                                if(!e1c3iter.MoveNext()) return;
                                var table4 = e1c.table4(ts1);
                                tables1id[3] = table4.ids;
                                e1c4iter.Reset(table4);
                                if(!e1c4iter.MoveNext()) return;
                                var table5 = e1c.table5(ts1);
                                tables1id[4] = table5.ids;
                                e1c5iter.Reset(table5);
                                if(!e1c5iter.MoveNext()) return;
                                // The only E2 table. If it is empty, Exec ends here.
                                var table6 = e2c.table1(ts2);
                                tables2id[0] = table6.ids;
                                e2c1iter.Reset(table6);
                                if(!e2c1iter.MoveNext()) return;
                                // The E2 index list count is 1 here and must match the count
                                // released in the finally block.
                                var E1Idxs = queryExecutor.GetIdxBufferList(5);
                                var E2Idxs = queryExecutor.GetIdxBufferList(1);
                                var E1IDs = queryExecutor.GetIDBuffer();
                                var E2IDs = queryExecutor.GetIDBuffer();
                                try {
                                    // Fills E1IDs and E1Idxs for entities present in all five E1
                                    // tables, and returns their count.
                                    var E1count = QueryExecutor.GatherEntity(E1IDs, E1Idxs, tables1id, e1iter);
                                    var E2count = QueryExecutor.GatherEntity(E2IDs, E2Idxs, tables2id, e2iter);
                                    // Join buffers are rented only when there is something
                                    // gathered to join.
                                    if(E1count+E2count>0) {
                                        var JoinedE1IDs = queryExecutor.GetIDBuffer();
                                        var JoinToIdx = queryExecutor.GetIdxBuffer();
                                        var JoinFromIdx = queryExecutor.GetIdxBuffer();
                                        var JoinedE1Idxs = queryExecutor.GetJoinIdxBuffer();
                                        var JoinToEntityIdxs = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            // Identity map from key row to gather position, before
                                            // FillReferences uses it.
                                            for(int i=0; i<E1count; i++) {
                                                JoinedE1Idxs[i,0] = i;
                                            }
        // ###### ComponentKey2
                                            queryExecutor.FillReferences<E1C5> ( JoinedE1IDs, E1count, JoinedE1Idxs, JoinToEntityIdxs, 0, table5.data, E1Idxs[4], e2c.parent.key, 1 );
                                            // Keys were derived by FillReferences from each E1
                                            // entity's E1C5 value through e2c.parent.key. Join
                                            // pairs them with the E2 entity IDs.
                                            var joinCount = QueryExecutor.Join(JoinedE1IDs, E1count, E2IDs, E2count, JoinToIdx, JoinFromIdx);
                                            for(int i=0; i<joinCount; i++){
                                                var JoinToIdxResult = JoinToIdx[i];
                                                // Turns the key row from the join into the E1 gather
                                                // position used for E1IDs and E1Idxs.
                                                var FromJoinResults = JoinToEntityIdxs[JoinToIdxResult,0];
                                                var JoinFromIdxResult = JoinFromIdx[i];
                                                // The E2 component ref is table6.data at
                                                // E2Idxs[0][JoinFromIdx[i]], the gathered position
                                                // of the matched E2 entity.
                                                f(gs, E1IDs[FromJoinResults], ref table1.data[E1Idxs[0][FromJoinResults]], ref table2.data[E1Idxs[1][FromJoinResults]], ref table3.data[E1Idxs[2][FromJoinResults]], ref table4.data[E1Idxs[3][FromJoinResults]], ref table5.data[E1Idxs[4][FromJoinResults]], E2IDs[JoinFromIdxResult], ref table6.data[E2Idxs[0][JoinFromIdxResult]]);
                                            }
        // ###### End ComponentKey2
                                        } catch(QueryExecutor.HandledException) {
                                            // Already handled, so it is rethrown unchanged to
                                            // avoid a second report.
                                            throw;
                                        } catch(Exception ex) {
                                            // Reports the exception to the executor once, then
                                            // wraps it so outer levels treat it as handled.
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        } finally {
                                            // Returns the join buffers in reverse rental order, on
                                            // success or failure.
                                            queryExecutor.ReleaseJoinIdxBuffer(JoinToEntityIdxs);
                                            queryExecutor.ReleaseJoinIdxBuffer(JoinedE1Idxs);
                                            queryExecutor.ReleaseIdxBuffer(JoinFromIdx);
                                            queryExecutor.ReleaseIdxBuffer(JoinToIdx);
                                            queryExecutor.ReleaseIDBuffer(JoinedE1IDs);
                                        }
                                    }
                                } catch(QueryExecutor.HandledException) {
                                    // Lets a handled exception from inside pass the outer level
                                    // unchanged.
                                    throw;
                                } catch(Exception ex) {
                                    queryExecutor.HandleException(ex);
                                    throw new QueryExecutor.HandledException(ex);
                                } finally {
                                    // Returns the gather buffers. List counts 1 and 5 match the
                                    // rental calls.
                                    queryExecutor.ReleaseIDBuffer(E2IDs);
                                    queryExecutor.ReleaseIDBuffer(E1IDs);
                                    queryExecutor.ReleaseIdxBufferList(E2Idxs, 1);
                                    queryExecutor.ReleaseIdxBufferList(E1Idxs, 5);
                                }
                            }
                        }
                    }
                }

        // ###### JoinTo1ByID
                // Same as JoinTo1 except the key is the entity ID.
                public partial class Entity2JoinTo1ByID<TS2> where TS2:new() {
                    /// <summary>
                    /// The five-component E1 query this ID join extends. Later levels reach E1's
                    /// table selectors through it.
                    /// </summary>
                    public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5> e1c;
                    /// <summary>
                    /// Keeps only the link to E1. Unlike the key-based join, no key function is
                    /// stored at this level.
                    /// </summary>
                    public Entity2JoinTo1ByID(E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5> e1c)
                    {
                        this.e1c = e1c;
                    }

                    
        // ###### E2.C 1c
                    public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> Components<E2C1> (Func<TS2, Table<E2C1>> table1) 
                        where E2C1:IComponent,new()
                    {
                        // Starts the E2 part of the ID join, with one component type chosen from
                        // TS2 by table1.
                        return new E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>(this, table1);
                    }
                    public partial class E2Components1c<E2C1> 
                        where E2C1:IComponent,new()
                    {
                        /// <summary>
                        /// Link back to the ID-join level, which Prepared and Entity3JoinTo1By1 use
                        /// to reach E1.
                        /// </summary>
                        public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2> parent;
                        public Func<TS2, Table<E2C1>> table1;
                        
                        public E2Components1c(E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2> parent, Func<TS2, Table<E2C1>> table1)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                        }
                        /// <summary>
                        /// Binds this ID-join query to an executor and builds its reusable
                        /// iterators.
                        /// </summary>
                        public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Prepared(queryExecutor, this);
                        }
        // ###### JoinTo1
                    
                        public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> JoinTo1<TS3>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) where TS3:new() {
                            // Adds a third entity level. joinTable chooses an E1C1 table from TS1,
                            // and key turns an E1C1 value into the ulong used for that join.
                            return new E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>(this, joinTable, key);
                        }
        // ###### Processor
                        public class Prepared {
                            /// <summary>
                            /// Executor used for buffer pooling and exception handling in Exec.
                            /// </summary>
                            public QueryExecutor queryExecutor;
                            public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c;
                            IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            IndexEnumerator<E1C1> e1c1iter;
                            IndexEnumerator<E1C2> e1c2iter;
                            IndexEnumerator<E1C3> e1c3iter;
                            IndexEnumerator<E1C4> e1c4iter;
                            IndexEnumerator<E1C5> e1c5iter;
                            IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            IndexEnumerator<E2C1> e2c1iter;
                            /// <summary>
                            /// Same iterator setup as the key-based Prepared: five E1 slots and one
                            /// E2 slot, each enumerator reachable typed and untyped.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c) {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                e1iter = new IEnumerator<int>[5];
                                tables1id = new ulong[5][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e1c2iter = new IndexEnumerator<E1C2>();
                                e1iter[1] = e1c2iter;
                                e1c3iter = new IndexEnumerator<E1C3>();
                                e1iter[2] = e1c3iter;
                                e1c4iter = new IndexEnumerator<E1C4>();
                                e1iter[3] = e1c4iter;
                                e1c5iter = new IndexEnumerator<E1C5>();
                                e1iter[4] = e1c5iter;
                                e2iter = new IEnumerator<int>[1];
                                tables2id = new ulong[1][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                            }
                            /// <param name="f">e1id, e1c1, e1c2, e1c3, e1c4, e1c5, e2id, e2c1</param>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4, ref E1C5 e1c5, ulong e2id, ref E2C1 e2c1);
                            /// <summary>
                            /// Same flow as the key-based join, but the E1 side's key is its entity
                            /// ID, not a value read from a component.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
                                var e1c = e2c.parent.e1c;
                                var table1 = e1c.table1(ts1);
                                tables1id[0] = table1.ids;
                                e1c1iter.Reset(table1);
                                // Any empty table means no complete E1 entity exists, so Exec
                                // returns with nothing rented.
                                if(!e1c1iter.MoveNext()) return;
                                var table2 = e1c.table2(ts1);
                                tables1id[1] = table2.ids;
                                e1c2iter.Reset(table2);
                                if(!e1c2iter.MoveNext()) return;
                                var table3 = e1c.table3(ts1);
                                tables1id[2] = table3.ids;
                                e1c3iter.Reset(table3);
                                if(!e1c3iter.MoveNext()) return;
                                var table4 = e1c.table4(ts1);
                                tables1id[3] = table4.ids;
                                e1c4iter.Reset(table4);
                                if(!e1c4iter.MoveNext()) return;
                                var table5 = e1c.table5(ts1);
                                tables1id[4] = table5.ids;
                                e1c5iter.Reset(table5);
                                if(!e1c5iter.MoveNext()) return;
                                var table6 = e2c.table1(ts2);
                                tables2id[0] = table6.ids;
                                e2c1iter.Reset(table6);
                                if(!e2c1iter.MoveNext()) return;
                                // Rents five E1 index lists and one E2 index list, released with
                                // the same counts.
                                var E1Idxs = queryExecutor.GetIdxBufferList(5);
                                var E2Idxs = queryExecutor.GetIdxBufferList(1);
                                var E1IDs = queryExecutor.GetIDBuffer();
                                var E2IDs = queryExecutor.GetIDBuffer();
                                try {
                                    var E1count = QueryExecutor.GatherEntity(E1IDs, E1Idxs, tables1id, e1iter);
                                    var E2count = QueryExecutor.GatherEntity(E2IDs, E2Idxs, tables2id, e2iter);
                                    if(E1count+E2count>0) {
                                        var JoinedE1IDs = queryExecutor.GetIDBuffer();
                                        var JoinToIdx = queryExecutor.GetIdxBuffer();
                                        var JoinFromIdx = queryExecutor.GetIdxBuffer();
                                        var JoinedE1Idxs = queryExecutor.GetJoinIdxBuffer();
                                        var JoinToEntityIdxs = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            // Identity map from key row to gather position, as in
                                            // the other variants.
                                            for(int i=0; i<E1count; i++) {
                                                JoinedE1Idxs[i,0] = i;
                                            }
        // ###### ComponentKey2
                                            queryExecutor.FillIDReferences ( JoinedE1IDs, E1count, JoinedE1Idxs, JoinToEntityIdxs, 0, table1.ids, E1Idxs[0], 1 );
                                            // The FillIDReferences call above writes keys taken
                                            // from table1.ids at E1Idxs[0], the ids of the
                                            // gathered E1 entities, instead of running a component
                                            // through a key function. Join then matches them
                                            // against the E2 entity IDs.
                                            var joinCount = QueryExecutor.Join(JoinedE1IDs, E1count, E2IDs, E2count, JoinToIdx, JoinFromIdx);
                                            for(int i=0; i<joinCount; i++){
                                                var JoinToIdxResult = JoinToIdx[i];
                                                var FromJoinResults = JoinToEntityIdxs[JoinToIdxResult,0];
                                                var JoinFromIdxResult = JoinFromIdx[i];
                                                // Argument layout matches the one-component
                                                // Processor. The E1 side is found through
                                                // JoinToEntityIdxs, the E2 side through JoinFromIdx.
                                                f(gs, E1IDs[FromJoinResults], ref table1.data[E1Idxs[0][FromJoinResults]], ref table2.data[E1Idxs[1][FromJoinResults]], ref table3.data[E1Idxs[2][FromJoinResults]], ref table4.data[E1Idxs[3][FromJoinResults]], ref table5.data[E1Idxs[4][FromJoinResults]], E2IDs[JoinFromIdxResult], ref table6.data[E2Idxs[0][JoinFromIdxResult]]);
                                            }
        // ###### End ComponentKey2
                                        } catch(QueryExecutor.HandledException) {
                                            // Rethrown unchanged so it is reported only once.
                                            throw;
                                        } catch(Exception ex) {
                                            queryExecutor.HandleException(ex);
                                            throw new QueryExecutor.HandledException(ex);
                                        } finally {
                                            queryExecutor.ReleaseJoinIdxBuffer(JoinToEntityIdxs);
                                            queryExecutor.ReleaseJoinIdxBuffer(JoinedE1Idxs);
                                            queryExecutor.ReleaseIdxBuffer(JoinFromIdx);
                                            queryExecutor.ReleaseIdxBuffer(JoinToIdx);
                                            queryExecutor.ReleaseIDBuffer(JoinedE1IDs);
                                        }
                                    }
                                } catch(QueryExecutor.HandledException) {
                                    throw;
                                } catch(Exception ex) {
                                    queryExecutor.HandleException(ex);
                                    throw new QueryExecutor.HandledException(ex);
                                } finally {
                                    // Gather buffers go back to the executor on every path past
                                    // the early returns.
                                    queryExecutor.ReleaseIDBuffer(E2IDs);
                                    queryExecutor.ReleaseIDBuffer(E1IDs);
                                    queryExecutor.ReleaseIdxBufferList(E2Idxs, 1);
                                    queryExecutor.ReleaseIdxBufferList(E1Idxs, 5);
                                }
                            }
                        }
                        
        // ###### E3.C 1c
                        // Same as JoinTo1 except the key(s) are in a separate type from E1.
                        public partial class Entity3JoinTo1By1<TS3> where TS3:new() {
                            /// <summary>
                            /// The E2 level this third entity hangs off. Its parent chain leads to
                            /// the E1 component set.
                            /// </summary>
                            public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c;
                            /// <summary>
                            /// Chooses, from the TS1 value, the E1C1 table whose values supply this
                            /// level's join key.
                            /// </summary>
                            public Func<TS1, Table<E1C1>> joinTable;
                            /// <summary>
                            /// Converts an E1C1 component into the ulong key used to join to the
                            /// third entity.
                            /// </summary>
                            public Func<E1C1, ulong> key;

                            /// <summary>
                            /// Only stores the selector and key function; no table is read here.
                            /// </summary>
                            public Entity3JoinTo1By1(E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c, Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) {
                                this.e2c = e2c;
                                this.joinTable = joinTable;
                                this.key = key;
                            }
                            /// <summary>
                            /// Fixes the single E3 component type and the TS3 table selector for
                            /// the third entity.
                            /// </summary>
                            public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) 
                                where E3C1:IComponent,new() {
                                return new E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1>(this, table1);
                            }
                            public partial class E3Components1c<E3C1>
                                where E3C1:IComponent,new() 
                            {
                                /// <summary>
                                /// Link to the E3 join level, which holds joinTable and key and
                                /// leads back to E2 and E1.
                                /// </summary>
                                public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> parent;
                                /// <summary>
                                /// Chooses the E3C1 table from the TS3 value.
                                /// </summary>
                                public Func<TS3, Table<E3C1>> table1;

                                /// <summary>
                                /// Stores the chain link and selector, which the E3 Prepared reads
                                /// through e3c.
                                /// </summary>
                                public E3Components1c(E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> parent, Func<TS3, Table<E3C1>> table1) {
                                    this.parent = parent;
                                    this.table1 = table1;
                                }
                                /// <summary>
                                /// Binds the three-entity query to an executor and creates its
                                /// iterators once.
                                /// </summary>
                                public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1>.Prepared(queryExecutor, this);
                                }
                                public partial class Prepared {
                                    public QueryExecutor queryExecutor;
                                    /// <summary>
                                    /// The E3 component set. Prepared reaches E1 through
                                    /// e3c.parent.e2c.parent.e1c.
                                    /// </summary>
                                    public Query.Entity1JoinTo0By0<TS1>.E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> e3c;
                                    IEnumerator<int>[] e1iter;
                                    ulong[][] tables1id;
                                    IndexEnumerator<E1C1> e1c1iter;
                                    IndexEnumerator<E1C2> e1c2iter;
                                    IndexEnumerator<E1C3> e1c3iter;
                                    IndexEnumerator<E1C4> e1c4iter;
                                    IndexEnumerator<E1C5> e1c5iter;
                                    IEnumerator<int>[] e2iter;
                                    ulong[][] tables2id;
                                    IndexEnumerator<E2C1> e2c1iter;
                                    /// <summary>
                                    /// One-slot arrays for E3, matching its single component type.
                                    /// </summary>
                                    IEnumerator<int>[] e3iter;
                                    ulong[][] tables3id;
                                    IndexEnumerator<E3C1> e3c1iter;
                                    /// <summary>
                                    /// Builds five E1, one E2 and one E3 enumerator. Each is kept
                                    /// in a typed field for Reset and in an untyped array for
                                    /// gathering.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> e3c) {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        var e1c = e3c.parent.e2c.parent.e1c;
                                        e1iter = new IEnumerator<int>[5];
                                        tables1id = new ulong[5][];
                                        e1c1iter = new IndexEnumerator<E1C1>();
                                        e1iter[0] = e1c1iter;
                                        e1c2iter = new IndexEnumerator<E1C2>();
                                        e1iter[1] = e1c2iter;
                                        e1c3iter = new IndexEnumerator<E1C3>();
                                        e1iter[2] = e1c3iter;
                                        e1c4iter = new IndexEnumerator<E1C4>();
                                        e1iter[3] = e1c4iter;
                                        e1c5iter = new IndexEnumerator<E1C5>();
                                        e1iter[4] = e1c5iter;
                                        e2iter = new IEnumerator<int>[1];
                                        tables2id = new ulong[1][];
                                        e2c1iter = new IndexEnumerator<E2C1>();
                                        e2iter[0] = e2c1iter;
                                        // The E3 side follows the same pattern: the enumerator
                                        // goes into e3iter[0], and tables3id gets one slot for its
                                        // table's id array.
                                        e3iter = new IEnumerator<int>[1];
                                        tables3id = new ulong[1][];
                                        e3c1iter = new IndexEnumerator<E3C1>();
                                        e3iter[0] = e3c1iter;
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
