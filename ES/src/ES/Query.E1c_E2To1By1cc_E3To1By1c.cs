/*
 * Runs a prepared three-entity query where the third entity is joined through the first entity's
 * component. Exec resolves one table for entity 1, two for entity 2 and one for entity 3 from the
 * caller's state objects. It gathers each entity's matching ids and row indices into buffers
 * rented from queryExecutor, joins entity 1 to entity 2, then joins that result to entity 3, with
 * both joins keyed on entity 1's E1C1 component. It calls the processor once per joined triple.
 * The enumerators and id-table arrays it fills are members of Prepared that each call overwrites,
 * so one Prepared must not run two Exec calls at the same time.
 */
namespace ES {
public partial class Query {
    public partial class Entity1JoinTo0By0<TS1> where TS1: new() {
        public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
            public partial class Entity2JoinTo1By1<TS2> where TS2: new() {
                public partial class E2Components2cc<E2C1,E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new() {
                    public partial class Entity3JoinTo1By1<TS3> where TS3: new() {
                        public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                            public partial class Prepared {
                                /// <summary>
                                /// Receives, for each joined result, the state object gs and then
                                /// each entity's id followed by refs into its component tables, so
                                /// writes through the refs change the stored components in place.
                                /// </summary>
                                public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1 );
                                public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                                    var e2c = e3c.parent.e2c;
                                    var table1 = e2c.parent.e1c.table1(ts1);
                                    tables1id[0] = table1.ids;
                                    // Each table's id array is stored before its enumerator is
                                    // reset. If any table yields no first element, Exec returns
                                    // before any buffer is rented, so nothing needs releasing on
                                    // that path.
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
                                    // Buffers rented here are returned in the finally blocks
                                    // below. The list sizes 1, 2 and 1 are the component-table
                                    // counts per entity and must equal the sizes passed to
                                    // ReleaseIdxBufferList.
                                    var idbuffers1 = queryExecutor.GetIdxBufferList( 1 );
                                    var idbuffers2 = queryExecutor.GetIdxBufferList( 2 );
                                    var idbuffers3 = queryExecutor.GetIdxBufferList( 1 );
                                    var e1ids = queryExecutor.GetIDBuffer();
                                    var e2ids = queryExecutor.GetIDBuffer();
                                    var e3ids = queryExecutor.GetIDBuffer();
                                    try {
                                        // Each GatherEntity call fills one entity's id buffer and
                                        // per-table row-index lists and returns how many entities
                                        // it gathered. Later code treats e1ids[i] and
                                        // idbuffers1[0][i] as the id and data row of the same
                                        // entity.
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
                                                // Seeds the join map so that row a of mapto0 starts
                                                // as entity-1 index a; for example, l1 = 3 gives
                                                // column 0 values 0, 1, 2.
                                                for(int a = 0; a < l1; ++a) {
                                                    mapto0[a,0] = a;
                                                }
                                                // Keys for the first join come from entity 1's E1C1,
                                                // read through the entity-2 step's key. The loop
                                                // after Join reads mapto1 at the cache positions
                                                // Join reports, so it relies on FillReferences
                                                // leaving there the mapto0 row behind each cache
                                                // entry.
                                                queryExecutor.FillReferences<E1C1>( cache, l1, mapto0, mapto1, 0, table1.data, idbuffers1[0], e2c.parent.key, 1);
                                                // Join returns the matched pair count l6. For each
                                                // pair a, remap0[a] is a cache position and
                                                // remap1[a] is an index into e2ids.
                                                var l6 = QueryExecutor.Join( cache, l1, e2ids, l2, remap0, remap1);
                                                // Rebuilds mapto0 as (entity-1 index, entity-2
                                                // index) rows. For example, remap0 = {2, 0} and
                                                // remap1 = {1, 1} give rows (mapto1[2,0], 1) and
                                                // (mapto1[0,0], 1).
                                                for(int a = 0; a < l6; ++a) {
                                                    int from0 = remap0[a];
                                                    mapto0[a, 0 ] = mapto1[from0, 0];
                                                    mapto0[a, 1 ] = remap1[a];
                                                }
                                                // The second join again reads keys from entity 1's
                                                // E1C1 (column 0 of mapto0), now over the l6 joined
                                                // rows and through the entity-3 step's key. The last
                                                // argument rises from 1 to 2 as mapto0 rows now hold
                                                // two entity indices.
                                                queryExecutor.FillReferences<E1C1>( cache, l6, mapto0, mapto1, 0, table1.data, idbuffers1[0], e3c.parent.key, 2);
                                                var l4 = QueryExecutor.Join( cache, l6, e3ids, l3, remap0, remap1);
                                                // For each final match, the entity-1 and entity-2
                                                // indices come from the mapto1 row at remap0[a] and
                                                // the entity-3 index from remap1[a]. Each index is
                                                // then mapped through its idbuffers list to the data
                                                // row passed by ref.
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
                                                // renting on every exit, including when f throws.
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
                                        // These buffers are released after the join buffers. The
                                        // list sizes repeat the counts given to GetIdxBufferList
                                        // above.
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
                    }
                }
            }
        }
    }
}
}
