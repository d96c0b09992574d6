/*
 * Extends a time-filtered entity-1 query with a second entity kind matched by a key computed from
 * each entity-1 component, and can extend again toward a third kind keyed from entity 2's second
 * component. Components and Join build nested builder objects that keep a parent link, so later
 * stages reach earlier selectors, filters and keys through parent chains. The two-table
 * Prepared.Exec gathers both sides, turns each entity-1 component into a key with the stored key
 * function and joins the keys against entity-2 IDs. It calls the processor once per match, renting
 * scratch buffers from the QueryExecutor and returning them in finally. The third-stage Prepared
 * builds one enumerator group per entity kind, time-filtered for entity 1 only.
 */
namespace ES {
    public partial class Query {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
            public partial class E1Components1t<E1C1> where E1C1 : IComponent, new() {
                public partial class Entity2JoinTo1By1<TS2> where TS2 : new() {
                    /// <summary>
                    /// Entity-1 query being extended; Prepared reads filter1 from it once and
                    /// table1 on every Exec.
                    /// </summary>
                    public E1Components1t<E1C1> e1c;
                    public System.Func<TS1, Table<E1C1>> joinTable;
                    /// <summary>
                    /// Turns an entity-1 component into the ID of the entity 2 it refers to;
                    /// applied to every gathered entity-1 row through FillReferences. Example: a
                    /// component whose key is 42 pairs with the gathered entity 2 whose ID is 42.
                    /// </summary>
                    public System.Func<E1C1, ulong> key;

                    public Entity2JoinTo1By1(
                            E1Components1t<E1C1> e1c,
                            System.Func<TS1, Table<E1C1>> joinTable,
                            System.Func<E1C1, ulong> key) {
                        this.e1c = e1c;
                        this.joinTable = joinTable;
                        this.key = key;
                    }

                    /// <summary>
                    /// Argument order fixes the slots: table1 is enumerator slot 0 and idx2[0],
                    /// table2 slot 1 and idx2[1]; the result also offers Join toward a third entity
                    /// keyed on the table2 component.
                    /// </summary>
                    public E2Components2cc<E2C1, E2C2> Components<E2C1, E2C2>(
                            System.Func<TS2, Table<E2C1>> table1,
                            System.Func<TS2, Table<E2C2>> table2)
                            where E2C1 : IComponent, new()
                            where E2C2 : IComponent, new() {
                        return new E2Components2cc<E2C1, E2C2>(this,
                            table1, table2);
                    }

                    /// <summary>
                    /// The selector is only stored; it is invoked with the ts2 of each Exec.
                    /// </summary>
                    public E2Components1c<E2C1> Components<E2C1>(
                            System.Func<TS2, Table<E2C1>> table1)
                            where E2C1 : IComponent, new() {
                        return new E2Components1c<E2C1>(this,
                            table1);
                    }

                    /// <summary>
                    /// Join
                    ///   e2.e2c1, e2.e2c2
                    /// </summary>
                    public partial class E2Components2cc<E2C1, E2C2>
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new() {
                        public Entity2JoinTo1By1<TS2> parent;
                        public System.Func<TS2, Table<E2C1>> table1;
                        public System.Func<TS2, Table<E2C2>> table2;

                        public E2Components2cc(Entity2JoinTo1By1<TS2> parent,
                                System.Func<TS2, Table<E2C1>> table1,
                                System.Func<TS2, Table<E2C2>> table2) {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                        }

                        /// <summary>
                        /// Each call builds independent enumerators, so prepare once and reuse the
                        /// result across Exec calls.
                        /// </summary>
                        public Prepared Prepare(QueryExecutor queryExecutor) {
                            return new Prepared(queryExecutor, this);
                        }

                        /// <summary>
                        /// joinTable and key describe how an E2C2 component names an entity-3 ID,
                        /// the same way this stage's parent key names an entity-2 ID.
                        /// </summary>
                        public Entity3JoinTo2By2<TS3> Join<TS3>(
                                System.Func<TS2, Table<E2C2>> joinTable,
                                System.Func<E2C2, ulong> key)
                                where TS3 : new() {
                            return new Entity3JoinTo2By2<TS3>(this,
                                joinTable, key);
                        }

                        /// <summary>
                        /// Mutable iteration state lives in fields, so one instance must not start
                        /// a second Exec while one is running, including from inside the processor.
                        /// </summary>
                        public class Prepared {
                            public QueryExecutor queryExecutor;
                            public E2Components2cc<E2C1, E2C2> e2c;

                            System.Collections.Generic.IEnumerator<int>[] e1iter;
                            ulong[][] tables1id;
                            FilteredTimeIndexEnumerator<E1C1> e1c1iter;

                            System.Collections.Generic.IEnumerator<int>[] e2iter;
                            ulong[][] tables2id;
                            IndexEnumerator<E2C1> e2c1iter;
                            IndexEnumerator<E2C2> e2c2iter;

                            /// <summary>
                            /// The ref parameters alias slots of the three tables' data, so writes
                            /// change the stored components; GS passes caller state through.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs,
                                ulong e1id, ref E1C1 e1c1,
                                ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);

                            public Prepared(QueryExecutor queryExecutor,
                                    E2Components2cc<E2C1, E2C2> e2c) {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;

                                e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                tables1id = new ulong[1][];
                                // filter1 is read once here; reassigning it on the entity-1 query
                                // after Prepare has no effect on this instance.
                                e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
                                e1iter[0] = e1c1iter;

                                // Two slots because entity 2 reads two tables; slot k must line up
                                // with tables2id[k] and with idx2[k] when calling f.
                                e2iter = new System.Collections.Generic.IEnumerator<int>[2];
                                tables2id = new ulong[2][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>();
                                e2iter[1] = e2c2iter;
                            }

                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, int time,
                                    Processor<GS> f) {
                                // Reached through the parent chain and resolved on each call from
                                // ts1.
                                var t1 = e2c.parent.e1c.table1(ts1);
                                tables1id[0] = t1.ids;
                                e1c1iter.Reset(t1, time);
                                // This and the two checks below are emptiness tests; any empty
                                // table ends the call before buffers are rented, and each
                                // enumerator is left on its first row for GatherEntity.
                                if (!e1c1iter.MoveNext()) {
                                    return;
                                }

                                var t2 = e2c.table1(ts2);
                                tables2id[0] = t2.ids;
                                e2c1iter.Reset(t2);
                                if (!e2c1iter.MoveNext()) {
                                    return;
                                }

                                var t3 = e2c.table2(ts2);
                                tables2id[1] = t3.ids;
                                e2c2iter.Reset(t3);
                                if (!e2c2iter.MoveNext()) {
                                    return;
                                }

                                // Pooled buffers; list sizes 1 and 2 are the table counts per
                                // entity and are passed again on release in the outer finally.
                                var idx1 = queryExecutor.GetIdxBufferList(1);
                                var idx2 = queryExecutor.GetIdxBufferList(2);
                                var id1 = queryExecutor.GetIDBuffer();
                                var id2 = queryExecutor.GetIDBuffer();
                                try {
                                    int count1 = QueryExecutor.GatherEntity(
                                        id1, idx1, tables1id, e1iter);
                                    // For gathered entity-2 position j, id2[j] is the ID,
                                    // idx2[0][j] its row in t2 and idx2[1][j] its row in t3.
                                    int count2 = QueryExecutor.GatherEntity(
                                        id2, idx2, tables2id, e2iter);
                                    if (count1 + count2 > 0) {
                                        var fromIDTemp = queryExecutor.GetIDBuffer();
                                        var fromTemp = queryExecutor.GetIdxBuffer();
                                        var toTemp = queryExecutor.GetIdxBuffer();
                                        var fromIdxTemp = queryExecutor.GetJoinIdxBuffer();
                                        var toIdxTemp = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            // Identity mapping in column 0: key slot k starts out
                                            // pointing at gathered entity-1 position k.
                                            for (int i = 0; i < count1; i++) {
                                                fromIdxTemp[i, 0] = i;
                                            }
                                            // Keys here come from applying e2c.parent.key to each
                                            // component t1.data[idx1[0][i]] rather than from
                                            // entity-1 IDs; toIdxTemp column 0 records which
                                            // gathered entity-1 position produced each key.
                                            queryExecutor.FillReferences(fromIDTemp, count1, fromIdxTemp,
                                                toIdxTemp, 0,
                                                t1.data, idx1[0],
                                                e2c.parent.key, 1);
                                            {
                                                // Returns the pair count; for pair i, fromTemp[i] is
                                                // a key slot and toTemp[i] a position in id2.
                                                // Example: keys 4 and 8 against entity-2 IDs [8]
                                                // give one pair, key 8 with id2 position 0.
                                                var count = QueryExecutor.Join(
                                                    fromIDTemp, count1,
                                                    id2, count2,
                                                    fromTemp, toTemp
                                                );
                                                for (int i = 0; i < count; i++) {
                                                    var ij1 = fromTemp[i];
                                                    // Back through toIdxTemp to the entity-1 position
                                                    // shared by id1 and idx1[0].
                                                    var i1 = toIdxTemp[ij1, 0];
                                                    var j2 = toTemp[i];
                                                    // All refs point into table storage: entity 1 via
                                                    // idx1[0], entity 2's two components via idx2[0] and
                                                    // idx2[1] at the same j2.
                                                    f(gs, id1[i1], ref t1.data[idx1[0][i1]],
                                                        id2[j2],
                                                        ref t2.data[idx2[0][j2]],
                                                        ref t3.data[idx2[1][j2]]);
                                                }
                                            }
                                        } catch (QueryExecutor.HandledException) {
                                            // Already reported exceptions pass through so the
                                            // outer catch does not report them again.
                                            throw;
                                        } catch (System.Exception e) {
                                            // Other failures, including those from f, are reported
                                            // once and wrapped.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        } finally {
                                            // Join buffers go back in reverse order of renting,
                                            // also when f throws.
                                            queryExecutor.ReleaseJoinIdxBuffer(toIdxTemp);
                                            queryExecutor.ReleaseJoinIdxBuffer(fromIdxTemp);
                                            queryExecutor.ReleaseIdxBuffer(toTemp);
                                            queryExecutor.ReleaseIdxBuffer(fromTemp);
                                            queryExecutor.ReleaseIDBuffer(fromIDTemp);
                                        }
                                    }
                                } catch (QueryExecutor.HandledException) {
                                    throw;
                                } catch (System.Exception e) {
                                    queryExecutor.HandleException(e);
                                    throw new QueryExecutor.HandledException(e);
                                } finally {
                                    // Runs after the inner finally; sizes must match the
                                    // GetIdxBufferList calls.
                                    queryExecutor.ReleaseIDBuffer(id2);
                                    queryExecutor.ReleaseIDBuffer(id1);
                                    queryExecutor.ReleaseIdxBufferList(idx2, 2);
                                    queryExecutor.ReleaseIdxBufferList(idx1, 1);
                                }
                            }
                        }

                        public partial class Entity3JoinTo2By2<TS3> where TS3 : new() {
                            /// <summary>
                            /// Two-table entity-2 stage this extends; the third-stage Prepared
                            /// walks from here to the entity-1 query.
                            /// </summary>
                            public E2Components2cc<E2C1, E2C2> e2c;
                            public System.Func<TS2, Table<E2C2>> joinTable;
                            /// <summary>
                            /// Turns an E2C2 component into an entity-3 ID.
                            /// </summary>
                            public System.Func<E2C2, ulong> key;

                            public Entity3JoinTo2By2(
                                    E2Components2cc<E2C1, E2C2> e2c,
                                    System.Func<TS2, Table<E2C2>> joinTable,
                                    System.Func<E2C2, ulong> key) {
                                this.e2c = e2c;
                                this.joinTable = joinTable;
                                this.key = key;
                            }

                            /// <summary>
                            /// The entity-3 selector is only stored here, with a parent link back
                            /// to this stage.
                            /// </summary>
                            public E3Components1c<E3C1> Components<E3C1>(
                                    System.Func<TS3, Table<E3C1>> table1)
                                    where E3C1 : IComponent, new() {
                                return new E3Components1c<E3C1>(this,
                                    table1);
                            }

                            /// <summary>
                            /// Join
                            ///   e3.e3c1
                            /// </summary>
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                                public Entity3JoinTo2By2<TS3> parent;
                                public System.Func<TS3, Table<E3C1>> table1;

                                public E3Components1c(Entity3JoinTo2By2<TS3> parent,
                                        System.Func<TS3, Table<E3C1>> table1) {
                                    this.parent = parent;
                                    this.table1 = table1;
                                }

                                /// <summary>
                                /// Builds independent enumerators for all three entity kinds.
                                /// </summary>
                                public Prepared Prepare(QueryExecutor queryExecutor) {
                                    return new Prepared(queryExecutor, this);
                                }

                                public partial class Prepared {
                                    public QueryExecutor queryExecutor;
                                    public E3Components1c<E3C1> e3c;

                                    /// <summary>
                                    /// One iterator array and ids array per entity kind, sized by
                                    /// its table count: 1 for entity 1, 2 for entity 2 and 1 for
                                    /// entity 3.
                                    /// </summary>
                                    System.Collections.Generic.IEnumerator<int>[]
                                        e1iter;
                                    ulong[][] tables1id;
                                    FilteredTimeIndexEnumerator<E1C1> e1c1iter;

                                    System.Collections.Generic.IEnumerator<int>[]
                                        e2iter;
                                    ulong[][] tables2id;
                                    IndexEnumerator<E2C1> e2c1iter;
                                    IndexEnumerator<E2C2> e2c2iter;

                                    System.Collections.Generic.IEnumerator<int>[]
                                        e3iter;
                                    ulong[][] tables3id;
                                    IndexEnumerator<E3C1> e3c1iter;

                                    public Prepared(QueryExecutor queryExecutor,
                                            E3Components1c<E3C1> e3c) {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;
                                        // Reaches entity-1 settings through the chain entity-3
                                        // stage, entity-2 components, entity-2 join, entity-1
                                        // query.
                                        var e1c = e3c.parent.e2c.parent.e1c;

                                        e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                        tables1id = new ulong[1][];
                                        // Only entity 1 is filtered and timed; filter1 is read
                                        // once here.
                                        e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
                                        e1iter[0] = e1c1iter;

                                        e2iter = new System.Collections.Generic.IEnumerator<int>[2];
                                        tables2id = new ulong[2][];
                                        e2c1iter = new IndexEnumerator<E2C1>();
                                        e2iter[0] = e2c1iter;
                                        e2c2iter = new IndexEnumerator<E2C2>();
                                        e2iter[1] = e2c2iter;

                                        // Entity 3 reads one table, enumerated without filter or
                                        // time.
                                        e3iter = new System.Collections.Generic.IEnumerator<int>[1];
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
