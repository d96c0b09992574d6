namespace ES
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.Concurrent;
  using ES;
  public partial class Query
  {
    /// <summary>
    /// A query and execute chain with a predicate and a join that matches with the previous and next item and 1 type of component from the first declared entity.
    /// The joined components are read-only.
    /// </summary>
    public partial class Entity1JoinTo0By0<TS1>
      where TS1 : new()
    {
      
      /// <summary>
      /// A query and execute chain accessing one readonly component from the first joined entity and one or more readonly components from the result of a previous join operation.
      /// </summary>
      public partial class E1Components1t<E1C1>
        where E1C1 : IComponent, new()
      {
        
        /// <summary>
        /// A query and execute chain accessing one readonly component from the result of a join operation and one item from the result of another join using the referenced key of the entity component.
        /// </summary>
        public partial class Entity2JoinTo1By1<TS2>
          where TS2 : new()
        {
          
          /// <summary>
          /// A query and execute chain accessing two readonly components from the result of a join operation and their entities.
          /// </summary>
          public partial class E2Components2cc<E2C1, E2C2>
            where E2C1 : IComponent, new()
            where E2C2 : IComponent, new()
          {
            
            /// <summary>
            /// A query and execute chain accessing a second join operation on the entity key of the resulting table.
            /// </summary>
            public partial class Entity3JoinTo2By2<TS3>
              where TS3 : new()
            {
              
              /// <summary>
              /// A final query and execute chain accessing a readonly component from the result of a second join operation.
              /// </summary>
              public partial class E3Components1c<E3C1>
                where E3C1 : IComponent, new()
              {
                /// <summary>
                /// A prepared query for multi threaded execution with 2 joins.
                /// </summary>
                public partial class Prepared
                {
                  /// <summary>
                  /// Executes a given lambda with the data from the query.
                  /// The lambda parameter list starts with the generic global data, followed by the individual component data and afterwards the bulk component arrays.
                  /// </summary>
                  /// <typeparam name="GS">Type of some global state object passed to the lambda callback</typeparam>
                  /// <param name="gs">Some global state object passed to the lambda callback</param>
                  /// <param name="ts1">Temporary state and supplimental data for the first entity</param>
                  /// <param name="ts2">Temporary state and supplimental data for the second entity</param>
                  /// <param name="ts3">Temporary state and supplimental data for the third entity</param>
                  /// <param name="time">Current system time</param>
                  /// <param name="f">Lambda to run</param>
                  public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, int time, Processor<GS> f)
                  {
                    // The first and second entity are reached through the parent chain, and the
                    // third through this chain's own table accessor. Each table is fetched from
                    // the temporary state that belongs to its own entity.
                    var e2c = this.e3c.parent.e2c;
                    var t1 = e2c.parent.e1c.table1(ts1);
                    this.tables1id[0] = t1.ids;
                    // Only the first entity uses the filtered, time-aware iterator, so `time`
                    // affects only which rows of the first table take part. The other tables are
                    // walked in full.
                    e1c1iter.Reset(t1, time);
                    // Every join here is inner, so one table with no matching row means no output
                    // row at all. Returning now, before any pooled buffer is rented, leaves
                    // nothing to release. The iterator has already moved one step when it reaches
                    // GatherEntity, so Reset, MoveNext and the gather must keep this order.
                    if (!e1c1iter.MoveNext()) return;
                    var t2 = e2c.table1(ts2);
                    this.tables2id[0] = t2.ids;
                    e2c1iter.Reset(t2);
                    if (!e2c1iter.MoveNext()) return;
                    // The second entity has two components. Both tables are fetched from `ts2`,
                    // and their id arrays go in slots 0 and 1 of `tables2id`, matching the two
                    // iterators gathered together for that entity.
                    var t3 = e2c.table2(ts2);
                    this.tables2id[1] = t3.ids;
                    e2c2iter.Reset(t3);
                    if (!e2c2iter.MoveNext()) return;
                    var t4 = e3c.table1(ts3);
                    this.tables3id[0] = t4.ids;
                    e3c1iter.Reset(t4);
                    if (!e3c1iter.MoveNext()) return;
                    var idx1 = this.queryExecutor.GetIdxBufferList(1);
                    var idx2 = this.queryExecutor.GetIdxBufferList(2);
                    // The number passed to GetIdxBufferList is the component count of that entity:
                    // 1, 2 and 1 here. The same number must be passed again when the list is
                    // released.
                    var idx3 = this.queryExecutor.GetIdxBufferList(1);
                    var idbuf1 = this.queryExecutor.GetIDBuffer();
                    var idbuf2 = this.queryExecutor.GetIDBuffer();
                    var idbuf3 = this.queryExecutor.GetIDBuffer();
                    try
                    {
                      var count1 = QueryExecutor.GatherEntity(idbuf1, idx1, this.tables1id, e1iter);
                      var count2 = QueryExecutor.GatherEntity(idbuf2, idx2, this.tables2id, e2iter);
                      var count3 = QueryExecutor.GatherEntity(idbuf3, idx3, this.tables3id, e3iter);
                      // If all three counts are zero, the join buffers are never rented.
                      if ((count1 + count2 + count3) > 0)
                      {
                        var res1 = this.queryExecutor.GetIDBuffer();
                        var resIdx11 = this.queryExecutor.GetIdxBuffer();
                        var resIdx21 = this.queryExecutor.GetIdxBuffer();
                        var joinIdx1 = this.queryExecutor.GetJoinIdxBuffer();
                        var joinIdx2 = this.queryExecutor.GetJoinIdxBuffer();
                        try
                        {
                          // This fills an identity map: gathered row i of the first entity is
                          // result row i before any join. With count1 = 3, rows 0, 1 and 2 map to
                          // 0, 1 and 2.
                          for (var i = 0; i < count1; ++i) joinIdx1[i, 0] = i;
                          // This reads the join key from each gathered first-entity component
                          // through `idx1[0]` into `res1`. It also records in `joinIdx2` which
                          // source row each key came from. Column 0 of the join index belongs to
                          // the first entity.
                          this.queryExecutor.FillReferences(res1, count1, joinIdx1, joinIdx2, 0, t1.data, idx1[0], e2c.parent.key, 1);
                          // Join pairs rows of `res1` with rows of `idbuf2` and returns the number
                          // of pairs. For pair i, `resIdx11[i]` is the `res1` row and
                          // `resIdx21[i]` is the `idbuf2` row.
                          var count4 = QueryExecutor.Join(res1, count1, idbuf2, count2, resIdx11, resIdx21);
                          for (var i = 0; i < count4; ++i)
                          {
                            var idx = resIdx11[i];
                            // `resIdx11[i]` is a row of the key buffer, not a gathered row, so it
                            // is translated back through `joinIdx2`. For example, if pair 0
                            // matched key row 2 and `joinIdx2[2,0]` is 1, then `joinIdx1[0,0]`
                            // becomes 1.
                            joinIdx1[i, 0] = joinIdx2[idx, 0];
                            // The result is copied into `joinIdx1` because the second Join reuses
                            // `resIdx11` and `resIdx21` and overwrites them.
                            joinIdx1[i, 1] = resIdx21[i];
                          }
                          // The key for the third entity is read from the second entity's second
                          // component (`t3.data` through `idx2[1]`). `joinIdx2` is rebuilt with
                          // two columns, one per entity already joined.
                          this.queryExecutor.FillReferences(res1, count4, joinIdx1, joinIdx2, 1, t3.data, idx2[1], e3c.parent.key, 2);
                          // `res1`, `resIdx11` and `resIdx21` are reused for this join. Their
                          // contents from the first join are no longer valid after this call.
                          var count5 = QueryExecutor.Join(res1, count4, idbuf3, count3, resIdx11, resIdx21);
                          for (var i = 0; i < count5; ++i)
                          {
                            var idx1RD = resIdx11[i];
                            var idx2RD = joinIdx2[idx1RD, 0];
                            var idx3RD = joinIdx2[idx1RD, 1];
                            var idx3LD = resIdx21[i];
                            // Components are passed by ref into the table storage, so the callback
                            // works on the stored values and not on copies.
                            f(gs, idbuf1[idx2RD], ref t1.data[idx1[0][idx2RD]], idbuf2[idx3RD], ref t2.data[idx2[0][idx3RD]], ref t3.data[idx2[1][idx3RD]], idbuf3[idx3LD], ref t4.data[idx3[0][idx3LD]]);
                          }
                        }
                        catch (QueryExecutor.HandledException) { throw; }
                        catch (Exception e) { this.queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                        finally
                        {
                          // Buffers go back to the pool in the reverse order they were taken.
                          this.queryExecutor.ReleaseJoinIdxBuffer(joinIdx2);
                          this.queryExecutor.ReleaseJoinIdxBuffer(joinIdx1);
                          this.queryExecutor.ReleaseIdxBuffer(resIdx21);
                          this.queryExecutor.ReleaseIdxBuffer(resIdx11);
                          this.queryExecutor.ReleaseIDBuffer(res1);
                        }
                      }
                    }
                    catch (QueryExecutor.HandledException) { throw; }
                    catch (Exception e) { this.queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                    finally
                    {
                      // This finally block runs on every exit from the outer try, including the
                      // path where no row was gathered, so every buffer rented before the try is
                      // returned here.
                      this.queryExecutor.ReleaseIDBuffer(idbuf3);
                      this.queryExecutor.ReleaseIDBuffer(idbuf2);
                      this.queryExecutor.ReleaseIDBuffer(idbuf1);
                      // The release count must match the count used when the list was rented: 1, 2
                      // and 1.
                      this.queryExecutor.ReleaseIdxBufferList(idx3, 1);
                      this.queryExecutor.ReleaseIdxBufferList(idx2, 2);
                      this.queryExecutor.ReleaseIdxBufferList(idx1, 1);
                    }
                  }
                  /// <summary>
                  /// Lambda callback with all passed global, thread local and component parameters.
                  /// </summary>
                  /// <param name="gs">The generic global state</param>
                  /// <param name="e1id">Entity id of the first entity</param>
                  /// <param name="e1c1">Component of the first entity</param>
                  /// <param name="e2id">Entity id of the second entity</param>
                  /// <param name="e2c1">Component of the second entity</param>
                  /// <param name="e2c2">Component of the second entity</param>
                  /// <param name="e3id">Entity id of the third entity</param>
                  /// <param name="e3c1">Component of the third entity</param>
                  public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, UInt64 e3id, ref E3C1 e3c1);
                }
              }
            }
          }
          
          /// <summary>
          /// A final query and execute chain accessing a readonly component from the result of a join operation.
          /// </summary>
          public partial class E2Components1c<E2C1>
            where E2C1 : IComponent, new()
          {
            /// <summary>
            /// This is the chain link that leads back to the join key and to the first entity's
            /// table and filter.
            /// </summary>
            public Entity1JoinTo0By0<TS1>.E1Components1t<E1C1>.Entity2JoinTo1By1<TS2> parent;
            public Func<TS2, Table<E2C1>> table1;
            public E2Components1c(Entity1JoinTo0By0<TS1>.E1Components1t<E1C1>.Entity2JoinTo1By1<TS2> parent, Func<TS2, Table<E2C1>> table1)
            {
              this.parent = parent;
              this.table1 = table1;
            }
            /// <summary>
            /// Create a prepared query for multi threaded execution with this chain.
            /// </summary>
            /// <param name="queryExecutor">Executor environment for prepared queries</param>
            public Prepared Prepare(QueryExecutor queryExecutor)
            {
              // Each call creates a Prepared with its own iterators and id slots.
              return new Prepared(queryExecutor, this);
            }
            /// <summary>
            /// Join a third entity using one key of the so far accumulated entities.
            /// </summary>
            /// <param name="joinTable">Table accessor on the temporary data structure</param>
            /// <param name="key">Accessor lambda to the key of the entity</param>
            public Entity3JoinTo2By1<TS3> Join<TS3>(Func<TS2, Table<E2C1>> joinTable, Func<E2C1, UInt64> key) where TS3 : new()
            {
              // The joined table and its key accessor are stored and used by later steps of the
              // chain.
              return new Entity3JoinTo2By1<TS3>(this, joinTable, key);
            }
            /// <summary>
            /// A prepared query for multi threaded execution with this chain.
            /// </summary>
            public class Prepared
            {
              
              /// <summary>
              /// Exec overwrites the iterators and id slots below on every call, so calls on the
              /// same Prepared instance must not overlap. Separate instances do not share these
              /// fields.
              /// </summary>
              public QueryExecutor queryExecutor;
              public E2Components1c<E2C1> e2c;
              private IEnumerator<int>[] e1iter;
              private UInt64[][] tables1id;
              private FilteredTimeIndexEnumerator<E1C1> e1c1iter;
              private IEnumerator<int>[] e2iter;
              private UInt64[][] tables2id;
              private IndexEnumerator<E2C1> e2c1iter;
              public Prepared(QueryExecutor queryExecutor, E2Components1c<E2C1> e2c)
              {
                this.queryExecutor = queryExecutor;
                this.e2c = e2c;
                var e1c = e2c.parent.e1c;
                // The arrays have one slot because each entity in this chain reads one component.
                // GatherEntity receives each array together with the matching `tablesNid` array.
                this.e1iter = new IEnumerator<int>[1];
                this.tables1id = new UInt64[1][];
                // The filter of the first entity is fixed at construction. Changing it on the
                // chain later does not affect an existing Prepared.
                this.e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
                this.e1iter[0] = e1c1iter;
                this.e2iter = new IEnumerator<int>[1];
                this.tables2id = new UInt64[1][];
                this.e2c1iter = new IndexEnumerator<E2C1>();
                this.e2iter[0] = e2c1iter;
              }
              /// <summary>
              /// Executes a given lambda with the data from the query.
              /// The lambda parameter list starts with the generic global data, followed by the individual component data and afterwards the bulk component arrays.
              /// </summary>
              /// <typeparam name="GS">Type of some global state object passed to the lambda callback</typeparam>
              /// <param name="gs">Some global state object passed to the lambda callback</param>
              /// <param name="ts1">Temporary state and supplimental data for the first entity</param>
              /// <param name="ts2">Temporary state and supplimental data for the second entity</param>
              /// <param name="time">Current system time</param>
              /// <param name="f">Lambda to run</param>
              public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, int time, Processor<GS> f)
              {
                // Tables come from the per-call temporary state, so the same Prepared can run
                // against different data sets.
                var t1 = e2c.parent.e1c.table1(ts1);
                this.tables1id[0] = t1.ids;
                e1c1iter.Reset(t1, time);
                // An empty filtered first table ends the call before any pooled buffer is rented.
                if (!e1c1iter.MoveNext()) return;
                var t2 = e2c.table1(ts2);
                this.tables2id[0] = t2.ids;
                e2c1iter.Reset(t2);
                // An inner join with an empty second table yields no row, so the call returns
                // here.
                if (!e2c1iter.MoveNext()) return;
                var idx1 = this.queryExecutor.GetIdxBufferList(1);
                var idx2 = this.queryExecutor.GetIdxBufferList(1);
                var idbuf1 = this.queryExecutor.GetIDBuffer();
                var idbuf2 = this.queryExecutor.GetIDBuffer();
                try
                {
                  var count1 = QueryExecutor.GatherEntity(idbuf1, idx1, this.tables1id, e1iter);
                  var count2 = QueryExecutor.GatherEntity(idbuf2, idx2, this.tables2id, e2iter);
                  // If both counts are zero, the join buffers are never rented.
                  if ((count1 + count2) > 0)
                  {
                    var res1 = this.queryExecutor.GetIDBuffer();
                    var resIdx11 = this.queryExecutor.GetIdxBuffer();
                    var resIdx21 = this.queryExecutor.GetIdxBuffer();
                    var joinIdx1 = this.queryExecutor.GetJoinIdxBuffer();
                    var joinIdx2 = this.queryExecutor.GetJoinIdxBuffer();
                    try
                    {
                      // This is the identity map from result row to the gathered row of the first
                      // entity.
                      for (var i = 0; i < count1; ++i) joinIdx1[i, 0] = i;
                      // Join keys are taken from the first entity's component through the parent
                      // chain's key accessor. `joinIdx2` records the source row for each key.
                      this.queryExecutor.FillReferences(res1, count1, joinIdx1, joinIdx2, 0, t1.data, idx1[0], e2c.parent.key, 1);
                      // `resIdx11[i]` indexes the key buffer and `resIdx21[i]` indexes `idbuf2`.
                      // The return value is the number of matched pairs.
                      var count3 = QueryExecutor.Join(res1, count1, idbuf2, count2, resIdx11, resIdx21);
                      for (var i = 0; i < count3; ++i)
                      {
                        var idx = resIdx11[i];
                        // Key-buffer row to gathered row. For example, if pair 0 matched key row 2
                        // and `joinIdx2[2,0]` is 0, the first entity's gathered row is 0.
                        var idx1RD = joinIdx2[idx, 0];
                        var idx2RD = resIdx21[i];
                        // `idx1[0]` and `idx2[0]` translate a gathered row into the row of the
                        // component table that the ref points into.
                        f(gs, idbuf1[idx1RD], ref t1.data[idx1[0][idx1RD]], idbuf2[idx2RD], ref t2.data[idx2[0][idx2RD]]);
                      }
                    }
                    catch (QueryExecutor.HandledException) { throw; }
                    catch (Exception e) { this.queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                    finally
                    {
                      // Buffers are released in reverse order of renting, whether the block exits
                      // normally or through an exception.
                      this.queryExecutor.ReleaseJoinIdxBuffer(joinIdx2);
                      this.queryExecutor.ReleaseJoinIdxBuffer(joinIdx1);
                      this.queryExecutor.ReleaseIdxBuffer(resIdx21);
                      this.queryExecutor.ReleaseIdxBuffer(resIdx11);
                      this.queryExecutor.ReleaseIDBuffer(res1);
                    }
                  }
                }
                catch (QueryExecutor.HandledException) { throw; }
                catch (Exception e) { this.queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                finally
                {
                  // This runs on every path out of the outer try.
                  this.queryExecutor.ReleaseIDBuffer(idbuf2);
                  this.queryExecutor.ReleaseIDBuffer(idbuf1);
                  // The counts match those used in GetIdxBufferList.
                  this.queryExecutor.ReleaseIdxBufferList(idx2, 1);
                  this.queryExecutor.ReleaseIdxBufferList(idx1, 1);
                }
              }
              /// <summary>
              /// Lambda callback with all passed global, thread local and component parameters.
              /// </summary>
              /// <param name="gs">The generic global state</param>
              /// <param name="e1id">Entity id of the first entity</param>
              /// <param name="e1c1">Component of the first entity</param>
              /// <param name="e2id">Entity id of the second entity</param>
              /// <param name="e2c1">Component of the second entity</param>
              public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1);
            }
            /// <summary>
            /// A query and execute chain accessing a second join operation on the entity key of the resulting table.
            /// </summary>
            public partial class Entity3JoinTo2By1<TS3>
              where TS3 : new()
            {
              /// <summary>
              /// The key accessor reads from the component of the entity just joined, not from the
              /// first entity.
              /// </summary>
              public E2Components1c<E2C1> e2c;
              public Func<TS2, Table<E2C1>> joinTable;
              public Func<E2C1, UInt64> key;
              public Entity3JoinTo2By1(E2Components1c<E2C1> e2c, Func<TS2, Table<E2C1>> joinTable, Func<E2C1, UInt64> key)
              {
                this.e2c = e2c;
                this.joinTable = joinTable;
                this.key = key;
              }
              /// <summary>
              /// Access one readonly component from the joined entity.
              /// </summary>
              /// <param name="table1">Table accessor on the temporary data structure</param>
              public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1)
                where E3C1 : IComponent, new()
              {
                // The third entity's table is taken from its own temporary state type, TS3.
                return new E3Components1c<E3C1>(this, table1);
              }
              /// <summary>
              /// A final query and execute chain accessing a readonly component from the result of a second join operation.
              /// </summary>
              public partial class E3Components1c<E3C1>
                where E3C1 : IComponent, new()
              {
                public Entity3JoinTo2By1<TS3> parent;
                public Func<TS3, Table<E3C1>> table1;
                public E3Components1c(Entity3JoinTo2By1<TS3> parent, Func<TS3, Table<E3C1>> table1)
                {
                  this.parent = parent;
                  this.table1 = table1;
                }
                /// <summary>
                /// Create a prepared query for multi threaded execution with this chain.
                /// </summary>
                /// <param name="queryExecutor">Executor environment for prepared queries</param>
                public Prepared Prepare(QueryExecutor queryExecutor)
                {
                  // Each Prepared owns mutable per-call state, so a separate instance is needed
                  // for each concurrent caller.
                  return new Prepared(queryExecutor, this);
                }
                /// <summary>
                /// Join a fourth entity using one key of the so far accumulated entities.
                /// </summary>
                /// <param name="joinTable">Table accessor on the temporary data structure</param>
                /// <param name="key">Accessor lambda to the key of the entity</param>
                public Entity4JoinTo3By1<TS4> Join<TS4>(Func<TS3, Table<E3C1>> joinTable, Func<E3C1, UInt64> key) where TS4 : new()
                {
                  // The fourth entity is keyed by a value read from the third entity's component.
                  return new Entity4JoinTo3By1<TS4>(this, joinTable, key);
                }
                /// <summary>
                /// A prepared query for multi threaded execution with 2 joins.
                /// </summary>
                public class Prepared
                {
                  
                  /// <summary>
                  /// As with the shorter chain, Exec rewrites these fields on every call, so one
                  /// instance must not run in two calls at once.
                  /// </summary>
                  public QueryExecutor queryExecutor;
                  public E3Components1c<E3C1> e3c;
                  private IEnumerator<int>[] e1iter;
                  private UInt64[][] tables1id;
                  private FilteredTimeIndexEnumerator<E1C1> e1c1iter;
                  private IEnumerator<int>[] e2iter;
                  private UInt64[][] tables2id;
                  private IndexEnumerator<E2C1> e2c1iter;
                  private IEnumerator<int>[] e3iter;
                  private UInt64[][] tables3id;
                  private IndexEnumerator<E3C1> e3c1iter;
                  public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c)
                  {
                    this.queryExecutor = queryExecutor;
                    this.e3c = e3c;
                    // The filter is taken from the first entity of the chain, four links up. Only
                    // that entity is filtered by time.
                    var e1c = e3c.parent.e2c.parent.e1c;
                    this.e1iter = new IEnumerator<int>[1];
                    this.tables1id = new UInt64[1][];
                    this.e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
                    this.e1iter[0] = e1c1iter;
                    this.e2iter = new IEnumerator<int>[1];
                    this.tables2id = new UInt64[1][];
                    this.e2c1iter = new IndexEnumerator<E2C1>();
                    this.e2iter[0] = e2c1iter;
                    this.e3iter = new IEnumerator<int>[1];
                    this.tables3id = new UInt64[1][];
                    this.e3c1iter = new IndexEnumerator<E3C1>();
                    this.e3iter[0] = e3c1iter;
                  }
                  /// <summary>
                  /// Executes a given lambda with the data from the query.
                  /// The lambda parameter list starts with the generic global data, followed by the individual component data and afterwards the bulk component arrays.
                  /// </summary>
                  /// <typeparam name="GS">Type of some global state object passed to the lambda callback</typeparam>
                  /// <param name="gs">Some global state object passed to the lambda callback</param>
                  /// <param name="ts1">Temporary state and supplimental data for the first entity</param>
                  /// <param name="ts2">Temporary state and supplimental data for the second entity</param>
                  /// <param name="ts3">Temporary state and supplimental data for the third entity</param>
                  /// <param name="time">Current system time</param>
                  /// <param name="f">Lambda to run</param>
                  public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, int time, Processor<GS> f)
                  {
                    // The chain is walked again on every call, so the table accessors are
                    // evaluated fresh each time.
                    var e2c = this.e3c.parent.e2c;
                    var t1 = e2c.parent.e1c.table1(ts1);
                    this.tables1id[0] = t1.ids;
                    e1c1iter.Reset(t1, time);
                    // Any of these three early returns happens before buffers are rented, so no
                    // release is needed.
                    if (!e1c1iter.MoveNext()) return;
                    var t2 = e2c.table1(ts2);
                    this.tables2id[0] = t2.ids;
                    e2c1iter.Reset(t2);
                    if (!e2c1iter.MoveNext()) return;
                    var t3 = e3c.table1(ts3);
                    this.tables3id[0] = t3.ids;
                    e3c1iter.Reset(t3);
                    // An empty third table means the second inner join yields nothing.
                    if (!e3c1iter.MoveNext()) return;
                    var idx1 = this.queryExecutor.GetIdxBufferList(1);
                    var idx2 = this.queryExecutor.GetIdxBufferList(1);
                    var idx3 = this.queryExecutor.GetIdxBufferList(1);
                    var idbuf1 = this.queryExecutor.GetIDBuffer();
                    var idbuf2 = this.queryExecutor.GetIDBuffer();
                    var idbuf3 = this.queryExecutor.GetIDBuffer();
                    try
                    {
                      var count1 = QueryExecutor.GatherEntity(idbuf1, idx1, this.tables1id, e1iter);
                      var count2 = QueryExecutor.GatherEntity(idbuf2, idx2, this.tables2id, e2iter);
                      var count3 = QueryExecutor.GatherEntity(idbuf3, idx3, this.tables3id, e3iter);
                      // When all three counts are zero, the join buffers are never rented.
                      if ((count1 + count2 + count3) > 0)
                      {
                        var res1 = this.queryExecutor.GetIDBuffer();
                        var resIdx11 = this.queryExecutor.GetIdxBuffer();
                        var resIdx21 = this.queryExecutor.GetIdxBuffer();
                        var joinIdx1 = this.queryExecutor.GetJoinIdxBuffer();
                        var joinIdx2 = this.queryExecutor.GetJoinIdxBuffer();
                        try
                        {
                          // Result row i starts as gathered row i of the first entity.
                          for (var i = 0; i < count1; ++i) joinIdx1[i, 0] = i;
                          this.queryExecutor.FillReferences(res1, count1, joinIdx1, joinIdx2, 0, t1.data, idx1[0], e2c.parent.key, 1);
                          // This is the first join. The pairs are folded into `joinIdx1` before
                          // the buffers are reused.
                          var count4 = QueryExecutor.Join(res1, count1, idbuf2, count2, resIdx11, resIdx21);
                          for (var i = 0; i < count4; ++i)
                          {
                            var idx = resIdx11[i];
                            // Column 0 keeps the first entity's gathered row, translated from the
                            // key row through `joinIdx2`.
                            joinIdx1[i, 0] = joinIdx2[idx, 0];
                            // Column 1 records the matched gathered row of the second entity.
                            joinIdx1[i, 1] = resIdx21[i];
                          }
                          // The second key is read from the second entity's component via
                          // `idx2[0]`, using this chain's key accessor. `joinIdx2` then gets two
                          // columns for the rows already joined.
                          this.queryExecutor.FillReferences(res1, count4, joinIdx1, joinIdx2, 1, t2.data, idx2[0], e3c.parent.key, 2);
                          // This overwrites the pair buffers from the first join. Only `joinIdx2`
                          // still holds the earlier matches.
                          var count5 = QueryExecutor.Join(res1, count4, idbuf3, count3, resIdx11, resIdx21);
                          for (var i = 0; i < count5; ++i)
                          {
                            var idx1RD = resIdx11[i];
                            // Column 0 of `joinIdx2` is the first entity's gathered row and column
                            // 1 is the second entity's gathered row.
                            var idx2RD = joinIdx2[idx1RD, 0];
                            var idx3RD = joinIdx2[idx1RD, 1];
                            var idx3LD = resIdx21[i];
                            // Each call receives one fully joined row. Ids come from the gather
                            // buffers and components are refs into the table storage.
                            f(gs, idbuf1[idx2RD], ref t1.data[idx1[0][idx2RD]], idbuf2[idx3RD], ref t2.data[idx2[0][idx3RD]], idbuf3[idx3LD], ref t3.data[idx3[0][idx3LD]]);
                          }
                        }
                        catch (QueryExecutor.HandledException) { throw; }
                        catch (Exception e) { this.queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                        finally
                        {
                          // The buffers are returned in reverse order of renting.
                          this.queryExecutor.ReleaseJoinIdxBuffer(joinIdx2);
                          this.queryExecutor.ReleaseJoinIdxBuffer(joinIdx1);
                          this.queryExecutor.ReleaseIdxBuffer(resIdx21);
                          this.queryExecutor.ReleaseIdxBuffer(resIdx11);
                          this.queryExecutor.ReleaseIDBuffer(res1);
                        }
                      }
                    }
                    catch (QueryExecutor.HandledException) { throw; }
                    catch (Exception e) { this.queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                    finally
                    {
                      // This runs on every exit from the outer try.
                      this.queryExecutor.ReleaseIDBuffer(idbuf3);
                      this.queryExecutor.ReleaseIDBuffer(idbuf2);
                      this.queryExecutor.ReleaseIDBuffer(idbuf1);
                      // Every list here was rented with a count of 1, so it is released with 1.
                      this.queryExecutor.ReleaseIdxBufferList(idx3, 1);
                      this.queryExecutor.ReleaseIdxBufferList(idx2, 1);
                      this.queryExecutor.ReleaseIdxBufferList(idx1, 1);
                    }
                  }
                  /// <summary>
                  /// Lambda callback with all passed global, thread local and component parameters.
                  /// </summary>
                  /// <param name="gs">The generic global state</param>
                  /// <param name="e1id">Entity id of the first entity</param>
                  /// <param name="e1c1">Component of the first entity</param>
                  /// <param name="e2id">Entity id of the second entity</param>
                  /// <param name="e2c1">Component of the second entity</param>
                  /// <param name="e3id">Entity id of the third entity</param>
                  /// <param name="e3c1">Component of the third entity</param>
                  public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1, UInt64 e3id, ref E3C1 e3c1);
                }
                /// <summary>
                /// A query and execute chain accessing a third join operation on the entity key of the resulting table.
                /// </summary>
                public partial class Entity4JoinTo3By1<TS4>
                  where TS4 : new()
                {
                  /// <summary>
                  /// The key accessor reads the third entity's component to locate the fourth
                  /// entity.
                  /// </summary>
                  public E3Components1c<E3C1> e3c;
                  public Func<TS3, Table<E3C1>> joinTable;
                  public Func<E3C1, UInt64> key;
                  public Entity4JoinTo3By1(E3Components1c<E3C1> e3c, Func<TS3, Table<E3C1>> joinTable, Func<E3C1, UInt64> key)
                  {
                    this.e3c = e3c;
                    this.joinTable = joinTable;
                    this.key = key;
                  }
                  /// <summary>
                  /// Access one readonly component from the joined entity.
                  /// </summary>
                  /// <param name="table1">Table accessor on the temporary data structure</param>
                  public E4Components1c<E4C1> Components<E4C1>(Func<TS4, Table<E4C1>> table1)
                    where E4C1 : IComponent, new()
                  {
                    // The fourth entity's table is taken from TS4 state.
                    return new E4Components1c<E4C1>(this, table1);
                  }
                  /// <summary>
                  /// A final query and execute chain accessing a readonly component from the result of a third join operation.
                  /// </summary>
                  public partial class E4Components1c<E4C1>
                    where E4C1 : IComponent, new()
                  {
                    public Entity4JoinTo3By1<TS4> parent;
                    public Func<TS4, Table<E4C1>> table1;
                    public E4Components1c(Entity4JoinTo3By1<TS4> parent, Func<TS4, Table<E4C1>> table1)
                    {
                      this.parent = parent;
                      this.table1 = table1;
                    }
                    /// <summary>
                    /// Create a prepared query for multi threaded execution with this chain.
                    /// </summary>
                    /// <param name="queryExecutor">Executor environment for prepared queries</param>
                    public Prepared Prepare(QueryExecutor queryExecutor)
                    {
                      // Each call creates a Prepared with its own iterator and id state.
                      return new Prepared(queryExecutor, this);
                    }
                    /// <summary>
                    /// A prepared query for multi threaded execution with 3 joins.
                    /// </summary>
                    public partial class Prepared
                    {
                      
                      /// <summary>
                      /// Per-call state is rewritten by Exec, so calls on one instance must not
                      /// overlap.
                      /// </summary>
                      public QueryExecutor queryExecutor;
                      public E4Components1c<E4C1> e4c;
                      private IEnumerator<int>[] e1iter;
                      private UInt64[][] tables1id;
                      private FilteredTimeIndexEnumerator<E1C1> e1c1iter;
                      private IEnumerator<int>[] e2iter;
                      private UInt64[][] tables2id;
                      private IndexEnumerator<E2C1> e2c1iter;
                      private IEnumerator<int>[] e3iter;
                      private UInt64[][] tables3id;
                      private IndexEnumerator<E3C1> e3c1iter;
                      private IEnumerator<int>[] e4iter;
                      private UInt64[][] tables4id;
                      private IndexEnumerator<E4C1> e4c1iter;
                      public Prepared(QueryExecutor queryExecutor, E4Components1c<E4C1> e4c)
                      {
                        this.queryExecutor = queryExecutor;
                        this.e4c = e4c;
                        // The time filter comes from the first entity, five links up the chain.
                        // The other three entities are iterated without a filter.
                        var e1c = e4c.parent.e3c.parent.e2c.parent.e1c;
                        // Every entity in this chain reads one component, so each iterator array
                        // and id array has a single slot.
                        this.e1iter = new IEnumerator<int>[1];
                        this.tables1id = new UInt64[1][];
                        this.e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
                        this.e1iter[0] = e1c1iter;
                        this.e2iter = new IEnumerator<int>[1];
                        this.tables2id = new UInt64[1][];
                        this.e2c1iter = new IndexEnumerator<E2C1>();
                        this.e2iter[0] = e2c1iter;
                        this.e3iter = new IEnumerator<int>[1];
                        this.tables3id = new UInt64[1][];
                        this.e3c1iter = new IndexEnumerator<E3C1>();
                        this.e3iter[0] = e3c1iter;
                        this.e4iter = new IEnumerator<int>[1];
                        this.tables4id = new UInt64[1][];
                        this.e4c1iter = new IndexEnumerator<E4C1>();
                        this.e4iter[0] = e4c1iter;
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
