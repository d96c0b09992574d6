/*
 * Builds typed queries as a chain of objects: an entity-1 selection stores one table getter per
 * component and can be joined to an entity-2 selection, either through a key function on an
 * entity-1 component or by ID. Prepare binds a QueryExecutor and creates enumerators once, and
 * Exec reuses them on each run. Exec fetches tables from the state objects and stops early if any
 * table's enumerator yields nothing. Otherwise it gathers id and row-index streams into buffers
 * rented from the executor, joins the two streams when there are two entities, and calls the
 * processor with refs into table data. Exceptions other than HandledException are passed to the
 * executor and then wrapped, so enclosing levels rethrow them without handling them again.
 */
using System.Collections.Generic;

namespace ES {
	public partial class Query {
		public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
			public partial class E1Components2tc<E1C1, E1C2>
				where E1C1 : IComponent, new()
				where E1C2 : IComponent, new() {
				public partial class Entity2JoinTo1By2<TS2>
					where TS2 : new() {
					public partial class E2Components1c<E2C1>
						where E2C1 : IComponent, new() {
						public E2Components1c(E1Components2tc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent, System.Func<TS2, Table<E2C1>> table1) {
							this.parent = parent;
							this.table1 = table1;
						}
						public Prepared Prepare(QueryExecutor queryExecutor) {
							// Each call builds a new Prepared with its own enumerators; one
							// Prepared resets and reuses those enumerators on every Exec.
							return new Prepared(queryExecutor, this);
						}
						public class Prepared {
							public QueryExecutor queryExecutor;
							public E1Components2tc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1> e2c;
							/// <summary>
							/// Holds the same enumerator objects as e1c1iter and e1c2iter, in table
							/// order. GatherEntity can walk them uniformly while Exec resets them
							/// through their concrete types; slot k matches tables1id[k].
							/// </summary>
							IEnumerator<int>[] e1iter;
							/// <summary>
							/// Refilled on each Exec with the ids array of the k-th entity-1 table,
							/// so it always follows the tables returned for the current ts1.
							/// </summary>
							ulong[][] tables1id;
							FilteredTimeIndexEnumerator<E1C1> e1c1iter;
							IndexEnumerator<E1C2> e1c2iter;
							IEnumerator<int>[] e2iter;
							ulong[][] tables2id;
							IndexEnumerator<E2C1> e2c1iter;
							public Prepared(QueryExecutor queryExecutor, E1Components2tc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components1c<E2C1> e2c) {
								this.queryExecutor = queryExecutor;
								this.e2c = e2c;
								// The entity-1 table getters and filter1 are reached through the
								// join parent, not stored on this selection.
								var e1c = e2c.parent.e1c;
								e1iter = new IEnumerator<int>[2];
								tables1id = new ulong[2][];
								// Only the first entity-1 component gets a time filter; the
								// enumerator is built once with filter1 and receives the time on
								// each Reset.
								e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
								e1iter[0] = e1c1iter;
								e1c2iter = new IndexEnumerator<E1C2>();
								e1iter[1] = e1c2iter;
								e2iter = new IEnumerator<int>[1];
								tables2id = new ulong[1][];
								e2c1iter = new IndexEnumerator<E2C1>();
								e2iter[0] = e2c1iter;
							}
							/// <summary>
							/// ts1 supplies the entity-1 tables and ts2 the entity-2 tables; time
							/// reaches only the first entity-1 enumerator. f runs once per matched
							/// pair returned by the join.
							/// </summary>
							public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, int time, Processor<GS> f) {
								var e1c = e2c.parent.e1c;
								var tables1 = e1c.table1(ts1);
								tables1id[0] = tables1.ids;
								e1c1iter.Reset(tables1, time);
								// Each enumerator is advanced once before any buffer is rented. If
								// a table yields nothing, Exec returns without calling f, and
								// there is nothing to release because the try blocks start only
								// after renting. Later table getters are not called at all.
								if (!e1c1iter.MoveNext()) {
									return;
								}
								var tables1_2 = e1c.table2(ts1);
								tables1id[1] = tables1_2.ids;
								e1c2iter.Reset(tables1_2);
								if (!e1c2iter.MoveNext()) {
									return;
								}
								var tables2 = e2c.table1(ts2);
								tables2id[0] = tables2.ids;
								e2c1iter.Reset(tables2);
								if (!e2c1iter.MoveNext()) {
									return;
								}
								// One index buffer per table: two for entity 1 and one for entity
								// 2. The finally block releases the lists with these same counts.
								var idx1 = queryExecutor.GetIdxBufferList(2);
								var idx1r2 = queryExecutor.GetIdxBufferList(1);
								var idbuff1 = queryExecutor.GetIDBuffer();
								var idbuff2 = queryExecutor.GetIDBuffer();
								try {
									// get entity streams
									int n1 = QueryExecutor.GatherEntity(idbuff1, idx1, tables1id, e1iter);
									// Each call returns a count and fills an id buffer and an
									// index list. As the processor call shows, idbuff1[i] is the
									// id of the i-th gathered entity and idx1[k][i] is its row in
									// the k-th table's data.
									int n2 = QueryExecutor.GatherEntity(idbuff2, idx1r2, tables2id, e2iter);
									// The join stage is skipped only when both streams are empty.
									if (n1 + n2 > 0) {
										var idrefs = queryExecutor.GetIDBuffer();
										var idjoinidx = queryExecutor.GetIdxBuffer();
										var jref2idxbuff = queryExecutor.GetIdxBuffer();
										var jrefbuff1 = queryExecutor.GetJoinIdxBuffer();
										var jrefbuff2 = queryExecutor.GetJoinIdxBuffer();
										try {
											// Seeds column 0 with each entity-1 stream position;
											// for example, n1 = 3 fills rows 0, 1 and 2 with 0, 1
											// and 2. The loop below reads column 0 of jrefbuff2
											// rows back as the entity-1 position.
											for (int i = 0; i < n1; i++) {
												jrefbuff1[i, 0] = i;
											}
											// Passes in the E1C2 table data, the row indices
											// idx1[1] that locate each gathered entity in that
											// table, and the parent's key function. This is the
											// entity-1 side of the join.
											queryExecutor.FillReferences(idrefs, n1, jrefbuff1, jrefbuff2, 0, tables1_2.data, idx1[1], e2c.parent.key, 1);
											int sz;
											// Returns the number of matches. For match i,
											// jref2idxbuff[i] selects a row of jrefbuff2 and
											// idjoinidx[i] a position in the entity-2 stream, as
											// the loop below reads them.
											sz = QueryExecutor.Join(idrefs, n1, idbuff2, n2, jref2idxbuff, idjoinidx);
											for (int i = 0; i < sz; i++) {
												// Example: if jref2idxbuff[i] = 4, jrefbuff2[4, 0] =
												// 1 and idjoinidx[i] = 0, then f receives entity-1
												// entry 1 with rows idx1[0][1] and idx1[1][1], and
												// entity-2 entry 0 with row idx1r2[0][0].
												int j = jref2idxbuff[i];
												int e1idx = jrefbuff2[j, 0];
												int jref2idx = idjoinidx[i];
												// Components are passed by ref, so the processor
												// edits the table storage in place rather than a
												// copy.
												f(gs, idbuff1[e1idx], ref tables1.data[idx1[0][e1idx]], ref tables1_2.data[idx1[1][e1idx]], idbuff2[jref2idx], ref tables2.data[idx1r2[0][jref2idx]]);
											}
										} catch (QueryExecutor.HandledException) {
											// An exception that is already wrapped is rethrown
											// untouched, so the executor sees each failure only
											// once.
											throw;
										} catch (System.Exception e) {
											// Any other exception goes to the executor first and
											// is then wrapped, so the outer catch rethrows it
											// instead of handling it again.
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										} finally {
											// Returns the five join buffers in the reverse of the
											// order they were rented, on both success and failure.
											queryExecutor.ReleaseJoinIdxBuffer(jrefbuff2);
											queryExecutor.ReleaseJoinIdxBuffer(jrefbuff1);
											queryExecutor.ReleaseIdxBuffer(jref2idxbuff);
											queryExecutor.ReleaseIdxBuffer(idjoinidx);
											queryExecutor.ReleaseIDBuffer(idrefs);
										}
									}
								} catch (QueryExecutor.HandledException) {
									throw;
								} catch (System.Exception e) {
									queryExecutor.HandleException(e);
									throw new QueryExecutor.HandledException(e);
								} finally {
									// Also returns buffers in reverse order; the list counts 1 and
									// 2 match those used when renting.
									queryExecutor.ReleaseIDBuffer(idbuff2);
									queryExecutor.ReleaseIDBuffer(idbuff1);
									queryExecutor.ReleaseIdxBufferList(idx1r2, 1);
									queryExecutor.ReleaseIdxBufferList(idx1, 2);
								}
							}
							/// <summary>
							/// Arguments arrive as the entity-1 id and its components, followed by
							/// the entity-2 id and its component.
							/// </summary>
							public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1);
						}
					}
					public class E2Components2cc<E2C1, E2C2>
						where E2C1 : IComponent, new()
						where E2C2 : IComponent, new() {
						public E1Components2tc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent;
						public System.Func<TS2, Table<E2C1>> table1;
						public System.Func<TS2, Table<E2C2>> table2;
						public E2Components2cc(E1Components2tc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent, System.Func<TS2, Table<E2C1>> table1, System.Func<TS2, Table<E2C2>> table2) {
							this.parent = parent;
							this.table1 = table1;
							this.table2 = table2;
						}
						public Prepared Prepare(QueryExecutor queryExecutor) {
							// Same flow as the one-component variant, with a second entity-2 table
							// added.
							return new Prepared(queryExecutor, this);
						}
						public class Prepared {
							public QueryExecutor queryExecutor;
							public E1Components2tc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2> e2c;
							IEnumerator<int>[] e1iter;
							ulong[][] tables1id;
							FilteredTimeIndexEnumerator<E1C1> e1c1iter;
							IndexEnumerator<E1C2> e1c2iter;
							IEnumerator<int>[] e2iter;
							ulong[][] tables2id;
							IndexEnumerator<E2C1> e2c1iter;
							IndexEnumerator<E2C2> e2c2iter;
							public Prepared(QueryExecutor queryExecutor, E1Components2tc<E1C1, E1C2>.Entity2JoinTo1By2<TS2>.E2Components2cc<E2C1, E2C2> e2c) {
								this.queryExecutor = queryExecutor;
								this.e2c = e2c;
								var e1c = e2c.parent.e1c;
								e1iter = new IEnumerator<int>[2];
								tables1id = new ulong[2][];
								e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
								e1iter[0] = e1c1iter;
								e1c2iter = new IndexEnumerator<E1C2>();
								e1iter[1] = e1c2iter;
								// Entity 2 has two tables here, so its enumerator and id arrays
								// have two slots.
								e2iter = new IEnumerator<int>[2];
								tables2id = new ulong[2][];
								e2c1iter = new IndexEnumerator<E2C1>();
								e2iter[0] = e2c1iter;
								e2c2iter = new IndexEnumerator<E2C2>();
								e2iter[1] = e2c2iter;
							}
							public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, int time, Processor<GS> f) {
								var e1c = e2c.parent.e1c;
								var tables1 = e1c.table1(ts1);
								tables1id[0] = tables1.ids;
								e1c1iter.Reset(tables1, time);
								if (!e1c1iter.MoveNext()) {
									return;
								}
								var tables1_2 = e1c.table2(ts1);
								tables1id[1] = tables1_2.ids;
								e1c2iter.Reset(tables1_2);
								if (!e1c2iter.MoveNext()) {
									return;
								}
								var tables2 = e2c.table1(ts2);
								tables2id[0] = tables2.ids;
								e2c1iter.Reset(tables2);
								if (!e2c1iter.MoveNext()) {
									return;
								}
								// A fourth early exit: an empty E2C2 table also ends Exec before
								// any buffer is rented.
								var tables2_2 = e2c.table2(ts2);
								tables2id[1] = tables2_2.ids;
								e2c2iter.Reset(tables2_2);
								if (!e2c2iter.MoveNext()) {
									return;
								}
								var idx1 = queryExecutor.GetIdxBufferList(2);
								// Rented with count 2 because entity 2 has two tables; the finally
								// block releases it with the same count.
								var idx1r2 = queryExecutor.GetIdxBufferList(2);
								var idbuff1 = queryExecutor.GetIDBuffer();
								var idbuff2 = queryExecutor.GetIDBuffer();
								try {
									// get entity streams
									int n1 = QueryExecutor.GatherEntity(idbuff1, idx1, tables1id, e1iter);
									int n2 = QueryExecutor.GatherEntity(idbuff2, idx1r2, tables2id, e2iter);
									if (n1 + n2 > 0) {
										var idrefs = queryExecutor.GetIDBuffer();
										var idjoinidx = queryExecutor.GetIdxBuffer();
										var jref2idxbuff = queryExecutor.GetIdxBuffer();
										var jrefbuff1 = queryExecutor.GetJoinIdxBuffer();
										var jrefbuff2 = queryExecutor.GetJoinIdxBuffer();
										try {
											for (int i = 0; i < n1; i++) {
												jrefbuff1[i, 0] = i;
											}
											// The join still uses the E1C2 rows of entity 1;
											// adding E2C2 does not change the key side.
											queryExecutor.FillReferences(idrefs, n1, jrefbuff1, jrefbuff2, 0, tables1_2.data, idx1[1], e2c.parent.key, 1);
											int sz;
											sz = QueryExecutor.Join(idrefs, n1, idbuff2, n2, jref2idxbuff, idjoinidx);
											for (int i = 0; i < sz; i++) {
												int j = jref2idxbuff[i];
												int e1idx = jrefbuff2[j, 0];
												int jref2idx = idjoinidx[i];
												// The E2C2 row for a match comes from idx1r2[1], at
												// the same entity-2 position as the E2C1 row.
												f(gs, idbuff1[e1idx], ref tables1.data[idx1[0][e1idx]], ref tables1_2.data[idx1[1][e1idx]], idbuff2[jref2idx], ref tables2.data[idx1r2[0][jref2idx]], ref tables2_2.data[idx1r2[1][jref2idx]]);
											}
										} catch (QueryExecutor.HandledException) {
											throw;
										} catch (System.Exception e) {
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										} finally {
											queryExecutor.ReleaseJoinIdxBuffer(jrefbuff2);
											queryExecutor.ReleaseJoinIdxBuffer(jrefbuff1);
											queryExecutor.ReleaseIdxBuffer(jref2idxbuff);
											queryExecutor.ReleaseIdxBuffer(idjoinidx);
											queryExecutor.ReleaseIDBuffer(idrefs);
										}
									}
								} catch (QueryExecutor.HandledException) {
									throw;
								} catch (System.Exception e) {
									queryExecutor.HandleException(e);
									throw new QueryExecutor.HandledException(e);
								} finally {
									queryExecutor.ReleaseIDBuffer(idbuff2);
									queryExecutor.ReleaseIDBuffer(idbuff1);
									// Count 2 here, unlike the one-component variant, which uses
									// 1.
									queryExecutor.ReleaseIdxBufferList(idx1r2, 2);
									queryExecutor.ReleaseIdxBufferList(idx1, 2);
								}
							}
							public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);
						}
					}
				}
			}
			public partial class E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>
				where E1C1 : IComponent, new()
				where E1C2 : IComponent, new()
				where E1C3 : IComponent, new()
				where E1C4 : IComponent, new()
				where E1C5 : IComponent, new() {
				public Entity1JoinTo0By0<TS1> parent;
				public System.Func<TS1, Table<E1C1>> table1;
				public System.Func<TS1, Table<E1C2>> table2;
				public System.Func<TS1, Table<E1C3>> table3;
				public System.Func<TS1, Table<E1C4>> table4;
				public System.Func<TS1, Table<E1C5>> table5;
				public E1Components5ccccc(Entity1JoinTo0By0<TS1> parent, System.Func<TS1, Table<E1C1>> table1, System.Func<TS1, Table<E1C2>> table2, System.Func<TS1, Table<E1C3>> table3, System.Func<TS1, Table<E1C4>> table4, System.Func<TS1, Table<E1C5>> table5) {
					// Stores one table getter per component; they are called only inside Exec,
					// once the state object is known.
					this.parent = parent;
					this.table1 = table1;
					this.table2 = table2;
					this.table3 = table3;
					this.table4 = table4;
					this.table5 = table5;
				}
				public Prepared Prepare(QueryExecutor queryExecutor) {
					return new Prepared(queryExecutor, this);
				}
				public Entity2JoinTo1By5<TS2> Join<TS2>(System.Func<TS1, Table<E1C5>> joinTable, System.Func<E1C5, ulong> key) where TS2 : new() {
					return new Entity2JoinTo1By5<TS2>(this, joinTable, key);
				}
				public Entity2JoinTo1ByID<TS2> Join<TS2>() where TS2 : new() {
					return new Entity2JoinTo1ByID<TS2>(this);
				}
				public class Prepared {
					public QueryExecutor queryExecutor;
					public Entity1JoinTo0By0<TS1>.E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5> e1c;
					IEnumerator<int>[] e1iter;
					ulong[][] tables1id;
					IndexEnumerator<E1C1> e1c1iter;
					IndexEnumerator<E1C2> e1c2iter;
					IndexEnumerator<E1C3> e1c3iter;
					IndexEnumerator<E1C4> e1c4iter;
					IndexEnumerator<E1C5> e1c5iter;
					public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5> e1c) {
						this.queryExecutor = queryExecutor;
						this.e1c = e1c;
						// Five slots, and all five are plain IndexEnumerator: this selection
						// applies no time filter.
						e1iter = new IEnumerator<int>[5];
						tables1id = new ulong[5][];
						e1c1iter = new IndexEnumerator<E1C1>();
						e1iter[0] = e1c1iter;
						e1c2iter = new IndexEnumerator<E1C2>();
						e1iter[1] = e1c2iter;
						e1c3iter = new IndexEnumerator<E1C3>();
						e1iter[2] = e1c3iter;
						e1c4iter = new IndexEnumerator<E1C4>();
						e1iter[3] = e1c4iter;
						e1c5iter = new IndexEnumerator<E1C5>();
						e1iter[4] = e1c5iter;
					}
					/// <summary>
					/// There is no join and no time parameter; f runs once for each entity returned
					/// by GatherEntity.
					/// </summary>
					public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f) {
						var tables1 = e1c.table1(ts1);
						tables1id[0] = tables1.ids;
						e1c1iter.Reset(tables1);
						// Tables are fetched in order, and fetching stops at the first table whose
						// enumerator yields nothing.
						if (!e1c1iter.MoveNext()) {
							return;
						}
						var tables1_2 = e1c.table2(ts1);
						tables1id[1] = tables1_2.ids;
						e1c2iter.Reset(tables1_2);
						if (!e1c2iter.MoveNext()) {
							return;
						}
						var tables1_3 = e1c.table3(ts1);
						tables1id[2] = tables1_3.ids;
						e1c3iter.Reset(tables1_3);
						if (!e1c3iter.MoveNext()) {
							return;
						}
						var tables1_4 = e1c.table4(ts1);
						tables1id[3] = tables1_4.ids;
						e1c4iter.Reset(tables1_4);
						if (!e1c4iter.MoveNext()) {
							return;
						}
						var tables1_5 = e1c.table5(ts1);
						tables1id[4] = tables1_5.ids;
						e1c5iter.Reset(tables1_5);
						if (!e1c5iter.MoveNext()) {
							return;
						}
						// Buffers are rented only after all five checks pass, so an early return
						// needs no cleanup.
						var idx1 = queryExecutor.GetIdxBufferList(5);
						var idbuff1 = queryExecutor.GetIDBuffer();
						try {
							// get entity streams
							int n = QueryExecutor.GatherEntity(idbuff1, idx1, tables1id, e1iter);
							for (int i = 0; i < n; i++) {
								// For entity i, idx1[k][i] is its row in table k + 1; for example,
								// idx1[4][i] indexes tables1_5.data.
								f(gs, idbuff1[i], ref tables1.data[idx1[0][i]], ref tables1_2.data[idx1[1][i]], ref tables1_3.data[idx1[2][i]], ref tables1_4.data[idx1[3][i]], ref tables1_5.data[idx1[4][i]]);
							}
						} catch (QueryExecutor.HandledException) {
							// The same wrap-once rule as in the join queries; there is only one
							// level here.
							throw;
						} catch (System.Exception e) {
							queryExecutor.HandleException(e);
							throw new QueryExecutor.HandledException(e);
						} finally {
							queryExecutor.ReleaseIDBuffer(idbuff1);
							// Released with count 5, matching the rent call.
							queryExecutor.ReleaseIdxBufferList(idx1, 5);
						}
					}
					public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4, ref E1C5 e1c5);
				}
				public partial class Entity2JoinTo1By5<TS2> where TS2 : new() {
					/// <summary>
					/// Captured at construction: the entity-1 selection, the join table getter and
					/// the key function that maps an E1C5 component to a ulong.
					/// </summary>
					public Entity1JoinTo0By0<TS1>.E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5> e1c;
					public System.Func<TS1, Table<E1C5>> joinTable;
					public System.Func<E1C5, ulong> key;
					public Entity2JoinTo1By5(Entity1JoinTo0By0<TS1>.E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5> e1c, System.Func<TS1, Table<E1C5>> joinTable, System.Func<E1C5, ulong> key) {
						this.e1c = e1c;
						this.joinTable = joinTable;
						this.key = key;
					}
					/// <summary>
					/// Builds an entity-2 selection with four component tables, bound to this join.
					/// </summary>
					public E2Components4cccc<E2C1, E2C2, E2C3, E2C4> Components<E2C1, E2C2, E2C3, E2C4>(System.Func<TS2, Table<E2C1>> table1, System.Func<TS2, Table<E2C2>> table2, System.Func<TS2, Table<E2C3>> table3, System.Func<TS2, Table<E2C4>> table4) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() {
						return new E2Components4cccc<E2C1, E2C2, E2C3, E2C4>(this, table1, table2, table3, table4);
					}
					/// <summary>
					/// Builds an entity-2 selection with a single component table, bound to this
					/// join.
					/// </summary>
					public E2Components1c<E2C1> Components<E2C1>(System.Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new() {
						return new E2Components1c<E2C1>(this, table1);
					}
					public partial class E2Components4cccc<E2C1, E2C2, E2C3, E2C4>
						where E2C1 : IComponent, new()
						where E2C2 : IComponent, new()
						where E2C3 : IComponent, new()
						where E2C4 : IComponent, new() {
						public Entity1JoinTo0By0<TS1>.E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1By5<TS2> parent;
						public System.Func<TS2, Table<E2C1>> table1;
						public System.Func<TS2, Table<E2C2>> table2;
						public System.Func<TS2, Table<E2C3>> table3;
						public System.Func<TS2, Table<E2C4>> table4;
						public E2Components4cccc(Entity1JoinTo0By0<TS1>.E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1By5<TS2> parent, System.Func<TS2, Table<E2C1>> table1, System.Func<TS2, Table<E2C2>> table2, System.Func<TS2, Table<E2C3>> table3, System.Func<TS2, Table<E2C4>> table4) {
							this.parent = parent;
							this.table1 = table1;
							this.table2 = table2;
							this.table3 = table3;
							this.table4 = table4;
						}
						public Prepared Prepare(QueryExecutor queryExecutor) {
							// Creates a Prepared whose enumerators serve five entity-1 tables and
							// four entity-2 tables.
							return new Prepared(queryExecutor, this);
						}
						public partial class Prepared {
							public QueryExecutor queryExecutor;
							public E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1By5<TS2>.E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c;
							IEnumerator<int>[] e1iter;
							ulong[][] tables1id;
							IndexEnumerator<E1C1> e1c1iter;
							IndexEnumerator<E1C2> e1c2iter;
							IndexEnumerator<E1C3> e1c3iter;
							IndexEnumerator<E1C4> e1c4iter;
							IndexEnumerator<E1C5> e1c5iter;
							IEnumerator<int>[] e2iter;
							ulong[][] tables2id;
							IndexEnumerator<E2C1> e2c1iter;
							IndexEnumerator<E2C2> e2c2iter;
							IndexEnumerator<E2C3> e2c3iter;
							IndexEnumerator<E2C4> e2c4iter;
							public Prepared(QueryExecutor queryExecutor, E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5>.Entity2JoinTo1By5<TS2>.E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c) {
								this.queryExecutor = queryExecutor;
								this.e2c = e2c;
								var e1c = e2c.parent.e1c;
								// All entity-1 enumerators here are untimed; the arrays are sized
								// 5 for entity 1 and 4 for entity 2, one slot per table.
								e1iter = new IEnumerator<int>[5];
								tables1id = new ulong[5][];
								e1c1iter = new IndexEnumerator<E1C1>();
								e1iter[0] = e1c1iter;
								e1c2iter = new IndexEnumerator<E1C2>();
								e1iter[1] = e1c2iter;
								e1c3iter = new IndexEnumerator<E1C3>();
								e1iter[2] = e1c3iter;
								e1c4iter = new IndexEnumerator<E1C4>();
								e1iter[3] = e1c4iter;
								e1c5iter = new IndexEnumerator<E1C5>();
								e1iter[4] = e1c5iter;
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
						}
					}
				}
			}
		}
	}
}
