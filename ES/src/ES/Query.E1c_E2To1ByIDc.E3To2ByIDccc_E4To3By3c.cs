/*
 * Builds and runs typed, multi-stage join queries over component tables. A query description is
 * chained down to a stage-3 component selection, and optionally a fourth stage; Prepare binds it
 * to a QueryExecutor, and Exec runs it. Each Exec pulls every table out of its stage's state
 * object, fills pooled id and index buffers per stage through GatherEntity, then joins stage by
 * stage, carrying a per-row tuple of stage positions in two reference buffers that swap roles
 * after each join. The callback gets each joined row's entity ids and by-ref component slots.
 * Pooled buffers are released in finally blocks, and a failure is reported to the executor once,
 * then rethrown wrapped in HandledException.
 */
using System;
using System.Collections.Generic;

namespace ES
{
	public partial class Query
	{
		public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
		{
			public partial class E1Components1c<E1C1> where E1C1 : IComponent, new()
			{
				public partial class Entity2JoinTo1ByID<TS2> where TS2 : new()
				{
					public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
					{
						public partial class Entity3JoinTo2ByID<TS3> where TS3 : new()
						{
							/// <summary>
							/// Stage-3 selection of three component tables, linked to the earlier
							/// stages through parent; Prepare binds it to an executor, and Join
							/// chains a fourth, key-matched stage.
							/// </summary>
							public class E3Components3ccc<E3C1, E3C2, E3C3> where E3C1 : IComponent, new() where E3C2 : IComponent, new() where E3C3 : IComponent, new()
							{
								/// <summary>
								/// Prepared reaches stage 2 settings through parent.e2c and stage 1
								/// settings through e2c.parent.e1c.
								/// </summary>
								public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3> parent;
								/// <summary>
								/// Each selector maps the TS3 state passed to Exec to one stage-3
								/// table; Exec calls them in order 1, 2, 3, and the callback
								/// receives the components in that same order.
								/// </summary>
								public Func<TS3, Table<E3C1>> table1;
								public Func<TS3, Table<E3C2>> table2;
								public Func<TS3, Table<E3C3>> table3;

								public E3Components3ccc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<TS3, Table<E3C3>> table3)
								{
									this.parent = parent;
									this.table1 = table1;
									this.table2 = table2;
									this.table3 = table3;
								}

								/// <summary>
								/// The returned instance allocates its enumerators and slot arrays
								/// once, so repeated Exec calls on it reuse them instead of
								/// allocating.
								/// </summary>
								public Prepared Prepare(QueryExecutor queryExecutor)
								{
									return new Prepared(queryExecutor, this);
								}

								/// <summary>
								/// Stage-4 rows are matched by the ulong that key extracts from
								/// each row's stage-3 E3C3 component rather than by entity id; see
								/// FillReferences in the four-stage Exec.
								/// </summary>
								public Entity4JoinTo3By3<TS4> Join<TS4> (Func<TS3, Table<E3C3>> joinTable, Func<E3C3, ulong> key) where TS4 : new()
								{
									return new Entity4JoinTo3By3<TS4>(this, joinTable, key);
								}

								public class Prepared
								{
									public QueryExecutor queryExecutor;

									public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components3ccc<E3C1, E3C2, E3C3> e3c;

									/// <summary>
									/// One enumerator slot per component table in the stage (1, 1
									/// and 3 here); GatherEntity takes each array with the matching
									/// tablesNid array, whose slot k must hold the id array of the
									/// same table as enumerator k.
									/// </summary>
									IEnumerator<int>[] e1iter;
									System.UInt64[][] tables1id;
									/// <summary>
									/// Typed handles to the same objects stored in the enumerator
									/// arrays, kept so Exec can Reset them with a table; the array
									/// slots alias these objects.
									/// </summary>
									IndexEnumerator<E1C1> e1c1iter;
									IEnumerator<int>[] e2iter;
									System.UInt64[][] tables2id;
									IndexEnumerator<E2C1> e2c1iter;
									IEnumerator<int>[] e3iter;
									System.UInt64[][] tables3id;
									IndexEnumerator<E3C1> e3c1iter;
									IndexEnumerator<E3C2> e3c2iter;
									IndexEnumerator<E3C3> e3c3iter;


									public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components3ccc<E3C1, E3C2, E3C3> e3c)
									{
										this.queryExecutor = queryExecutor;
										this.e3c = e3c;

										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
										
										// Array lengths must equal each stage's table count, since
										// Exec writes tables3id[0..2] and rents and releases idxb3
										// with a count of 3.
										e1iter = new IEnumerator<int>[1];
										tables1id = new System.UInt64[1][];
										e1c1iter = new IndexEnumerator<E1C1>();
										e1iter[0] = e1c1iter;
										e2iter = new IEnumerator<int>[1];
										tables2id = new System.UInt64[1][];
										e2c1iter = new IndexEnumerator<E2C1>();
										e2iter[0] = e2c1iter;
										e3iter = new IEnumerator<int>[3];
										tables3id = new System.UInt64[3][];
										e3c1iter = new IndexEnumerator<E3C1>();
										e3iter[0] = e3c1iter;
										e3c2iter = new IndexEnumerator<E3C2>();
										e3iter[1] = e3c2iter;
										e3c3iter = new IndexEnumerator<E3C3>();
										e3iter[2] = e3c3iter;
									}

									/// <summary>
									/// ts1, ts2 and ts3 go to the stage table selectors, gs is
									/// passed unchanged to every callback, and f runs once per
									/// joined row. Exec overwrites the id slots and enumerators
									/// held on this instance, so one instance should run one Exec
									/// at a time.
									/// </summary>
									public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
									{
										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
										var table1_full = e1c.table1(ts1);
										var table1 = table1_full.data;
										tables1id[0] = table1_full.ids;
										// Each enumerator is reset on its table and advanced once;
										// if any table yields no first index, the method returns
										// before renting buffers, so nothing needs releasing.
										// GatherEntity receives the enumerators already advanced
										// once.
										e1c1iter.Reset(table1_full); if (!e1c1iter.MoveNext()) return;
										var table2_full = e2c.table1(ts2);
										var table2 = table2_full.data;
										tables2id[0] = table2_full.ids;
										e2c1iter.Reset(table2_full); if (!e2c1iter.MoveNext()) return;
										var table3_full = e3c.table1(ts3);
										var table3 = table3_full.data;
										tables3id[0] = table3_full.ids;
										e3c1iter.Reset(table3_full); if (!e3c1iter.MoveNext()) return;
										var table4_full = e3c.table2(ts3);
										var table4 = table4_full.data;
										tables3id[1] = table4_full.ids;
										e3c2iter.Reset(table4_full); if (!e3c2iter.MoveNext()) return;
										var table5_full = e3c.table3(ts3);
										var table5 = table5_full.data;
										tables3id[2] = table5_full.ids;
										e3c3iter.Reset(table5_full); if (!e3c3iter.MoveNext()) return;

										// One index list is rented per table in the stage (1, 1,
										// 3); the outer finally must release each with the same
										// count.
										var idxb1 = queryExecutor.GetIdxBufferList(1);
										var idxb2 = queryExecutor.GetIdxBufferList(1);
										var idxb3 = queryExecutor.GetIdxBufferList(3);

										var entb1 = queryExecutor.GetIDBuffer();
										var entb2 = queryExecutor.GetIDBuffer();
										var entb3 = queryExecutor.GetIDBuffer();

										try
										{
											// Each call fills a stage's id buffer and per-table
											// index lists and returns the entry count; an entb
											// entry and the idxb entries at the same position
											// describe the same entity, as the callback indexing
											// relies on.
											int count1 = QueryExecutor.GatherEntity(entb1, idxb1, tables1id, e1iter);
											int count2 = QueryExecutor.GatherEntity(entb2, idxb2, tables2id, e2iter);
											int count3 = QueryExecutor.GatherEntity(entb3, idxb3, tables3id, e3iter);

											// The guard tests the sum of the counts, so the join
											// section still runs when one stage is empty and
											// another is not; Join then receives that zero count.
											if((count1 + count2 + count3) > 0)
											{
												var joinedEntities = queryExecutor.GetIDBuffer();

												var joinedIdxs = queryExecutor.GetIdxBuffer();
												var lefts = queryExecutor.GetIdxBuffer();
												// refs1 and refs2 are two-dimensional: the row is a
												// joined-row position, the column is a stage, and
												// each cell is a position into that stage's entb and
												// idxb buffers.
												var refs1 = queryExecutor.GetJoinIdxBuffer();
												var refs2 = queryExecutor.GetJoinIdxBuffer();

												try
												{
													// Seed the stage-1 rows: row i refers to entb1
													// position i.
													for (int i = 0; i < count1; i++)
													{
														refs1[i, 0] = i;
													}

													// Called with stage column 0, stage 1's id array and
													// index list, and a row width of 1. The following
													// Join reads joinedEntities as its left side, and
													// refs2 rows are then read by the positions Join
													// returns, so this call's output in those two
													// buffers is what carries stage 1 into the join.
													queryExecutor.FillIDReferences(joinedEntities, count1, refs1, refs2, 0, table1_full.ids, idxb1[0], 1);

													// Returns the match count; for match i,
													// joinedIdxs[i] is a row of refs2 and lefts[i] is a
													// position in entb2, as the loop below uses them.
													var joinedCount1 = QueryExecutor.Join(joinedEntities, count1, entb2, count2, joinedIdxs, lefts);

													// Copy each match's earlier column from refs2 into
													// refs1 and append the new stage position. Example:
													// joinedIdxs = [0, 2] and lefts = [1, 0] give row 0
													// = (refs2[0,0], 1) and row 1 = (refs2[2,0], 0).
													for (int i = 0; i < joinedCount1; i++)
													{
														var joinedIdx = joinedIdxs[i];
														refs1[i, 0] = refs2[joinedIdx, 0];
														refs1[i, 1] = lefts[i];
													}

													// Same step for the two-column rows, using stage 2's
													// ids and index list; afterwards refs2 holds the
													// rows that the final Join's joinedIdxs point at.
													queryExecutor.FillIDReferences(joinedEntities, joinedCount1, refs1, refs2, 1, table2_full.ids, idxb2[0], 2);

													// Matches against stage 3; here lefts[i] is a
													// position in entb3 and in each idxb3 list.
													var finalCount = QueryExecutor.Join(joinedEntities, joinedCount1, entb3, count3, joinedIdxs, lefts);

													for (int i = 0; i < finalCount; i++)
													{
														var joinedIdx = joinedIdxs[i];

														// A stage position picks both the entity id from
														// entbN and, through idxbN[k], the row of table k in
														// that stage; all three stage-3 tables share idx3.
														var idx1 = refs2[joinedIdx, 0];
														var idx2 = refs2[joinedIdx, 1];
														var idx3 = lefts[i];

														// Components are passed by ref into each table's
														// data, so writes made inside f land in the table
														// storage.
														f(
															gs,
															entb1[idx1], ref table1[idxb1[0][idx1]],
															entb2[idx2], ref table2[idxb2[0][idx2]],
															entb3[idx3], ref table3[idxb3[0][idx3]],
															ref table4[idxb3[1][idx3]],
															ref table5[idxb3[2][idx3]]
														);
													}
												}
												catch (QueryExecutor.HandledException)
												{
													// Already reported by an inner handler; rethrown as
													// is so the outer catch does not report it again.
													throw;
												}
												catch (Exception e)
												{
													// Any other failure, including one thrown by f, is
													// reported to the executor once and wrapped, so
													// outer catch blocks treat it as handled.
													queryExecutor.HandleException(e);
													throw new QueryExecutor.HandledException(e);
												}
												finally
												{
													// Released in reverse order of renting; this runs
													// even when f throws.
													queryExecutor.ReleaseJoinIdxBuffer(refs2);
													queryExecutor.ReleaseJoinIdxBuffer(refs1);
													queryExecutor.ReleaseIdxBuffer(lefts);
													queryExecutor.ReleaseIdxBuffer(joinedIdxs);
													queryExecutor.ReleaseIDBuffer(joinedEntities);
												}
											}
										}
										catch (QueryExecutor.HandledException)
										{
											throw;
										}
										catch (Exception e)
										{
											// Covers failures in GatherEntity and in renting the
											// join buffers, which sit outside the inner try.
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										}
										finally
										{
											// Runs on every exit after the stage buffers were
											// rented, including the path where the counts sum to
											// zero.
											queryExecutor.ReleaseIDBuffer(entb3);
											queryExecutor.ReleaseIDBuffer(entb2);
											queryExecutor.ReleaseIDBuffer(entb1);

											// Counts match the GetIdxBufferList calls made for
											// each stage.
											queryExecutor.ReleaseIdxBufferList(idxb3, 3);
											queryExecutor.ReleaseIdxBufferList(idxb2, 1);
											queryExecutor.ReleaseIdxBufferList(idxb1, 1);
										}
									}


									/// <summary>
									/// Argument order: stage 1 id and component, stage 2 id and
									/// component, then the stage 3 id and its three components in
									/// table order.
									/// </summary>
									public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3);
								}


								/// <summary>
								/// Fourth stage joined to stage 3 through the key taken from E3C3
								/// components; Components then picks the stage-4 table read from
								/// the TS4 state.
								/// </summary>
								public class Entity4JoinTo3By3<TS4> where TS4 : new()
								{
									public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components3ccc<E3C1, E3C2, E3C3> e3c;
									public Func<TS3, Table<E3C3>> joinTable;
									/// <summary>
									/// Maps a stage-3 E3C3 component to the ulong matched against
									/// stage-4 entity ids.
									/// </summary>
									public Func<E3C3, ulong> key;

									public Entity4JoinTo3By3(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components3ccc<E3C1, E3C2, E3C3> e3c, Func<TS3, Table<E3C3>>  joinTable, Func<E3C3, ulong> key)
									{
										this.e3c = e3c;
										this.joinTable = joinTable;
										this.key = key;
									}

									public E4Components1c<E4C1> Components<E4C1> (Func<TS4, Table<E4C1>> table1) where E4C1 : IComponent, new()
									{
										return new E4Components1c<E4C1>(this, table1);
									}

									/// <summary>
									/// Four-stage query description; its Prepared reaches the
									/// earlier stages through parent.e3c.
									/// </summary>
									public class E4Components1c<E4C1> where E4C1 : IComponent, new()
									{
										public Entity4JoinTo3By3<TS4> parent;
										public Func<TS4, Table<E4C1>> table1;

										public E4Components1c(Entity4JoinTo3By3<TS4> parent, Func<TS4, Table<E4C1>> table1)
										{
											this.parent = parent;
											this.table1 = table1;
										}

										public Prepared Prepare(QueryExecutor queryExecutor)
										{
											return new Prepared(queryExecutor, this);
										}

										public class Prepared
										{
											public QueryExecutor queryExecutor;

											public Entity4JoinTo3By3<TS4>.E4Components1c<E4C1> e4c;

											IEnumerator<int>[] e1iter;
											System.UInt64[][] tables1id;
											IndexEnumerator<E1C1> e1c1iter;
											IEnumerator<int>[] e2iter;
											System.UInt64[][] tables2id;
											IndexEnumerator<E2C1> e2c1iter;
											IEnumerator<int>[] e3iter;
											System.UInt64[][] tables3id;
											IndexEnumerator<E3C1> e3c1iter;
											IndexEnumerator<E3C2> e3c2iter;
											IndexEnumerator<E3C3> e3c3iter;
											/// <summary>
											/// Stage 4 has one table, so its enumerator and id
											/// arrays have a single slot.
											/// </summary>
											IEnumerator<int>[] e4iter;
											System.UInt64[][] tables4id;
											IndexEnumerator<E4C1> e4c1iter;


											public Prepared(QueryExecutor queryExecutor, Entity4JoinTo3By3<TS4>.E4Components1c<E4C1> e4c)
											{
												this.queryExecutor = queryExecutor;
												this.e4c = e4c;

												var e3c = e4c.parent.e3c;
												var e2c = e3c.parent.e2c;
												var e1c = e2c.parent.e1c;
												
												e1iter = new IEnumerator<int>[1];
												tables1id = new System.UInt64[1][];
												e1c1iter = new IndexEnumerator<E1C1>();
												e1iter[0] = e1c1iter;
												e2iter = new IEnumerator<int>[1];
												tables2id = new System.UInt64[1][];
												e2c1iter = new IndexEnumerator<E2C1>();
												e2iter[0] = e2c1iter;
												e3iter = new IEnumerator<int>[3];
												tables3id = new System.UInt64[3][];
												e3c1iter = new IndexEnumerator<E3C1>();
												e3iter[0] = e3c1iter;
												e3c2iter = new IndexEnumerator<E3C2>();
												e3iter[1] = e3c2iter;
												e3c3iter = new IndexEnumerator<E3C3>();
												e3iter[2] = e3c3iter;
												e4iter = new IEnumerator<int>[1];
												tables4id = new System.UInt64[1][];
												e4c1iter = new IndexEnumerator<E4C1>();
												e4iter[0] = e4c1iter;
											}

											/// <summary>
											/// Same pipeline as the three-stage Exec, extended by a
											/// fourth stage whose table comes from ts4.
											/// </summary>
											public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f)
											{
												var e3c = e4c.parent.e3c;
												var e2c = e3c.parent.e2c;
												var e1c = e2c.parent.e1c;
												var table1_full = e1c.table1(ts1);
												var table1 = table1_full.data;
												tables1id[0] = table1_full.ids;
												e1c1iter.Reset(table1_full); if (!e1c1iter.MoveNext()) return;
												var table2_full = e2c.table1(ts2);
												var table2 = table2_full.data;
												tables2id[0] = table2_full.ids;
												e2c1iter.Reset(table2_full); if (!e2c1iter.MoveNext()) return;
												var table3_full = e3c.table1(ts3);
												var table3 = table3_full.data;
												tables3id[0] = table3_full.ids;
												e3c1iter.Reset(table3_full); if (!e3c1iter.MoveNext()) return;
												var table4_full = e3c.table2(ts3);
												var table4 = table4_full.data;
												tables3id[1] = table4_full.ids;
												e3c2iter.Reset(table4_full); if (!e3c2iter.MoveNext()) return;
												var table5_full = e3c.table3(ts3);
												var table5 = table5_full.data;
												tables3id[2] = table5_full.ids;
												e3c3iter.Reset(table5_full); if (!e3c3iter.MoveNext()) return;

												var table6_full = e4c.table1(ts4);
												var table6 = table6_full.data;
												tables4id[0] = table6_full.ids;
												// Stage 4 is checked last; an empty stage-4 table
												// also returns before any buffer is rented.
												e4c1iter.Reset(table6_full); if (!e4c1iter.MoveNext()) return;

												var idxb1 = queryExecutor.GetIdxBufferList(1);
												var idxb2 = queryExecutor.GetIdxBufferList(1);
												var idxb3 = queryExecutor.GetIdxBufferList(3);
												var idxb4 = queryExecutor.GetIdxBufferList(1);

												var entb1 = queryExecutor.GetIDBuffer();
												var entb2 = queryExecutor.GetIDBuffer();
												var entb3 = queryExecutor.GetIDBuffer();
												var entb4 = queryExecutor.GetIDBuffer();

												try
												{
													int count1 = QueryExecutor.GatherEntity(entb1, idxb1, tables1id, e1iter);
													int count2 = QueryExecutor.GatherEntity(entb2, idxb2, tables2id, e2iter);
													int count3 = QueryExecutor.GatherEntity(entb3, idxb3, tables3id, e3iter);
													int count4 = QueryExecutor.GatherEntity(entb4, idxb4, tables4id, e4iter);
													
													if((count1 + count2 + count3 + count4) > 0)
													{
														var joinedEntities = queryExecutor.GetIDBuffer();

														var joinedIdxs = queryExecutor.GetIdxBuffer();
														var lefts = queryExecutor.GetIdxBuffer();
														var refs1 = queryExecutor.GetJoinIdxBuffer();
														var refs2 = queryExecutor.GetJoinIdxBuffer();

														try
														{
															for (int i = 0; i < count1; i++)
															{
																refs1[i, 0] = i;
															}

															// Stages 1 and 2 are joined exactly as in the
															// three-stage Exec.
															queryExecutor.FillIDReferences(joinedEntities, count1, refs1, refs2, 0, table1_full.ids, idxb1[0], 1);

															var joinedCount1 = QueryExecutor.Join(joinedEntities, count1, entb2, count2, joinedIdxs, lefts);

															for (int i = 0; i < joinedCount1; i++)
															{
																var joinedIdx = joinedIdxs[i];
																refs1[i, 0] = refs2[joinedIdx, 0];
																refs1[i, 1] = lefts[i];
															}

															queryExecutor.FillIDReferences(joinedEntities, joinedCount1, refs1, refs2, 1, table2_full.ids, idxb2[0], 2);

															var joinedCount2 = QueryExecutor.Join(joinedEntities, joinedCount1, entb3, count3, joinedIdxs, lefts);

															// Rows grow to three columns: two are copied from
															// refs2, and the stage-3 position is appended.
															for (int i = 0; i < joinedCount2; i++)
															{
																var joinedIdx = joinedIdxs[i];

																refs1[i, 0] = refs2[joinedIdx, 0];
																refs1[i, 1] = refs2[joinedIdx, 1];
																refs1[i, 2] = lefts[i];
															}

															// Unlike the earlier steps, this one is given the
															// E3C3 data (table5), that table's index list
															// (idxb3[2]) and the key function, with column 2 and
															// width 3, so stage 4 is matched by the key of each
															// row's E3C3 component rather than by a stage id
															// array.
															queryExecutor.FillReferences(joinedEntities, joinedCount2, refs1, refs2, 2, table5, idxb3[2], e4c.parent.key, 3);

															// Here lefts[i] is a position in entb4 and idxb4.
															var finalCount = QueryExecutor.Join(joinedEntities, joinedCount2, entb4, count4, joinedIdxs, lefts);

															for (int i = 0; i < finalCount; i++)
															{
																var joinedIdx = joinedIdxs[i];

																// All three earlier positions now come from refs2;
																// only the stage-4 position comes from lefts.
																var idx1 = refs2[joinedIdx, 0];
																var idx2 = refs2[joinedIdx, 1];
																var idx3 = refs2[joinedIdx, 2];
																var idx4 = lefts[i];

																f(
																	gs,
																	entb1[idx1], ref table1[idxb1[0][idx1]],
																	entb2[idx2], ref table2[idxb2[0][idx2]],
																	entb3[idx3], ref table3[idxb3[0][idx3]], ref table4[idxb3[1][idx3]], ref table5[idxb3[2][idx3]],
																	entb4[idx4], ref table6[idxb4[0][idx4]]
																);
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
															queryExecutor.ReleaseJoinIdxBuffer(refs2);
															queryExecutor.ReleaseJoinIdxBuffer(refs1);
															queryExecutor.ReleaseIdxBuffer(lefts);
															queryExecutor.ReleaseIdxBuffer(joinedIdxs);
															queryExecutor.ReleaseIDBuffer(joinedEntities);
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
													// Stage 4's buffers are released first, reversing
													// the rent order.
													queryExecutor.ReleaseIDBuffer(entb4);
													queryExecutor.ReleaseIDBuffer(entb3);
													queryExecutor.ReleaseIDBuffer(entb2);
													queryExecutor.ReleaseIDBuffer(entb1);

													queryExecutor.ReleaseIdxBufferList(idxb4, 1);
													queryExecutor.ReleaseIdxBufferList(idxb3, 3);
													queryExecutor.ReleaseIdxBufferList(idxb2, 1);
													queryExecutor.ReleaseIdxBufferList(idxb1, 1);
												}
											}


											/// <summary>
											/// The three-stage callback order, followed by the
											/// stage-4 id and component.
											/// </summary>
											public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3, ulong e4id, ref E4C1 e4c1);
										}
									}
								}
							}

							public partial class E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5> where E3C1 : IComponent, new() where E3C2 : IComponent, new() where E3C3 : IComponent, new() where E3C4 : IComponent, new() where E3C5 : IComponent, new()
							{
								public partial class Prepared
								{
									/// <summary>
									/// Same id-based three-stage pipeline as E3Components3ccc, but
									/// stage 3 reads five tables: each must yield a first index,
									/// idxb3 is rented and released with 5, and idxb3[3] and
									/// idxb3[4] address table6 and table7.
									/// </summary>
									public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
									{
										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
										var table1_full = e1c.table1(ts1);
										var table1 = table1_full.data;
										tables1id[0] = table1_full.ids;
										e1c1iter.Reset(table1_full); if (!e1c1iter.MoveNext()) return;
										var table2_full = e2c.table1(ts2);
										var table2 = table2_full.data;
										tables2id[0] = table2_full.ids;
										e2c1iter.Reset(table2_full); if (!e2c1iter.MoveNext()) return;
										var table3_full = e3c.table1(ts3);
										var table3 = table3_full.data;
										tables3id[0] = table3_full.ids;
										e3c1iter.Reset(table3_full); if (!e3c1iter.MoveNext()) return;
										var table4_full = e3c.table2(ts3);
										var table4 = table4_full.data;
										tables3id[1] = table4_full.ids;
										e3c2iter.Reset(table4_full); if (!e3c2iter.MoveNext()) return;
										var table5_full = e3c.table3(ts3);
										var table5 = table5_full.data;
										tables3id[2] = table5_full.ids;
										e3c3iter.Reset(table5_full); if (!e3c3iter.MoveNext()) return;
										var table6_full = e3c.table4(ts3);
										var table6 = table6_full.data;
										// tables3id needs at least five slots for the writes to
										// indices 3 and 4.
										tables3id[3] = table6_full.ids;
										e3c4iter.Reset(table6_full); if (!e3c4iter.MoveNext()) return;
										var table7_full = e3c.table5(ts3);
										var table7 = table7_full.data;
										tables3id[4] = table7_full.ids;
										e3c5iter.Reset(table7_full); if (!e3c5iter.MoveNext()) return;

										var idxb1 = queryExecutor.GetIdxBufferList(1);
										var idxb2 = queryExecutor.GetIdxBufferList(1);
										var idxb3 = queryExecutor.GetIdxBufferList(5);

										var entb1 = queryExecutor.GetIDBuffer();
										var entb2 = queryExecutor.GetIDBuffer();
										var entb3 = queryExecutor.GetIDBuffer();

										try
										{
											int count1 = QueryExecutor.GatherEntity(entb1, idxb1, tables1id, e1iter);
											int count2 = QueryExecutor.GatherEntity(entb2, idxb2, tables2id, e2iter);
											int count3 = QueryExecutor.GatherEntity(entb3, idxb3, tables3id, e3iter);

											if((count1 + count2 + count3) > 0)
											{
												var joinedEntities = queryExecutor.GetIDBuffer();

												var joinedIdxs = queryExecutor.GetIdxBuffer();
												var lefts = queryExecutor.GetIdxBuffer();
												var refs1 = queryExecutor.GetJoinIdxBuffer();
												var refs2 = queryExecutor.GetJoinIdxBuffer();

												try
												{
													for (int i = 0; i < count1; i++)
													{
														refs1[i, 0] = i;
													}

													queryExecutor.FillIDReferences(joinedEntities, count1, refs1, refs2, 0, table1_full.ids, idxb1[0], 1);

													var joinedCount1 = QueryExecutor.Join(joinedEntities, count1, entb2, count2, joinedIdxs, lefts);

													for (int i = 0; i < joinedCount1; i++)
													{
														var joinedIdx = joinedIdxs[i];
														refs1[i, 0] = refs2[joinedIdx, 0];
														refs1[i, 1] = lefts[i];
													}

													queryExecutor.FillIDReferences(joinedEntities, joinedCount1, refs1, refs2, 1, table2_full.ids, idxb2[0], 2);

													var finalCount = QueryExecutor.Join(joinedEntities, joinedCount1, entb3, count3, joinedIdxs, lefts);

													for (int i = 0; i < finalCount; i++)
													{
														var joinedIdx = joinedIdxs[i];

														var idx1 = refs2[joinedIdx, 0];
														var idx2 = refs2[joinedIdx, 1];
														var idx3 = lefts[i];

														f(
															gs,
															entb1[idx1], ref table1[idxb1[0][idx1]],
															entb2[idx2], ref table2[idxb2[0][idx2]],
															entb3[idx3], ref table3[idxb3[0][idx3]],
															ref table4[idxb3[1][idx3]],
															ref table5[idxb3[2][idx3]],
															ref table6[idxb3[3][idx3]],
															ref table7[idxb3[4][idx3]]
														);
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
													queryExecutor.ReleaseJoinIdxBuffer(refs2);
													queryExecutor.ReleaseJoinIdxBuffer(refs1);
													queryExecutor.ReleaseIdxBuffer(lefts);
													queryExecutor.ReleaseIdxBuffer(joinedIdxs);
													queryExecutor.ReleaseIDBuffer(joinedEntities);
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
											queryExecutor.ReleaseIDBuffer(entb3);
											queryExecutor.ReleaseIDBuffer(entb2);
											queryExecutor.ReleaseIDBuffer(entb1);

											queryExecutor.ReleaseIdxBufferList(idxb3, 5);
											queryExecutor.ReleaseIdxBufferList(idxb2, 1);
											queryExecutor.ReleaseIdxBufferList(idxb1, 1);
										}
									}


									/// <summary>
									/// Stage 3's id is followed by its five components in table
									/// order.
									/// </summary>
									public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3, ref E3C4 e3c4, ref E3C5 e3c5);
								}
							}
						}
					}
				}
			}
		}
	}
}
