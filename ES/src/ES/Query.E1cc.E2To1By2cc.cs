/*
 * Runs three-entity join queries over component tables and hands each matched triple to a
 * callback. The first entity supplies two components. The second entity is joined to it through
 * the first entity's second component and a key function. The third entity is joined to the second
 * through the second entity's second component. Each E3 selector keeps the functions that fetch
 * its tables, and Prepare wraps it with reusable enumerators. Exec then pulls tables from the
 * three state objects, gathers the rows of each entity, runs two joins, and calls the processor
 * with ids and refs to the component data.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace ES
{
	public partial class Query
	{
		public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
		{
			/// <summary>
			/// Selects the components of the first entity.
			/// </summary>
			/// <typeparam name="E1C1">Type of the first component.</typeparam>
			/// <typeparam name="E1C2">Type of the second component.</typeparam>
			public partial class E1Components2cc<E1C1, E1C2> where E1C1 : IComponent, new() where E1C2 : IComponent, new() 
			{
				/// <summary>
				/// Joins a second entity to the first one.
				/// </summary>
				public partial class Entity2JoinTo1By2<TS2> where TS2 : new()
				{
					/// <summary>
					/// Selects the components of the second entity.
					/// </summary>
					/// <typeparam name="E2C1">Type of the first component.</typeparam>
					/// <typeparam name="E2C2">Type of the second component.</typeparam>
					public partial class E2Components2cc<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new() 
					{
						public partial class Entity3JoinTo2By2<TS3> where TS3 : new()
						{
							public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() 
							{
								public partial class Prepared 
								{
									/// <summary>
									/// Called once per joined triple with each entity's id and a
									/// ref to each component slot in its table's data array, so
									/// writes made by the callback land in the table.
									/// </summary>
									public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1);
									/// <summary>
									/// Reads tables in a fixed order: entity 1, then entity 2, then
									/// entity 3. It gathers rows for each entity, joins entity 1 to
									/// entity 2 and that result to entity 3, and invokes f for
									/// every resulting triple.
									/// </summary>
									public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) 
									{
										// Follows the parent links up from the entity-3 selector
										// to reach the entity-2 and entity-1 selectors, which hold
										// their table functions and the join keys.
										E2Components2cc<E2C1, E2C2> checkP2 = e3c.parent.e2c;
										E1Components2cc<E1C1, E1C2> checkP1 = checkP2.parent.e1c;
										// right side tables

										var t1_1 = checkP1.table1(ts1);
										// Slot k of tables1id holds the id array of component k,
										// matching slot k of e1iter, so GatherEntity can pair ids
										// with enumerators.
										tables1id[0] = t1_1.ids;
										e1c1iter.Reset(t1_1);
										// If a component table yields nothing, the method returns
										// before any buffer is rented, so f is never called and
										// nothing needs to be released; a successful MoveNext
										// leaves the enumerator on its first entry when
										// GatherEntity receives it.
										if (!e1c1iter.MoveNext()) {
											return;
										}

										var t1_2 = checkP1.table2(ts1);
										tables1id[1] = t1_2.ids;
										e1c2iter.Reset(t1_2);
										if (!e1c2iter.MoveNext()) {
											return;
										}

										// join side tables

										var t2_1 = checkP2.table1(ts2);
										tables2id[0] = t2_1.ids;
										e2c1iter.Reset(t2_1);
										if (!e2c1iter.MoveNext()) {
											return;
										}

										var t2_2 = checkP2.table2(ts2);
										tables2id[1] = t2_2.ids;
										e2c2iter.Reset(t2_2);
										if (!e2c2iter.MoveNext()) {
											return;
										}

										// join target tables

										var t3_1 = e3c.table1(ts3);
										tables3id[0] = t3_1.ids;
										e3c1iter.Reset(t3_1);
										if (!e3c1iter.MoveNext()) {
											return;
										}

										// Rents one index buffer per selected component of each
										// entity (2, 2 and 1 here) plus one id buffer per entity;
										// the finally below returns them with the same counts.
										var t1idxl = queryExecutor.GetIdxBufferList(2);
										var t2idxl = queryExecutor.GetIdxBufferList(2);
										var t3idxl = queryExecutor.GetIdxBufferList(1);
										var t1idbuf = queryExecutor.GetIDBuffer();
										var t2idbuf = queryExecutor.GetIDBuffer();
										var t3idbuf = queryExecutor.GetIDBuffer();
										try 
										{
											// Each call returns the number of gathered rows and
											// fills that entity's id buffer and per-component
											// index lists; index list k at row r gives the
											// position of that row's component k in table k's
											// data.
											int t1c = QueryExecutor.GatherEntity(t1idbuf, t1idxl, tables1id, e1iter);
											int t2c = QueryExecutor.GatherEntity(t2idbuf, t2idxl, tables2id, e2iter);
											int t3c = QueryExecutor.GatherEntity(t3idbuf, t3idxl, tables3id, e3iter);
											// When all three gathers return zero rows, the join
											// buffers are never rented.
											if (t1c + t2c + t3c > 0) 
											{
												var jidxbuf = queryExecutor.GetIDBuffer();
												var t1h = queryExecutor.GetIdxBuffer();
												var t2h = queryExecutor.GetIdxBuffer();
												var t12h = queryExecutor.GetJoinIdxBuffer();
												var t23h = queryExecutor.GetJoinIdxBuffer();
												try 
												{
													// Seeds column 0 of t12h with each entity-1 row
													// number, so row i of the pending join starts out
													// pointing at entity-1 row i.
													for (int i = 0; i < t1c; ++i) 
													{
														t12h[i, 0] = i;
													}
													// Works from the E1C2 data of the gathered entity-1
													// rows and the entity-2 key, writing into jidxbuf
													// and t23h; column 0 of t23h is read back below as
													// the entity-1 row behind each entry of jidxbuf.
													queryExecutor.FillReferences<E1C2>(jidxbuf, t1c, t12h, t23h, 0, t1_2.data, t1idxl[1], checkP2.parent.key, 1);

													// Matches the values in jidxbuf against the entity-2
													// ids and returns the match count; for match i,
													// t1h[i] is the jidxbuf entry and t2h[i] the
													// entity-2 row.
													int t12c = QueryExecutor.Join(jidxbuf, t1c, t2idbuf, t2c, t1h, t2h);
													// Rebuilds t12h as pairs (entity-1 row, entity-2
													// row). For example, if t12c is 2 with t1h = {0, 2}
													// and t2h = {1, 0}, row 0 becomes (t23h[0,0], 1) and
													// row 1 becomes (t23h[2,0], 0).
													for (int i = 0; i < t12c; ++i) 
													{
														var th = t1h[i];
														t12h[i, 0] = t23h[th, 0];
														t12h[i, 1] = t2h[i];
													}
													// The same step for the second hop: it reads the
													// E2C2 data of the entity-2 column (index 1) of the
													// t12c pairs and uses the entity-3 key. Two columns
													// are carried, so afterwards t23h holds an
													// (entity-1, entity-2) pair for each jidxbuf entry.
													queryExecutor.FillReferences<E2C2>(jidxbuf, t12c, t12h, t23h, 1, t2_2.data, t2idxl[1], e3c.parent.key, 2);
													// Reuses t1h and t2h, which overwrites the first
													// join's result; this is only correct because t12h
													// already copied what it needed.
													int t23c = QueryExecutor.Join(jidxbuf, t12c, t3idbuf, t3c, t1h, t2h);
													// For each final match, t1h gives the pair row, t23h
													// splits it into the entity-1 and entity-2 rows, and
													// t2h gives the entity-3 row.
													for (int i = 0; i < t23c; ++i) 
													{
														var t1i = t1h[i];
														var t2i = t23h[t1i, 0];
														var t3i = t23h[t1i, 1];
														var ti = t2h[i];
														// Ids come from each entity's gathered id buffer and
														// components from table data through the
														// per-component index lists, so each component is
														// addressed in its own table even when the tables
														// hold rows in different positions.
														f(gs,
															t1idbuf[t2i], ref t1_1.data[t1idxl[0][t2i]], ref t1_2.data[t1idxl[1][t2i]],
															t2idbuf[t3i], ref t2_1.data[t2idxl[0][t3i]], ref t2_2.data[t2idxl[1][t3i]],
															t3idbuf[ti], ref t3_1.data[t3idxl[0][ti]]
														);
													}
												} 
												catch (QueryExecutor.HandledException) 
												{
													// An exception that was already reported further in
													// is passed on unchanged, so it is not reported or
													// wrapped a second time.
													throw;
												}
												catch (System.Exception e) 
												{
													// Any other failure, including one thrown by f, is
													// reported once to the executor and then rethrown
													// wrapped as HandledException, which the outer catch
													// passes through.
													queryExecutor.HandleException(e);
													throw new QueryExecutor.HandledException(e);
												} 
												finally 
												{
													// Returns the join buffers in reverse order of
													// renting, on success and on failure alike.
													queryExecutor.ReleaseJoinIdxBuffer(t23h);
													queryExecutor.ReleaseJoinIdxBuffer(t12h);
													queryExecutor.ReleaseIdxBuffer(t2h);
													queryExecutor.ReleaseIdxBuffer(t1h);
													queryExecutor.ReleaseIDBuffer(jidxbuf);
												}
											}
										} 
										catch (QueryExecutor.HandledException) 
										{
											throw;
										}
										catch (System.Exception e) 
										{
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										} 
										finally 
										{
											// Returns the gather buffers; the counts given for the
											// index lists must equal the counts used when they
											// were rented.
											queryExecutor.ReleaseIDBuffer(t3idbuf);
											queryExecutor.ReleaseIDBuffer(t2idbuf);
											queryExecutor.ReleaseIDBuffer(t1idbuf);
											queryExecutor.ReleaseIdxBufferList(t3idxl, 1);
											queryExecutor.ReleaseIdxBufferList(t2idxl, 2);
											queryExecutor.ReleaseIdxBufferList(t1idxl, 2);
										}
									}
								}
							}

							/// <summary>
							/// Entity-3 selector for two components: it holds the functions that
							/// fetch each component table from the TS3 state.
							/// </summary>
							public class E3Components2cc<E3C1, E3C2> where E3C1 : IComponent, new() where E3C2 : IComponent, new()
							{
								public Entity3JoinTo2By2<TS3> parent; // automatically constructed by the parent
								/// <summary>
								/// Invoked on every Exec with the caller's TS3, so each run reads
								/// whatever table the state returns at that moment.
								/// </summary>
								public System.Func<TS3, Table<E3C1>> table1;
								public System.Func<TS3, Table<E3C2>> table2;

								public E3Components2cc(Entity3JoinTo2By2<TS3> parent, System.Func<TS3, Table<E3C1>> table1, System.Func<TS3, Table<E3C2>> table2) 
								{
									// automatic
									this.parent = parent;

									// visible
									this.table1 = table1;
									this.table2 = table2;
								}

								/// <summary>
								/// Each call builds a new Prepared with its own enumerators and id
								/// slots, so separate Prepared objects do not share iteration
								/// state.
								/// </summary>
								public Prepared Prepare(QueryExecutor queryExecutor)
								{
									return new Prepared(queryExecutor, this);
								}

								/// <summary>
								/// Keeps enumerators and id-array slots between Exec calls and
								/// takes buffers from the executor for each run. Its fields are
								/// overwritten by every Exec, so one instance must not run two Exec
								/// calls at once.
								/// </summary>
								public class Prepared 
								{
									public QueryExecutor queryExecutor;

									public E3Components2cc<E3C1, E3C2> e3c;

									/// <summary>
									/// Entries of e1iter are the same objects as e1c1iter and
									/// e1c2iter; Exec resets them through the typed fields, and
									/// GatherEntity walks them through the array.
									/// </summary>
									IEnumerator<int>[] e1iter;
									ulong[][] tables1id;
									IndexEnumerator<E1C1> e1c1iter;
									IndexEnumerator<E1C2> e1c2iter;

									IEnumerator<int>[] e2iter;
									ulong[][] tables2id;
									IndexEnumerator<E2C1> e2c1iter;
									IndexEnumerator<E2C2> e2c2iter;

									IEnumerator<int>[] e3iter;
									ulong[][] tables3id;
									IndexEnumerator<E3C1> e3c1iter;
									IndexEnumerator<E3C2> e3c2iter;

									/// <summary>
									/// Sizes each entity's enumerator and id arrays to its
									/// component count; the order must match the order in which
									/// Exec fills tables1id, tables2id and tables3id.
									/// </summary>
									public Prepared(QueryExecutor queryExecutor, E3Components2cc<E3C1, E3C2> e3c)
									{
										this.queryExecutor = queryExecutor;
										this.e3c = e3c;

										Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2> check = e3c.parent.e2c.parent.e1c;
										e1iter = new IEnumerator<int>[2];
										tables1id = new ulong[2][];
										e1iter[0] = e1c1iter = new IndexEnumerator<E1C1>();
										e1iter[1] = e1c2iter = new IndexEnumerator<E1C2>();

										e2iter = new IEnumerator<int>[2];
										tables2id = new ulong[2][];
										e2iter[0] = e2c1iter = new IndexEnumerator<E2C1>();
										e2iter[1] = e2c2iter = new IndexEnumerator<E2C2>();

										e3iter = new IEnumerator<int>[2];
										tables3id = new ulong[2][];
										e3iter[0] = e3c1iter = new IndexEnumerator<E3C1>();
										e3iter[1] = e3c2iter = new IndexEnumerator<E3C2>();
									}

									/// <summary>
									/// Same shape as the one-component processor, with an extra ref
									/// to the entity's second component.
									/// </summary>
									public delegate void Processor<GS>
									(
										GS gs,
										ulong e1id,
										ref E1C1 e1c1,
										ref E1C2 e1c2,
										ulong e2id,
										ref E2C1 e2c1,
										ref E2C2 e2c2,
										ulong e3id,
										ref E3C1 e3c1,
										ref E3C2 e3c2
									);
									/// <summary>
									/// Follows the same steps as the one-component Exec; the only
									/// difference is a second entity-3 table, which is gathered and
									/// passed to f.
									/// </summary>
									public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) 
									{
										E2Components2cc<E2C1, E2C2> checkP2 = e3c.parent.e2c;
										E1Components2cc<E1C1, E1C2> checkP1 = checkP2.parent.e1c;
										// right side tables

										var t1_1 = checkP1.table1(ts1);
										tables1id[0] = t1_1.ids;
										e1c1iter.Reset(t1_1);
										if (!e1c1iter.MoveNext()) {
											return;
										}

										var t1_2 = checkP1.table2(ts1);
										tables1id[1] = t1_2.ids;
										e1c2iter.Reset(t1_2);
										if (!e1c2iter.MoveNext()) {
											return;
										}

										// join side tables

										var t2_1 = checkP2.table1(ts2);
										tables2id[0] = t2_1.ids;
										e2c1iter.Reset(t2_1);
										if (!e2c1iter.MoveNext()) {
											return;
										}

										var t2_2 = checkP2.table2(ts2);
										tables2id[1] = t2_2.ids;
										e2c2iter.Reset(t2_2);
										if (!e2c2iter.MoveNext()) {
											return;
										}

										// join target tables

										var t3_1 = e3c.table1(ts3);
										tables3id[0] = t3_1.ids;
										e3c1iter.Reset(t3_1);
										if (!e3c1iter.MoveNext()) {
											return;
										}

										// An empty second entity-3 table also ends the query
										// before any buffers are rented.
										var t3_2 = e3c.table2(ts3);
										tables3id[1] = t3_2.ids;
										e3c2iter.Reset(t3_2);
										if (!e3c2iter.MoveNext()) {
											return;
										}

										var t1idxl = queryExecutor.GetIdxBufferList(2);
										var t2idxl = queryExecutor.GetIdxBufferList(2);
										// Entity 3 now needs two index lists, one for each of its
										// components.
										var t3idxl = queryExecutor.GetIdxBufferList(2);
										var t1idbuf = queryExecutor.GetIDBuffer();
										var t2idbuf = queryExecutor.GetIDBuffer();
										var t3idbuf = queryExecutor.GetIDBuffer();
										try 
										{
											int t1c = QueryExecutor.GatherEntity(t1idbuf, t1idxl, tables1id, e1iter);
											int t2c = QueryExecutor.GatherEntity(t2idbuf, t2idxl, tables2id, e2iter);
											int t3c = QueryExecutor.GatherEntity(t3idbuf, t3idxl, tables3id, e3iter);
											if (t1c + t2c + t3c > 0) 
											{
												var jidxbuf = queryExecutor.GetIDBuffer();
												var t1h = queryExecutor.GetIdxBuffer();
												var t2h = queryExecutor.GetIdxBuffer();
												var t12h = queryExecutor.GetJoinIdxBuffer();
												var t23h = queryExecutor.GetJoinIdxBuffer();
												try 
												{
													for (int i = 0; i < t1c; ++i) 
													{
														t12h[i, 0] = i;
													}
													queryExecutor.FillReferences<E1C2>(jidxbuf, t1c, t12h, t23h, 0, t1_2.data, t1idxl[1], checkP2.parent.key, 1);

													int t12c = QueryExecutor.Join(jidxbuf, t1c, t2idbuf, t2c, t1h, t2h);
													for (int i = 0; i < t12c; ++i) 
													{
														var th = t1h[i];
														t12h[i, 0] = t23h[th, 0];
														t12h[i, 1] = t2h[i];
													}
													queryExecutor.FillReferences<E2C2>(jidxbuf, t12c, t12h, t23h, 1, t2_2.data, t2idxl[1], e3c.parent.key, 2);
													int t23c = QueryExecutor.Join(jidxbuf, t12c, t3idbuf, t3c, t1h, t2h);
													for (int i = 0; i < t23c; ++i) 
													{
														var t1i = t1h[i];
														var t2i = t23h[t1i, 0];
														var t3i = t23h[t1i, 1];
														var ti = t2h[i];
														// The entity-3 row ti indexes both of its index
														// lists, so both refs belong to the same entity-3
														// id.
														f(gs,
															t1idbuf[t2i], ref t1_1.data[t1idxl[0][t2i]], ref t1_2.data[t1idxl[1][t2i]],
															t2idbuf[t3i], ref t2_1.data[t2idxl[0][t3i]], ref t2_2.data[t2idxl[1][t3i]],
															t3idbuf[ti], ref t3_1.data[t3idxl[0][ti]], ref t3_2.data[t3idxl[1][ti]]
														);
													}
												} 
												catch (QueryExecutor.HandledException) 
												{
													throw;
												}
												catch (System.Exception e) 
												{
													queryExecutor.HandleException(e);
													throw new QueryExecutor.HandledException(e);
												} 
												finally 
												{
													queryExecutor.ReleaseJoinIdxBuffer(t23h);
													queryExecutor.ReleaseJoinIdxBuffer(t12h);
													queryExecutor.ReleaseIdxBuffer(t2h);
													queryExecutor.ReleaseIdxBuffer(t1h);
													queryExecutor.ReleaseIDBuffer(jidxbuf);
												}
											}
										} 
										catch (QueryExecutor.HandledException) 
										{
											throw;
										}
										catch (System.Exception e) 
										{
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										} 
										finally 
										{
											queryExecutor.ReleaseIDBuffer(t3idbuf);
											queryExecutor.ReleaseIDBuffer(t2idbuf);
											queryExecutor.ReleaseIDBuffer(t1idbuf);
											// Two lists for entity 3, matching the count requested
											// when they were rented.
											queryExecutor.ReleaseIdxBufferList(t3idxl, 2);
											queryExecutor.ReleaseIdxBufferList(t2idxl, 2);
											queryExecutor.ReleaseIdxBufferList(t1idxl, 2);
										}
									}
								}
							}

							/// <summary>
							/// Entity-3 selector for three components, built in the same way as the
							/// two-component form with one more table function.
							/// </summary>
							public class E3Components3ccc<E3C1, E3C2, E3C3> where E3C1 : IComponent, new() where E3C2 : IComponent, new() where E3C3 : IComponent, new() 
							{
								public Entity3JoinTo2By2<TS3> parent; // automatically constructed by the parent
								public System.Func<TS3, Table<E3C1>> table1;
								public System.Func<TS3, Table<E3C2>> table2;
								public System.Func<TS3, Table<E3C3>> table3;

								public E3Components3ccc(Entity3JoinTo2By2<TS3> parent, System.Func<TS3, Table<E3C1>> table1, System.Func<TS3, Table<E3C2>> table2, System.Func<TS3, Table<E3C3>> table3) {
									// automatic
									this.parent = parent;

									// visible
									this.table1 = table1;
									this.table2 = table2;
									this.table3 = table3;
								}

								public Prepared Prepare(QueryExecutor queryExecutor) 
								{
									return new Prepared(queryExecutor, this);
								}

								/// <summary>
								/// Same per-instance state as the two-component Prepared, with a
								/// third entity-3 enumerator.
								/// </summary>
								public class Prepared 
								{
									public QueryExecutor queryExecutor;

									public E3Components3ccc<E3C1, E3C2, E3C3> e3c;

									IEnumerator<int>[] e1iter;
									ulong[][] tables1id;
									IndexEnumerator<E1C1> e1c1iter;
									IndexEnumerator<E1C2> e1c2iter;

									IEnumerator<int>[] e2iter;
									ulong[][] tables2id;
									IndexEnumerator<E2C1> e2c1iter;
									IndexEnumerator<E2C2> e2c2iter;

									IEnumerator<int>[] e3iter;
									ulong[][] tables3id;
									IndexEnumerator<E3C1> e3c1iter;
									IndexEnumerator<E3C2> e3c2iter;
									IndexEnumerator<E3C3> e3c3iter;

									public Prepared(QueryExecutor queryExecutor, E3Components3ccc<E3C1, E3C2, E3C3> e3c)
									{
										this.queryExecutor = queryExecutor;
										this.e3c = e3c;

										Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2> check = e3c.parent.e2c.parent.e1c;
										e1iter = new IEnumerator<int>[2];
										tables1id = new ulong[2][];
										e1iter[0] = e1c1iter = new IndexEnumerator<E1C1>();
										e1iter[1] = e1c2iter = new IndexEnumerator<E1C2>();

										e2iter = new IEnumerator<int>[2];
										tables2id = new ulong[2][];
										e2iter[0] = e2c1iter = new IndexEnumerator<E2C1>();
										e2iter[1] = e2c2iter = new IndexEnumerator<E2C2>();

										// Three slots here because entity 3 selects three
										// components; GatherEntity receives all three.
										e3iter = new IEnumerator<int>[3];
										tables3id = new ulong[3][];
										e3iter[0] = e3c1iter = new IndexEnumerator<E3C1>();
										e3iter[1] = e3c2iter = new IndexEnumerator<E3C2>();
										e3iter[2] = e3c3iter = new IndexEnumerator<E3C3>();
									}

									public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3);
									/// <summary>
									/// Same flow as the other Exec methods; entity 3 contributes
									/// three tables, three index lists and three refs to f.
									/// </summary>
									public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) 
									{
										E2Components2cc<E2C1, E2C2> checkP2 = e3c.parent.e2c;
										E1Components2cc<E1C1, E1C2> checkP1 = checkP2.parent.e1c;
										// right side tables

										var t1_1 = checkP1.table1(ts1);
										tables1id[0] = t1_1.ids;
										e1c1iter.Reset(t1_1);
										if (!e1c1iter.MoveNext()) {
											return;
										}

										var t1_2 = checkP1.table2(ts1);
										tables1id[1] = t1_2.ids;
										e1c2iter.Reset(t1_2);
										if (!e1c2iter.MoveNext()) {
											return;
										}

										// join side tables

										var t2_1 = checkP2.table1(ts2);
										tables2id[0] = t2_1.ids;
										e2c1iter.Reset(t2_1);
										if (!e2c1iter.MoveNext()) {
											return;
										}

										var t2_2 = checkP2.table2(ts2);
										tables2id[1] = t2_2.ids;
										e2c2iter.Reset(t2_2);
										if (!e2c2iter.MoveNext()) {
											return;
										}

										// join target tables

										var t3_1 = e3c.table1(ts3);
										tables3id[0] = t3_1.ids;
										e3c1iter.Reset(t3_1);
										if (!e3c1iter.MoveNext()) {
											return;
										}

										var t3_2 = e3c.table2(ts3);
										tables3id[1] = t3_2.ids;
										e3c2iter.Reset(t3_2);
										if (!e3c2iter.MoveNext()) {
											return;
										}

										// Every one of the seven tables must yield at least one
										// entry, or the method returns without calling f.
										var t3_3 = e3c.table3(ts3);
										tables3id[2] = t3_3.ids;
										e3c3iter.Reset(t3_3);
										if (!e3c3iter.MoveNext()) {
											return;
										}

										var t1idxl = queryExecutor.GetIdxBufferList(2);
										var t2idxl = queryExecutor.GetIdxBufferList(2);
										// Three index lists for entity 3, released below with the
										// same count.
										var t3idxl = queryExecutor.GetIdxBufferList(3);
										var t1idbuf = queryExecutor.GetIDBuffer();
										var t2idbuf = queryExecutor.GetIDBuffer();
										var t3idbuf = queryExecutor.GetIDBuffer();
										try 
										{
											int t1c = QueryExecutor.GatherEntity(t1idbuf, t1idxl, tables1id, e1iter);
											int t2c = QueryExecutor.GatherEntity(t2idbuf, t2idxl, tables2id, e2iter);
											int t3c = QueryExecutor.GatherEntity(t3idbuf, t3idxl, tables3id, e3iter);
											if (t1c + t2c + t3c > 0) 
											{
												var jidxbuf = queryExecutor.GetIDBuffer();
												var t1h = queryExecutor.GetIdxBuffer();
												var t2h = queryExecutor.GetIdxBuffer();
												var t12h = queryExecutor.GetJoinIdxBuffer();
												var t23h = queryExecutor.GetJoinIdxBuffer();
												try 
												{
													for (int i = 0; i < t1c; ++i) 
													{
														t12h[i, 0] = i;
													}
													queryExecutor.FillReferences<E1C2>(jidxbuf, t1c, t12h, t23h, 0, t1_2.data, t1idxl[1], checkP2.parent.key, 1);

													int t12c = QueryExecutor.Join(jidxbuf, t1c, t2idbuf, t2c, t1h, t2h);
													for (int i = 0; i < t12c; ++i) 
													{
														var th = t1h[i];
														t12h[i, 0] = t23h[th, 0];
														t12h[i, 1] = t2h[i];
													}
													queryExecutor.FillReferences<E2C2>(jidxbuf, t12c, t12h, t23h, 1, t2_2.data, t2idxl[1], e3c.parent.key, 2);
													int t23c = QueryExecutor.Join(jidxbuf, t12c, t3idbuf, t3c, t1h, t2h);
													for (int i = 0; i < t23c; ++i) 
													{
														var t1i = t1h[i];
														var t2i = t23h[t1i, 0];
														var t3i = t23h[t1i, 1];
														var ti = t2h[i];
														f(gs,
															t1idbuf[t2i], ref t1_1.data[t1idxl[0][t2i]], ref t1_2.data[t1idxl[1][t2i]],
															t2idbuf[t3i], ref t2_1.data[t2idxl[0][t3i]], ref t2_2.data[t2idxl[1][t3i]],
															t3idbuf[ti], ref t3_1.data[t3idxl[0][ti]], ref t3_2.data[t3idxl[1][ti]], ref t3_3.data[t3idxl[2][ti]]
														);
													}
												} 
												catch (QueryExecutor.HandledException) 
												{
													throw;
												}
												catch (System.Exception e) 
												{
													queryExecutor.HandleException(e);
													throw new QueryExecutor.HandledException(e);
												} 
												finally 
												{
													queryExecutor.ReleaseJoinIdxBuffer(t23h);
													queryExecutor.ReleaseJoinIdxBuffer(t12h);
													queryExecutor.ReleaseIdxBuffer(t2h);
													queryExecutor.ReleaseIdxBuffer(t1h);
													queryExecutor.ReleaseIDBuffer(jidxbuf);
												}
											}
										} 
										catch (QueryExecutor.HandledException) 
										{
											throw;
										}
										catch (System.Exception e) 
										{
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										} 
										finally 
										{
											queryExecutor.ReleaseIDBuffer(t3idbuf);
											queryExecutor.ReleaseIDBuffer(t2idbuf);
											queryExecutor.ReleaseIDBuffer(t1idbuf);
											// The release counts of 3, 2 and 2 match the rentals
											// above.
											queryExecutor.ReleaseIdxBufferList(t3idxl, 3);
											queryExecutor.ReleaseIdxBufferList(t2idxl, 2);
											queryExecutor.ReleaseIdxBufferList(t1idxl, 2);
										}
									}
								}
							}
						}
					}

					public partial class E2Components3ccc<E2C1, E2C2, E2C3> where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() 
					{
						/// <summary>
						/// Used to reach the entity-1 selector and the entity-2 join key when a
						/// query runs.
						/// </summary>
						public Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent; // automatically constructed by the parent
						/// <summary>
						/// Each function is called with the TS2 state to fetch one entity-2
						/// component table; the order here fixes the slot order in tables2id and
						/// e2iter.
						/// </summary>
						public System.Func<TS2, Table<E2C1>> table1;
						public System.Func<TS2, Table<E2C2>> table2;
						public System.Func<TS2, Table<E2C3>> table3;

						public E2Components3ccc(Entity1JoinTo0By0<TS1>.E1Components2cc<E1C1, E1C2>.Entity2JoinTo1By2<TS2> parent, System.Func<TS2, Table<E2C1>> table1, System.Func<TS2, Table<E2C2>> table2, System.Func<TS2, Table<E2C3>> table3) {
							// automatic
							this.parent = parent;

							// visible
							this.table1 = table1;
							this.table2 = table2;
							this.table3 = table3;
						}

						/// <summary>
						/// Creates a separate Prepared holding its own enumerator state for this
						/// selector.
						/// </summary>
						public Prepared Prepare(QueryExecutor queryExecutor) 
						{
							return new Prepared(queryExecutor, this);
						}

						public partial class Prepared 
						{
							public QueryExecutor queryExecutor;

							/// <summary>
							/// Gives access to the table functions and, through parent, to the
							/// entity-1 selector.
							/// </summary>
							public E2Components3ccc<E2C1, E2C2, E2C3> e2c;

							/// <summary>
							/// Each enumerator array and id-array slot set is kept per entity and
							/// has one entry per selected component.
							/// </summary>
							IEnumerator<int>[] e1iter;
							ulong[][] tables1id;
							IndexEnumerator<E1C1> e1c1iter;
							IndexEnumerator<E1C2> e1c2iter;

							IEnumerator<int>[] e2iter;
							ulong[][] tables2id;
							IndexEnumerator<E2C1> e2c1iter;
							IndexEnumerator<E2C2> e2c2iter;
							IndexEnumerator<E2C3> e2c3iter;
						}

						/// <summary>
						/// Starts a third-entity join on this entity's third component: joinTable
						/// fetches the E2C3 table and key takes the value used to match a third
						/// entity from each E2C3 component.
						/// </summary>
						public Entity3JoinTo2By3<TS3> Join<TS3>(System.Func<TS2, Table<E2C3>> joinTable, System.Func<E2C3, ulong> key) where TS3 : new() {
							return new Entity3JoinTo2By3<TS3>(this, joinTable, key);
						}
					}
				}
			}
		}
	}
}
