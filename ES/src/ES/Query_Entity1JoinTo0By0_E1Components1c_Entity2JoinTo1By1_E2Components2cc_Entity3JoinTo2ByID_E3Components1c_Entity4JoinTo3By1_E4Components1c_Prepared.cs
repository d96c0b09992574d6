/*
 * Runs a four-entity join query and calls a callback once per matching combination. Exec first
 * reads each entity's component tables from the per-call state objects and stops early if any
 * table is empty. It then gathers entity IDs and data indices into pooled buffers and chains three
 * joins. Entity 1's E1C1 gives a key matched against entity 2 IDs, entity 2's ID is matched
 * against entity 3 IDs, and entity 3's E3C1 gives a key matched against entity 4 IDs. Every pooled
 * buffer goes back to the QueryExecutor in finally blocks.
 */
namespace ES {
  using System;
  using System.Collections.Generic;
  public partial class Query {
    public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
      public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
        public partial class Entity2JoinTo1By1<TS2> where TS2 : new() {
          public partial class E2Components2cc<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new() {
            public partial class Entity3JoinTo2ByID<TS3> where TS3 : new() {
              public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                public partial class Entity4JoinTo3By1<TS4> where TS4 : new() {
                  public partial class E4Components1c<E4C1> where E4C1 : IComponent, new() {
                    public class Prepared {
                      public QueryExecutor queryExecutor;
                      public E4Components1c<E4C1> e4c;
                      /// <summary>
                      /// For each entity there is one enumerator and one ID-array slot per
                      /// component table, at the same index, and both are passed together to
                      /// GatherEntity. Entity 2 has two of each and every other entity has one.
                      /// </summary>
                      IEnumerator<int>[] e1iter;
                      UInt64[][] tables1id;
                      IndexEnumerator<E1C1> e1c1iter;
                      IEnumerator<int>[] e2iter;
                      UInt64[][] tables2id;
                      IndexEnumerator<E2C1> e2c1iter;
                      IndexEnumerator<E2C2> e2c2iter;
                      IEnumerator<int>[] e3iter;
                      UInt64[][] tables3id;
                      IndexEnumerator<E3C1> e3c1iter;
                      IEnumerator<int>[] e4iter;
                      UInt64[][] tables4id;
                      IndexEnumerator<E4C1> e4c1iter;
                      /// <summary>
                      /// Only creates the enumerators and arrays. Tables are bound to them inside
                      /// Exec, so this state belongs to the Prepared and each Exec call overwrites
                      /// it.
                      /// </summary>
                      public Prepared(QueryExecutor queryExecutor, E4Components1c<E4C1> e4c) {
                        this.queryExecutor = queryExecutor;
                        this.e4c = e4c;
                        var e1c = e4c.parent.e3c.parent.e2c.parent.e1c;
                        e1iter = new IEnumerator<int>[1];
                        tables1id = new UInt64[1][];
                        e1c1iter = new IndexEnumerator<E1C1>(); e1iter[0] = e1c1iter;
                        e2iter = new IEnumerator<int>[2];
                        tables2id = new UInt64[2][];
                        e2c1iter = new IndexEnumerator<E2C1>(); e2iter[0] = e2c1iter;
                        e2c2iter = new IndexEnumerator<E2C2>(); e2iter[1] = e2c2iter;
                        e3iter = new IEnumerator<int>[1];
                        tables3id = new UInt64[1][];
                        e3c1iter = new IndexEnumerator<E3C1>(); e3iter[0] = e3c1iter;
                        e4iter = new IEnumerator<int>[1];
                        tables4id = new UInt64[1][];
                        e4c1iter = new IndexEnumerator<E4C1>(); e4iter[0] = e4c1iter;
                      }

                      /// <summary>
                      /// ts1 to ts4 supply the tables for each entity on this call. gs is passed
                      /// through to f unchanged, and f gets refs into the tables' data arrays, so
                      /// it can change components in place.
                      /// </summary>
                      public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f) {
                        E3Components1c<E3C1> e3c = e4c.parent.e3c;
                        E2Components2cc<E2C1, E2C2> e2c = e3c.parent.e2c;
                        Table<E1C1> tab1 = e2c.parent.e1c.table1(ts1);
                        tables1id[0] = tab1.ids;
                        e1c1iter.Reset(tab1);
                        // Every listed component is required, so an empty table means no
                        // combination can match. After a true MoveNext the enumerator sits on its
                        // first item. These returns happen before any buffer is rented, so nothing
                        // needs releasing.
                        if (!e1c1iter.MoveNext()) return;
                        Table<E2C1> tab2 = e2c.table1(ts2);
                        tables2id[0] = tab2.ids;
                        e2c1iter.Reset(tab2);
                        if (!e2c1iter.MoveNext()) return;
                        Table<E2C2> tab3 = e2c.table2(ts2);
                        tables2id[1] = tab3.ids;
                        e2c2iter.Reset(tab3);
                        if (!e2c2iter.MoveNext()) return;
                        Table<E3C1> tab4 = e3c.table1(ts3);
                        tables3id[0] = tab4.ids;
                        e3c1iter.Reset(tab4);
                        if (!e3c1iter.MoveNext()) return;
                        Table<E4C1> tab5 = e4c.table1(ts4);
                        tables4id[0] = tab5.ids;
                        e4c1iter.Reset(tab5);
                        if (!e4c1iter.MoveNext()) return;
                        // The argument is the number of component tables for that entity (1, 2, 1,
                        // 1). The same count is passed again when the list is released.
                        int[][] e1comps = queryExecutor.GetIdxBufferList(1);
                        int[][] e2comps = queryExecutor.GetIdxBufferList(2);
                        int[][] e3comps = queryExecutor.GetIdxBufferList(1);
                        int[][] e4comps = queryExecutor.GetIdxBufferList(1);

                        UInt64[] e1ids = queryExecutor.GetIDBuffer();
                        UInt64[] e2ids = queryExecutor.GetIDBuffer();
                        UInt64[] e3ids = queryExecutor.GetIDBuffer();
                        UInt64[] e4ids = queryExecutor.GetIDBuffer();
                        try {
                          // Each call returns how many entities were gathered. Later code reads
                          // eNids[k] as an entity's ID and eNcomps[c][k] as its row in the c-th
                          // component table.
                          var e1count = QueryExecutor.GatherEntity(e1ids, e1comps, tables1id, e1iter);
                          var e2count = QueryExecutor.GatherEntity(e2ids, e2comps, tables2id, e2iter);
                          var e3count = QueryExecutor.GatherEntity(e3ids, e3comps, tables3id, e3iter);
                          var e4count = QueryExecutor.GatherEntity(e4ids, e4comps, tables4id, e4iter);
                          // Skipped only when all four counts are zero. If just one count is zero,
                          // the joins still run on the gathered buffers.
                          if (e1count + e2count + e3count + e4count > 0) {
                            UInt64[] e12keys = queryExecutor.GetIDBuffer();
                            int[] join1Index = queryExecutor.GetIdxBuffer();
                            int[] join2Index = queryExecutor.GetIdxBuffer();
                            int[,] join1References = queryExecutor.GetJoinIdxBuffer();
                            int[,] join2References = queryExecutor.GetJoinIdxBuffer();
                            try {
                              // Each row of a references matrix is one partial match: column c
                              // holds the gathered position of entity c+1. Stage one starts with
                              // row it = [it].
                              for (int it = 0; it < e1count; ++it)
                                join1References[it, 0] = it;
                              // Uses e2c.parent.key on entity 1's E1C1 data (located through
                              // e1comps[0]) to build the keys in e12keys that are matched against
                              // entity 2 IDs. Column 0 of the rows is the input and column 1 is
                              // the output.
                              queryExecutor.FillReferences(e12keys, e1count,
                                join1References, join2References, 0,
                                tab1.data, e1comps[0],
                                e2c.parent.key, 1);
                              // n is the number of key/ID matches. For each match, join1Index
                              // gives a row of join2References and join2Index gives a position in
                              // e2ids.
                              int n = QueryExecutor.Join(e12keys, e1count, e2ids, e2count, join1Index, join2Index);
                              for (int it = 0; it < n; ++it) {
                                var j = join1Index[it];
                                // Worked case: if join1Index = [2, 0] and join2Index = [5, 1], the
                                // new rows are [join2References[2,0], 5] and
                                // [join2References[0,0], 1]. Each row keeps the earlier column and
                                // adds the position of entity 2.
                                join1References[it, 0] = join2References[j, 0];
                                join1References[it, 1] = join2Index[it];
                              }
                              // For this stage the key is the entity 2 ID itself, taken from
                              // tab2.ids at the E2C1 row, so entity 3 must have that same ID.
                              queryExecutor.FillIDReferences(e12keys, n,
                                join1References, join2References, 1,
                                tab2.ids, e2comps[0], 2);
                              // Only rows that survived the first join take part here, so n2 can
                              // never involve an entity 1 that had no entity 2 partner.
                              int n2 = QueryExecutor.Join(e12keys, n, e3ids, e3count, join1Index, join2Index);
                              for (int it = 0; it < n2; ++it) {
                                var j = join1Index[it];
                                join1References[it, 0] = join2References[j, 0];
                                join1References[it, 1] = join2References[j, 1];
                                join1References[it, 2] = join2Index[it];
                              }
                              // Key for entity 4 is taken from entity 3's E3C1 data through
                              // e4c.parent.key, reading column 2 of each row.
                              queryExecutor.FillReferences(e12keys, n2,
                                join1References, join2References, 2,
                                tab4.data, e3comps[0],
                                e4c.parent.key, 3);
                              int n3 = QueryExecutor.Join(e12keys, n2, e4ids, e4count, join1Index, join2Index);
                              for (int it = 0; it < n3; ++it) {
                                var j = join1Index[it];
                                // The last stage writes no new row. It reads positions for
                                // entities 1 to 3 from the stored row and the position for entity
                                // 4 straight from join2Index.
                                int e1k = join2References[j, 0];
                                int e2k = join2References[j, 1];
                                int e3k = join2References[j, 2];
                                int e4k = join2Index[it];
                                // tab3 is read through e2comps[1], the second component of entity
                                // 2, not a third entity.
                                f(gs, e1ids[e1k], ref tab1.data[e1comps[0][e1k]], e2ids[e2k], ref tab2.data[e2comps[0][e2k]], ref tab3.data[e2comps[1][e2k]], e3ids[e3k], ref tab4.data[e3comps[0][e3k]], e4ids[e4k], ref tab5.data[e4comps[0][e4k]]);
                              }
                            }
                            catch (QueryExecutor.HandledException) {
                              // Already reported once, so it is passed up unchanged. This stops
                              // the outer catch from reporting it a second time.
                              throw;
                            }
                            catch (Exception e) {
                              // Any other failure, including one thrown by f, is reported to the
                              // executor and then wrapped. The outer catch sees the wrapped
                              // exception and just rethrows it.
                              queryExecutor.HandleException(e);
                              throw new QueryExecutor.HandledException(e);
                            }
                            finally {
                              // Released in reverse order of renting. The finally also runs while
                              // a HandledException is on its way out.
                              queryExecutor.ReleaseJoinIdxBuffer(join2References);
                              queryExecutor.ReleaseJoinIdxBuffer(join1References);
                              queryExecutor.ReleaseIdxBuffer(join2Index);
                              queryExecutor.ReleaseIdxBuffer(join1Index);
                              queryExecutor.ReleaseIDBuffer(e12keys);
                            }
                          }
                        }
                        catch (QueryExecutor.HandledException) {
                          throw;
                        }
                        catch (Exception e) {
                          queryExecutor.HandleException(e);
                          throw new QueryExecutor.HandledException(e);
                        }
                        finally {
                          // These buffers are rented before the outer try, so they are always
                          // released, even if the inner block throws.
                          queryExecutor.ReleaseIDBuffer(e4ids);
                          queryExecutor.ReleaseIDBuffer(e3ids);
                          queryExecutor.ReleaseIDBuffer(e2ids);
                          queryExecutor.ReleaseIDBuffer(e1ids);
                          queryExecutor.ReleaseIdxBufferList(e4comps, 1);
                          queryExecutor.ReleaseIdxBufferList(e3comps, 1);
                          queryExecutor.ReleaseIdxBufferList(e2comps, 2);
                          queryExecutor.ReleaseIdxBufferList(e1comps, 1);
                        }
                      }
                      /// <summary>
                      /// Callback signature, giving entity IDs in join order and refs to each
                      /// entity's components in the order the component tables were declared.
                      /// </summary>
                      public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, UInt64 e3id, ref E3C1 e3c1, UInt64 e4id, ref E4C1 e4c1);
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
