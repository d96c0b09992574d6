/*
 * Builds and runs chained joins over entity component tables. Each nesting level adds one entity,
 * with its container type TSn and its component types, and Prepare returns a Prepared object whose
 * iterator arrays are created once and reset on every Exec. Exec takes each entity's table from
 * its container and gathers ids and data positions into buffers rented from the QueryExecutor. It
 * then joins entity by entity: a key read from an earlier entity's component is matched against
 * the next entity's ids, which grows a table of per-row positions. Finally it calls the processor
 * once per joined row with ref access to every component, and returns all buffers in finally
 * blocks.
 */
using System;
using System.Collections.Generic;

namespace ES
{
/// <summary>
/// Generic mechanism of data querying with multi-faced backends
/// </summary>

public partial class Query
{
  public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
  {

    // Components of the first entity belonging to TS1
    public partial class E1Components1c<E1C1>
      where E1C1 : IComponent, new()
    {

      // Join to TS2, where TS2 is its container
      public partial class Entity2JoinTo1By1<TS2> where TS2 : new()
      {
        // Components of the Entity2 in the context of E1 to E2 joining
        public partial class E2Components1c<E2C1>
          where E2C1 : IComponent, new()
        {
          // Join to TS3, where TS3 is its container
          public partial class Entity3JoinTo2By1<TS3> where TS3 : new()
          {
            // Components of the Entity3 in the context of E1 to E2 to E3 joining
            public partial class E3Components1c<E3C1>
              where E3C1 : IComponent, new()
            {
              // Join to TS4, where TS4 is its container

              public partial class Entity4JoinTo1By1<TS4> where TS4 : new()
              {

                // Components of the Entity4 in the context of E1 to E2 to E3 to E4 joining
                public partial class E4Components1c<E4C1>
                  where E4C1 : IComponent, new()
                {
                  // Join to TS5, where TS5 is its container


                  public partial class Prepared
                  {

                    /// <summary>
                    /// Creates one iterator and one id-table slot per entity, since each of the
                    /// four entities has one component table here. The IndexEnumerator instances
                    /// live in fields and are reset at the start of each Exec, so a single Prepared
                    /// can run many times without allocating new iterators.
                    /// </summary>
                    public Prepared(QueryExecutor queryExecutor, E4Components1c<E4C1> e4c)
                    {
                      this.queryExecutor = queryExecutor;
                      this.e4c = e4c;
                      var e3 = e4c.parent.e3c;
                      var e2 = e3.parent.e2c;
                      var e1 = e2.parent.e1c;

                      // The slot holds the same object as the typed field: GatherEntity takes the
                      // IEnumerator<int> array, while Exec needs the typed field to call Reset
                      // with a table.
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
                    /// The processor gets the caller's state and, for each of the four entities,
                    /// its id and a ref to its component. Because the components are passed by ref,
                    /// the processor can change them in place in the tables' data arrays.
                    /// </summary>
                    public delegate void Processor<GS>(GS gs,
                      ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1);

                    /// <summary>
                    /// Needs one container per entity, in entity order. Returns without calling f
                    /// when any table yields no first index. Otherwise it gathers, joins E1 to E2,
                    /// E2 to E3 and E1 to E4, and then emits one call per joined row.
                    /// </summary>
                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f)
                    {
                      var e3 = e4c.parent.e3c;
                      var e2 = e3.parent.e2c;
                      var e1 = e2.parent.e1c;

                      // The table comes from the container through the stored function, and its
                      // ids go into slot 0 for GatherEntity. If the first MoveNext fails, no join
                      // row can exist, so the method returns before any buffer is rented and
                      // nothing needs releasing.
                      var e1c1 = e1.table1(ts1);
                      tables1id[0] = e1c1.ids;
                      e1c1iter.Reset(e1c1);
                      if (!e1c1iter.MoveNext()) return;

                      // The checks run in entity order, so an empty E2 table ends the call before
                      // the E3 and E4 tables are looked up.
                      var e2c1 = e2.table1(ts2);
                      tables2id[0] = e2c1.ids;
                      e2c1iter.Reset(e2c1);
                      if (!e2c1iter.MoveNext()) return;

                      var e3c1 = e3.table1(ts3);
                      tables3id[0] = e3c1.ids;
                      e3c1iter.Reset(e3c1);
                      if (!e3c1iter.MoveNext()) return;

                      var e4c1 = e4c.table1(ts4);
                      tables4id[0] = e4c1.ids;
                      e4c1iter.Reset(e4c1);
                      if (!e4c1iter.MoveNext()) return;

                      // The rented buffers are released by the finally block of the try below.
                      // Since the try starts right after the last rental, every later exit gives
                      // them back.
                      var idx1s = queryExecutor.GetIdxBufferList(1);
                      var idx2s = queryExecutor.GetIdxBufferList(1);
                      var idx3s = queryExecutor.GetIdxBufferList(1);
                      var idx4s = queryExecutor.GetIdxBufferList(1);

                      var ids1 = queryExecutor.GetIDBuffer();
                      var ids2 = queryExecutor.GetIDBuffer();
                      var ids3 = queryExecutor.GetIDBuffer();
                      var ids4 = queryExecutor.GetIDBuffer();

                      try
                      {
                        // For each entity, GatherEntity fills an id list and a list of data
                        // positions, and returns how many entries it wrote. These counts bound the
                        // seed loop and the Join calls below.
                        int e1count = QueryExecutor.GatherEntity(ids1, idx1s, tables1id, e1iter);
                        int e2count = QueryExecutor.GatherEntity(ids2, idx2s, tables2id, e2iter);
                        int e3count = QueryExecutor.GatherEntity(ids3, idx3s, tables3id, e3iter);
                        int e4count = QueryExecutor.GatherEntity(ids4, idx4s, tables4id, e4iter);

                        // The join is skipped only when all four counts are zero. If just one
                        // count is zero, the join steps below still run.
                        var total = e1count + e2count + e3count + e4count;
                        if (total > 0)
                        {
                          // These are scratch buffers: tids receives the keys handed to Join,
                          // tidxm and tidxr receive each match's left row and right position, and
                          // tidxs1 and tidxs are row tables with one column per entity joined so
                          // far.
                          var tids = queryExecutor.GetIDBuffer();
                          var tidxm = queryExecutor.GetIdxBuffer();
                          var tidxr = queryExecutor.GetIdxBuffer();
                          var tidxs1 = queryExecutor.GetJoinIdxBuffer();
                          var tidxs = queryExecutor.GetJoinIdxBuffer();

                          try
                          {
                            // Seeds one row per gathered E1 entry, with column 0 holding that
                            // entry's position in ids1 and idx1s[0].
                            for (int i = 0; i < e1count; i++) tidxs1[i, 0] = i;
                            // Reads column 0 of each row, looks up the E1 component data, and
                            // applies the key function stored on the E2 join level. The code then
                            // reads tids as the keys for Join and tidxs as the current row table.
                            // The last argument is the number of columns filled so far.
                            queryExecutor.FillReferences(tids, e1count, tidxs1, tidxs, 0, e1c1.data, idx1s[0], e2.parent.key, 1);

                            // Matches the e1count keys against ids2 and returns the match count.
                            // For each match i, tidxm[i] is a row of tidxs and tidxr[i] is a
                            // position in ids2. For example, if rows 0 and 2 match ids2 positions
                            // 5 and 1, the count is 2, tidxm is {0,2} and tidxr is {5,1}.
                            var e2count2 = QueryExecutor.Join(tids, e1count, ids2, e2count, tidxm, tidxr);
                            // Builds the two-column rows: each one copies column 0 from the
                            // matched row and appends the matched E2 position. With the example
                            // above, the rows become [tidxs[0,0],5] and [tidxs[2,0],1].
                            for (int i = 0; i < e2count2; i++)
                            {
                              var e3i = tidxm[i];
                              tidxs1[i, 0] = tidxs[e3i, 0];
                              tidxs1[i, 1] = tidxr[i];
                            }
                            {
                              // The next key comes from the E2 component held in column 1, using
                              // the key function of the E3 join level, over the e2count2 rows.
                              queryExecutor.FillReferences(tids, e2count2, tidxs1, tidxs, 1, e2c1.data, idx2s[0], e3.parent.key, 2);

                              var e3count2 = QueryExecutor.Join(tids, e2count2, ids3, e3count, tidxm, tidxr);
                              // Each three-column row copies the E1 and E2 positions from its
                              // matched row and appends the E3 position.
                              for (int i = 0; i < e3count2; i++)
                              {
                                int e2i = tidxm[i];
                                tidxs1[i, 0] = tidxs[e2i, 0];
                                tidxs1[i, 1] = tidxs[e2i, 1];
                                tidxs1[i, 2] = tidxr[i];
                              }

                              // E4 joins back to E1, so the key again comes from column 0 and the
                              // E1 data, this time through the E4 level's key function. The level
                              // argument is 3 because three columns are filled.
                              queryExecutor.FillReferences(tids, e3count2, tidxs1, tidxs, 0, e1c1.data, idx1s[0], e4c.parent.key, 3);

                              // No rows are rebuilt after this last Join: the emit loop reads the
                              // first three positions from tidxs through tidxm, and the E4
                              // position straight from tidxr.
                              var e4count2 = QueryExecutor.Join(tids, e3count2, ids4, e4count, tidxm, tidxr);

                              {
                                /// Emit (could only be fastest in few cases)
                                for (int i = 0; i < e4count2; i++)
                                {
                                  // Each joined row maps positions to values: ids1[e1j] is the E1
                                  // id, and idx1s[0][e1j] is that entity's slot in e1c1.data,
                                  // which is passed by ref. The other entities follow the same
                                  // pattern.
                                  var e4i = tidxm[i];
                                  var e1j = tidxs[e4i, 0];
                                  var e2j = tidxs[e4i, 1];
                                  var e3j = tidxs[e4i, 2];
                                  var e4j = tidxr[i];
                                  f(gs, ids1[e1j], ref e1c1.data[idx1s[0][e1j]], ids2[e2j], ref e2c1.data[idx2s[0][e2j]], ids3[e3j], ref e3c1.data[idx3s[0][e3j]], ids4[e4j], ref e4c1.data[idx4s[0][e4j]]);
                                }
                              }
                            }
                          }
                          catch (QueryExecutor.HandledException)
                          {
                            // A HandledException is rethrown unchanged, so an exception that was
                            // already reported is not passed to HandleException a second time by
                            // the outer catch.
                            throw;
                          }
                          catch (Exception e)
                          {
                            // Any other exception is reported to the executor once, then wrapped.
                            // The outer catch sees the wrapper as a HandledException and lets it
                            // through.
                            queryExecutor.HandleException(e);
                            throw new QueryExecutor.HandledException(e);
                          }
                          finally
                          {
                            // Returns the scratch buffers on every exit from the join, in reverse
                            // order of renting.
                            queryExecutor.ReleaseJoinIdxBuffer(tidxs);
                            queryExecutor.ReleaseJoinIdxBuffer(tidxs1);
                            queryExecutor.ReleaseIdxBuffer(tidxr);
                            queryExecutor.ReleaseIdxBuffer(tidxm);
                            queryExecutor.ReleaseIDBuffer(tids);
                          }
                        }
                      }
                      catch (QueryExecutor.HandledException)
                      {
                        throw;
                      }
                      catch (Exception e)
                      {
                        queryExecutor.HandleException(e);
                        throw new QueryExecutor.HandledException(e);
                      }
                      finally
                      {
                        // Returns the id and position buffers whether the join ran, was skipped
                        // because total was zero, or threw.
                        queryExecutor.ReleaseIDBuffer(ids4);
                        queryExecutor.ReleaseIDBuffer(ids3);
                        queryExecutor.ReleaseIDBuffer(ids2);
                        queryExecutor.ReleaseIDBuffer(ids1);
                        queryExecutor.ReleaseIdxBufferList(idx4s, 1);
                        queryExecutor.ReleaseIdxBufferList(idx3s, 1);
                        queryExecutor.ReleaseIdxBufferList(idx2s, 1);
                        queryExecutor.ReleaseIdxBufferList(idx1s, 1);
                      }
                    }
                  }

                  /// <summary>
                  /// This join level adds a fifth entity, keyed by a value taken from the E4
                  /// component. Components starts the E5 level that can be prepared.
                  /// </summary>
                  public class Entity5JoinTo4By1<TS5> where TS5 : new()
                  {
                    public E4Components1c<E4C1> e4c;
                    public System.Func<TS4, Table<E4C1>> joinTable;
                    public System.Func<E4C1, ulong> key;

                    public Entity5JoinTo4By1(E4Components1c<E4C1> e4c, System.Func<TS4, Table<E4C1>> joinTable, System.Func<E4C1, ulong> key)
                    {
                      this.e4c = e4c; this.joinTable = joinTable; this.key = key;
                    }
                    /// <summary>
                    /// The table function maps a TS5 container to the E5 component table. The new
                    /// level keeps this join level as its parent, so Prepared can walk back from E5
                    /// to E1.
                    /// </summary>
                    public E5Components1c<E5C1> Components<E5C1>(System.Func<TS5, Table<E5C1>> table1) where E5C1 : IComponent, new()
                    {
                      return new E5Components1c<E5C1>(this, table1);
                    }
                    public class E5Components1c<E5C1> where E5C1 : IComponent, new()
                    {
                      /// <summary>
                      /// Parent link to the E5 join level; Prepared reaches the E4 level, and
                      /// through it the earlier levels, by following these links.
                      /// </summary>
                      public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5> parent;
                      public System.Func<TS5, Table<E5C1>> table1;

                      public E5Components1c(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5> parent, System.Func<TS5, Table<E5C1>> table1)
                      {
                        this.parent = parent; this.table1 = table1;
                      }

                      /// <summary>
                      /// Each call returns a new Prepared with its own iterators, tied to the given
                      /// executor and its buffer pools.
                      /// </summary>
                      public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1>.Prepared Prepare(QueryExecutor queryExecutor)
                      {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1>.Prepared(queryExecutor, this);
                      }

                      /// <summary>
                      /// The five-entity form of the four-entity Prepared: one more iterator slot,
                      /// one more Join, and a processor with five id/component pairs.
                      /// </summary>
                      public class Prepared
                      {

                        public QueryExecutor queryExecutor;

                        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1> e5c;

                        /// <summary>
                        /// Every entity here has one component table, so each iterator array and
                        /// id-table array has one slot, and slot 0 holds the typed iterator below
                        /// it.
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

                        /// <summary>
                        /// Walks the parent links from E5 up to E1, then creates a one-slot
                        /// iterator and id-table array for each of the five entities.
                        /// </summary>
                        public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1> e5c)
                        {
                          this.queryExecutor = queryExecutor;
                          this.e5c = e5c;
                          var e4 = e5c.parent.e4c;
                          var e3 = e4.parent.e3c;
                          var e2 = e3.parent.e2c;
                          var e1 = e2.parent.e1c;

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
                        /// Same contract as the four-entity processor, with a fifth id and a ref to
                        /// the E5 component added at the end.
                        /// </summary>
                        public delegate void Processor<GS>(GS gs,
                          ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1, ulong e5id, ref E5C1 e5c1);

                        /// <summary>
                        /// Joins E1 to E2, E2 to E3, E1 to E4 and E4 to E5, then calls f once per
                        /// joined row. It returns early without renting buffers when any of the
                        /// five tables has no first index.
                        /// </summary>
                        public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, TS5 ts5, Processor<GS> f)
                        {
                          var e4 = e5c.parent.e4c;
                          var e3 = e4.parent.e3c;
                          var e2 = e3.parent.e2c;
                          var e1 = e2.parent.e1c;

                          var e1c1 = e1.table1(ts1);
                          tables1id[0] = e1c1.ids;
                          e1c1iter.Reset(e1c1);
                          if (!e1c1iter.MoveNext()) return;

                          var e2c1 = e2.table1(ts2);
                          tables2id[0] = e2c1.ids;
                          e2c1iter.Reset(e2c1);
                          if (!e2c1iter.MoveNext()) return;

                          var e3c1 = e3.table1(ts3);
                          tables3id[0] = e3c1.ids;
                          e3c1iter.Reset(e3c1);
                          if (!e3c1iter.MoveNext()) return;

                          var e4c1 = e4.table1(ts4);
                          tables4id[0] = e4c1.ids;
                          e4c1iter.Reset(e4c1);
                          if (!e4c1iter.MoveNext()) return;

                          // The E5 table is checked last. An empty E5 table ends the call only
                          // after the first four tables have been looked up and reset.
                          var e5c1 = e5c.table1(ts5);
                          tables5id[0] = e5c1.ids;
                          e5c1iter.Reset(e5c1);
                          if (!e5c1iter.MoveNext()) return;

                          // Renting begins only once all five tables have passed the first-index
                          // check. The finally block below returns each of these buffers.
                          var idx1s = queryExecutor.GetIdxBufferList(1);
                          var idx2s = queryExecutor.GetIdxBufferList(1);
                          var idx3s = queryExecutor.GetIdxBufferList(1);
                          var idx4s = queryExecutor.GetIdxBufferList(1);
                          var idx5s = queryExecutor.GetIdxBufferList(1);

                          var ids1 = queryExecutor.GetIDBuffer();
                          var ids2 = queryExecutor.GetIDBuffer();
                          var ids3 = queryExecutor.GetIDBuffer();
                          var ids4 = queryExecutor.GetIDBuffer();
                          var ids5 = queryExecutor.GetIDBuffer();

                          try
                          {
                            int e1count = QueryExecutor.GatherEntity(ids1, idx1s, tables1id, e1iter);
                            int e2count = QueryExecutor.GatherEntity(ids2, idx2s, tables2id, e2iter);
                            int e3count = QueryExecutor.GatherEntity(ids3, idx3s, tables3id, e3iter);
                            int e4count = QueryExecutor.GatherEntity(ids4, idx4s, tables4id, e4iter);
                            int e5count = QueryExecutor.GatherEntity(ids5, idx5s, tables5id, e5iter);

                            // As in the four-entity case, only a zero in all five counts skips the
                            // join.
                            var total = e1count + e2count + e3count + e4count + e5count;
                            if (total > 0)
                            {
                              var tids = queryExecutor.GetIDBuffer();
                              var tidxm = queryExecutor.GetIdxBuffer();
                              var tidxr = queryExecutor.GetIdxBuffer();
                              var tidxs1 = queryExecutor.GetJoinIdxBuffer();
                              var tidxs = queryExecutor.GetJoinIdxBuffer();

                              try
                              {
                                // Seeds the rows from the gathered E1 entries, with column 0 set
                                // to the entry index.
                                for (int i = 0; i < e1count; i++) tidxs1[i, 0] = i;
                                queryExecutor.FillReferences(tids, e1count, tidxs1, tidxs, 0, e1c1.data, idx1s[0], e2.parent.key, 1);

                                // The matches give a row of tidxs through tidxm and a position in
                                // ids2 through tidxr. The loop below appends that position as
                                // column 1.
                                var e2count2 = QueryExecutor.Join(tids, e1count, ids2, e2count, tidxm, tidxr);
                                for (int i = 0; i < e2count2; i++)
                                {
                                  var e3i = tidxm[i];
                                  tidxs1[i, 0] = tidxs[e3i, 0];
                                  tidxs1[i, 1] = tidxr[i];
                                }
                                {
                                  queryExecutor.FillReferences(tids, e2count2, tidxs1, tidxs, 1, e2c1.data, idx2s[0], e3.parent.key, 2);

                                  var e3count2 = QueryExecutor.Join(tids, e2count2, ids3, e3count, tidxm, tidxr);
                                  for (int i = 0; i < e3count2; i++)
                                  {
                                    int e2i = tidxm[i];
                                    tidxs1[i, 0] = tidxs[e2i, 0];
                                    tidxs1[i, 1] = tidxs[e2i, 1];
                                    tidxs1[i, 2] = tidxr[i];
                                  }

                                  // E4 joins to E1, so the key is read from column 0 of each
                                  // three-column row, using the E1 data and the E4 level's key
                                  // function.
                                  queryExecutor.FillReferences(tids, e3count2, tidxs1, tidxs, 0, e1c1.data, idx1s[0], e4.parent.key, 3);

                                  var e4count2 = QueryExecutor.Join(tids, e3count2, ids4, e4count, tidxm, tidxr);

                                  // Unlike the four-entity Exec, the rows are rebuilt to four
                                  // columns here, because one more join follows. Each row copies
                                  // three positions from its matched row and appends the E4
                                  // position.
                                  for (int i = 0; i < e4count2; i++)
                                  {
                                    int e3i = tidxm[i];
                                    tidxs1[i, 0] = tidxs[e3i, 0];
                                    tidxs1[i, 1] = tidxs[e3i, 1];
                                    tidxs1[i, 2] = tidxs[e3i, 2];
                                    tidxs1[i, 3] = tidxr[i];
                                  }

                                  // E5 joins to E4: the key is read from column 3, through the E4
                                  // data and positions, using the E5 level's key function, which
                                  // takes an E4C1. The level argument 4 is the number of filled
                                  // columns.
                                  queryExecutor.FillReferences(tids, e4count2, tidxs1, tidxs, 3, e4c1.data, idx4s[0], e5c.parent.key, 4);

                                  // The final match count sets how many times the processor is
                                  // called. When it is zero, f is never invoked, but the buffers
                                  // are still released.
                                  var e5count2 = QueryExecutor.Join(tids, e4count2, ids5, e5count, tidxm, tidxr);

                                  /// Emit (could only be fastest in few cases)
                                  for (int i = 0; i < e5count2; i++)
                                  {
                                    // Takes the four earlier positions from the matched
                                    // four-column row, and the E5 position straight from tidxr.
                                    var e4i = tidxm[i];
                                    var e1j = tidxs[e4i, 0];
                                    var e2j = tidxs[e4i, 1];
                                    var e3j = tidxs[e4i, 2];
                                    var e4j = tidxs[e4i, 3];
                                    var e5j = tidxr[i];
                                    f(gs, ids1[e1j], ref e1c1.data[idx1s[0][e1j]], ids2[e2j], ref e2c1.data[idx2s[0][e2j]], ids3[e3j], ref e3c1.data[idx3s[0][e3j]], ids4[e4j], ref e4c1.data[idx4s[0][e4j]], ids5[e5j], ref e5c1.data[idx5s[0][e5j]]);
                                  }
                                }
                              }
                              catch (QueryExecutor.HandledException)
                              {
                                // Lets an exception that was already reported pass through, so it
                                // is not reported again.
                                throw;
                              }
                              catch (Exception e)
                              {
                                // Reports the exception to the executor, then wraps it so the
                                // enclosing handler rethrows it without reporting it twice.
                                queryExecutor.HandleException(e);
                                throw new QueryExecutor.HandledException(e);
                              }
                              finally
                              {
                                // Returns the scratch buffers in reverse order of renting.
                                queryExecutor.ReleaseJoinIdxBuffer(tidxs);
                                queryExecutor.ReleaseJoinIdxBuffer(tidxs1);
                                queryExecutor.ReleaseIdxBuffer(tidxr);
                                queryExecutor.ReleaseIdxBuffer(tidxm);
                                queryExecutor.ReleaseIDBuffer(tids);
                              }
                            }
                          }
                          catch (QueryExecutor.HandledException)
                          {
                            throw;
                          }
                          catch (Exception e)
                          {
                            queryExecutor.HandleException(e);
                            throw new QueryExecutor.HandledException(e);
                          }
                          finally
                          {
                            // Releases the five id buffers and the five one-slot position lists on
                            // every exit.
                            queryExecutor.ReleaseIDBuffer(ids5);
                            queryExecutor.ReleaseIDBuffer(ids4);
                            queryExecutor.ReleaseIDBuffer(ids3);
                            queryExecutor.ReleaseIDBuffer(ids2);
                            queryExecutor.ReleaseIDBuffer(ids1);
                            queryExecutor.ReleaseIdxBufferList(idx5s, 1);
                            queryExecutor.ReleaseIdxBufferList(idx4s, 1);
                            queryExecutor.ReleaseIdxBufferList(idx3s, 1);
                            queryExecutor.ReleaseIdxBufferList(idx2s, 1);
                            queryExecutor.ReleaseIdxBufferList(idx1s, 1);
                          }
                        }
                      }
                    } // E5Components1c
                  } // Entity5JoinTo4By1
                } // E4Components1c
              } // Entity4JoinTo1By1
            } // E3Components1c

            // Components of the Entity3 (two components) in the context of E1 to E2 to E3 joining
            public partial class E3Components2cc<E3C1, E3C2>
              where E3C1 : IComponent, new()
              where E3C2 : IComponent, new()
            {
              /// <summary>
              /// This E3 level carries two component tables. Both functions take the same TS3
              /// container.
              /// </summary>
              public Entity3JoinTo2By1<TS3> parent;
              public System.Func<TS3, Table<E3C1>> table1;
              public System.Func<TS3, Table<E3C2>> table2;

              public E3Components2cc(Entity3JoinTo2By1<TS3> parent, System.Func<TS3, Table<E3C1>> table1, System.Func<TS3, Table<E3C2>> table2)
              {
                this.parent = parent; this.table1 = table1; this.table2 = table2;
              }

              /// <summary>
              /// Builds a Prepared over this two-component E3 level, tied to the given executor.
              /// </summary>
              public Prepared Prepare(QueryExecutor queryExecutor) { return new Prepared(queryExecutor, this); }

              // Join to TS4, where TS4 is its container with one joining component
              public Entity4JoinTo1By1<TS4> JoinTo1<TS4>(System.Func<TS1, Table<E1C1>> joinTable, System.Func<E1C1, ulong> key) where TS4 : new()
              {
                // The key function takes an E1C1, so a fourth entity added from here is keyed off
                // E1's component.
                return new Entity4JoinTo1By1<TS4>(this, joinTable, key);
              }

              public partial class Prepared
              {
                /// <summary>
                /// The executor whose buffer pools this Prepared rents from.
                /// </summary>
                public QueryExecutor queryExecutor;

                public E3Components2cc<E3C1, E3C2> e3c;

                /// <summary>
                /// E1 and E2 each have one component table, so their arrays have one slot.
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
                private IndexEnumerator<E3C2> e3c2iter;

                /// <summary>
                /// Walks from E3 back to E1, then allocates the iterator arrays. E1 and E2 get one
                /// slot each, and E3 gets one slot per component table.
                /// </summary>
                public Prepared(QueryExecutor queryExecutor, E3Components2cc<E3C1, E3C2> e3c)
                {
                  this.queryExecutor = queryExecutor;
                  this.e3c = e3c;
                  var e2 = e3c.parent.e2c;
                  var e1 = e2.parent.e1c;

                  e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                  tables1id = new ulong[1][];
                  e1c1iter = new IndexEnumerator<E1C1>();
                  e1iter[0] = e1c1iter;

                  e2iter = new System.Collections.Generic.IEnumerator<int>[1];
                  tables2id = new ulong[1][];
                  e2c1iter = new IndexEnumerator<E2C1>();
                  e2iter[0] = e2c1iter;

                  // Both E3 component iterators go into one two-slot array, with a matching
                  // two-slot id-table array, so GatherEntity receives both E3 tables at once.
                  e3iter = new System.Collections.Generic.IEnumerator<int>[2];
                  tables3id = new ulong[2][];
                  e3c1iter = new IndexEnumerator<E3C1>();
                  e3iter[0] = e3c1iter;
                  e3c2iter = new IndexEnumerator<E3C2>();
                  e3iter[1] = e3c2iter;
                }
              }
            } // E3Components2cc
          } // Entity3JoinTo2By1
        } // E2Components1c
      } // Entity2JoinTo1By1
    } // E1Components1c
  }
}
}
