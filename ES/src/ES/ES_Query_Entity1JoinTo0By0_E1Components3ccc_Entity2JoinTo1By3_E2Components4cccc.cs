    /*
     * Joins two entity sets over component tables: first entities with three components read
     * through ts1, and second entities with one, four or five components read through ts2, where
     * the one-component set may carry a filter. Prepare wraps the accessors and a QueryExecutor in
     * a Prepared whose enumerators are reused by every Exec. Exec resolves each table and stops
     * early if one yields nothing. It gathers ids and per-table row indices into pooled buffers,
     * links the two sets by the third first-entity component and the parent's key, and calls the
     * processor once per joined pair with refs into table data. Every borrowed buffer is released
     * in finally blocks.
     */
    namespace ES {
    public partial class Query {
    public partial class Entity1JoinTo0By0<TS1>
        where TS1: new()
    {
    public partial class E1Components3ccc<E1C1, E1C2, E1C3>
        where E1C1: IComponent, new()
        where E1C2: IComponent, new()
        where E1C3: IComponent, new()
    {
    public partial class Entity2JoinTo1By3<TS2>
        where TS2: new()
    {
    /// <summary>
    /// Holds the parent query and one accessor per second-entity component. Each accessor maps a
    /// TS2 value to the table it reads, and it is called afresh on every Exec rather than here.
    /// </summary>
    public class E2Components4cccc<E2C1, E2C2, E2C3, E2C4>
        where E2C1: IComponent, new()
        where E2C2: IComponent, new()
        where E2C3: IComponent, new()
        where E2C4: IComponent, new()
    {
    /// <summary>
    /// Supplies e1c, the first entity's three table accessors, and key, which Exec passes to
    /// FillReferences to link the two entities.
    /// </summary>
    public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent;
    public System.Func<TS2, Table<E2C1>> table1;
    public System.Func<TS2, Table<E2C2>> table2;
    public System.Func<TS2, Table<E2C3>> table3;
    public System.Func<TS2, Table<E2C4>> table4;
    public E2Components4cccc(
        Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent,
        System.Func<TS2, Table<E2C1>> table1,
        System.Func<TS2, Table<E2C2>> table2,
        System.Func<TS2, Table<E2C3>> table3,
        System.Func<TS2, Table<E2C4>> table4
    ) {
        this.parent = parent;
        this.table1 = table1;
        this.table2 = table2;
        this.table3 = table3;
        this.table4 = table4;
    }
    /// <summary>
    /// Each call builds a new Prepared with its own enumerators and id arrays. The executor given
    /// here supplies every pooled buffer that Exec borrows.
    /// </summary>
    public Prepared Prepare(
        QueryExecutor queryExecutor
        )
    {
        return new Prepared(queryExecutor, this);
    }
    /// <summary>
    /// Holds scratch state that Exec overwrites on every run. Calls on one instance share these
    /// arrays and enumerators, so they should not overlap.
    /// </summary>
    public class Prepared
    {
        public QueryExecutor queryExecutor;
        public E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c;
        /// <summary>
        /// Holds the same enumerator objects as e1c1iter to e1c3iter, viewed as
        /// IEnumerator&lt;int&gt; so GatherEntity can walk all three tables alike. Slot order must
        /// match tables1id and idxBufferList.
        /// </summary>
        private System.Collections.Generic.IEnumerator<int>[] e1iter;
        /// <summary>
        /// Slot k holds the ids array of first-entity table k, refreshed at the start of every
        /// Exec.
        /// </summary>
        private ulong[][] tables1id;
        private IndexEnumerator<E1C1> e1c1iter;
        private IndexEnumerator<E1C2> e1c2iter;
        private IndexEnumerator<E1C3> e1c3iter;
        private System.Collections.Generic.IEnumerator<int>[] e2iter;
        private ulong[][] tables2id;
        private IndexEnumerator<E2C1> e2c1iter;
        private IndexEnumerator<E2C2> e2c2iter;
        private IndexEnumerator<E2C3> e2c3iter;
        private IndexEnumerator<E2C4> e2c4iter;
        public Prepared(
            QueryExecutor queryExecutor,
            E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c)
        {
            this.queryExecutor = queryExecutor;
            this.e2c = e2c;
            var e1c = e2c.parent.e1c;
            // The three slots line up with table1 to table3 of the first entity. Each typed
            // enumerator is kept in its own field, for Reset in Exec, and in the array handed to
            // GatherEntity.
            this.e1iter = new System.Collections.Generic.IEnumerator<int>[3];
            this.tables1id = new ulong[3][];
            this.e1c1iter = new IndexEnumerator<E1C1>(); this.e1iter[0] = this.e1c1iter;
            this.e1c2iter = new IndexEnumerator<E1C2>(); this.e1iter[1] = this.e1c2iter;
            this.e1c3iter = new IndexEnumerator<E1C3>(); this.e1iter[2] = this.e1c3iter;
            this.e2iter = new System.Collections.Generic.IEnumerator<int>[4];
            this.tables2id = new ulong[4][];
            this.e2c1iter = new IndexEnumerator<E2C1>(); this.e2iter[0] = this.e2c1iter;
            this.e2c2iter = new IndexEnumerator<E2C2>(); this.e2iter[1] = this.e2c2iter;
            this.e2c3iter = new IndexEnumerator<E2C3>(); this.e2iter[2] = this.e2c3iter;
            this.e2c4iter = new IndexEnumerator<E2C4>(); this.e2iter[3] = this.e2c4iter;
        }
        public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
            // The first-entity accessors come from the parent chain, so every second-entity
            // variant reads the same three first-entity tables.
            var e1c = e2c.parent.e1c;
            // Each table is resolved, its ids are recorded for GatherEntity and its enumerator is
            // reset. The MoveNext probe returns before any buffer is borrowed when a table yields
            // nothing, so that path needs no release. Each enumerator reaches GatherEntity already
            // advanced once.
            var q1 = e1c.table1(ts1); tables1id[0] = q1.ids; e1c1iter.Reset(q1); if (!e1c1iter.MoveNext()) { return; }
            var q2 = e1c.table2(ts1); tables1id[1] = q2.ids; e1c2iter.Reset(q2); if (!e1c2iter.MoveNext()) { return; }
            var q3 = e1c.table3(ts1); tables1id[2] = q3.ids; e1c3iter.Reset(q3); if (!e1c3iter.MoveNext()) { return; }
            // The second entity's tables are resolved from ts2 instead of ts1, so each side of the
            // join has its own source value.
            var q4 = e2c.table1(ts2); tables2id[0] = q4.ids; e2c1iter.Reset(q4); if (!e2c1iter.MoveNext()) { return; }
            var q5 = e2c.table2(ts2); tables2id[1] = q5.ids; e2c2iter.Reset(q5); if (!e2c2iter.MoveNext()) { return; }
            var q6 = e2c.table3(ts2); tables2id[2] = q6.ids; e2c3iter.Reset(q6); if (!e2c3iter.MoveNext()) { return; }
            var q7 = e2c.table4(ts2); tables2id[3] = q7.ids; e2c4iter.Reset(q7); if (!e2c4iter.MoveNext()) { return; }
            // Sizes 3 and 4 give one row-index list per table of each entity. The same counts must
            // be passed back to ReleaseIdxBufferList in the outer finally.
            var idxBufferList = queryExecutor.GetIdxBufferList(3);
            var e2idxBufferList = queryExecutor.GetIdxBufferList(4);
            var idBuffer = queryExecutor.GetIDBuffer();
            var e2idBuffer = queryExecutor.GetIDBuffer();
            try {
                // As read below, idBuffer[n] is the n-th gathered id and idxBufferList[k][n] is
                // its row in table k. For example, if gathered entity 2 sits at row 7 of the third
                // table, idxBufferList[2][2] is 7 and q3.data[7] is its component. The return
                // value is the number gathered.
                var idCount = QueryExecutor.GatherEntity(idBuffer, idxBufferList, tables1id, e1iter);
                var e2idCount = QueryExecutor.GatherEntity(e2idBuffer, e2idxBufferList, tables2id, e2iter);
                // Returns only when both sides are empty. The return still runs the outer finally,
                // so the four outer buffers go back to the pool.
                if(idCount + e2idCount == 0) { return; }
                // These five buffers are borrowed only after the gather. The inner finally
                // releases them in reverse order of borrowing.
                var referringIDBuffer = queryExecutor.GetIDBuffer();
                var refererBuf = queryExecutor.GetIdxBuffer();
                var refereeBuf = queryExecutor.GetIdxBuffer();
                var opIdxBuf = queryExecutor.GetJoinIdxBuffer();
                var referringOpIdxBuf = queryExecutor.GetJoinIdxBuffer();
                try {
                    // Seeds column 0 of opIdxBuf with the identity map, so row i holds i. The
                    // value FillReferences leaves in column 0 of referringOpIdxBuf can then be
                    // used below as an index into idBuffer and idxBufferList.
                    for(var i = 0; i < idCount; ++i) { opIdxBuf[i,0] = i; }
                    {
                    // Reads the third component of each gathered first entity, q3.data through
                    // idxBufferList[2], together with the parent's key, and fills
                    // referringIDBuffer, which Join then matches against the second entity's ids.
                    queryExecutor.FillReferences(referringIDBuffer, idCount, opIdxBuf, referringOpIdxBuf, 0, q3.data, idxBufferList[2], e2c.parent.key, 1);
                    // Join writes matches as parallel lists, with count as their length.
                    // refererBuf[i] is a row of referringIDBuffer and referringOpIdxBuf, and
                    // refereeBuf[i] is an index into e2idBuffer and e2idxBufferList.
                    var count = QueryExecutor.Join(referringIDBuffer, idCount, e2idBuffer, e2idCount, refererBuf, refereeBuf);
                    for(var i = 0; i < count; ++i)
                    {
                    // Worked trace: with refererBuf[i] = 2 and refereeBuf[i] = 5, qIdx is
                    // referringOpIdxBuf[2,0]. The callback then gets idBuffer[qIdx] with its three
                    // components, and e2idBuffer[5] with the components at e2idxBufferList[k][5].
                    var rIdx = refererBuf[i];
                    var qIdx = referringOpIdxBuf[rIdx,0];
                    var e2idx = refereeBuf[i];
                    // Components are passed by ref into the tables' data arrays, so writes inside
                    // f change the stored components directly.
                    f(gs,
                        idBuffer[qIdx], ref q1.data[idxBufferList[0][qIdx]], ref q2.data[idxBufferList[1][qIdx]], ref q3.data[idxBufferList[2][qIdx]],
                        e2idBuffer[e2idx], ref q4.data[e2idxBufferList[0][e2idx]], ref q5.data[e2idxBufferList[1][e2idx]], ref q6.data[e2idxBufferList[2][e2idx]], ref q7.data[e2idxBufferList[3][e2idx]]);
                    }}
                }
                catch (QueryExecutor.HandledException) { throw; }
                catch (System.Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                finally {
                    // Runs on success, early exit and failure alike. An exception from f or the
                    // join steps is passed to HandleException once and rethrown as
                    // HandledException, which the outer catch rethrows untouched so it is not
                    // reported twice.
                    queryExecutor.ReleaseJoinIdxBuffer(referringOpIdxBuf);
                    queryExecutor.ReleaseJoinIdxBuffer(opIdxBuf);
                    queryExecutor.ReleaseIdxBuffer(refereeBuf);
                    queryExecutor.ReleaseIdxBuffer(refererBuf);
                    queryExecutor.ReleaseIDBuffer(referringIDBuffer);
                }
            }
            catch (QueryExecutor.HandledException) { throw; }
            catch (System.Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
            finally {
                // The outer buffers are returned last, after the inner ones. The list sizes 4 and
                // 3 must match the ones used to borrow them.
                queryExecutor.ReleaseIDBuffer(e2idBuffer);
                queryExecutor.ReleaseIDBuffer(idBuffer);
                queryExecutor.ReleaseIdxBufferList(e2idxBufferList, 4);
                queryExecutor.ReleaseIdxBufferList(idxBufferList, 3);
            }
        }
        /// <summary>
        /// Called once per joined pair. gs passes through unchanged, and each ref parameter aliases
        /// a slot in the matching table's data array.
        /// </summary>
        public delegate void Processor<GS>(GS gs,
            ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3,
            ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4);
    }
    }
    /// <summary>
    /// Same flow as the four-component variant with a fifth second-entity table. Every
    /// second-entity count (enumerator array, ids array, index-buffer list and its release) is 5
    /// here and must stay in step.
    /// </summary>
    public class E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>
        where E2C1: IComponent, new()
        where E2C2: IComponent, new()
        where E2C3: IComponent, new()
        where E2C4: IComponent, new()
        where E2C5: IComponent, new()
    {
    /// <summary>
    /// Supplies e1c and key exactly as in the four-component variant; only the second-entity side
    /// differs.
    /// </summary>
    public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent;
    public System.Func<TS2, Table<E2C1>> table1;
    public System.Func<TS2, Table<E2C2>> table2;
    public System.Func<TS2, Table<E2C3>> table3;
    public System.Func<TS2, Table<E2C4>> table4;
    public System.Func<TS2, Table<E2C5>> table5;
    public E2Components5ccccc(
        Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent,
        System.Func<TS2, Table<E2C1>> table1,
        System.Func<TS2, Table<E2C2>> table2,
        System.Func<TS2, Table<E2C3>> table3,
        System.Func<TS2, Table<E2C4>> table4,
        System.Func<TS2, Table<E2C5>> table5
    ) {
        this.parent = parent;
        this.table1 = table1;
        this.table2 = table2;
        this.table3 = table3;
        this.table4 = table4;
        this.table5 = table5;
    }
    public Prepared Prepare(
        QueryExecutor queryExecutor
        )
    {
        return new Prepared(queryExecutor, this);
    }
    public class Prepared
    {
        public QueryExecutor queryExecutor;
        public E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c;
        private System.Collections.Generic.IEnumerator<int>[] e1iter;
        private ulong[][] tables1id;
        private IndexEnumerator<E1C1> e1c1iter;
        private IndexEnumerator<E1C2> e1c2iter;
        private IndexEnumerator<E1C3> e1c3iter;
        private System.Collections.Generic.IEnumerator<int>[] e2iter;
        private ulong[][] tables2id;
        private IndexEnumerator<E2C1> e2c1iter;
        private IndexEnumerator<E2C2> e2c2iter;
        private IndexEnumerator<E2C3> e2c3iter;
        private IndexEnumerator<E2C4> e2c4iter;
        private IndexEnumerator<E2C5> e2c5iter;
        public Prepared(
            QueryExecutor queryExecutor,
            E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c)
        {
            this.queryExecutor = queryExecutor;
            this.e2c = e2c;
            var e1c = e2c.parent.e1c;
            this.e1iter = new System.Collections.Generic.IEnumerator<int>[3];
            this.tables1id = new ulong[3][];
            this.e1c1iter = new IndexEnumerator<E1C1>(); this.e1iter[0] = this.e1c1iter;
            this.e1c2iter = new IndexEnumerator<E1C2>(); this.e1iter[1] = this.e1c2iter;
            this.e1c3iter = new IndexEnumerator<E1C3>(); this.e1iter[2] = this.e1c3iter;
            // Five slots matching table1 to table5. GetIdxBufferList and ReleaseIdxBufferList
            // below use the same 5.
            this.e2iter = new System.Collections.Generic.IEnumerator<int>[5];
            this.tables2id = new ulong[5][];
            this.e2c1iter = new IndexEnumerator<E2C1>(); this.e2iter[0] = this.e2c1iter;
            this.e2c2iter = new IndexEnumerator<E2C2>(); this.e2iter[1] = this.e2c2iter;
            this.e2c3iter = new IndexEnumerator<E2C3>(); this.e2iter[2] = this.e2c3iter;
            this.e2c4iter = new IndexEnumerator<E2C4>(); this.e2iter[3] = this.e2c4iter;
            this.e2c5iter = new IndexEnumerator<E2C5>(); this.e2iter[4] = this.e2c5iter;
        }
        public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
            var e1c = e2c.parent.e1c;
            var q1 = e1c.table1(ts1); tables1id[0] = q1.ids; e1c1iter.Reset(q1); if (!e1c1iter.MoveNext()) { return; }
            var q2 = e1c.table2(ts1); tables1id[1] = q2.ids; e1c2iter.Reset(q2); if (!e1c2iter.MoveNext()) { return; }
            var q3 = e1c.table3(ts1); tables1id[2] = q3.ids; e1c3iter.Reset(q3); if (!e1c3iter.MoveNext()) { return; }
            var q4 = e2c.table1(ts2); tables2id[0] = q4.ids; e2c1iter.Reset(q4); if (!e2c1iter.MoveNext()) { return; }
            var q5 = e2c.table2(ts2); tables2id[1] = q5.ids; e2c2iter.Reset(q5); if (!e2c2iter.MoveNext()) { return; }
            var q6 = e2c.table3(ts2); tables2id[2] = q6.ids; e2c3iter.Reset(q6); if (!e2c3iter.MoveNext()) { return; }
            var q7 = e2c.table4(ts2); tables2id[3] = q7.ids; e2c4iter.Reset(q7); if (!e2c4iter.MoveNext()) { return; }
            // The fifth table gets the same empty-table probe as the rest, so an empty table5
            // skips the whole query.
            var q8 = e2c.table5(ts2); tables2id[4] = q8.ids; e2c5iter.Reset(q8); if (!e2c5iter.MoveNext()) { return; }
            var idxBufferList = queryExecutor.GetIdxBufferList(3);
            var e2idxBufferList = queryExecutor.GetIdxBufferList(5);
            var idBuffer = queryExecutor.GetIDBuffer();
            var e2idBuffer = queryExecutor.GetIDBuffer();
            try {
                var idCount = QueryExecutor.GatherEntity(idBuffer, idxBufferList, tables1id, e1iter);
                var e2idCount = QueryExecutor.GatherEntity(e2idBuffer, e2idxBufferList, tables2id, e2iter);
                // As in the other variants, this returns only when neither side gathered anything,
                // and the outer finally still releases the buffers.
                if(idCount + e2idCount == 0) { return; }
                var referringIDBuffer = queryExecutor.GetIDBuffer();
                var refererBuf = queryExecutor.GetIdxBuffer();
                var refereeBuf = queryExecutor.GetIdxBuffer();
                var opIdxBuf = queryExecutor.GetJoinIdxBuffer();
                var referringOpIdxBuf = queryExecutor.GetJoinIdxBuffer();
                try {
                    for(var i = 0; i < idCount; ++i) { opIdxBuf[i,0] = i; }
                    {
                    // The link still goes through the third first-entity component. The extra
                    // table only adds q8 to the callback.
                    queryExecutor.FillReferences(referringIDBuffer, idCount, opIdxBuf, referringOpIdxBuf, 0, q3.data, idxBufferList[2], e2c.parent.key, 1);
                    var count = QueryExecutor.Join(referringIDBuffer, idCount, e2idBuffer, e2idCount, refererBuf, refereeBuf);
                    for(var i = 0; i < count; ++i)
                    {
                    var rIdx = refererBuf[i];
                    var qIdx = referringOpIdxBuf[rIdx,0];
                    var e2idx = refereeBuf[i];
                    // q8 is indexed through e2idxBufferList[4], the list filled for table5.
                    f(gs,
                        idBuffer[qIdx], ref q1.data[idxBufferList[0][qIdx]], ref q2.data[idxBufferList[1][qIdx]], ref q3.data[idxBufferList[2][qIdx]],
                        e2idBuffer[e2idx], ref q4.data[e2idxBufferList[0][e2idx]], ref q5.data[e2idxBufferList[1][e2idx]], ref q6.data[e2idxBufferList[2][e2idx]], ref q7.data[e2idxBufferList[3][e2idx]], ref q8.data[e2idxBufferList[4][e2idx]]);
                    }}
                }
                catch (QueryExecutor.HandledException) { throw; }
                catch (System.Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                finally {
                    queryExecutor.ReleaseJoinIdxBuffer(referringOpIdxBuf);
                    queryExecutor.ReleaseJoinIdxBuffer(opIdxBuf);
                    queryExecutor.ReleaseIdxBuffer(refereeBuf);
                    queryExecutor.ReleaseIdxBuffer(refererBuf);
                    queryExecutor.ReleaseIDBuffer(referringIDBuffer);
                }
            }
            catch (QueryExecutor.HandledException) { throw; }
            catch (System.Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
            finally {
                queryExecutor.ReleaseIDBuffer(e2idBuffer);
                queryExecutor.ReleaseIDBuffer(idBuffer);
                // Size 5 matches GetIdxBufferList(5) above; 3 matches the first-entity list.
                queryExecutor.ReleaseIdxBufferList(e2idxBufferList, 5);
                queryExecutor.ReleaseIdxBufferList(idxBufferList, 3);
            }
        }
        public delegate void Processor<GS>(GS gs,
            ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3,
            ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4, ref E2C5 e2c5);
    }
    }
    /// <summary>
    /// Single-table second entity. Gather, join and release follow the multi-table variants, with
    /// e2idxBufferList holding one list.
    /// </summary>
    public class E2Components1c<E2C1>
        where E2C1: IComponent, new()
    {
    public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent;
    public System.Func<TS2, Table<E2C1>> table1;
    public E2Components1c(
        Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent,
        System.Func<TS2, Table<E2C1>> table1
    ) {
        this.parent = parent;
        this.table1 = table1;
    }
    public Prepared Prepare(
        QueryExecutor queryExecutor
        )
    {
        return new Prepared(queryExecutor, this);
    }
    public class Prepared
    {
        public QueryExecutor queryExecutor;
        public E2Components1c<E2C1> e2c;
        private System.Collections.Generic.IEnumerator<int>[] e1iter;
        private ulong[][] tables1id;
        private IndexEnumerator<E1C1> e1c1iter;
        private IndexEnumerator<E1C2> e1c2iter;
        private IndexEnumerator<E1C3> e1c3iter;
        private System.Collections.Generic.IEnumerator<int>[] e2iter;
        private ulong[][] tables2id;
        private IndexEnumerator<E2C1> e2c1iter;
        public Prepared(
            QueryExecutor queryExecutor,
            E2Components1c<E2C1> e2c)
        {
            this.queryExecutor = queryExecutor;
            this.e2c = e2c;
            var e1c = e2c.parent.e1c;
            // First-entity slots stay at three; only the second-entity arrays below shrink to one
            // slot.
            this.e1iter = new System.Collections.Generic.IEnumerator<int>[3];
            this.tables1id = new ulong[3][];
            this.e1c1iter = new IndexEnumerator<E1C1>(); this.e1iter[0] = this.e1c1iter;
            this.e1c2iter = new IndexEnumerator<E1C2>(); this.e1iter[1] = this.e1c2iter;
            this.e1c3iter = new IndexEnumerator<E1C3>(); this.e1iter[2] = this.e1c3iter;
            this.e2iter = new System.Collections.Generic.IEnumerator<int>[1];
            this.tables2id = new ulong[1][];
            this.e2c1iter = new IndexEnumerator<E2C1>(); this.e2iter[0] = this.e2c1iter;
        }
        public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
            var e1c = e2c.parent.e1c;
            var q1 = e1c.table1(ts1); tables1id[0] = q1.ids; e1c1iter.Reset(q1); if (!e1c1iter.MoveNext()) { return; }
            var q2 = e1c.table2(ts1); tables1id[1] = q2.ids; e1c2iter.Reset(q2); if (!e1c2iter.MoveNext()) { return; }
            var q3 = e1c.table3(ts1); tables1id[2] = q3.ids; e1c3iter.Reset(q3); if (!e1c3iter.MoveNext()) { return; }
            // With one second-entity table, an empty table1 from ts2 ends the query before any
            // buffer is borrowed.
            var q4 = e2c.table1(ts2); tables2id[0] = q4.ids; e2c1iter.Reset(q4); if (!e2c1iter.MoveNext()) { return; }
            var idxBufferList = queryExecutor.GetIdxBufferList(3);
            var e2idxBufferList = queryExecutor.GetIdxBufferList(1);
            var idBuffer = queryExecutor.GetIDBuffer();
            var e2idBuffer = queryExecutor.GetIDBuffer();
            try {
                var idCount = QueryExecutor.GatherEntity(idBuffer, idxBufferList, tables1id, e1iter);
                var e2idCount = QueryExecutor.GatherEntity(e2idBuffer, e2idxBufferList, tables2id, e2iter);
                if(idCount + e2idCount == 0) { return; }
                var referringIDBuffer = queryExecutor.GetIDBuffer();
                var refererBuf = queryExecutor.GetIdxBuffer();
                var refereeBuf = queryExecutor.GetIdxBuffer();
                var opIdxBuf = queryExecutor.GetJoinIdxBuffer();
                var referringOpIdxBuf = queryExecutor.GetJoinIdxBuffer();
                try {
                    for(var i = 0; i < idCount; ++i) { opIdxBuf[i,0] = i; }
                    {
                    queryExecutor.FillReferences(referringIDBuffer, idCount, opIdxBuf, referringOpIdxBuf, 0, q3.data, idxBufferList[2], e2c.parent.key, 1);
                    var count = QueryExecutor.Join(referringIDBuffer, idCount, e2idBuffer, e2idCount, refererBuf, refereeBuf);
                    for(var i = 0; i < count; ++i)
                    {
                    var rIdx = refererBuf[i];
                    var qIdx = referringOpIdxBuf[rIdx,0];
                    var e2idx = refereeBuf[i];
                    // Only one second-entity component is passed, taken from row
                    // e2idxBufferList[0][e2idx] of q4.data.
                    f(gs,
                        idBuffer[qIdx], ref q1.data[idxBufferList[0][qIdx]], ref q2.data[idxBufferList[1][qIdx]], ref q3.data[idxBufferList[2][qIdx]],
                        e2idBuffer[e2idx], ref q4.data[e2idxBufferList[0][e2idx]]);
                    }}
                }
                catch (QueryExecutor.HandledException) { throw; }
                catch (System.Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                finally {
                    queryExecutor.ReleaseJoinIdxBuffer(referringOpIdxBuf);
                    queryExecutor.ReleaseJoinIdxBuffer(opIdxBuf);
                    queryExecutor.ReleaseIdxBuffer(refereeBuf);
                    queryExecutor.ReleaseIdxBuffer(refererBuf);
                    queryExecutor.ReleaseIDBuffer(referringIDBuffer);
                }
            }
            catch (QueryExecutor.HandledException) { throw; }
            catch (System.Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
            finally {
                queryExecutor.ReleaseIDBuffer(e2idBuffer);
                queryExecutor.ReleaseIDBuffer(idBuffer);
                // Size 1 matches GetIdxBufferList(1) above.
                queryExecutor.ReleaseIdxBufferList(e2idxBufferList, 1);
                queryExecutor.ReleaseIdxBufferList(idxBufferList, 3);
            }
        }
        /// <summary>
        /// Same pair callback as the larger variants, trimmed to a single second-entity component.
        /// </summary>
        public delegate void Processor<GS>(GS gs,
            ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3,
            ulong e2id, ref E2C1 e2c1);
    }
    }
    public partial class E2Components1f<E2C1>
        where E2C1: IComponent, new()
    {
    public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent;
    public System.Func<TS2, Table<E2C1>> table1;
    /// <summary>
    /// Predicate over a component value. It is handed to the FilteredIndexEnumerator when Prepared
    /// is built.
    /// </summary>
    public System.Func<E2C1, bool> filter1;
    public E2Components1f(
        Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent,
        System.Func<TS2, Table<E2C1>> table1,
        System.Func<E2C1, bool> filter1
    ) {
        this.parent = parent;
        this.table1 = table1;
        this.filter1 = filter1;
    }
    public Prepared Prepare(
        QueryExecutor queryExecutor
        )
    {
        // Binds the current filter1 into a new Prepared; later Prepare calls pick up whatever
        // filter1 holds then.
        return new Prepared(queryExecutor, this);
    }
    public partial class Prepared
    {
        public QueryExecutor queryExecutor;
        public E2Components1f<E2C1> e2c;
        private System.Collections.Generic.IEnumerator<int>[] e1iter;
        private ulong[][] tables1id;
        private IndexEnumerator<E1C1> e1c1iter;
        private IndexEnumerator<E1C2> e1c2iter;
        private IndexEnumerator<E1C3> e1c3iter;
        private System.Collections.Generic.IEnumerator<int>[] e2iter;
        private ulong[][] tables2id;
        /// <summary>
        /// A FilteredIndexEnumerator, unlike the plain IndexEnumerator used for every other table
        /// here; it is built with filter1.
        /// </summary>
        private FilteredIndexEnumerator<E2C1> e2c1iter;
        public Prepared(
            QueryExecutor queryExecutor,
            E2Components1f<E2C1> e2c)
        {
            this.queryExecutor = queryExecutor;
            this.e2c = e2c;
            var e1c = e2c.parent.e1c;
            this.e1iter = new System.Collections.Generic.IEnumerator<int>[3];
            this.tables1id = new ulong[3][];
            this.e1c1iter = new IndexEnumerator<E1C1>(); this.e1iter[0] = this.e1c1iter;
            this.e1c2iter = new IndexEnumerator<E1C2>(); this.e1iter[1] = this.e1c2iter;
            this.e1c3iter = new IndexEnumerator<E1C3>(); this.e1iter[2] = this.e1c3iter;
            this.e2iter = new System.Collections.Generic.IEnumerator<int>[1];
            this.tables2id = new ulong[1][];
            // Reads e2c.filter1 once, here. Assigning a new delegate to that field afterward does
            // not reach this enumerator, which was handed the earlier one.
            this.e2c1iter = new FilteredIndexEnumerator<E2C1>(e2c.filter1); this.e2iter[0] = this.e2c1iter;
        }
    }
    }
    }
    }
    }
    }
    }
