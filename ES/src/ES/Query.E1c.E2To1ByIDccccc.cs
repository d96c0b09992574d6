/*
 * Runs prepared queries that join entities across component tables and hands each matched
 * combination to a callback by reference. A query is described by a chain of nested objects. Each
 * link holds the table accessors for one entity plus a link to its parent. Prepare binds the last
 * link to a QueryExecutor, and Prepared.Exec does the work: it fetches every table from caller
 * state, gathers the entities that have a row in each of an entity's tables, and joins entity 1 to
 * entity 2 by id. In the three-entity forms it then joins entity 2 to entity 3 through a key read
 * from an entity-2 component. Scratch arrays are rented from the executor and returned in finally
 * blocks, and a failure is reported to the executor once before it is rethrown as
 * HandledException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ES
{
  public partial class Query
  {
    public partial class Entity1JoinTo0By0<TS1>
      where TS1
      : new()
    {
      public partial class E1Components1c<E1C1>
        where E1C1
        : IComponent, new()
      {
        public partial class Entity2JoinTo1ByID<TS2>
          where TS2
          : new()
        {
          public partial class E2Components5ccccc<E2C1,E2C2,E2C3,E2C4,E2C5>
            where E2C1
            : IComponent, new()
            where E2C2
            : IComponent, new()
            where E2C3
            : IComponent, new()
            where E2C4
            : IComponent, new()
            where E2C5
            : IComponent, new()
          {
            public partial class Entity3JoinTo2By5<TS3>
              where TS3
              : new()
            {
              public partial class E3Components1c<E3C1>
                where E3C1
                : IComponent, new()
              {
                public partial class Prepared
                {
                  /// <summary>
                  /// Runs the three-entity query for one set of caller states. ts1, ts2 and ts3
                  /// select the tables for entities 1, 2 and 3, and f is called once for each
                  /// joined entity-1, entity-2 and entity-3 combination. If any table yields no
                  /// first entry, the method returns before renting a buffer or calling f.
                  /// </summary>
                  public void Exec<GS>( GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f )
                  {
                    // The entity-2 link reached through the parent chain supplies the five
                    // entity-2 table accessors, and its own parent supplies entity 1's accessor.
                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1,E2C2,E2C3,E2C4,E2C5> e2c = e3c.parent.e2c;
                    var tbl1 = e2c.parent.e1c.table1( ts1 );
                    // GatherEntity reads ids from tables1id, so slot k must hold the ids of the
                    // table whose enumerator sits at e1iter[k].
                    tables1id[0] = tbl1.ids;
                    e1c1iter.Reset( tbl1 );
                    // An empty table rules out any match, so the method leaves here with nothing
                    // to release. When MoveNext succeeds, the enumerator is left on its first
                    // entry when GatherEntity receives it.
                    if ( !e1c1iter.MoveNext() ) return;

                    var tbl2 = e2c.table1( ts2 );
                    tables2id[0] = tbl2.ids;
                    e2c1iter.Reset( tbl2 );
                    if ( !e2c1iter.MoveNext() ) return;

                    // Each remaining entity-2 table follows the same steps, filling tables2id and
                    // the typed enumerator in the slot order the constructor used for e2iter.
                    var tbl3 = e2c.table2( ts2 );
                    tables2id[1] = tbl3.ids;
                    e2c2iter.Reset( tbl3 );
                    if ( !e2c2iter.MoveNext() ) return;

                    var tbl4 = e2c.table3( ts2 );
                    tables2id[2] = tbl4.ids;
                    e2c3iter.Reset( tbl4 );
                    if ( !e2c3iter.MoveNext() ) return;

                    var tbl5 = e2c.table4( ts2 );
                    tables2id[3] = tbl5.ids;
                    e2c4iter.Reset( tbl5 );
                    if ( !e2c4iter.MoveNext() ) return;

                    var tbl6 = e2c.table5( ts2 );
                    tables2id[4] = tbl6.ids;
                    e2c5iter.Reset( tbl6 );
                    if ( !e2c5iter.MoveNext() ) return;

                    // Entity 3 has a single component table in this form, so only slot 0 of
                    // tables3id is used.
                    var tblA = e3c.table1( ts3 );
                    tables3id[0] = tblA.ids;
                    e3c1iter.Reset( tblA );
                    if ( !e3c1iter.MoveNext() ) return;

                    // The list sizes equal each entity's table count (1, 5, 1).
                    // ReleaseIdxBufferList in the outer finally must be given the same counts.
                    int[][] currIds1 = queryExecutor.GetIdxBufferList( 1 );
                    int[][] currIds2 = queryExecutor.GetIdxBufferList( 5 );
                    int[][] currIds3 = queryExecutor.GetIdxBufferList( 1 );
                    // These are rented before the try block, and the outer finally returns them
                    // together with the index lists in exact reverse order of renting.
                    ulong[] idArray1 = queryExecutor.GetIDBuffer();
                    ulong[] idArray2 = queryExecutor.GetIDBuffer();
                    ulong[] idArray3 = queryExecutor.GetIDBuffer();

                    try
                    {
                      // Each call returns how many entities were gathered. For gathered index i,
                      // idArray1[i] is the entity id and currIds1[k][i] is that entity's row in
                      // table k. The callback arguments below are read in exactly this way.
                      int count1 = QueryExecutor.GatherEntity( idArray1, currIds1, tables1id, e1iter );
                      int count2 = QueryExecutor.GatherEntity( idArray2, currIds2, tables2id, e2iter );
                      int count3 = QueryExecutor.GatherEntity( idArray3, currIds3, tables3id, e3iter );

                      // The join stage and its five extra buffers are skipped only when all three
                      // counts sum to zero.
                      if ( count1 + count2 + count3 > 0 )
                      {
                        // Scratch space for the joins. entityid2swapspace holds the values being
                        // matched, the two int buffers receive the match lists Join reports, and
                        // the two int[,] buffers translate between match order and gathered entity
                        // indices.
                        ulong[] entityid2swapspace = queryExecutor.GetIDBuffer();
                        int[] byIdx2_joinIdx = queryExecutor.GetIdxBuffer();
                        int[] joinIdx_OR_byIdx3 = queryExecutor.GetIdxBuffer();
                        int[,] foreignKeyIdxToE1E2 = queryExecutor.GetJoinIdxBuffer();
                        int[,] joinIdxToForeignKeyIdx = queryExecutor.GetJoinIdxBuffer();

                        try
                        {
                          // Column 0 starts as the identity, so row i refers to gathered entity-1
                          // index i.
                          for ( int i = 0; i < count1; ++i )
                            foreignKeyIdxToE1E2[i, 0] = i;
                          // Loads count1 values from tbl1.ids through currIds1[0]. The loop below
                          // reads column 0 of joinIdxToForeignKeyIdx at the slots Join reports,
                          // and the trailing 1 lines up with that single column.
                          queryExecutor.FillIDReferences( entityid2swapspace, count1, foreignKeyIdxToE1E2, joinIdxToForeignKeyIdx,
                            0, tbl1.ids, currIds1[0], 1 );
                          // Matches the count1 swap-space values against the count2 entity-2 ids.
                          // For match j, byIdx2_joinIdx[j] is a swap-space slot and
                          // joinIdx_OR_byIdx3[j] is an index into idArray2.
                          int numJoined = QueryExecutor.Join( entityid2swapspace, count1, idArray2, count2, byIdx2_joinIdx, joinIdx_OR_byIdx3 );
                          // Each match is copied into foreignKeyIdxToE1E2 before the second Join
                          // reuses and overwrites both match lists. Example: if match 0 is slot 2
                          // with entity-2 index 1, row 0 becomes the entity-1 index stored for
                          // slot 2, paired with 1. The code reads joinIdxToForeignKeyIdx while
                          // writing a separate array, so rows written early cannot clobber rows
                          // still to be read.
                          for ( int j = 0; j < numJoined; ++j )
                          {
                            int idx2 = byIdx2_joinIdx[j];
                            foreignKeyIdxToE1E2[j, 0] = joinIdxToForeignKeyIdx[idx2, 0];
                            foreignKeyIdxToE1E2[j, 1] = joinIdx_OR_byIdx3[j];
                          }
                          // Reloads swap space for the numJoined pairs. Each value comes from
                          // e3c.parent.key applied to the E2C5 row in tbl6.data selected through
                          // currIds2[4], using column 1, where the loop above stored the entity-2
                          // index. The trailing 2 lines up with the two columns (entity-1 and
                          // entity-2 index) read from joinIdxToForeignKeyIdx below.
                          queryExecutor.FillReferences<E2C5>( entityid2swapspace, numJoined, foreignKeyIdxToE1E2, joinIdxToForeignKeyIdx,
                            1, tbl6.data, currIds2[4], e3c.parent.key, 2 );

                          // Matches the keys of the joined pairs against the count3 entity-3 ids.
                          // Swap-space slots now stand for joined pairs instead of entity-1 rows.
                          int count23 = QueryExecutor.Join( entityid2swapspace, numJoined, idArray3, count3, byIdx2_joinIdx, joinIdx_OR_byIdx3 );
                          for ( int j = 0; j < count23; ++j )
                          {
                            // Each match resolves to an entity-1 index, an entity-2 index and an
                            // entity-3 index. Each index selects both the entity's id and its rows
                            // through its currIds lists.
                            int joinIdx23 = byIdx2_joinIdx[j];
                            int e1idx = joinIdxToForeignKeyIdx[joinIdx23, 0];
                            int e2idx = joinIdxToForeignKeyIdx[joinIdx23, 1];
                            int e3idx = joinIdx_OR_byIdx3[j];

                            // Components are passed by ref into table storage, so changes the
                            // callback makes stay in the tables.
                            f( gs,
                               idArray1[e1idx], ref tbl1.data[currIds1[0][e1idx]],
                               idArray2[e2idx], ref tbl2.data[currIds2[0][e2idx]],
                                                ref tbl3.data[currIds2[1][e2idx]],
                                                ref tbl4.data[currIds2[2][e2idx]],
                                                ref tbl5.data[currIds2[3][e2idx]],
                                                ref tbl6.data[currIds2[4][e2idx]],
                               idArray3[e3idx], ref tblA.data[currIds3[0][e3idx]] );
                          }
                        }
                        catch ( QueryExecutor.HandledException )
                        {
                          // This exception was already reported by a handler, so it passes through
                          // as it is. Without this clause, the general catch below would report it
                          // and wrap it a second time.
                          throw;
                        }
                        catch ( Exception e )
                        {
                          // Any other failure, including one thrown by f, is reported once and
                          // then wrapped, so the outer catch rethrows it without reporting it
                          // again.
                          queryExecutor.HandleException( e );
                          throw new QueryExecutor.HandledException( e );
                        }
                        finally
                        {
                          // Returns the join buffers in reverse order of renting, on normal exit
                          // and on exceptions alike.
                          queryExecutor.ReleaseJoinIdxBuffer( joinIdxToForeignKeyIdx );
                          queryExecutor.ReleaseJoinIdxBuffer( foreignKeyIdxToE1E2 );
                          queryExecutor.ReleaseIdxBuffer( joinIdx_OR_byIdx3 );
                          queryExecutor.ReleaseIdxBuffer( byIdx2_joinIdx );
                          queryExecutor.ReleaseIDBuffer( entityid2swapspace );
                        }

                      }
                    }
                    catch ( QueryExecutor.HandledException )
                    {
                      // An exception wrapped by the inner handlers reaches here and is rethrown
                      // unchanged.
                      throw;
                    }
                    catch ( Exception e )
                    {
                      // Catches failures from GatherEntity and other code outside the join block.
                      queryExecutor.HandleException( e );
                      throw new QueryExecutor.HandledException( e );
                    }
                    finally
                    {
                      queryExecutor.ReleaseIDBuffer( idArray3 );
                      queryExecutor.ReleaseIDBuffer( idArray2 );
                      queryExecutor.ReleaseIDBuffer( idArray1 );
                      // Each count must equal the one passed to GetIdxBufferList for the same
                      // list.
                      queryExecutor.ReleaseIdxBufferList( currIds3, 1 );
                      queryExecutor.ReleaseIdxBufferList( currIds2, 5 );
                      queryExecutor.ReleaseIdxBufferList( currIds1, 1 );
                    }



                  }

                  /// <summary>
                  /// Callback for this query. It receives the shared state gs, then each entity's
                  /// id followed by refs to that entity's components, in the order the tables were
                  /// supplied.
                  /// </summary>
                  public delegate void Processor<GS>(
                    GS gs,
                    ulong e1id,ref E1C1 e1c1,
                    ulong e2id,ref E2C1 e2c1,ref E2C2 e2c2,ref E2C3 e2c3,ref E2C4 e2c4,ref E2C5 e2c5,
                    ulong e3id,ref E3C1 e3c1 );
                }
              }
              
              /// <summary>
              /// Entity-3 selection of four component tables. Its parent link leads to the earlier
              /// entities and to the join key, and Prepare turns the selection into a runnable
              /// query.
              /// </summary>
              public class E3Components4cccc<E3C1,E3C2,E3C3,E3C4>
                where E3C1
                : IComponent, new()
                where E3C2
                : IComponent, new()
                where E3C3
                : IComponent, new()
                where E3C4
                : IComponent, new()
              {
                /// <summary>
                /// Exec reaches the entity-2 link through this field, and through that link the
                /// entity-1 accessor and the join key.
                /// </summary>
                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1,E2C2,E2C3,E2C4,E2C5>.Entity3JoinTo2By5<TS3> parent;
                /// <summary>
                /// Each accessor selects a table from the entity-3 state passed to Exec. The
                /// numbering fixes the tables3id slot order and the order of the callback
                /// arguments.
                /// </summary>
                public Func<TS3, Table<E3C1>> table1;
                public Func<TS3, Table<E3C2>> table2;
                public Func<TS3, Table<E3C3>> table3;
                public Func<TS3, Table<E3C4>> table4;

                public E3Components4cccc(
                  Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1,E2C2,E2C3,E2C4,E2C5>.Entity3JoinTo2By5<TS3> parent,
                  Func<TS3, Table<E3C1>> table1,
                  Func<TS3, Table<E3C2>> table2,
                  Func<TS3, Table<E3C3>> table3,
                  Func<TS3, Table<E3C4>> table4 )
                {
                  this.parent = parent;
                  this.table1 = table1;
                  this.table2 = table2;
                  this.table3 = table3;
                  this.table4 = table4;
                }

                /// <summary>
                /// Each call builds a separate Prepared with its own enumerators and id slots.
                /// </summary>
                public Prepared Prepare( QueryExecutor queryExecutor )
                {
                  return new Prepared( queryExecutor, this );
                }

                /// <summary>
                /// Holds reusable enumerators and id slot arrays, so Exec allocates none of them.
                /// Exec overwrites this state on every call, so overlapping Exec calls on one
                /// instance would share it.
                /// </summary>
                public class Prepared
                {
                  public QueryExecutor queryExecutor;
                  public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1,E2C2,E2C3,E2C4,E2C5>.Entity3JoinTo2By5<TS3>.E3Components4cccc<E3C1,E3C2,E3C3,E3C4> e3c;

                  /// <summary>
                  /// Each entity keeps its enumerators twice: as typed fields, so Exec can Reset
                  /// them with typed tables, and in an IEnumerator&lt;int&gt; array that
                  /// GatherEntity walks.
                  /// </summary>
                  IEnumerator<int>[] e1iter;
                  ulong[][] tables1id;
                  IndexEnumerator<E1C1> e1c1iter;

                  IEnumerator<int>[] e2iter;
                  ulong[][] tables2id;
                  IndexEnumerator<E2C1> e2c1iter;
                  IndexEnumerator<E2C2> e2c2iter;
                  IndexEnumerator<E2C3> e2c3iter;
                  IndexEnumerator<E2C4> e2c4iter;
                  IndexEnumerator<E2C5> e2c5iter;

                  IEnumerator<int>[] e3iter;
                  ulong[][] tables3id;
                  IndexEnumerator<E3C1> e3c1iter;
                  IndexEnumerator<E3C2> e3c2iter;
                  IndexEnumerator<E3C3> e3c3iter;
                  IndexEnumerator<E3C4> e3c4iter;

                  /// <summary>
                  /// The arrays are sized by each entity's table count (1, 5 and 4). Enumerator k
                  /// in each array is the same object as the typed field for table k+1, so a Reset
                  /// through the field is visible to GatherEntity.
                  /// </summary>
                  public Prepared( QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1,E2C2,E2C3,E2C4,E2C5>.Entity3JoinTo2By5<TS3>.E3Components4cccc<E3C1,E3C2,E3C3,E3C4> e3c )
                  {
                    this.queryExecutor = queryExecutor;
                    this.e3c = e3c;
                    var e1c = e3c.parent.e2c.parent.e1c;

                    this.e1iter = new IEnumerator<int>[1];
                    tables1id = new ulong[1][];
                    e1c1iter = new IndexEnumerator<E1C1>();
                    e1iter[0] = e1c1iter;

                    e2iter = new IEnumerator<int>[5];
                    tables2id = new ulong[5][];
                    e2c1iter = new IndexEnumerator<E2C1>();
                    e2iter[0] = e2c1iter;
                    e2c2iter = new IndexEnumerator<E2C2>();
                    e2iter[1] = e2c2iter;
                    e2c3iter = new IndexEnumerator<E2C3>();
                    e2iter[2] = e2c3iter;
                    e2c4iter = new IndexEnumerator<E2C4>();
                    e2iter[3] = e2c4iter;
                    e2c5iter = new IndexEnumerator<E2C5>();
                    e2iter[4] = e2c5iter;

                    e3iter = new IEnumerator<int>[4];
                    tables3id = new ulong[4][];
                    e3c1iter = new IndexEnumerator<E3C1>();
                    e3iter[0] = e3c1iter;
                    e3c2iter = new IndexEnumerator<E3C2>();
                    e3iter[1] = e3c2iter;
                    e3c3iter = new IndexEnumerator<E3C3>();
                    e3iter[2] = e3c3iter;
                    e3c4iter = new IndexEnumerator<E3C4>();
                    e3iter[3] = e3c4iter;
                  }

                  /// <summary>
                  /// Same flow as the one-component entity-3 Exec, except that all four entity-3
                  /// tables must yield an entry before any buffer is rented.
                  /// </summary>
                  public void Exec<GS>( GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f )
                  {
                    Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components5ccccc<E2C1,E2C2,E2C3,E2C4,E2C5> e2c = e3c.parent.e2c;
                    var tbl1 = e2c.parent.e1c.table1( ts1 );
                    tables1id[0] = tbl1.ids;
                    e1c1iter.Reset( tbl1 );
                    if ( !e1c1iter.MoveNext() ) return;

                    var tbl2 = e2c.table1( ts2 );
                    tables2id[0] = tbl2.ids;
                    e2c1iter.Reset( tbl2 );
                    if ( !e2c1iter.MoveNext() ) return;

                    var tbl3 = e2c.table2( ts2 );
                    tables2id[1] = tbl3.ids;
                    e2c2iter.Reset( tbl3 );
                    if ( !e2c2iter.MoveNext() ) return;

                    var tbl4 = e2c.table3( ts2 );
                    tables2id[2] = tbl4.ids;
                    e2c3iter.Reset( tbl4 );
                    if ( !e2c3iter.MoveNext() ) return;

                    var tbl5 = e2c.table4( ts2 );
                    tables2id[3] = tbl5.ids;
                    e2c4iter.Reset( tbl5 );
                    if ( !e2c4iter.MoveNext() ) return;

                    var tbl6 = e2c.table5( ts2 );
                    tables2id[4] = tbl6.ids;
                    e2c5iter.Reset( tbl6 );
                    if ( !e2c5iter.MoveNext() ) return;

                    var tblA = e3c.table1( ts3 );
                    tables3id[0] = tblA.ids;
                    e3c1iter.Reset( tblA );
                    if ( !e3c1iter.MoveNext() ) return;
                    // Table n of entity 3 goes to tables3id[n-1], the slot whose enumerator the
                    // constructor placed at e3iter[n-1].
                    var tblB = e3c.table2( ts3 );
                    tables3id[1] = tblB.ids;
                    e3c2iter.Reset( tblB );
                    if ( !e3c2iter.MoveNext() ) return;
                    var tblC = e3c.table3( ts3 );
                    tables3id[2] = tblC.ids;
                    e3c3iter.Reset( tblC );
                    if ( !e3c3iter.MoveNext() ) return;
                    var tblD = e3c.table4( ts3 );
                    tables3id[3] = tblD.ids;
                    e3c4iter.Reset( tblD );
                    if ( !e3c4iter.MoveNext() ) return;

                    int[][] currIds1 = queryExecutor.GetIdxBufferList( 1 );
                    int[][] currIds2 = queryExecutor.GetIdxBufferList( 5 );
                    // Entity 3 has four lists here, and the matching ReleaseIdxBufferList call
                    // uses the same count of 4.
                    int[][] currIds3 = queryExecutor.GetIdxBufferList( 4 );
                    ulong[] idArray1 = queryExecutor.GetIDBuffer();
                    ulong[] idArray2 = queryExecutor.GetIDBuffer();
                    ulong[] idArray3 = queryExecutor.GetIDBuffer();

                    try
                    {
                      int count1 = QueryExecutor.GatherEntity( idArray1, currIds1, tables1id, e1iter );
                      int count2 = QueryExecutor.GatherEntity( idArray2, currIds2, tables2id, e2iter );
                      // For each gathered entity-3 index, currIds3[0] through currIds3[3] give its
                      // rows in tblA through tblD.
                      int count3 = QueryExecutor.GatherEntity( idArray3, currIds3, tables3id, e3iter );

                      if ( count1 + count2 + count3 > 0 )
                      {
                        ulong[] entityid2swapspace = queryExecutor.GetIDBuffer();
                        int[] byIdx2_joinIdx = queryExecutor.GetIdxBuffer();
                        int[] joinIdx_OR_byIdx3 = queryExecutor.GetIdxBuffer();
                        int[,] foreignKeyIdxToE1E2 = queryExecutor.GetJoinIdxBuffer();
                        int[,] joinIdxToForeignKeyIdx = queryExecutor.GetJoinIdxBuffer();

                        try
                        {
                          for ( int i = 0; i < count1; ++i )
                            foreignKeyIdxToE1E2[i, 0] = i;
                          queryExecutor.FillIDReferences( entityid2swapspace, count1, foreignKeyIdxToE1E2, joinIdxToForeignKeyIdx,
                            0, tbl1.ids, currIds1[0], 1 );
                          // Entity 1 and entity 2 are joined exactly as in the one-component form.
                          // Entity 3's table count only affects the final lookup.
                          int numJoined = QueryExecutor.Join( entityid2swapspace, count1, idArray2, count2, byIdx2_joinIdx, joinIdx_OR_byIdx3 );
                          for ( int j = 0; j < numJoined; ++j )
                          {
                            int idx2 = byIdx2_joinIdx[j];
                            foreignKeyIdxToE1E2[j, 0] = joinIdxToForeignKeyIdx[idx2, 0];
                            foreignKeyIdxToE1E2[j, 1] = joinIdx_OR_byIdx3[j];
                          }
                          // The key still comes from the fifth entity-2 component, whatever entity
                          // 3 selects.
                          queryExecutor.FillReferences<E2C5>( entityid2swapspace, numJoined, foreignKeyIdxToE1E2, joinIdxToForeignKeyIdx,
                            1, tbl6.data, currIds2[4], e3c.parent.key, 2 );

                          int count23 = QueryExecutor.Join( entityid2swapspace, numJoined, idArray3, count3, byIdx2_joinIdx, joinIdx_OR_byIdx3 );
                          for ( int j = 0; j < count23; ++j )
                          {
                            int joinIdx23 = byIdx2_joinIdx[j];
                            int e1idx = joinIdxToForeignKeyIdx[joinIdx23, 0];
                            int e2idx = joinIdxToForeignKeyIdx[joinIdx23, 1];
                            int e3idx = joinIdx_OR_byIdx3[j];

                            // Entity 3's four components follow its id in tblA to tblD order,
                            // matching Processor's parameters.
                            f( gs,
                               idArray1[e1idx], ref tbl1.data[currIds1[0][e1idx]],
                               idArray2[e2idx], ref tbl2.data[currIds2[0][e2idx]],
                                                ref tbl3.data[currIds2[1][e2idx]],
                                                ref tbl4.data[currIds2[2][e2idx]],
                                                ref tbl5.data[currIds2[3][e2idx]],
                                                ref tbl6.data[currIds2[4][e2idx]],
                               idArray3[e3idx], ref tblA.data[currIds3[0][e3idx]],
                                                ref tblB.data[currIds3[1][e3idx]],
                                                ref tblC.data[currIds3[2][e3idx]],
                                                ref tblD.data[currIds3[3][e3idx]] );
                          }
                        }
                        catch ( QueryExecutor.HandledException )
                        {
                          throw;
                        }
                        catch ( Exception e )
                        {
                          // Failures from the join loop or the callback are reported once here.
                          queryExecutor.HandleException( e );
                          throw new QueryExecutor.HandledException( e );
                        }
                        finally
                        {
                          queryExecutor.ReleaseJoinIdxBuffer( joinIdxToForeignKeyIdx );
                          queryExecutor.ReleaseJoinIdxBuffer( foreignKeyIdxToE1E2 );
                          queryExecutor.ReleaseIdxBuffer( joinIdx_OR_byIdx3 );
                          queryExecutor.ReleaseIdxBuffer( byIdx2_joinIdx );
                          queryExecutor.ReleaseIDBuffer( entityid2swapspace );
                        }

                      }
                    }
                    catch ( QueryExecutor.HandledException )
                    {
                      throw;
                    }
                    catch ( Exception e )
                    {
                      queryExecutor.HandleException( e );
                      throw new QueryExecutor.HandledException( e );
                    }
                    finally
                    {
                      queryExecutor.ReleaseIDBuffer( idArray3 );
                      queryExecutor.ReleaseIDBuffer( idArray2 );
                      queryExecutor.ReleaseIDBuffer( idArray1 );
                      // The count of 4 matches GetIdxBufferList(4) above.
                      queryExecutor.ReleaseIdxBufferList( currIds3, 4 );
                      queryExecutor.ReleaseIdxBufferList( currIds2, 5 );
                      queryExecutor.ReleaseIdxBufferList( currIds1, 1 );
                    }



                  }

                  /// <summary>
                  /// Callback for the four-component entity-3 query: the same leading arguments as
                  /// the one-component form, plus three more entity-3 refs.
                  /// </summary>
                  public delegate void Processor<GS>(
                    GS gs,
                    ulong e1id,ref E1C1 e1c1,
                    ulong e2id,ref E2C1 e2c1,ref E2C2 e2c2,ref E2C3 e2c3,ref E2C4 e2c4,ref E2C5 e2c5,
                    ulong e3id,ref E3C1 e3c1,ref E3C2 e3c2,ref E3C3 e3c3,ref E3C4 e3c4 );
                }
              }

            }
          }

          public partial class E2Components4cccc<E2C1,E2C2,E2C3,E2C4>
            where E2C1
            : IComponent, new()
            where E2C2
            : IComponent, new()
            where E2C3
            : IComponent, new()
            where E2C4
            : IComponent, new()
          {
            /// <summary>
            /// The entity-2 link, whose parent holds entity 1's table accessor.
            /// </summary>
            public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent;
            /// <summary>
            /// These accessors select entity 2's tables from its state. Their numbering sets the
            /// tables2id slots and the callback order.
            /// </summary>
            public Func<TS2, Table<E2C1>> table1;
            public Func<TS2, Table<E2C2>> table2;
            public Func<TS2, Table<E2C3>> table3;
            public Func<TS2, Table<E2C4>> table4;

            public E2Components4cccc(
              Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent,
              Func<TS2, Table<E2C1>> table1,
              Func<TS2, Table<E2C2>> table2,
              Func<TS2, Table<E2C3>> table3,
              Func<TS2, Table<E2C4>> table4 )
            {
              this.parent = parent;
              this.table1 = table1;
              this.table2 = table2;
              this.table3 = table3;
              this.table4 = table4;
            }

            /// <summary>
            /// Each call builds a separate Prepared bound to the given executor.
            /// </summary>
            public Prepared Prepare( QueryExecutor queryExecutor )
            {
              return new Prepared( queryExecutor, this );
            }

            /// <summary>
            /// Runnable two-entity query. It holds the same reusable per-call state as the
            /// three-entity forms, with entity 3 left out.
            /// </summary>
            public class Prepared
            {
              public QueryExecutor queryExecutor;
              public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components4cccc<E2C1,E2C2,E2C3,E2C4> e2c;

              IEnumerator<int>[] e1iter;
              ulong[][] tables1id;
              IndexEnumerator<E1C1> e1c1iter;

              IEnumerator<int>[] e2iter;
              ulong[][] tables2id;
              IndexEnumerator<E2C1> e2c1iter;
              IndexEnumerator<E2C2> e2c2iter;
              IndexEnumerator<E2C3> e2c3iter;
              IndexEnumerator<E2C4> e2c4iter;

              public Prepared( QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components4cccc<E2C1,E2C2,E2C3,E2C4> e2c )
              {
                this.queryExecutor = queryExecutor;
                this.e2c = e2c;
                var e1c = e2c.parent.e1c;

                this.e1iter = new IEnumerator<int>[1];
                tables1id = new ulong[1][];
                e1c1iter = new IndexEnumerator<E1C1>();
                e1iter[0] = e1c1iter;

                // Four entity-2 tables require four enumerator and id slots, in table order.
                e2iter = new IEnumerator<int>[4];
                tables2id = new ulong[4][];
                e2c1iter = new IndexEnumerator<E2C1>();
                e2iter[0] = e2c1iter;
                e2c2iter = new IndexEnumerator<E2C2>();
                e2iter[1] = e2c2iter;
                e2c3iter = new IndexEnumerator<E2C3>();
                e2iter[2] = e2c3iter;
                e2c4iter = new IndexEnumerator<E2C4>();
                e2iter[3] = e2c4iter;
              }

              /// <summary>
              /// Two-entity form. It gathers entities 1 and 2, runs a single Join from entity-1 ids
              /// to entity-2 ids, and calls f once per match. An empty table returns early with no
              /// buffer rented.
              /// </summary>
              public void Exec<GS>( GS gs, TS1 ts1, TS2 ts2, Processor<GS> f )
              {
                var tbl1 = e2c.parent.e1c.table1( ts1 );
                tables1id[0] = tbl1.ids;
                e1c1iter.Reset( tbl1 );
                if ( !e1c1iter.MoveNext() ) return;

                var tbl2 = e2c.table1( ts2 );
                tables2id[0] = tbl2.ids;
                e2c1iter.Reset( tbl2 );
                if ( !e2c1iter.MoveNext() ) return;

                var tbl3 = e2c.table2( ts2 );
                tables2id[1] = tbl3.ids;
                e2c2iter.Reset( tbl3 );
                if ( !e2c2iter.MoveNext() ) return;

                var tbl4 = e2c.table3( ts2 );
                tables2id[2] = tbl4.ids;
                e2c3iter.Reset( tbl4 );
                if ( !e2c3iter.MoveNext() ) return;

                var tbl5 = e2c.table4( ts2 );
                tables2id[3] = tbl5.ids;
                e2c4iter.Reset( tbl5 );
                if ( !e2c4iter.MoveNext() ) return;

                // Sizes 1 and 4 must match the ReleaseIdxBufferList counts in the finally below.
                int[][] currIds1 = queryExecutor.GetIdxBufferList( 1 );
                int[][] currIds2 = queryExecutor.GetIdxBufferList( 4 );
                ulong[] idArray1 = queryExecutor.GetIDBuffer();
                ulong[] idArray2 = queryExecutor.GetIDBuffer();
                try
                {
                  int count1 = QueryExecutor.GatherEntity( idArray1, currIds1, tables1id, e1iter );
                  int count2 = QueryExecutor.GatherEntity( idArray2, currIds2, tables2id, e2iter );

                  // Proceeds unless both counts are zero.
                  if ( count1 + count2 > 0 )
                  {
                    ulong[] entityid2swapspace = queryExecutor.GetIDBuffer();
                    int[] byIdx2_joinIdx = queryExecutor.GetIdxBuffer();
                    int[] joinIdx_OR_byIdx3 = queryExecutor.GetIdxBuffer();
                    int[,] foreignKeyIdxToE1E2 = queryExecutor.GetJoinIdxBuffer();
                    int[,] joinIdxToForeignKeyIdx = queryExecutor.GetJoinIdxBuffer();

                    try
                    {
                      // Column 0 starts as the identity, so FillIDReferences sees row i as
                      // gathered entity-1 index i.
                      for ( int i = 0; i < count1; ++i )
                        foreignKeyIdxToE1E2[i, 0] = i;
                      queryExecutor.FillIDReferences( entityid2swapspace, count1, foreignKeyIdxToE1E2, joinIdxToForeignKeyIdx,
                        0, tbl1.ids, currIds1[0], 1 );
                      // For match j, byIdx2_joinIdx[j] is a swap-space slot and
                      // joinIdx_OR_byIdx3[j] is an index into idArray2.
                      int numJoined = QueryExecutor.Join( entityid2swapspace, count1, idArray2, count2, byIdx2_joinIdx, joinIdx_OR_byIdx3 );
                      for ( int j = 0; j < numJoined; ++j )
                      {
                        // With a single join the results point straight at gathered indices: the
                        // slot maps to an entity-1 index through column 0, and the second list
                        // already holds the entity-2 index. Example: slot 3 paired with entity-2
                        // index 0 calls f with entity 1 at joinIdxToForeignKeyIdx[3,0] and entity
                        // 2 at index 0.
                        int joinIdx = byIdx2_joinIdx[j];
                        int e1idx = joinIdxToForeignKeyIdx[joinIdx, 0];
                        int e2idx = joinIdx_OR_byIdx3[j];

                        // Refs point into table storage, so changes f makes to components are
                        // kept.
                        f( gs,
                           idArray1[e1idx], ref tbl1.data[currIds1[0][e1idx]],
                           idArray2[e2idx], ref tbl2.data[currIds2[0][e2idx]],
                                            ref tbl3.data[currIds2[1][e2idx]],
                                            ref tbl4.data[currIds2[2][e2idx]],
                                            ref tbl5.data[currIds2[3][e2idx]] );
                      }
                    }
                    catch ( QueryExecutor.HandledException )
                    {
                      // A failure that was already reported passes through without being reported
                      // again.
                      throw;
                    }
                    catch ( Exception e )
                    {
                      // Other failures, including ones thrown by f, are reported once and wrapped.
                      queryExecutor.HandleException( e );
                      throw new QueryExecutor.HandledException( e );
                    }
                    finally
                    {
                      // Returns the join buffers on every exit path, in reverse order of renting.
                      queryExecutor.ReleaseJoinIdxBuffer( joinIdxToForeignKeyIdx );
                      queryExecutor.ReleaseJoinIdxBuffer( foreignKeyIdxToE1E2 );
                      queryExecutor.ReleaseIdxBuffer( joinIdx_OR_byIdx3 );
                      queryExecutor.ReleaseIdxBuffer( byIdx2_joinIdx );
                      queryExecutor.ReleaseIDBuffer( entityid2swapspace );
                    }

                  }
                }
                catch ( QueryExecutor.HandledException )
                {
                  throw;
                }
                catch ( Exception e )
                {
                  // Reports failures from gathering, or from renting the join buffers, once.
                  queryExecutor.HandleException( e );
                  throw new QueryExecutor.HandledException( e );
                }
                finally
                {
                  // The ID buffers and index lists go back in reverse order of renting, with list
                  // counts equal to those used when they were rented.
                  queryExecutor.ReleaseIDBuffer( idArray2 );
                  queryExecutor.ReleaseIDBuffer( idArray1 );
                  queryExecutor.ReleaseIdxBufferList( currIds2, 4 );
                  queryExecutor.ReleaseIdxBufferList( currIds1, 1 );
                }
              }

              /// <summary>
              /// Callback for the two-entity query: gs, then each entity's id followed by refs to
              /// its components in table order.
              /// </summary>
              public delegate void Processor<GS>(
                GS gs,
                ulong e1id,ref E1C1 e1c1,
                ulong e2id,ref E2C1 e2c1,ref E2C2 e2c2,ref E2C3 e2c3,ref E2C4 e2c4 );
            }

            /// <summary>
            /// Starts an entity-3 stage for this selection. It stores joinTable and key, a function
            /// that reads a ulong from an E2C4 component, and keeps this object as its parent link.
            /// </summary>
            public Entity3JoinTo2By4<TS3> Join<TS3>( Func<TS2, Table<E2C4>> joinTable, Func<E2C4,ulong> key )
              where TS3
              : new()
            {
              return new Entity3JoinTo2By4<TS3>( this, joinTable, key );
            }

            public partial class Entity3JoinTo2By4<TS3>
              where TS3
              : new()
            {
              /// <summary>
              /// The entity-2 selection this stage extends.
              /// </summary>
              public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components4cccc<E2C1,E2C2,E2C3,E2C4> e2c;
              public Func<TS2, Table<E2C4>> joinTable;
              /// <summary>
              /// Maps an E2C4 component to the ulong used to reach entity 3.
              /// </summary>
              public Func<E2C4, ulong> key;

              public Entity3JoinTo2By4( Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components4cccc<E2C1,E2C2,E2C3,E2C4> e2c, Func<TS2, Table<E2C4>> joinTable, Func<E2C4,ulong> key )
              {
                this.e2c = e2c;
                this.joinTable = joinTable;
                this.key = key;
              }

              /// <summary>
              /// Picks the single entity-3 component table. The new selection keeps this stage as
              /// its parent, so its Exec can reach the earlier entities and the key.
              /// </summary>
              public E3Components1c<E3C1> Components<E3C1>( Func<TS3, Table<E3C1>> table1 )
                where E3C1
                : IComponent, new()
              {
                return new E3Components1c<E3C1>( this, table1 );
              }

              public partial class E3Components1c<E3C1>
                where E3C1
                : IComponent, new()
              {
                /// <summary>
                /// The link back to the join stage, and through it to entities 1 and 2.
                /// </summary>
                public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components4cccc<E2C1,E2C2,E2C3,E2C4>.Entity3JoinTo2By4<TS3> parent;
                /// <summary>
                /// Selects entity 3's table from the entity-3 state.
                /// </summary>
                public Func<TS3, Table<E3C1>> table1;

                public E3Components1c(
                  Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components4cccc<E2C1,E2C2,E2C3,E2C4>.Entity3JoinTo2By4<TS3> parent,
                  Func<TS3, Table<E3C1>> table1 )
                {
                  this.parent = parent;
                  this.table1 = table1;
                }

                /// <summary>
                /// Binds this selection to an executor and returns the runnable query object.
                /// </summary>
                public Prepared Prepare( QueryExecutor queryExecutor )
                {
                  return new Prepared( queryExecutor, this );
                }
              }
            }
          }
        }
      }
    }
  }
}
