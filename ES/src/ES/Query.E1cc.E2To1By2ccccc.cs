/*
 * Runs joined queries across two or three entities over component tables. Each query level holds
 * functions that take a caller's state object and return one typed table per component. Prepare
 * binds a level to a QueryExecutor in a Prepared object that keeps reusable iterators. Exec
 * fetches every table and gathers ids and row positions per entity level. It then matches each
 * level to the next with FillReferences and Join, and calls a Processor once per joined result
 * with ref access to every component. Scratch buffers are rented from the QueryExecutor and
 * returned in finally blocks, and any exception not yet handled is reported once and rethrown
 * wrapped.
 */
using System;
using System.Collections.Generic;

namespace ES
{
    public partial class Query
    {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
        {
            public partial class E1Components2cc<E1C1, E1C2>
                where E1C1 : IComponent, new()
                where E1C2 : IComponent, new()
            {
                public partial class Entity2JoinTo1By2<TS2> where TS2 : new()
                {
                    /// <summary>
                    /// Query level for a second entity that needs five components: it keeps the
                    /// level above it and one table selector per component, and Prepare binds these
                    /// to a QueryExecutor for running.
                    /// </summary>
                    public class E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new()
                        where E2C3 : IComponent, new()
                        where E2C4 : IComponent, new()
                        where E2C5 : IComponent, new()
                    {
                        /// <summary>
                        /// The level above; Prepared reaches entity 1's table selectors through its
                        /// e1c, and its key is passed to FillReferences together with entity 1's
                        /// E1C2 data when the two entities are matched.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent; 
                        /// <summary>
                        /// Each tableN turns the entity-2 state object given to Exec into the table
                        /// for the matching component; it is called afresh on every Exec, so the
                        /// state may hand back different tables between runs.
                        /// </summary>
                        public Func<TS2, Table<E2C1>> table1;
                        public Func<TS2, Table<E2C2>> table2;
                        public Func<TS2, Table<E2C3>> table3;
                        public Func<TS2, Table<E2C4>> table4;
                        public Func<TS2, Table<E2C5>> table5;

                        /// <summary>
                        /// Stores the arguments as given with no checks, so a null selector only
                        /// surfaces when Exec calls it.
                        /// </summary>
                        public E2Components5ccccc(Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4, Func<TS2, Table<E2C5>> table5)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                            this.table3 = table3;
                            this.table4 = table4;
                            this.table5 = table5;
                        }

                        /// <summary>
                        /// Each call builds a new Prepared with its own iterators and id arrays, so
                        /// two Prepared objects from the same level do not share per-run state.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>.Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// Holds the iterators and id arrays for one query so that Exec reuses them
                        /// on every call; each run overwrites their contents, and its scratch
                        /// buffers come from the QueryExecutor instead.
                        /// </summary>
                        public class Prepared
                        {
                            /// <summary>
                            /// Supplies the pooled buffers, the gather, fill and join steps and
                            /// exception reporting for every Exec.
                            /// </summary>
                            public QueryExecutor queryExecutor;
                            /// <summary>
                            /// The level this was prepared from; Exec reads its five selectors and,
                            /// through parent, entity 1's two.
                            /// </summary>
                            public Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c;
                            /// <summary>
                            /// Holds the same objects as e1c1iter and e1c2iter, in component order,
                            /// so GatherEntity can walk entity 1's tables as a group; index k lines
                            /// up with tables1id[k] and t1rows[k].
                            /// </summary>
                            private IEnumerator<int>[] e1iter;
                            /// <summary>
                            /// tables1id[k] is set to the ids array of entity 1's k-th table at the
                            /// start of each Exec, replacing the previous run's value.
                            /// </summary>
                            private ulong[][] tables1id;
                            private IndexEnumerator<E1C1> e1c1iter;
                            private IndexEnumerator<E1C2> e1c2iter;
                            /// <summary>
                            /// Entity-2 counterpart of e1iter, five entries from E2C1 to E2C5,
                            /// aligned by index with tables2id and t2rows.
                            /// </summary>
                            private IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter;
                            private IndexEnumerator<E2C2> e2c2iter;
                            private IndexEnumerator<E2C3> e2c3iter;
                            private IndexEnumerator<E2C4> e2c4iter;
                            private IndexEnumerator<E2C5> e2c5iter;

                            /// <summary>
                            /// Creates one IndexEnumerator per component and stores it both in its
                            /// typed field, which Exec uses to Reset it onto a table, and in the
                            /// untyped array handed to GatherEntity; both references point to the
                            /// same object.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                // Slot counts are fixed here: two for entity 1 and five for entity
                                // 2, the same counts Exec requests from GetIdxBufferList.
                                this.e1iter = new IEnumerator<int>[] { null, null };
                                this.tables1id = new ulong[2][];
                                e1c1iter = new IndexEnumerator<E1C1>(); this.e1iter[0] = e1c1iter;
                                e1c2iter = new IndexEnumerator<E1C2>(); this.e1iter[1] = e1c2iter;
                                this.e2iter = new IEnumerator<int>[] { null, null, null, null, null };
                                this.tables2id = new ulong[5][];
                                e2c1iter = new IndexEnumerator<E2C1>(); this.e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>(); this.e2iter[1] = e2c2iter;
                                e2c3iter = new IndexEnumerator<E2C3>(); this.e2iter[2] = e2c3iter;
                                e2c4iter = new IndexEnumerator<E2C4>(); this.e2iter[3] = e2c4iter;
                                e2c5iter = new IndexEnumerator<E2C5>(); this.e2iter[4] = e2c5iter;
                            }

                            /// <summary>
                            /// One run fetches the tables from ts1 and ts2, stops early if any
                            /// table yields nothing, and gathers each entity level. It then matches
                            /// entity 1 to entity 2 and calls f once per matched pair; gs reaches f
                            /// unchanged.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                var e2c = this.e2c;
                                var e1c = e2c.parent.e1c;
                                // Each table is fetched, its ids recorded, and its iterator reset
                                // onto it and advanced once, so GatherEntity receives every
                                // iterator already on its first element rather than before it.
                                var t1 = e1c.table1(ts1);
                                this.tables1id[0] = t1.ids;
                                this.e1c1iter.Reset(t1);
                                // A failed first MoveNext means the table yields nothing, and
                                // since every component is required no result can exist. Exec
                                // returns before any buffer is rented and f is never called; the
                                // same check follows each of the seven tables.
                                if (!this.e1c1iter.MoveNext()) return;
                                var t2 = e1c.table2(ts1);
                                this.tables1id[1] = t2.ids;
                                this.e1c2iter.Reset(t2);
                                if (!this.e1c2iter.MoveNext()) return;
                                var t3 = e2c.table1(ts2);
                                this.tables2id[0] = t3.ids;
                                this.e2c1iter.Reset(t3);
                                if (!this.e2c1iter.MoveNext()) return;
                                var t4 = e2c.table2(ts2);
                                this.tables2id[1] = t4.ids;
                                this.e2c2iter.Reset(t4);
                                if (!this.e2c2iter.MoveNext()) return;
                                var t5 = e2c.table3(ts2);
                                this.tables2id[2] = t5.ids;
                                this.e2c3iter.Reset(t5);
                                if (!this.e2c3iter.MoveNext()) return;
                                var t6 = e2c.table4(ts2);
                                this.tables2id[3] = t6.ids;
                                this.e2c4iter.Reset(t6);
                                if (!this.e2c4iter.MoveNext()) return;
                                var t7 = e2c.table5(ts2);
                                this.tables2id[4] = t7.ids;
                                this.e2c5iter.Reset(t7);
                                if (!this.e2c5iter.MoveNext()) return;

                                // Rented buffers: a list of two row-index buffers for entity 1's
                                // tables, five for entity 2's, and one id buffer per entity; the
                                // finally below returns all of them on every path, including a
                                // throw from f.
                                var qe = this.queryExecutor;
                                var t1rows = qe.GetIdxBufferList(2);
                                var t2rows = qe.GetIdxBufferList(5);
                                var e1ids = qe.GetIDBuffer();
                                var e2ids = qe.GetIDBuffer();
                                try
                                {
                                    // Each returned count n marks how many entries were filled:
                                    // for i below n, e1ids[i] is an entity id and t1rows[k][i] is
                                    // that entity's row in table k, which is how the callback
                                    // indexes t1.data and t2.data. For example, n1 = 3 means
                                    // entries 0 to 2 are used.
                                    var n1 = QueryExecutor.GatherEntity(e1ids, t1rows, this.tables1id, e1iter);
                                    var n2 = QueryExecutor.GatherEntity(e2ids, t2rows, this.tables2id, e2iter);
                                    // The join block runs only when n1 + n2 is above zero; with n1
                                    // at zero the seeding loop below does nothing.
                                    if (n1 + n2 > 0)
                                    {
                                        // Join scratch buffers are rented only when a join runs
                                        // and are released in the inner finally in reverse order.
                                        var joinIDS = qe.GetIDBuffer();
                                        var joinIdx2 = qe.GetIdxBuffer();
                                        var joinIdx1 = qe.GetIdxBuffer();
                                        var join1 = qe.GetJoinIdxBuffer();
                                        var join2 = qe.GetJoinIdxBuffer();
                                        // An exception that is already a HandledException passes
                                        // through unchanged; any other is reported once via
                                        // qe.HandleException and rethrown wrapped, so the outer
                                        // catch lets it through without reporting it a second
                                        // time.
                                        try
                                        {
                                            // First join
                                            for (int i1 = 0; i1 < n1; i1++)
                                            {
                                                // Seeds column 0 of join1 with each gathered
                                                // entity-1 index, so with n1 = 3 the rows start as
                                                // [0], [1], [2].
                                                join1[i1, 0] = i1;
                                            }

                                            // FillReferences reads entity 1's E1C2 components from
                                            // t2.data at rows t1rows[1], together with the parent
                                            // level's key, and fills joinIDS for the n1 rows to
                                            // match against e2ids. Column 0 of join2 is read back
                                            // below as the entity-1 index behind each entry.
                                            queryExecutor.FillReferences<E1C2>(joinIDS, n1, join1, join2, 0, t2.data, t1rows[1], e2c.parent.key, 1);
                                            // Join matches joinIDS against e2ids and returns the
                                            // match count; for match i, joinIdx1[i] picks a join2
                                            // row and joinIdx2[i] picks an entry in the gathered
                                            // entity-2 arrays.
                                            var nJoin = QueryExecutor.Join(joinIDS, n1, e2ids, n2, joinIdx1, joinIdx2);
                                            for (int i = 0; i < nJoin; ++i)
                                            {
                                                // Worked trace: if Join returned nJoin = 2 with
                                                // joinIdx1 = {2, 0} and joinIdx2 = {1, 4}, the first
                                                // call uses entity-1 index join2[2, 0] with entity-2
                                                // index 1, and the second uses join2[0, 0] with 4.
                                                int ii = joinIdx1[i];
                                                int i0 = join2[ii, 0];
                                                int i1 = joinIdx2[i];
                                                // Components are passed by ref into the tables' data
                                                // arrays, so any write f makes lands directly in the
                                                // stored component.
                                                f(gs,
                                                  e1ids[i0], ref t1.data[t1rows[0][i0]], ref t2.data[t1rows[1][i0]],
                                                  e2ids[i1], ref t3.data[t2rows[0][i1]], ref t4.data[t2rows[1][i1]], ref t5.data[t2rows[2][i1]], ref t6.data[t2rows[3][i1]], ref t7.data[t2rows[4][i1]]
                                                );
                                            }
                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception e) { qe.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                        finally
                                        {
                                            // Released in reverse of the order rented, before the
                                            // outer finally returns the id and row buffers.
                                            qe.ReleaseJoinIdxBuffer(join2);
                                            qe.ReleaseJoinIdxBuffer(join1);
                                            qe.ReleaseIdxBuffer(joinIdx2);
                                            qe.ReleaseIdxBuffer(joinIdx1);
                                            qe.ReleaseIDBuffer(joinIDS);
                                        }
                                    }
                                }
                                catch (QueryExecutor.HandledException) { throw; }
                                catch (Exception e) { qe.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                finally
                                {
                                    // Returns the buffers in reverse order of renting; the counts
                                    // 5 and 2 must match those given to GetIdxBufferList.
                                    qe.ReleaseIDBuffer(e2ids);
                                    qe.ReleaseIDBuffer(e1ids);
                                    qe.ReleaseIdxBufferList(t2rows, 5);
                                    qe.ReleaseIdxBufferList(t1rows, 2);
                                }
                            }
                            /// <summary>
                            /// Callback per joined result: the entity-1 id and its two components,
                            /// then the entity-2 id and its five components, every component by
                            /// ref; gs is whatever the caller passed to Exec.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2,
                                                                      ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4, ref E2C5 e2c5);
                        }
                    }

                    public partial class E2Components7ccccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6, E2C7>
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new()
                        where E2C3 : IComponent, new()
                        where E2C4 : IComponent, new()
                        where E2C5 : IComponent, new()
                        where E2C6 : IComponent, new()
                        where E2C7 : IComponent, new()
                    {
                        /// <summary>
                        /// Same role as the five-component level but for seven entity-2 components:
                        /// the level above, then one selector per component E2C1 to E2C7, each
                        /// called with the entity-2 state.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent; 
                        public Func<TS2, Table<E2C1>> table1;
                        public Func<TS2, Table<E2C2>> table2;
                        public Func<TS2, Table<E2C3>> table3;
                        public Func<TS2, Table<E2C4>> table4;
                        public Func<TS2, Table<E2C5>> table5;
                        public Func<TS2, Table<E2C6>> table6;
                        public Func<TS2, Table<E2C7>> table7;

                        /// <summary>
                        /// Stores the eight arguments as given, with no checks.
                        /// </summary>
                        public E2Components7ccccccc(Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4, Func<TS2, Table<E2C5>> table5, Func<TS2, Table<E2C6>> table6, Func<TS2, Table<E2C7>> table7)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                            this.table3 = table3;
                            this.table4 = table4;
                            this.table5 = table5;
                            this.table6 = table6;
                            this.table7 = table7;
                        }

                        /// <summary>
                        /// Each call builds a new Prepared with its own iterators, as in the
                        /// five-component level.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components7ccccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6, E2C7>.Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components7ccccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6, E2C7>.Prepared(queryExecutor, this);
                        }

                        public partial class Prepared
                        {
                            /// <summary>
                            /// Source of pooled buffers and exception reporting for runs of this
                            /// Prepared.
                            /// </summary>
                            public QueryExecutor queryExecutor;
                            public Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components7ccccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6, E2C7> e2c;
                            /// <summary>
                            /// Two entity-1 iterators and seven entity-2 iterators are kept both
                            /// typed and in arrays; index k of each array lines up with the
                            /// matching tablesNid entry.
                            /// </summary>
                            private IEnumerator<int>[] e1iter;
                            private ulong[][] tables1id;
                            private IndexEnumerator<E1C1> e1c1iter;
                            private IndexEnumerator<E1C2> e1c2iter;
                            private IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter;
                            private IndexEnumerator<E2C2> e2c2iter;
                            private IndexEnumerator<E2C3> e2c3iter;
                            private IndexEnumerator<E2C4> e2c4iter;
                            private IndexEnumerator<E2C5> e2c5iter;
                            private IndexEnumerator<E2C6> e2c6iter;
                            private IndexEnumerator<E2C7> e2c7iter;

                            /// <summary>
                            /// Builds each IndexEnumerator once, storing the same object in its
                            /// typed field and in its array slot.
                            /// </summary>
                            public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components7ccccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6, E2C7> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                this.e1iter = new IEnumerator<int>[] { null, null };
                                this.tables1id = new ulong[2][];
                                e1c1iter = new IndexEnumerator<E1C1>(); this.e1iter[0] = e1c1iter;
                                e1c2iter = new IndexEnumerator<E1C2>(); this.e1iter[1] = e1c2iter;
                                // Seven slots in order E2C1 to E2C7, so index k of e2iter,
                                // tables2id and the iterator fields all refer to the same
                                // component.
                                this.e2iter = new IEnumerator<int>[] { null, null, null, null, null, null, null };
                                this.tables2id = new ulong[7][];
                                e2c1iter = new IndexEnumerator<E2C1>(); this.e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>(); this.e2iter[1] = e2c2iter;
                                e2c3iter = new IndexEnumerator<E2C3>(); this.e2iter[2] = e2c3iter;
                                e2c4iter = new IndexEnumerator<E2C4>(); this.e2iter[3] = e2c4iter;
                                e2c5iter = new IndexEnumerator<E2C5>(); this.e2iter[4] = e2c5iter;
                                e2c6iter = new IndexEnumerator<E2C6>(); this.e2iter[5] = e2c6iter;
                                e2c7iter = new IndexEnumerator<E2C7>(); this.e2iter[6] = e2c7iter;
                            }
                        }
                    }

                    public partial class E2Components3ccc<E2C1, E2C2, E2C3>
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new()
                        where E2C3 : IComponent, new()
                    {
                        public partial class Entity3JoinTo2By3<TS3> where TS3 : new()
                        {
                            public partial class E3Components4cccc<E3C1, E3C2, E3C3, E3C4>
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                                where E3C3 : IComponent, new()
                                where E3C4 : IComponent, new()
                            {
                                /// <summary>
                                /// Third level under the three-component entity-2 level; the
                                /// constructor stores the parent and four entity-3 selectors as
                                /// given, with no checks.
                                /// </summary>
                                public E3Components4cccc(Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3, Func<TS3, Table<E3C4>> table4)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                    this.table2 = table2;
                                    this.table3 = table3;
                                    this.table4 = table4;
                                }

                                /// <summary>
                                /// Each call returns a new Prepared holding its own iterators for
                                /// all three levels.
                                /// </summary>
                                public Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4>.Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4>.Prepared(queryExecutor, this);
                                }

                                /// <summary>
                                /// Holds per-level iterator groups of two, three and four entries,
                                /// with matching id arrays, which each Exec refills rather than
                                /// reallocates.
                                /// </summary>
                                public class Prepared
                                {
                                    public QueryExecutor queryExecutor;
                                    public Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4> e3c;
                                    private IEnumerator<int>[] e1iter;
                                    private ulong[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;
                                    private IndexEnumerator<E1C2> e1c2iter;
                                    private IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;
                                    private IndexEnumerator<E2C2> e2c2iter;
                                    private IndexEnumerator<E2C3> e2c3iter;
                                    /// <summary>
                                    /// Entity-3 group of four entries, E3C1 to E3C4, aligned by
                                    /// index with tables3id and t3rows.
                                    /// </summary>
                                    private IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;
                                    private IndexEnumerator<E3C2> e3c2iter;
                                    private IndexEnumerator<E3C3> e3c3iter;
                                    private IndexEnumerator<E3C4> e3c4iter;

                                    public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4> e3c)
                                    {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        // Walks the parent chain, e3c.parent.e2c and then
                                        // e2c.parent.e1c, to reach each higher level; Exec follows
                                        // the same chain to reach their selectors.
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;
                                        // Slot counts of two, three and four match the row-buffer
                                        // list sizes Exec requests for each level.
                                        this.e1iter = new IEnumerator<int>[] { null, null };
                                        this.tables1id = new ulong[2][];
                                        e1c1iter = new IndexEnumerator<E1C1>(); this.e1iter[0] = e1c1iter;
                                        e1c2iter = new IndexEnumerator<E1C2>(); this.e1iter[1] = e1c2iter;
                                        this.e2iter = new IEnumerator<int>[] { null, null, null };
                                        this.tables2id = new ulong[3][];
                                        e2c1iter = new IndexEnumerator<E2C1>(); this.e2iter[0] = e2c1iter;
                                        e2c2iter = new IndexEnumerator<E2C2>(); this.e2iter[1] = e2c2iter;
                                        e2c3iter = new IndexEnumerator<E2C3>(); this.e2iter[2] = e2c3iter;
                                        this.e3iter = new IEnumerator<int>[] { null, null, null, null };
                                        this.tables3id = new ulong[4][];
                                        e3c1iter = new IndexEnumerator<E3C1>(); this.e3iter[0] = e3c1iter;
                                        e3c2iter = new IndexEnumerator<E3C2>(); this.e3iter[1] = e3c2iter;
                                        e3c3iter = new IndexEnumerator<E3C3>(); this.e3iter[2] = e3c3iter;
                                        e3c4iter = new IndexEnumerator<E3C4>(); this.e3iter[3] = e3c4iter;
                                    }

                                    /// <summary>
                                    /// Three-entity run: the same steps as the two-entity Exec but
                                    /// over nine tables and with two joins, entity 1 to entity 2
                                    /// and then each matched pair to entity 3; f receives three ids
                                    /// and nine components.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        var e3c = this.e3c;
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;
                                        // Tables are fetched in order t1 to t9, entity 1's two,
                                        // then entity 2's three, then entity 3's four, and each is
                                        // reset and advanced once before the next.
                                        var t1 = e1c.table1(ts1);
                                        this.tables1id[0] = t1.ids;
                                        this.e1c1iter.Reset(t1);
                                        // Any table that yields nothing ends the run here, before
                                        // buffers are rented, so f is not called.
                                        if (!this.e1c1iter.MoveNext()) return;
                                        var t2 = e1c.table2(ts1);
                                        this.tables1id[1] = t2.ids;
                                        this.e1c2iter.Reset(t2);
                                        if (!this.e1c2iter.MoveNext()) return;
                                        var t3 = e2c.table1(ts2);
                                        this.tables2id[0] = t3.ids;
                                        this.e2c1iter.Reset(t3);
                                        if (!this.e2c1iter.MoveNext()) return;
                                        var t4 = e2c.table2(ts2);
                                        this.tables2id[1] = t4.ids;
                                        this.e2c2iter.Reset(t4);
                                        if (!this.e2c2iter.MoveNext()) return;
                                        var t5 = e2c.table3(ts2);
                                        this.tables2id[2] = t5.ids;
                                        this.e2c3iter.Reset(t5);
                                        if (!this.e2c3iter.MoveNext()) return;
                                        var t6 = e3c.table1(ts3);
                                        this.tables3id[0] = t6.ids;
                                        this.e3c1iter.Reset(t6);
                                        if (!this.e3c1iter.MoveNext()) return;
                                        var t7 = e3c.table2(ts3);
                                        this.tables3id[1] = t7.ids;
                                        this.e3c2iter.Reset(t7);
                                        if (!this.e3c2iter.MoveNext()) return;
                                        var t8 = e3c.table3(ts3);
                                        this.tables3id[2] = t8.ids;
                                        this.e3c3iter.Reset(t8);
                                        if (!this.e3c3iter.MoveNext()) return;
                                        var t9 = e3c.table4(ts3);
                                        this.tables3id[3] = t9.ids;
                                        this.e3c4iter.Reset(t9);
                                        if (!this.e3c4iter.MoveNext()) return;

                                        var qe = this.queryExecutor;
                                        // Row-buffer lists of size 2, 3 and 4, one list per level;
                                        // the finally returns them with the same counts.
                                        var t1rows = qe.GetIdxBufferList(2);
                                        var t2rows = qe.GetIdxBufferList(3);
                                        var t3rows = qe.GetIdxBufferList(4);
                                        var e1ids = qe.GetIDBuffer();
                                        var e2ids = qe.GetIDBuffer();
                                        var e3ids = qe.GetIDBuffer();
                                        try
                                        {
                                            // Each level is gathered separately into its own id
                                            // buffer and row lists; n1, n2 and n3 mark how many
                                            // entries of each are filled.
                                            var n1 = QueryExecutor.GatherEntity(e1ids, t1rows, this.tables1id, e1iter);
                                            var n2 = QueryExecutor.GatherEntity(e2ids, t2rows, this.tables2id, e2iter);
                                            var n3 = QueryExecutor.GatherEntity(e3ids, t3rows, this.tables3id, e3iter);
                                            // The joins run only when the three counts sum above
                                            // zero.
                                            if (n1 + n2 + n3 > 0)
                                            {
                                                var joinIDS = qe.GetIDBuffer();
                                                var joinIdx2 = qe.GetIdxBuffer();
                                                var joinIdx1 = qe.GetIdxBuffer();
                                                var join1 = qe.GetJoinIdxBuffer();
                                                var join2 = qe.GetJoinIdxBuffer();
                                                try
                                                {
                                                    // The inner try reports and wraps exceptions once,
                                                    // and the finally outside it returns the join
                                                    // buffers whether or not the catch rethrows.
                                                    try
                                                    {
                                                        // First join
                                                        for (int i1 = 0; i1 < n1; i1++)
                                                        {
                                                            // Seeds column 0 of join1 with each gathered
                                                            // entity-1 index, as in the two-entity query.
                                                            join1[i1, 0] = i1;
                                                        }

                                                        // First join: entity 1's E1C2 data at rows
                                                        // t1rows[1], together with e2c.parent.key, fills
                                                        // joinIDS for the n1 rows.
                                                        queryExecutor.FillReferences<E1C2>(joinIDS, n1, join1, join2, 0, t2.data, t1rows[1], e2c.parent.key, 1);
                                                        // nJoin is the number of entity-1 to entity-2
                                                        // matches; joinIdx1 and joinIdx2 index join2 rows
                                                        // and gathered entity-2 entries.
                                                        var nJoin = QueryExecutor.Join(joinIDS, n1, e2ids, n2, joinIdx1, joinIdx2);
                                                        // Afterward join1 row iJ holds [entity-1 index,
                                                        // entity-2 index] for match iJ. Writes go to join1
                                                        // while reads come from join2 and joinIdx, so
                                                        // rewriting join1 does not disturb the inputs. For
                                                        // example, if joinIdx1[0] = 2, join2[2, 0] = 2 and
                                                        // joinIdx2[0] = 4, row 0 becomes [2, 4].
                                                        for (int iJ = 0; iJ < nJoin; ++iJ)
                                                        {
                                                            // To get fast array access, put the once parameters in a two-dimensional array in the same order as the main loop.
                                                            int j1 = joinIdx1[iJ];
                                                            join1[iJ, 0] = join2[j1, 0];
                                                            join1[iJ, 1] = joinIdx2[iJ];
                                                        }
                                                        // Second join
                                                        queryExecutor.FillReferences<E2C3>(joinIDS, nJoin, join1, join2, 1, t5.data, t2rows[2], e3c.parent.key, 2);
                                                        // For the second join, FillReferences reads entity
                                                        // 2's E2C3 data at rows t2rows[2], together with
                                                        // e3c.parent.key, over the nJoin pair rows; Join
                                                        // then matches those ids against e3ids and returns
                                                        // nJoin2.
                                                        var nJoin2 = QueryExecutor.Join(joinIDS, nJoin, e3ids, n3, joinIdx1, joinIdx2);
                                                        for (int i = 0; i < nJoin2; ++i)
                                                        {
                                                            // The join2 row picked by joinIdx1 carries both
                                                            // earlier indexes: column 0 is read as the entity-1
                                                            // index i0 and column 1 as the entity-2 index i1,
                                                            // while i2 comes from joinIdx2 and indexes entity
                                                            // 3's gathered arrays.
                                                            int ii = joinIdx1[i];
                                                            int i0 = join2[ii, 0];
                                                            int i1 = join2[ii, 1];
                                                            int i2 = joinIdx2[i];
                                                            // All nine components are passed by ref into their
                                                            // tables' data arrays, so changes f makes are stored
                                                            // in place.
                                                            f(gs,
                                                              e1ids[i0], ref t1.data[t1rows[0][i0]], ref t2.data[t1rows[1][i0]],
                                                              e2ids[i1], ref t3.data[t2rows[0][i1]], ref t4.data[t2rows[1][i1]], ref t5.data[t2rows[2][i1]],
                                                              e3ids[i2], ref t6.data[t3rows[0][i2]], ref t7.data[t3rows[1][i2]], ref t8.data[t3rows[2][i2]], ref t9.data[t3rows[3][i2]]);
                                                        }
                                                    }
                                                    catch (QueryExecutor.HandledException) { throw; }
                                                    catch (Exception e) { qe.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                                }
                                                finally
                                                {
                                                    // Join buffers are returned in reverse of renting,
                                                    // before the outer finally returns the id and row
                                                    // buffers.
                                                    qe.ReleaseJoinIdxBuffer(join2);
                                                    qe.ReleaseJoinIdxBuffer(join1);
                                                    qe.ReleaseIdxBuffer(joinIdx2);
                                                    qe.ReleaseIdxBuffer(joinIdx1);
                                                    qe.ReleaseIDBuffer(joinIDS);
                                                }
                                            }
                                        }
                                        catch (QueryExecutor.HandledException) { throw; }
                                        catch (Exception e) { qe.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                        finally
                                        {
                                            // Returns the id buffers and then the row lists in
                                            // reverse order, using the counts 4, 3 and 2 that were
                                            // passed when they were rented.
                                            qe.ReleaseIDBuffer(e3ids);
                                            qe.ReleaseIDBuffer(e2ids);
                                            qe.ReleaseIDBuffer(e1ids);
                                            qe.ReleaseIdxBufferList(t3rows, 4);
                                            qe.ReleaseIdxBufferList(t2rows, 3);
                                            qe.ReleaseIdxBufferList(t1rows, 2);
                                        }
                                    }
                                    /// <summary>
                                    /// Callback per joined triple: each entity's id followed by its
                                    /// components by ref, in level order 1, 2, 3; gs is passed
                                    /// through unchanged from Exec.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2,
                                                                              ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3,
                                                                              ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3, ref E3C4 e3c4);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
