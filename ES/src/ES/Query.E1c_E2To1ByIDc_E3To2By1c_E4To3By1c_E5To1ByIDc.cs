/*
 * Builds and runs chained join queries over component tables, where each nested generic class adds
 * one entity step and keeps its parent builder, a table selector and, for key joins, a key
 * function. Calls to Components and JoinTo1 create the next builder, and Prepare ties the final
 * builder to a QueryExecutor and allocates enumerators that each Exec reuses. Exec picks each
 * entity's table from its state argument and returns early if any table enumerates nothing. It
 * then gathers IDs and row indices into rented buffers and joins step by step, first entity 1's
 * IDs against entity 2's IDs, then keys read from the previous entity's component against the next
 * entity's IDs. Each surviving tuple is passed to the Processor callback, exceptions are reported
 * once and wrapped in HandledException, and every rented buffer is returned in finally blocks.
 */
namespace ES {
  public partial class Query {
    public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
      public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
        public partial class Entity2JoinTo1ByID<TS2> where TS2 : new() {
          public partial class E2Components1c<E2C1> where E2C1 : IComponent, new() {
            public partial class Entity3JoinTo2By1<TS3> where TS3 : new() {
              public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                public partial class Prepared {
                  /// <summary>
                  /// Walks up the parent chain to reach the builders, then sets up one
                  /// single-element iterator array and ID-table array per entity, since each entity
                  /// step here reads exactly one component table. The IndexEnumerator objects are
                  /// created once and stored in both a typed field and the array, so Exec can Reset
                  /// them through the typed field and GatherEntity can consume them through the
                  /// array.
                  /// </summary>
                  public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
                    this.queryExecutor = queryExecutor;
                    this.e3c = e3c;
                    var e2c = e3c.parent.e2c;
                    var e1c = e2c.parent.e1c;
                    e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                    tables1id = new ulong[1][];
                    e1c1iter = new IndexEnumerator<E1C1>();
                    e1iter[0] = e1c1iter;
                    e2iter = new System.Collections.Generic.IEnumerator<int>[1];
                    tables2id = new ulong[1][];
                    e2c1iter = new IndexEnumerator<E2C1>();
                    e2iter[0] = e2c1iter;
                    e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                    tables3id = new ulong[1][];
                    e3c1iter = new IndexEnumerator<E3C1>();
                    e3iter[0] = e3c1iter;
                  }
                  /// <summary>
                  /// The state arguments ts1, ts2 and ts3 select the concrete tables through each
                  /// builder's table1 function, so one Prepared query can run against different
                  /// tables on each call. Exec overwrites the cached tables and resets the shared
                  /// enumerators, so two calls on the same Prepared must not overlap.
                  /// </summary>
                  public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                    var e2c = e3c.parent.e2c;
                    var e1c = e2c.parent.e1c;
                    var d1 = e1c.table1(ts1);
                    tables1id[0] = d1.ids;
                    e1c1iter.Reset(d1);
                    // The first MoveNext is the emptiness check, and an empty table ends the query
                    // with no callback. The enumerator is left on its first element when
                    // GatherEntity later receives it.
                    if (!e1c1iter.MoveNext()) return;
                    var d2 = e2c.table1(ts2);
                    tables2id[0] = d2.ids;
                    e2c1iter.Reset(d2);
                    if (!e2c1iter.MoveNext()) return;
                    var d3 = e3c.table1(ts3);
                    tables3id[0] = d3.ids;
                    e3c1iter.Reset(d3);
                    if (!e3c1iter.MoveNext()) return;
                    // Buffers are rented only after all three tables proved non-empty, so the
                    // early returns above have nothing to release. The count 1 matches the single
                    // component table per entity and the count later passed to
                    // ReleaseIdxBufferList.
                    var e1i = queryExecutor.GetIdxBufferList(1);
                    var e2i = queryExecutor.GetIdxBufferList(1);
                    var e3i = queryExecutor.GetIdxBufferList(1);
                    var e1id = queryExecutor.GetIDBuffer();
                    var e2id = queryExecutor.GetIDBuffer();
                    var e3id = queryExecutor.GetIDBuffer();
                    try {
                      // Each gather returns a count g and fills the ID buffer with entity IDs,
                      // with a matching list of row indices into the table's data. The callback
                      // later uses e1i[0][k] to reach the data row of the k-th gathered entity.
                      var g1 = QueryExecutor.GatherEntity(e1id, e1i, tables1id, e1iter);
                      var g2 = QueryExecutor.GatherEntity(e2id, e2i, tables2id, e2iter);
                      var g3 = QueryExecutor.GatherEntity(e3id, e3i, tables3id, e3iter);
                      if (g1 + g2 + g3 > 0) {
                        var f3 = queryExecutor.GetIDBuffer();
                        var hits12 = queryExecutor.GetIdxBuffer();
                        var hits123 = queryExecutor.GetIdxBuffer();
                        var e12 = queryExecutor.GetJoinIdxBuffer();
                        var e123 = queryExecutor.GetJoinIdxBuffer();
                        try {
                          for (int i = 0; i < g1; i += 1) {
                            // Column 0 of e12 is seeded with the gathered positions 0 to g1-1 of
                            // entity 1, the starting tuple list for the first join.
                            e12[i, 0] = i;
                          }
                          // Entity 2 joins to entity 1 by ID, so the keys written into f3 come
                          // from d1.ids rather than from component data. The last argument, 1, is
                          // the number of tuple columns in use so far.
                          queryExecutor.FillIDReferences(f3, g1, e12, e123, 0, d1.ids, e1i[0], 1);
                          // Join matches the n keys in f3 against entity 2's gathered IDs. For
                          // each match i, hits12[i] is the position in f3 and hits123[i] is the
                          // position in e2id. For example, with g1 = 3 and entity 2 matching keys
                          // 0 and 2, n12 = 2 and hits12 = {0, 2}.
                          var n12 = QueryExecutor.Join(f3, g1, e2id, g2, hits12, hits123);
                          // Rebuilds e12 as one row per matched pair. Column 0 is entity 1's
                          // gathered index, read from e123 at the key position, and column 1 is
                          // entity 2's gathered index from the hit. Continuing the example, rows
                          // become [e123[0,0], hits123[0]] and [e123[2,0], hits123[1]].
                          for (int i = 0; i < n12; i++) {
                            var h = hits12[i];
                            e12[i, 0] = e123[h, 0];
                            e12[i, 1] = hits123[i];
                          }
                          // Entity 3 joins on a key computed from entity 2's component.
                          // e3c.parent.key reads it from d2.data at the row e2i[0] gives for
                          // column 1 of each tuple, and the tuple width is now 2.
                          queryExecutor.FillReferences(f3, n12, e12, e123, 1, d2.data, e2i[0], e3c.parent.key, 2);
                          // The last Join reuses hits12 and hits123. hits12 now indexes the tuples
                          // described in e123 and hits123 indexes e3id, giving m final matches.
                          var m = QueryExecutor.Join(f3, n12, e3id, g3, hits12, hits123);
                          for (int i = 0; i < m; i++) {
                            var hidx = hits12[i];
                            var e1idx = e123[hidx, 0];
                            var e2idx = e123[hidx, 1];
                            var e3idx = hits123[i];
                            // Called once per final match with each entity's ID and a ref into its
                            // table's data array, so writes made by the callback land directly in
                            // the tables.
                            f(gs, e1id[e1idx], ref d1.data[e1i[0][e1idx]], e2id[e2idx], ref d2.data[e2i[0][e2idx]], e3id[e3idx], ref d3.data[e3i[0][e3idx]]);
                          }
                        } catch (QueryExecutor.HandledException) {
                          // An exception already reported is rethrown unchanged, so the outer
                          // catch does not pass it to HandleException a second time.
                          throw;
                        } catch (System.Exception e) {
                          queryExecutor.HandleException(e);
                          // Any other exception is reported to the executor once and then wrapped,
                          // which the outer handler recognises and rethrows.
                          throw new QueryExecutor.HandledException(e);
                        } finally {
                          // Returns the join buffers in reverse order of renting, whether the join
                          // finished or threw.
                          queryExecutor.ReleaseJoinIdxBuffer(e123);
                          queryExecutor.ReleaseJoinIdxBuffer(e12);
                          queryExecutor.ReleaseIdxBuffer(hits123);
                          queryExecutor.ReleaseIdxBuffer(hits12);
                          queryExecutor.ReleaseIDBuffer(f3);
                        }
                      }
                    } catch (QueryExecutor.HandledException) {
                      throw;
                    } catch (System.Exception e) {
                      queryExecutor.HandleException(e);
                      throw new QueryExecutor.HandledException(e);
                    } finally {
                      // Returns the gather buffers on every path past the rentals, including when
                      // the join threw.
                      queryExecutor.ReleaseIDBuffer(e3id);
                      queryExecutor.ReleaseIDBuffer(e2id);
                      queryExecutor.ReleaseIDBuffer(e1id);
                      queryExecutor.ReleaseIdxBufferList(e3i, 1);
                      queryExecutor.ReleaseIdxBufferList(e2i, 1);
                      queryExecutor.ReleaseIdxBufferList(e1i, 1);
                    }
                  }
                  /// <summary>
                  /// Parameters come in entity order, each ID followed by a ref to that entity's
                  /// component.
                  /// </summary>
                  public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);
                }
                public partial class Entity4JoinTo3By1<TS4> where TS4 : new() {
                  /// <summary>
                  /// The builder for entity 3, from which this step chains back to entities 2 and
                  /// 1.
                  /// </summary>
                  public E3Components1c<E3C1> e3c;
                  public System.Func<TS3, Table<E3C1>> joinTable;
                  /// <summary>
                  /// Maps an entity 3 component to the ulong key matched against entity 4's IDs.
                  /// Prepared.Exec reads it through e4c.parent.key.
                  /// </summary>
                  public System.Func<E3C1, ulong> key;
                  public Entity4JoinTo3By1(
                      E3Components1c<E3C1> e3c,
                      System.Func<TS3, Table<E3C1>> joinTable,
                      System.Func<E3C1, ulong> key) {
                    this.e3c = e3c;
                    this.joinTable = joinTable;
                    this.key = key;
                  }
                  /// <summary>
                  /// The table selector chooses entity 4's component table from the TS4 state
                  /// passed to Exec.
                  /// </summary>
                  public E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> Components<E4C1>(System.Func<TS4, Table<E4C1>> table1) where E4C1 : IComponent, new() {
                    return new E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>(
                        this,
                        table1);
                  }
                  public partial class E4Components1c<E4C1> where E4C1 : IComponent, new() {
                    public E3Components1c<E3C1>.Entity4JoinTo3By1<TS4> parent;
                    public System.Func<TS4, Table<E4C1>> table1;
                    public E4Components1c(
                        E3Components1c<E3C1>.Entity4JoinTo3By1<TS4> parent,
                        System.Func<TS4, Table<E4C1>> table1) {
                      this.parent = parent;
                      this.table1 = table1;
                    }
                    /// <summary>
                    /// Each call builds a new Prepared with its own enumerators and cached tables.
                    /// </summary>
                    public Prepared Prepare(QueryExecutor queryExecutor) {
                      return new Prepared(queryExecutor, this);
                    }
                    /// <summary>
                    /// Starts a fifth entity step that joins back to entity 1 by ID rather than by
                    /// a component key.
                    /// </summary>
                    public E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo1ByID<TS5> JoinTo1<TS5>() where TS5 : new() {
                      return new E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo1ByID<TS5>(this);
                    }
                    public partial class Prepared {
                      public QueryExecutor queryExecutor;
                      public E4Components1c<E4C1> e4c;
                      /// <summary>
                      /// Same setup as the three-entity Prepared, extended with a fourth iterator
                      /// array, ID-table array and enumerator for entity 4.
                      /// </summary>
                      public Prepared(QueryExecutor queryExecutor, E4Components1c<E4C1> e4c) {
                        this.queryExecutor = queryExecutor;
                        this.e4c = e4c;
                        var e3c = e4c.parent.e3c;
                        var e2c = e3c.parent.e2c;
                        var e1c = e2c.parent.e1c;
                        e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                        tables1id = new ulong[1][];
                        e1c1iter = new IndexEnumerator<E1C1>();
                        e1iter[0] = e1c1iter;
                        e2iter = new System.Collections.Generic.IEnumerator<int>[1];
                        tables2id = new ulong[1][];
                        e2c1iter = new IndexEnumerator<E2C1>();
                        e2iter[0] = e2c1iter;
                        e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                        tables3id = new ulong[1][];
                        e3c1iter = new IndexEnumerator<E3C1>();
                        e3iter[0] = e3c1iter;
                        e4iter = new System.Collections.Generic.IEnumerator<int>[1];
                        tables4id = new ulong[1][];
                        e4c1iter = new IndexEnumerator<E4C1>();
                        e4iter[0] = e4c1iter;
                      }
                      /// <summary>
                      /// These arrays hold one slot each and are created once. Exec replaces the
                      /// table in tables*id[0] and resets the enumerator on every call.
                      /// </summary>
                      private System.Collections.Generic.IEnumerator<int>[] e1iter;
                      private ulong[][] tables1id;
                      private IndexEnumerator<E1C1> e1c1iter;
                      private System.Collections.Generic.IEnumerator<int>[] e2iter;
                      private ulong[][] tables2id;
                      private IndexEnumerator<E2C1> e2c1iter;
                      private System.Collections.Generic.IEnumerator<int>[] e3iter;
                      private ulong[][] tables3id;
                      private IndexEnumerator<E3C1> e3c1iter;
                      private System.Collections.Generic.IEnumerator<int>[] e4iter;
                      private ulong[][] tables4id;
                      private IndexEnumerator<E4C1> e4c1iter;
                      /// <summary>
                      /// Adds one join step to the three-entity Exec. Each join reuses the same
                      /// hits and tuple buffers, and e12 gains a column after each step so the
                      /// final loop can read all four gathered indices.
                      /// </summary>
                      public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f) {
                        var e3c = e4c.parent.e3c;
                        var e2c = e3c.parent.e2c;
                        var e1c = e2c.parent.e1c;
                        var d1 = e1c.table1(ts1);
                        tables1id[0] = d1.ids;
                        e1c1iter.Reset(d1);
                        if (!e1c1iter.MoveNext()) return;
                        var d2 = e2c.table1(ts2);
                        tables2id[0] = d2.ids;
                        e2c1iter.Reset(d2);
                        if (!e2c1iter.MoveNext()) return;
                        var d3 = e3c.table1(ts3);
                        tables3id[0] = d3.ids;
                        e3c1iter.Reset(d3);
                        if (!e3c1iter.MoveNext()) return;
                        var d4 = e4c.table1(ts4);
                        tables4id[0] = d4.ids;
                        e4c1iter.Reset(d4);
                        if (!e4c1iter.MoveNext()) return;
                        var e1i = queryExecutor.GetIdxBufferList(1);
                        var e2i = queryExecutor.GetIdxBufferList(1);
                        var e3i = queryExecutor.GetIdxBufferList(1);
                        var e4i = queryExecutor.GetIdxBufferList(1);
                        var e1id = queryExecutor.GetIDBuffer();
                        var e2id = queryExecutor.GetIDBuffer();
                        var e3id = queryExecutor.GetIDBuffer();
                        var e4id = queryExecutor.GetIDBuffer();
                        try {
                          var g1 = QueryExecutor.GatherEntity(e1id, e1i, tables1id, e1iter);
                          var g2 = QueryExecutor.GatherEntity(e2id, e2i, tables2id, e2iter);
                          var g3 = QueryExecutor.GatherEntity(e3id, e3i, tables3id, e3iter);
                          var g4 = QueryExecutor.GatherEntity(e4id, e4i, tables4id, e4iter);
                          // Join buffers are rented only after each gather has run, and they are
                          // released in the inner finally.
                          if (g1 + g2 + g3 + g4 > 0) {
                            var f4 = queryExecutor.GetIDBuffer();
                            var hits12 = queryExecutor.GetIdxBuffer();
                            var hits123 = queryExecutor.GetIdxBuffer();
                            var e12 = queryExecutor.GetJoinIdxBuffer();
                            var e123 = queryExecutor.GetJoinIdxBuffer();
                            try {
                              for (int i = 0; i < g1; i += 1) {
                                e12[i, 0] = i;
                              }
                              // Seeds the key list with entity 1's IDs for the ID join against
                              // entity 2, as in the three-entity query.
                              queryExecutor.FillIDReferences(f4, g1, e12, e123, 0, d1.ids, e1i[0], 1);
                              var n12 = QueryExecutor.Join(f4, g1, e2id, g2, hits12, hits123);
                              for (int i = 0; i < n12; i++) {
                                var h = hits12[i];
                                e12[i, 0] = e123[h, 0];
                                e12[i, 1] = hits123[i];
                              }
                              queryExecutor.FillReferences(f4, n12, e12, e123, 1, d2.data, e2i[0], e3c.parent.key, 2);
                              var n123 = QueryExecutor.Join(f4, n12, e3id, g3, hits12, hits123);
                              // Extends each tuple to three columns by copying entity 1 and entity
                              // 2 indices from the matched e123 row and adding entity 3's hit in
                              // column 2.
                              for (int i = 0; i < n123; i++) {
                                var h = hits12[i];
                                e12[i, 0] = e123[h, 0];
                                e12[i, 1] = e123[h, 1];
                                e12[i, 2] = hits123[i];
                              }
                              // Entity 4's key comes from entity 3's component through
                              // e4c.parent.key. The tuple column read is 2, and the width is now
                              // 3.
                              queryExecutor.FillReferences(f4, n123, e12, e123, 2, d3.data, e3i[0], e4c.parent.key, 3);
                              var m = QueryExecutor.Join(f4, n123, e4id, g4, hits12, hits123);
                              // Each final hit gives a row of e123 holding the entity 1 to 3
                              // indices, plus entity 4's index from hits123.
                              for (int i = 0; i < m; i++) {
                                var hidx = hits12[i];
                                var e1idx = e123[hidx, 0];
                                var e2idx = e123[hidx, 1];
                                var e3idx = e123[hidx, 2];
                                var e4idx = hits123[i];
                                f(gs, e1id[e1idx], ref d1.data[e1i[0][e1idx]], e2id[e2idx], ref d2.data[e2i[0][e2idx]], e3id[e3idx], ref d3.data[e3i[0][e3idx]], e4id[e4idx], ref d4.data[e4i[0][e4idx]]);
                              }
                            } catch (QueryExecutor.HandledException) {
                              throw;
                            } catch (System.Exception e) {
                              queryExecutor.HandleException(e);
                              throw new QueryExecutor.HandledException(e);
                            } finally {
                              queryExecutor.ReleaseJoinIdxBuffer(e123);
                              queryExecutor.ReleaseJoinIdxBuffer(e12);
                              queryExecutor.ReleaseIdxBuffer(hits123);
                              queryExecutor.ReleaseIdxBuffer(hits12);
                              queryExecutor.ReleaseIDBuffer(f4);
                            }
                          }
                        } catch (QueryExecutor.HandledException) {
                          throw;
                        } catch (System.Exception e) {
                          queryExecutor.HandleException(e);
                          throw new QueryExecutor.HandledException(e);
                        } finally {
                          queryExecutor.ReleaseIDBuffer(e4id);
                          queryExecutor.ReleaseIDBuffer(e3id);
                          queryExecutor.ReleaseIDBuffer(e2id);
                          queryExecutor.ReleaseIDBuffer(e1id);
                          queryExecutor.ReleaseIdxBufferList(e4i, 1);
                          queryExecutor.ReleaseIdxBufferList(e3i, 1);
                          queryExecutor.ReleaseIdxBufferList(e2i, 1);
                          queryExecutor.ReleaseIdxBufferList(e1i, 1);
                        }
                      }
                      /// <summary>
                      /// Adds entity 4's ID and component ref after the first three entities,
                      /// keeping the same entity order.
                      /// </summary>
                      public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1);
                    }
                    public partial class Entity5JoinTo1ByID<TS5> where TS5 : new() {
                      /// <summary>
                      /// Stores only the entity 4 builder, because a join by ID needs no key
                      /// function.
                      /// </summary>
                      public E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> e4c;
                      public Entity5JoinTo1ByID(
                          E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> e4c) {
                        this.e4c = e4c;
                      }
                      /// <summary>
                      /// The selector picks entity 5's component table from the TS5 state.
                      /// </summary>
                      public E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo1ByID<TS5>.E5Components1c<E5C1> Components<E5C1>(System.Func<TS5, Table<E5C1>> table1) where E5C1 : IComponent, new() {
                        return new E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo1ByID<TS5>.E5Components1c<E5C1>(
                            this,
                            table1);
                      }
                      public partial class E5Components1c<E5C1> where E5C1 : IComponent, new() {
                        public E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo1ByID<TS5> parent;
                        public System.Func<TS5, Table<E5C1>> table1;
                        public E5Components1c(
                            E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo1ByID<TS5> parent,
                            System.Func<TS5, Table<E5C1>> table1) {
                          this.parent = parent;
                          this.table1 = table1;
                        }
                        /// <summary>
                        /// Binds this five-entity chain to the executor, and the Prepared
                        /// constructor allocates its per-entity enumerators.
                        /// </summary>
                        public Prepared Prepare(QueryExecutor queryExecutor) {
                          return new Prepared(queryExecutor, this);
                        }
                        public partial class Prepared {
                          public QueryExecutor queryExecutor;
                          public E5Components1c<E5C1> e5c;
                          /// <summary>
                          /// Follows the parent links from entity 5 back to entity 1, then
                          /// allocates one single-slot iterator array, ID-table array and
                          /// enumerator for each of the five entities, following the same pattern
                          /// as the smaller Prepared classes.
                          /// </summary>
                          public Prepared(QueryExecutor queryExecutor, E5Components1c<E5C1> e5c) {
                            this.queryExecutor = queryExecutor;
                            this.e5c = e5c;
                            var e4c = e5c.parent.e4c;
                            var e3c = e4c.parent.e3c;
                            var e2c = e3c.parent.e2c;
                            var e1c = e2c.parent.e1c;
                            e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                            tables1id = new ulong[1][];
                            e1c1iter = new IndexEnumerator<E1C1>();
                            e1iter[0] = e1c1iter;
                            e2iter = new System.Collections.Generic.IEnumerator<int>[1];
                            tables2id = new ulong[1][];
                            e2c1iter = new IndexEnumerator<E2C1>();
                            e2iter[0] = e2c1iter;
                            e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                            tables3id = new ulong[1][];
                            e3c1iter = new IndexEnumerator<E3C1>();
                            e3iter[0] = e3c1iter;
                            e4iter = new System.Collections.Generic.IEnumerator<int>[1];
                            tables4id = new ulong[1][];
                            e4c1iter = new IndexEnumerator<E4C1>();
                            e4iter[0] = e4c1iter;
                            e5iter = new System.Collections.Generic.IEnumerator<int>[1];
                            tables5id = new ulong[1][];
                            e5c1iter = new IndexEnumerator<E5C1>();
                            e5iter[0] = e5c1iter;
                          }
                          /// <summary>
                          /// Per-entity state, reset on each run: the enumerator is reachable both
                          /// typed and through the array, and the ID array slot receives the
                          /// selected table's IDs.
                          /// </summary>
                          private System.Collections.Generic.IEnumerator<int>[] e1iter;
                          private ulong[][] tables1id;
                          private IndexEnumerator<E1C1> e1c1iter;
                          private System.Collections.Generic.IEnumerator<int>[] e2iter;
                          private ulong[][] tables2id;
                          private IndexEnumerator<E2C1> e2c1iter;
                          private System.Collections.Generic.IEnumerator<int>[] e3iter;
                          private ulong[][] tables3id;
                          private IndexEnumerator<E3C1> e3c1iter;
                          private System.Collections.Generic.IEnumerator<int>[] e4iter;
                          private ulong[][] tables4id;
                          private IndexEnumerator<E4C1> e4c1iter;
                          private System.Collections.Generic.IEnumerator<int>[] e5iter;
                          private ulong[][] tables5id;
                          private IndexEnumerator<E5C1> e5c1iter;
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
}
