/*
 * Runs three-way joins over entity component tables and hands each matching triple of entities to
 * a callback, by reference. Nested builder classes fix entity 1's two components and entity 2
 * joined to entity 1 through a key read from entity 1's second component. Entity 3 joins to entity
 * 2 either by equal entity ID or through a key read from entity 2's component, and carries one or
 * two components. Prepare binds a builder to a QueryExecutor and creates enumerators that are
 * reused across calls. Each Exec fetches the tables from three storage arguments, gathers each
 * entity side, runs two joins in sequence and returns every rented buffer to the executor.
 */
using System;
using System.Collections.Generic;

namespace ES
{
public partial class Query
{
   public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
   {
      public partial class E1Components2cc<E1C1,E1C2> where E1C1 : IComponent, new() where E1C2 : IComponent, new()
      {
         public partial class Entity2JoinTo1By2<TS2> where TS2 : new()
         {
            public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
            {
               public partial class Entity3JoinTo2ByID<TS3> where TS3 : new()
               {
                  public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                  {
                     public partial class Prepared
                     {
                        /// <summary>
                        /// The callback receives gs unchanged and the entity IDs. Each ref
                        /// parameter points straight into a table's data array, so writes made
                        /// inside the callback change the stored components.
                        /// </summary>
                        public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);

                        public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                        {
                            // Walks up the builder chain from the entity-3 holder to the entity-2
                            // and entity-1 holders, whose table getters and join key Exec needs.
                            var e2c = e3c.parent.e2c;
                            var e1c = e2c.parent.e1c;

                            // Tables are fetched from the storage argument on every call. Each ids
                            // array goes into the slot with the same index as its iterator in
                            // e1iter, the pairing that GatherEntity receives, so slot order must
                            // follow iterator order.
                            var table1 = e1c.table1(ts1);
                            tables1id[0] = table1.ids;
                            e1c1iter.Reset(table1);
                            // An iterator that yields nothing on its first MoveNext ends Exec
                            // before any buffer is rented. In that case the callback is never
                            // called and there is nothing to release.
                            if (!e1c1iter.MoveNext()) return;
                            var table2 = e1c.table2(ts1);
                            tables1id[1] = table2.ids;
                            e1c2iter.Reset(table2);
                            if (!e1c2iter.MoveNext()) return;

                            var table3 = e2c.table1(ts2);
                            tables2id[0] = table3.ids;
                            e2c1iter.Reset(table3);
                            if (!e2c1iter.MoveNext()) return;

                            var table4 = e3c.table1(ts3);
                            tables3id[0] = table4.ids;
                            e3c1iter.Reset(table4);
                            if (!e3c1iter.MoveNext()) return;

                            // The counts 2, 1 and 1 are the number of component tables on each
                            // entity and must equal the counts given to ReleaseIdxBufferList in
                            // the finally block. Each list holds one index buffer per component,
                            // read later as idxBufferList1[1][i1] to find entity i1's row in
                            // table2.
                            var idxBufferList1 = queryExecutor.GetIdxBufferList(2);
                            var idxBufferList2 = queryExecutor.GetIdxBufferList(1);
                            var idxBufferList3 = queryExecutor.GetIdxBufferList(1);
                            var ids1 = queryExecutor.GetIDBuffer();
                            var ids2 = queryExecutor.GetIDBuffer();
                            var ids3 = queryExecutor.GetIDBuffer();
                            // Both this try and the inner one wrap any foreign exception,
                            // including one thrown by the callback, after passing it to
                            // HandleException. A HandledException is rethrown untouched, so a
                            // failure inside the inner block reaches HandleException once and not
                            // twice.
                            try
                            {
                               // Every gathered entity is described by one position k. The
                               // callback reads ids1[k] as its ID and idxBufferList1[0][k] and
                               // idxBufferList1[1][k] as its rows in table1 and table2. The
                               // returned count bounds the valid positions.
                               var c1 = QueryExecutor.GatherEntity(ids1, idxBufferList1, tables1id, e1iter);
                               var c2 = QueryExecutor.GatherEntity(ids2, idxBufferList2, tables2id, e2iter);
                               var c3 = QueryExecutor.GatherEntity(ids3, idxBufferList3, tables3id, e3iter);
                               if (c1 + c2 + c3 > 0)
                               {
                                  // ids1links holds one join key per left-side row. Join writes
                                  // its matched positions into links1List and links2List.
                                  // pairs1List and pairs2List are two-column index tables, with
                                  // entity-1 positions in column 0 and entity-2 positions in
                                  // column 1.
                                  var ids1links = queryExecutor.GetIDBuffer();
                                  var links1List = queryExecutor.GetIdxBuffer();
                                  var links2List = queryExecutor.GetIdxBuffer();
                                  var pairs1List = queryExecutor.GetJoinIdxBuffer();
                                  var pairs2List = queryExecutor.GetJoinIdxBuffer();
                                  try
                                  {
                                     // Seeds column 0 with 0 through c1-1, so left row i starts as
                                     // gathered entity-1 position i. For example, c1 = 3 gives the
                                     // rows 0, 1 and 2.
                                     for (int i = 0; i < c1; i++) pairs1List[i, 0] = i;
                                     // The call gets column 0 of pairs1List, table2's data with
                                     // its row list idxBufferList1[1], and the key function of the
                                     // entity-2 join level, so each link key is taken from an
                                     // entity's E1C2 value. The loop after Join reads pairs2List
                                     // at row r as the entity-1 position for ids1links row r,
                                     // which relies on pairs2List being left aligned with
                                     // ids1links.
                                     queryExecutor.FillReferences(ids1links, c1, pairs1List, pairs2List, 0, table2.data, idxBufferList1[1], e2c.parent.key, 1);
                                     // Matches the first c1 keys in ids1links against the first c2
                                     // entity-2 IDs in ids2. Each match i records links1List[i] as
                                     // a row of ids1links and links2List[i] as a position in ids2.
                                     // n1 is the number of matches.
                                     int n1 = QueryExecutor.Join(ids1links, c1, ids2, c2, links1List, links2List);

                                     // Rebuilds pairs1List so that each match becomes a row
                                     // holding an entity-1 position and an entity-2 position.
                                     // Example: links1List = [0, 2] and links2List = [1, 0] give
                                     // the rows (pairs2List[0,0], 1) and (pairs2List[2,0], 0).
                                     for (int i = 0; i < n1; i++)
                                     {
                                        int r = links1List[i];
                                        pairs1List[i, 0] = pairs2List[r, 0];
                                        pairs1List[i, 1] = links2List[i];
                                     }
                                     // The second-level keys come from table3.ids, entity 2's own
                                     // IDs, reached through column 1 and idxBufferList2[0], and
                                     // not from a component value. An entity 3 therefore joins
                                     // when its ID equals its entity 2's ID. Rows now carry two
                                     // columns, where the first pass carried one.
                                     queryExecutor.FillIDReferences(ids1links, n1, pairs1List, pairs2List, 1, table3.ids, idxBufferList2[0], 2);

                                     // Reuses links1List and links2List. This overwrites the first
                                     // join's results, which is safe only because the loop above
                                     // has already copied them into pairs1List.
                                     int n2 = QueryExecutor.Join(ids1links, n1, ids3, c3, links1List, links2List);
                                     for (int i = 0; i < n2; i++)
                                     {
                                        // r is a row of ids1links as refilled by FillIDReferences.
                                        // pairs2List row r carries both earlier positions, and i3
                                        // is a position among the gathered entity-3s.
                                        int r = links1List[i];
                                        int i1 = pairs2List[r, 0];
                                        int i2 = pairs2List[r, 1];
                                        int i3 = links2List[i];
                                        // Each gathered position becomes a table row through its
                                        // entity's index buffer for that component. For example,
                                        // i1 = 2 with idxBufferList1[1][2] = 7 passes
                                        // table2.data[7] by reference.
                                        f(gs, ids1[i1], ref table1.data[idxBufferList1[0][i1]], ref table2.data[idxBufferList1[1][i1]], ids2[i2], ref table3.data[idxBufferList2[0][i2]], ids3[i3], ref table4.data[idxBufferList3[0][i3]]);
                                     }
                                  }
                                  catch (QueryExecutor.HandledException) { throw; }
                                  catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                  finally
                                  {
                                     // Buffers are returned in the reverse order of renting, on
                                     // both the normal path and the exception path.
                                     queryExecutor.ReleaseJoinIdxBuffer(pairs2List);
                                     queryExecutor.ReleaseJoinIdxBuffer(pairs1List);
                                     queryExecutor.ReleaseIdxBuffer(links2List);
                                     queryExecutor.ReleaseIdxBuffer(links1List);
                                     queryExecutor.ReleaseIDBuffer(ids1links);
                                  }
                               }
                            }
                            catch (QueryExecutor.HandledException) { throw; }
                            catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                            finally
                            {
                               // The counts repeat the ones passed to GetIdxBufferList (2, 1, 1),
                               // so each list goes back with as many buffers as it was rented
                               // with.
                               queryExecutor.ReleaseIDBuffer(ids3);
                               queryExecutor.ReleaseIDBuffer(ids2);
                               queryExecutor.ReleaseIDBuffer(ids1);
                               queryExecutor.ReleaseIdxBufferList(idxBufferList3, 1);
                               queryExecutor.ReleaseIdxBufferList(idxBufferList2, 1);
                               queryExecutor.ReleaseIdxBufferList(idxBufferList1, 2);
                            }
                        }
                     }
                  }

                  /// <summary>
                  /// Builder level for an entity 3 with two components, joined to entity 2 by ID.
                  /// Prepare turns it into a reusable executable query bound to one QueryExecutor.
                  /// </summary>
                  public class E3Components2cc<E3C1, E3C2> where E3C1 : IComponent, new() where E3C2 : IComponent, new()
                  {
                     /// <summary>
                     /// Exec reaches entity 2, and through it entity 1, via this link. table1 and
                     /// table2 are called once per Exec with the TS3 storage argument.
                     /// </summary>
                     public Entity3JoinTo2ByID<TS3> parent;
                     public Func<TS3, Table<E3C1>> table1;
                     public Func<TS3, Table<E3C2>> table2;

                     public E3Components2cc(Entity3JoinTo2ByID<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2)
                     {
                        this.parent = parent;
                        this.table1 = table1;
                        this.table2 = table2;
                     }

                     public Prepared Prepare(QueryExecutor queryExecutor)
                     {
                        return new Prepared(queryExecutor, this);
                     }

                     /// <summary>
                     /// Allocates the iterators and ID-slot arrays once, in its constructor. Exec
                     /// then refills them on every call, so one Prepared must not run two Execs at
                     /// the same time, including a nested call made from inside the callback.
                     /// </summary>
                     public class Prepared
                     {
                        public QueryExecutor queryExecutor;
                        public E3Components2cc<E3C1, E3C2> e3c;

                        /// <summary>
                        /// Each iterator array holds the same objects as the typed fields, viewed
                        /// as IEnumerator&lt;int&gt; so that GatherEntity can step through any
                        /// component type. The tablesNid arrays run in parallel to them, one ids
                        /// array per component.
                        /// </summary>
                        IEnumerator<int>[] e1iter;
                        ulong[][] tables1id;
                        IndexEnumerator<E1C1> e1c1iter;
                        IndexEnumerator<E1C2> e1c2iter;

                        IEnumerator<int>[] e2iter;
                        ulong[][] tables2id;
                        IndexEnumerator<E2C1> e2c1iter;

                        IEnumerator<int>[] e3iter;
                        ulong[][] tables3id;
                        IndexEnumerator<E3C1> e3c1iter;
                        IndexEnumerator<E3C2> e3c2iter;

                        /// <summary>
                        /// Sizes each array to its entity's component count (2, 1 and 2). These
                        /// sizes have to agree with the index buffer counts that Exec rents.
                        /// </summary>
                        public Prepared(QueryExecutor queryExecutor, E3Components2cc<E3C1, E3C2> e3c)
                        {
                           this.queryExecutor = queryExecutor;
                           this.e3c = e3c;

                           var c = e3c.parent.e2c.parent.e1c;

                           e1iter = new IEnumerator<int>[2];
                           tables1id = new ulong[2][];
                           e1c1iter = new IndexEnumerator<E1C1>();
                           e1iter[0] = e1c1iter;
                           e1c2iter = new IndexEnumerator<E1C2>();
                           e1iter[1] = e1c2iter;

                           e2iter = new IEnumerator<int>[1];
                           tables2id = new ulong[1][];
                           e2c1iter = new IndexEnumerator<E2C1>();
                           e2iter[0] = e2c1iter;

                           e3iter = new IEnumerator<int>[2];
                           tables3id = new ulong[2][];
                           e3c1iter = new IndexEnumerator<E3C1>();
                           e3iter[0] = e3c1iter;
                           e3c2iter = new IndexEnumerator<E3C2>();
                           e3iter[1] = e3c2iter;
                        }

                        /// <summary>
                        /// Same shape as the one-component callback, plus a ref into entity 3's
                        /// second component table.
                        /// </summary>
                        public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);

                        /// <summary>
                        /// Follows the same steps as the one-component by-ID Exec. The only
                        /// differences are a second entity-3 table and an entity-3 index buffer
                        /// list of two.
                        /// </summary>
                        public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                        {
                           var e2c = e3c.parent.e2c;
                           var e1c = e2c.parent.e1c;

                           var table1 = e1c.table1(ts1);
                           tables1id[0] = table1.ids;
                           e1c1iter.Reset(table1);
                           if (!e1c1iter.MoveNext()) return;
                           var table2 = e1c.table2(ts1);
                           tables1id[1] = table2.ids;
                           e1c2iter.Reset(table2);
                           if (!e1c2iter.MoveNext()) return;

                           var table3 = e2c.table1(ts2);
                           tables2id[0] = table3.ids;
                           e2c1iter.Reset(table3);
                           if (!e2c1iter.MoveNext()) return;

                           var table4 = e3c.table1(ts3);
                           tables3id[0] = table4.ids;
                           e3c1iter.Reset(table4);
                           if (!e3c1iter.MoveNext()) return;
                           // An empty second entity-3 table also ends Exec early. Its ids array
                           // fills slot 1 so that it pairs with e3c2iter in e3iter.
                           var table5 = e3c.table2(ts3);
                           tables3id[1] = table5.ids;
                           e3c2iter.Reset(table5);
                           if (!e3c2iter.MoveNext()) return;

                           var idxBufferList1 = queryExecutor.GetIdxBufferList(2);
                           var idxBufferList2 = queryExecutor.GetIdxBufferList(1);
                           // Two index buffers for entity 3, one per component, returned with the
                           // count 2 at the end of Exec.
                           var idxBufferList3 = queryExecutor.GetIdxBufferList(2);
                           var ids1 = queryExecutor.GetIDBuffer();
                           var ids2 = queryExecutor.GetIDBuffer();
                           var ids3 = queryExecutor.GetIDBuffer();
                           try
                           {
                              var c1 = QueryExecutor.GatherEntity(ids1, idxBufferList1, tables1id, e1iter);
                              var c2 = QueryExecutor.GatherEntity(ids2, idxBufferList2, tables2id, e2iter);
                              var c3 = QueryExecutor.GatherEntity(ids3, idxBufferList3, tables3id, e3iter);
                              if (c1 + c2 + c3 > 0)
                              {
                                 var ids1links = queryExecutor.GetIDBuffer();
                                 var links1List = queryExecutor.GetIdxBuffer();
                                 var links2List = queryExecutor.GetIdxBuffer();
                                 var pairs1List = queryExecutor.GetJoinIdxBuffer();
                                 var pairs2List = queryExecutor.GetJoinIdxBuffer();
                                 try
                                 {
                                    for (int i = 0; i < c1; i++) pairs1List[i, 0] = i;
                                    // Keys come from entity 1's E1C2 value through the entity-2
                                    // level's key function. pairs2List is left aligned with
                                    // ids1links for the loop below.
                                    queryExecutor.FillReferences(ids1links, c1, pairs1List, pairs2List, 0, table2.data, idxBufferList1[1], e2c.parent.key, 1);
                                    int n1 = QueryExecutor.Join(ids1links, c1, ids2, c2, links1List, links2List);

                                    for (int i = 0; i < n1; i++)
                                    {
                                       int r = links1List[i];
                                       pairs1List[i, 0] = pairs2List[r, 0];
                                       pairs1List[i, 1] = links2List[i];
                                    }
                                    // Entity 3 joins by ID: keys are entity 2's IDs taken from
                                    // table3.ids, so an entity 3 matches when its ID equals its
                                    // entity 2's ID.
                                    queryExecutor.FillIDReferences(ids1links, n1, pairs1List, pairs2List, 1, table3.ids, idxBufferList2[0], 2);

                                    int n2 = QueryExecutor.Join(ids1links, n1, ids3, c3, links1List, links2List);
                                    for (int i = 0; i < n2; i++)
                                    {
                                       int r = links1List[i];
                                       int i1 = pairs2List[r, 0];
                                       int i2 = pairs2List[r, 1];
                                       int i3 = links2List[i];
                                       // idxBufferList3[1][i3] is entity i3's row in table5, in
                                       // the same way that idxBufferList3[0][i3] is its row in
                                       // table4.
                                       f(gs, ids1[i1], ref table1.data[idxBufferList1[0][i1]], ref table2.data[idxBufferList1[1][i1]], ids2[i2], ref table3.data[idxBufferList2[0][i2]], ids3[i3], ref table4.data[idxBufferList3[0][i3]], ref table5.data[idxBufferList3[1][i3]]);
                                    }
                                 }
                                 catch (QueryExecutor.HandledException) { throw; }
                                 catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                 finally
                                 {
                                    queryExecutor.ReleaseJoinIdxBuffer(pairs2List);
                                    queryExecutor.ReleaseJoinIdxBuffer(pairs1List);
                                    queryExecutor.ReleaseIdxBuffer(links2List);
                                    queryExecutor.ReleaseIdxBuffer(links1List);
                                    queryExecutor.ReleaseIDBuffer(ids1links);
                                 }
                              }
                           }
                           catch (QueryExecutor.HandledException) { throw; }
                           catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                           finally
                           {
                              queryExecutor.ReleaseIDBuffer(ids3);
                              queryExecutor.ReleaseIDBuffer(ids2);
                              queryExecutor.ReleaseIDBuffer(ids1);
                              // Must stay at 2 to match the two entity-3 buffers rented at the
                              // start.
                              queryExecutor.ReleaseIdxBufferList(idxBufferList3, 2);
                              queryExecutor.ReleaseIdxBufferList(idxBufferList2, 1);
                              queryExecutor.ReleaseIdxBufferList(idxBufferList1, 2);
                           }
                        }
                     }
                  }
               }

               public partial class Entity3JoinTo2By1<TS3> where TS3 : new()
               {
                  /// <summary>
                  /// Join level for an entity 3 that links to entity 2 through a value read from
                  /// entity 2's E2C1 component. e2c leads back up the builder chain.
                  /// </summary>
                  public E2Components1c<E2C1> e2c;
                  public Func<TS2, Table<E2C1>> joinTable;
                  /// <summary>
                  /// Exec in the nested Prepared applies this to entity 2's E2C1 value. The
                  /// resulting ulong is compared with entity-3 IDs, so an entity 3 joins when its
                  /// ID equals that key.
                  /// </summary>
                  public Func<E2C1, ulong> key;

                  public Entity3JoinTo2By1(E2Components1c<E2C1> e2c, Func<TS2, Table<E2C1>> joinTable, Func<E2C1, ulong> key)
                  {
                     this.e2c = e2c;
                     this.joinTable = joinTable;
                     this.key = key;
                  }

                  /// <summary>
                  /// Chooses the one-component entity-3 holder. The holder keeps this object as its
                  /// parent so that Exec can reach key and e2c.
                  /// </summary>
                  public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new()
                  {
                     return new E3Components1c<E3C1>(this, table1);
                  }

                  /// <summary>
                  /// Two-component variant, with the same parent link.
                  /// </summary>
                  public E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) where E3C1 : IComponent, new() where E3C2 : IComponent, new()
                  {
                     return new E3Components2cc<E3C1, E3C2>(this, table1, table2);
                  }

                  public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                  {
                     /// <summary>
                     /// parent supplies the join key during Exec. table1 resolves entity 3's table
                     /// from the TS3 storage argument.
                     /// </summary>
                     public Entity3JoinTo2By1<TS3> parent;
                     public Func<TS3, Table<E3C1>> table1;

                     public E3Components1c(Entity3JoinTo2By1<TS3> parent, Func<TS3, Table<E3C1>> table1)
                     {
                        this.parent = parent;
                        this.table1 = table1;
                     }

                     public Prepared Prepare(QueryExecutor queryExecutor)
                     {
                        return new Prepared(queryExecutor, this);
                     }

                     public partial class Prepared
                     {
                        /// <summary>
                        /// Per-query state shared by every Exec on this instance: the executor that
                        /// lends buffers, and the holder whose chain supplies the tables.
                        /// </summary>
                        public QueryExecutor queryExecutor;
                        public E3Components1c<E3C1> e3c;

                        IEnumerator<int>[] e1iter;
                        ulong[][] tables1id;
                        IndexEnumerator<E1C1> e1c1iter;
                        IndexEnumerator<E1C2> e1c2iter;

                        IEnumerator<int>[] e2iter;
                        ulong[][] tables2id;
                        IndexEnumerator<E2C1> e2c1iter;

                        IEnumerator<int>[] e3iter;
                        ulong[][] tables3id;
                        IndexEnumerator<E3C1> e3c1iter;

                        /// <summary>
                        /// Sizes the arrays to 2, 1 and 1 components. Each typed iterator is also
                        /// stored in its entity's IEnumerator&lt;int&gt; array.
                        /// </summary>
                        public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c)
                        {
                           this.queryExecutor = queryExecutor;
                           this.e3c = e3c;

                           var c = e3c.parent.e2c.parent.e1c;

                           e1iter = new IEnumerator<int>[2];
                           tables1id = new ulong[2][];
                           e1c1iter = new IndexEnumerator<E1C1>();
                           e1iter[0] = e1c1iter;
                           e1c2iter = new IndexEnumerator<E1C2>();
                           e1iter[1] = e1c2iter;

                           e2iter = new IEnumerator<int>[1];
                           tables2id = new ulong[1][];
                           e2c1iter = new IndexEnumerator<E2C1>();
                           e2iter[0] = e2c1iter;

                           e3iter = new IEnumerator<int>[1];
                           tables3id = new ulong[1][];
                           e3c1iter = new IndexEnumerator<E3C1>();
                           e3iter[0] = e3c1iter;
                        }
                     }
                  }

                  /// <summary>
                  /// Two-component entity-3 holder for the key-based join to entity 2.
                  /// </summary>
                  public class E3Components2cc<E3C1, E3C2> where E3C1 : IComponent, new() where E3C2 : IComponent, new()
                  {
                     public Entity3JoinTo2By1<TS3> parent;
                     public Func<TS3, Table<E3C1>> table1;
                     public Func<TS3, Table<E3C2>> table2;

                     public E3Components2cc(Entity3JoinTo2By1<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2)
                     {
                        this.parent = parent;
                        this.table1 = table1;
                        this.table2 = table2;
                     }

                     public Prepared Prepare(QueryExecutor queryExecutor)
                     {
                        return new Prepared(queryExecutor, this);
                     }

                     /// <summary>
                     /// Reuses its iterators and ID-slot arrays across Exec calls, so only one Exec
                     /// can run on an instance at a time.
                     /// </summary>
                     public class Prepared
                     {
                        public QueryExecutor queryExecutor;
                        public E3Components2cc<E3C1, E3C2> e3c;

                        IEnumerator<int>[] e1iter;
                        ulong[][] tables1id;
                        IndexEnumerator<E1C1> e1c1iter;
                        IndexEnumerator<E1C2> e1c2iter;

                        IEnumerator<int>[] e2iter;
                        ulong[][] tables2id;
                        IndexEnumerator<E2C1> e2c1iter;

                        IEnumerator<int>[] e3iter;
                        ulong[][] tables3id;
                        IndexEnumerator<E3C1> e3c1iter;
                        IndexEnumerator<E3C2> e3c2iter;

                        /// <summary>
                        /// Arrays are sized 2, 1 and 2, matching the index buffer lists that Exec
                        /// rents.
                        /// </summary>
                        public Prepared(QueryExecutor queryExecutor, E3Components2cc<E3C1, E3C2> e3c)
                        {
                           this.queryExecutor = queryExecutor;
                           this.e3c = e3c;

                           var c = e3c.parent.e2c.parent.e1c;

                           e1iter = new IEnumerator<int>[2];
                           tables1id = new ulong[2][];
                           e1c1iter = new IndexEnumerator<E1C1>();
                           e1iter[0] = e1c1iter;
                           e1c2iter = new IndexEnumerator<E1C2>();
                           e1iter[1] = e1c2iter;

                           e2iter = new IEnumerator<int>[1];
                           tables2id = new ulong[1][];
                           e2c1iter = new IndexEnumerator<E2C1>();
                           e2iter[0] = e2c1iter;

                           e3iter = new IEnumerator<int>[2];
                           tables3id = new ulong[2][];
                           e3c1iter = new IndexEnumerator<E3C1>();
                           e3iter[0] = e3c1iter;
                           e3c2iter = new IndexEnumerator<E3C2>();
                           e3iter[1] = e3c2iter;
                        }

                        public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);

                        /// <summary>
                        /// Follows the same steps as the by-ID Exec except at the second join,
                        /// where the entity-3 link comes from a component key instead of entity 2's
                        /// ID.
                        /// </summary>
                        public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                        {
                           var e2c = e3c.parent.e2c;
                           var e1c = e2c.parent.e1c;

                           var table1 = e1c.table1(ts1);
                           tables1id[0] = table1.ids;
                           e1c1iter.Reset(table1);
                           if (!e1c1iter.MoveNext()) return;
                           var table2 = e1c.table2(ts1);
                           tables1id[1] = table2.ids;
                           e1c2iter.Reset(table2);
                           if (!e1c2iter.MoveNext()) return;

                           var table3 = e2c.table1(ts2);
                           tables2id[0] = table3.ids;
                           e2c1iter.Reset(table3);
                           if (!e2c1iter.MoveNext()) return;

                           // Both entity-3 tables must yield an element. Otherwise Exec returns
                           // before renting any buffer, without calling the callback.
                           var table4 = e3c.table1(ts3);
                           tables3id[0] = table4.ids;
                           e3c1iter.Reset(table4);
                           if (!e3c1iter.MoveNext()) return;
                           var table5 = e3c.table2(ts3);
                           tables3id[1] = table5.ids;
                           e3c2iter.Reset(table5);
                           if (!e3c2iter.MoveNext()) return;

                           var idxBufferList1 = queryExecutor.GetIdxBufferList(2);
                           var idxBufferList2 = queryExecutor.GetIdxBufferList(1);
                           var idxBufferList3 = queryExecutor.GetIdxBufferList(2);
                           var ids1 = queryExecutor.GetIDBuffer();
                           var ids2 = queryExecutor.GetIDBuffer();
                           var ids3 = queryExecutor.GetIDBuffer();
                           try
                           {
                              var c1 = QueryExecutor.GatherEntity(ids1, idxBufferList1, tables1id, e1iter);
                              var c2 = QueryExecutor.GatherEntity(ids2, idxBufferList2, tables2id, e2iter);
                              var c3 = QueryExecutor.GatherEntity(ids3, idxBufferList3, tables3id, e3iter);
                              if (c1 + c2 + c3 > 0)
                              {
                                 var ids1links = queryExecutor.GetIDBuffer();
                                 var links1List = queryExecutor.GetIdxBuffer();
                                 var links2List = queryExecutor.GetIdxBuffer();
                                 var pairs1List = queryExecutor.GetJoinIdxBuffer();
                                 var pairs2List = queryExecutor.GetJoinIdxBuffer();
                                 try
                                 {
                                    for (int i = 0; i < c1; i++) pairs1List[i, 0] = i;
                                    // First-level keys come from entity 1's E1C2 values through
                                    // the entity-2 level's key function.
                                    queryExecutor.FillReferences(ids1links, c1, pairs1List, pairs2List, 0, table2.data, idxBufferList1[1], e2c.parent.key, 1);
                                    int n1 = QueryExecutor.Join(ids1links, c1, ids2, c2, links1List, links2List);

                                    for (int i = 0; i < n1; i++)
                                    {
                                       int r = links1List[i];
                                       pairs1List[i, 0] = pairs2List[r, 0];
                                       pairs1List[i, 1] = links2List[i];
                                    }
                                    // table3.data and e3c.parent.key are passed, so each
                                    // second-level key is read from entity 2's E2C1 value. An
                                    // entity 3 matches when its ID equals that key.
                                    queryExecutor.FillReferences(ids1links, n1, pairs1List, pairs2List, 1, table3.data, idxBufferList2[0], e3c.parent.key, 2);

                                    // Reuses links1List and links2List. The first join's results
                                    // already live in pairs1List.
                                    int n2 = QueryExecutor.Join(ids1links, n1, ids3, c3, links1List, links2List);
                                    for (int i = 0; i < n2; i++)
                                    {
                                       int r = links1List[i];
                                       int i1 = pairs2List[r, 0];
                                       int i2 = pairs2List[r, 1];
                                       int i3 = links2List[i];
                                       // Positions i1, i2 and i3 map to rows in their tables
                                       // through each entity's index buffer for that component.
                                       // Every ref argument points into a table's data array.
                                       f(gs, ids1[i1], ref table1.data[idxBufferList1[0][i1]], ref table2.data[idxBufferList1[1][i1]], ids2[i2], ref table3.data[idxBufferList2[0][i2]], ids3[i3], ref table4.data[idxBufferList3[0][i3]], ref table5.data[idxBufferList3[1][i3]]);
                                    }
                                 }
                                 catch (QueryExecutor.HandledException) { throw; }
                                 catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                                 finally
                                 {
                                    // Releases the join buffers in the reverse order of renting,
                                    // whether or not an exception occurred.
                                    queryExecutor.ReleaseJoinIdxBuffer(pairs2List);
                                    queryExecutor.ReleaseJoinIdxBuffer(pairs1List);
                                    queryExecutor.ReleaseIdxBuffer(links2List);
                                    queryExecutor.ReleaseIdxBuffer(links1List);
                                    queryExecutor.ReleaseIDBuffer(ids1links);
                                 }
                              }
                           }
                           catch (QueryExecutor.HandledException) { throw; }
                           catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
                           finally
                           {
                              // The list counts must repeat the rented ones: 2 for entity 3, 1 for
                              // entity 2 and 2 for entity 1.
                              queryExecutor.ReleaseIDBuffer(ids3);
                              queryExecutor.ReleaseIDBuffer(ids2);
                              queryExecutor.ReleaseIDBuffer(ids1);
                              queryExecutor.ReleaseIdxBufferList(idxBufferList3, 2);
                              queryExecutor.ReleaseIdxBufferList(idxBufferList2, 1);
                              queryExecutor.ReleaseIdxBufferList(idxBufferList1, 2);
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
