/*
 * Runs prepared five-entity join queries. Each Exec takes one component table per entity from
 * caller-supplied state values and gathers the ids and table row positions of each table's
 * entries. It then chains four key joins: entity 2 and entity 3 link to entity 1, entity 4 links
 * to entity 3, and entity 5 links to entity 4 or to entity 2, depending on which builder produced
 * the query. Each surviving combination goes to a Processor callback with the five ids and ref
 * access to the five components. The builder classes only store parent links, table selectors and
 * key functions, and Prepare wraps them in a Prepared object that owns reusable enumerators.
 * Scratch buffers are borrowed from a QueryExecutor and returned in finally blocks, and exceptions
 * are reported through it once and rethrown wrapped as HandledException.
 */
using System;
using System.Collections.Generic;

namespace ES
{
    public partial class Query
    {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
        {
            // query entity components
            public partial class E1Components1c<E1C1> where E1C1 : IComponent, new()
            {
                public partial class Entity2JoinTo1By1<TS2> where TS2 : new()
                {
                    public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
                    {
                        public partial class Entity3JoinTo1By1<TS3> where TS3 : new()
                        {
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                            {
                                public partial class Entity4JoinTo3By1<TS4> where TS4 : new()
                                {
                                    public partial class E4Components1c<E4C1> where E4C1 : IComponent, new()
                                    {
                                        public partial class Entity5JoinTo4By1<TS5> where TS5 : new()
                                        {
                                            public partial class E5Components1c<E5C1> where E5C1 : IComponent, new()
                                            {
                                                /// <summary>
                                                /// Executable form of the chain in which entity 5 is
                                                /// joined to entity 4. It is built once, and Exec can
                                                /// then be called many times with different
                                                /// per-entity state values, because each call resets
                                                /// the enumerators and refills the id slots.
                                                /// </summary>
                                                public class Prepared
                                                {
                                                    /// <summary>
                                                    /// Source of every pooled scratch buffer used by
                                                    /// Exec, and the place where failures are reported
                                                    /// before being wrapped.
                                                    /// </summary>
                                                    public QueryExecutor queryExecutor;
                                                    /// <summary>
                                                    /// Tail of the builder chain. Exec walks parent links
                                                    /// from here back to entity 1 to reach every table
                                                    /// selector and every key function.
                                                    /// </summary>
                                                    public E5Components1c<E5C1> e5c;
                                                    /// <summary>
                                                    /// For each entity N, eNiter is a one-element array
                                                    /// wrapping eNc1iter, and tablesNid is a one-element
                                                    /// array of id arrays. These are the shapes
                                                    /// GatherEntity takes, and slot 0 is refilled with
                                                    /// the current table's ids on every Exec.
                                                    /// </summary>
                                                    IEnumerator<int>[] e1iter;
                                                    ulong[][] tables1id;
                                                    /// <summary>
                                                    /// Enumerator over the entity 1 table. It is reset to
                                                    /// the freshly selected table at the start of each
                                                    /// Exec, so it carries no position from an earlier
                                                    /// call.
                                                    /// </summary>
                                                    IndexEnumerator<E1C1> e1c1iter;
                                                    IEnumerator<int>[] e2iter;
                                                    ulong[][] tables2id;
                                                    IndexEnumerator<E2C1> e2c1iter;
                                                    IEnumerator<int>[] e3iter;
                                                    ulong[][] tables3id;
                                                    IndexEnumerator<E3C1> e3c1iter;
                                                    IEnumerator<int>[] e4iter;
                                                    ulong[][] tables4id;
                                                    IndexEnumerator<E4C1> e4c1iter;
                                                    IEnumerator<int>[] e5iter;
                                                    ulong[][] tables5id;
                                                    IndexEnumerator<E5C1> e5c1iter;

                                                    /// <summary>
                                                    /// Allocates the enumerators and their one-slot
                                                    /// wrapper arrays once, so repeated Exec calls reuse
                                                    /// them instead of allocating per call. Each
                                                    /// wrapper's slot 0 refers to the same enumerator
                                                    /// object that Exec later resets, which is how the
                                                    /// reset reaches GatherEntity.
                                                    /// </summary>
                                                    public Prepared(QueryExecutor queryExecutor, E5Components1c<E5C1> e5c)
                                                    {
                                                        this.queryExecutor = queryExecutor;
                                                        this.e5c = e5c;
                                                        var e4c = e5c.parent.e4c;
                                                        var e3c = e4c.parent.e3c;
                                                        var e2c = e3c.parent.e2c;
                                                        var e1c = e2c.parent.e1c;
                                                        // Each entity has a single component type, so one
                                                        // enumerator and one id slot suffice. The same
                                                        // one-slot layout repeats for entities 2 to 5.
                                                        e1iter = new IEnumerator<int>[1];
                                                        tables1id = new ulong[1][];
                                                        e1c1iter = new IndexEnumerator<E1C1>();
                                                        e1iter[0] = e1c1iter;
                                                        e2iter = new IEnumerator<int>[1];
                                                        tables2id = new ulong[1][];
                                                        e2c1iter = new IndexEnumerator<E2C1>();
                                                        e2iter[0] = e2c1iter;
                                                        e3iter = new IEnumerator<int>[1];
                                                        tables3id = new ulong[1][];
                                                        e3c1iter = new IndexEnumerator<E3C1>();
                                                        e3iter[0] = e3c1iter;
                                                        e4iter = new IEnumerator<int>[1];
                                                        tables4id = new ulong[1][];
                                                        e4c1iter = new IndexEnumerator<E4C1>();
                                                        e4iter[0] = e4c1iter;
                                                        e5iter = new IEnumerator<int>[1];
                                                        tables5id = new ulong[1][];
                                                        e5c1iter = new IndexEnumerator<E5C1>();
                                                        e5iter[0] = e5c1iter;
                                                    }

                                                    /// <summary>
                                                    /// Selects the five tables, gathers the candidate
                                                    /// entries of each, runs the four joins and calls f
                                                    /// once per joined five-tuple, in the order the final
                                                    /// join produces them. ts1 to ts5 choose the tables,
                                                    /// and gs is passed through untouched to f. Nothing
                                                    /// is returned: results reach the caller only through
                                                    /// f, which receives components by ref so it can
                                                    /// change them in place.
                                                    /// </summary>
                                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, TS5 ts5, Processor<GS> f)
                                                    {
                                                        // Walks back up the builder chain. Each level's
                                                        // parent holds the previous level's components
                                                        // object, and the parents of e2c to e5c also hold
                                                        // the key functions used by the joins below.
                                                        var e4c = e5c.parent.e4c;
                                                        var e3c = e4c.parent.e3c;
                                                        var e2c = e3c.parent.e2c;
                                                        var e1c = e2c.parent.e1c;

                                                        // Each table is selected, its enumerator is reset
                                                        // and then advanced once. If that first MoveNext
                                                        // fails, the method returns before any pooled buffer
                                                        // is taken, so nothing needs releasing, and the
                                                        // selectors of later entities are never called.
                                                        var table1 = e1c.table1(ts1);
                                                        tables1id[0] = table1.ids;
                                                        e1c1iter.Reset(table1);
                                                        if (!e1c1iter.MoveNext()) return;
                                                        var table2 = e2c.table1(ts2);
                                                        tables2id[0] = table2.ids;
                                                        e2c1iter.Reset(table2);
                                                        if (!e2c1iter.MoveNext()) return;
                                                        var table3 = e3c.table1(ts3);
                                                        tables3id[0] = table3.ids;
                                                        e3c1iter.Reset(table3);
                                                        if (!e3c1iter.MoveNext()) return;
                                                        var table4 = e4c.table1(ts4);
                                                        tables4id[0] = table4.ids;
                                                        e4c1iter.Reset(table4);
                                                        if (!e4c1iter.MoveNext()) return;
                                                        // Entity 5's table comes straight from this
                                                        // components object's own selector, applied to ts5.
                                                        var table5 = e5c.table1(ts5);
                                                        tables5id[0] = table5.ids;
                                                        e5c1iter.Reset(table5);
                                                        if (!e5c1iter.MoveNext()) return;
                                                        // Borrows per-entity scratch: an index buffer list
                                                        // with one slot, because there is one component type
                                                        // per entity, and an id buffer. They are taken in
                                                        // this order, and the finally below releases them in
                                                        // exactly the reverse order.
                                                        var e1idxBuffer = queryExecutor.GetIdxBufferList(1);
                                                        var e2idxBuffer = queryExecutor.GetIdxBufferList(1);
                                                        var e3idxBuffer = queryExecutor.GetIdxBufferList(1);
                                                        var e4idxBuffer = queryExecutor.GetIdxBufferList(1);
                                                        var e5idxBuffer = queryExecutor.GetIdxBufferList(1);
                                                        var e1idBuffer = queryExecutor.GetIDBuffer();
                                                        var e2idBuffer = queryExecutor.GetIDBuffer();
                                                        var e3idBuffer = queryExecutor.GetIDBuffer();
                                                        var e4idBuffer = queryExecutor.GetIDBuffer();
                                                        var e5idBuffer = queryExecutor.GetIDBuffer();
                                                        try
                                                        {
                                                            // GatherEntity fills eNidBuffer with entity ids and
                                                            // eNidxBuffer[0] with the matching row positions in
                                                            // the table's data, and returns how many it
                                                            // gathered. Position k in both buffers describes the
                                                            // same entry, which is how later code turns a
                                                            // gathered position into both an id and a component
                                                            // reference.
                                                            var e1total = QueryExecutor.GatherEntity(e1idBuffer, e1idxBuffer, tables1id, e1iter);
                                                            var e2total = QueryExecutor.GatherEntity(e2idBuffer, e2idxBuffer, tables2id, e2iter);
                                                            var e3total = QueryExecutor.GatherEntity(e3idBuffer, e3idxBuffer, tables3id, e3iter);
                                                            var e4total = QueryExecutor.GatherEntity(e4idBuffer, e4idxBuffer, tables4id, e4iter);
                                                            var e5total = QueryExecutor.GatherEntity(e5idBuffer, e5idxBuffer, tables5id, e5iter);
                                                            // The join stage runs whenever the five counts sum
                                                            // to more than zero, so a zero count for a single
                                                            // entity does not skip it on its own.
                                                            var total = e1total + e2total + e3total + e4total + e5total;
                                                            if (total > 0)
                                                            {
                                                                // Join-stage scratch. joinidBuffer receives the keys
                                                                // computed for the current left rows, and
                                                                // matchidxBuffer and joinedidxBuffer receive Join's
                                                                // output pairs. The two element buffers are
                                                                // two-dimensional tables of rows in which column c
                                                                // holds a gathered position of entity c+1.
                                                                var joinidBuffer = queryExecutor.GetIDBuffer();
                                                                var matchidxBuffer = queryExecutor.GetIdxBuffer();
                                                                var joinedidxBuffer = queryExecutor.GetIdxBuffer();
                                                                var elementBuffer1 = queryExecutor.GetJoinIdxBuffer();
                                                                var elementBuffer2 = queryExecutor.GetJoinIdxBuffer();
                                                                // The inner try reports and wraps failures from the
                                                                // joins or from f, and its finally then returns the
                                                                // five join buffers. The outer catch sees a
                                                                // HandledException and rethrows it without reporting
                                                                // a second time.
                                                                try
                                                                {
                                                                    try
                                                                    {
                                                                        // Seeds one row per gathered entity 1 entry, with
                                                                        // column 0 set to its gathered position. For
                                                                        // example, e1total = 3 gives the rows [0], [1] and
                                                                        // [2].
                                                                        for (var i = 0; i < e1total; i++)
                                                                            elementBuffer1[i, 0] = i;
                                                                        // Computes join keys for entity 2. The arguments
                                                                        // read column 0 (entity 1) of each row, fetch that
                                                                        // entity's component from table1.data through
                                                                        // e1idxBuffer[0], apply the key stored on entity 2's
                                                                        // join level, and treat the rows as 1 column wide.
                                                                        // The loop that follows reads earlier columns from
                                                                        // elementBuffer2 at the matched row, so that buffer
                                                                        // is where the rows behind these keys are found.
                                                                        queryExecutor.FillReferences(joinidBuffer, e1total, elementBuffer1, elementBuffer2, 0, table1.data, e1idxBuffer[0], e2c.parent.key, 1);
                                                                        // Pairs left rows with gathered entity 2 entries.
                                                                        // For match i, matchidxBuffer[i] is a left row and
                                                                        // joinedidxBuffer[i] is a position in e2idBuffer,
                                                                        // and the return value is the number of matches.
                                                                        var joinTotal = QueryExecutor.Join(joinidBuffer, e1total, e2idBuffer, e2total, matchidxBuffer, joinedidxBuffer);
                                                                        // Rebuilds the rows one column wider in
                                                                        // elementBuffer1 while reading from elementBuffer2,
                                                                        // so a write to row i cannot clobber a row that a
                                                                        // later match still has to read. For example, if
                                                                        // Join returns 2 with matchidxBuffer [0, 2] and
                                                                        // joinedidxBuffer [4, 1], and rows 0 and 2 of
                                                                        // elementBuffer2 start with 0 and 2, elementBuffer1
                                                                        // becomes [0, 4] and [2, 1].
                                                                        for (var i = 0; i < joinTotal; i++)
                                                                        {
                                                                            var matchidx = matchidxBuffer[i];
                                                                            elementBuffer1[i, 0] = elementBuffer2[matchidx, 0];
                                                                            elementBuffer1[i, 1] = joinedidxBuffer[i];
                                                                        }
                                                                        // Entity 3 is also keyed off entity 1 (column 0,
                                                                        // table1.data), now over joinTotal rows that are 2
                                                                        // columns wide. An entity 1 entry with several
                                                                        // entity 2 matches appears in several rows, so its
                                                                        // key is computed once per row.
                                                                        queryExecutor.FillReferences(joinidBuffer, joinTotal, elementBuffer1, elementBuffer2, 0, table1.data, e1idxBuffer[0], e3c.parent.key, 2);
                                                                        var joinTotal2 = QueryExecutor.Join(joinidBuffer, joinTotal, e3idBuffer, e3total, matchidxBuffer, joinedidxBuffer);
                                                                        // Copies the two existing columns of the matched row
                                                                        // and appends the entity 3 position as column 2.
                                                                        for (var i = 0; i < joinTotal2; i++)
                                                                        {
                                                                            var matchidx = matchidxBuffer[i];
                                                                            elementBuffer1[i, 0] = elementBuffer2[matchidx, 0];
                                                                            elementBuffer1[i, 1] = elementBuffer2[matchidx, 1];
                                                                            elementBuffer1[i, 2] = joinedidxBuffer[i];
                                                                        }
                                                                        // Entity 4 is keyed off entity 3. Column 2 holds the
                                                                        // entity 3 position, which is resolved through
                                                                        // e3idxBuffer[0] into table3.data, and the rows are
                                                                        // 3 columns wide.
                                                                        queryExecutor.FillReferences(joinidBuffer, joinTotal2, elementBuffer1, elementBuffer2, 2, table3.data, e3idxBuffer[0], e4c.parent.key, 3);
                                                                        var joinTotal3 = QueryExecutor.Join(joinidBuffer, joinTotal2, e4idBuffer, e4total, matchidxBuffer, joinedidxBuffer);
                                                                        // Same widening step as before: columns 0 to 2 come
                                                                        // from the matched row in elementBuffer2, and column
                                                                        // 3 is the entity 4 position from joinedidxBuffer.
                                                                        for (var i = 0; i < joinTotal3; i++)
                                                                        {
                                                                            var matchidx = matchidxBuffer[i];
                                                                            elementBuffer1[i, 0] = elementBuffer2[matchidx, 0];
                                                                            elementBuffer1[i, 1] = elementBuffer2[matchidx, 1];
                                                                            elementBuffer1[i, 2] = elementBuffer2[matchidx, 2];
                                                                            elementBuffer1[i, 3] = joinedidxBuffer[i];
                                                                        }
                                                                        // Entity 5 is keyed off entity 4, through column 3,
                                                                        // table4.data and e4idxBuffer[0], with 4-column
                                                                        // rows. This step is the only difference from the
                                                                        // Entity5JoinTo2By1 variant, which reads entity 2
                                                                        // here instead.
                                                                        queryExecutor.FillReferences(joinidBuffer, joinTotal3, elementBuffer1, elementBuffer2, 3, table4.data, e4idxBuffer[0], e5c.parent.key, 4);
                                                                        // The last Join fixes the final result count. When
                                                                        // joinTotal4 is zero the loop below does not run and
                                                                        // f is never called.
                                                                        var joinTotal4 = QueryExecutor.Join(joinidBuffer, joinTotal3, e5idBuffer, e5total, matchidxBuffer, joinedidxBuffer);
                                                                        // No new row is stored after the last join. The five
                                                                        // positions are read straight from the matched row
                                                                        // in elementBuffer2 and from joinedidxBuffer.
                                                                        for (var i = 0; i < joinTotal4; i++)
                                                                        {
                                                                            var matchidx = matchidxBuffer[i];
                                                                            var e1arrayidx = elementBuffer2[matchidx, 0];
                                                                            var e2arrayidx = elementBuffer2[matchidx, 1];
                                                                            var e3arrayidx = elementBuffer2[matchidx, 2];
                                                                            var e4arrayidx = elementBuffer2[matchidx, 3];
                                                                            var e5arrayidx = joinedidxBuffer[i];
                                                                            // Each gathered position becomes an id through
                                                                            // eNidBuffer and a component reference through
                                                                            // eNidxBuffer[0] into tableN.data. Passing by ref
                                                                            // lets f modify the stored component directly.
                                                                            // Because a single entry can take part in several
                                                                            // joined rows, f may receive the same component in
                                                                            // more than one call.
                                                                            f(gs,
                                                                                e1idBuffer[e1arrayidx],
                                                                                ref table1.data[e1idxBuffer[0][e1arrayidx]],
                                                                                e2idBuffer[e2arrayidx],
                                                                                ref table2.data[e2idxBuffer[0][e2arrayidx]],
                                                                                e3idBuffer[e3arrayidx],
                                                                                ref table3.data[e3idxBuffer[0][e3arrayidx]],
                                                                                e4idBuffer[e4arrayidx],
                                                                                ref table4.data[e4idxBuffer[0][e4arrayidx]],
                                                                                e5idBuffer[e5arrayidx],
                                                                                ref table5.data[e5idxBuffer[0][e5arrayidx]]
                                                                            );
                                                                        }
                                                                    }
                                                                    catch (QueryExecutor.HandledException)
                                                                    {
                                                                        // This exception was already reported at an inner
                                                                        // level, so it is passed on unchanged rather than
                                                                        // reported twice.
                                                                        throw;
                                                                    }
                                                                    catch (Exception e)
                                                                    {
                                                                        // Any other failure is reported to the executor and
                                                                        // then wrapped, so the enclosing catch blocks
                                                                        // recognise it as handled.
                                                                        queryExecutor.HandleException(e);
                                                                        throw new QueryExecutor.HandledException(e);
                                                                    }
                                                                }
                                                                finally
                                                                {
                                                                    // Returns the join buffers in reverse order of
                                                                    // borrowing. This runs on success and on any
                                                                    // exception, including one thrown by f.
                                                                    queryExecutor.ReleaseJoinIdxBuffer(elementBuffer2);
                                                                    queryExecutor.ReleaseJoinIdxBuffer(elementBuffer1);
                                                                    queryExecutor.ReleaseIdxBuffer(joinedidxBuffer);
                                                                    queryExecutor.ReleaseIdxBuffer(matchidxBuffer);
                                                                    queryExecutor.ReleaseIDBuffer(joinidBuffer);
                                                                }
                                                            }
                                                        }
                                                        catch (QueryExecutor.HandledException)
                                                        {
                                                            throw;
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            // Catches failures raised outside the inner try,
                                                            // such as those from GatherEntity or from borrowing
                                                            // the join buffers, and reports each of them once.
                                                            queryExecutor.HandleException(e);
                                                            throw new QueryExecutor.HandledException(e);
                                                        }
                                                        finally
                                                        {
                                                            // Returns the ten per-entity buffers whatever the
                                                            // outcome, in reverse order of borrowing. The idx
                                                            // buffer lists are released with the same count of 1
                                                            // they were requested with.
                                                            queryExecutor.ReleaseIDBuffer(e5idBuffer);
                                                            queryExecutor.ReleaseIDBuffer(e4idBuffer);
                                                            queryExecutor.ReleaseIDBuffer(e3idBuffer);
                                                            queryExecutor.ReleaseIDBuffer(e2idBuffer);
                                                            queryExecutor.ReleaseIDBuffer(e1idBuffer);
                                                            queryExecutor.ReleaseIdxBufferList(e5idxBuffer, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e4idxBuffer, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e3idxBuffer, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e2idxBuffer, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e1idxBuffer, 1);
                                                        }
                                                    }

                                                    /// <summary>
                                                    /// Callback invoked for each joined result. gs is the
                                                    /// caller's pass-through state, and each entity
                                                    /// contributes its id and a ref to its component in
                                                    /// the source table.
                                                    /// </summary>
                                                    public delegate void Processor<GS>(GS gs,
                                                        ulong e1id, ref E1C1 e1c1,
                                                        ulong e2id, ref E2C1 e2c1,
                                                        ulong e3id, ref E3C1 e3c1,
                                                        ulong e4id, ref E4C1 e4c1,
                                                        ulong e5id, ref E5C1 e5c1);
                                                }
                                            }
                                        }

                                        // entity 5 join
                                        public partial class Entity5JoinTo2By1<TS5> where TS5 : new()
                                        {
                                            public partial class E5Components1c<E5C1> where E5C1 : IComponent, new()
                                            {
                                                /// <summary>
                                                /// The previous level of the chain. Prepared reads
                                                /// its key function and follows its e4c link back
                                                /// toward entity 1.
                                                /// </summary>
                                                public Entity5JoinTo2By1<TS5> parent;
                                                /// <summary>
                                                /// Selects the entity 5 component table from the
                                                /// state value that Exec receives as ts5.
                                                /// </summary>
                                                public Func<TS5, Table<E5C1>> table1;

                                                /// <summary>
                                                /// Only stores the links; no table is read until Exec
                                                /// runs.
                                                /// </summary>
                                                public E5Components1c(Entity5JoinTo2By1<TS5> parent, Func<TS5, Table<E5C1>> table1)
                                                {
                                                    this.parent = parent;
                                                    this.table1 = table1;
                                                }

                                                /// <summary>
                                                /// Each call creates a new Prepared with its own
                                                /// enumerators, so separate prepared instances do not
                                                /// share iteration state.
                                                /// </summary>
                                                public Prepared Prepare(QueryExecutor queryExecutor)
                                                {
                                                    return new Prepared(queryExecutor, this);
                                                }

                                                // join
                                                public Entity6JoinTo5By1<TS6> Join<TS6>(Func<TS5, Table<E5C1>> joinTable, Func<E5C1, ulong> key) where TS6 : new()
                                                {
                                                    // Starts a sixth level joined to entity 5 by key.
                                                    // The new object records only this components
                                                    // object, the table selector and the key function.
                                                    return new Entity6JoinTo5By1<TS6>(this, joinTable, key);
                                                }

                                                /// <summary>
                                                /// Same pipeline as the Prepared that joins entity 5
                                                /// to entity 4, except that entity 5's keys come from
                                                /// entity 2's components. Buffer handling, exception
                                                /// handling and the first three joins are identical.
                                                /// </summary>
                                                public class Prepared
                                                {
                                                    public QueryExecutor queryExecutor;
                                                    public E5Components1c<E5C1> e5c;
                                                    /// <summary>
                                                    /// One-slot enumerator and id-array wrappers per
                                                    /// entity, in the layout GatherEntity takes, with
                                                    /// slot 0 refilled on each Exec.
                                                    /// </summary>
                                                    IEnumerator<int>[] e1iter;
                                                    ulong[][] tables1id;
                                                    IndexEnumerator<E1C1> e1c1iter;
                                                    IEnumerator<int>[] e2iter;
                                                    ulong[][] tables2id;
                                                    IndexEnumerator<E2C1> e2c1iter;
                                                    IEnumerator<int>[] e3iter;
                                                    ulong[][] tables3id;
                                                    IndexEnumerator<E3C1> e3c1iter;
                                                    IEnumerator<int>[] e4iter;
                                                    ulong[][] tables4id;
                                                    IndexEnumerator<E4C1> e4c1iter;
                                                    IEnumerator<int>[] e5iter;
                                                    ulong[][] tables5id;
                                                    IndexEnumerator<E5C1> e5c1iter;

                                                    /// <summary>
                                                    /// Creates the reusable enumerators once per prepared
                                                    /// query and links each one into its wrapper array.
                                                    /// </summary>
                                                    public Prepared(QueryExecutor queryExecutor, E5Components1c<E5C1> e5c)
                                                    {
                                                        this.queryExecutor = queryExecutor;
                                                        this.e5c = e5c;
                                                        var e4c = e5c.parent.e4c;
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
                                                        e3iter = new IEnumerator<int>[1];
                                                        tables3id = new ulong[1][];
                                                        e3c1iter = new IndexEnumerator<E3C1>();
                                                        e3iter[0] = e3c1iter;
                                                        e4iter = new IEnumerator<int>[1];
                                                        tables4id = new ulong[1][];
                                                        e4c1iter = new IndexEnumerator<E4C1>();
                                                        e4iter[0] = e4c1iter;
                                                        e5iter = new IEnumerator<int>[1];
                                                        tables5id = new ulong[1][];
                                                        e5c1iter = new IndexEnumerator<E5C1>();
                                                        e5iter[0] = e5c1iter;
                                                    }

                                                    /// <summary>
                                                    /// Runs the query with entity 5 matched against
                                                    /// entity 2. For each final match, f receives the ids
                                                    /// and component refs of all five entities.
                                                    /// </summary>
                                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, TS5 ts5, Processor<GS> f)
                                                    {
                                                        // Reaches entities 4 to 1 through the parent links,
                                                        // which also carry each level's key function.
                                                        var e4c = e5c.parent.e4c;
                                                        var e3c = e4c.parent.e3c;
                                                        var e2c = e3c.parent.e2c;
                                                        var e1c = e2c.parent.e1c;

                                                        // Stops at the first table whose enumerator yields
                                                        // nothing, before any buffer is borrowed and before
                                                        // the later selectors run.
                                                        var table1 = e1c.table1(ts1);
                                                        tables1id[0] = table1.ids;
                                                        e1c1iter.Reset(table1);
                                                        if (!e1c1iter.MoveNext()) return;
                                                        var table2 = e2c.table1(ts2);
                                                        tables2id[0] = table2.ids;
                                                        e2c1iter.Reset(table2);
                                                        if (!e2c1iter.MoveNext()) return;
                                                        var table3 = e3c.table1(ts3);
                                                        tables3id[0] = table3.ids;
                                                        e3c1iter.Reset(table3);
                                                        if (!e3c1iter.MoveNext()) return;
                                                        var table4 = e4c.table1(ts4);
                                                        tables4id[0] = table4.ids;
                                                        e4c1iter.Reset(table4);
                                                        if (!e4c1iter.MoveNext()) return;
                                                        var table5 = e5c.table1(ts5);
                                                        tables5id[0] = table5.ids;
                                                        e5c1iter.Reset(table5);
                                                        if (!e5c1iter.MoveNext()) return;
                                                        // The per-entity buffers are taken in this order and
                                                        // released in reverse order in the finally below.
                                                        var e1idxBuffer = queryExecutor.GetIdxBufferList(1);
                                                        var e2idxBuffer = queryExecutor.GetIdxBufferList(1);
                                                        var e3idxBuffer = queryExecutor.GetIdxBufferList(1);
                                                        var e4idxBuffer = queryExecutor.GetIdxBufferList(1);
                                                        var e5idxBuffer = queryExecutor.GetIdxBufferList(1);
                                                        var e1idBuffer = queryExecutor.GetIDBuffer();
                                                        var e2idBuffer = queryExecutor.GetIDBuffer();
                                                        var e3idBuffer = queryExecutor.GetIDBuffer();
                                                        var e4idBuffer = queryExecutor.GetIDBuffer();
                                                        var e5idBuffer = queryExecutor.GetIDBuffer();
                                                        try
                                                        {
                                                            // Gathers ids and table row positions for every
                                                            // entity before any join, because each join reads
                                                            // the gathered ids of its right-hand entity.
                                                            var e1total = QueryExecutor.GatherEntity(e1idBuffer, e1idxBuffer, tables1id, e1iter);
                                                            var e2total = QueryExecutor.GatherEntity(e2idBuffer, e2idxBuffer, tables2id, e2iter);
                                                            var e3total = QueryExecutor.GatherEntity(e3idBuffer, e3idxBuffer, tables3id, e3iter);
                                                            var e4total = QueryExecutor.GatherEntity(e4idBuffer, e4idxBuffer, tables4id, e4iter);
                                                            var e5total = QueryExecutor.GatherEntity(e5idBuffer, e5idxBuffer, tables5id, e5iter);
                                                            // The join stage runs when the summed counts are
                                                            // positive, exactly as in the entity 4 variant.
                                                            var total = e1total + e2total + e3total + e4total + e5total;
                                                            if (total > 0)
                                                            {
                                                                var joinidBuffer = queryExecutor.GetIDBuffer();
                                                                var matchidxBuffer = queryExecutor.GetIdxBuffer();
                                                                var joinedidxBuffer = queryExecutor.GetIdxBuffer();
                                                                var elementBuffer1 = queryExecutor.GetJoinIdxBuffer();
                                                                var elementBuffer2 = queryExecutor.GetJoinIdxBuffer();
                                                                try
                                                                {
                                                                    try
                                                                    {
                                                                        // Seeds rows holding a single entity 1 position
                                                                        // each, which is what the first FillReferences reads
                                                                        // as column 0.
                                                                        for (var i = 0; i < e1total; i++)
                                                                            elementBuffer1[i, 0] = i;
                                                                        // Keying follows the chain: entity 2 and entity 3
                                                                        // from entity 1 (column 0), entity 4 from entity 3
                                                                        // (column 2), and finally entity 5 from entity 2
                                                                        // (column 1).
                                                                        queryExecutor.FillReferences(joinidBuffer, e1total, elementBuffer1, elementBuffer2, 0, table1.data, e1idxBuffer[0], e2c.parent.key, 1);
                                                                        var joinTotal = QueryExecutor.Join(joinidBuffer, e1total, e2idBuffer, e2total, matchidxBuffer, joinedidxBuffer);
                                                                        for (var i = 0; i < joinTotal; i++)
                                                                        {
                                                                            var matchidx = matchidxBuffer[i];
                                                                            elementBuffer1[i, 0] = elementBuffer2[matchidx, 0];
                                                                            elementBuffer1[i, 1] = joinedidxBuffer[i];
                                                                        }
                                                                        // Entity 3's keys again come from entity 1's
                                                                        // components, computed for every 2-column row that
                                                                        // survived the entity 2 join.
                                                                        queryExecutor.FillReferences(joinidBuffer, joinTotal, elementBuffer1, elementBuffer2, 0, table1.data, e1idxBuffer[0], e3c.parent.key, 2);
                                                                        var joinTotal2 = QueryExecutor.Join(joinidBuffer, joinTotal, e3idBuffer, e3total, matchidxBuffer, joinedidxBuffer);
                                                                        for (var i = 0; i < joinTotal2; i++)
                                                                        {
                                                                            var matchidx = matchidxBuffer[i];
                                                                            elementBuffer1[i, 0] = elementBuffer2[matchidx, 0];
                                                                            elementBuffer1[i, 1] = elementBuffer2[matchidx, 1];
                                                                            elementBuffer1[i, 2] = joinedidxBuffer[i];
                                                                        }
                                                                        // Entity 4's keys come from entity 3's components,
                                                                        // found through column 2 and e3idxBuffer[0].
                                                                        queryExecutor.FillReferences(joinidBuffer, joinTotal2, elementBuffer1, elementBuffer2, 2, table3.data, e3idxBuffer[0], e4c.parent.key, 3);
                                                                        var joinTotal3 = QueryExecutor.Join(joinidBuffer, joinTotal2, e4idBuffer, e4total, matchidxBuffer, joinedidxBuffer);
                                                                        for (var i = 0; i < joinTotal3; i++)
                                                                        {
                                                                            var matchidx = matchidxBuffer[i];
                                                                            elementBuffer1[i, 0] = elementBuffer2[matchidx, 0];
                                                                            elementBuffer1[i, 1] = elementBuffer2[matchidx, 1];
                                                                            elementBuffer1[i, 2] = elementBuffer2[matchidx, 2];
                                                                            elementBuffer1[i, 3] = joinedidxBuffer[i];
                                                                        }
                                                                        // For entity 5 the key source is column 1, the
                                                                        // entity 2 position. It is resolved through
                                                                        // e2idxBuffer[0] into table2.data and passed to this
                                                                        // level's key function, which takes E2C1, over rows
                                                                        // that are 4 columns wide. For example, the row [0,
                                                                        // 4, 7, 2] keys off entity 2 position 4.
                                                                        queryExecutor.FillReferences(joinidBuffer, joinTotal3, elementBuffer1, elementBuffer2, 1, table2.data, e2idxBuffer[0], e5c.parent.key, 4);
                                                                        // matchidxBuffer[i] again names a 4-column row, and
                                                                        // joinedidxBuffer[i] names a position in e5idBuffer.
                                                                        var joinTotal4 = QueryExecutor.Join(joinidBuffer, joinTotal3, e5idBuffer, e5total, matchidxBuffer, joinedidxBuffer);
                                                                        for (var i = 0; i < joinTotal4; i++)
                                                                        {
                                                                            var matchidx = matchidxBuffer[i];
                                                                            var e1arrayidx = elementBuffer2[matchidx, 0];
                                                                            var e2arrayidx = elementBuffer2[matchidx, 1];
                                                                            var e3arrayidx = elementBuffer2[matchidx, 2];
                                                                            var e4arrayidx = elementBuffer2[matchidx, 3];
                                                                            var e5arrayidx = joinedidxBuffer[i];
                                                                            // Resolves all five positions to ids and component
                                                                            // refs in the same way as the entity 4 variant.
                                                                            f(gs,
                                                                                e1idBuffer[e1arrayidx],
                                                                                ref table1.data[e1idxBuffer[0][e1arrayidx]],
                                                                                e2idBuffer[e2arrayidx],
                                                                                ref table2.data[e2idxBuffer[0][e2arrayidx]],
                                                                                e3idBuffer[e3arrayidx],
                                                                                ref table3.data[e3idxBuffer[0][e3arrayidx]],
                                                                                e4idBuffer[e4arrayidx],
                                                                                ref table4.data[e4idxBuffer[0][e4arrayidx]],
                                                                                e5idBuffer[e5arrayidx],
                                                                                ref table5.data[e5idxBuffer[0][e5arrayidx]]
                                                                            );
                                                                        }
                                                                    }
                                                                    catch (QueryExecutor.HandledException)
                                                                    {
                                                                        // This exception was already reported, so it is
                                                                        // rethrown unchanged.
                                                                        throw;
                                                                    }
                                                                    catch (Exception e)
                                                                    {
                                                                        // Reports the failure once, then wraps it so the
                                                                        // outer catch rethrows it without reporting again.
                                                                        queryExecutor.HandleException(e);
                                                                        throw new QueryExecutor.HandledException(e);
                                                                    }
                                                                }
                                                                finally
                                                                {
                                                                    // Join buffers go back to the executor on every
                                                                    // path, in reverse order of borrowing.
                                                                    queryExecutor.ReleaseJoinIdxBuffer(elementBuffer2);
                                                                    queryExecutor.ReleaseJoinIdxBuffer(elementBuffer1);
                                                                    queryExecutor.ReleaseIdxBuffer(joinedidxBuffer);
                                                                    queryExecutor.ReleaseIdxBuffer(matchidxBuffer);
                                                                    queryExecutor.ReleaseIDBuffer(joinidBuffer);
                                                                }
                                                            }
                                                        }
                                                        catch (QueryExecutor.HandledException)
                                                        {
                                                            throw;
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            // Covers failures outside the inner try, such as
                                                            // those from gathering or from borrowing the join
                                                            // buffers.
                                                            queryExecutor.HandleException(e);
                                                            throw new QueryExecutor.HandledException(e);
                                                        }
                                                        finally
                                                        {
                                                            // Per-entity buffers are returned on every path,
                                                            // with the idx buffer lists released using the count
                                                            // of 1 they were requested with.
                                                            queryExecutor.ReleaseIDBuffer(e5idBuffer);
                                                            queryExecutor.ReleaseIDBuffer(e4idBuffer);
                                                            queryExecutor.ReleaseIDBuffer(e3idBuffer);
                                                            queryExecutor.ReleaseIDBuffer(e2idBuffer);
                                                            queryExecutor.ReleaseIDBuffer(e1idBuffer);
                                                            queryExecutor.ReleaseIdxBufferList(e5idxBuffer, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e4idxBuffer, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e3idxBuffer, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e2idxBuffer, 1);
                                                            queryExecutor.ReleaseIdxBufferList(e1idxBuffer, 1);
                                                        }
                                                    }

                                                    /// <summary>
                                                    /// Declared separately inside each Prepared class, so
                                                    /// the delegate type here is distinct from the other
                                                    /// variant's, even though the signatures match.
                                                    /// </summary>
                                                    public delegate void Processor<GS>(GS gs,
                                                        ulong e1id, ref E1C1 e1c1,
                                                        ulong e2id, ref E2C1 e2c1,
                                                        ulong e3id, ref E3C1 e3c1,
                                                        ulong e4id, ref E4C1 e4c1,
                                                        ulong e5id, ref E5C1 e5c1);
                                                }

                                                // query entity join
                                                public partial class Entity6JoinTo5By1<TS6> where TS6 : new()
                                                {
                                                    /// <summary>
                                                    /// The level 5 components object that this sixth
                                                    /// level hangs off.
                                                    /// </summary>
                                                    public E5Components1c<E5C1> e5c;
                                                    public Func<TS5, Table<E5C1>> joinTable;
                                                    /// <summary>
                                                    /// Key function over entity 5 components, matching
                                                    /// the way Entity5JoinTo2By1.key is applied to entity
                                                    /// 2 components when entity 5 is joined.
                                                    /// </summary>
                                                    public Func<E5C1, ulong> key;

                                                    public Entity6JoinTo5By1(E5Components1c<E5C1> e5c, Func<TS5, Table<E5C1>> joinTable, Func<E5C1, ulong> key)
                                                    {
                                                        this.e5c = e5c;
                                                        this.joinTable = joinTable;
                                                        this.key = key;
                                                    }
                                                }
                                            }

                                            /// <summary>
                                            /// Link to entity 4's components object; Prepared
                                            /// starts its walk back toward entity 1 here.
                                            /// </summary>
                                            public Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> e4c;
                                            public Func<TS2, Table<E2C1>> joinTable;
                                            /// <summary>
                                            /// Maps an entity 2 component to the value that is
                                            /// joined against the gathered entity 5 ids.
                                            /// Prepared.Exec feeds it components read from
                                            /// table2.data.
                                            /// </summary>
                                            public Func<E2C1, ulong> key;

                                            /// <summary>
                                            /// Only records the links; the tables are selected
                                            /// later, in Exec.
                                            /// </summary>
                                            public Entity5JoinTo2By1(
                                                Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> e4c,
                                                Func<TS2, Table<E2C1>> joinTable,
                                                Func<E2C1, ulong> key)
                                            {
                                                this.e4c = e4c;
                                                this.joinTable = joinTable;
                                                this.key = key;
                                            }

                                            /// <summary>
                                            /// Chooses the component type for entity 5 and its
                                            /// table selector, and returns the object whose Prepare
                                            /// builds the executable query.
                                            /// </summary>
                                            public E5Components1c<E5C1> Components<E5C1>(Func<TS5, Table<E5C1>> table1) where E5C1 : IComponent, new()
                                            {
                                                return new E5Components1c<E5C1>(this, table1);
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
    }
}
