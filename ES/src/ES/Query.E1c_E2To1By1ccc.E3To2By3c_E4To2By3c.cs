/*
 * Runs a join across three or four entities, each backed by component tables. The nested classes
 * form a chain: each one stores component table selectors and join key functions and points back
 * to its parent. Prepare turns the end of the chain into a Prepared object that reuses its
 * enumerators and id-table arrays across calls. Exec looks up every table from the caller's state
 * objects and gathers the rows of each entity. It then chains QueryExecutor.Join calls, matching
 * key values taken from one entity's component against the next entity's ids, and passes each
 * matching tuple by ref to a Processor callback. Scratch buffers are borrowed from the
 * QueryExecutor and returned in finally blocks, and other exceptions are reported once and
 * rethrown as HandledException.
 */
#pragma warning disable 1591

namespace ES {

public partial class Query {

  public partial class Entity1JoinTo0By0<TS1>
  where TS1 : new() {

    public partial class E1Components1c<E1C1>
    where E1C1 : IComponent, new() {

      public partial class Entity2JoinTo1By1<TS2>
      where TS2 : new() {

        public partial class E2Components3ccc<E2C1, E2C2, E2C3>
        where E2C1 : IComponent, new()
        where E2C2 : IComponent, new()
        where E2C3 : IComponent, new() {

          public partial class Entity3JoinTo2By3<TS3>
          where TS3 : new() {

            public partial class E3Components1c<E3C1>
            where E3C1 : IComponent, new() {

              /// <summary>
              /// Executable form of the chain that ends with entity 3's single component; it joins
              /// entity 2 to entity 1 through E1C1 and entity 3 to entity 2 through E2C3.
              /// </summary>
              public class Prepared {

                /// <summary>
                /// Provides the pooled buffers and the gather and join helpers used by Exec; it
                /// must stay the same executor whose buffers Exec releases.
                /// </summary>
                public QueryExecutor queryExecutor;
                /// <summary>
                /// End of the builder chain; Exec walks its parent links to reach the table
                /// selectors and join keys of entities 1 and 2.
                /// </summary>
                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1> e3c;
                /// <summary>
                /// For each entity there is an enumerator array, with one slot per component table,
                /// and a parallel array of id arrays; Exec fills the id arrays on every call.
                /// </summary>
                System.Collections.Generic.IEnumerator<int>[] e1iter;
                ulong[][] tables1id;
                IndexEnumerator<E1C1> e1c1iter;
                /// <summary>
                /// Entity 2 has three components, so its arrays have three slots in the order E2C1,
                /// E2C2, E2C3; slot 2 is the table whose values feed the entity-3 join.
                /// </summary>
                System.Collections.Generic.IEnumerator<int>[] e2iter;
                ulong[][] tables2id;
                IndexEnumerator<E2C1> e2c1iter;
                IndexEnumerator<E2C2> e2c2iter;
                IndexEnumerator<E2C3> e2c3iter;
                System.Collections.Generic.IEnumerator<int>[] e3iter;
                ulong[][] tables3id;
                IndexEnumerator<E3C1> e3c1iter;

                /// <summary>
                /// Allocates every enumerator once and stores it both in a typed field, which Exec
                /// uses for Reset, and in the untyped array passed to GatherEntity; both must refer
                /// to the same object.
                /// </summary>
                public Prepared(
                    QueryExecutor queryExecutor,
                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1> e3c) {
                  this.queryExecutor = queryExecutor;
                  this.e3c = e3c;
                  var e1c = e3c.parent.e2c.parent.e1c;
                  e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                  tables1id = new ulong[1][];
                  e1c1iter = new IndexEnumerator<E1C1>();
                  e1iter[0] = e1c1iter;
                  // The sizes here (1, 3, 1) must match the counts that Exec passes to
                  // GetIdxBufferList and ReleaseIdxBufferList for the same entity.
                  e2iter = new System.Collections.Generic.IEnumerator<int>[3];
                  tables2id = new ulong[3][];
                  e2c1iter = new IndexEnumerator<E2C1>();
                  e2iter[0] = e2c1iter;
                  e2c2iter = new IndexEnumerator<E2C2>();
                  e2iter[1] = e2c2iter;
                  e2c3iter = new IndexEnumerator<E2C3>();
                  e2iter[2] = e2c3iter;
                  e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                  tables3id = new ulong[1][];
                  e3c1iter = new IndexEnumerator<E3C1>();
                  e3iter[0] = e3c1iter;
                }

                /// <summary>
                /// Receives one joined tuple: the id of each entity plus refs into the component
                /// tables, so writes through the refs change the stored component data in place.
                /// </summary>
                public delegate void Processor<GS>(GS gs,
                    ulong e1id, ref E1C1 e1c1,
                    ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3,
                    ulong e3id, ref E3C1 e3c1)
                ;

                /// <summary>
                /// The GS value is passed unchanged to every callback, and TS1 to TS3 are handed to
                /// the table selectors of their entities. If any table yields no first element, the
                /// method returns before borrowing any buffer and the callback is never called.
                /// </summary>
                public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
                  // Both parents are reached from e3c, so Exec sees whatever selectors and keys
                  // the chain holds at the time of the call.
                  var e2c = e3c.parent.e2c;
                  var e1c = e2c.parent.e1c;
                  // Each table's ids go into the matching slot of the per-entity id array, and its
                  // enumerator is reset over it. MoveNext then both tests for emptiness and leaves
                  // the enumerator on its first element before GatherEntity runs.
                  var table1 = e1c.table1(ts1);
                  tables1id[0] = table1.ids;
                  e1c1iter.Reset(table1);
                  if (!e1c1iter.MoveNext())
                    return;
                  var table2 = e2c.table1(ts2);
                  tables2id[0] = table2.ids;
                  e2c1iter.Reset(table2);
                  if (!e2c1iter.MoveNext())
                    return;
                  // Entity 2's second and third component tables use the same TS2 state but are
                  // separate tables, each with its own ids and enumerator slot.
                  var table3 = e2c.table2(ts2);
                  tables2id[1] = table3.ids;
                  e2c2iter.Reset(table3);
                  if (!e2c2iter.MoveNext())
                    return;
                  var table4 = e2c.table3(ts2);
                  tables2id[2] = table4.ids;
                  e2c3iter.Reset(table4);
                  if (!e2c3iter.MoveNext())
                    return;
                  var table5 = e3c.table1(ts3);
                  tables3id[0] = table5.ids;
                  e3c1iter.Reset(table5);
                  if (!e3c1iter.MoveNext())
                    return;
                  // The counts passed here (1, 3, 1) give each entity one index list per component
                  // table; the finally block below releases them with the same counts.
                  var idxs1list = queryExecutor.GetIdxBufferList(1);
                  var idxs2list = queryExecutor.GetIdxBufferList(3);
                  var idxs3list = queryExecutor.GetIdxBufferList(1);
                  var ids1 = queryExecutor.GetIDBuffer();
                  var ids2 = queryExecutor.GetIDBuffer();
                  var ids3 = queryExecutor.GetIDBuffer();
                  // This outer try owns the six buffers taken just above, so they are returned
                  // even when gathering or joining throws.
                  try {
                    // Each call returns a row count n and fills ids with the entity ids gathered
                    // across that entity's tables. For row i of an entity, idxsNlist[k][i] is the
                    // position of that entity in its k-th component table; the callback below
                    // relies on that layout.
                    var n1 = QueryExecutor.GatherEntity(ids1, idxs1list, tables1id, e1iter);
                    var n2 = QueryExecutor.GatherEntity(ids2, idxs2list, tables2id, e2iter);
                    var n3 = QueryExecutor.GatherEntity(ids3, idxs3list, tables3id, e3iter);
                    // The join work and the five extra buffers are used only when at least one
                    // gathered count is positive.
                    if (n1 + n2 + n3 > 0) {
                      var ida = queryExecutor.GetIDBuffer();
                      var ida1 = queryExecutor.GetIdxBuffer();
                      var ida2 = queryExecutor.GetIdxBuffer();
                      // idxs and jidxs are two-dimensional, with one row per partial match and one
                      // column per entity joined so far. idxs is the input of each FillReferences
                      // call and jidxs the output that the next loop reads back.
                      var idxs = queryExecutor.GetJoinIdxBuffer();
                      var jidxs = queryExecutor.GetJoinIdxBuffer();
                      try {
                        // Seeds the first stage: row i refers only to entity-1 row i in column 0.
                        for (var i1 = 0; i1 < n1; i1 += 1) {
                          idxs[i1, 0] = i1;
                        }
                        // Applies entity 2's join key to the E1C1 value of each entity-1 row,
                        // located through column 0 of idxs and idxs1list[0]. The results fill ida,
                        // and jidxs gets rows one column wide that line up with the positions in
                        // ida.
                        queryExecutor.FillReferences<E1C1>(ida, n1, idxs, jidxs, 0, table1.data, idxs1list[0], e2c.parent.key, 1);
                        // Matches the keys in ida against entity 2's ids and returns the number of
                        // pairs; for pair k, ida1[k] is a position in ida and jidxs, and ida2[k]
                        // is a row of entity 2.
                        var na = QueryExecutor.Join(ida, n1, ids2, n2, ida1, ida2);
                        // Rebuilds idxs as rows two columns wide of (entity-1 row, entity-2 row).
                        // For example, if ida1 is [0, 0, 1] and ida2 is [4, 7, 2], the rows become
                        // (jidxs[0,0], 4), (jidxs[0,0], 7) and (jidxs[1,0], 2), so one entity-1
                        // row can appear once for each matching entity-2 row.
                        for (var ia = 0; ia < na; ia += 1) {
                          var iaa = ida1[ia];
                          idxs[ia, 0] = jidxs[iaa, 0];
                          idxs[ia, 1] = ida2[ia];
                        }
                        // Second stage: entity 3's key is applied to entity 2's E2C3 value, taken
                        // from column 1 of idxs through idxs2list[2] into table4.data. Each row of
                        // jidxs is now two columns wide.
                        queryExecutor.FillReferences<E2C3>(ida, na, idxs, jidxs, 1, table4.data, idxs2list[2], e3c.parent.key, 2);
                        // Joins the entity-2 key values against entity 3's ids, reusing ida1 and
                        // ida2, which the previous loop has already finished reading.
                        var nb = QueryExecutor.Join(ida, na, ids3, n3, ida1, ida2);
                        // Each final match takes the rows of entities 1 and 2 from jidxs and the
                        // row of entity 3 from ida2.
                        for (var ie = 0; ie < nb; ie += 1) {
                          var ieb = ida1[ie];
                          var i1 = jidxs[ieb, 0];
                          var i2 = jidxs[ieb, 1];
                          var i3 = ida2[ie];
                          // Each entity row is turned back into an id and into refs to its
                          // components, by indexing the component tables with that entity's index
                          // lists.
                          f(gs, ids1[i1], ref table1.data[idxs1list[0][i1]],
                              ids2[i2], ref table2.data[idxs2list[0][i2]], ref table3.data[idxs2list[1][i2]], ref table4.data[idxs2list[2][i2]],
                              ids3[i3], ref table5.data[idxs3list[0][i3]]);
                        }
                      } catch (QueryExecutor.HandledException) {
                        // An exception that was already reported is rethrown as is, so the outer
                        // catch does not report it a second time.
                        throw;
                      } catch (System.Exception e) {
                        // Any other exception is reported to the executor once and then wrapped,
                        // so code further up can tell that it has been handled.
                        queryExecutor.HandleException(e);
                        throw new QueryExecutor.HandledException(e);
                      } finally {
                        // Join buffers are returned in reverse order of borrowing, before the
                        // outer finally returns the gather buffers.
                        queryExecutor.ReleaseJoinIdxBuffer(jidxs);
                        queryExecutor.ReleaseJoinIdxBuffer(idxs);
                        queryExecutor.ReleaseIdxBuffer(ida2);
                        queryExecutor.ReleaseIdxBuffer(ida1);
                        queryExecutor.ReleaseIDBuffer(ida);
                      }
                    }
                  } catch (QueryExecutor.HandledException) {
                    // Also catches the HandledException thrown by the inner block and lets it pass
                    // unchanged.
                    throw;
                  } catch (System.Exception e) {
                    queryExecutor.HandleException(e);
                    throw new QueryExecutor.HandledException(e);
                  } finally {
                    // Returns the id buffers and then the index lists, the reverse of the order in
                    // which they were borrowed. The list counts must equal those given to
                    // GetIdxBufferList.
                    queryExecutor.ReleaseIDBuffer(ids3);
                    queryExecutor.ReleaseIDBuffer(ids2);
                    queryExecutor.ReleaseIDBuffer(ids1);
                    queryExecutor.ReleaseIdxBufferList(idxs3list, 1);
                    queryExecutor.ReleaseIdxBufferList(idxs2list, 3);
                    queryExecutor.ReleaseIdxBufferList(idxs1list, 1);
                  }
                }
              }

              /// <summary>
              /// Join step for a fourth entity, keyed on entity 2's third component; it stores a
              /// table selector over TS2 and a key function over E2C3.
              /// </summary>
              public class Entity4JoinTo2By3<TS4>
              where TS4 : new() {

                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1> e3c;
                /// <summary>
                /// joinTable selects an E2C3 table from entity 2's state, and key maps an E2C3
                /// value to the ulong that is matched against entity 4's ids.
                /// </summary>
                public System.Func<TS2, Table<E2C3>> joinTable;
                public System.Func<E2C3, ulong> key;

                public Entity4JoinTo2By3(
                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1> e3c,
                    System.Func<TS2, Table<E2C3>> joinTable,
                    System.Func<E2C3, ulong> key) {
                  this.e3c = e3c;
                  this.joinTable = joinTable;
                  this.key = key;
                }

                /// <summary>
                /// Adds entity 4's one component table and returns the next link in the chain,
                /// which holds this join step as its parent.
                /// </summary>
                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo2By3<TS4>.E4Components1c<E4C1> Components<E4C1>(
                    System.Func<TS4, Table<E4C1>> table1)
                where E4C1 : IComponent, new() {
                  return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo2By3<TS4>.E4Components1c<E4C1>(this, table1);
                }

                /// <summary>
                /// Entity 4's component selection; the Prepared object is created from this class
                /// through Prepare.
                /// </summary>
                public class E4Components1c<E4C1>
                where E4C1 : IComponent, new() {

                  public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo2By3<TS4> parent;
                  public System.Func<TS4, Table<E4C1>> table1;

                  public E4Components1c(
                      Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo2By3<TS4> parent,
                      System.Func<TS4, Table<E4C1>> table1) {
                    this.parent = parent;
                    this.table1 = table1;
                  }

                  public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo2By3<TS4>.E4Components1c<E4C1>.Prepared Prepare(QueryExecutor queryExecutor) {
                    return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo2By3<TS4>.E4Components1c<E4C1>.Prepared(queryExecutor, this);
                  }

                  /// <summary>
                  /// Four-entity version of the Prepared above: entity 3 is joined to entity 2
                  /// through E2C3, and entity 4 is joined to entity 2 through E2C3 as well.
                  /// </summary>
                  public class Prepared {

                    public QueryExecutor queryExecutor;
                    public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo2By3<TS4>.E4Components1c<E4C1> e4c;
                    /// <summary>
                    /// Same layout as the three-entity version, with a fourth set of arrays for
                    /// entity 4's single component table.
                    /// </summary>
                    System.Collections.Generic.IEnumerator<int>[] e1iter;
                    ulong[][] tables1id;
                    IndexEnumerator<E1C1> e1c1iter;
                    System.Collections.Generic.IEnumerator<int>[] e2iter;
                    ulong[][] tables2id;
                    IndexEnumerator<E2C1> e2c1iter;
                    IndexEnumerator<E2C2> e2c2iter;
                    IndexEnumerator<E2C3> e2c3iter;
                    System.Collections.Generic.IEnumerator<int>[] e3iter;
                    ulong[][] tables3id;
                    IndexEnumerator<E3C1> e3c1iter;
                    System.Collections.Generic.IEnumerator<int>[] e4iter;
                    ulong[][] tables4id;
                    IndexEnumerator<E4C1> e4c1iter;

                    public Prepared(
                        QueryExecutor queryExecutor,
                        Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo2By3<TS4>.E4Components1c<E4C1> e4c) {
                      this.queryExecutor = queryExecutor;
                      this.e4c = e4c;
                      // Walks the parent links to reach entity 1's component selection through
                      // entity 4's join step.
                      var e1c = e4c.parent.e3c.parent.e2c.parent.e1c;
                      e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                      tables1id = new ulong[1][];
                      e1c1iter = new IndexEnumerator<E1C1>();
                      e1iter[0] = e1c1iter;
                      e2iter = new System.Collections.Generic.IEnumerator<int>[3];
                      tables2id = new ulong[3][];
                      e2c1iter = new IndexEnumerator<E2C1>();
                      e2iter[0] = e2c1iter;
                      e2c2iter = new IndexEnumerator<E2C2>();
                      e2iter[1] = e2c2iter;
                      e2c3iter = new IndexEnumerator<E2C3>();
                      e2iter[2] = e2c3iter;
                      e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                      tables3id = new ulong[1][];
                      e3c1iter = new IndexEnumerator<E3C1>();
                      e3iter[0] = e3c1iter;
                      // Entity 4 has one component, so its arrays have one slot, matching the
                      // count of 1 given for idxs4list in Exec.
                      e4iter = new System.Collections.Generic.IEnumerator<int>[1];
                      tables4id = new ulong[1][];
                      e4c1iter = new IndexEnumerator<E4C1>();
                      e4iter[0] = e4c1iter;
                    }

                    /// <summary>
                    /// Same as the three-entity callback, with entity 4's id and a ref to its
                    /// component added at the end.
                    /// </summary>
                    public delegate void Processor<GS>(GS gs,
                        ulong e1id, ref E1C1 e1c1,
                        ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3,
                        ulong e3id, ref E3C1 e3c1,
                        ulong e4id, ref E4C1 e4c1)
                    ;

                    /// <summary>
                    /// Follows the same steps as the three-entity Exec with one more gather stage
                    /// and one more join stage. If any of the six tables has no first element, it
                    /// returns before borrowing buffers.
                    /// </summary>
                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f) {
                      var e3c = e4c.parent.e3c;
                      var e2c = e3c.parent.e2c;
                      var e1c = e2c.parent.e1c;
                      var table1 = e1c.table1(ts1);
                      tables1id[0] = table1.ids;
                      e1c1iter.Reset(table1);
                      if (!e1c1iter.MoveNext())
                        return;
                      var table2 = e2c.table1(ts2);
                      tables2id[0] = table2.ids;
                      e2c1iter.Reset(table2);
                      if (!e2c1iter.MoveNext())
                        return;
                      var table3 = e2c.table2(ts2);
                      tables2id[1] = table3.ids;
                      e2c2iter.Reset(table3);
                      if (!e2c2iter.MoveNext())
                        return;
                      var table4 = e2c.table3(ts2);
                      tables2id[2] = table4.ids;
                      e2c3iter.Reset(table4);
                      if (!e2c3iter.MoveNext())
                        return;
                      var table5 = e3c.table1(ts3);
                      tables3id[0] = table5.ids;
                      e3c1iter.Reset(table5);
                      if (!e3c1iter.MoveNext())
                        return;
                      // Entity 4's table comes from its own state object, TS4, through the
                      // selector stored in e4c.
                      var table6 = e4c.table1(ts4);
                      tables4id[0] = table6.ids;
                      e4c1iter.Reset(table6);
                      if (!e4c1iter.MoveNext())
                        return;
                      var idxs1list = queryExecutor.GetIdxBufferList(1);
                      var idxs2list = queryExecutor.GetIdxBufferList(3);
                      var idxs3list = queryExecutor.GetIdxBufferList(1);
                      var idxs4list = queryExecutor.GetIdxBufferList(1);
                      var ids1 = queryExecutor.GetIDBuffer();
                      var ids2 = queryExecutor.GetIDBuffer();
                      var ids3 = queryExecutor.GetIDBuffer();
                      var ids4 = queryExecutor.GetIDBuffer();
                      try {
                        var n1 = QueryExecutor.GatherEntity(ids1, idxs1list, tables1id, e1iter);
                        var n2 = QueryExecutor.GatherEntity(ids2, idxs2list, tables2id, e2iter);
                        var n3 = QueryExecutor.GatherEntity(ids3, idxs3list, tables3id, e3iter);
                        var n4 = QueryExecutor.GatherEntity(ids4, idxs4list, tables4id, e4iter);
                        // All four gathered counts feed this check; at least one of them must be
                        // positive for the joins to run.
                        if (n1 + n2 + n3 + n4 > 0) {
                          var ida = queryExecutor.GetIDBuffer();
                          var ida1 = queryExecutor.GetIdxBuffer();
                          var ida2 = queryExecutor.GetIdxBuffer();
                          var idxs = queryExecutor.GetJoinIdxBuffer();
                          var jidxs = queryExecutor.GetJoinIdxBuffer();
                          try {
                            for (var i1 = 0; i1 < n1; i1 += 1) {
                              idxs[i1, 0] = i1;
                            }
                            queryExecutor.FillReferences<E1C1>(ida, n1, idxs, jidxs, 0, table1.data, idxs1list[0], e2c.parent.key, 1);
                            var na = QueryExecutor.Join(ida, n1, ids2, n2, ida1, ida2);
                            for (var ia = 0; ia < na; ia += 1) {
                              var iaa = ida1[ia];
                              idxs[ia, 0] = jidxs[iaa, 0];
                              idxs[ia, 1] = ida2[ia];
                            }
                            // As in the three-entity version, entity 3's key is applied to entity
                            // 2's E2C3 value, which sits in column 1 of idxs.
                            queryExecutor.FillReferences<E2C3>(ida, na, idxs, jidxs, 1, table4.data, idxs2list[2], e3c.parent.key, 2);
                            var nb = QueryExecutor.Join(ida, na, ids3, n3, ida1, ida2);
                            // Rows become three columns wide: the rows of entities 1 and 2 are
                            // copied from jidxs and entity 3's row is taken from ida2.
                            for (var ia = 0; ia < nb; ia += 1) {
                              var iaa = ida1[ia];
                              idxs[ia, 0] = jidxs[iaa, 0];
                              idxs[ia, 1] = jidxs[iaa, 1];
                              idxs[ia, 2] = ida2[ia];
                            }
                            // Entity 4's key is again applied to entity 2's E2C3 value (column 1,
                            // table4.data), not to entity 3's component. Width 3 keeps all three
                            // columns in each jidxs row for the last loop.
                            queryExecutor.FillReferences<E2C3>(ida, nb, idxs, jidxs, 1, table4.data, idxs2list[2], e4c.parent.key, 3);
                            // Matches the values from entity 4's key against entity 4's ids; each
                            // of the nc pairs gives a full four-entity tuple.
                            var nc = QueryExecutor.Join(ida, nb, ids4, n4, ida1, ida2);
                            for (var ie = 0; ie < nc; ie += 1) {
                              var ieb = ida1[ie];
                              var i1 = jidxs[ieb, 0];
                              var i2 = jidxs[ieb, 1];
                              var i3 = jidxs[ieb, 2];
                              var i4 = ida2[ie];
                              // The rows of entities 1 to 3 come from the jidxs row that Join
                              // reports, and entity 4's row comes from ida2.
                              f(gs, ids1[i1], ref table1.data[idxs1list[0][i1]],
                                  ids2[i2], ref table2.data[idxs2list[0][i2]], ref table3.data[idxs2list[1][i2]], ref table4.data[idxs2list[2][i2]],
                                  ids3[i3], ref table5.data[idxs3list[0][i3]],
                                  ids4[i4], ref table6.data[idxs4list[0][i4]]);
                            }
                          } catch (QueryExecutor.HandledException) {
                            // Keeps an exception that was already reported from being reported
                            // again by the outer catch.
                            throw;
                          } catch (System.Exception e) {
                            queryExecutor.HandleException(e);
                            throw new QueryExecutor.HandledException(e);
                          } finally {
                            queryExecutor.ReleaseJoinIdxBuffer(jidxs);
                            queryExecutor.ReleaseJoinIdxBuffer(idxs);
                            queryExecutor.ReleaseIdxBuffer(ida2);
                            queryExecutor.ReleaseIdxBuffer(ida1);
                            queryExecutor.ReleaseIDBuffer(ida);
                          }
                        }
                      } catch (QueryExecutor.HandledException) {
                        throw;
                      } catch (System.Exception e) {
                        queryExecutor.HandleException(e);
                        throw new QueryExecutor.HandledException(e);
                      } finally {
                        // Buffers are returned in reverse order of borrowing; ids4 and idxs4list,
                        // the last ones borrowed, are released first.
                        queryExecutor.ReleaseIDBuffer(ids4);
                        queryExecutor.ReleaseIDBuffer(ids3);
                        queryExecutor.ReleaseIDBuffer(ids2);
                        queryExecutor.ReleaseIDBuffer(ids1);
                        queryExecutor.ReleaseIdxBufferList(idxs4list, 1);
                        queryExecutor.ReleaseIdxBufferList(idxs3list, 1);
                        queryExecutor.ReleaseIdxBufferList(idxs2list, 3);
                        queryExecutor.ReleaseIdxBufferList(idxs1list, 1);
                      }
                    }
                  }
                }
              }
            }
          }

          public partial class Entity3JoinTo1By1<TS3>
          where TS3 : new() {

            /// <summary>
            /// Join step that links entity 3 to entity 1 through E1C1, with a selector over TS1 and
            /// a key that maps E1C1 to the ulong matched against entity 3's ids.
            /// </summary>
            public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> e2c;
            public System.Func<TS1, Table<E1C1>> joinTable;
            public System.Func<E1C1, ulong> key;

            public Entity3JoinTo1By1(
                Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> e2c,
                System.Func<TS1, Table<E1C1>> joinTable,
                System.Func<E1C1, ulong> key) {
              this.e2c = e2c;
              this.joinTable = joinTable;
              this.key = key;
            }

            /// <summary>
            /// Adds entity 3's two component tables, both selected from TS3, and returns the
            /// component selection that holds this join step as its parent.
            /// </summary>
            public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(
                System.Func<TS3, Table<E3C1>> table1,
                System.Func<TS3, Table<E3C2>> table2)
            where E3C1 : IComponent, new()
            where E3C2 : IComponent, new() {
              return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>(this, table1, table2);
            }

            public partial class E3Components2cc<E3C1, E3C2>
            where E3C1 : IComponent, new()
            where E3C2 : IComponent, new() {

              /// <summary>
              /// The parent is the path back to entity 2's selection, its join key and the key
              /// stored in this join step.
              /// </summary>
              public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3> parent;
              public System.Func<TS3, Table<E3C1>> table1;
              public System.Func<TS3, Table<E3C2>> table2;

              public E3Components2cc(
                  Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3> parent,
                  System.Func<TS3, Table<E3C1>> table1,
                  System.Func<TS3, Table<E3C2>> table2) {
                this.parent = parent;
                this.table1 = table1;
                this.table2 = table2;
              }

              /// <summary>
              /// Creates a Prepared object that uses the given executor for buffers and helpers.
              /// </summary>
              public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>.Prepared Prepare(QueryExecutor queryExecutor) {
                return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>.Prepared(queryExecutor, this);
              }

              /// <summary>
              /// Starts a join from entity 3's second component, E3C2, to a fourth entity; the key
              /// maps an E3C2 value to the ulong matched against that entity's ids.
              /// </summary>
              public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>.Entity4JoinTo3By2<TS4> Join<TS4>(
                  System.Func<TS3, Table<E3C2>> joinTable,
                  System.Func<E3C2, ulong> key)
              where TS4 : new() {
                return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>.Entity4JoinTo3By2<TS4>(this, joinTable, key);
              }

              public partial class Prepared {

                /// <summary>
                /// Holds the enumerators and id-table arrays for entities 1 to 3, with two slots
                /// for entity 3 because it has two component tables.
                /// </summary>
                public QueryExecutor queryExecutor;
                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2> e3c;
                System.Collections.Generic.IEnumerator<int>[] e1iter;
                ulong[][] tables1id;
                IndexEnumerator<E1C1> e1c1iter;
                System.Collections.Generic.IEnumerator<int>[] e2iter;
                ulong[][] tables2id;
                IndexEnumerator<E2C1> e2c1iter;
                IndexEnumerator<E2C2> e2c2iter;
                IndexEnumerator<E2C3> e2c3iter;
                System.Collections.Generic.IEnumerator<int>[] e3iter;
                ulong[][] tables3id;
                IndexEnumerator<E3C1> e3c1iter;
                /// <summary>
                /// Second enumerator for entity 3; it fills slot 1 of e3iter, after E3C1 in slot 0.
                /// </summary>
                IndexEnumerator<E3C2> e3c2iter;

                public Prepared(
                    QueryExecutor queryExecutor,
                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2> e3c) {
                  this.queryExecutor = queryExecutor;
                  this.e3c = e3c;
                  var e1c = e3c.parent.e2c.parent.e1c;
                  e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                  tables1id = new ulong[1][];
                  e1c1iter = new IndexEnumerator<E1C1>();
                  e1iter[0] = e1c1iter;
                  e2iter = new System.Collections.Generic.IEnumerator<int>[3];
                  tables2id = new ulong[3][];
                  e2c1iter = new IndexEnumerator<E2C1>();
                  e2iter[0] = e2c1iter;
                  e2c2iter = new IndexEnumerator<E2C2>();
                  e2iter[1] = e2c2iter;
                  e2c3iter = new IndexEnumerator<E2C3>();
                  e2iter[2] = e2c3iter;
                  // Entity 3's arrays have two slots, in the order E3C1, E3C2, matching the two
                  // table selectors stored in e3c.
                  e3iter = new System.Collections.Generic.IEnumerator<int>[2];
                  tables3id = new ulong[2][];
                  e3c1iter = new IndexEnumerator<E3C1>();
                  e3iter[0] = e3c1iter;
                  e3c2iter = new IndexEnumerator<E3C2>();
                  e3iter[1] = e3c2iter;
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
