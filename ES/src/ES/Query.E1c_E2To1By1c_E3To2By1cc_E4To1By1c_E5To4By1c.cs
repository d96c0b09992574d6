/*
 * Runs prepared multi-entity joins over component tables and builds the next links of the fluent
 * query chain. Exec fetches one table per requested component from the state arguments. It returns
 * early if any table yields no rows, and otherwise gathers each entity's ids and row maps into
 * pooled buffers. It then joins entity by entity, matching a key read from an earlier entity's
 * component against the next entity's ids, while e12idx and e123idx carry the growing tuple of
 * entity positions. Each surviving tuple reaches the caller's Processor as ids plus ref
 * components. The builder classes record parent links, table selectors and key selectors, and each
 * Prepared keeps reusable iterators that every Exec call rebinds.
 */
using System.Collections.Generic;

namespace ES {
  public partial class Query {
      public partial class Entity1JoinTo0By0<TS1> where TS1:new() {
        public partial class E1Components1c<E1C1>where E1C1:IComponent, new() {
          public partial class Entity2JoinTo1By1<TS2>where TS2:new() {
            public partial class E2Components1c<E2C1>where E2C1:IComponent, new() {
              public partial class Entity3JoinTo2By1<TS3>where TS3:new() {
                public partial class E3Components2cc<E3C1,E3C2>where E3C1:IComponent, new() where E3C2:IComponent, new() {
                  public partial class Prepared {
                    /// <summary>
                    /// Called once per matched triple. Each entity id comes with refs into the
                    /// component arrays of the tables Exec fetched, so assignments through e1c1,
                    /// e2c1, e3c1 or e3c2 write straight into those arrays.
                    /// </summary>
                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);

                    /// <summary>
                    /// Joins entity 1 to entity 2 through a key on entity 1's component, then
                    /// entity 2 to entity 3 through a key on entity 2's component, and calls f once
                    /// per surviving triple; f is never called when any table is empty.
                    /// </summary>
                    public void Exec<GS>(GS gs, TS1 ts1,  TS2 ts2,  TS3 ts3,  Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Prepared.Processor<GS> f) {
                      var qe  = queryExecutor;
                       // e2c_ and e1c_ are reached through the parent links so their table
                       // selectors and join keys can be used below.
                       var e2c_ = e3c.parent.e2c;
                       var e1c_ = e2c_.parent.e1c;
                      // Each table is fetched, its id array is stored in the slot GatherEntity
                      // reads, and its iterator is rebound; the MoveNext probes all come before
                      // any pooled buffer is taken, so these early exits need no cleanup.
                      var t1 = e1c_.table1.Invoke(ts1);
                      tables1id[0] = t1.ids;
                      e1c1iter.Reset(t1);
                      // An empty first table means no triple can exist, so the call ends without
                      // invoking f.
                      if (!e1c1iter.MoveNext())
                          return;
                      var t2 = e2c_.table1.Invoke(ts2);
                      tables2id[0] = t2.ids;
                      e2c1iter.Reset(t2);
                      if (!e2c1iter.MoveNext())
                          return;
                      var t3 = e3c.table1.Invoke(ts3);
                      tables3id[0] = t3.ids;
                      e3c1iter.Reset(t3);
                      if (!e3c1iter.MoveNext())
                          return;
                      // Entity 3 has two component tables, so table2 is read from the same ts3 and
                      // fills the second id slot and the second iterator.
                      var t4 = e3c.table2.Invoke(ts3);
                      tables3id[1] = t4.ids;
                      e3c2iter.Reset(t4);
                      if (!e3c2iter.MoveNext())
                          return;
                    // Buffers are borrowed from the executor's pools; the outer finally returns
                    // each one, and the map lists go back with the same sizes (1, 1, 2) they were
                    // taken with.
                    int[][] e1map = qe.GetIdxBufferList(1);
                    int[][] e2map = qe.GetIdxBufferList(1);
                    int[][] e3map = qe.GetIdxBufferList(2);
                    var es1 = qe.GetIDBuffer();
                    var es2 = qe.GetIDBuffer();
                    var es3 = qe.GetIDBuffer();
                    try {
                      // The callback later reads es1[k] and data1[e1map[0][k]] for the same
                      // position k, so GatherEntity fills es1 and e1map[0] as parallel arrays; the
                      // returned count bounds the valid positions.
                      int e1c = QueryExecutor.GatherEntity(es1, e1map, tables1id, e1iter);
                    var data1 = t1.data;
                      int e2c = QueryExecutor.GatherEntity(es2, e2map, tables2id, e2iter);
                    var data2 = t2.data;
                      // With two tables, e3map[0] and e3map[1] give the same entity's row in t3
                      // and in t4, which is why data3 and data_3 are indexed through different
                      // maps.
                      int e3n = QueryExecutor.GatherEntity(es3, e3map, tables3id, e3iter);
                    var data3 = t3.data;
                    var data_3 = t4.data;
                 
                      // Join buffers are taken only when at least one gathered count is non-zero;
                      // when all are zero the outer finally still releases the gathered buffers.
                      if (e1c+e2c+e3n>0) {
                          var es12 = qe.GetIDBuffer();
                          var join12 = qe.GetIdxBuffer();
                          var join123 = qe.GetIdxBuffer();

                          // e12idx and e123idx are two-dimensional tables of entity positions,
                          // with one row per partial tuple and one column per entity joined so
                          // far; the code alternates between reading one and writing the other as
                          // the tuple grows.
                          var e12idx = qe.GetJoinIdxBuffer();
                          var e123idx = qe.GetJoinIdxBuffer();
                          try {
                      // prepare alternate e1idx -> e12idx map (i.e. former column to e12 row)
                      for(int i=0;i<e1c;i++)
                        e12idx[i,0] = i;
                      
                      // Column 0 of e12idx holds entity 1 positions, whose data1 rows come from
                      // e1map[0], and entity 2's join key selector is applied to that component;
                      // the last argument matches the number of filled columns. The reads below
                      // treat row j of e123idx as the tuple whose key sits in es12[j].
                      qe.FillReferences(es12, e1c, e12idx, e123idx, 0, data1, e1map[0], e2c_.parent.key, 1);

                      // 1. join
                      int n12 = QueryExecutor.Join(es12, e1c, es2, e2c, join12, join123);

                      // Join reports matches in pairs: join12[i] is a row of es12 and so of
                      // e123idx, and join123[i] is a position in es2. For example, join12[i]=2 and
                      // join123[i]=5 make row i of e12idx (e123idx[2,0], 5).
                      for(int i=0;i<n12;i++) {
                        int ix_12 = join12[i];
                        e12idx[i,0] = e123idx[ix_12,0];
                        e12idx[i,1] = join123[i];
            }
                      
                      // Second reference pass: column 1 holds entity 2 positions, read through
                      // e2map[0] into data2, and entity 3's join key is applied to that component;
                      // the width is now 2.
                      qe.FillReferences(es12, n12, e12idx, e123idx, 1, data2, e2map[0], e3c.parent.key, 2);

                      // 2. join
                      int n23 = QueryExecutor.Join(es12, n12, es3, e3n, join12, join123);
                          
                      // 3. run event
                      for(int i=0;i<n23;i++) {
                          // join12[i] names the e123idx row that holds this match's entity 1 and 2
                          // positions, and join123[i] is entity 3's position in es3.
                          int n12_3 = join12[i];
                          int e1ix = e123idx[n12_3, 0];
                          int e12ix = e123idx[n12_3, 1];
                          int e123ix = join123[i];
                          // Each position becomes an id through es1, es2 or es3 and a table row
                          // through its map before the component is passed by ref; exceptions
                          // thrown by f go to the catch blocks below.
                          f(gs, es1[e1ix], ref data1[e1map[0][e1ix]], es2[e12ix], ref data2[e2map[0][e12ix]], es3[e123ix], ref data3[e3map[0][e123ix]], ref data_3[e3map[1][e123ix]]);
                      }
                           } catch (QueryExecutor.HandledException) {
                              // rethrow when propagating
                              throw;
                          } catch (System.Exception exc) {
                             // Other exceptions are reported to the executor once and then
                             // wrapped, so the outer catch, which rethrows HandledException
                             // untouched, does not report the same failure again.
                             queryExecutor.HandleException(exc);
                             throw new QueryExecutor.HandledException(exc);
                          } finally {
                              // The inner finally releases only the join buffers, in reverse order
                              // of acquisition; the gathered buffers stay owned by the outer try.
                              qe.ReleaseJoinIdxBuffer(e123idx);
                              qe.ReleaseJoinIdxBuffer(e12idx);
                               qe.ReleaseIdxBuffer(join123);
                              qe.ReleaseIdxBuffer(join12);
                              qe.ReleaseIDBuffer(es12);
                          }
                      }
                           } catch (QueryExecutor.HandledException) {
                              // rethrow when propagating
                              throw;
                          } catch (System.Exception exc) {
                             // Reached for failures while gathering or while taking join buffers;
                             // failures from the inner block arrive already wrapped and take the
                             // rethrow path instead.
                             queryExecutor.HandleException(exc);
                             throw new QueryExecutor.HandledException(exc);
                          } finally {
                          // Every buffer taken after the early-exit checks is returned here,
                          // whether Exec completes, matches nothing or throws.
                          qe.ReleaseIDBuffer(es3);
            qe.ReleaseIDBuffer(es2);
            qe.ReleaseIDBuffer(es1);
                          qe.ReleaseIdxBufferList(e3map,2);
                          qe.ReleaseIdxBufferList(e2map,1);
                          qe.ReleaseIdxBufferList(e1map,1);
                      }
                    }
                  }
      public partial class Entity4JoinTo1By1<TS4>where TS4:new() {
        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2> e3c;
        public System.Func<TS1,Table<E1C1>> joinTable;
        public System.Func<E1C1,ulong> key;
        public Entity4JoinTo1By1(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2> e3c, System.Func<TS1,Table<E1C1>> joinTable, System.Func<E1C1,ulong> key) {
          // Link for a fourth entity that joins back to entity 1: it keeps the entity 3 builder it
          // hangs from, a selector for entity 1's table and a key read from entity 1's component.
          this.e3c = e3c;
          this.joinTable = joinTable;
          this.key = key;
        }
        public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1> Components<E4C1>(System.Func<TS4,Table<E4C1>> table1)where E4C1:IComponent, new() {
          return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>(this, table1);
        }
        public partial class E4Components1c<E4C1>where E4C1:IComponent, new() {
          public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4> parent;
          public System.Func<TS4,Table<E4C1>> table1;
          public E4Components1c(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4> parent, System.Func<TS4,Table<E4C1>> table1) {
            // Stores the entity 4 link and the selector that fetches entity 4's only component
            // table from a TS4 state; the entity 4 Prepared and Join both start from this object.
            this.parent = parent;
            this.table1 = table1;
          }
          public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Prepared Prepare(QueryExecutor queryExecutor) {
            // Iterator arrays are allocated once per Prepared, so the same prepared query can be
            // executed repeatedly without rebuilding them.
            return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Prepared(queryExecutor, this);
          }
          public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5> Join<TS5>(System.Func<TS4,Table<E4C1>> joinTable, System.Func<E4C1,ulong> key)where TS5:new() {
            return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>(this, joinTable, key);
          }
          public class Prepared {
            /// <summary>
            /// Lends the pooled buffers and receives exceptions raised during Exec.
            /// </summary>
            public QueryExecutor queryExecutor;
            /// <summary>
            /// The last builder level; Exec walks its parent links back to entity 1.
            /// </summary>
            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1> e4c;
            /// <summary>
            /// Called once per matched quadruple; each id is followed by refs into the fetched
            /// component arrays, and entity 3 passes both of its components.
            /// </summary>
            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ulong e4id, ref E4C1 e4c1);

        /// <summary>
        /// Iterator and id-slot arrays are sized to each entity's table count: two for entity 3,
        /// one for the others. Each Exec call overwrites the id slots and resets the iterators, so
        /// these fields are state shared by all calls on one instance.
        /// </summary>
        private IEnumerator<int>[] e1iter;
        private ulong[][] tables1id;
        private IndexEnumerator<E1C1> e1c1iter;
        private IEnumerator<int>[] e2iter;
        private ulong[][] tables2id;
        private IndexEnumerator<E2C1> e2c1iter;
        private IEnumerator<int>[] e3iter;
        private ulong[][] tables3id;
        private IndexEnumerator<E3C1> e3c1iter;
        private IndexEnumerator<E3C2> e3c2iter;
        private IEnumerator<int>[] e4iter;
        private ulong[][] tables4id;
        private IndexEnumerator<E4C1> e4c1iter;
            public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1> e4c) {
              this.queryExecutor = queryExecutor;
              this.e4c = e4c;
                       var e3c_ = e4c.parent.e3c;
                       var e2c_ = e3c_.parent.e2c;
                       var e1c_ = e2c_.parent.e1c;
        // Each typed iterator is also stored in its entity's IEnumerator<int> array. Exec resets
        // it through the typed field and GatherEntity walks it through the array, so both must
        // refer to the same object.
        this.e1iter = new IEnumerator<int>[1];
        this.tables1id = new ulong[1][];
        this.e1c1iter = new IndexEnumerator<E1C1>();
        this.e1iter[0] = e1c1iter;
        this.e2iter = new IEnumerator<int>[1];
        this.tables2id = new ulong[1][];
        this.e2c1iter = new IndexEnumerator<E2C1>();
        this.e2iter[0] = e2c1iter;
        // Entity 3's two slots follow the table1, table2 order that Exec fills.
        this.e3iter = new IEnumerator<int>[2];
        this.tables3id = new ulong[2][];
        this.e3c1iter = new IndexEnumerator<E3C1>();
        this.e3iter[0] = e3c1iter;
        this.e3c2iter = new IndexEnumerator<E3C2>();
        this.e3iter[1] = e3c2iter;
        this.e4iter = new IEnumerator<int>[1];
        this.tables4id = new ulong[1][];
        this.e4c1iter = new IndexEnumerator<E4C1>();
        this.e4iter[0] = e4c1iter;
            }
            /// <summary>
            /// Extends the three-entity join with a fourth entity whose key is read from entity 1's
            /// component, then calls f once per matching quadruple.
            /// </summary>
            public void Exec<GS>(GS gs, TS1 ts1,  TS2 ts2,  TS3 ts3,  TS4 ts4,  Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Prepared.Processor<GS> f) {
                      var qe  = queryExecutor;
                       var e3c_ = e4c.parent.e3c;
                       var e2c_ = e3c_.parent.e2c;
                       var e1c_ = e2c_.parent.e1c;
                      // Same fetch-and-probe pattern as the three-entity Exec; any empty table
                      // returns before buffers are taken.
                      var t1 = e1c_.table1.Invoke(ts1);
                      tables1id[0] = t1.ids;
                      e1c1iter.Reset(t1);
                      if (!e1c1iter.MoveNext())
                          return;
                      var t2 = e2c_.table1.Invoke(ts2);
                      tables2id[0] = t2.ids;
                      e2c1iter.Reset(t2);
                      if (!e2c1iter.MoveNext())
                          return;
                      var t3 = e3c_.table1.Invoke(ts3);
                      tables3id[0] = t3.ids;
                      e3c1iter.Reset(t3);
                      if (!e3c1iter.MoveNext())
                          return;
                      var t4 = e3c_.table2.Invoke(ts3);
                      tables3id[1] = t4.ids;
                      e3c2iter.Reset(t4);
                      if (!e3c2iter.MoveNext())
                          return;
                      // t5 is entity 4's table; the t numbering counts tables, not entities.
                      var t5 = e4c.table1.Invoke(ts4);
                      tables4id[0] = t5.ids;
                      e4c1iter.Reset(t5);
                      if (!e4c1iter.MoveNext())
                          return;
                    // Map lists are taken with sizes 1, 1, 2 and 1 to match each entity's table
                    // count, and they are released with the same sizes.
                    int[][] e1map = qe.GetIdxBufferList(1);
                    int[][] e2map = qe.GetIdxBufferList(1);
                    int[][] e3map = qe.GetIdxBufferList(2);
                    int[][] e4map = qe.GetIdxBufferList(1);
                    var es1 = qe.GetIDBuffer();
                    var es2 = qe.GetIDBuffer();
                    var es3 = qe.GetIDBuffer();
                    var es4 = qe.GetIDBuffer();
                    try {
                      int e1c = QueryExecutor.GatherEntity(es1, e1map, tables1id, e1iter);
                    var data1 = t1.data;
                      int e2c = QueryExecutor.GatherEntity(es2, e2map, tables2id, e2iter);
                    var data2 = t2.data;
                      // This int count e3c is separate from e3c_, the builder reached through the
                      // parent links.
                      int e3c = QueryExecutor.GatherEntity(es3, e3map, tables3id, e3iter);
                    var data3 = t3.data;
                    var data_3 = t4.data;
                      int e4n = QueryExecutor.GatherEntity(es4, e4map, tables4id, e4iter);
                    var data4 = t5.data;
                 
                      // At least one count must be non-zero before any join buffer is taken.
                      if (e1c+e2c+e3c+e4n>0) {
                          var es12 = qe.GetIDBuffer();
                          var join12 = qe.GetIdxBuffer();
                          var join123 = qe.GetIdxBuffer();

                          var e12idx = qe.GetJoinIdxBuffer();
                          var e123idx = qe.GetJoinIdxBuffer();
                          try {
                      // prepare alternate e1idx -> e12idx map (i.e. former column to e12 row)
                      for(int i=0;i<e1c;i++)
                        e12idx[i,0] = i;
                      
                      // First reference pass, as in the three-entity Exec: entity 1's component is
                      // read through column 0 and entity 2's key selector is applied, with width
                      // 1.
                      qe.FillReferences(es12, e1c, e12idx, e123idx, 0, data1, e1map[0], e2c_.parent.key, 1);

                      // 1. join
                      int n12 = QueryExecutor.Join(es12, e1c, es2, e2c, join12, join123);

                      for(int i=0;i<n12;i++) {
                        int ix_12 = join12[i];
                        e12idx[i,0] = e123idx[ix_12,0];
                        e12idx[i,1] = join123[i];
            }
                      
                      // Column 1 supplies entity 2's component to entity 3's key selector, with
                      // width 2.
                      qe.FillReferences(es12, n12, e12idx, e123idx, 1, data2, e2map[0], e3c_.parent.key, 2);

                      // 2. join
                      int n23 = QueryExecutor.Join(es12, n12, es3, e3c, join12, join123);
                      
                      // After the second join each row of e12idx gets three columns: the entity 1
                      // and 2 positions copied from the e123idx row that join12 names, plus entity
                      // 3's position from join123.
                      for(int i=0;i<n23;i++) {
                        int ix_12 = join12[i];
                        e12idx[i,0] = e123idx[ix_12,0];
                        e12idx[i,1] = e123idx[ix_12,1];
                        e12idx[i,2] = join123[i];
                      }

                      // This pass returns to column 0 because entity 4 joins to entity 1: entity
                      // 1's component is read through e1map[0] and entity 4's key selector is
                      // applied, with width 3 for the three filled columns.
                      qe.FillReferences(es12, n23, e12idx, e123idx, 0, data1, e1map[0], e4c.parent.key, 3);
                      // Matches those entity 1 keys against entity 4 ids; n34 counts complete
                      // quadruples.
                      int n34 = QueryExecutor.Join(es12, n23, es4, e4n, join12, join123);
                          
                      // 3. run event
                      for(int i=0;i<n34;i++) {
                          // The e123idx row that join12 names supplies the entity 1, 2 and 3
                          // positions, and join123[i] gives entity 4's position.
                          int n12_34 = join12[i];
                          int e1ix = e123idx[n12_34, 0];
                          int e12ix = e123idx[n12_34, 1];
                          int e123ix = e123idx[n12_34, 2];
                          int e1234ix = join123[i];
                          // Positions map to ids and table rows the same way as in the
                          // three-entity callback, with entity 4's component read from data4
                          // through e4map[0].
                          f(gs, es1[e1ix], ref data1[e1map[0][e1ix]], es2[e12ix], ref data2[e2map[0][e12ix]], es3[e123ix], ref data3[e3map[0][e123ix]], ref data_3[e3map[1][e123ix]], es4[e1234ix], ref data4[e4map[0][e1234ix]]);
                      }
                           } catch (QueryExecutor.HandledException) {
                              // rethrow when propagating
                              throw;
                          } catch (System.Exception exc) {
                             // Reports an exception once, then wraps it so the outer handler only
                             // rethrows it.
                             queryExecutor.HandleException(exc);
                             throw new QueryExecutor.HandledException(exc);
                          } finally {
                              // Inner buffers are released in reverse order of acquisition.
                              qe.ReleaseJoinIdxBuffer(e123idx);
                              qe.ReleaseJoinIdxBuffer(e12idx);
                               qe.ReleaseIdxBuffer(join123);
                              qe.ReleaseIdxBuffer(join12);
                              qe.ReleaseIDBuffer(es12);
                          }
                      }
                           } catch (QueryExecutor.HandledException) {
                              // rethrow when propagating
                              throw;
                          } catch (System.Exception exc) {
                             // Covers failures from gathering or from taking join buffers.
                             queryExecutor.HandleException(exc);
                             throw new QueryExecutor.HandledException(exc);
                          } finally {
                          // All four id buffers and map lists are returned on every path past the
                          // early exits.
                          qe.ReleaseIDBuffer(es4);
            qe.ReleaseIDBuffer(es3);
            qe.ReleaseIDBuffer(es2);
            qe.ReleaseIDBuffer(es1);
                          qe.ReleaseIdxBufferList(e4map,1);
                          qe.ReleaseIdxBufferList(e3map,2);
                          qe.ReleaseIdxBufferList(e2map,1);
                          qe.ReleaseIdxBufferList(e1map,1);
                      }
                    }
          }
          public partial class Entity5JoinTo4By1<TS5>where TS5:new() {
            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1> e4c;
            public System.Func<TS4,Table<E4C1>> joinTable;
            public System.Func<E4C1,ulong> key;
            public Entity5JoinTo4By1(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1> e4c, System.Func<TS4,Table<E4C1>> joinTable, System.Func<E4C1,ulong> key) {
              // Link for a fifth entity, joined through a key read from entity 4's component,
              // whose table selector comes from a TS4 state.
              this.e4c = e4c;
              this.joinTable = joinTable;
              this.key = key;
            }
            public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1> Components<E5C1>(System.Func<TS5,Table<E5C1>> table1)where E5C1:IComponent, new() {
              return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1>(this, table1);
            }
            public partial class E5Components1c<E5C1>where E5C1:IComponent, new() {
              public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5> parent;
              public System.Func<TS5,Table<E5C1>> table1;
              public E5Components1c(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5> parent, System.Func<TS5,Table<E5C1>> table1) {
                // Stores the entity 5 link and entity 5's single table selector.
                this.parent = parent;
                this.table1 = table1;
              }
              public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1>.Prepared Prepare(QueryExecutor queryExecutor) {
                // Building the Prepared allocates iterator state for all five entities.
                return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1>.Prepared(queryExecutor, this);
            }
              public partial class Prepared {
                /// <summary>
                /// Lends buffers to this prepared query and receives its exceptions.
                /// </summary>
                public QueryExecutor queryExecutor;
                public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1> e5c;

        private IEnumerator<int>[] e1iter;
        private ulong[][] tables1id;
        private IndexEnumerator<E1C1> e1c1iter;
        private IEnumerator<int>[] e2iter;
        private ulong[][] tables2id;
        private IndexEnumerator<E2C1> e2c1iter;
        private IEnumerator<int>[] e3iter;
        private ulong[][] tables3id;
        private IndexEnumerator<E3C1> e3c1iter;
        private IndexEnumerator<E3C2> e3c2iter;
        private IEnumerator<int>[] e4iter;
        private ulong[][] tables4id;
        private IndexEnumerator<E4C1> e4c1iter;
        /// <summary>
        /// Entity 5 has one table, so it gets one iterator slot and one id slot, like entities 1, 2
        /// and 4.
        /// </summary>
        private IEnumerator<int>[] e5iter;
        private ulong[][] tables5id;
        private IndexEnumerator<E5C1> e5c1iter;
                public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components2cc<E3C1,E3C2>.Entity4JoinTo1By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1> e5c) {
                  this.queryExecutor = queryExecutor;
                  this.e5c = e5c;
                       // The parent links are resolved from entity 5 back to entity 1.
                       var e4c_ = e5c.parent.e4c;
                       var e3c_ = e4c_.parent.e3c;
                       var e2c_ = e3c_.parent.e2c;
                       var e1c_ = e2c_.parent.e1c;
        // Each typed iterator also sits in its entity's array, so resets through the field and
        // walks through the array act on the same object.
        this.e1iter = new IEnumerator<int>[1];
        this.tables1id = new ulong[1][];
        this.e1c1iter = new IndexEnumerator<E1C1>();
        this.e1iter[0] = e1c1iter;
        this.e2iter = new IEnumerator<int>[1];
        this.tables2id = new ulong[1][];
        this.e2c1iter = new IndexEnumerator<E2C1>();
        this.e2iter[0] = e2c1iter;
        // Entity 3 keeps two slots, in table1, table2 order.
        this.e3iter = new IEnumerator<int>[2];
        this.tables3id = new ulong[2][];
        this.e3c1iter = new IndexEnumerator<E3C1>();
        this.e3iter[0] = e3c1iter;
        this.e3c2iter = new IndexEnumerator<E3C2>();
        this.e3iter[1] = e3c2iter;
        this.e4iter = new IEnumerator<int>[1];
        this.tables4id = new ulong[1][];
        this.e4c1iter = new IndexEnumerator<E4C1>();
        this.e4iter[0] = e4c1iter;
        this.e5iter = new IEnumerator<int>[1];
        this.tables5id = new ulong[1][];
        this.e5c1iter = new IndexEnumerator<E5C1>();
        this.e5iter[0] = e5c1iter;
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
}
