/*
 * Runs the query stage in which one E1 component set is joined by ID to an E2 entity carrying five
 * components, plus the further stage that joins a third entity through a key read from E2's fifth
 * component. Builder classes only store their parent link and table selectors, which are functions
 * from a state value (TS1, TS2 or TS3) to a Table. Prepare turns a builder into a Prepared object
 * that owns reusable enumerators. Exec fetches each table from the passed state, gathers entities
 * per entity type into pooled QueryExecutor buffers, joins them by id and calls a Processor with
 * refs into the table data arrays. Pooled buffers are returned in finally blocks, and failures in
 * the gather, join and callback steps reach the caller as QueryExecutor.HandledException.
 */
using System;
using System.Collections.Generic;

namespace ES {
    public partial class Query {

        #region -- Entity1

        #region Clauses: join0 -> by0 -> components1 -> execute -> join1 -> [execute]

        public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {

            public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {

                public partial class Entity2JoinTo1ByID<TS2> where TS2 : new() {

                    #region Entity2 (Components5ccccc) - execute & join to Entity3

                    public partial class E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() where E2C5 : IComponent, new() {

                        /// <summary>
                        /// Link back to the Entity2 join step; Prepared walks parent.e1c to reach
                        /// the E1 component builder and its table1 selector.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent;
                        /// <summary>
                        /// Selectors that map the TS2 state to the five E2 component tables; Exec
                        /// calls each one on every run, so a run sees whatever tables the state
                        /// holds at that moment.
                        /// </summary>
                        public Func<TS2, Table<E2C1>> table1; public Func<TS2, Table<E2C2>> table2; public Func<TS2, Table<E2C3>> table3; public Func<TS2, Table<E2C4>> table4; public Func<TS2, Table<E2C5>> table5;
                        public E2Components5ccccc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4, Func<TS2, Table<E2C5>> table5) { this.parent = parent; this.table1 = table1; this.table2 = table2; this.table3 = table3; this.table4 = table4; this.table5 = table5; }

                        /// <summary>
                        /// Creates the prepared form, whose constructor allocates the enumerators
                        /// and id-slot arrays once so that later Exec calls reuse them instead of
                        /// allocating per run.
                        /// </summary>
                        public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }
                        /// <summary>
                        /// Starts the third-entity stage: key is applied to a matched E2's fifth
                        /// component to get the ulong that the E3 Exec then matches against E3
                        /// entity ids.
                        /// </summary>
                        public Entity3JoinTo2By5<TS3> Join<TS3>(Func<TS2, Table<E2C5>> joinTable, Func<E2C5, ulong> key) where TS3 : new() { return new Entity3JoinTo2By5<TS3>(this, joinTable, key); }


                        /// <summary>
                        /// Runnable form of this E1 + E2 query. Its enumerators and id-slot arrays
                        /// are fields that Exec resets and overwrites on each call, so nothing from
                        /// one run is read by the next.
                        /// </summary>
                        public class Prepared {

                            public QueryExecutor queryExecutor;
                            public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c;

                            // E1
                            private IEnumerator<int>[] e1iter;
                            /// <summary>
                            /// One slot per E1 component table; Exec stores each table's ids array
                            /// here, and GatherEntity reads it alongside e1iter at the same
                            /// position.
                            /// </summary>
                            private ulong[][] tables1id;
                            private IndexEnumerator<E1C1> e1c1iter;

                            // E2
                            private IEnumerator<int>[] e2iter;
                            /// <summary>
                            /// Five slots, slot k holding the ids array of the table for component
                            /// k+1 and paired with e2iter[k]; the same k selects the index list
                            /// e2c1indices0[k] that addresses that table's data in Exec.
                            /// </summary>
                            private ulong[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter; private IndexEnumerator<E2C2> e2c2iter; private IndexEnumerator<E2C3> e2c3iter; private IndexEnumerator<E2C4> e2c4iter; private IndexEnumerator<E2C5> e2c5iter;

                            /// <summary>
                            /// Wires each typed IndexEnumerator into the untyped e1iter/e2iter
                            /// arrays, so GatherEntity can walk them generically while Exec still
                            /// resets them through the typed fields.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c) {

                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;

                                Entity1JoinTo0By0<TS1>.E1Components1c<E1C1> e1c = e2c.parent.e1c;

                                e1iter = new IEnumerator<int>[1];
                                tables1id = new ulong[1][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;

                                e2iter = new IEnumerator<int>[5];
                                tables2id = new ulong[5][];
                                e2c1iter = new IndexEnumerator<E2C1>(); e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>(); e2iter[1] = e2c2iter;
                                e2c3iter = new IndexEnumerator<E2C3>(); e2iter[2] = e2c3iter;
                                e2c4iter = new IndexEnumerator<E2C4>(); e2iter[3] = e2c4iter;
                                e2c5iter = new IndexEnumerator<E2C5>(); e2iter[4] = e2c5iter;

                            }

                            /// <summary>
                            /// Callback invoked once per joined E1/E2 pair; the component arguments
                            /// are refs into the tables' data arrays, so assignments made through
                            /// them change the stored components.
                            /// </summary>
                            public delegate void Processor<GS>(
                                GS gs,
                                ulong e1id, ref E1C1 e1c1,
                                ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4, ref E2C5 e2c5
                            );

                            /// <summary>
                            /// Runs the query against the tables chosen by ts1 and ts2 and calls f
                            /// for each E2 whose reference matches an E1 id. Tables are fetched and
                            /// their enumerators reset one component at a time, and the first
                            /// enumerator that yields nothing ends the call at once.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {

                                Entity1JoinTo0By0<TS1>.E1Components1c<E1C1> e1c = this.e2c.parent.e1c;
                                Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c = this.e2c;

                                Table<E1C1> tables1c1 = e1c.table1(ts1);
                                tables1id[0] = tables1c1.ids;
                                e1c1iter.Reset(tables1c1);

                                // A false first MoveNext means the table has no rows, so no result
                                // is possible; returning here happens before any pooled buffer is
                                // taken, so nothing needs releasing.
                                if (!e1c1iter.MoveNext()) { return; }

                                Table<E2C1> tables2c1 = e2c.table1(ts2);
                                tables2id[0] = tables2c1.ids;
                                e2c1iter.Reset(tables2c1);

                                if (!e2c1iter.MoveNext()) { return; }

                                Table<E2C2> tables2c2 = e2c.table2(ts2);
                                tables2id[1] = tables2c2.ids;
                                e2c2iter.Reset(tables2c2);

                                if (!e2c2iter.MoveNext()) { return; }

                                Table<E2C3> tables2c3 = e2c.table3(ts2);
                                tables2id[2] = tables2c3.ids;
                                e2c3iter.Reset(tables2c3);

                                if (!e2c3iter.MoveNext()) { return; }

                                Table<E2C4> tables2c4 = e2c.table4(ts2);
                                tables2id[3] = tables2c4.ids;
                                e2c4iter.Reset(tables2c4);

                                if (!e2c4iter.MoveNext()) { return; }

                                Table<E2C5> tables2c5 = e2c.table5(ts2);
                                tables2id[4] = tables2c5.ids;
                                e2c5iter.Reset(tables2c5);

                                if (!e2c5iter.MoveNext()) { return; }

                                // Pooled index lists, one int array per component (1 for E1, 5 for
                                // E2); the same counts are passed back to ReleaseIdxBufferList in
                                // the finally block.
                                int[][] e1c1indices0 = queryExecutor.GetIdxBufferList(1);
                                int[][] e2c1indices0 = queryExecutor.GetIdxBufferList(5);

                                // Pooled id buffers that GatherEntity fills with the ids of the
                                // gathered E1 and E2 entities respectively.
                                ulong[] idBuffer1 = queryExecutor.GetIDBuffer();
                                ulong[] idBuffer2 = queryExecutor.GetIDBuffer();

                                try {

                                    // Each GatherEntity call returns how many entity rows it
                                    // wrote: row r has id idBuffer[r] and, for component k, its
                                    // data slot at indices0[k][r], which is how the callback
                                    // arguments are located later.
                                    int iterCount = QueryExecutor.GatherEntity(idBuffer1, e1c1indices0, tables1id, e1iter);
                                    int iterCount2 = QueryExecutor.GatherEntity(idBuffer2, e2c1indices0, tables2id, e2iter);


                                    // Skips the join only when both gathers found nothing; if just
                                    // one side is empty, the join still runs with that side's
                                    // count of zero.
                                    if (iterCount + iterCount2 > 0) {
                                        // Join-stage buffers are taken only here, so they get
                                        // their own try/finally nested inside the outer one.
                                        ulong[] idBufferResult = queryExecutor.GetIDBuffer();
                                        int[] joinMatchIdxBuffer = queryExecutor.GetIdxBuffer();
                                        int[] joinMatchEntIdxBuffer1 = queryExecutor.GetIdxBuffer();

                                        int[,] e1c1indices1 = queryExecutor.GetJoinIdxBuffer();
                                        int[,] e2c1indices1 = queryExecutor.GetJoinIdxBuffer();

                                        try
                                        {


                                        // Column 0 of e1c1indices1 gets each E1 row's own
                                        // position, e.g. iterCount 3 gives rows 0, 1, 2; this row
                                        // index is what the callback loop later reads back as b.
                                        for (int i = 0; i < iterCount; ++i) { e1c1indices1[i, 0] = i; }

                                        // Fills idBufferResult with one id per E1 row, taken from
                                        // tables1c1.ids through the E1 index list, and fills
                                        // e2c1indices1; the loop below reads e2c1indices1[ji, 0]
                                        // as the E1 row, so that column has to line up with the
                                        // idBufferResult order.
                                        queryExecutor.FillIDReferences(idBufferResult, iterCount, e1c1indices1, e2c1indices1, 0, tables1c1.ids, e1c1indices0[0], 1);

                                        // Matches the E1 id list against the gathered E2 ids: for
                                        // match i, joinMatchIdxBuffer[i] is a row of
                                        // idBufferResult and joinMatchEntIdxBuffer1[i] is a row of
                                        // idBuffer2, and the return value counts the matches.
                                        int matchCount = QueryExecutor.Join(idBufferResult, iterCount, idBuffer2, iterCount2, joinMatchIdxBuffer, joinMatchEntIdxBuffer1);

                                        for (int i = 0; i < matchCount; ++i) {
                                            int ji = joinMatchIdxBuffer[i];
                                            // Maps the matched row back to E1 row b, while bj is
                                            // the E2 row; e.g. a match with ji 2 and bj 5, where
                                            // e2c1indices1[2, 0] = 1, pairs E1 row 1 with E2 row
                                            // 5.
                                            int b = e2c1indices1[ji, 0];
                                            int bj = joinMatchEntIdxBuffer1[i];

                                            // Each ref indexes a table's data array through that
                                            // table's own index list, because one entity sits at a
                                            // different slot in each component table.
                                            f(gs, idBuffer1[b], ref tables1c1.data[e1c1indices0[0][b]], idBuffer2[bj], ref tables2c1.data[e2c1indices0[0][bj]], ref tables2c2.data[e2c1indices0[1][bj]], ref tables2c3.data[e2c1indices0[2][bj]], ref tables2c4.data[e2c1indices0[3][bj]], ref tables2c5.data[e2c1indices0[4][bj]]);
                                        }


                                        }
                                        catch(QueryExecutor.HandledException e)
                                        {
                                            // Already reported further in, so it passes through
                                            // unchanged; handling it here again would report the
                                            // same failure twice.
                                            throw;
                                        }
                                        catch(Exception e)
                                        {
                                            // Any other failure, including one thrown by f, is
                                            // reported once to the executor and then wrapped,
                                            // which makes the outer catch pass it through
                                            // untouched.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally
                                        {
                                            // Releases the join-stage buffers in reverse order of
                                            // taking them, on success and on failure alike.
                                            queryExecutor.ReleaseJoinIdxBuffer(e2c1indices1);
                                            queryExecutor.ReleaseJoinIdxBuffer(e1c1indices1);

                                            queryExecutor.ReleaseIdxBuffer(joinMatchEntIdxBuffer1);
                                            queryExecutor.ReleaseIdxBuffer(joinMatchIdxBuffer);
                                            queryExecutor.ReleaseIDBuffer(idBufferResult);
                                        }
                                    }

                                } 
                                catch(QueryExecutor.HandledException e)
                                {
                                    throw;
                                }
                                catch(Exception e)
                                {
                                    // Reports and wraps anything thrown in the outer try that is
                                    // not already a HandledException, such as a failure inside
                                    // GatherEntity.
                                    queryExecutor.HandleException(e);
                                    throw new QueryExecutor.HandledException(e);
                                }
                                finally
                                {
                                    // Returns the gather buffers and index lists to the pool; the
                                    // list counts match those they were taken with.
                                    queryExecutor.ReleaseIDBuffer(idBuffer2);
                                    queryExecutor.ReleaseIDBuffer(idBuffer1);
                                    queryExecutor.ReleaseIdxBufferList(e2c1indices0, 5);
                                    queryExecutor.ReleaseIdxBufferList(e1c1indices0, 1);
                                }

                            }
                        }


                        #region Join - E2(5ccccc).Join(E3)

                        public partial class Entity3JoinTo2By5<TS3> where TS3 : new() {

                            /// <summary>
                            /// Join stage from E2 to E3: keeps the E2 builder, a selector for the
                            /// E2 table holding the key component, and the key function that turns
                            /// that component into the referenced E3 id.
                            /// </summary>
                            public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c;
                            public Func<TS2, Table<E2C5>> joinTable; public Func<E2C5, ulong> key;

                            public Entity3JoinTo2By5(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c, Func<TS2, Table<E2C5>> joinTable, Func<E2C5, ulong> key) { this.e2c = e2c; this.joinTable = joinTable; this.key = key; }

                            /// <summary>
                            /// Each overload fixes how many component tables E3 must have and
                            /// returns the builder for that count.
                            /// </summary>
                            public E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) where E3C1 : IComponent, new() where E3C2 : IComponent, new() { return new E3Components2cc<E3C1, E3C2>(this, table1, table2); }
                            public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new() { return new E3Components1c<E3C1>(this, table1); }
                            public E3Components4cccc<E3C1, E3C2, E3C3, E3C4> Components<E3C1, E3C2, E3C3, E3C4>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3, Func<TS3, Table<E3C4>> table4) where E3C1 : IComponent, new() where E3C2 : IComponent, new() where E3C3 : IComponent, new() where E3C4 : IComponent, new() { return new E3Components4cccc<E3C1, E3C2, E3C3, E3C4>(this, table1, table2, table3, table4); }


                            #region Entity3 (Components2cc)

                            /// <summary>
                            /// Builder for an E3 that carries two components; parent leads back
                            /// through e2c to the E2 and E1 builders, whose selectors Exec also
                            /// calls.
                            /// </summary>
                            public class E3Components2cc<E3C1, E3C2> where E3C1 : IComponent, new() where E3C2 : IComponent, new() {
                                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Entity3JoinTo2By5<TS3> parent;
                                public Func<TS3, Table<E3C1>> table1; public Func<TS3, Table<E3C2>> table2;
                                public E3Components2cc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Entity3JoinTo2By5<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) { this.parent = parent; this.table1 = table1; this.table2 = table2; }

                                public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }


                                /// <summary>
                                /// Runnable form of the three-entity query. It holds enumerators
                                /// and id slots for all three entities (1 + 5 + 2 component
                                /// tables), which Exec resets and overwrites on each call.
                                /// </summary>
                                public class Prepared {

                                    public QueryExecutor queryExecutor;
                                    public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Entity3JoinTo2By5<TS3>.E3Components2cc<E3C1, E3C2> e3c;
                                    // E1
                                    private IEnumerator<int>[] e1iter;
                                    private ulong[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;

                                    // E2
                                    private IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter; private IndexEnumerator<E2C2> e2c2iter; private IndexEnumerator<E2C3> e2c3iter; private IndexEnumerator<E2C4> e2c4iter; private IndexEnumerator<E2C5> e2c5iter;

                                    // E3
                                    private IEnumerator<int>[] e3iter;
                                    /// <summary>
                                    /// Two slots for the E3 component tables, paired by position
                                    /// with e3iter and with the index lists in e3c1indices0.
                                    /// </summary>
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter; private IndexEnumerator<E3C2> e3c2iter;


                                    /// <summary>
                                    /// Same wiring as the two-entity Prepared, plus two E3
                                    /// enumerators; the array sizes here match the counts passed to
                                    /// GetIdxBufferList and ReleaseIdxBufferList in Exec.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Entity3JoinTo2By5<TS3>.E3Components2cc<E3C1, E3C2> e3c) {

                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;

                                        Entity1JoinTo0By0<TS1>.E1Components1c<E1C1> e1c = e3c.parent.e2c.parent.e1c;

                                        e1iter = new IEnumerator<int>[1];
                                        tables1id = new ulong[1][];
                                        e1c1iter = new IndexEnumerator<E1C1>();
                                        e1iter[0] = e1c1iter;

                                        e2iter = new IEnumerator<int>[5];
                                        tables2id = new ulong[5][];
                                        e2c1iter = new IndexEnumerator<E2C1>(); e2iter[0] = e2c1iter;
                                        e2c2iter = new IndexEnumerator<E2C2>(); e2iter[1] = e2c2iter;
                                        e2c3iter = new IndexEnumerator<E2C3>(); e2iter[2] = e2c3iter;
                                        e2c4iter = new IndexEnumerator<E2C4>(); e2iter[3] = e2c4iter;
                                        e2c5iter = new IndexEnumerator<E2C5>(); e2iter[4] = e2c5iter;

                                        e3iter = new IEnumerator<int>[2];
                                        tables3id = new ulong[2][];
                                        e3c1iter = new IndexEnumerator<E3C1>(); e3iter[0] = e3c1iter;
                                        e3c2iter = new IndexEnumerator<E3C2>(); e3iter[1] = e3c2iter;
                                    }

                                    /// <summary>
                                    /// Callback for each E1/E2/E3 triple that survives both joins;
                                    /// all component arguments are refs into the tables' data
                                    /// arrays.
                                    /// </summary>
                                    public delegate void Processor<GS>(
                                        GS gs,
                                        ulong e1id, ref E1C1 e1c1,
                                        ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4, ref E2C5 e2c5,
                                        ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2
                                    );

                                    /// <summary>
                                    /// Runs two joins in sequence: first E1 ids against E2
                                    /// references, then the key of each matched E2's fifth
                                    /// component against E3 ids. Each of the eight component tables
                                    /// is fetched and checked in turn, and an empty one ends the
                                    /// call before any buffer is taken.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {

                                        Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Entity3JoinTo2By5<TS3>.E3Components2cc<E3C1, E3C2> e3c = this.e3c;
                                        Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c = e3c.parent.e2c;
                                        Entity1JoinTo0By0<TS1>.E1Components1c<E1C1> e1c = e2c.parent.e1c;

                                        Table<E1C1> tables1c1 = e1c.table1(ts1);
                                        tables1id[0] = tables1c1.ids;
                                        e1c1iter.Reset(tables1c1);
                                        if (!e1c1iter.MoveNext()) { return; }

                                        Table<E2C1> tables2c1 = e2c.table1(ts2);
                                        tables2id[0] = tables2c1.ids;
                                        e2c1iter.Reset(tables2c1);
                                        if (!e2c1iter.MoveNext()) { return; }

                                        Table<E2C2> tables2c2 = e2c.table2(ts2);
                                        tables2id[1] = tables2c2.ids;
                                        e2c2iter.Reset(tables2c2);
                                        if (!e2c2iter.MoveNext()) { return; }

                                        Table<E2C3> tables2c3 = e2c.table3(ts2);
                                        tables2id[2] = tables2c3.ids;
                                        e2c3iter.Reset(tables2c3);
                                        if (!e2c3iter.MoveNext()) { return; }

                                        Table<E2C4> tables2c4 = e2c.table4(ts2);
                                        tables2id[3] = tables2c4.ids;
                                        e2c4iter.Reset(tables2c4);
                                        if (!e2c4iter.MoveNext()) { return; }

                                        Table<E2C5> tables2c5 = e2c.table5(ts2);
                                        tables2id[4] = tables2c5.ids;
                                        e2c5iter.Reset(tables2c5);
                                        if (!e2c5iter.MoveNext()) { return; }

                                        // E3 tables come from ts3, while the E1 and E2 tables
                                        // above come from ts1 and ts2.
                                        Table<E3C1> tables3c1 = e3c.table1(ts3);
                                        tables3id[0] = tables3c1.ids;
                                        e3c1iter.Reset(tables3c1);
                                        if (!e3c1iter.MoveNext()) { return; }

                                        Table<E3C2> tables3c2 = e3c.table2(ts3);
                                        tables3id[1] = tables3c2.ids;
                                        e3c2iter.Reset(tables3c2);
                                        if (!e3c2iter.MoveNext()) { return; }

                                        // One pooled index list per entity, sized 1, 5 and 2 to
                                        // match the component counts and the release calls in
                                        // finally.
                                        int[][] e1c1indices0 = queryExecutor.GetIdxBufferList(1);
                                        int[][] e2c1indices0 = queryExecutor.GetIdxBufferList(5);
                                        int[][] e3c1indices0 = queryExecutor.GetIdxBufferList(2);

                                        ulong[] idBuffer1 = queryExecutor.GetIDBuffer();
                                        ulong[] idBuffer2 = queryExecutor.GetIDBuffer();
                                        ulong[] idBuffer3 = queryExecutor.GetIDBuffer();

                                        try {
                                        int iterCount = QueryExecutor.GatherEntity(idBuffer1, e1c1indices0, tables1id, e1iter);
                                        int iterCount2 = QueryExecutor.GatherEntity(idBuffer2, e2c1indices0, tables2id, e2iter);
                                        int iterCount3 = QueryExecutor.GatherEntity(idBuffer3, e3c1indices0, tables3id, e3iter);

                                        // The join stage is skipped only when all three gathers
                                        // found nothing.
                                        if (iterCount + iterCount2 + iterCount3 > 0) {
                                            ulong[] idBufferResult = queryExecutor.GetIDBuffer();
                                            int[] joinMatchIdxBuffer = queryExecutor.GetIdxBuffer();
                                            int[] joinMatchEntIdxBuffer1 = queryExecutor.GetIdxBuffer();

                                            int[,] e1c1indices1 = queryExecutor.GetJoinIdxBuffer();
                                            int[,] e2c1indices1 = queryExecutor.GetJoinIdxBuffer();

                                            try {

                                            // The first stage is the same as in the two-entity
                                            // query: identity rows for E1, then E1 ids filled into
                                            // idBufferResult.
                                            for (int i = 0; i < iterCount; ++i) { e1c1indices1[i, 0] = i; }
                                            queryExecutor.FillIDReferences(idBufferResult, iterCount, e1c1indices1, e2c1indices1, 0, tables1c1.ids, e1c1indices0[0], 1);

                                            // matchCount counts E1/E2 pairs; for each pair,
                                            // joinMatchIdxBuffer gives the idBufferResult row and
                                            // joinMatchEntIdxBuffer1 gives the E2 row.
                                            int matchCount = QueryExecutor.Join(idBufferResult, iterCount, idBuffer2, iterCount2, joinMatchIdxBuffer, joinMatchEntIdxBuffer1);

                                            // Now, e2 contains a single set of e1, e2 pairs. Now we collect all those referenced by e3 to perform the final join...
                                            for (int i = 0; i < matchCount; ++i) {
                                                int ji = joinMatchIdxBuffer[i];
                                                // Reuses e1c1indices1 as a two-column pair table:
                                                // e.g. match 0 with ji 3, e2c1indices1[3, 0] = 4 and
                                                // E2 row 7 stores (4, 7) in row 0, so the first
                                                // matchCount rows hold the E1 and E2 rows of every
                                                // pair. The loop reads e2c1indices1 while it still
                                                // holds the first stage's rows, before
                                                // FillReferences is given it again.
                                                e1c1indices1[i, 0] = e2c1indices1[ji, 0]; e1c1indices1[i, 1] = joinMatchEntIdxBuffer1[i]; // copy forward
                                            }

                                            // Rewrites idBufferResult with one reference per pair,
                                            // obtained by applying the stage's key function to the
                                            // pair's E2C5 component found through e2c1indices0[4].
                                            // The final loop reads columns 0 and 1 of e2c1indices1
                                            // as E1 and E2 rows, so that table has to follow the
                                            // new idBufferResult order.
                                            queryExecutor.FillReferences<E2C5>(idBufferResult, matchCount, e1c1indices1, e2c1indices1, 1, tables2c5.data, e2c1indices0[4], e3c.parent.key, 2);

                                            // Reuses both match buffers: after this call they
                                            // describe pair-to-E3 matches, and their first-stage
                                            // contents are no longer needed because the pairs were
                                            // copied forward.
                                            int matchCount2 = QueryExecutor.Join(idBufferResult, matchCount, idBuffer3, iterCount3, joinMatchIdxBuffer, joinMatchEntIdxBuffer1);

                                            for (int i = 0; i < matchCount2; ++i) {
                                                int ji = joinMatchIdxBuffer[i];
                                                // b and bj come from pair row ji, and bk is the E3
                                                // row; e.g. ji 0 holding (4, 7) with bk 2 joins E1
                                                // row 4, E2 row 7 and E3 row 2.
                                                int b = e2c1indices1[ji, 0];
                                                int bj = e2c1indices1[ji, 1];
                                                int bk = joinMatchEntIdxBuffer1[i];
                                                
                                                // Component refs for all three entities, each
                                                // reached through its own table's index list.
                                                f(gs, idBuffer1[b], ref tables1c1.data[e1c1indices0[0][b]], idBuffer2[bj], ref tables2c1.data[e2c1indices0[0][bj]], ref tables2c2.data[e2c1indices0[1][bj]], ref tables2c3.data[e2c1indices0[2][bj]], ref tables2c4.data[e2c1indices0[3][bj]], ref tables2c5.data[e2c1indices0[4][bj]], idBuffer3[bk], ref tables3c1.data[e3c1indices0[0][bk]], ref tables3c2.data[e3c1indices0[1][bk]]);
                                            }
                                            }
                                            catch(QueryExecutor.HandledException e)
                                            {
                                                // Already wrapped by an inner step, so it passes
                                                // through and is reported only once.
                                                throw;
                                            }
                                            catch(Exception e)
                                            {
                                                queryExecutor.HandleException(e);
                                                throw new QueryExecutor.HandledException(e);
                                            }
                                            finally
                                            {

                                            // Join-stage buffers go back to the pool whatever the
                                            // outcome.
                                            queryExecutor.ReleaseJoinIdxBuffer(e2c1indices1);
                                            queryExecutor.ReleaseJoinIdxBuffer(e1c1indices1);

                                            queryExecutor.ReleaseIdxBuffer(joinMatchEntIdxBuffer1);
                                            queryExecutor.ReleaseIdxBuffer(joinMatchIdxBuffer);
                                            queryExecutor.ReleaseIDBuffer(idBufferResult);
                                            }
                                        }

                                        } 
                                        catch(QueryExecutor.HandledException e)
                                        {
                                            throw;
                                        }
                                        catch(Exception e)
                                        {
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally
                                        {
                                            // Releases all three id buffers and index lists; the
                                            // list counts 2, 5 and 1 equal the sizes that were
                                            // requested.
                                            queryExecutor.ReleaseIDBuffer(idBuffer3);
                                            queryExecutor.ReleaseIDBuffer(idBuffer2);
                                            queryExecutor.ReleaseIDBuffer(idBuffer1);

                                            queryExecutor.ReleaseIdxBufferList(e3c1indices0, 2);
                                            queryExecutor.ReleaseIdxBufferList(e2c1indices0, 5);
                                            queryExecutor.ReleaseIdxBufferList(e1c1indices0, 1);
                                        }


                                    }

                                }

                            }

                            #endregion

                            #region Entity3 (Components1c)

                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {

                                /// <summary>
                                /// Builder for an E3 with a single component; its link back goes
                                /// through the same Entity3JoinTo2By5 stage as the two-component
                                /// builder.
                                /// </summary>
                                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Entity3JoinTo2By5<TS3> parent;
                                public Func<TS3, Table<E3C1>> table1;
                                public E3Components1c(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Entity3JoinTo2By5<TS3> parent, Func<TS3, Table<E3C1>> table1) { this.parent = parent; this.table1 = table1; }

                                /// <summary>
                                /// Creates the prepared form, which owns this query's enumerators.
                                /// </summary>
                                public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }

                                public partial class Prepared {

                                    public QueryExecutor queryExecutor;
                                    public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Entity3JoinTo2By5<TS3>.E3Components1c<E3C1> e3c;
                                    // E1
                                    private IEnumerator<int>[] e1iter;
                                    private ulong[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;

                                    // E2
                                    private IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter; private IndexEnumerator<E2C2> e2c2iter; private IndexEnumerator<E2C3> e2c3iter; private IndexEnumerator<E2C4> e2c4iter; private IndexEnumerator<E2C5> e2c5iter;

                                    // E3
                                    private IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;

                                    /// <summary>
                                    /// Sets up 1 + 5 + 1 enumerators and id slots, one per
                                    /// component table, in the same layout as the two-component
                                    /// Prepared but with a single E3 slot.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Entity3JoinTo2By5<TS3>.E3Components1c<E3C1> e3c) {

                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;

                                        Entity1JoinTo0By0<TS1>.E1Components1c<E1C1> e1c = e3c.parent.e2c.parent.e1c;

                                        e1iter = new IEnumerator<int>[1];
                                        tables1id = new ulong[1][];
                                        e1c1iter = new IndexEnumerator<E1C1>();
                                        e1iter[0] = e1c1iter;

                                        e2iter = new IEnumerator<int>[5];
                                        tables2id = new ulong[5][];
                                        e2c1iter = new IndexEnumerator<E2C1>(); e2iter[0] = e2c1iter;
                                        e2c2iter = new IndexEnumerator<E2C2>(); e2iter[1] = e2c2iter;
                                        e2c3iter = new IndexEnumerator<E2C3>(); e2iter[2] = e2c3iter;
                                        e2c4iter = new IndexEnumerator<E2C4>(); e2iter[3] = e2c4iter;
                                        e2c5iter = new IndexEnumerator<E2C5>(); e2iter[4] = e2c5iter;

                                        e3iter = new IEnumerator<int>[1];
                                        tables3id = new ulong[1][];
                                        e3c1iter = new IndexEnumerator<E3C1>(); e3iter[0] = e3c1iter;
                                    }

                                }

                            }

                            #endregion

                        }

                        #endregion

                    }

                    #endregion

                }

            }

        }

        #endregion

        #endregion

    }

}
