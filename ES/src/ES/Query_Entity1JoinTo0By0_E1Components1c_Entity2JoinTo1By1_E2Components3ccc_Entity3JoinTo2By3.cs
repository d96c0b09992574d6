/*
 * Builder and runner for a query whose second entity has three component tables. E2Components3ccc
 * holds the table selectors for E2C1 to E2C3 and can prepare a two-entity join or start a third
 * join. The next join can key on entity 2's E2C3 or on entity 1's E1C1. Its Prepared matches a key
 * read from entity 1's E1C1 against entity 2 IDs and calls the callback for each match.
 * Entity3JoinTo2By3 and its E3Components1c carry the builder chain on toward third and fourth
 * entities.
 */
namespace ES {
  using System;
  using System.Collections.Generic;
  public partial class Query {
    public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
      public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
        public partial class Entity2JoinTo1By1<TS2> where TS2 : new() {
          public partial class E2Components3ccc<E2C1, E2C2, E2C3> where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() {
            /// <summary>
            /// Reaching back through parent gives access to entity 1's table selector and to the
            /// key that joins entity 2 to entity 1.
            /// </summary>
            public Entity2JoinTo1By1<TS2> parent;
            public Func<TS2, Table<E2C1>> table1;
            public Func<TS2, Table<E2C2>> table2;
            public Func<TS2, Table<E2C3>> table3;
            public E2Components3ccc(Entity2JoinTo1By1<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3) {
              this.parent = parent;
              this.table1 = table1;
              this.table2 = table2;
              this.table3 = table3;
            }
            /// <summary>
            /// Prepares the query as it stands, with two entities, without adding a third.
            /// </summary>
            public Prepared Prepare(QueryExecutor queryExecutor) {
              return new Prepared(queryExecutor, this);
            }
            /// <summary>
            /// Starts a third entity whose IDs are matched against a UInt64 read from entity 2's
            /// E2C3 component.
            /// </summary>
            public Entity3JoinTo2By3<TS3> Join<TS3>(Func<TS2, Table<E2C3>> joinTable, Func<E2C3, UInt64> key) where TS3 : new() {
              return new Entity3JoinTo2By3<TS3>(this, joinTable, key);
            }
            /// <summary>
            /// Starts a third entity keyed instead on entity 1's E1C1 value.
            /// </summary>
            public Entity3JoinTo1By1<TS3> JoinTo1<TS3>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, UInt64> key) where TS3 : new() {
              return new Entity3JoinTo1By1<TS3>(this, joinTable, key);
            }
            public class Prepared {
              public QueryExecutor queryExecutor;
              public E2Components3ccc<E2C1, E2C2, E2C3> e2c;
              IEnumerator<int>[] e1iter;
              UInt64[][] tables1id;
              IndexEnumerator<E1C1> e1c1iter;
              IEnumerator<int>[] e2iter;
              UInt64[][] tables2id;
              IndexEnumerator<E2C1> e2c1iter;
              IndexEnumerator<E2C2> e2c2iter;
              IndexEnumerator<E2C3> e2c3iter;
              /// <summary>
              /// One enumerator per component table: one for entity 1 and three for entity 2, each
              /// at the same index as its slot in tables2id.
              /// </summary>
              public Prepared(QueryExecutor queryExecutor, E2Components3ccc<E2C1, E2C2, E2C3> e2c) {
                this.queryExecutor = queryExecutor;
                this.e2c = e2c;
                var e1c = e2c.parent.e1c;
                e1iter = new IEnumerator<int>[1];
                tables1id = new UInt64[1][];
                e1c1iter = new IndexEnumerator<E1C1>(); e1iter[0] = e1c1iter;
                e2iter = new IEnumerator<int>[3];
                tables2id = new UInt64[3][];
                e2c1iter = new IndexEnumerator<E2C1>(); e2iter[0] = e2c1iter;
                e2c2iter = new IndexEnumerator<E2C2>(); e2iter[1] = e2c2iter;
                e2c3iter = new IndexEnumerator<E2C3>(); e2iter[2] = e2c3iter;
              }

              /// <summary>
              /// gs goes straight to f. The refs passed to f point into the tables' data arrays, so
              /// changes made by f stay in the tables.
              /// </summary>
              public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
                Table<E1C1> tab1 = e2c.parent.e1c.table1(ts1);
                tables1id[0] = tab1.ids;
                e1c1iter.Reset(tab1);
                if (!e1c1iter.MoveNext()) return;
                Table<E2C1> tab2 = e2c.table1(ts2);
                tables2id[0] = tab2.ids;
                e2c1iter.Reset(tab2);
                if (!e2c1iter.MoveNext()) return;
                Table<E2C2> tab3 = e2c.table2(ts2);
                tables2id[1] = tab3.ids;
                e2c2iter.Reset(tab3);
                if (!e2c2iter.MoveNext()) return;
                Table<E2C3> tab4 = e2c.table3(ts2);
                tables2id[2] = tab4.ids;
                e2c3iter.Reset(tab4);
                // A required table with no items means nothing can match. The check runs before
                // any pooled buffer is taken.
                if (!e2c3iter.MoveNext()) return;
                int[][] e1comps = queryExecutor.GetIdxBufferList(1);
                // Three index lists for entity 2, one per component table. The same count, 3, must
                // be used on release.
                int[][] e2comps = queryExecutor.GetIdxBufferList(3);

                UInt64[] e1ids = queryExecutor.GetIDBuffer();
                UInt64[] e2ids = queryExecutor.GetIDBuffer();
                try {
                  var e1count = QueryExecutor.GatherEntity(e1ids, e1comps, tables1id, e1iter);
                  var e2count = QueryExecutor.GatherEntity(e2ids, e2comps, tables2id, e2iter);
                  // Skipped only when both counts are zero.
                  if (e1count + e2count > 0) {
                    UInt64[] e12keys = queryExecutor.GetIDBuffer();
                    int[] join1Index = queryExecutor.GetIdxBuffer();
                    int[] join2Index = queryExecutor.GetIdxBuffer();
                    int[,] join1References = queryExecutor.GetJoinIdxBuffer();
                    int[,] join2References = queryExecutor.GetJoinIdxBuffer();
                    try {
                      for (int it = 0; it < e1count; ++it)
                        join1References[it, 0] = it;
                      // Column 0 of each row is an entity 1 position. Its E1C1 value, found
                      // through e1comps[0], is turned into a key by e2c.parent.key.
                      queryExecutor.FillReferences(e12keys, e1count,
                        join1References, join2References, 0,
                        tab1.data, e1comps[0],
                        e2c.parent.key, 1);
                      // Each of the n matches links join2References row join1Index[it] with entity
                      // 2 position join2Index[it].
                      int n = QueryExecutor.Join(e12keys, e1count, e2ids, e2count, join1Index, join2Index);
                      for (int it = 0; it < n; ++it) {
                        var j = join1Index[it];
                        int e1k = join2References[j, 0];
                        int e2k = join2Index[it];
                        // One e2k addresses all three entity 2 components through e2comps[0..2],
                        // because they belong to the same gathered entity.
                        f(gs, e1ids[e1k], ref tab1.data[e1comps[0][e1k]], e2ids[e2k], ref tab2.data[e2comps[0][e2k]], ref tab3.data[e2comps[1][e2k]], ref tab4.data[e2comps[2][e2k]]);
                      }
                    }
                    catch (QueryExecutor.HandledException) {
                      // Lets an already-reported failure pass through the outer catch without
                      // being reported again.
                      throw;
                    }
                    catch (Exception e) {
                      queryExecutor.HandleException(e);
                      throw new QueryExecutor.HandledException(e);
                    }
                    finally {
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
                  // Failures outside the join block, for example in GatherEntity, are reported
                  // once and then wrapped.
                  queryExecutor.HandleException(e);
                  throw new QueryExecutor.HandledException(e);
                }
                finally {
                  // Runs on every path after the buffers are rented, returning them in reverse
                  // order of renting.
                  queryExecutor.ReleaseIDBuffer(e2ids);
                  queryExecutor.ReleaseIDBuffer(e1ids);
                  queryExecutor.ReleaseIdxBufferList(e2comps, 3);
                  queryExecutor.ReleaseIdxBufferList(e1comps, 1);
                }
              }
              /// <summary>
              /// Callback with entity 1's ID and component, then entity 2's ID and its three
              /// components by ref.
              /// </summary>
              public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3);
            }
            public partial class Entity3JoinTo2By3<TS3> where TS3 : new() {
              /// <summary>
              /// The entity 2 builder that this join hangs from.
              /// </summary>
              public E2Components3ccc<E2C1, E2C2, E2C3> e2c;
              public Func<TS2, Table<E2C3>> joinTable;
              /// <summary>
              /// Turns an E2C3 value into the UInt64 that entity 3 rows must match.
              /// </summary>
              public Func<E2C3, UInt64> key;
              public Entity3JoinTo2By3(E2Components3ccc<E2C1, E2C2, E2C3> e2c, Func<TS2, Table<E2C3>> joinTable, Func<E2C3, UInt64> key) {
                this.e2c = e2c;
                this.joinTable = joinTable;
                this.key = key;
              }
              /// <summary>
              /// Fixes entity 3's single component table and returns the builder used to prepare or
              /// extend the query.
              /// </summary>
              public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new() {
                return new E3Components1c<E3C1>(this, table1);
              }
              public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                public Entity3JoinTo2By3<TS3> parent;
                public Func<TS3, Table<E3C1>> table1;
                public E3Components1c(Entity3JoinTo2By3<TS3> parent, Func<TS3, Table<E3C1>> table1) {
                  this.parent = parent;
                  this.table1 = table1;
                }
                public Prepared Prepare(QueryExecutor queryExecutor) {
                  return new Prepared(queryExecutor, this);
                }
                /// <summary>
                /// Starts a fourth entity keyed on entity 2's E2C3 component again, rather than on
                /// entity 3.
                /// </summary>
                public Entity4JoinTo2By3<TS4> JoinTo2<TS4>(Func<TS2, Table<E2C3>> joinTable, Func<E2C3, UInt64> key) where TS4 : new() {
                  return new Entity4JoinTo2By3<TS4>(this, joinTable, key);
                }
              }
            }
          }
        }
      }
    }
  }
}
