/*
 * Runs a query that chains three entity sets. Entity 1 points to entity 2 through a key read from
 * its E1C2 component, and entity 2 points to entity 3 through a key read from its E2C3 component.
 * The query then calls a processor once per linked match, passing refs to every component
 * involved. Callers build the chain with Components, bind a QueryExecutor with Prepare (which
 * allocates the per-table enumerators once), then call Exec with the table sources. Each Exec
 * gathers matching rows per entity set, joins the sets step by step through scratch buffers rented
 * from the QueryExecutor, and returns those buffers in finally blocks even when the processor
 * throws.
 */
using System.Collections;
using System.Collections.Generic;

namespace ES {
public partial class Query {
  public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
    public partial class E1Components2cc<E1C1, E1C2>
        where E1C1 : IComponent, new()
        where E1C2 : IComponent, new() {
      public partial class Entity2JoinTo1By2<TS2>
          where TS2 : new() {
        public partial class E2Components3ccc<E2C1, E2C2, E2C3>
            where E2C3 : IComponent, new()
            where E2C2 : IComponent, new()
            where E2C1 : IComponent, new() {
          public partial class Prepared {
            /// <summary>
            /// Receives one joined pair per call. Each component is passed by ref to its slot in
            /// the table's data, so writes made by the processor change the stored component, not a
            /// copy.
            /// </summary>
            public delegate void Processor<GS>(GS gs,
              System.UInt64 e1id, ref E1C1 e1c1, ref E1C2 e1c2,
              System.UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3);

            /// <summary>
            /// Builds the enumerators once so each Exec only resets them. Slot k of e1iter and
            /// e2iter (and of tables1id and tables2id) belongs to the k-th component table of that
            /// entity, and GatherEntity relies on that matching order.
            /// </summary>
            public Prepared(QueryExecutor queryExecutor,
                E2Components3ccc<E2C1, E2C2, E2C3> e2c) {
              this.queryExecutor = queryExecutor;
              this.e2c = e2c;

              var e1c = e2c.parent.e1c;
              // Two slots, one per entity-1 component table (E1C1, E1C2). The same concrete
              // enumerator is kept in a typed field so Exec can Reset it with its table.
              e1iter = new System.Collections.Generic.IEnumerator<int>[2];
              tables1id = new ulong[2][];
              e1c1iter = new IndexEnumerator<E1C1>();
              e1iter[0] = e1c1iter;
              e1c2iter = new IndexEnumerator<E1C2>();
              e1iter[1] = e1c2iter;
              // Three slots, one per entity-2 component table, in the same order as idx2List and
              // tables2id.
              e2iter = new System.Collections.Generic.IEnumerator<int>[3];
              tables2id = new ulong[3][];
              e2c1iter = new IndexEnumerator<E2C1>();
              e2iter[0] = e2c1iter;
              e2c2iter = new IndexEnumerator<E2C2>();
              e2iter[1] = e2c2iter;
              e2c3iter = new IndexEnumerator<E2C3>();
              e2iter[2] = e2c3iter;
            }
            /// <summary>
            /// Entity 1 tables come from ts1 and entity 2 tables from ts2. Nothing is rented from
            /// the executor until every table has yielded a first element, so an empty table
            /// returns at once with no callback and nothing to release.
            /// </summary>
            public void Exec<GS>(GS gs,
                TS1 ts1,
                TS2 ts2,
                E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Prepared.Processor<GS> f) {
              var e2c = this.e2c;
              var e1c = e2c.parent.e1c;

              // For each table: keep its data array for ref access, store its ids for
              // GatherEntity, and reset and advance its enumerator. The first MoveNext doubles as
              // the emptiness test, and GatherEntity receives the enumerators already positioned
              // on their first element.
              var t1c1 = e1c.table1(ts1);
              var e1c1table = t1c1.data;
              tables1id[0] = t1c1.ids;
              e1c1iter.Reset(t1c1);
              if (!e1c1iter.MoveNext())
                return;

              var t1c2 = e1c.table2(ts1);
              var e1c2table = t1c2.data;
              tables1id[1] = t1c2.ids;
              e1c2iter.Reset(t1c2);
              if (!e1c2iter.MoveNext())
                return;

              // The entity-2 tables repeat the same reset-and-probe pattern. A false probe returns
              // before any buffer is rented.
              var t2c1 = e2c.table1(ts2);
              var e2c1table = t2c1.data;
              tables2id[0] = t2c1.ids;
              e2c1iter.Reset(t2c1);
              if (!e2c1iter.MoveNext())
                return;
              var t2c2 = e2c.table2(ts2);
              var e2c2table = t2c2.data;
              tables2id[1] = t2c2.ids;
              e2c2iter.Reset(t2c2);
              if (!e2c2iter.MoveNext())
                return;
              var t2c3 = e2c.table3(ts2);
              var e2c3table = t2c3.data;
              tables2id[2] = t2c3.ids;
              e2c3iter.Reset(t2c3);
              if (!e2c3iter.MoveNext())
                return;

              // The list sizes (2 and 3) match the component counts of entity 1 and entity 2. The
              // same counts are passed back in the finally block on release.
              var idx1List = queryExecutor.GetIdxBufferList(2);
              var idx2List = queryExecutor.GetIdxBufferList(3);
              var entity1IDs = queryExecutor.GetIDBuffer();
              var entity2IDs = queryExecutor.GetIDBuffer();
              try {
                // Each GatherEntity call fills an id buffer and, for each gathered position k, a
                // row index per component table. So entityNIDs[k] lives at row idxNList[c][k] of
                // component table c, which is how the processor arguments are addressed below.
                var entity1Count = QueryExecutor.GatherEntity(entity1IDs, idx1List, tables1id, e1iter);
                var entity2Count = QueryExecutor.GatherEntity(entity2IDs, idx2List, tables2id, e2iter);
                // The join buffers are rented only when at least one gather produced entities.
                // Otherwise the method falls through to the outer finally.
                if (entity1Count + entity2Count > 0) {
                  var reference1 = queryExecutor.GetIDBuffer();
                  var joinIdx = queryExecutor.GetIdxBuffer();
                  var joinIdxDest = queryExecutor.GetIdxBuffer();
                  // These are two-dimensional index buffers. join12Idx holds, per candidate row,
                  // the positions carried through the join so far. join21Idx is read back through
                  // the row indices that Join reports.
                  var join12Idx = queryExecutor.GetJoinIdxBuffer();
                  var join21Idx = queryExecutor.GetJoinIdxBuffer();
                  try {
                    // Seeds column 0 with identity positions before the first FillReferences. With
                    // entityCount 3 the rows become 0, 1, 2, pointing at the gathered entity-1
                    // positions.
                    for (var i = 0; i < entity1Count; ++i)
                      join12Idx[i, 0] = i;

                    // Fills reference1 using the E1C2 table, its row indices and the key function
                    // stored on the entity-2 join step (e2c.parent.key). Column 0 of join12Idx is
                    // carried into join21Idx with width 1. The resulting reference1 values are
                    // then matched against entity2IDs.
                    queryExecutor.FillReferences<E1C2>(reference1, entity1Count, join12Idx, join21Idx, 0, e1c2table, idx1List[1], e2c.parent.key, 1);

                    // Returns the match count. joinIdx[j] is a row of reference1 and join21Idx,
                    // and joinIdxDest[j] is a position in the entity-2 gathered arrays.
                    var numJoinedByOne = QueryExecutor.Join(reference1, entity1Count, entity2IDs, entity2Count, joinIdx, joinIdxDest);
                    for (var j = 0; j < numJoinedByOne; ++j) {
                      var idx1 = joinIdx[j];
                      // Maps the joined reference row back to the entity-1 gathered position so
                      // the entity-1 id and component rows can be looked up.
                      var idx2 = join21Idx[idx1, 0];
                      var idxDest = joinIdxDest[j];
                      // Each matched pair is passed by ref straight into the table data arrays.
                      // Any exception here is caught by the inner handlers after the processor
                      // runs.
                      f(gs,
                        entity1IDs[idx2], ref e1c1table[idx1List[0][idx2]], ref e1c2table[idx1List[1][idx2]],
                        entity2IDs[idxDest], ref e2c1table[idx2List[0][idxDest]], ref e2c2table[idx2List[1][idxDest]], ref e2c3table[idx2List[2][idxDest]]);
                    }
                  } catch (QueryExecutor.HandledException) {
                    // An already-handled exception is rethrown untouched, so the outer catch
                    // rethrows it again rather than reporting it a second time.
                    throw;
                  } catch (System.Exception ex) {
                    // Any other failure goes to the executor's handler once, then is wrapped in
                    // HandledException so every enclosing catch only rethrows it.
                    queryExecutor.HandleException(ex);
                    throw new QueryExecutor.HandledException(ex);
                  } finally {
                    // Returns the join buffers in reverse rental order. This runs on success and
                    // on throw, so a failing processor still leaves the executor's pools intact.
                    queryExecutor.ReleaseJoinIdxBuffer(join21Idx);
                    queryExecutor.ReleaseJoinIdxBuffer(join12Idx);
                    queryExecutor.ReleaseIdxBuffer(joinIdxDest);
                    queryExecutor.ReleaseIdxBuffer(joinIdx);
                    queryExecutor.ReleaseIDBuffer(reference1);
                  }
                }
              } catch (QueryExecutor.HandledException) {
                // Same rule as the inner catch: an exception already reported is passed through,
                // and only a new one is handled and wrapped.
                throw;
              } catch (System.Exception ex) {
                queryExecutor.HandleException(ex);
                throw new QueryExecutor.HandledException(ex);
              } finally {
                // Releases the gather buffers. Both list releases pass the same counts used at
                // rental, 3 for entity 2 and 2 for entity 1.
                queryExecutor.ReleaseIDBuffer(entity2IDs);
                queryExecutor.ReleaseIDBuffer(entity1IDs);
                queryExecutor.ReleaseIdxBufferList(idx2List, 3);
                queryExecutor.ReleaseIdxBufferList(idx1List, 2);
              }
            }
          }
          public partial class Entity3JoinTo2By3<TS3>
              where TS3 : new() {
            /// <summary>
            /// The entity-2 step this join hangs from. Prepared reaches entity 1 through
            /// e2c.parent.e1c.
            /// </summary>
            public E2Components3ccc<E2C1, E2C2, E2C3> e2c;
            public System.Func<TS2, Table<E2C3>> joinTable;
            /// <summary>
            /// Maps an entity-2 E2C3 component to the ulong matched against gathered entity-3 ids.
            /// Exec passes it to the second FillReferences.
            /// </summary>
            public System.Func<E2C3, System.UInt64> key;

            public Entity3JoinTo2By3(E2Components3ccc<E2C1, E2C2, E2C3> e2c, 
                                     System.Func<TS2, Table<E2C3>> joinTable, 
                                     System.Func<E2C3, System.UInt64> key) {
              this.e2c = e2c;
              this.joinTable = joinTable;
              this.key = key;
            }

            /// <summary>
            /// Each overload fixes how many entity-3 component tables the query reads. Each returns
            /// a fresh node that keeps this join step as its parent.
            /// </summary>
            public E3Components1c<E3C1> Components<E3C1>(System.Func<TS3, Table<E3C1>> table1)
                where E3C1 : IComponent, new() {
              return new E3Components1c<E3C1>(this, table1);
            }
            public E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(System.Func<TS3, Table<E3C1>> table1, System.Func<TS3, Table<E3C2>> table2)
                where E3C1 : IComponent, new()
                where E3C2 : IComponent, new() {
              return new E3Components2cc<E3C1, E3C2>(this, table1, table2);
            }
            public E3Components4cccc<E3C1, E3C2, E3C3, E3C4> Components<E3C1, E3C2, E3C3, E3C4>(System.Func<TS3, Table<E3C1>> table1, System.Func<TS3, Table<E3C2>> table2, System.Func<TS3, Table<E3C3>> table3, System.Func<TS3, Table<E3C4>> table4)
                where E3C1 : IComponent, new()
                where E3C2 : IComponent, new()
                where E3C3 : IComponent, new()
                where E3C4 : IComponent, new() {
              return new E3Components4cccc<E3C1, E3C2, E3C3, E3C4>(this, table1, table2, table3, table4);
            }
            /// <summary>
            /// Holds the single entity-3 table source. Calling Prepare is required before Exec,
            /// since the enumerators live on the Prepared object.
            /// </summary>
            public class E3Components1c<E3C1>
                where E3C1 : IComponent, new() {
              public Entity3JoinTo2By3<TS3> parent;
              public System.Func<TS3, Table<E3C1>> table1;

              public E3Components1c(Entity3JoinTo2By3<TS3> parent, 
                                    System.Func<TS3, Table<E3C1>> table1) {
                this.parent = parent;
                this.table1 = table1;
              }

              /// <summary>
              /// Allocates a new Prepared bound to the given executor every call. Callers reuse the
              /// result across Exec calls to avoid re-creating enumerators.
              /// </summary>
              public E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor) {
                return new E3Components1c<E3C1>.Prepared(queryExecutor, this);
              }
              public class Prepared {
                /// <summary>
                /// The same shape as the two-entity processor, with the entity-3 id and its one
                /// component appended by ref.
                /// </summary>
                public delegate void Processor<GS>(GS gs,
                  System.UInt64 e1id, ref E1C1 e1c1, ref E1C2 e1c2,
                  System.UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3,
                  System.UInt64 e3id, ref E3C1 e3c1);
                public QueryExecutor queryExecutor;
                public E3Components1c<E3C1> e3c;

                /// <summary>
                /// Per-entity enumerator and id-array slots, filled once in the constructor and
                /// repointed at fresh tables on every Exec. Because of this shared state, one
                /// Prepared instance is not suited to overlapping Exec calls.
                /// </summary>
                System.Collections.Generic.IEnumerator<int>[] e1iter;
                System.UInt64[][] tables1id;
                IndexEnumerator<E1C1> e1c1iter;
                IndexEnumerator<E1C2> e1c2iter;
                System.Collections.Generic.IEnumerator<int>[] e2iter;
                System.UInt64[][] tables2id;
                IndexEnumerator<E2C1> e2c1iter;
                IndexEnumerator<E2C2> e2c2iter;
                IndexEnumerator<E2C3> e2c3iter;
                System.Collections.Generic.IEnumerator<int>[] e3iter;
                System.UInt64[][] tables3id;
                IndexEnumerator<E3C1> e3c1iter;
                /// <summary>
                /// Sets up the enumerator slots in the same order as Exec fills tablesNid: 2 for
                /// entity 1, 3 for entity 2, 1 for entity 3.
                /// </summary>
                public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
                  this.queryExecutor = queryExecutor;
                  this.e3c = e3c;

                  var e2c = e3c.parent.e2c;
                  var e1c = e2c.parent.e1c;
                  e1iter = new System.Collections.Generic.IEnumerator<int>[2];
                  tables1id = new ulong[2][];
                  e1c1iter = new IndexEnumerator<E1C1>();
                  e1iter[0] = e1c1iter;
                  e1c2iter = new IndexEnumerator<E1C2>();
                  e1iter[1] = e1c2iter;

                  e2iter = new System.Collections.Generic.IEnumerator<int>[3];
                  tables2id = new ulong[3][];
                  e2c1iter = new IndexEnumerator<E2C1>();
                  e2iter[0] = e2c1iter;
                  e2c2iter = new IndexEnumerator<E2C2>();
                  e2iter[1] = e2c2iter;
                  e2c3iter = new IndexEnumerator<E2C3>();
                  e2iter[2] = e2c3iter;

                  // One slot, for the single E3C1 table.
                  e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                  tables3id = new ulong[1][];
                  e3c1iter = new IndexEnumerator<E3C1>();
                  e3iter[0] = e3c1iter;
                }
                /// <summary>
                /// Entity 3 tables come from ts3. The extra join level needs three gathers and two
                /// Join passes, and the processor runs only for chains where entity 1 reaches
                /// entity 2 and entity 2 reaches entity 3.
                /// </summary>
                public void Exec<GS>(GS gs,
                    TS1 ts1,
                    TS2 ts2,
                    TS3 ts3,
                    E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Prepared.Processor<GS> f) {

                  var e3c = this.e3c;
                  var e2c = e3c.parent.e2c;
                  var e1c = e2c.parent.e1c;

                  var t1c1 = e1c.table1(ts1);
                  var e1c1table = t1c1.data;
                  tables1id[0] = t1c1.ids;
                  e1c1iter.Reset(t1c1);
                  if (!e1c1iter.MoveNext())
                    return;

                  var t1c2 = e1c.table2(ts1);
                  var e1c2table = t1c2.data;
                  tables1id[1] = t1c2.ids;
                  e1c2iter.Reset(t1c2);
                  if (!e1c2iter.MoveNext())
                    return;

                  var t2c1 = e2c.table1(ts2);
                  var e2c1table = t2c1.data;
                  tables2id[0] = t2c1.ids;
                  e2c1iter.Reset(t2c1);
                  if (!e2c1iter.MoveNext())
                    return;
                  var t2c2 = e2c.table2(ts2);
                  var e2c2table = t2c2.data;
                  tables2id[1] = t2c2.ids;
                  e2c2iter.Reset(t2c2);
                  if (!e2c2iter.MoveNext())
                    return;
                  var t2c3 = e2c.table3(ts2);
                  var e2c3table = t2c3.data;
                  tables2id[2] = t2c3.ids;
                  e2c3iter.Reset(t2c3);
                  if (!e2c3iter.MoveNext())
                    return;

                  // The entity-3 table gets the same reset-and-probe step. An empty E3C1 table
                  // ends the query before any buffer is rented.
                  var t3c1 = e3c.table1(ts3);
                  var e3c1table = t3c1.data;
                  tables3id[0] = t3c1.ids;
                  e3c1iter.Reset(t3c1);
                  if (!e3c1iter.MoveNext())
                    return;

                  // The list sizes 2, 3 and 1 follow the component counts per entity and are
                  // repeated on release.
                  var idx1List = queryExecutor.GetIdxBufferList(2);
                  var idx2List = queryExecutor.GetIdxBufferList(3);
                  var idx3List = queryExecutor.GetIdxBufferList(1);
                  var entity1IDs = queryExecutor.GetIDBuffer();
                  var entity2IDs = queryExecutor.GetIDBuffer();
                  var entity3IDs = queryExecutor.GetIDBuffer();

                  try {
                    var entity1Count = QueryExecutor.GatherEntity(entity1IDs, idx1List, tables1id, e1iter);
                    var entity2Count = QueryExecutor.GatherEntity(entity2IDs, idx2List, tables2id, e2iter);
                    var entity3Count = QueryExecutor.GatherEntity(entity3IDs, idx3List, tables3id, e3iter);
                    // The join buffers are rented only if some gather returned entities. Both Join
                    // passes reuse the same reference1, joinIdx and joinIdxDest.
                    if (entity1Count + entity2Count + entity3Count > 0) {
                      var reference1 = queryExecutor.GetIDBuffer();
                      var joinIdx = queryExecutor.GetIdxBuffer();
                      var joinIdxDest = queryExecutor.GetIdxBuffer();
                      var join12Idx = queryExecutor.GetJoinIdxBuffer();
                      var join21Idx = queryExecutor.GetJoinIdxBuffer();
                      try {
                        // Seeds column 0 with entity-1 positions 0..entity1Count-1 for the first
                        // FillReferences.
                        for (var i = 0; i < entity1Count; ++i)
                          join12Idx[i, 0] = i;

                        // The first link: entity-1 E1C2 keys, read through e2c.parent.key, are
                        // filled into reference1 for matching against entity-2 ids. Width 1 means
                        // only the entity-1 position travels through join21Idx.
                        queryExecutor.FillReferences<E1C2>(reference1, entity1Count, join12Idx, join21Idx, 0, e1c2table, idx1List[1], e2c.parent.key, 1);

                        var numJoinedByOne = QueryExecutor.Join(reference1, entity1Count, entity2IDs, entity2Count, joinIdx, joinIdxDest);
                        // Rewrites join12Idx as the input for the second link. Row i gets column 0
                        // as the entity-1 position (read back from join21Idx) and column 1 as the
                        // matched entity-2 position. Rows can be overwritten in place because the
                        // reads come from join21Idx and joinIdxDest, not join12Idx. Example: if
                        // Join returned 2 with joinIdx {2, 0} and joinIdxDest {1, 4}, the rows
                        // become (join21Idx[2,0], 1) and (join21Idx[0,0], 4).
                        for (var i = 0; i < numJoinedByOne; ++i) {
                          var idx1 = joinIdx[i];
                          join12Idx[i, 0] = join21Idx[idx1, 0];
                          join12Idx[i, 1] = joinIdxDest[i];
                        }

                        // The second link reads E2C3 through the entity-2 row indices, using the
                        // key stored on the entity-3 step. Width 2 carries both positions into
                        // join21Idx.
                        queryExecutor.FillReferences<E2C3>(reference1, numJoinedByOne, join12Idx, join21Idx, 1, e2c3table, idx2List[2], e3c.parent.key, 2);
                        // The inputs are the numJoinedByOne rows from the first link, matched
                        // against the gathered entity-3 ids. reference1, joinIdx and joinIdxDest
                        // are overwritten here.
                        var numJoinedByTwo = QueryExecutor.Join(reference1, numJoinedByOne, entity3IDs, entity3Count, joinIdx, joinIdxDest);
                        for (var i = 0; i < numJoinedByTwo; ++i) {
                          var idx1 = joinIdx[i];
                          // Column 0 gives the entity-1 position and column 1 the entity-2
                          // position for this surviving chain. idxDest indexes the entity-3
                          // gathered arrays.
                          var idx2 = join21Idx[idx1, 0];
                          var idx3 = join21Idx[idx1, 1];
                          var idxDest = joinIdxDest[i];
                          // Passes one fully linked triple, each component by ref into its table's
                          // data array.
                          f(gs,
                          entity1IDs[idx2], ref e1c1table[idx1List[0][idx2]], ref e1c2table[idx1List[1][idx2]],
                          entity2IDs[idx3], ref e2c1table[idx2List[0][idx3]], ref e2c2table[idx2List[1][idx3]], ref e2c3table[idx2List[2][idx3]],
                          entity3IDs[idxDest], ref e3c1table[idx3List[0][idxDest]]);
                        }
                      } catch (QueryExecutor.HandledException) {
                        // The exception policy is the same as at the two-entity level: report
                        // once, wrap, then rethrow unchanged outward.
                        throw;
                      } catch (System.Exception ex) {
                        queryExecutor.HandleException(ex);
                        throw new QueryExecutor.HandledException(ex);
                      } finally {
                        // Returns the join buffers in reverse rental order, on success or failure.
                        queryExecutor.ReleaseJoinIdxBuffer(join21Idx);
                        queryExecutor.ReleaseJoinIdxBuffer(join12Idx);
                        queryExecutor.ReleaseIdxBuffer(joinIdxDest);
                        queryExecutor.ReleaseIdxBuffer(joinIdx);
                        queryExecutor.ReleaseIDBuffer(reference1);
                      }
                    }
                  } catch (QueryExecutor.HandledException) {
                    throw;
                  } catch (System.Exception ex) {
                    queryExecutor.HandleException(ex);
                    throw new QueryExecutor.HandledException(ex);
                  } finally {
                    // Releases the gather buffers. The list counts 1, 3 and 2 must match the
                    // rental sizes for entities 3, 2 and 1.
                    queryExecutor.ReleaseIDBuffer(entity3IDs);
                    queryExecutor.ReleaseIDBuffer(entity2IDs);
                    queryExecutor.ReleaseIDBuffer(entity1IDs);
                    queryExecutor.ReleaseIdxBufferList(idx3List, 1);
                    queryExecutor.ReleaseIdxBufferList(idx2List, 3);
                    queryExecutor.ReleaseIdxBufferList(idx1List, 2);
                  }
                }
              }
            }
            /// <summary>
            /// Same as the one-component case, but entity 3 contributes E3C1 and E3C2, and both
            /// must yield a first element for the query to run.
            /// </summary>
            public class E3Components2cc<E3C1, E3C2>
                where E3C1 : IComponent, new()
                where E3C2 : IComponent, new() {
              public Entity3JoinTo2By3<TS3> parent;
              public System.Func<TS3, Table<E3C1>> table1;
              public System.Func<TS3, Table<E3C2>> table2;

              public E3Components2cc(Entity3JoinTo2By3<TS3> parent, 
                                    System.Func<TS3, Table<E3C1>> table1, 
                                    System.Func<TS3, Table<E3C2>> table2) {
                this.parent = parent;
                this.table1 = table1;
                this.table2 = table2;
              }

              /// <summary>
              /// Binds the executor and allocates five enumerator slots, plus two for entity 3.
              /// </summary>
              public E3Components2cc<E3C1, E3C2>.Prepared Prepare(QueryExecutor queryExecutor) {
                return new E3Components2cc<E3C1, E3C2>.Prepared(queryExecutor, this);
              }
              public class Prepared {
                /// <summary>
                /// Ends with two entity-3 components by ref after the entity-3 id.
                /// </summary>
                public delegate void Processor<GS>(GS gs,
                  System.UInt64 e1id, ref E1C1 e1c1, ref E1C2 e1c2,
                  System.UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3,
                  System.UInt64 e3id, ref E3C1 e3c1, ref E3C2 e3c2);
                public QueryExecutor queryExecutor;
                public E3Components2cc<E3C1, E3C2> e3c;

                System.Collections.Generic.IEnumerator<int>[] e1iter;
                System.UInt64[][] tables1id;
                IndexEnumerator<E1C1> e1c1iter;
                IndexEnumerator<E1C2> e1c2iter;
                System.Collections.Generic.IEnumerator<int>[] e2iter;
                System.UInt64[][] tables2id;
                IndexEnumerator<E2C1> e2c1iter;
                IndexEnumerator<E2C2> e2c2iter;
                IndexEnumerator<E2C3> e2c3iter;
                System.Collections.Generic.IEnumerator<int>[] e3iter;
                System.UInt64[][] tables3id;
                IndexEnumerator<E3C1> e3c1iter;
                IndexEnumerator<E3C2> e3c2iter;
                public Prepared(QueryExecutor queryExecutor, E3Components2cc<E3C1, E3C2> e3c) {
                  this.queryExecutor = queryExecutor;
                  this.e3c = e3c;

                  var e2c = e3c.parent.e2c;
                  var e1c = e2c.parent.e1c;
                  e1iter = new System.Collections.Generic.IEnumerator<int>[2];
                  tables1id = new ulong[2][];
                  e1c1iter = new IndexEnumerator<E1C1>();
                  e1iter[0] = e1c1iter;
                  e1c2iter = new IndexEnumerator<E1C2>();
                  e1iter[1] = e1c2iter;

                  e2iter = new System.Collections.Generic.IEnumerator<int>[3];
                  tables2id = new ulong[3][];
                  e2c1iter = new IndexEnumerator<E2C1>();
                  e2iter[0] = e2c1iter;
                  e2c2iter = new IndexEnumerator<E2C2>();
                  e2iter[1] = e2c2iter;
                  e2c3iter = new IndexEnumerator<E2C3>();
                  e2iter[2] = e2c3iter;

                  // Two entity-3 slots, in the order table1 then table2 to match tables3id and
                  // idx3List.
                  e3iter = new System.Collections.Generic.IEnumerator<int>[2];
                  tables3id = new ulong[2][];
                  e3c1iter = new IndexEnumerator<E3C1>();
                  e3iter[0] = e3c1iter;
                  e3c2iter = new IndexEnumerator<E3C2>();
                  e3iter[1] = e3c2iter;
                }
                /// <summary>
                /// Follows the same two-pass join as the one-component variant. The only extra work
                /// is the E3C2 table probe and its index column in the callback.
                /// </summary>
                public void Exec<GS>(GS gs,
                    TS1 ts1,
                    TS2 ts2,
                    TS3 ts3,
                    E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components2cc<E3C1, E3C2>.Prepared.Processor<GS> f) {

                  var e3c = this.e3c;
                  var e2c = e3c.parent.e2c;
                  var e1c = e2c.parent.e1c;

                  var t1c1 = e1c.table1(ts1);
                  var e1c1table = t1c1.data;
                  tables1id[0] = t1c1.ids;
                  e1c1iter.Reset(t1c1);
                  if (!e1c1iter.MoveNext())
                    return;

                  var t1c2 = e1c.table2(ts1);
                  var e1c2table = t1c2.data;
                  tables1id[1] = t1c2.ids;
                  e1c2iter.Reset(t1c2);
                  if (!e1c2iter.MoveNext())
                    return;

                  var t2c1 = e2c.table1(ts2);
                  var e2c1table = t2c1.data;
                  tables2id[0] = t2c1.ids;
                  e2c1iter.Reset(t2c1);
                  if (!e2c1iter.MoveNext())
                    return;
                  var t2c2 = e2c.table2(ts2);
                  var e2c2table = t2c2.data;
                  tables2id[1] = t2c2.ids;
                  e2c2iter.Reset(t2c2);
                  if (!e2c2iter.MoveNext())
                    return;
                  var t2c3 = e2c.table3(ts2);
                  var e2c3table = t2c3.data;
                  tables2id[2] = t2c3.ids;
                  e2c3iter.Reset(t2c3);
                  if (!e2c3iter.MoveNext())
                    return;

                  var t3c1 = e3c.table1(ts3);
                  var e3c1table = t3c1.data;
                  tables3id[0] = t3c1.ids;
                  e3c1iter.Reset(t3c1);
                  if (!e3c1iter.MoveNext())
                    return;
                  var t3c2 = e3c.table2(ts3);
                  var e3c2table = t3c2.data;
                  tables3id[1] = t3c2.ids;
                  e3c2iter.Reset(t3c2);
                  if (!e3c2iter.MoveNext())
                    return;

                  var idx1List = queryExecutor.GetIdxBufferList(2);
                  var idx2List = queryExecutor.GetIdxBufferList(3);
                  // Two index lists for entity 3 this time. The release below passes 2 to match.
                  var idx3List = queryExecutor.GetIdxBufferList(2);
                  var entity1IDs = queryExecutor.GetIDBuffer();
                  var entity2IDs = queryExecutor.GetIDBuffer();
                  var entity3IDs = queryExecutor.GetIDBuffer();

                  try {
                    var entity1Count = QueryExecutor.GatherEntity(entity1IDs, idx1List, tables1id, e1iter);
                    var entity2Count = QueryExecutor.GatherEntity(entity2IDs, idx2List, tables2id, e2iter);
                    var entity3Count = QueryExecutor.GatherEntity(entity3IDs, idx3List, tables3id, e3iter);
                    if (entity1Count + entity2Count + entity3Count > 0) {
                      var reference1 = queryExecutor.GetIDBuffer();
                      var joinIdx = queryExecutor.GetIdxBuffer();
                      var joinIdxDest = queryExecutor.GetIdxBuffer();
                      var join12Idx = queryExecutor.GetJoinIdxBuffer();
                      var join21Idx = queryExecutor.GetJoinIdxBuffer();
                      try {
                        for (var i = 0; i < entity1Count; ++i)
                          join12Idx[i, 0] = i;

                        // The first link is unchanged: E1C2 keys via the entity-2 step's key
                        // function, width 1.
                        queryExecutor.FillReferences<E1C2>(reference1, entity1Count, join12Idx, join21Idx, 0, e1c2table, idx1List[1], e2c.parent.key, 1);
                        var numJoinedByOne = QueryExecutor.Join(reference1, entity1Count, entity2IDs, entity2Count, joinIdx, joinIdxDest);
                        for (var i = 0; i < numJoinedByOne; ++i) {
                          var idx1 = joinIdx[i];
                          join12Idx[i, 0] = join21Idx[idx1, 0];
                          join12Idx[i, 1] = joinIdxDest[i];
                        }

                        // The second link is unchanged: E2C3 keys via the entity-3 step's key
                        // function, carrying entity-1 and entity-2 positions at width 2.
                        queryExecutor.FillReferences<E2C3>(reference1, numJoinedByOne, join12Idx, join21Idx, 1, e2c3table, idx2List[2], e3c.parent.key, 2);
                        var numJoinedByTwo = QueryExecutor.Join(reference1, numJoinedByOne, entity3IDs, entity3Count, joinIdx, joinIdxDest);
                        // Each surviving chain yields entity-1 and entity-2 positions from
                        // join21Idx and the entity-3 position from joinIdxDest. The entity-3
                        // components are addressed through idx3List[0] and idx3List[1].
                        for (var i = 0; i < numJoinedByTwo; ++i) {
                          var idx1 = joinIdx[i];
                          var idx2 = join21Idx[idx1, 0];
                          var idx3 = join21Idx[idx1, 1];
                          var idxDest = joinIdxDest[i];
                          f(gs,
                          entity1IDs[idx2], ref e1c1table[idx1List[0][idx2]], ref e1c2table[idx1List[1][idx2]],
                          entity2IDs[idx3], ref e2c1table[idx2List[0][idx3]], ref e2c2table[idx2List[1][idx3]], ref e2c3table[idx2List[2][idx3]],
                          entity3IDs[idxDest], ref e3c1table[idx3List[0][idxDest]], ref e3c2table[idx3List[1][idxDest]]);
                        }
                      } catch (QueryExecutor.HandledException) {
                        throw;
                      } catch (System.Exception ex) {
                        queryExecutor.HandleException(ex);
                        throw new QueryExecutor.HandledException(ex);
                      } finally {
                        queryExecutor.ReleaseJoinIdxBuffer(join21Idx);
                        queryExecutor.ReleaseJoinIdxBuffer(join12Idx);
                        queryExecutor.ReleaseIdxBuffer(joinIdxDest);
                        queryExecutor.ReleaseIdxBuffer(joinIdx);
                        queryExecutor.ReleaseIDBuffer(reference1);
                      }
                    }
                  } catch (QueryExecutor.HandledException) {
                    throw;
                  } catch (System.Exception ex) {
                    queryExecutor.HandleException(ex);
                    throw new QueryExecutor.HandledException(ex);
                  } finally {
                    queryExecutor.ReleaseIDBuffer(entity3IDs);
                    queryExecutor.ReleaseIDBuffer(entity2IDs);
                    queryExecutor.ReleaseIDBuffer(entity1IDs);
                    // The count 2 matches the two entity-3 index lists rented above.
                    queryExecutor.ReleaseIdxBufferList(idx3List, 2);
                    queryExecutor.ReleaseIdxBufferList(idx2List, 3);
                    queryExecutor.ReleaseIdxBufferList(idx1List, 2);
                  }
                }
              }
            }
            public partial class E3Components4cccc<E3C1, E3C2, E3C3, E3C4>
                where E3C1 : IComponent, new()
                where E3C2 : IComponent, new()
                where E3C3 : IComponent, new()
                where E3C4 : IComponent, new() {
              /// <summary>
              /// Stores the parent join step and four entity-3 table sources, which Components
              /// passes in the same order as the type parameters.
              /// </summary>
              public Entity3JoinTo2By3<TS3> parent;
              public System.Func<TS3, Table<E3C1>> table1;
              public System.Func<TS3, Table<E3C2>> table2;
              public System.Func<TS3, Table<E3C3>> table3;
              public System.Func<TS3, Table<E3C4>> table4;
            }
          }
        }
      }
    }
  }
}
}
