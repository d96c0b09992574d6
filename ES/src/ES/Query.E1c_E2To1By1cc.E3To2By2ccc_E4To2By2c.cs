/*
 * Runs chained joins across up to four entity levels, each level reading one to three component
 * tables. A Prepared object owns one reusable IndexEnumerator per component table. Its Exec
 * resolves each table from caller state through the Func selectors kept up the parent chain, and
 * gathers each level's matching rows through QueryExecutor.GatherEntity. It then joins level by
 * level in pooled index buffers and calls the processor with ids and component refs for every
 * joined combination. Scratch buffers are borrowed from the QueryExecutor and returned in finally
 * blocks. Exceptions reach HandleException once and travel outward wrapped in HandledException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ES {
// Partial file for <Query>
public partial class Query {
    // 1 tables, concrete joins

    public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {

        public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {

            public partial class Entity2JoinTo1By1<TS2> where TS2 : new() {

                public partial class E2Components2cc<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new() {

                    public partial class Entity3JoinTo2By2<TS3> where TS3 : new() {

                        public partial class E3Components3ccc<E3C1, E3C2, E3C3> where E3C1 : IComponent, new() where E3C2 : IComponent, new() where E3C3 : IComponent, new() {

                            public partial class Entity4JoinTo2By2<TS4> where TS4 : new() {

                                // enumerate entities with components and join optionally to more
                                public partial class E4Components1c<E4C1> where E4C1 : IComponent, new() {

                                    /// <summary>
                                    /// Each call builds a new Prepared with its own iterators and
                                    /// slot arrays; the query description is passed by reference,
                                    /// so several Prepared objects can share one description.
                                    /// </summary>
                                    public Prepared Prepare(QueryExecutor queryExecutor) {
                                        return new Prepared(queryExecutor, this);
                                    }

                                    /// <summary>
                                    /// Holds per-level iterator arrays that every Exec reuses;
                                    /// since Exec overwrites the id slots and resets these
                                    /// iterators, one Prepared serves one Exec at a time.
                                    /// </summary>
                                    public class Prepared {
                                        /// <summary>
                                        /// Supplies every pooled buffer Exec borrows and the
                                        /// HandleException hook used when a step throws.
                                        /// </summary>
                                        public QueryExecutor queryExecutor;

                                        // components list
                                        public E4Components1c<E4C1> e4c;

                                        /// <summary>
                                        /// Per level, an IEnumerator&lt;int&gt; array for
                                        /// GatherEntity and a parallel array of id arrays, one slot
                                        /// per component table; the typed IndexEnumerator fields
                                        /// alias the same objects so Exec can Reset them with typed
                                        /// tables.
                                        /// </summary>
                                        IEnumerator<int>[] e1iter;
                                        ulong[][] tables1id;
                                        IndexEnumerator<E1C1> e1c1iter;
                                        IEnumerator<int>[] e2iter;
                                        ulong[][] tables2id;
                                        IndexEnumerator<E2C1> e2c1iter;
                                        IndexEnumerator<E2C2> e2c2iter;
                                        IEnumerator<int>[] e3iter;
                                        ulong[][] tables3id;
                                        IndexEnumerator<E3C1> e3c1iter;
                                        IndexEnumerator<E3C2> e3c2iter;
                                        IndexEnumerator<E3C3> e3c3iter;
                                        /// <summary>
                                        /// Entity 4 reads a single component table, so its iterator
                                        /// and id arrays have one slot each.
                                        /// </summary>
                                        IEnumerator<int>[] e4iter;
                                        ulong[][] tables4id;
                                        IndexEnumerator<E4C1> e4c1iter;
                                        /// <summary>
                                        /// Sizes the arrays to each level's table count (1, 2, 3
                                        /// and 1) and puts each typed iterator at its table's
                                        /// position, the same index Exec later uses for the
                                        /// tablesNid slots and the row lists.
                                        /// </summary>
                                        public Prepared(QueryExecutor queryExecutor, E4Components1c<E4C1> e4c) {
                                            this.queryExecutor = queryExecutor;
                                            this.e4c = e4c;
                                            E3Components3ccc<E3C1, E3C2, E3C3> p3 = e4c.parent.e3c;
                                            E2Components2cc<E2C1, E2C2> p2 = p3.parent.e2c;
                                            E1Components1c<E1C1> p1 = p2.parent.e1c;
                                            // table iterators
                                            e1iter = new IEnumerator<int>[1];
                                            tables1id = new ulong[1][];
                                            e1c1iter = new IndexEnumerator<E1C1>();
                                            e1iter[0] = e1c1iter;
                                            e2iter = new IEnumerator<int>[2];
                                            tables2id = new ulong[2][];
                                            e2c1iter = new IndexEnumerator<E2C1>();
                                            e2iter[0] = e2c1iter;
                                            e2c2iter = new IndexEnumerator<E2C2>();
                                            e2iter[1] = e2c2iter;
                                            e3iter = new IEnumerator<int>[3];
                                            tables3id = new ulong[3][];
                                            e3c1iter = new IndexEnumerator<E3C1>();
                                            e3iter[0] = e3c1iter;
                                            e3c2iter = new IndexEnumerator<E3C2>();
                                            e3iter[1] = e3c2iter;
                                            e3c3iter = new IndexEnumerator<E3C3>();
                                            e3iter[2] = e3c3iter;
                                            e4iter = new IEnumerator<int>[1];
                                            tables4id = new ulong[1][];
                                            e4c1iter = new IndexEnumerator<E4C1>();
                                            e4iter[0] = e4c1iter;
                                        }

                                        /// <summary>
                                        /// Gets one call per joined combination: an id for each
                                        /// entity followed by refs into that entity's component
                                        /// tables, so writes through the refs change the table data
                                        /// arrays directly.
                                        /// </summary>
                                        public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3, ulong e4id, ref E4C1 e4c1);
                                        // start enumerating components & joins
                                        public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f) {
                                            // Walks back up the parent chain so each level's table
                                            // selectors can be applied to the matching state
                                            // argument ts1 to ts4.
                                            E3Components3ccc<E3C1, E3C2, E3C3> p3 = e4c.parent.e3c;
                                            E2Components2cc<E2C1, E2C2> p2 = p3.parent.e2c;
                                            E1Components1c<E1C1> p1 = p2.parent.e1c;
                                            // Each table is resolved, its ids stored in the
                                            // level's slot, and its iterator reset and advanced
                                            // once. If any first MoveNext fails, Exec returns
                                            // before any buffer is borrowed, so nothing needs
                                            // releasing. Otherwise GatherEntity receives iterators
                                            // already advanced once.
                                            var table1 = p1.table1(ts1);
                                            tables1id[0] = table1.ids;
                                            e1c1iter.Reset(table1);
                                            if(!e1c1iter.MoveNext())
                                                return;
                                            var table2_1 = p2.table1(ts2);
                                            tables2id[0] = table2_1.ids;
                                            e2c1iter.Reset(table2_1);
                                            if(!e2c1iter.MoveNext())
                                                return;
                                            var table2_2 = p2.table2(ts2);
                                            tables2id[1] = table2_2.ids;
                                            e2c2iter.Reset(table2_2);
                                            if(!e2c2iter.MoveNext())
                                                return;
                                            var table3_1 = p3.table1(ts3);
                                            tables3id[0] = table3_1.ids;
                                            e3c1iter.Reset(table3_1);
                                            if(!e3c1iter.MoveNext())
                                                return;
                                            var table3_2 = p3.table2(ts3);
                                            tables3id[1] = table3_2.ids;
                                            e3c2iter.Reset(table3_2);
                                            if(!e3c2iter.MoveNext())
                                                return;
                                            var table3_3 = p3.table3(ts3);
                                            tables3id[2] = table3_3.ids;
                                            e3c3iter.Reset(table3_3);
                                            if(!e3c3iter.MoveNext())
                                                return;
                                            // Entity 4's table comes from this class's own
                                            // selector, not from a parent level.
                                            var table4_1 = e4c.table1(ts4);
                                            tables4id[0] = table4_1.ids;
                                            e4c1iter.Reset(table4_1);
                                            if(!e4c1iter.MoveNext())
                                                return;
                                            // Row lists are sized to each level's table count (1,
                                            // 2, 3, 1); the ReleaseIdxBufferList calls in the
                                            // outer finally pass the same counts, so both places
                                            // must change together.
                                            var t1IDRows = queryExecutor.GetIdxBufferList(1);
                                            var t2IDRows = queryExecutor.GetIdxBufferList(2);
                                            var t3IDRows = queryExecutor.GetIdxBufferList(3);
                                            var t4IDRows = queryExecutor.GetIdxBufferList(1);
                                            // Each FromIDs buffer receives one level's gathered
                                            // entity ids; the joins match against them and the
                                            // processor reads ids from them by gathered row.
                                            var E1FromIDs = queryExecutor.GetIDBuffer();
                                            var E2FromIDs = queryExecutor.GetIDBuffer();
                                            var E3FromIDs = queryExecutor.GetIDBuffer();
                                            var E4FromIDs = queryExecutor.GetIDBuffer();
                                            try {
                                                // enumerate first table fully
                                                var entity1ID1Count = QueryExecutor.GatherEntity(E1FromIDs, t1IDRows, tables1id, e1iter);
                                                // Each GatherEntity call fills a level's FromIDs and
                                                // row lists and returns how many rows it gathered;
                                                // tNIDRows[k][r] is later used as the data index in
                                                // component table k for gathered row r.
                                                var entity2_2ID1Count = QueryExecutor.GatherEntity(E2FromIDs, t2IDRows, tables2id, e2iter);
                                                var entity3_3ID1Count = QueryExecutor.GatherEntity(E3FromIDs, t3IDRows, tables3id, e3iter);
                                                var entity4_4ID1Count = QueryExecutor.GatherEntity(E4FromIDs, t4IDRows, tables4id, e4iter);
                                                // The join phase starts only when the four gathered
                                                // counts add up to more than zero; if every level
                                                // gathered nothing, no join buffers are borrowed.
                                                if(entity1ID1Count + entity2_2ID1Count + entity3_3ID1Count + entity4_4ID1Count > 0) {
                                                    // Have matches, populate other fields & call f.
                                                    var E1IDs = queryExecutor.GetIDBuffer();
                                                    // E1IDs holds the left-side keys of the current
                                                    // join. E2JoinedRows and E3JoinedRows receive Join's
                                                    // matched left positions and right gathered rows,
                                                    // and are reused at every level whatever their names
                                                    // say. idxBuffer holds one row per current
                                                    // combination with one column per level joined so
                                                    // far.
                                                    var E2JoinedRows = queryExecutor.GetIdxBuffer();
                                                    var E3JoinedRows = queryExecutor.GetIdxBuffer();
                                                    var idxBuffer = queryExecutor.GetJoinIdxBuffer();
                                                    var tempidxBuffer = queryExecutor.GetJoinIdxBuffer();
                                                    try {
                                                        // Seeds one combination per gathered entity-1 row,
                                                        // each pointing at its own gathered row in column 0.
                                                        for (int i1 = 0; i1 < entity1ID1Count; i1++) {
                                                            idxBuffer[i1,0] = i1;
                                                        }
                                                        // join to table 2
                                                        queryExecutor.FillReferences(E1IDs, entity1ID1Count, idxBuffer, tempidxBuffer, 0, table1.data, t1IDRows[0], p2.parent.key, 1);
                                                        // Join matches the keys in E1IDs against entity 2's
                                                        // gathered ids and returns the pair count. The loop
                                                        // rebuilds idxBuffer from the tempidxBuffer rows
                                                        // named by E2JoinedRows and adds the entity-2 row as
                                                        // column 1. Example: if Join returns 2 with
                                                        // E2JoinedRows [0,2] and E3JoinedRows [1,0],
                                                        // idxBuffer becomes (tempidxBuffer[0,0], 1) and
                                                        // (tempidxBuffer[2,0], 0).
                                                        var E2Count = QueryExecutor.Join(E1IDs, entity1ID1Count, E2FromIDs, entity2_2ID1Count, E2JoinedRows, E3JoinedRows);
                                                        for (int i2 = 0; i2 < E2Count; i2++) {
                                                            var j2 = E2JoinedRows[i2];
                                                            idxBuffer[i2,0] = tempidxBuffer[j2,0];
                                                            idxBuffer[i2,1] = E3JoinedRows[i2];
                                                        }
                                                        // fill table 2 components
                                                        queryExecutor.FillReferences(E1IDs, E2Count, idxBuffer, tempidxBuffer, 1, table2_2.data, t2IDRows[1], p3.parent.key, 2);
                                                        // join to table 3
                                                        var E3Count = QueryExecutor.Join(E1IDs, E2Count, E3FromIDs, entity3_3ID1Count, E2JoinedRows, E3JoinedRows);
                                                        // Entity 3 was keyed from entity 2's second table
                                                        // (column 1, table2_2, p3.parent.key, width 2). Each
                                                        // match copies both earlier columns from
                                                        // tempidxBuffer row j3 and adds the entity-3 row as
                                                        // column 2, so E3Count three-column rows replace the
                                                        // E2Count two-column rows.
                                                        for (int i3 = 0; i3 < E3Count; i3++) {
                                                            var j3 = E2JoinedRows[i3];
                                                            idxBuffer[i3,0] = tempidxBuffer[j3,0];
                                                            idxBuffer[i3,1] = tempidxBuffer[j3,1];
                                                            idxBuffer[i3,2] = E3JoinedRows[i3];
                                                        }
                                                        // fill table 3 components
                                                        queryExecutor.FillReferences(E1IDs, E3Count, idxBuffer, tempidxBuffer, 1, table2_2.data, t2IDRows[1], e4c.parent.key, 3);
                                                        // join to table 4
                                                        var E4Count = QueryExecutor.Join(E1IDs, E3Count, E4FromIDs, entity4_4ID1Count, E2JoinedRows, E3JoinedRows);
                                                        // Entity 4 is also keyed from entity 2's second
                                                        // table, this time through e4c.parent.key with width
                                                        // 3. This last pass writes no new rows. It unpacks
                                                        // each match into one gathered row per level: three
                                                        // from tempidxBuffer row j4 and one from the right
                                                        // side.
                                                        for (int i4 = 0; i4 < E4Count; i4++) {
                                                            var j4 = E2JoinedRows[i4];
                                                            var joined11 = tempidxBuffer[j4,0];
                                                            var joined22 = tempidxBuffer[j4,1];
                                                            var joined31 = tempidxBuffer[j4,2];

                                                            // joined41 indexes entity 4's gathered rows directly
                                                            // because it comes from Join's right-side output.
                                                            var joined41 = E3JoinedRows[i4];
                                                            // Ids come straight from the FromIDs buffers, while
                                                            // each component ref goes through that table's row
                                                            // list to a data index. Example: joined22 = 4 with
                                                            // t2IDRows[1][4] = 9 passes ref table2_2.data[9].
                                                            f(gs, E1FromIDs[joined11], ref table1.data[t1IDRows[0][joined11]], E2FromIDs[joined22], ref table2_1.data[t2IDRows[0][joined22]], ref table2_2.data[t2IDRows[1][joined22]], E3FromIDs[joined31], ref table3_1.data[t3IDRows[0][joined31]], ref table3_2.data[t3IDRows[1][joined31]], ref table3_3.data[t3IDRows[2][joined31]], E4FromIDs[joined41], ref table4_1.data[t4IDRows[0][joined41]]);
                                                        }
                                                    } catch(QueryExecutor.HandledException) {
                                                        // only need to handle at top to leave catch blocks on the call stack
                                                        throw;
                                                    } catch(Exception e) {
                                                        // allow external processing of exceptions
                                                        queryExecutor.HandleException(e);
                                                        // HandleException sees the original exception once;
                                                        // wrapping it means the outer HandledException
                                                        // clause rethrows it without calling the hook again.
                                                        throw new QueryExecutor.HandledException(e);
                                                    } finally {
                                                        // Returns the join buffers in reverse order of
                                                        // borrowing, both on normal exit and on every
                                                        // rethrow from the join phase.
                                                        queryExecutor.ReleaseJoinIdxBuffer(tempidxBuffer);
                                                        queryExecutor.ReleaseJoinIdxBuffer(idxBuffer);
                                                        queryExecutor.ReleaseIdxBuffer(E3JoinedRows);
                                                        queryExecutor.ReleaseIdxBuffer(E2JoinedRows);
                                                        queryExecutor.ReleaseIDBuffer(E1IDs);
                                                    }
                                                }
                                            } catch(QueryExecutor.HandledException) {
                                                // only need to handle at top to leave catch blocks on the call stack
                                                throw;
                                            } catch(Exception e) {
                                                // allow external processing of exceptions
                                                queryExecutor.HandleException(e);
                                                // Catches failures from gathering; exceptions
                                                // already wrapped by the inner block pass through
                                                // the HandledException clause untouched, so the hook
                                                // runs once per failure.
                                                throw new QueryExecutor.HandledException(e);
                                            } finally {
                                                // Returns every gathering-phase buffer whatever
                                                // happened, each list with the same count it was
                                                // borrowed with.
                                                queryExecutor.ReleaseIDBuffer(E4FromIDs);
                                                queryExecutor.ReleaseIDBuffer(E3FromIDs);
                                                queryExecutor.ReleaseIDBuffer(E2FromIDs);
                                                queryExecutor.ReleaseIDBuffer(E1FromIDs);
                                                queryExecutor.ReleaseIdxBufferList(t4IDRows, 1);
                                                queryExecutor.ReleaseIdxBufferList(t3IDRows, 3);
                                                queryExecutor.ReleaseIdxBufferList(t2IDRows, 2);
                                                queryExecutor.ReleaseIdxBufferList(t1IDRows, 1);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    /// <summary>
                    /// Builder for a third entity whose join keys come from entity 1's id array
                    /// rather than from a component key selector; it keeps the second-level
                    /// description it extends.
                    /// </summary>
                    public class Entity3JoinTo1ByID<TS3> where TS3 : new() {
                        public E2Components2cc<E2C1, E2C2> e2c;
                        public Entity3JoinTo1ByID(E2Components2cc<E2C1, E2C2> e2c) {
                            this.e2c = e2c;
                        }
                        /// <summary>
                        /// Binds the third entity's single component table selector; Prepare on the
                        /// returned object sets up execution.
                        /// </summary>
                        public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new() {
                            return new E3Components1c<E3C1>(this, table1);
                        }
                        // enumerate entities with components and join optionally to more
                        public class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                            /// <summary>
                            /// Lets Prepared reach entity 2's description and, through it, entity
                            /// 1's.
                            /// </summary>
                            public Entity3JoinTo1ByID<TS3> parent;
                            /// <summary>
                            /// Resolves the third entity's component table from TS3 state at each
                            /// Exec.
                            /// </summary>
                            public Func<TS3, Table<E3C1>> table1;
                            public E3Components1c(Entity3JoinTo1ByID<TS3> parent, Func<TS3, Table<E3C1>> table1) {
                                this.parent = parent;
                                this.table1 = table1;
                            }
                            /// <summary>
                            /// Each call builds a new Prepared with its own iterators, leaving this
                            /// description shared.
                            /// </summary>
                            public Prepared Prepare(QueryExecutor queryExecutor)
                            {
                                return new Prepared(queryExecutor, this);
                            }

                            /// <summary>
                            /// Reusable executor for the three-level id join; Exec overwrites its
                            /// slots and resets its iterators, so it serves one Exec at a time.
                            /// </summary>
                            public class Prepared {
                                /// <summary>
                                /// Supplies pooled buffers and the exception hook for Exec.
                                /// </summary>
                                public QueryExecutor queryExecutor;

                                // components list
                                public E3Components1c<E3C1> e3c;

                                /// <summary>
                                /// Same layout as the four-level executor, with entity 3 reduced to
                                /// one table slot.
                                /// </summary>
                                IEnumerator<int>[] e1iter;
                                ulong[][] tables1id;
                                IndexEnumerator<E1C1> e1c1iter;
                                IEnumerator<int>[] e2iter;
                                ulong[][] tables2id;
                                IndexEnumerator<E2C1> e2c1iter;
                                IndexEnumerator<E2C2> e2c2iter;
                                IEnumerator<int>[] e3iter;
                                ulong[][] tables3id;
                                IndexEnumerator<E3C1> e3c1iter;
                                /// <summary>
                                /// Sizes the arrays 1, 2 and 1 and stores each typed iterator at
                                /// its table's position, matching the tablesNid slots and row lists
                                /// Exec uses.
                                /// </summary>
                                public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
                                    this.queryExecutor = queryExecutor;
                                    this.e3c = e3c;
                                    E2Components2cc<E2C1, E2C2> p2 = e3c.parent.e2c;
                                    E1Components1c<E1C1> p1 = p2.parent.e1c;
                                    // table iterators
                                    e1iter = new IEnumerator<int>[1];
                                    tables1id = new ulong[1][];
                                    e1c1iter = new IndexEnumerator<E1C1>();
                                    e1iter[0] = e1c1iter;
                                    e2iter = new IEnumerator<int>[2];
                                    tables2id = new ulong[2][];
                                    e2c1iter = new IndexEnumerator<E2C1>();
                                    e2iter[0] = e2c1iter;
                                    e2c2iter = new IndexEnumerator<E2C2>();
                                    e2iter[1] = e2c2iter;
                                    e3iter = new IEnumerator<int>[1];
                                    tables3id = new ulong[1][];
                                    e3c1iter = new IndexEnumerator<E3C1>();
                                    e3iter[0] = e3c1iter;
                                }
                                /// <summary>
                                /// Receives each combination as ids plus refs into the live
                                /// component arrays of all three levels.
                                /// </summary>
                                public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1);
                                // start enumerating components & joins
                                public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                                    // Resolves each level's tables from its state argument; an
                                    // empty first MoveNext on any table returns before any pooled
                                    // buffer is taken.
                                    E2Components2cc<E2C1, E2C2> p2 = e3c.parent.e2c;
                                    E1Components1c<E1C1> p1 = p2.parent.e1c;
                                    var table1 = p1.table1(ts1);
                                    tables1id[0] = table1.ids;
                                    e1c1iter.Reset(table1);
                                    if(!e1c1iter.MoveNext())
                                        return;
                                    var table2_1 = p2.table1(ts2);
                                    tables2id[0] = table2_1.ids;
                                    e2c1iter.Reset(table2_1);
                                    if(!e2c1iter.MoveNext())
                                        return;
                                    var table2_2 = p2.table2(ts2);
                                    tables2id[1] = table2_2.ids;
                                    e2c2iter.Reset(table2_2);
                                    if(!e2c2iter.MoveNext())
                                        return;
                                    var table3_1 = e3c.table1(ts3);
                                    tables3id[0] = table3_1.ids;
                                    e3c1iter.Reset(table3_1);
                                    if(!e3c1iter.MoveNext())
                                        return;
                                    // List counts 1, 2 and 1 must match the ReleaseIdxBufferList
                                    // counts in the outer finally.
                                    var t1IDRows = queryExecutor.GetIdxBufferList(1);
                                    var t2IDRows = queryExecutor.GetIdxBufferList(2);
                                    var t3IDRows = queryExecutor.GetIdxBufferList(1);
                                    var E1FromIDs = queryExecutor.GetIDBuffer();
                                    var E2FromIDs = queryExecutor.GetIDBuffer();
                                    var E3FromIDs = queryExecutor.GetIDBuffer();
                                    try {
                                        // enumerate first table fully
                                        var entity1ID1Count = QueryExecutor.GatherEntity(E1FromIDs, t1IDRows, tables1id, e1iter);
                                        // Gathers each level's rows and ids; the counts bound the
                                        // joins below.
                                        var entity2ID1Count = QueryExecutor.GatherEntity(E2FromIDs, t2IDRows, tables2id, e2iter);
                                        var entity3ID1Count = QueryExecutor.GatherEntity(E3FromIDs, t3IDRows, tables3id, e3iter);
                                        // The join phase runs only when the gathered counts add up
                                        // to more than zero.
                                        if(entity1ID1Count + entity2ID1Count + entity3ID1Count > 0) {
                                            // Have matches, populate other fields & call f.
                                            var E1IDs = queryExecutor.GetIDBuffer();
                                            // Join output buffers are shared by both joins;
                                            // idxBuffer and tempidxBuffer carry combinations
                                            // between steps.
                                            var E2JoinedRows = queryExecutor.GetIdxBuffer();
                                            var E3JoinedRows = queryExecutor.GetIdxBuffer();
                                            var idxBuffer = queryExecutor.GetJoinIdxBuffer();
                                            var tempidxBuffer = queryExecutor.GetJoinIdxBuffer();
                                            try {
                                                // Seeds one single-column combination per gathered
                                                // entity-1 row.
                                                for (int i1 = 0; i1 < entity1ID1Count; i1++) {
                                                    idxBuffer[i1,0] = i1;
                                                }
                                                // join to table 2
                                                queryExecutor.FillReferences(E1IDs, entity1ID1Count, idxBuffer, tempidxBuffer, 0, table1.data, t1IDRows[0], p2.parent.key, 1);
                                                // Entity 2 joins on keys FillReferences took from
                                                // entity 1's table through p2.parent.key. Each match
                                                // keeps column 0 from the tempidxBuffer row it names
                                                // and adds the entity-2 row as column 1.
                                                var E2Count = QueryExecutor.Join(E1IDs, entity1ID1Count, E2FromIDs, entity2ID1Count, E2JoinedRows, E3JoinedRows);
                                                for (int i2 = 0; i2 < E2Count; i2++) {
                                                    var j2 = E2JoinedRows[i2];
                                                    idxBuffer[i2,0] = tempidxBuffer[j2,0];
                                                    idxBuffer[i2,1] = E3JoinedRows[i2];
                                                }
                                                // fill ids for the join by id
                                                queryExecutor.FillIDReferences(E1IDs, E2Count, idxBuffer, tempidxBuffer, 0, table1.ids, t1IDRows[0], 2);
                                                // join to table 3
                                                var E3Count = QueryExecutor.Join(E1IDs, E2Count, E3FromIDs, entity3ID1Count, E2JoinedRows, E3JoinedRows);
                                                // Keys for this join came from FillIDReferences
                                                // reading table1.ids through t1IDRows[0] at column 0
                                                // with width 2, so entity 3 matches against entity
                                                // 1's table ids. Each match unpacks into one
                                                // gathered row per level for the call to f.
                                                for (int i3 = 0; i3 < E3Count; i3++) {
                                                    var j3 = E2JoinedRows[i3];
                                                    var joined11 = tempidxBuffer[j3,0];
                                                    var joined22 = tempidxBuffer[j3,1];
                                                    var joined31 = E3JoinedRows[i3];

                                                    // Ids come from the FromIDs buffers by gathered row;
                                                    // component refs go through each table's row list to
                                                    // its data index.
                                                    f(gs, E1FromIDs[joined11], ref table1.data[t1IDRows[0][joined11]], E2FromIDs[joined22], ref table2_1.data[t2IDRows[0][joined22]], ref table2_2.data[t2IDRows[1][joined22]], E3FromIDs[joined31], ref table3_1.data[t3IDRows[0][joined31]]);
                                                }
                                            } catch(QueryExecutor.HandledException) {
                                                // only need to handle at top to leave catch blocks on the call stack
                                                throw;
                                            } catch(Exception e) {
                                                // allow external processing of exceptions
                                                queryExecutor.HandleException(e);
                                                // Wraps after the hook runs so outer handlers
                                                // rethrow instead of handling the same failure
                                                // twice.
                                                throw new QueryExecutor.HandledException(e);
                                            } finally {
                                                // Returns the join buffers in reverse order of
                                                // borrowing on every exit path.
                                                queryExecutor.ReleaseJoinIdxBuffer(tempidxBuffer);
                                                queryExecutor.ReleaseJoinIdxBuffer(idxBuffer);
                                                queryExecutor.ReleaseIdxBuffer(E3JoinedRows);
                                                queryExecutor.ReleaseIdxBuffer(E2JoinedRows);
                                                queryExecutor.ReleaseIDBuffer(E1IDs);
                                            }
                                        }
                                    } catch(QueryExecutor.HandledException) {
                                        // only need to handle at top to leave catch blocks on the call stack
                                        throw;
                                    } catch(Exception e) {
                                        // allow external processing of exceptions
                                        queryExecutor.HandleException(e);
                                        throw new QueryExecutor.HandledException(e);
                                    } finally {
                                        // Returns the gathering buffers on every exit path, each
                                        // list with the count it was borrowed with.
                                        queryExecutor.ReleaseIDBuffer(E3FromIDs);
                                        queryExecutor.ReleaseIDBuffer(E2FromIDs);
                                        queryExecutor.ReleaseIDBuffer(E1FromIDs);
                                        queryExecutor.ReleaseIdxBufferList(t3IDRows, 1);
                                        queryExecutor.ReleaseIdxBufferList(t2IDRows, 2);
                                        queryExecutor.ReleaseIdxBufferList(t1IDRows, 1);
                                    }
                                }
                            }
                        }
                    }

                    public partial class Entity3JoinTo2ByID<TS3> where TS3 : new() {
                        /// <summary>
                        /// Second-level description this third entity extends; Prepared reaches
                        /// entity 1 and entity 2 through it.
                        /// </summary>
                        public E2Components2cc<E2C1, E2C2> e2c;
                        public Entity3JoinTo2ByID(E2Components2cc<E2C1, E2C2> e2c) {
                            this.e2c = e2c;
                        }
                        /// <summary>
                        /// Binds the third entity's single component table selector and returns a
                        /// description that can be prepared or joined further.
                        /// </summary>
                        public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new() {
                            return new E3Components1c<E3C1>(this, table1);
                        }
                        public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                            /// <summary>
                            /// Back-reference used by Prepared to walk up to entities 2 and 1.
                            /// </summary>
                            public Entity3JoinTo2ByID<TS3> parent;
                            /// <summary>
                            /// Resolves the third entity's component table from TS3 state.
                            /// </summary>
                            public Func<TS3, Table<E3C1>> table1;
                            public E3Components1c(Entity3JoinTo2ByID<TS3> parent, Func<TS3, Table<E3C1>> table1) {
                                this.parent = parent;
                                this.table1 = table1;
                            }
                            /// <summary>
                            /// Each call builds a new Prepared with its own iterators.
                            /// </summary>
                            public Prepared Prepare(QueryExecutor queryExecutor) {
                                return new Prepared(queryExecutor, this);
                            }

                            /// <summary>
                            /// Starts a fourth level. joinTable takes TS3 state and yields a
                            /// Table&lt;E3C1&gt;, and key maps an E3C1 to a ulong; both are passed
                            /// unchanged to the new Entity4JoinTo3By1 together with this
                            /// description.
                            /// </summary>
                            public Entity4JoinTo3By1<TS4> Join<TS4>(Func<TS3, Table<E3C1>> joinTable, Func<E3C1, ulong> key) where TS4 : new() {
                                return new Entity4JoinTo3By1<TS4>(this, joinTable, key);
                            }

                            public partial class Prepared {
                                /// <summary>
                                /// Supplies the pooled buffers this executor borrows.
                                /// </summary>
                                public QueryExecutor queryExecutor;

                                // components list
                                public E3Components1c<E3C1> e3c;

                                /// <summary>
                                /// Per-level iterator and id-slot arrays reused on every run, with
                                /// typed fields aliasing the array entries so they can be reset
                                /// with typed tables.
                                /// </summary>
                                IEnumerator<int>[] e1iter;
                                ulong[][] tables1id;
                                IndexEnumerator<E1C1> e1c1iter;
                                IEnumerator<int>[] e2iter;
                                ulong[][] tables2id;
                                IndexEnumerator<E2C1> e2c1iter;
                                IndexEnumerator<E2C2> e2c2iter;
                                IEnumerator<int>[] e3iter;
                                ulong[][] tables3id;
                                IndexEnumerator<E3C1> e3c1iter;
                                /// <summary>
                                /// Sizes the arrays 1, 2 and 1 and stores each typed iterator at
                                /// its table's position.
                                /// </summary>
                                public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
                                    this.queryExecutor = queryExecutor;
                                    this.e3c = e3c;
                                    E2Components2cc<E2C1, E2C2> p2 = e3c.parent.e2c;
                                    E1Components1c<E1C1> p1 = p2.parent.e1c;
                                    // table iterators
                                    e1iter = new IEnumerator<int>[1];
                                    tables1id = new ulong[1][];
                                    e1c1iter = new IndexEnumerator<E1C1>();
                                    e1iter[0] = e1c1iter;
                                    e2iter = new IEnumerator<int>[2];
                                    tables2id = new ulong[2][];
                                    e2c1iter = new IndexEnumerator<E2C1>();
                                    e2iter[0] = e2c1iter;
                                    e2c2iter = new IndexEnumerator<E2C2>();
                                    e2iter[1] = e2c2iter;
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
