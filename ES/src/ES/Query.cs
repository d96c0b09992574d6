/*
 * Defines a query-builder step where a third entity kind is joined to the second, with keys read
 * from the second entity's E2C2 component. Entity3JoinTo2By2 holds the entity-2 step and a key
 * function, and its Components overloads choose one or three entity-3 component tables. Prepare on
 * either result builds a Prepared that allocates its enumerators once and reuses them on every
 * Exec. Exec gathers rows per entity, joins 1 to 2 by the entity-2 step's key, joins 2 to 3 by
 * this step's key, and calls the processor per triple. The three-component builder can extend the
 * chain to a fourth entity through JoinTo2.
 */
namespace ES {
public partial class Query {
    public partial class Entity1JoinTo0By0<TS1> where TS1: new() {
        public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
            public partial class Entity2JoinTo1By1<TS2> where TS2: new() {
                public partial class E2Components2cc<E2C1,E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new() {
                    public partial class Entity3JoinTo2By2<TS3> where TS3: new() {
                        /// <summary>
                        /// Exec walks back through e2c to reach the entity-1 and entity-2 table
                        /// selectors and the entity-2 step's key.
                        /// </summary>
                        public E2Components2cc<E2C1,E2C2> e2c;
                        public System.Func<TS2,Table<E2C2>> joinTable;
                        /// <summary>
                        /// Maps an entity-2 E2C2 component to the ulong that the entity-3 join
                        /// matches against entity-3 ids; Exec reads it as e3c.parent.key.
                        /// </summary>
                        public System.Func<E2C2,ulong> key;
                        public Entity3JoinTo2By2(E2Components2cc<E2C1,E2C2> e2c, System.Func<TS2,Table<E2C2>> joinTable, System.Func<E2C2,ulong> key) {
                            this.e2c = e2c;
                            this.joinTable = joinTable;
                            this.key = key;
                        }
                        /// <summary>
                        /// Each call creates a separate E3Components1c bound to this step, with no
                        /// caching. The selector is applied to a TS3 value only when Exec runs.
                        /// </summary>
                        public E3Components1c<E3C1> Components<E3C1>(System.Func<TS3,Table<E3C1>> table1) where E3C1 : IComponent, new() {
                            return new E3Components1c<E3C1>(this, table1);
                        }
                        /// <summary>
                        /// The three selectors are resolved against TS3 only at Exec time, so one
                        /// builder can run against different state objects.
                        /// </summary>
                        public E3Components3ccc<E3C1,E3C2,E3C3> Components<E3C1,E3C2,E3C3>(System.Func<TS3,Table<E3C1>> table1, System.Func<TS3,Table<E3C2>> table2, System.Func<TS3,Table<E3C3>> table3) where E3C1 : IComponent, new() where E3C2 : IComponent, new() where E3C3 : IComponent, new() {
                            return new E3Components3ccc<E3C1,E3C2,E3C3>(this, table1, table2, table3);
                        }
                        /// <summary>
                        /// Holds the join step and the single entity-3 table selector. Each Prepare
                        /// call gives its own Prepared with separate enumerators, so separate
                        /// Prepared objects do not share Exec state.
                        /// </summary>
                        public class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                            public Entity3JoinTo2By2<TS3> parent;
                            public System.Func<TS3,Table<E3C1>> table1;
                            public E3Components1c(Entity3JoinTo2By2<TS3> parent, System.Func<TS3,Table<E3C1>> table1) {
                                this.parent = parent;
                                this.table1 = table1;
                            }
                            public Prepared Prepare(QueryExecutor queryExecutor) {
                                return new Prepared(queryExecutor, this);
                            }
                            /// <summary>
                            /// Keeps per-entity arrays of enumerators and id arrays sized to the
                            /// component counts 1, 2 and 1, so Exec can refill them without
                            /// allocating. Exec overwrites these members, so one instance must not
                            /// run Exec on two threads at once.
                            /// </summary>
                            public class Prepared {
                                public QueryExecutor queryExecutor;
                                public E3Components1c<E3C1> e3c;
                                /// <summary>
                                /// Each untyped iterator array holds the same objects as the typed
                                /// enumerator fields. Exec resets them by type, and GatherEntity
                                /// walks them through the array.
                                /// </summary>
                                private System.Collections.Generic.IEnumerator<int>[] e1iter;
                                /// <summary>
                                /// Slot i of each id-table array is set by Exec from the i-th
                                /// table's ids and lines up with slot i of the iterator array and
                                /// of the idbuffers list.
                                /// </summary>
                                private ulong[][] tables1id;
                                private IndexEnumerator<E1C1> e1c1iter;
                                private System.Collections.Generic.IEnumerator<int>[] e2iter;
                                private ulong[][] tables2id;
                                private IndexEnumerator<E2C1> e2c1iter;
                                private IndexEnumerator<E2C2> e2c2iter;
                                private System.Collections.Generic.IEnumerator<int>[] e3iter;
                                private ulong[][] tables3id;
                                private IndexEnumerator<E3C1> e3c1iter;
                                /// <summary>
                                /// Entity 2 uses slot 0 for E2C1 and slot 1 for E2C2. Exec's table2
                                /// and table3 and the later idbuffers2[0] and idbuffers2[1] follow
                                /// that order.
                                /// </summary>
                                public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
                                    this.queryExecutor = queryExecutor;
                                    this.e3c = e3c;
                                    var e1c = e3c.parent.e2c.parent.e1c;
                                    e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                    tables1id = new ulong[1][];
                                    e1c1iter = new IndexEnumerator<E1C1>();
                                    e1iter[0] = e1c1iter;
                                    e2iter = new System.Collections.Generic.IEnumerator<int>[2];
                                    tables2id = new ulong[2][];
                                    e2c1iter = new IndexEnumerator<E2C1>();
                                    e2iter[0] = e2c1iter;
                                    e2c2iter = new IndexEnumerator<E2C2>();
                                    e2iter[1] = e2c2iter;
                                    e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                                    tables3id = new ulong[1][];
                                    e3c1iter = new IndexEnumerator<E3C1>();
                                    e3iter[0] = e3c1iter;
                                }
                                /// <summary>
                                /// Arguments come in entity order, each id followed by refs to that
                                /// entity's components in selector order.
                                /// </summary>
                                public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1 );
                                /// <summary>
                                /// Resolves the tables, gathers each entity's rows, joins twice and
                                /// calls f once per joined result. It returns without calling f
                                /// when any table's enumerator finds no first element.
                                /// </summary>
                                public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                                    var e2c = e3c.parent.e2c;
                                    var table1 = e2c.parent.e1c.table1(ts1);
                                    tables1id[0] = table1.ids;
                                    // This check, and the three that follow, return before any
                                    // buffer is rented, so the finally blocks below only cover
                                    // paths where everything was acquired.
                                    e1c1iter.Reset(table1);if (!e1c1iter.MoveNext()) return;
                                    var table2 = e2c.table1(ts2);
                                    tables2id[0] = table2.ids;
                                    e2c1iter.Reset(table2);if (!e2c1iter.MoveNext()) return;
                                    var table3 = e2c.table2(ts2);
                                    tables2id[1] = table3.ids;
                                    e2c2iter.Reset(table3);if (!e2c2iter.MoveNext()) return;
                                    var table4 = e3c.table1(ts3);
                                    tables3id[0] = table4.ids;
                                    e3c1iter.Reset(table4);if (!e3c1iter.MoveNext()) return;
                                    // The list sizes 1, 2 and 1 match the iterator array lengths
                                    // set in the constructor and the sizes later passed to
                                    // ReleaseIdxBufferList.
                                    var idbuffers1 = queryExecutor.GetIdxBufferList( 1 );
                                    var idbuffers2 = queryExecutor.GetIdxBufferList( 2 );
                                    var idbuffers3 = queryExecutor.GetIdxBufferList( 1 );
                                    var e1ids = queryExecutor.GetIDBuffer();
                                    var e2ids = queryExecutor.GetIDBuffer();
                                    var e3ids = queryExecutor.GetIDBuffer();
                                    try {
                                        // Each call returns the gathered count for one entity and
                                        // fills its ids and per-table row indices at matching
                                        // positions.
                                        var l1 = QueryExecutor.GatherEntity( e1ids, idbuffers1, tables1id, e1iter );
                                        var l2 = QueryExecutor.GatherEntity( e2ids, idbuffers2, tables2id, e2iter );
                                        var l3 = QueryExecutor.GatherEntity( e3ids, idbuffers3, tables3id, e3iter );;
                                        // The join block runs only when at least one entity
                                        // gathered rows; otherwise only the outer finally runs.
                                        if(l1+l2+l3 > 0) {
                                            var cache = queryExecutor.GetIDBuffer();
                                            var remap0 = queryExecutor.GetIdxBuffer();
                                            var remap1 = queryExecutor.GetIdxBuffer();
                                            var mapto0 = queryExecutor.GetJoinIdxBuffer();
                                            var mapto1 = queryExecutor.GetJoinIdxBuffer();
                                            try {
                                                // Row a of mapto0 starts as entity-1 index a, for
                                                // example 0, 1, 2 when l1 is 3.
                                                for(int a = 0; a < l1; ++a) {
                                                    mapto0[a,0] = a;
                                                }
                                                // Keys for the entity-2 join come from entity 1's
                                                // E1C1 through the entity-2 step's key. The loop
                                                // below reads mapto1 at Join's cache positions, so
                                                // it relies on FillReferences leaving there the
                                                // mapto0 row of each cache entry.
                                                queryExecutor.FillReferences<E1C1>( cache, l1, mapto0, mapto1, 0, table1.data, idbuffers1[0], e2c.parent.key, 1);
                                                // For each of the l6 pairs, remap0[a] is a cache
                                                // position and remap1[a] an index into e2ids.
                                                var l6 = QueryExecutor.Join( cache, l1, e2ids, l2, remap0, remap1);
                                                // Rewrites mapto0 as (entity-1 index, entity-2
                                                // index) rows. For example, remap0 = {1} and remap1
                                                // = {3} give the single row (mapto1[1,0], 3).
                                                for(int a = 0; a < l6; ++a) {
                                                    int from0 = remap0[a];
                                                    mapto0[a, 0 ] = mapto1[from0, 0];
                                                    mapto0[a, 1 ] = remap1[a];
                                                }
                                                // Unlike the join through entity 1, the entity-3
                                                // keys come from entity 2's E2C2 component. This
                                                // uses column 1 of mapto0 (the entity-2 index),
                                                // table3's data, its row list idbuffers2[1], and
                                                // this step's key.
                                                queryExecutor.FillReferences<E2C2>( cache, l6, mapto0, mapto1, 1, table3.data, idbuffers2[1], e3c.parent.key, 2);
                                                // Matches the l6 cache keys against e3ids, so l4
                                                // counts final triples; one entity-2 row can pair
                                                // with several entity-3 rows.
                                                var l4 = QueryExecutor.Join( cache, l6, e3ids, l3, remap0, remap1);
                                                // Each triple recovers the entity-1 and entity-2
                                                // indices from the mapto1 row at remap0[a] and the
                                                // entity-3 index from remap1[a]. Each index is
                                                // mapped through its idbuffers list to the data row
                                                // passed by ref.
                                                for(int a = 0; a < l4; ++a) {
                                                    int from0 = remap0[a];
                                                    int from1_0 = mapto1[from0 , 0];
                                                    int from1_1 = mapto1[from0 , 1];
                                                    int from2 = remap1[a];
                                                    f( gs,e1ids[from1_0 ],ref table1.data[idbuffers1[0][from1_0]],e2ids[from1_1 ],ref table2.data[idbuffers2[0][from1_1]],ref table3.data[idbuffers2[1][from1_1]],e3ids[from2 ],ref table4.data[idbuffers3[0][from2]]);
                                                }
                                            } catch(QueryExecutor.HandledException) {
                                                throw;
                                            } catch(System.Exception e) {
                                                queryExecutor.HandleException(e);
                                                throw new QueryExecutor.HandledException(e);
                                            } finally {
                                                // The join buffers are returned in reverse order of
                                                // renting on every exit path.
                                                queryExecutor.ReleaseJoinIdxBuffer( mapto1 );
                                                queryExecutor.ReleaseJoinIdxBuffer( mapto0 );
                                                queryExecutor.ReleaseIdxBuffer( remap1 );
                                                queryExecutor.ReleaseIdxBuffer( remap0 );
                                                queryExecutor.ReleaseIDBuffer( cache );
                                            }
                                        }
                                    } catch(QueryExecutor.HandledException) {
                                        throw;
                                    } catch(System.Exception e) {
                                        queryExecutor.HandleException(e);
                                        throw new QueryExecutor.HandledException(e);
                                    } finally {
                                        // The outer buffers are released last. The list sizes 1, 2
                                        // and 1 must repeat the GetIdxBufferList counts.
                                        queryExecutor.ReleaseIDBuffer( e3ids );
                                        queryExecutor.ReleaseIDBuffer( e2ids );
                                        queryExecutor.ReleaseIDBuffer( e1ids );
                                        queryExecutor.ReleaseIdxBufferList( idbuffers3 , 1);
                                        queryExecutor.ReleaseIdxBufferList( idbuffers2 , 2);
                                        queryExecutor.ReleaseIdxBufferList( idbuffers1 , 1);
                                    }
                                }
                            }
                        }
                        public partial class E3Components3ccc<E3C1,E3C2,E3C3> where E3C1 : IComponent, new() where E3C2 : IComponent, new() where E3C3 : IComponent, new() {
                            public Entity3JoinTo2By2<TS3> parent;
                            public System.Func<TS3,Table<E3C1>> table1;
                            public System.Func<TS3,Table<E3C2>> table2;
                            public System.Func<TS3,Table<E3C3>> table3;
                            public E3Components3ccc(Entity3JoinTo2By2<TS3> parent, System.Func<TS3,Table<E3C1>> table1, System.Func<TS3,Table<E3C2>> table2, System.Func<TS3,Table<E3C3>> table3) {
                                this.parent = parent;
                                this.table1 = table1;
                                this.table2 = table2;
                                this.table3 = table3;
                            }
                            /// <summary>
                            /// Each call gives a new Prepared whose iterator arrays have three
                            /// entity-3 slots.
                            /// </summary>
                            public Prepared Prepare(QueryExecutor queryExecutor) {
                                return new Prepared(queryExecutor, this);
                            }
                            /// <summary>
                            /// Starts a fourth-entity step that joins again on entity 2's E2C2,
                            /// with its own table selector and key. The new step keeps this builder
                            /// as e3c.
                            /// </summary>
                            public Entity4JoinTo2By2<TS4> JoinTo2<TS4>(System.Func<TS2,Table<E2C2>> joinTable, System.Func<E2C2,ulong> key) where TS4: new() {
                                return new Entity4JoinTo2By2<TS4>(this, joinTable, key);
                            }
                            /// <summary>
                            /// Same layout as the one-component Prepared, but entity 3 has three
                            /// iterator slots and id-table slots.
                            /// </summary>
                            public class Prepared {
                                public QueryExecutor queryExecutor;
                                public E3Components3ccc<E3C1,E3C2,E3C3> e3c;
                                private System.Collections.Generic.IEnumerator<int>[] e1iter;
                                private ulong[][] tables1id;
                                private IndexEnumerator<E1C1> e1c1iter;
                                private System.Collections.Generic.IEnumerator<int>[] e2iter;
                                private ulong[][] tables2id;
                                private IndexEnumerator<E2C1> e2c1iter;
                                private IndexEnumerator<E2C2> e2c2iter;
                                private System.Collections.Generic.IEnumerator<int>[] e3iter;
                                private ulong[][] tables3id;
                                private IndexEnumerator<E3C1> e3c1iter;
                                private IndexEnumerator<E3C2> e3c2iter;
                                private IndexEnumerator<E3C3> e3c3iter;
                                public Prepared(QueryExecutor queryExecutor, E3Components3ccc<E3C1,E3C2,E3C3> e3c) {
                                    this.queryExecutor = queryExecutor;
                                    this.e3c = e3c;
                                    var e1c = e3c.parent.e2c.parent.e1c;
                                    e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                    tables1id = new ulong[1][];
                                    e1c1iter = new IndexEnumerator<E1C1>();
                                    e1iter[0] = e1c1iter;
                                    e2iter = new System.Collections.Generic.IEnumerator<int>[2];
                                    tables2id = new ulong[2][];
                                    e2c1iter = new IndexEnumerator<E2C1>();
                                    e2iter[0] = e2c1iter;
                                    e2c2iter = new IndexEnumerator<E2C2>();
                                    e2iter[1] = e2c2iter;
                                    // Entity 3's slots are E3C1, E3C2 and E3C3 in that order,
                                    // matching table4, table5 and table6 in Exec and
                                    // idbuffers3[0..2].
                                    e3iter = new System.Collections.Generic.IEnumerator<int>[3];
                                    tables3id = new ulong[3][];
                                    e3c1iter = new IndexEnumerator<E3C1>();
                                    e3iter[0] = e3c1iter;
                                    e3c2iter = new IndexEnumerator<E3C2>();
                                    e3iter[1] = e3c2iter;
                                    e3c3iter = new IndexEnumerator<E3C3>();
                                    e3iter[2] = e3c3iter;
                                }
                                /// <summary>
                                /// Like the one-component processor, with refs to E3C2 and E3C3
                                /// added after E3C1.
                                /// </summary>
                                public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3 );
                                /// <summary>
                                /// Follows the same steps as the one-component Exec; only entity
                                /// 3's gathering and the final call differ.
                                /// </summary>
                                public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                                    var e2c = e3c.parent.e2c;
                                    var table1 = e2c.parent.e1c.table1(ts1);
                                    tables1id[0] = table1.ids;
                                    e1c1iter.Reset(table1);if (!e1c1iter.MoveNext()) return;
                                    var table2 = e2c.table1(ts2);
                                    tables2id[0] = table2.ids;
                                    e2c1iter.Reset(table2);if (!e2c1iter.MoveNext()) return;
                                    var table3 = e2c.table2(ts2);
                                    tables2id[1] = table3.ids;
                                    e2c2iter.Reset(table3);if (!e2c2iter.MoveNext()) return;
                                    var table4 = e3c.table1(ts3);
                                    tables3id[0] = table4.ids;
                                    e3c1iter.Reset(table4);if (!e3c1iter.MoveNext()) return;
                                    // table5 and table6 feed entity 3's slots 1 and 2, and an
                                    // empty one ends Exec before anything is rented.
                                    var table5 = e3c.table2(ts3);
                                    tables3id[1] = table5.ids;
                                    e3c2iter.Reset(table5);if (!e3c2iter.MoveNext()) return;
                                    var table6 = e3c.table3(ts3);
                                    tables3id[2] = table6.ids;
                                    e3c3iter.Reset(table6);if (!e3c3iter.MoveNext()) return;
                                    var idbuffers1 = queryExecutor.GetIdxBufferList( 1 );
                                    var idbuffers2 = queryExecutor.GetIdxBufferList( 2 );
                                    // Entity 3 now needs a three-entry row-index list, released
                                    // below with the same size 3.
                                    var idbuffers3 = queryExecutor.GetIdxBufferList( 3 );
                                    var e1ids = queryExecutor.GetIDBuffer();
                                    var e2ids = queryExecutor.GetIDBuffer();
                                    var e3ids = queryExecutor.GetIDBuffer();
                                    try {
                                        var l1 = QueryExecutor.GatherEntity( e1ids, idbuffers1, tables1id, e1iter );
                                        var l2 = QueryExecutor.GatherEntity( e2ids, idbuffers2, tables2id, e2iter );
                                        var l3 = QueryExecutor.GatherEntity( e3ids, idbuffers3, tables3id, e3iter );;
                                        if(l1+l2+l3 > 0) {
                                            var cache = queryExecutor.GetIDBuffer();
                                            var remap0 = queryExecutor.GetIdxBuffer();
                                            var remap1 = queryExecutor.GetIdxBuffer();
                                            var mapto0 = queryExecutor.GetJoinIdxBuffer();
                                            var mapto1 = queryExecutor.GetJoinIdxBuffer();
                                            try {
                                                for(int a = 0; a < l1; ++a) {
                                                    mapto0[a,0] = a;
                                                }
                                                queryExecutor.FillReferences<E1C1>( cache, l1, mapto0, mapto1, 0, table1.data, idbuffers1[0], e2c.parent.key, 1);
                                                var l6 = QueryExecutor.Join( cache, l1, e2ids, l2, remap0, remap1);
                                                for(int a = 0; a < l6; ++a) {
                                                    int from0 = remap0[a];
                                                    mapto0[a, 0 ] = mapto1[from0, 0];
                                                    mapto0[a, 1 ] = remap1[a];
                                                }
                                                // The entity-3 join still keys on entity 2's E2C2,
                                                // so adding entity-3 tables changes only gathering,
                                                // not the join.
                                                queryExecutor.FillReferences<E2C2>( cache, l6, mapto0, mapto1, 1, table3.data, idbuffers2[1], e3c.parent.key, 2);
                                                var l4 = QueryExecutor.Join( cache, l6, e3ids, l3, remap0, remap1);
                                                for(int a = 0; a < l4; ++a) {
                                                    int from0 = remap0[a];
                                                    int from1_0 = mapto1[from0 , 0];
                                                    int from1_1 = mapto1[from0 , 1];
                                                    int from2 = remap1[a];
                                                    // All three entity-3 refs use the same index from2,
                                                    // mapped through idbuffers3[0], [1] and [2] to each
                                                    // table's own data row.
                                                    f( gs,e1ids[from1_0 ],ref table1.data[idbuffers1[0][from1_0]],e2ids[from1_1 ],ref table2.data[idbuffers2[0][from1_1]],ref table3.data[idbuffers2[1][from1_1]],e3ids[from2 ],ref table4.data[idbuffers3[0][from2]],ref table5.data[idbuffers3[1][from2]],ref table6.data[idbuffers3[2][from2]]);
                                                }
                                            } catch(QueryExecutor.HandledException) {
                                                throw;
                                            } catch(System.Exception e) {
                                                queryExecutor.HandleException(e);
                                                throw new QueryExecutor.HandledException(e);
                                            } finally {
                                                queryExecutor.ReleaseJoinIdxBuffer( mapto1 );
                                                queryExecutor.ReleaseJoinIdxBuffer( mapto0 );
                                                queryExecutor.ReleaseIdxBuffer( remap1 );
                                                queryExecutor.ReleaseIdxBuffer( remap0 );
                                                queryExecutor.ReleaseIDBuffer( cache );
                                            }
                                        }
                                    } catch(QueryExecutor.HandledException) {
                                        throw;
                                    } catch(System.Exception e) {
                                        queryExecutor.HandleException(e);
                                        throw new QueryExecutor.HandledException(e);
                                    } finally {
                                        queryExecutor.ReleaseIDBuffer( e3ids );
                                        queryExecutor.ReleaseIDBuffer( e2ids );
                                        queryExecutor.ReleaseIDBuffer( e1ids );
                                        // Size 3 here must equal the GetIdxBufferList(3) call
                                        // above.
                                        queryExecutor.ReleaseIdxBufferList( idbuffers3 , 3);
                                        queryExecutor.ReleaseIdxBufferList( idbuffers2 , 2);
                                        queryExecutor.ReleaseIdxBufferList( idbuffers1 , 1);
                                    }
                                }
                            }
                            public partial class Entity4JoinTo2By2<TS4> where TS4: new() {
                                /// <summary>
                                /// Holds the three-component entity-3 builder that this step
                                /// extends, plus the E2C2 table selector and key given to JoinTo2.
                                /// </summary>
                                public E3Components3ccc<E3C1,E3C2,E3C3> e3c;
                                public System.Func<TS2,Table<E2C2>> joinTable;
                                public System.Func<E2C2,ulong> key;
                                public Entity4JoinTo2By2(E3Components3ccc<E3C1,E3C2,E3C3> e3c, System.Func<TS2,Table<E2C2>> joinTable, System.Func<E2C2,ulong> key) {
                                    this.e3c = e3c;
                                    this.joinTable = joinTable;
                                    this.key = key;
                                }
                                /// <summary>
                                /// Creates a separate E4Components1c each call. The selector is
                                /// applied to TS4 values only when a query runs.
                                /// </summary>
                                public E4Components1c<E4C1> Components<E4C1>(System.Func<TS4,Table<E4C1>> table1) where E4C1 : IComponent, new() {
                                    return new E4Components1c<E4C1>(this, table1);
                                }
                                public partial class E4Components1c<E4C1> where E4C1 : IComponent, new() {
                                    /// <summary>
                                    /// Links back to the entity-4 step and keeps the one entity-4
                                    /// table selector.
                                    /// </summary>
                                    public Entity4JoinTo2By2<TS4> parent;
                                    public System.Func<TS4,Table<E4C1>> table1;
                                    public E4Components1c(Entity4JoinTo2By2<TS4> parent, System.Func<TS4,Table<E4C1>> table1) {
                                        this.parent = parent;
                                        this.table1 = table1;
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
