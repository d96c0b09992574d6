/*
 * Runs a three-entity join query for the E3Components1c level. It reads component tables from the
 * per-call state, stops early if any is empty, and gathers IDs and row indices into pooled
 * buffers. Entity 1's E1C1 key is matched against entity 2 IDs, and each matching entity 2 ID is
 * matched against entity 3 IDs. The callback runs once per full match, and pooled buffers are
 * returned in finally blocks.
 */
namespace ES {
  using System;
  public partial class Query {
    public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
      public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
        public partial class Entity2JoinTo1By1<TS2> where TS2 : new() {
          public partial class E2Components2cc<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new() {
            public partial class Entity3JoinTo2ByID<TS3> where TS3 : new() {
              public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                public partial class Prepared {

                  /// <summary>
                  /// e3c.parent.e2c reaches the entity 2 builder, and its parent holds entity 1's
                  /// table selector and the key used for the first join.
                  /// </summary>
                  public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                    E2Components2cc<E2C1, E2C2> e2c = e3c.parent.e2c;
                    Table<E1C1> tab1 = e2c.parent.e1c.table1(ts1);
                    tables1id[0] = tab1.ids;
                    e1c1iter.Reset(tab1);
                    // The empty-table checks come before any buffer is rented, so an early return
                    // needs no cleanup.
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
                    // The list sizes match each entity's component count (1, 2, 1) and are
                    // repeated when the lists are released.
                    int[][] e1comps = queryExecutor.GetIdxBufferList(1);
                    int[][] e2comps = queryExecutor.GetIdxBufferList(2);
                    int[][] e3comps = queryExecutor.GetIdxBufferList(1);

                    UInt64[] e1ids = queryExecutor.GetIDBuffer();
                    UInt64[] e2ids = queryExecutor.GetIDBuffer();
                    UInt64[] e3ids = queryExecutor.GetIDBuffer();
                    try {
                      var e1count = QueryExecutor.GatherEntity(e1ids, e1comps, tables1id, e1iter);
                      var e2count = QueryExecutor.GatherEntity(e2ids, e2comps, tables2id, e2iter);
                      var e3count = QueryExecutor.GatherEntity(e3ids, e3comps, tables3id, e3iter);
                      // Skipped only when all three counts are zero.
                      if (e1count + e2count + e3count > 0) {
                        UInt64[] e12keys = queryExecutor.GetIDBuffer();
                        int[] join1Index = queryExecutor.GetIdxBuffer();
                        int[] join2Index = queryExecutor.GetIdxBuffer();
                        int[,] join1References = queryExecutor.GetJoinIdxBuffer();
                        int[,] join2References = queryExecutor.GetJoinIdxBuffer();
                        try {
                          // Seed: row it points at gathered entity 1 number it, in column 0.
                          for (int it = 0; it < e1count; ++it)
                            join1References[it, 0] = it;
                          // Builds one key per entity 1 row from its E1C1 value, using the entity
                          // 2 join's key selector.
                          queryExecutor.FillReferences(e12keys, e1count,
                            join1References, join2References, 0,
                            tab1.data, e1comps[0],
                            e2c.parent.key, 1);
                          int n1 = QueryExecutor.Join(e12keys, e1count, e2ids, e2count, join1Index, join2Index);
                          // Each matched row gets column 0 from the earlier row selected by
                          // join1Index and column 1 from the entity 2 position in join2Index.
                          for (int it = 0; it < n1; ++it) {
                            var j = join1Index[it];
                            join1References[it, 0] = join2References[j, 0];
                            join1References[it, 1] = join2Index[it];
                          }
                          // Uses each entity 2 row's ID from tab2.ids, found through e2comps[0],
                          // as the key for entity 3.
                          queryExecutor.FillIDReferences(e12keys, n1,
                            join1References, join2References, 1,
                            tab2.ids, e2comps[0], 2);
                          // n2 counts the ID matches between the surviving rows and entity 3. Its
                          // loop runs the callback directly instead of writing new rows.
                          int n2 = QueryExecutor.Join(e12keys, n1, e3ids, e3count, join1Index, join2Index);
                          for (int it = 0; it < n2; ++it) {
                            var j = join1Index[it];
                            int e1k = join2References[j, 0];
                            int e2k = join2References[j, 1];
                            int e3k = join2Index[it];
                            // Positions index the gathered buffers: e2k picks both E2C1 through
                            // e2comps[0] and E2C2 (tab3) through e2comps[1].
                            f(gs, e1ids[e1k], ref tab1.data[e1comps[0][e1k]], e2ids[e2k], ref tab2.data[e2comps[0][e2k]], ref tab3.data[e2comps[1][e2k]], e3ids[e3k], ref tab4.data[e3comps[0][e3k]]);
                          }
                        }
                        catch (QueryExecutor.HandledException) {
                          // An exception that is already handled skips HandleException, so each
                          // failure is reported once across the nested try blocks.
                          throw;
                        }
                        catch (Exception e) {
                          queryExecutor.HandleException(e);
                          throw new QueryExecutor.HandledException(e);
                        }
                        finally {
                          // Released in reverse order of renting, on success and on failure alike.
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
                      queryExecutor.ReleaseIDBuffer(e3ids);
                      queryExecutor.ReleaseIDBuffer(e2ids);
                      queryExecutor.ReleaseIDBuffer(e1ids);
                      queryExecutor.ReleaseIdxBufferList(e3comps, 1);
                      queryExecutor.ReleaseIdxBufferList(e2comps, 2);
                      queryExecutor.ReleaseIdxBufferList(e1comps, 1);
                    }
                  }

                  /// <summary>
                  /// Callback with the entity IDs and refs to their component data, in join order.
                  /// </summary>
                  public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, UInt64 e3id, ref E3C1 e3c1);
                }
              }
            }
          }
        }
      }
    }
  }
}
