using System;
using System.Collections.Generic;

namespace ES {
	// https://en.wikipedia.org/wiki/Sort-merge_join
	public partial class Query {
		public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
			public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
				public partial class Entity2JoinTo1ByID<TS2> where TS2 : new() {
					public partial class E2Components2cc<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new() {
						public partial class Prepared {
							/// <summary>
							/// Builds the per-query state once so Exec can reuse it. Each entity
							/// gets one enumerator and one id-array slot per component table: one
							/// for entity 1 and two for entity 2. Slot k of an e*iter array must
							/// line up with slot k of the matching tables*id array, because
							/// GatherEntity receives both and Exec later reads tables*refs[k] as
							/// the rows of table k.
							/// </summary>
							public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2> e2c) {
								this.queryExecutor = queryExecutor;
								this.e2c = e2c;
								var e1c = e2c.parent.e1c;
								e1iter = new IEnumerator<int>[1];
								tables1id = new ulong[1][];
								e1c1iter = new IndexEnumerator<E1C1>();
								e1iter[0] = e1c1iter;
								e2iter = new IEnumerator<int>[2];
								tables2id = new ulong[2][];
								e2c1iter = new IndexEnumerator<E2C1>();
								e2iter[0] = e2c1iter;
								e2c2iter = new IndexEnumerator<E2C2>();
								e2iter[1] = e2c2iter;
							}
							/// <summary>
							/// Gathers entity 1 rows and entity 2 rows, joins entity 1 ids to
							/// entity 2 ids, and calls f once per matching pair. The iterator
							/// arrays and tables*id slots are instance fields, so two overlapping
							/// Exec calls on one Prepared would overwrite each other's state.
							/// </summary>
							public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
								var e1c = e2c.parent.e1c;
								var t1c1 = e1c.table1(ts1);
								// The slot is refreshed on every call because the delegate may
								// return a different table for a different ts1.
								tables1id[0] = t1c1.ids;
								e1c1iter.Reset(t1c1);
								// An empty table means nothing can match, so the method returns
								// before renting any pooled buffers, which is why these exits need
								// no cleanup. The enumerator is left on its first element when
								// GatherEntity receives it.
								if (!e1c1iter.MoveNext())
									return;

								var t2c1 = e2c.table1(ts2);
								tables2id[0] = t2c1.ids;
								e2c1iter.Reset(t2c1);
								if (!e2c1iter.MoveNext())
									return;
								// Entity 2 needs both of its component tables; if either is empty,
								// no callback can be made.
								var t2c2 = e2c.table2(ts2);
								tables2id[1] = t2c2.ids;
								e2c2iter.Reset(t2c2);
								if (!e2c2iter.MoveNext())
									return;

								// One index buffer is rented per component table, and the same
								// count is passed back in the matching release call in finally.
								var tables1refs = queryExecutor.GetIdxBufferList(tables1id.Length);
								var tables2refs = queryExecutor.GetIdxBufferList(tables2id.Length);

								var ids1 = queryExecutor.GetIDBuffer();
								var ids2 = queryExecutor.GetIDBuffer();
								try {
									// GatherEntity fills ids1 with entity ids and returns how many
									// it gathered. For the j-th gathered entity, tables1refs[k][j]
									// holds its row in table k, and the callback relies on that
									// layout when it indexes the data arrays.
									int n1 = QueryExecutor.GatherEntity(ids1, tables1refs, tables1id, e1iter);
									int n2 = QueryExecutor.GatherEntity(ids2, tables2refs, tables2id, e2iter);
									// The join buffers are rented only when at least one side
									// gathered something.
									if ((n1 + n2) > 0) {
										var joinIds1 = queryExecutor.GetIDBuffer();
										var joinRef1 = queryExecutor.GetIdxBuffer();
										var joinRef2 = queryExecutor.GetIdxBuffer();
										var refs1 = queryExecutor.GetJoinIdxBuffer();
										var refs2 = queryExecutor.GetJoinIdxBuffer();
										try {
											// refs1 starts as the identity, so row i refers to
											// position i of ids1.
											for (int i = 0; i < n1; ++i)
												refs1[i, 0] = i;
											// FillIDReferences reads refs1 and writes joinIds1 and
											// refs2. The loop below treats refs2[r, 0] as the ids1
											// position behind joinIds1 row r, which is how a join
											// result is mapped back to entity 1.
											queryExecutor.FillIDReferences(joinIds1, n1, refs1, refs2, 0, t1c1.ids, tables1refs[0], 1);

											// Join returns the number of matched pairs.
											// joinRef1[i] indexes joinIds1 and refs2, and
											// joinRef2[i] indexes ids2. For example, joinRef1 =
											// [1, 2] and joinRef2 = [0, 1] give n = 2 and two
											// callbacks.
											int n = QueryExecutor.Join(joinIds1, n1, ids2, n2, joinRef1, joinRef2);
											for (int i = 0; i < n; ++i) {
												var iA = joinRef1[i];
												var iC1 = refs2[iA, 0];
												var iD = joinRef2[i];
												// Each ref reaches into a table's data array through
												// the row gathered for that table, so f edits
												// components in place.
												f(gs, ids1[iC1], ref t1c1.data[tables1refs[0][iC1]], ids2[iD], ref t2c1.data[tables2refs[0][iD]], ref t2c2.data[tables2refs[1][iD]]);
											}
										} catch (QueryExecutor.HandledException) {
											// A HandledException has already been passed to
											// HandleException, so it is rethrown unchanged to
											// avoid reporting it twice.
											throw;
										} catch (Exception ex) {
											// Any other exception, including one thrown by f, is
											// reported once and wrapped. The outer catch then sees
											// a HandledException and only rethrows it.
											queryExecutor.HandleException(ex);
											throw new QueryExecutor.HandledException(ex);
										} finally {
											// Buffers are returned in reverse order of renting,
											// and finally returns them even when f throws.
											queryExecutor.ReleaseJoinIdxBuffer(refs2);
											queryExecutor.ReleaseJoinIdxBuffer(refs1);
											queryExecutor.ReleaseIdxBuffer(joinRef2);
											queryExecutor.ReleaseIdxBuffer(joinRef1);
											queryExecutor.ReleaseIDBuffer(joinIds1);
										}
									}
								} catch (QueryExecutor.HandledException) {
									throw;
								} catch(Exception ex) {
									queryExecutor.HandleException(ex);
									throw new QueryExecutor.HandledException(ex);
								} finally {
									// These outer buffers are released after the inner join
									// buffers, covering both normal exit and exceptions.
									queryExecutor.ReleaseIDBuffer(ids2);
									queryExecutor.ReleaseIDBuffer(ids1);
									queryExecutor.ReleaseIdxBufferList(tables2refs, tables2id.Length);
									queryExecutor.ReleaseIdxBufferList(tables1refs, tables1id.Length);
								}
							}
							/// <summary>
							/// Entity ids are passed by value and components by ref, so f writes
							/// straight into the tables. gs carries caller state through without
							/// needing a closure.
							/// </summary>
							public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);
						}
						/// <summary>
						/// Builder stage that adds a third entity, joined to entity 2 by entity id.
						/// It keeps the entity 2 stage so later stages can reach the first two
						/// entities' tables.
						/// </summary>
						public class Entity3JoinTo2ByID<TS3> where TS3 : new() {
							public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2> e2c;
							public Entity3JoinTo2ByID(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2> e2c) { this.e2c = e2c; }
							/// <summary>
							/// Picks entity 3's single component table and moves to the stage that
							/// can be prepared.
							/// </summary>
							public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new() {
								return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1>(this, table1);
							}
							/// <summary>
							/// Holds the delegate that yields entity 3's table from a TS3, plus the
							/// link back up the builder chain.
							/// </summary>
							public class E3Components1c<E3C1> where E3C1 : IComponent, new() {
								public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2ByID<TS3> parent;
								public Func<TS3, Table<E3C1>> table1;
								public E3Components1c(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2ByID<TS3> parent, Func<TS3, Table<E3C1>> table1) {
									this.parent = parent;
									this.table1 = table1;
								}
								/// <summary>
								/// Each call creates a new Prepared with its own iterators and id
								/// slots.
								/// </summary>
								public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor) { return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1>.Prepared(queryExecutor, this); }
								public class Prepared {
									public QueryExecutor queryExecutor;
									public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1> e3c;
									private IEnumerator<int>[] e1iter;
									private ulong[][] tables1id;
									private IndexEnumerator<E1C1> e1c1iter;
									private IEnumerator<int>[] e2iter;
									private ulong[][] tables2id;
									private IndexEnumerator<E2C1> e2c1iter;
									private IndexEnumerator<E2C2> e2c2iter;
									private IEnumerator<int>[] e3iter;
									private ulong[][] tables3id;
									private IndexEnumerator<E3C1> e3c1iter;
									/// <summary>
									/// Same layout as the two-entity Prepared, plus one slot for
									/// entity 3's table.
									/// </summary>
									public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1> e3c) {
										this.queryExecutor = queryExecutor;
										this.e3c = e3c;
										var e1c = e3c.parent.e2c.parent.e1c;
										e1iter = new IEnumerator<int>[1];
										tables1id = new ulong[1][];
										e1c1iter = new IndexEnumerator<E1C1>();
										e1iter[0] = e1c1iter;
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
									}
									/// <summary>
									/// Runs two joins in sequence, both keyed on entity id: entity
									/// 1 against entity 2, then each matched pair against entity 3.
									/// </summary>
									public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
										var t1c1 = e1c.table1(ts1);
										tables1id[0] = t1c1.ids;
										e1c1iter.Reset(t1c1);
										if (!e1c1iter.MoveNext())
											return;

										var t2c1 = e2c.table1(ts2);
										tables2id[0] = t2c1.ids;
										e2c1iter.Reset(t2c1);
										if (!e2c1iter.MoveNext())
											return;
										var t2c2 = e2c.table2(ts2);
										tables2id[1] = t2c2.ids;
										e2c2iter.Reset(t2c2);
										if (!e2c2iter.MoveNext())
											return;
										// Entity 3's table is checked last. If it is empty, the
										// method returns before any buffer is rented.
										var t3c1 = e3c.table1(ts3);
										tables3id[0] = t3c1.ids;
										e3c1iter.Reset(t3c1);
										if (!e3c1iter.MoveNext())
											return;

										var tables1refs = queryExecutor.GetIdxBufferList(tables1id.Length);
										var tables2refs = queryExecutor.GetIdxBufferList(tables2id.Length);
										var tables3refs = queryExecutor.GetIdxBufferList(tables3id.Length);

										var ids1 = queryExecutor.GetIDBuffer();
										var ids2 = queryExecutor.GetIDBuffer();
										var ids3 = queryExecutor.GetIDBuffer();
										try {
											int n1 = QueryExecutor.GatherEntity(ids1, tables1refs, tables1id, e1iter);
											int n2 = QueryExecutor.GatherEntity(ids2, tables2refs, tables2id, e2iter);
											// n3 is the number of entity 3 rows in ids3, with row
											// indices in tables3refs[0].
											int n3 = QueryExecutor.GatherEntity(ids3, tables3refs, tables3id, e3iter);
											if ((n1 + n2 + n3) > 0) {
												var joinIds1 = queryExecutor.GetIDBuffer();
												var joinRef1 = queryExecutor.GetIdxBuffer();
												var joinRef2 = queryExecutor.GetIdxBuffer();
												var refs1 = queryExecutor.GetJoinIdxBuffer();
												var refs2 = queryExecutor.GetJoinIdxBuffer();
												try {
													for (int i = 0; i < n1; ++i)
														refs1[i, 0] = i;
													queryExecutor.FillIDReferences(joinIds1, n1, refs1, refs2, 0, t1c1.ids, tables1refs[0], 1);

													// First join: entity 1 ids from joinIds1 against
													// entity 2 ids.
													int n = QueryExecutor.Join(joinIds1, n1, ids2, n2, joinRef1, joinRef2);
													// Packs each matched pair into a two-column row of
													// refs1. Column 0 holds the ids1 position, recovered
													// through refs2 because joinIds1 order can differ
													// from ids1 order. Column 1 holds the ids2 position.
													// refs1 can be overwritten here because this loop
													// reads only refs2 and the join buffers.
													for (int i = 0; i < n; ++i) {
														var iB = joinRef1[i];
														refs1[i, 0] = refs2[iB, 0];
														refs1[i, 1] = joinRef2[i];
													}
													// The second FillIDReferences uses column 1 (the
													// entity 2 position), looks ids up in t2c1.ids
													// through tables2refs[0], and passes a width of 2.
													// The loop below then reads both columns from refs2
													// alongside the new joinIds1.
													queryExecutor.FillIDReferences(joinIds1, n, refs1, refs2, 1, t2c1.ids, tables2refs[0], 2);

													// joinRef1 and joinRef2 are reused because the first
													// join's contents were consumed by the loop above.
													// n_ counts triples.
													int n_ = QueryExecutor.Join(joinIds1, n, ids3, n3, joinRef1, joinRef2);
													for (int i = 0; i < n_; ++i) {
														var iA = joinRef1[i];
														// Row iA of refs2 carries both earlier positions:
														// column 0 for entity 1 and column 1 for entity 2.
														var iC1 = refs2[iA, 0];
														var iC2 = refs2[iA, 1];
														// iD indexes ids3 and tables3refs[0].
														var iD = joinRef2[i];
														f(gs, ids1[iC1], ref t1c1.data[tables1refs[0][iC1]], ids2[iC2], ref t2c1.data[tables2refs[0][iC2]], ref t2c2.data[tables2refs[1][iC2]], ids3[iD], ref t3c1.data[tables3refs[0][iD]]);
													}
												} catch (QueryExecutor.HandledException) {
													throw;
												} catch (Exception ex) {
													queryExecutor.HandleException(ex);
													throw new QueryExecutor.HandledException(ex);
												} finally {
													// Same release order as in the two-entity case; the
													// three-entity outer finally also returns the ids3
													// and tables3refs buffers.
													queryExecutor.ReleaseJoinIdxBuffer(refs2);
													queryExecutor.ReleaseJoinIdxBuffer(refs1);
													queryExecutor.ReleaseIdxBuffer(joinRef2);
													queryExecutor.ReleaseIdxBuffer(joinRef1);
													queryExecutor.ReleaseIDBuffer(joinIds1);
												}
											}
										} catch (QueryExecutor.HandledException) {
											throw;
										} catch (Exception ex) {
											queryExecutor.HandleException(ex);
											throw new QueryExecutor.HandledException(ex);
										} finally {
											queryExecutor.ReleaseIDBuffer(ids3);
											queryExecutor.ReleaseIDBuffer(ids2);
											queryExecutor.ReleaseIDBuffer(ids1);
											queryExecutor.ReleaseIdxBufferList(tables3refs, tables3id.Length);
											queryExecutor.ReleaseIdxBufferList(tables2refs, tables2id.Length);
											queryExecutor.ReleaseIdxBufferList(tables1refs, tables1id.Length);
										}
									}
									public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1);
								}
							}
						}
						public partial class Entity3JoinTo2By2<TS3> where TS3 : new() {
							/// <summary>
							/// Entity 2 stage whose tables supply both the entity 2 rows and the
							/// join key.
							/// </summary>
							public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2> e2c;
							public Func<TS2, Table<E2C2>> joinTable;
							/// <summary>
							/// Turns an E2C2 component into a ulong. The two-table Prepared below
							/// joins entity 3's ids against this value instead of against entity
							/// 2's own id.
							/// </summary>
							public Func<E2C2, ulong> key;
							public Entity3JoinTo2By2(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2> e2c, Func<TS2, Table<E2C2>> joinTable, Func<E2C2, ulong> key) {
								this.e2c = e2c;
								this.joinTable = joinTable;
								this.key = key;
							}
							/// <summary>
							/// Overload for entity 3 with two component tables; only entities that
							/// have a row in both are gathered.
							/// </summary>
							public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) where E3C1 : IComponent, new() where E3C2 : IComponent, new() {
								return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components2cc<E3C1, E3C2>(this, table1, table2);
							}
							/// <summary>
							/// Overload for entity 3 with a single component table; that stage can
							/// also chain a fourth entity.
							/// </summary>
							public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new() {
								return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1>(this, table1);
							}
							/// <summary>
							/// Holds entity 3's two table delegates and the link back to the
							/// key-based join stage.
							/// </summary>
							public class E3Components2cc<E3C1, E3C2> where E3C1 : IComponent, new() where E3C2 : IComponent, new() {
								public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3> parent;
								public Func<TS3, Table<E3C1>> table1;
								public Func<TS3, Table<E3C2>> table2;
								public E3Components2cc(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) {
									this.parent = parent;
									this.table1 = table1;
									this.table2 = table2;
								}
								public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components2cc<E3C1, E3C2>.Prepared Prepare(QueryExecutor queryExecutor) { return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components2cc<E3C1, E3C2>.Prepared(queryExecutor, this); }
								public class Prepared {
									public QueryExecutor queryExecutor;
									public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components2cc<E3C1, E3C2> e3c;
									private IEnumerator<int>[] e1iter;
									private ulong[][] tables1id;
									private IndexEnumerator<E1C1> e1c1iter;
									private IEnumerator<int>[] e2iter;
									private ulong[][] tables2id;
									private IndexEnumerator<E2C1> e2c1iter;
									private IndexEnumerator<E2C2> e2c2iter;
									private IEnumerator<int>[] e3iter;
									private ulong[][] tables3id;
									private IndexEnumerator<E3C1> e3c1iter;
									private IndexEnumerator<E3C2> e3c2iter;
									/// <summary>
									/// Entity 3 gets two slots here, in the order table1 then
									/// table2, matching tables3refs[0] and [1] in Exec.
									/// </summary>
									public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components2cc<E3C1, E3C2> e3c) {
										this.queryExecutor = queryExecutor;
										this.e3c = e3c;
										var e1c = e3c.parent.e2c.parent.e1c;
										e1iter = new IEnumerator<int>[1];
										tables1id = new ulong[1][];
										e1c1iter = new IndexEnumerator<E1C1>();
										e1iter[0] = e1c1iter;
										e2iter = new IEnumerator<int>[2];
										tables2id = new ulong[2][];
										e2c1iter = new IndexEnumerator<E2C1>();
										e2iter[0] = e2c1iter;
										e2c2iter = new IndexEnumerator<E2C2>();
										e2iter[1] = e2c2iter;
										e3iter = new IEnumerator<int>[2];
										tables3id = new ulong[2][];
										e3c1iter = new IndexEnumerator<E3C1>();
										e3iter[0] = e3c1iter;
										e3c2iter = new IndexEnumerator<E3C2>();
										e3iter[1] = e3c2iter;
									}
									/// <summary>
									/// Same two-join flow as the id-based version, except that the
									/// second join key comes from entity 2's E2C2 component through
									/// key.
									/// </summary>
									public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
										var t1c1 = e1c.table1(ts1);
										tables1id[0] = t1c1.ids;
										e1c1iter.Reset(t1c1);
										if (!e1c1iter.MoveNext())
											return;

										var t2c1 = e2c.table1(ts2);
										tables2id[0] = t2c1.ids;
										e2c1iter.Reset(t2c1);
										if (!e2c1iter.MoveNext())
											return;
										var t2c2 = e2c.table2(ts2);
										tables2id[1] = t2c2.ids;
										e2c2iter.Reset(t2c2);
										if (!e2c2iter.MoveNext())
											return;
										var t3c1 = e3c.table1(ts3);
										tables3id[0] = t3c1.ids;
										e3c1iter.Reset(t3c1);
										if (!e3c1iter.MoveNext())
											return;
										// Entity 3's second table is checked last; if it is empty,
										// nothing is gathered or joined.
										var t3c2 = e3c.table2(ts3);
										tables3id[1] = t3c2.ids;
										e3c2iter.Reset(t3c2);
										if (!e3c2iter.MoveNext())
											return;

										var tables1refs = queryExecutor.GetIdxBufferList(tables1id.Length);
										var tables2refs = queryExecutor.GetIdxBufferList(tables2id.Length);
										var tables3refs = queryExecutor.GetIdxBufferList(tables3id.Length);

										var ids1 = queryExecutor.GetIDBuffer();
										var ids2 = queryExecutor.GetIDBuffer();
										var ids3 = queryExecutor.GetIDBuffer();
										try {
											int n1 = QueryExecutor.GatherEntity(ids1, tables1refs, tables1id, e1iter);
											int n2 = QueryExecutor.GatherEntity(ids2, tables2refs, tables2id, e2iter);
											// GatherEntity keeps only entities present in both of
											// entity 3's tables, giving one tables3refs column per
											// table.
											int n3 = QueryExecutor.GatherEntity(ids3, tables3refs, tables3id, e3iter);
											if ((n1 + n2 + n3) > 0) {
												var joinIds1 = queryExecutor.GetIDBuffer();
												var joinRef1 = queryExecutor.GetIdxBuffer();
												var joinRef2 = queryExecutor.GetIdxBuffer();
												var refs1 = queryExecutor.GetJoinIdxBuffer();
												var refs2 = queryExecutor.GetJoinIdxBuffer();
												try {
													for (int i = 0; i < n1; ++i)
														refs1[i, 0] = i;
													queryExecutor.FillIDReferences(joinIds1, n1, refs1, refs2, 0, t1c1.ids, tables1refs[0], 1);

													int n = QueryExecutor.Join(joinIds1, n1, ids2, n2, joinRef1, joinRef2);
													for (int i = 0; i < n; ++i) {
														var iB = joinRef1[i];
														refs1[i, 0] = refs2[iB, 0];
														refs1[i, 1] = joinRef2[i];
													}
													// Unlike the id-based variant, this builds joinIds1
													// by applying key to entity 2's E2C2 components,
													// read from t2c2.data through tables2refs[1]. An
													// entity 3 therefore matches when its id equals that
													// stored value. For example, if an entity 2's E2C2
													// yields 42, it pairs with the entity 3 whose id is
													// 42.
													queryExecutor.FillReferences(joinIds1, n, refs1, refs2, 1, t2c2.data, tables2refs[1], e3c.parent.key, 2);

													// n_ counts entity 1 / entity 2 / entity 3 triples.
													int n_ = QueryExecutor.Join(joinIds1, n, ids3, n3, joinRef1, joinRef2);
													for (int i = 0; i < n_; ++i) {
														var iA = joinRef1[i];
														var iC1 = refs2[iA, 0];
														var iC2 = refs2[iA, 1];
														var iD = joinRef2[i];
														// Each of the eight refs and ids comes from a
														// different gathered row, so every component edit
														// lands in its own table.
														f(gs, ids1[iC1], ref t1c1.data[tables1refs[0][iC1]], ids2[iC2], ref t2c1.data[tables2refs[0][iC2]], ref t2c2.data[tables2refs[1][iC2]], ids3[iD], ref t3c1.data[tables3refs[0][iD]], ref t3c2.data[tables3refs[1][iD]]);
													}
												} catch (QueryExecutor.HandledException) {
													throw;
												} catch (Exception ex) {
													queryExecutor.HandleException(ex);
													throw new QueryExecutor.HandledException(ex);
												} finally {
													queryExecutor.ReleaseJoinIdxBuffer(refs2);
													queryExecutor.ReleaseJoinIdxBuffer(refs1);
													queryExecutor.ReleaseIdxBuffer(joinRef2);
													queryExecutor.ReleaseIdxBuffer(joinRef1);
													queryExecutor.ReleaseIDBuffer(joinIds1);
												}
											}
										} catch (QueryExecutor.HandledException) {
											throw;
										} catch (Exception ex) {
											queryExecutor.HandleException(ex);
											throw new QueryExecutor.HandledException(ex);
										} finally {
											queryExecutor.ReleaseIDBuffer(ids3);
											queryExecutor.ReleaseIDBuffer(ids2);
											queryExecutor.ReleaseIDBuffer(ids1);
											queryExecutor.ReleaseIdxBufferList(tables3refs, tables3id.Length);
											queryExecutor.ReleaseIdxBufferList(tables2refs, tables2id.Length);
											queryExecutor.ReleaseIdxBufferList(tables1refs, tables1id.Length);
										}
									}
									public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);
								}
							}
							public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
								/// <summary>
								/// The back link gives this stage access to the entity 2 tables and
								/// key.
								/// </summary>
								public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3> parent;
								public Func<TS3, Table<E3C1>> table1;
								public E3Components1c(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3> parent, Func<TS3, Table<E3C1>> table1) {
									this.parent = parent;
									this.table1 = table1;
								}
								public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor) { return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1>.Prepared(queryExecutor, this); }
								/// <summary>
								/// Starts a fourth-entity stage that joins on a ulong taken by key
								/// from entity 3's E3C1 components.
								/// </summary>
								public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1>.Entity4JoinTo3By1<TS4> Join<TS4>(Func<TS3, Table<E3C1>> joinTable, Func<E3C1, ulong> key) where TS4 : new() {
									return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>(this, joinTable, key);
								}
								public partial class Prepared {
									public QueryExecutor queryExecutor;
									public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1> e3c;
									private IEnumerator<int>[] e1iter;
									private ulong[][] tables1id;
									private IndexEnumerator<E1C1> e1c1iter;
									private IEnumerator<int>[] e2iter;
									private ulong[][] tables2id;
									private IndexEnumerator<E2C1> e2c1iter;
									private IndexEnumerator<E2C2> e2c2iter;
									private IEnumerator<int>[] e3iter;
									private ulong[][] tables3id;
									private IndexEnumerator<E3C1> e3c1iter;
									/// <summary>
									/// Fixes the slot layout in the order one, two, one for
									/// entities 1, 2 and 3, matching the other Prepared classes, so
									/// an Exec written for this stage can index tables*refs the
									/// same way.
									/// </summary>
									public Prepared(QueryExecutor queryExecutor, Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1> e3c) {
										this.queryExecutor = queryExecutor;
										this.e3c = e3c;
										var e1c = e3c.parent.e2c.parent.e1c;
										e1iter = new IEnumerator<int>[1];
										tables1id = new ulong[1][];
										e1c1iter = new IndexEnumerator<E1C1>();
										e1iter[0] = e1c1iter;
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
