/*
 * Runs chained entity queries over component tables, where each level's entities are matched to
 * the previous level through a key read from a component. The nested builder classes hold table
 * selectors and key functions, Prepare binds a builder to a QueryExecutor, and Prepared.Exec runs
 * the query. Exec first gathers, for each entity level, the ids found in all of that level's
 * component tables, then joins level by level, and finally hands every matched combination to a
 * Processor callback. Scratch arrays are rented from the QueryExecutor and returned in finally
 * blocks. The enumerators and id slots are fields of Prepared that Exec overwrites, so overlapping
 * Exec calls on one Prepared instance share and clobber them.
 */
using System;
using System.Collections.Generic;

namespace ES {
public partial class Query {
	public partial class Entity1JoinTo0By0<TS1> where TS1:new() {
		public partial class E1Components2cc<E1C1, E1C2> where E1C1:IComponent, new() where E1C2:IComponent, new() {
			public partial class Entity2JoinTo1By2<TS2> where TS2:new() {
				public partial class E2Components1c<E2C1> where E2C1:IComponent, new() {
					public partial class Entity3JoinTo2By1<TS3> where TS3:new() {
						public partial class E3Components1c<E3C1> where E3C1:IComponent, new() {
							public partial class Prepared {
								/// <summary>
								/// Three-level Exec. Entity 1 rows are keyed to entity 2 through
								/// E1C2, and entity 2 rows are keyed to entity 3 through E2C1. The
								/// callback f runs once for each triple that survives both joins.
								/// </summary>
								public void Exec<GS>(GS gs,TS1 ts1,TS2 ts2,TS3 ts3, Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1>.Prepared.Processor<GS> f) {
									// The builders for the outer levels are reached through the
									// parent links, so the table selectors and key functions are
									// read fresh from them on every Exec.
									Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1> e2c = e3c.parent.e2c;
									Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2> e1c = e2c.parent.e1c;
									#region gather stage
									// Each table follows the same steps: store its ids array where
									// GatherEntity will read it, reset its enumerator, and return
									// if the table yields nothing. These returns come before any
									// buffer is rented, so no release is needed on this path. Each
									// enumerator is left on its first element when GatherEntity
									// receives it.
									Table<E1C1> table1 = e1c.table1(ts1);
									tables1id[0] = table1.ids;
									e1c1iter.Reset(table1);
									if(!e1c1iter.MoveNext()) return;
									Table<E1C2> table2 = e1c.table2(ts1);
									tables1id[1] = table2.ids;
									e1c2iter.Reset(table2);
									if(!e1c2iter.MoveNext()) return;
									Table<E2C1> table5 = e2c.table1(ts2);
									tables2id[0] = table5.ids;
									e2c1iter.Reset(table5);
									if(!e2c1iter.MoveNext()) return;
									Table<E3C1> table8 = e3c.table1(ts3);
									tables3id[0] = table8.ids;
									e3c1iter.Reset(table8);
									if(!e3c1iter.MoveNext()) return;
									// Each level gets one index list per component table (2 for
									// entity 1, 1 each for entities 2 and 3). ReleaseIdxBufferList
									// in the finally must be passed the same counts.
									int[][] idx0 = queryExecutor.GetIdxBufferList(2);
									int[][] idx1 = queryExecutor.GetIdxBufferList(1);
									int[][] idx3 = queryExecutor.GetIdxBufferList(1);
									ulong[] ids0 = queryExecutor.GetIDBuffer();
									ulong[] ids1 = queryExecutor.GetIDBuffer();
									ulong[] ids3 = queryExecutor.GetIDBuffer();
									#endregion
									try {
										// GatherEntity fills ids0 with the gathered entity ids and
										// each idx0[k] with that entity's row in component table
										// k, then returns how many were gathered. Later code
										// relies on ids0[p] and idx0[k][p] describing the same
										// entity at position p.
										int size0 = QueryExecutor.GatherEntity(ids0, idx0, tables1id, e1iter);
										int size5 = QueryExecutor.GatherEntity(ids1, idx1, tables2id, e2iter);
										// The join stage runs when the summed sizes are positive.
										// If all three are zero, only the outer finally runs.
										int size8 = QueryExecutor.GatherEntity(ids3, idx3, tables3id, e3iter);if(size0+size5+size8 > 0) {
										#region joined state
										// joinIdxBuffer0 and joinIdxBuffer1 are two-column tables
										// of gathered positions, one row per candidate. joinedIds
										// holds the ids that each candidate's key points at.
										ulong[] joinedIds = queryExecutor.GetIDBuffer();
										int[] joinIntersectIdx0 = queryExecutor.GetIdxBuffer();
										int[] joinIntersectIdx1 = queryExecutor.GetIdxBuffer();
										int[,] joinIdxBuffer0 = queryExecutor.GetJoinIdxBuffer();
										int[,] joinIdxBuffer1 = queryExecutor.GetJoinIdxBuffer();
										#endregion
										try {
											// Column 0 starts as the identity, so candidate i is
											// entity-1 position i before any join.
											for(int i=0; i<size0; ++i) joinIdxBuffer0[i,0] = i;
											// Passes entity 1's E1C2 data, its row list idx0[1],
											// and the key function stored on the entity-2 join
											// builder. The loops below read the resulting
											// referenced ids from joinedIds and each candidate's
											// carried columns from joinIdxBuffer1. tableIdx 0
											// marks entity 1 as the key owner, and joinIdx moves
											// from 1 to 2 as each level is added.
											queryExecutor.FillReferences<E1C2>(joinedIds, size0, joinIdxBuffer0, joinIdxBuffer1, 0, // tableIdx
												table2.data, idx0[1], e2c.parent.key, // conditionIdx, key
												1 // joinIdx
											);
											// Join returns the match count. For the k-th match,
											// joinIntersectIdx0[k] is a position in joinedIds (and
											// so a row of joinIdxBuffer1), and
											// joinIntersectIdx1[k] is a position in ids1.
											int joinCount0 = QueryExecutor.Join(joinedIds, size0, ids1, size5, joinIntersectIdx0, joinIntersectIdx1);
											// Compacts the matches into the first joinCount0 rows
											// of joinIdxBuffer0 as (entity-1 position, entity-2
											// position). For example, if match 0 pairs joinedIds
											// slot 2 with ids1 slot 5, row 0 becomes
											// (joinIdxBuffer1[2,0], 5).
											for(int i0=0;i0<joinCount0;++i0) {
												int intersectIdx1 = joinIntersectIdx0[i0];
												joinIdxBuffer0[i0,0] = joinIdxBuffer1[intersectIdx1,0];
												joinIdxBuffer0[i0,1] = joinIntersectIdx1[i0];
											}
											// Second round, with entity 2's E2C1 as the key source
											// (tableIdx 1 is the entity-2 column just written).
											// The key function comes from the entity-3 join
											// builder.
											queryExecutor.FillReferences<E2C1>(joinedIds, joinCount0, joinIdxBuffer0, joinIdxBuffer1, 1, // tableIdx
												table5.data, idx1[0], e3c.parent.key, // conditionIdx, key
												2 // joinIdx
											);
											// This Join overwrites joinIntersectIdx0 and
											// joinIntersectIdx1. The compaction loop above must
											// therefore finish reading them before this call.
											int joinCount1 = QueryExecutor.Join(joinedIds, joinCount0, ids3, size8, joinIntersectIdx0, joinIntersectIdx1);
											for(int i1=0;i1<joinCount1;++i1) {
												int intersectIdx3 = joinIntersectIdx0[i1];
												// joinIdxBuffer1 now carries both earlier positions
												// for each joinedIds slot, and joinIntersectIdx1
												// gives the entity-3 position.
												int compIdx0 = joinIdxBuffer1[intersectIdx3,0];
												int compIdx5 = joinIdxBuffer1[intersectIdx3,1];
												int compIdx8 = joinIntersectIdx1[i1];
												// Components are passed as refs to table data array
												// elements, so assignments inside f change the
												// stored components directly.
												f(gs,ids0[compIdx0], ref table1.data[idx0[0][compIdx0]], ref table2.data[idx0[1][compIdx0]], ids1[compIdx5], ref table5.data[idx1[0][compIdx5]], ids3[compIdx8], ref table8.data[idx3[0][compIdx8]]);
											}
										}
										catch(QueryExecutor.HandledException) {
											// Already reported by an inner handler, so it is
											// passed on unchanged. The outer catch does the same,
											// which means an exception is reported once.
											throw;
										}
										catch(Exception e) {
											// Any other failure, including one thrown by f, is
											// reported to the executor and then wrapped. The outer
											// catch at the next level only rethrows it.
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										}
										finally {
											// Releases the join buffers in the reverse order of
											// renting. This runs on normal completion and on
											// exceptions.
											queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffer1);
											queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffer0);
											queryExecutor.ReleaseIdxBuffer(joinIntersectIdx1);
											queryExecutor.ReleaseIdxBuffer(joinIntersectIdx0);
											queryExecutor.ReleaseIDBuffer(joinedIds);
										}
									}}
									catch(QueryExecutor.HandledException) {
										throw;
									}
									catch(Exception e) {
										queryExecutor.HandleException(e);
										throw new QueryExecutor.HandledException(e);
									}
									finally {
										// Returns the gather buffers whether the join succeeded,
										// threw, or was skipped. The list counts must match the
										// GetIdxBufferList calls.
										queryExecutor.ReleaseIDBuffer(ids3);
										queryExecutor.ReleaseIDBuffer(ids1);
										queryExecutor.ReleaseIDBuffer(ids0);
										queryExecutor.ReleaseIdxBufferList(idx3,1);
										queryExecutor.ReleaseIdxBufferList(idx1,1);
										queryExecutor.ReleaseIdxBufferList(idx0,2);
									}
								}
								/// <summary>
								/// Callback signature: for each level, the entity id followed by
								/// refs to that entity's components, in level order.
								/// </summary>
								public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);
							}
						}
					}
					/// <summary>
					/// Builder for a third entity level whose join key is taken from entity 1's
					/// second component. It stores the entity-2 builder as the parent link that
					/// later stages walk back through.
					/// </summary>
					public class Entity3JoinTo1By2<TS3> where TS3:new() {
						public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1> e2c;
						public Func<TS1, Table<E1C2>> joinTable;
						public Func<E1C2, ulong> key;
						/// <summary>
						/// Stores the parent builder, table selector and key function. The key
						/// function is what the Exec below passes to FillReferences through
						/// e3c.parent.key.
						/// </summary>
						public Entity3JoinTo1By2(Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1> e2c, Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key){ this.e2c = e2c; this.joinTable = joinTable; this.key = key; }
						/// <summary>
						/// Adds entity 3's single component table and returns the builder that can
						/// be prepared.
						/// </summary>
						public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By2<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1)where E3C1:IComponent, new() { return new Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By2<TS3>.E3Components1c<E3C1>(this,table1); }
						/// <summary>
						/// Final builder of this chain. Prepared reaches every earlier level
						/// through parent.
						/// </summary>
						public class E3Components1c<E3C1> where E3C1:IComponent, new() {
							public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By2<TS3> parent;
							public Func<TS3, Table<E3C1>> table1;
							public E3Components1c(Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By2<TS3> parent, Func<TS3, Table<E3C1>> table1){ this.parent = parent; this.table1 = table1; }
							/// <summary>
							/// Binds the builder to an executor. The returned Prepared allocates
							/// its enumerators once and reuses them on every Exec.
							/// </summary>
							public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By2<TS3>.E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor){ return new Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By2<TS3>.E3Components1c<E3C1>.Prepared(queryExecutor,this); }
							/// <summary>
							/// Reusable runner for the three-level query. The fields below are
							/// per-instance scratch state that Exec resets on each call.
							/// </summary>
							public class Prepared {
								public QueryExecutor queryExecutor;
								public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By2<TS3>.E3Components1c<E3C1> e3c;
								/// <summary>
								/// One enumerator per component table of a level, in the same order
								/// as the matching tablesNid slots. GatherEntity consumes them
								/// together.
								/// </summary>
								private IEnumerator<int>[] e1iter;
								private ulong[][] tables1id;
								private IndexEnumerator<E1C1> e1c1iter;
								private IndexEnumerator<E1C2> e1c2iter;
								private IEnumerator<int>[] e2iter;
								private ulong[][] tables2id;
								private IndexEnumerator<E2C1> e2c1iter;
								private IEnumerator<int>[] e3iter;
								private ulong[][] tables3id;
								private IndexEnumerator<E3C1> e3c1iter;
								/// <summary>
								/// Only allocates the enumerators and slot arrays. Tables are not
								/// read until Exec, so table contents can change between calls.
								/// </summary>
								public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By2<TS3>.E3Components1c<E3C1> e3c){
									this.queryExecutor = queryExecutor;
									this.e3c = e3c;
									Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1> e2c = this.e3c.parent.e2c;
									Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2> e1c = e2c.parent.e1c;
									#region create enumerators
									// Two slots, one for each of entity 1's components. Slot order
									// must match how Exec fills tables1id and how idx0[0] and
									// idx0[1] are indexed.
									e1iter = new IEnumerator<int>[3 - 1];
									tables1id = new ulong[3 - 1][];
									e1c1iter = new IndexEnumerator<E1C1>();
									e1iter[0] = e1c1iter;
									e1c2iter = new IndexEnumerator<E1C2>();
									e1iter[1] = e1c2iter;
									e2iter = new IEnumerator<int>[2 - 1];
									tables2id = new ulong[2 - 1][];
									e2c1iter = new IndexEnumerator<E2C1>();
									e2iter[0] = e2c1iter;
									e3iter = new IEnumerator<int>[1];
									tables3id = new ulong[1][];
									e3c1iter = new IndexEnumerator<E3C1>();
									e3iter[0] = e3c1iter;
									#endregion
								}
								/// <summary>
								/// Same flow as the other three-level Exec, but both join rounds
								/// read their key from entity 1's E1C2. Entity 2 and entity 3
								/// therefore each match against a key held by entity 1.
								/// </summary>
								public void Exec<GS>(GS gs,TS1 ts1,TS2 ts2,TS3 ts3, Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By2<TS3>.E3Components1c<E3C1>.Prepared.Processor<GS> f) {
									Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1> e2c = e3c.parent.e2c;
									Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2> e1c = e2c.parent.e1c;
									#region gather stage
									Table<E1C1> table1 = e1c.table1(ts1);
									tables1id[0] = table1.ids;
									e1c1iter.Reset(table1);
									if(!e1c1iter.MoveNext()) return;
									// table2 is used twice, once for the gather and again as the
									// key source in both FillReferences calls.
									Table<E1C2> table2 = e1c.table2(ts1);
									tables1id[1] = table2.ids;
									e1c2iter.Reset(table2);
									if(!e1c2iter.MoveNext()) return;
									Table<E2C1> table3 = e2c.table1(ts2);
									tables2id[0] = table3.ids;
									e2c1iter.Reset(table3);
									if(!e2c1iter.MoveNext()) return;
									Table<E3C1> table5 = e3c.table1(ts3);
									tables3id[0] = table5.ids;
									e3c1iter.Reset(table5);
									if(!e3c1iter.MoveNext()) return;
									int[][] idx0 = queryExecutor.GetIdxBufferList(2);
									int[][] idx1 = queryExecutor.GetIdxBufferList(1);
									int[][] idx2 = queryExecutor.GetIdxBufferList(1);
									ulong[] ids0 = queryExecutor.GetIDBuffer();
									ulong[] ids1 = queryExecutor.GetIDBuffer();
									ulong[] ids2 = queryExecutor.GetIDBuffer();
									#endregion
									try {
										int size0 = QueryExecutor.GatherEntity(ids0, idx0, tables1id, e1iter);
										int size3 = QueryExecutor.GatherEntity(ids1, idx1, tables2id, e2iter);
										int size5 = QueryExecutor.GatherEntity(ids2, idx2, tables3id, e3iter);if(size0+size3+size5 > 0) {
										#region joined state
										ulong[] joinedIds = queryExecutor.GetIDBuffer();
										int[] joinIntersectIdx0 = queryExecutor.GetIdxBuffer();
										int[] joinIntersectIdx1 = queryExecutor.GetIdxBuffer();
										int[,] joinIdxBuffer0 = queryExecutor.GetJoinIdxBuffer();
										int[,] joinIdxBuffer1 = queryExecutor.GetJoinIdxBuffer();
										#endregion
										try {
											for(int i=0; i<size0; ++i) joinIdxBuffer0[i,0] = i;
											queryExecutor.FillReferences<E1C2>(joinedIds, size0, joinIdxBuffer0, joinIdxBuffer1, 0, // tableIdx
												table2.data, idx0[1], e2c.parent.key, // conditionIdx, key
												1 // joinIdx
											);
											// Matches entity-1 keys against gathered entity-2 ids.
											// joinCount0 then limits the rows the next
											// FillReferences reads.
											int joinCount0 = QueryExecutor.Join(joinedIds, size0, ids1, size3, joinIntersectIdx0, joinIntersectIdx1);
											// Compacts the surviving pairs as (entity-1 position,
											// entity-2 position), so both columns carry into the
											// second round.
											for(int i0=0;i0<joinCount0;++i0) {
												int intersectIdx0 = joinIntersectIdx0[i0];
												joinIdxBuffer0[i0,0] = joinIdxBuffer1[intersectIdx0,0];
												joinIdxBuffer0[i0,1] = joinIntersectIdx1[i0];
											}
											// tableIdx 0 again, because the key owner for entity 3
											// is entity 1. The key function comes from this
											// chain's entity-3 builder.
											queryExecutor.FillReferences<E1C2>(joinedIds, joinCount0, joinIdxBuffer0, joinIdxBuffer1, 0, // tableIdx
												table2.data, idx0[1], e3c.parent.key, // conditionIdx, key
												2 // joinIdx
											);
											// Intersects the new referenced ids with entity 3's
											// gathered ids. Joined rows with no entity-3 match are
											// dropped.
											int joinCount1 = QueryExecutor.Join(joinedIds, joinCount0, ids2, size5, joinIntersectIdx0, joinIntersectIdx1);
											for(int i1=0;i1<joinCount1;++i1) {
												int intersectIdx2 = joinIntersectIdx0[i1];
												int compIdx0 = joinIdxBuffer1[intersectIdx2,0];
												int compIdx3 = joinIdxBuffer1[intersectIdx2,1];
												int compIdx5 = joinIntersectIdx1[i1];
												// Indexes every table through its level's row list,
												// so each ref points at the row of the matched
												// entity.
												f(gs,ids0[compIdx0], ref table1.data[idx0[0][compIdx0]], ref table2.data[idx0[1][compIdx0]], ids1[compIdx3], ref table3.data[idx1[0][compIdx3]], ids2[compIdx5], ref table5.data[idx2[0][compIdx5]]);
											}
										}
										catch(QueryExecutor.HandledException) {
											throw;
										}
										catch(Exception e) {
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										}
										finally {
											queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffer1);
											queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffer0);
											queryExecutor.ReleaseIdxBuffer(joinIntersectIdx1);
											queryExecutor.ReleaseIdxBuffer(joinIntersectIdx0);
											queryExecutor.ReleaseIDBuffer(joinedIds);
										}
									}}
									catch(QueryExecutor.HandledException) {
										throw;
									}
									catch(Exception e) {
										queryExecutor.HandleException(e);
										throw new QueryExecutor.HandledException(e);
									}
									finally {
										queryExecutor.ReleaseIDBuffer(ids2);
										queryExecutor.ReleaseIDBuffer(ids1);
										queryExecutor.ReleaseIDBuffer(ids0);
										queryExecutor.ReleaseIdxBufferList(idx2,1);
										queryExecutor.ReleaseIdxBufferList(idx1,1);
										queryExecutor.ReleaseIdxBufferList(idx0,2);
									}
								}
								/// <summary>
								/// Same parameter layout as the other three-level callback.
								/// </summary>
								public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);
							}
						}
					}
				}
				public partial class E2Components2cc<E2C1, E2C2> where E2C1:IComponent, new() where E2C2:IComponent, new() {
					/// <summary>
					/// Two-level builder whose entity 2 has two components. parent leads back to
					/// the entity-1 builder and its key function.
					/// </summary>
					public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent;
					public Func<TS2, Table<E2C1>> table1;
					public Func<TS2, Table<E2C2>> table2;
					public E2Components2cc(Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2){ this.parent = parent; this.table1 = table1; this.table2 = table2; }
					/// <summary>
					/// Produces a runner that joins entity 1 to entity 2 only.
					/// </summary>
					public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Prepared Prepare(QueryExecutor queryExecutor){ return new Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Prepared(queryExecutor,this); }
					/// <summary>
					/// Extends the chain with a third level keyed from entity 2's E2C2, via the
					/// given table selector and key function.
					/// </summary>
					public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3> Join<TS3>(Func<TS2, Table<E2C2>> joinTable, Func<E2C2, ulong> key)where TS3:new() { return new Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>(this,joinTable,key); }
					/// <summary>
					/// Two-level runner. Entity 2 gets two enumerators because both of its
					/// components must be present for an id to be gathered.
					/// </summary>
					public class Prepared {
						public QueryExecutor queryExecutor;
						public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2> e2c;
						private IEnumerator<int>[] e1iter;
						private ulong[][] tables1id;
						private IndexEnumerator<E1C1> e1c1iter;
						private IndexEnumerator<E1C2> e1c2iter;
						private IEnumerator<int>[] e2iter;
						private ulong[][] tables2id;
						private IndexEnumerator<E2C1> e2c1iter;
						private IndexEnumerator<E2C2> e2c2iter;
						public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2> e2c){
							this.queryExecutor = queryExecutor;
							this.e2c = e2c;
							Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2> e1c = this.e2c.parent.e1c;
							#region create enumerators
							// Each level has two component tables, so each array has two slots.
							e1iter = new IEnumerator<int>[2];
							tables1id = new ulong[2][];
							e1c1iter = new IndexEnumerator<E1C1>();
							e1iter[0] = e1c1iter;
							e1c2iter = new IndexEnumerator<E1C2>();
							e1iter[1] = e1c2iter;
							e2iter = new IEnumerator<int>[2];
							tables2id = new ulong[2][];
							e2c1iter = new IndexEnumerator<E2C1>();
							e2iter[0] = e2c1iter;
							e2c2iter = new IndexEnumerator<E2C2>();
							e2iter[1] = e2c2iter;
							#endregion
						}
						/// <summary>
						/// Single join round. Entity 1 is keyed through E1C2 to entity 2, and f is
						/// called directly from the match loop without a second compaction.
						/// </summary>
						public void Exec<GS>(GS gs,TS1 ts1,TS2 ts2, Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Prepared.Processor<GS> f) {
							Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2> e1c = e2c.parent.e1c;
							#region gather stage
							Table<E1C1> table1 = e1c.table1(ts1);
							tables1id[0] = table1.ids;
							e1c1iter.Reset(table1);
							if(!e1c1iter.MoveNext()) return;
							Table<E1C2> table2 = e1c.table2(ts1);
							tables1id[1] = table2.ids;
							e1c2iter.Reset(table2);
							if(!e1c2iter.MoveNext()) return;
							Table<E2C1> table3 = e2c.table1(ts2);
							tables2id[0] = table3.ids;
							e2c1iter.Reset(table3);
							if(!e2c1iter.MoveNext()) return;
							Table<E2C2> table4 = e2c.table2(ts2);
							tables2id[1] = table4.ids;
							e2c2iter.Reset(table4);
							if(!e2c2iter.MoveNext()) return;
							// Two index lists per level, released with the count 2 below.
							int[][] idx0 = queryExecutor.GetIdxBufferList(2);
							int[][] idx2 = queryExecutor.GetIdxBufferList(2);
							ulong[] ids0 = queryExecutor.GetIDBuffer();
							ulong[] ids2 = queryExecutor.GetIDBuffer();
							#endregion
							try {
								int size0 = QueryExecutor.GatherEntity(ids0, idx0, tables1id, e1iter);
								// The join is skipped only when both gathered counts are zero.
								int size3 = QueryExecutor.GatherEntity(ids2, idx2, tables2id, e2iter);if(size0+size3 > 0) {
								#region joined state
								ulong[] joinedIds = queryExecutor.GetIDBuffer();
								int[] joinIntersectIdx0 = queryExecutor.GetIdxBuffer();
								int[] joinIntersectIdx1 = queryExecutor.GetIdxBuffer();
								int[,] joinIdxBuffer0 = queryExecutor.GetJoinIdxBuffer();
								int[,] joinIdxBuffer1 = queryExecutor.GetJoinIdxBuffer();
								#endregion
								try {
									for(int i=0; i<size0; ++i) joinIdxBuffer0[i,0] = i;
									// Entity 1's E1C2 rows are turned into referenced ids with the
									// key stored on the entity-2 join builder.
									queryExecutor.FillReferences<E1C2>(joinedIds, size0, joinIdxBuffer0, joinIdxBuffer1, 0, // tableIdx
										table2.data, idx0[1], e2c.parent.key, // conditionIdx, key
										1 // joinIdx
									);
									// joinIntersectIdx1 indexes ids2, the entity-2 gather result
									// in this method.
									int joinCount0 = QueryExecutor.Join(joinedIds, size0, ids2, size3, joinIntersectIdx0, joinIntersectIdx1);
									for(int i0=0;i0<joinCount0;++i0) {
										int intersectIdx0 = joinIntersectIdx0[i0];
										// The entity-1 position carried through FillReferences for
										// that joinedIds slot.
										int compIdx0 = joinIdxBuffer1[intersectIdx0,0];
										int compIdx3 = joinIntersectIdx1[i0];
										// Entity 2's two components come from idx2[0] and idx2[1]
										// at the same gathered position.
										f(gs,ids0[compIdx0], ref table1.data[idx0[0][compIdx0]], ref table2.data[idx0[1][compIdx0]], ids2[compIdx3], ref table3.data[idx2[0][compIdx3]], ref table4.data[idx2[1][compIdx3]]);
									}
								}
								catch(QueryExecutor.HandledException) {
									// Rethrown as is so that it is not reported twice.
									throw;
								}
								catch(Exception e) {
									// Reports once, then wraps so the outer handler passes it on
									// unchanged.
									queryExecutor.HandleException(e);
									throw new QueryExecutor.HandledException(e);
								}
								finally {
									queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffer1);
									queryExecutor.ReleaseJoinIdxBuffer(joinIdxBuffer0);
									queryExecutor.ReleaseIdxBuffer(joinIntersectIdx1);
									queryExecutor.ReleaseIdxBuffer(joinIntersectIdx0);
									queryExecutor.ReleaseIDBuffer(joinedIds);
								}
							}}
							catch(QueryExecutor.HandledException) {
								throw;
							}
							catch(Exception e) {
								queryExecutor.HandleException(e);
								throw new QueryExecutor.HandledException(e);
							}
							finally {
								// Two id buffers and two list buffers were rented, and all four go
								// back here.
								queryExecutor.ReleaseIDBuffer(ids2);
								queryExecutor.ReleaseIDBuffer(ids0);
								queryExecutor.ReleaseIdxBufferList(idx2,2);
								queryExecutor.ReleaseIdxBufferList(idx0,2);
							}
						}
						/// <summary>
						/// Callback with entity 1's id and two components followed by entity 2's id
						/// and two components.
						/// </summary>
						public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);
					}
					public partial class Entity3JoinTo2By2<TS3> where TS3:new() {
						/// <summary>
						/// Builder for a third level keyed from entity 2's second component. Its
						/// Components overloads choose how many tables entity 3 must appear in.
						/// </summary>
						public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2> e2c;
						public Func<TS2, Table<E2C2>> joinTable;
						public Func<E2C2, ulong> key;
						public Entity3JoinTo2By2(Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2> e2c, Func<TS2, Table<E2C2>> joinTable, Func<E2C2, ulong> key){ this.e2c = e2c; this.joinTable = joinTable; this.key = key; }
						/// <summary>
						/// Entity 3 with one required component table.
						/// </summary>
						public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1)where E3C1:IComponent, new() { return new Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1>(this,table1); }
						/// <summary>
						/// Entity 3 with two component tables. An entity must be present in both.
						/// </summary>
						public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2)where E3C1:IComponent, new() where E3C2:IComponent, new() { return new Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components2cc<E3C1, E3C2>(this,table1, table2); }
						/// <summary>
						/// Entity 3 with three component tables. An entity must be present in all
						/// three.
						/// </summary>
						public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components3ccc<E3C1, E3C2, E3C3> Components<E3C1, E3C2, E3C3>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3)where E3C1:IComponent, new() where E3C2:IComponent, new() where E3C3:IComponent, new() { return new Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components3ccc<E3C1, E3C2, E3C3>(this,table1, table2, table3); }
						public partial class E3Components1c<E3C1> where E3C1:IComponent, new() {
							/// <summary>
							/// Link back to the entity-3 join builder, which holds this level's key
							/// function and the entity-2 builder.
							/// </summary>
							public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3> parent;
							public Func<TS3, Table<E3C1>> table1;
							public E3Components1c(Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3> parent, Func<TS3, Table<E3C1>> table1){ this.parent = parent; this.table1 = table1; }
							/// <summary>
							/// Binds the four-component-table chain to an executor.
							/// </summary>
							public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor){ return new Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1>.Prepared(queryExecutor,this); }
							public partial class Prepared {
								public QueryExecutor queryExecutor;
								public Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1> e3c;
								private IEnumerator<int>[] e1iter;
								private ulong[][] tables1id;
								private IndexEnumerator<E1C1> e1c1iter;
								private IndexEnumerator<E1C2> e1c2iter;
								private IEnumerator<int>[] e2iter;
								private ulong[][] tables2id;
								private IndexEnumerator<E2C1> e2c1iter;
								private IndexEnumerator<E2C2> e2c2iter;
								private IEnumerator<int>[] e3iter;
								private ulong[][] tables3id;
								private IndexEnumerator<E3C1> e3c1iter;
								/// <summary>
								/// Sets up enumerators for 2 + 2 + 1 component tables, one per
								/// table in level order.
								/// </summary>
								public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1> e3c){
									this.queryExecutor = queryExecutor;
									this.e3c = e3c;
									Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2> e2c = this.e3c.parent.e2c;
									Query.Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2> e1c = e2c.parent.e1c;
									#region create enumerators
									// Two slots for entity 1's components, matching the two-table
									// layout used by the other runners.
									e1iter = new IEnumerator<int>[4 - 2];
									tables1id = new ulong[4 - 2][];
									e1c1iter = new IndexEnumerator<E1C1>();
									e1iter[0] = e1c1iter;
									e1c2iter = new IndexEnumerator<E1C2>();
									e1iter[1] = e1c2iter;
									e2iter = new IEnumerator<int>[2];
									tables2id = new ulong[2][];
									e2c1iter = new IndexEnumerator<E2C1>();
									e2iter[0] = e2c1iter;
									e2c2iter = new IndexEnumerator<E2C2>();
									e2iter[1] = e2c2iter;
									e3iter = new IEnumerator<int>[1];
									tables3id = new ulong[1][];
									e3c1iter = new IndexEnumerator<E3C1>();
									e3iter[0] = e3c1iter;
									#endregion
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
