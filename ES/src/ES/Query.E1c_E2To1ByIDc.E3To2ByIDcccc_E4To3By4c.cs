/*
 * Builds and runs joined queries over entity component tables. Builder objects store selector
 * functions that take a per-entity-type state object (TS1..TS4) and return a component Table.
 * Prepare binds a builder to a QueryExecutor and allocates reusable iterators. Exec then gathers
 * entity ids per entity type and joins E1, E2 and E3 step by step through their table ids. It
 * calls a Processor once per joined row, with ref access to each component's data. A further step
 * joins E4 against a ulong key read from E3's fourth component. Scratch buffers come from the
 * QueryExecutor and go back in finally blocks; exceptions are reported to it once and wrapped.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using static ES.QueryExecutor;
namespace ES
{
    // this class makes queries with *runtime configurable* arguments

    public partial class Query
    {
        // Bootstrapping from root (implicit), join another entity type
        public partial class Entity1JoinTo0By0<TS1>
            where TS1 : new()
        {
            // Components for entity type 1
            public partial class E1Components1c<E1C1>
                where E1C1 : IComponent, new()
            {
                // Joining E2 using entity ids
                public partial class Entity2JoinTo1ByID<TS2>
                    where TS2 : new()
                {
                    public partial class E2Components1c<E2C1>
                        where E2C1 : IComponent, new()
                    {
                        // Joining E3 using entity ids
                        public partial class Entity3JoinTo2ByID<TS3>
                            where TS3 : new()
                        {
                            // Components for entity type 3
                            public class E3Components4cccc<E3C1, E3C2, E3C3, E3C4>
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                                where E3C3 : IComponent, new()
                                where E3C4 : IComponent, new()
                            {
                                /// <summary>
                                /// Prepared follows parent.e2c and then e2c.parent.e1c to reach the
                                /// E2 and E1 selectors, so the whole builder chain must be in place
                                /// before Prepare is called.
                                /// </summary>
                                public Entity3JoinTo2ByID<TS3> parent;
                                /// <summary>
                                /// Each selector receives the TS3 state given to Exec and returns
                                /// one E3 component table. table1..table4 become slots 0..3 of the
                                /// E3 iterator, id-table and index arrays, and keep that order
                                /// everywhere.
                                /// </summary>
                                public Func<TS3, Table<E3C1>> table1;
                                public Func<TS3, Table<E3C2>> table2;
                                public Func<TS3, Table<E3C3>> table3;
                                public Func<TS3, Table<E3C4>> table4;

                                /// <summary>
                                /// Only stores the selectors. Tables are fetched when Exec runs, so
                                /// one builder sees whatever tables the state objects hold at each
                                /// run.
                                /// </summary>
                                public E3Components4cccc(Entity3JoinTo2ByID<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3, Func<TS3, Table<E3C4>> table4)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                    this.table2 = table2;
                                    this.table3 = table3;
                                    this.table4 = table4;
                                }
                                /// <summary>
                                /// Prepare creates the iterator objects once in the Prepared
                                /// constructor. Keep the returned Prepared and call Exec on it
                                /// repeatedly instead of preparing per run.
                                /// </summary>
                                public Entity3JoinTo2ByID<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4>.Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new Entity3JoinTo2ByID<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4>.Prepared(queryExecutor, this);
                                }
                                // Joining E4 by a key from component 4
                                public Entity3JoinTo2ByID<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4>.Entity4JoinTo3By4<TS4> Join<TS4>(Func<TS3, Table<E3C4>> joinTable, Func<E3C4, ulong> key) where TS4 : new()
                                {
                                    // The new node keeps this object as its E3 step. Its key turns
                                    // each E3C4 value into the ulong that the four-way Exec joins
                                    // against gathered E4 entity ids.
                                    return new Entity3JoinTo2ByID<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4>.Entity4JoinTo3By4<TS4>(this, joinTable, key);
                                }
                                /// <summary>
                                /// Runs the three-way join E1–E2–E3 by id. Its iterator and
                                /// id-table arrays belong to the instance and are reset by each
                                /// Exec, so calls on one instance share them.
                                /// </summary>
                                public class Prepared
                                {
                                    public QueryExecutor queryExecutor;
                                    public E3Components4cccc<E3C1, E3C2, E3C3, E3C4> e3c;

                                    /// <summary>
                                    /// Holds the same object as e1c1iter under the non-generic
                                    /// IEnumerator&lt;int&gt; type. GatherEntity can then walk any
                                    /// number of component tables, while Exec resets each one
                                    /// through its typed field.
                                    /// </summary>
                                    private IEnumerator<int>[] e1iter;
                                    /// <summary>
                                    /// Slot k receives the ids array of the k-th component table of
                                    /// E1. Exec refreshes it before GatherEntity reads it.
                                    /// </summary>
                                    private ulong[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;
                                    private IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;
                                    private IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;
                                    private IndexEnumerator<E3C2> e3c2iter;
                                    private IndexEnumerator<E3C3> e3c3iter;
                                    private IndexEnumerator<E3C4> e3c4iter;

                                    /// <summary>
                                    /// Array lengths are 1 for E1 and E2 and 4 for E3, one slot per
                                    /// component table. Exec requests index buffer lists with these
                                    /// same counts.
                                    /// </summary>
                                    public Prepared(QueryExecutor queryExecutor, E3Components4cccc<E3C1, E3C2, E3C3, E3C4> e3c)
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
                                        // E3 slot k matches table(k+1). The rows for component
                                        // E3C(k+1) are later read through idx3[k].
                                        e3iter = new IEnumerator<int>[4];
                                        tables3id = new ulong[4][];
                                        e3c1iter = new IndexEnumerator<E3C1>();
                                        e3iter[0] = e3c1iter;
                                        e3c2iter = new IndexEnumerator<E3C2>();
                                        e3iter[1] = e3c2iter;
                                        e3c3iter = new IndexEnumerator<E3C3>();
                                        e3iter[2] = e3c3iter;
                                        e3c4iter = new IndexEnumerator<E3C4>();
                                        e3iter[3] = e3c4iter;
                                    }
                                    /// <summary>
                                    /// gs is handed unchanged to every call of f, and ts1..ts3 go
                                    /// to the matching selectors. The method returns without
                                    /// calling f when a table yields no first element or the joins
                                    /// produce no rows.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        var e2c = e3c.parent.e2c;
                                        var e1c = e2c.parent.e1c;
                                        // Same four steps for every table: call the selector,
                                        // store its ids array, reset the iterator onto the table,
                                        // then advance once.
                                        var table1c = e1c.table1.Invoke(ts1);
                                        tables1id[0] = table1c.ids;
                                        e1c1iter.Reset(table1c);
                                        // A false first MoveNext means the table has nothing to
                                        // enumerate. The method then returns before any pooled
                                        // buffer is taken, so nothing needs releasing. When it
                                        // succeeds, the iterator reaches GatherEntity already
                                        // advanced.
                                        if (!e1c1iter.MoveNext())
                                            return;
                                        var table2c = e2c.table1.Invoke(ts2);
                                        tables2id[0] = table2c.ids;
                                        e2c1iter.Reset(table2c);
                                        if (!e2c1iter.MoveNext())
                                            return;
                                        // The E3 tables are fetched only after E1 and E2 proved
                                        // non-empty, so an empty E1 table skips every later
                                        // selector call.
                                        var table3c = e3c.table1.Invoke(ts3);
                                        tables3id[0] = table3c.ids;
                                        e3c1iter.Reset(table3c);
                                        if (!e3c1iter.MoveNext())
                                            return;
                                        // All four E3 selectors receive the same ts3 state object.
                                        var table3c2 = e3c.table2.Invoke(ts3);
                                        tables3id[1] = table3c2.ids;
                                        e3c2iter.Reset(table3c2);
                                        if (!e3c2iter.MoveNext())
                                            return;
                                        var table3c3 = e3c.table3.Invoke(ts3);
                                        tables3id[2] = table3c3.ids;
                                        e3c3iter.Reset(table3c3);
                                        if (!e3c3iter.MoveNext())
                                            return;
                                        var table3c4 = e3c.table4.Invoke(ts3);
                                        tables3id[3] = table3c4.ids;
                                        e3c4iter.Reset(table3c4);
                                        if (!e3c4iter.MoveNext())
                                            return;
                                        // The index lists hold one index buffer per component
                                        // table: 1, 1 and 4. The same counts must be passed to
                                        // ReleaseIdxBufferList in the finally block.
                                        var idx1 = queryExecutor.GetIdxBufferList(1);
                                        var idx2 = queryExecutor.GetIdxBufferList(1);
                                        var idx3 = queryExecutor.GetIdxBufferList(4);
                                        // These receive the entity ids gathered for E1, E2 and E3
                                        // respectively.
                                        var ids1 = queryExecutor.GetIDBuffer();
                                        var ids2 = queryExecutor.GetIDBuffer();
                                        var ids3 = queryExecutor.GetIDBuffer();
                                        // The outer try owns the gather buffers and the inner try
                                        // owns the join buffers. Each set is released even when
                                        // the other stage throws.
                                        try
                                        {
                                            // Returns how many entities were gathered. Later code
                                            // reads idsN[j] together with idxN[k][j], so position
                                            // j in both describes the same entity, and idxN[k][j]
                                            // is its row in table k's data.
                                            var cnt1 = GatherEntity(ids1, idx1, tables1id, e1iter);
                                            var cnt2 = GatherEntity(ids2, idx2, tables2id, e2iter);
                                            var cnt3 = GatherEntity(ids3, idx3, tables3id, e3iter);
                                            // The join buffers are borrowed only when at least one
                                            // gather returned a nonzero count.
                                            if (cnt1 + cnt2 + cnt3 > 0)
                                            {
                                                // idsO is the left id column fed to each Join.
                                                // oCntBuff and newidx1 receive the matched left row
                                                // positions and right gathered positions. idxmemo
                                                // and idxmemo2 hold, per joined row, one gathered
                                                // position per entity type.
                                                var idsO = queryExecutor.GetIDBuffer();
                                                var oCntBuff = queryExecutor.GetIdxBuffer();
                                                var newidx1 = queryExecutor.GetIdxBuffer();
                                                var idxmemo = queryExecutor.GetJoinIdxBuffer();
                                                var idxmemo2 = queryExecutor.GetJoinIdxBuffer();
                                                try
                                                {
                                                    // Seeds one row per gathered E1 entity, with column
                                                    // 0 holding its gathered position.
                                                    for (int i = 0; i < cnt1; i++)
                                                        idxmemo[i, 0] = i;
                                                    // Passes the row count, both row tables, column 0,
                                                    // the E1 ids array, E1's index buffer and width 1.
                                                    // Afterwards idsO is the left input of Join, and the
                                                    // loops below read earlier columns of surviving rows
                                                    // from idxmemo2.
                                                    queryExecutor.FillIDReferences(idsO, cnt1, idxmemo, idxmemo2, 0, table1c.ids, idx1[0], 1);
                                                    // Matches idsO[0..cnt1) against ids2[0..cnt2). For
                                                    // the i-th match it writes the left row position to
                                                    // oCntBuff[i] and the E2 gathered position to
                                                    // newidx1[i], and returns the match count.
                                                    var count = QueryExecutor.Join(idsO, cnt1, ids2, cnt2, oCntBuff, newidx1);

                                                    // Rebuilds rows from the match results. Example:
                                                    // cnt1=3 and Join returns 2 with oCntBuff=[0,2] and
                                                    // newidx1=[1,0]. Row 0 becomes (idxmemo2[0,0],1) and
                                                    // row 1 becomes (idxmemo2[2,0],0). The old values
                                                    // come from idxmemo2, so overwriting idxmemo is
                                                    // harmless.
                                                    for (int i = 0; i < count; ++i)
                                                    {
                                                        var oldi = oCntBuff[i];
                                                        idxmemo[i, 0] = idxmemo2[oldi, 0];
                                                        idxmemo[i, 1] = newidx1[i];
                                                    }
                                                    // Uses column 1 (the E2 position) with E2's ids and
                                                    // index buffer, and width 2 so both columns carry
                                                    // into idxmemo2.
                                                    queryExecutor.FillIDReferences(idsO, count, idxmemo, idxmemo2, 1, table2c.ids, idx2[0], 2);
                                                    // oCntBuff and newidx1 are reused; their previous
                                                    // contents were consumed by the rebuild loop above.
                                                    var count2 = QueryExecutor.Join(idsO, count, ids3, cnt3, oCntBuff, newidx1);
                                                    // No rebuild is needed on the last step. E1 and E2
                                                    // positions come from idxmemo2 via oCntBuff, and the
                                                    // E3 position comes straight from newidx1.
                                                    for (int i = 0; i < count2; ++i)
                                                    {
                                                        var oldi = oCntBuff[i];
                                                        var ida = idxmemo2[oldi, 0];
                                                        var idb = idxmemo2[oldi, 1];
                                                        var idc = newidx1[i];
                                                        // Ids are passed by value. Components are passed by
                                                        // ref into each table's data at row
                                                        // idxN[k][position], so writes in f land directly in
                                                        // the table arrays.
                                                        f(gs, ids1[ida], ref table1c.data[idx1[0][ida]],
                                                                ids2[idb], ref table2c.data[idx2[0][idb]],
                                                                ids3[idc],
                                                                ref table3c.data[idx3[0][idc]],
                                                                ref table3c2.data[idx3[1][idc]],
                                                                ref table3c3.data[idx3[2][idc]],
                                                                ref table3c4.data[idx3[3][idc]]);
                                                    }

                                                }
                                                catch (HandledException)
                                                {
                                                    // An exception already reported to the executor is
                                                    // rethrown as is. The outer catch then rethrows it
                                                    // again without reporting a second time.
                                                    throw;
                                                }
                                                catch (Exception e)
                                                {
                                                    // Any other exception, including one from f, is
                                                    // reported to the executor once and then wrapped in
                                                    // HandledException.
                                                    queryExecutor.HandleException(e);
                                                    throw (new HandledException(e));
                                                }

                                                finally
                                                {
                                                    // Join buffers are returned in reverse order of
                                                    // borrowing, on both normal and exceptional exit.
                                                    queryExecutor.ReleaseJoinIdxBuffer(idxmemo2);
                                                    queryExecutor.ReleaseJoinIdxBuffer(idxmemo);
                                                    queryExecutor.ReleaseIdxBuffer(newidx1);
                                                    queryExecutor.ReleaseIdxBuffer(oCntBuff);
                                                    queryExecutor.ReleaseIDBuffer(idsO);
                                                }
                                            }
                                        }
                                        catch (HandledException)
                                        {
                                            throw;
                                        }
                                        catch (Exception e)
                                        {
                                            // Covers failures in GatherEntity and anywhere outside
                                            // the inner block, with the same report-once rule.
                                            queryExecutor.HandleException(e);
                                            throw (new HandledException(e));
                                        }
                                        finally
                                        {
                                            // Gather buffers are returned in reverse order. Each
                                            // list count matches the one used when it was
                                            // borrowed.
                                            queryExecutor.ReleaseIDBuffer(ids3);
                                            queryExecutor.ReleaseIDBuffer(ids2);
                                            queryExecutor.ReleaseIDBuffer(ids1);
                                            queryExecutor.ReleaseIdxBufferList(idx3, 4);
                                            queryExecutor.ReleaseIdxBufferList(idx2, 1);
                                            queryExecutor.ReleaseIdxBufferList(idx1, 1);
                                        }
                                    }
                                    /// <summary>
                                    /// Callback for one joined row, with each entity's id followed
                                    /// by refs to its components. E3's four components arrive in
                                    /// table1..table4 order.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3, ref E3C4 e3c4);
                                }
                                // Joining 4th entity type by a key from component 4
                                public class Entity4JoinTo3By4<TS4>
                                    where TS4 : new()
                                {
                                    /// <summary>
                                    /// The E3 step whose selectors and ancestor chain the four-way
                                    /// Prepared reuses to reach E1, E2 and E3 tables.
                                    /// </summary>
                                    public E3Components4cccc<E3C1, E3C2, E3C3, E3C4> e3c;
                                    public Func<TS3, Table<E3C4>> joinTable;
                                    /// <summary>
                                    /// Maps an E3C4 value to a ulong. The four-way Exec compares
                                    /// that value with gathered E4 entity ids.
                                    /// </summary>
                                    public Func<E3C4, ulong> key;

                                    public Entity4JoinTo3By4(E3Components4cccc<E3C1, E3C2, E3C3, E3C4> e3c, Func<TS3, Table<E3C4>> joinTable, Func<E3C4, ulong> key)
                                    {
                                        this.e3c = e3c;
                                        this.joinTable = joinTable;
                                        this.key = key;
                                    }
                                    /// <summary>
                                    /// Picks the single E4 component table; E4 entities are
                                    /// gathered from it.
                                    /// </summary>
                                    public E4Components1c<E4C1> Components<E4C1>(Func<TS4, Table<E4C1>> table1)
                                        where E4C1 : IComponent, new()
                                    {
                                        return new E4Components1c<E4C1>(this, table1);
                                    }
                                    // Query executor components for entity type 4
                                    public class E4Components1c<E4C1>
                                        where E4C1 : IComponent, new()
                                    {
                                        /// <summary>
                                        /// The join node reached through parent.e3c, then further
                                        /// parents, when the four-way Prepared is built and run.
                                        /// </summary>
                                        public Entity4JoinTo3By4<TS4> parent;
                                        public Func<TS4, Table<E4C1>> table1;

                                        public E4Components1c(Entity3JoinTo2ByID<TS3>.E3Components4cccc<E3C1, E3C2, E3C3, E3C4>.Entity4JoinTo3By4<TS4> parent, Func<TS4, Table<E4C1>> table1)
                                        {
                                            this.parent = parent;
                                            this.table1 = table1;
                                        }
                                        /// <summary>
                                        /// As with the three-way form, keep the returned Prepared
                                        /// and reuse it across Exec calls.
                                        /// </summary>
                                        public Prepared Prepare(QueryExecutor queryExecutor)
                                        {
                                            return new Prepared(queryExecutor, this);
                                        }
                                        /// <summary>
                                        /// Runs the four-way join. E1 to E3 work as in the
                                        /// three-way Prepared, and an extra step matches E3C4 keys
                                        /// against E4 ids.
                                        /// </summary>
                                        public class Prepared
                                        {
                                            public QueryExecutor queryExecutor;
                                            public Entity4JoinTo3By4<TS4>.E4Components1c<E4C1> e4c;

                                            private IEnumerator<int>[] e1iter;
                                            private ulong[][] tables1id;
                                            private IndexEnumerator<E1C1> e1c1iter;
                                            private IEnumerator<int>[] e2iter;
                                            private ulong[][] tables2id;
                                            private IndexEnumerator<E2C1> e2c1iter;
                                            private IEnumerator<int>[] e3iter;
                                            private ulong[][] tables3id;
                                            private IndexEnumerator<E3C1> e3c1iter;
                                            private IndexEnumerator<E3C2> e3c2iter;
                                            private IndexEnumerator<E3C3> e3c3iter;
                                            private IndexEnumerator<E3C4> e3c4iter;
                                            /// <summary>
                                            /// E4 has one component table, so its arrays have a
                                            /// single slot.
                                            /// </summary>
                                            private IEnumerator<int>[] e4iter;
                                            private ulong[][] tables4id;
                                            private IndexEnumerator<E4C1> e4c1iter;

                                            /// <summary>
                                            /// Allocates per-entity-type arrays and iterators once,
                                            /// with 4 slots for E3 and 1 for every other entity
                                            /// type.
                                            /// </summary>
                                            public Prepared(QueryExecutor queryExecutor, Entity4JoinTo3By4<TS4>.E4Components1c<E4C1> e4c)
                                            {
                                                this.queryExecutor = queryExecutor;
                                                this.e4c = e4c;
                                                var e3c = e4c.parent.e3c;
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
                                                e3iter = new IEnumerator<int>[4];
                                                tables3id = new ulong[4][];
                                                e3c1iter = new IndexEnumerator<E3C1>();
                                                e3iter[0] = e3c1iter;
                                                e3c2iter = new IndexEnumerator<E3C2>();
                                                e3iter[1] = e3c2iter;
                                                e3c3iter = new IndexEnumerator<E3C3>();
                                                e3iter[2] = e3c3iter;
                                                e3c4iter = new IndexEnumerator<E3C4>();
                                                e3iter[3] = e3c4iter;
                                                e4iter = new IEnumerator<int>[1];
                                                tables4id = new ulong[1][];
                                                e4c1iter = new IndexEnumerator<E4C1>();
                                                e4iter[0] = e4c1iter;
                                            }
                                            /// <summary>
                                            /// Takes one state object per entity type. Any empty
                                            /// table returns early before buffers are borrowed.
                                            /// </summary>
                                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f)
                                            {
                                                var e3c = e4c.parent.e3c;
                                                var e2c = e3c.parent.e2c;
                                                var e1c = e2c.parent.e1c;
                                                var table1c = e1c.table1.Invoke(ts1);
                                                tables1id[0] = table1c.ids;
                                                e1c1iter.Reset(table1c);
                                                if (!e1c1iter.MoveNext())
                                                    return;
                                                var table2c = e2c.table1.Invoke(ts2);
                                                tables2id[0] = table2c.ids;
                                                e2c1iter.Reset(table2c);
                                                if (!e2c1iter.MoveNext())
                                                    return;
                                                var table3c = e3c.table1.Invoke(ts3);
                                                tables3id[0] = table3c.ids;
                                                e3c1iter.Reset(table3c);
                                                if (!e3c1iter.MoveNext())
                                                    return;
                                                var table3c2 = e3c.table2.Invoke(ts3);
                                                tables3id[1] = table3c2.ids;
                                                e3c2iter.Reset(table3c2);
                                                if (!e3c2iter.MoveNext())
                                                    return;
                                                var table3c3 = e3c.table3.Invoke(ts3);
                                                tables3id[2] = table3c3.ids;
                                                e3c3iter.Reset(table3c3);
                                                if (!e3c3iter.MoveNext())
                                                    return;
                                                var table3c4 = e3c.table4.Invoke(ts3);
                                                tables3id[3] = table3c4.ids;
                                                e3c4iter.Reset(table3c4);
                                                if (!e3c4iter.MoveNext())
                                                    return;
                                                // The E4 table is fetched last, only after every E1
                                                // to E3 table produced a first element.
                                                var table4c1 = e4c.table1.Invoke(ts4);
                                                tables4id[0] = table4c1.ids;
                                                e4c1iter.Reset(table4c1);
                                                if (!e4c1iter.MoveNext())
                                                    return;
                        
                                                // Index buffer lists with 1, 1, 4 and 1 slots,
                                                // released in finally with the same counts.
                                                var idx1 = queryExecutor.GetIdxBufferList(1);
                                                var idx2 = queryExecutor.GetIdxBufferList(1);
                                                var idx3 = queryExecutor.GetIdxBufferList(4);
                                                var idx4 = queryExecutor.GetIdxBufferList(1);
                                                var ids1 = queryExecutor.GetIDBuffer();
                                                var ids2 = queryExecutor.GetIDBuffer();
                                                var ids3 = queryExecutor.GetIDBuffer();
                                                var ids4 = queryExecutor.GetIDBuffer();
                                                try
                                                {
                                                    // Each count is how many entities that gather
                                                    // produced; position j in idsN and idxN[k] refers to
                                                    // the same entity.
                                                    var cnt1 = GatherEntity(ids1, idx1, tables1id, e1iter);
                                                    var cnt2 = GatherEntity(ids2, idx2, tables2id, e2iter);
                                                    var cnt3 = GatherEntity(ids3, idx3, tables3id, e3iter);
                                                    var cnt4 = GatherEntity(ids4, idx4, tables4id, e4iter);
                                                    // The join buffers are taken only when the four
                                                    // counts sum above zero.
                                                    if (cnt1 + cnt2 + cnt3 + cnt4 > 0)
                                                    {
                                                        var idsO = queryExecutor.GetIDBuffer();
                                                        var oCntBuff = queryExecutor.GetIdxBuffer();
                                                        var newidx1 = queryExecutor.GetIdxBuffer();
                                                        var idxmemoS = queryExecutor.GetJoinIdxBuffer();
                                                        var idxmemo2 = queryExecutor.GetJoinIdxBuffer();
                                                        try
                                                        {
                                                            // Seeds column 0 of each row with its gathered E1
                                                            // position.
                                                            for (int i = 0; i < cnt1; i++)
                                                                idxmemoS[i, 0] = i;
                                                            queryExecutor.FillIDReferences(idsO, cnt1, idxmemoS, idxmemo2, 0, table1c.ids, idx1[0], 1);
                                                            var count = QueryExecutor.Join(idsO, cnt1, ids2, cnt2, oCntBuff, newidx1);

                                                            for (int i = 0; i < count; ++i)
                                                            {
                                                                var oldi = oCntBuff[i];
                                                                idxmemoS[i, 0] = idxmemo2[oldi, 0];
                                                                idxmemoS[i, 1] = newidx1[i];
                                                            }
                                                            queryExecutor.FillIDReferences(idsO, count, idxmemoS, idxmemo2, 1, table2c.ids, idx2[0], 2);
                                                            var count2 = QueryExecutor.Join(idsO, count, ids3, cnt3, oCntBuff, newidx1);
                                                            // Carries the E1 and E2 columns forward and appends
                                                            // the E3 position as column 2, giving three columns
                                                            // per row.
                                                            for (int i = 0; i < count2; ++i)
                                                            {
                                                                var oldi = oCntBuff[i];
                                                                idxmemoS[i, 0] = idxmemo2[oldi, 0];
                                                                idxmemoS[i, 1] = idxmemo2[oldi, 1];
                                                                idxmemoS[i, 2] = newidx1[i];
                                                            }
                                                            // Unlike the id-based fills, this one reads column 2
                                                            // (the E3 position) and takes that entity's E3C4
                                                            // value at row idx3[3][position]. It applies the key
                                                            // selector to that value, so the next Join matches
                                                            // key values, and uses width 3 to carry all columns
                                                            // into idxmemo2.
                                                            queryExecutor.FillReferences(idsO, count2, idxmemoS, idxmemo2, 2, table3c4.data, idx3[3], e4c.parent.key, 3);

                                                            // Matches the E3C4 key values against gathered E4
                                                            // ids. newidx1[i] is the E4 gathered position for
                                                            // match i.
                                                            var count3 = QueryExecutor.Join(idsO, count2, ids4, cnt4, oCntBuff, newidx1);
                                                            // One callback per match. E1, E2 and E3 positions
                                                            // come from idxmemo2 through oCntBuff, and the E4
                                                            // position from newidx1.
                                                            for (int i = 0; i < count3; ++i)
                                                            {
                                                                var oldi = oCntBuff[i];
                                                                var ida = idxmemo2[oldi, 0]; // e1
                                                                var idb = idxmemo2[oldi, 1]; // e2
                                                                var idc = idxmemo2[oldi, 2]; // e3
                                                                var idd = newidx1[i]; // e4
                                                                // Same ref access as the three-way form, plus E4's
                                                                // id and a ref into E4C1's data at idx4[0][idd].
                                                                f(gs, ids1[ida], ref table1c.data[idx1[0][ida]],
                                                                        ids2[idb], ref table2c.data[idx2[0][idb]],
                                                                        ids3[idc],
                                                                        ref table3c.data[idx3[0][idc]],
                                                                        ref table3c2.data[idx3[1][idc]],
                                                                        ref table3c3.data[idx3[2][idc]],
                                                                        ref table3c4.data[idx3[3][idc]],
                                                                        ids4[idd], ref table4c1.data[idx4[0][idd]]);
                                                            }
                        
                                                        }
                                                        catch (HandledException)
                                                        {
                                                            // Rethrown unchanged so the outer catch does not
                                                            // report it again.
                                                            throw;
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            // Reported once, then wrapped so the outer catch
                                                            // rethrows without reporting again.
                                                            queryExecutor.HandleException(e);
                                                            throw (new HandledException(e));
                                                        }

                                                        finally
                                                        {
                                                            // Join buffers are returned in reverse order of
                                                            // borrowing.
                                                            queryExecutor.ReleaseJoinIdxBuffer(idxmemo2);
                                                            queryExecutor.ReleaseJoinIdxBuffer(idxmemoS);
                                                            queryExecutor.ReleaseIdxBuffer(newidx1);
                                                            queryExecutor.ReleaseIdxBuffer(oCntBuff);
                                                            queryExecutor.ReleaseIDBuffer(idsO);
                                                        }
                                                    }
                                                }
                                                catch (HandledException)
                                                {
                                                    throw;
                                                }
                                                catch (Exception e)
                                                {
                                                    queryExecutor.HandleException(e);
                                                    throw (new HandledException(e));
                                                }
                                                finally
                                                {
                                                    // Gather buffers are returned in reverse order. The
                                                    // list counts 1, 4, 1 and 1 match those used when
                                                    // borrowing.
                                                    queryExecutor.ReleaseIDBuffer(ids4);
                                                    queryExecutor.ReleaseIDBuffer(ids3);
                                                    queryExecutor.ReleaseIDBuffer(ids2);                                                    
                                                    queryExecutor.ReleaseIDBuffer(ids1);
                                                    queryExecutor.ReleaseIdxBufferList(idx4, 1);
                                                    queryExecutor.ReleaseIdxBufferList(idx3, 4);
                                                    queryExecutor.ReleaseIdxBufferList(idx2, 1);
                                                    queryExecutor.ReleaseIdxBufferList(idx1, 1);
                                                }
                                            }
                                            /// <summary>
                                            /// Extends the three-way callback with E4's id and a
                                            /// ref to its single component.
                                            /// </summary>
                                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3, ref E3C4 e3c4, ulong e4id, ref E4C1 e4c1);
                                        }
                                    }
                                }
                            }
                        }
                        // Joining another entity type to E2 by a key from component 1
                        public partial class Entity3JoinTo2By1<TS3>
                            where TS3 : new()
                        {
                            /// <summary>
                            /// The E2 step; its selector and ancestors supply the E1 and E2 tables
                            /// for this join.
                            /// </summary>
                            public Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c;
                            public Func<TS2, Table<E2C1>> joinTable;
                            /// <summary>
                            /// Maps an E2C1 value to the ulong used to join E3 to E2.
                            /// </summary>
                            public Func<E2C1, ulong> key;

                            public Entity3JoinTo2By1(Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> e2c, Func<TS2, Table<E2C1>> joinTable, Func<E2C1, ulong> key)
                            {
                                this.e2c = e2c;
                                this.joinTable = joinTable;
                                this.key = key;
                            }
                            // component accessors
                            public Entity3JoinTo2By1<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1)
                                where E3C1 : IComponent, new()
                            {
                                // Builds a one-component E3 step that points back at this join
                                // node.
                                return new Entity3JoinTo2By1<TS3>.E3Components1c<E3C1>(this, table1);
                            }
                            /// <summary>
                            /// Two-component variant; both selectors read from the same TS3 state.
                            /// </summary>
                            public Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2)
                                where E3C1 : IComponent, new()
                                where E3C2 : IComponent, new()
                            {
                                return new Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1, E3C2>(this, table1, table2);
                            }

                            //query executor components for entity type 3
                            public partial class E3Components1c<E3C1>
                                where E3C1 : IComponent, new()
                            {
                                /// <summary>
                                /// Join node through which the E2, E1 selectors and the E2C1 key
                                /// are reached.
                                /// </summary>
                                public Entity3JoinTo2By1<TS3> parent;
                                public Func<TS3, Table<E3C1>> table1;

                                public E3Components1c(Entity3JoinTo2By1<TS3> parent, Func<TS3, Table<E3C1>> table1)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                }
                                //executor for join query
                                public Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    // Binds this step to the executor; the iterator fields live in
                                    // the returned Prepared.
                                    return new Prepared(queryExecutor, this);
                                }
                                // Joining yet another entity type to entity 3 by a key from component 1
                                public Entity4JoinTo3By1<TS4> Join<TS4>(Func<TS3, Table<E3C1>> joinTable, Func<E3C1, ulong> key) where TS4 : new()
                                {
                                    // The new node keeps this object as its E3 step; the key reads
                                    // E3C1 values to produce ulongs for matching E4.
                                    return new Entity4JoinTo3By1<TS4>(this, joinTable, key);
                                }

                                public partial class Prepared
                                {
                                    /// <summary>
                                    /// Executor that supplies scratch buffers and receives
                                    /// exception reports.
                                    /// </summary>
                                    public QueryExecutor queryExecutor;
                                    public E3Components1c<E3C1> e3c;

                                    /// <summary>
                                    /// As in the other Prepared classes, one iterator and ids slot
                                    /// per component table: E1, E2 and E3 each have one.
                                    /// </summary>
                                    private IEnumerator<int>[] e1iter;
                                    private ulong[][] tables1id;
                                    private IndexEnumerator<E1C1> e1c1iter;
                                    private IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;
                                    private IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
