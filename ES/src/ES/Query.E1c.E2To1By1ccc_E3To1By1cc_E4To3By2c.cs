/*
 * Runs multi-entity joins over component tables and passes each matching combination of entities
 * to a caller's callback, with the components passed by reference. Builder objects store
 * table-selector functions and key functions and link back to their parent builder. Prepare wraps
 * the last builder in a Prepared object that owns reusable enumerators. Exec resolves each table
 * from the per-entity source values and gathers ids and per-component row indexes into buffers
 * rented from the QueryExecutor. It then joins entity 1 to entity 2 and onward by computed keys,
 * and returns every buffer in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BEPUutilities;
using System.Collections.Concurrent;
namespace ES
{
	public partial class Query
	{
		public partial class Entity1JoinTo0By0<TS1>
			 where TS1 : new()
		{
			public partial class E1Components1c<E1C1>
				 where E1C1 : IComponent, new()
			{
				public partial class Entity2JoinTo1By1<TS2>
					 where TS2 : new()
				{
					public partial class E2Components3ccc<E2C1, E2C2, E2C3>
						 where E2C1 : IComponent, new()
						 where E2C2 : IComponent, new()
						 where E2C3 : IComponent, new()
					{
						public partial class Entity3JoinTo1By1<TS3>
							 where TS3 : new()
						{
							public partial class E3Components2cc<E3C1, E3C2>
								 where E3C1 : IComponent, new()
								 where E3C2 : IComponent, new()
							{
								public partial class Prepared
								{
									/// <summary>
									/// Matches entity 1 with entity 2 and then with entity 3, and
									/// calls f once for each matching triple. The enumerator and
									/// table-id fields used here belong to this Prepared instance
									/// and are overwritten on every call, so two overlapping Exec
									/// calls on one instance would share them.
									/// </summary>
									public void Exec<GS>(GS gs,
                                                         TS1 ts1,
                                                             TS2 ts2,
                                                             TS3 ts3, Processor<GS> f)
									{
										// Walks up the builder chain to reach the table selectors
										// and key functions of the earlier entities.
										var e2c = this.e3c.parent.e2c;
										var e1c = e2c.parent.e1c;

										// Each table is resolved from the caller's source value
										// for its entity, so one Prepared query can run against
										// different sources on each call.
										Table<E1C1> table1 = e1c.table1(ts1);
										// The slot index matches the position of the same
										// enumerator in e1iter, keeping the id arrays and the
										// enumerators parallel for GatherEntity.
										tables1id[0] = table1.ids;
										e1c1iter.Reset(table1);
										// If any component table yields no first entry, no
										// callback can run, so Exec returns before renting any
										// buffer and the finally blocks have nothing to release;
										// otherwise the enumerator stays positioned on its first
										// entry.
										if (!e1c1iter.MoveNext()) { return; }

										// Entity 2 needs three tables, stored in slots 0 to 2 of
										// tables2id in the same order as e2iter.
										Table<E2C1> table2 = e2c.table1(ts2);
										tables2id[0] = table2.ids;
										e2c1iter.Reset(table2);
										if (!e2c1iter.MoveNext()) { return; }
										Table<E2C2> table3 = e2c.table2(ts2);
										tables2id[1] = table3.ids;
										e2c2iter.Reset(table3);
										if (!e2c2iter.MoveNext()) { return; }
										Table<E2C3> table4 = e2c.table3(ts2);
										tables2id[2] = table4.ids;
										e2c3iter.Reset(table4);
										if (!e2c3iter.MoveNext()) { return; }

										// Entity 3 uses two tables, slots 0 and 1 of tables3id.
										Table<E3C1> table5 = e3c.table1(ts3);
										tables3id[0] = table5.ids;
										e3c1iter.Reset(table5);
										if (!e3c1iter.MoveNext()) { return; }
										Table<E3C2> table6 = e3c.table2(ts3);
										tables3id[1] = table6.ids;
										e3c2iter.Reset(table6);
										if (!e3c2iter.MoveNext()) { return; }

										// The list sizes 1, 3 and 2 equal each entity's component
										// count and must match the counts passed to
										// ReleaseIdxBufferList in the finally block.
										int[][] E1Idxs = queryExecutor.GetIdxBufferList(1);
										int[][] E2Idxs = queryExecutor.GetIdxBufferList(3);
										int[][] E3Idxs = queryExecutor.GetIdxBufferList(2);

										// One id buffer per entity receives the ids that
										// GatherEntity collects.
										ulong[] ids1 = queryExecutor.GetIDBuffer();
										ulong[] ids2 = queryExecutor.GetIDBuffer();
										ulong[] ids3 = queryExecutor.GetIDBuffer();
										try
										{
											// Each call returns how many rows it wrote for that
											// entity: ids land in idsN, and each component's row
											// index lands in the matching EnIdxs list, so row i of
											// entity 2 has its E2C2 data at
											// table3.data[E2Idxs[1][i]].
											int count1 = QueryExecutor.GatherEntity(ids1, E1Idxs, tables1id, e1iter);
											int count2 = QueryExecutor.GatherEntity(ids2, E2Idxs, tables2id, e2iter);
											int count3 = QueryExecutor.GatherEntity(ids3, E3Idxs, tables3id, e3iter);
											// The join buffers are rented only when at least one
											// gather produced rows.
											if (count1 + count2 + count3 > 0)
											{
												// ids12 holds the join keys of the left side, and
												// cmpVals and cmpIdxs receive the matched left and
												// right row numbers from Join.
												ulong[] ids12 = queryExecutor.GetIDBuffer();
												int[] cmpVals = queryExecutor.GetIdxBuffer();
												int[] cmpIdxs = queryExecutor.GetIdxBuffer();
												// jIdxs12 is written by this code and jIdxs1 is read
												// back after each FillReferences, so the next set of
												// combination rows can be built while the previous
												// set is still being read.
												int[,] jIdxs12 = queryExecutor.GetJoinIdxBuffer();
												int[,] jIdxs1 = queryExecutor.GetJoinIdxBuffer();
												try
												{
													// The first left side is just entity 1's rows, so
													// each combination row starts as its own entity-1
													// index.
													for (int e1 = 0; e1 < count1; e1++)
													{
														jIdxs12[e1, 0] = e1;
													}
													// Computes entity 2's join key from entity 1's E1C1
													// component (column 0 of each row, looked up through
													// E1Idxs[0]) into ids12; the loop below reads the
													// entity indexes back from jIdxs1.
													queryExecutor.FillReferences(ids12, count1, jIdxs12, jIdxs1, 0, table1.data, E1Idxs[0], e2c.parent.key, 1);
													// Join returns the number of matches; for match m,
													// cmpVals[m] is the left row and cmpIdxs[m] is the
													// entity-2 row, as the loop below uses them.
													int count12 = QueryExecutor.Join(ids12, count1, ids2, count2, cmpVals, cmpIdxs);
													// Builds one combination row per match. With cmpVals
													// = [0, 2], cmpIdxs = [1, 0] and jIdxs1 column 0 =
													// [0, 1, 2], the rows become [0, 1] and [2, 0].
													for (int e12 = 0; e12 < count12; e12++)
													{
														int cmpVal = cmpVals[e12];
														jIdxs12[e12, 0] = jIdxs1[cmpVal, 0];
														jIdxs12[e12, 1] = cmpIdxs[e12];
													}
													// The key for entity 3 is again taken from entity
													// 1's E1C1 component in column 0, now over count12
													// two-column rows.
													queryExecutor.FillReferences(ids12, count12, jIdxs12, jIdxs1, 0, table1.data, E1Idxs[0], e3c.parent.key, 2);
													{
														// Matches each entity-1/entity-2 combination against
														// entity 3's rows by key.
														int count123 = QueryExecutor.Join(ids12, count12, ids3, count3, cmpVals, cmpIdxs);
														for (int e123 = 0; e123 < count123; e123++)
														{
															int cmpVal = cmpVals[e123];
															// The left match number points into jIdxs1, which
															// holds the entity-1 and entity-2 indexes of that
															// combination.
															int e1 = jIdxs1[cmpVal, 0];
															int e2 = jIdxs1[cmpVal, 1];
															int e3 = cmpIdxs[e123];
															// Each component is passed by reference into its
															// table's data array, so changes made by f are
															// written straight into the tables.
															f(gs,
                                                            ids1[e1], ref table1.data[E1Idxs[0][e1]],
                                                            ids2[e2], 
                                                            ref table2.data[E2Idxs[0][e2]], 
                                                            ref table3.data[E2Idxs[1][e2]], 
                                                            ref table4.data[E2Idxs[2][e2]], 
                                                            ids3[e3], ref table5.data[E3Idxs[0][e3]], ref table6.data[E3Idxs[1][e3]]);
														}
													}
												}
												catch (QueryExecutor.HandledException) { throw; }
												catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
												finally { queryExecutor.ReleaseJoinIdxBuffer(jIdxs1); queryExecutor.ReleaseJoinIdxBuffer(jIdxs12); queryExecutor.ReleaseIdxBuffer(cmpIdxs); queryExecutor.ReleaseIdxBuffer(cmpVals); queryExecutor.ReleaseIDBuffer(ids12); }
											}
										}
										catch (QueryExecutor.HandledException) { throw; }
										catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
										finally
										{
											// Ids and index lists are returned in the reverse
											// order of renting, and each list is returned with the
											// same count it was rented with.
											queryExecutor.ReleaseIDBuffer(ids3);
											queryExecutor.ReleaseIDBuffer(ids2);
											queryExecutor.ReleaseIDBuffer(ids1);
											queryExecutor.ReleaseIdxBufferList(E3Idxs, 2);
											queryExecutor.ReleaseIdxBufferList(E2Idxs, 3);
											queryExecutor.ReleaseIdxBufferList(E1Idxs, 1);
										}
									}
									/// <summary>
									/// The callback receives the state value gs, then each entity's
									/// id followed by references to its components, in entity
									/// order.
									/// </summary>
									public delegate void Processor<GS>(GS gs,
																ulong e1id, ref E1C1 e1c1,
																ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3,
																ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);
								}
								/// <summary>
								/// Adds a fourth entity whose key is computed from a third-entity
								/// E3C2 component and compared with entity 4's gathered ids.
								/// </summary>
								public class Entity4JoinTo3By2<TS4>
									 where TS4 : new()
								{
									/// <summary>
									/// Link to the entity-3 builder, which later code follows to
									/// reach the key functions and table selectors of all earlier
									/// entities.
									/// </summary>
									public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2> e3c;
									public Func<TS3, Table<E3C2>> joinTable;
									/// <summary>
									/// Computes entity 4's join key from an entity-3 E3C2
									/// component; the four-entity Exec reads it as e4c.parent.key.
									/// </summary>
									public Func<E3C2, ulong> key;

									/// <summary>
									/// Stores the link, table selector and key function without
									/// calling them.
									/// </summary>
									public Entity4JoinTo3By2(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2> e3c, Func<TS3, Table<E3C2>> joinTable, Func<E3C2, ulong> key)
									{
										this.e3c = e3c;
										this.joinTable = joinTable;
										this.key = key;
									}
									/// <summary>
									/// Starts the entity-4 component list, using table1 to pick
									/// entity 4's E4C1 table from a TS4 source.
									/// </summary>
									public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>.Entity4JoinTo3By2<TS4>.E4Components1c<E4C1> Components<E4C1>(Func<TS4, Table<E4C1>> table1)
										 where E4C1 : IComponent, new()
									{
										return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>.Entity4JoinTo3By2<TS4>.E4Components1c<E4C1>(this, table1);
									}

									/// <summary>
									/// Holds entity 4's single table selector and can turn the
									/// whole chain into a runnable Prepared query.
									/// </summary>
									public class E4Components1c<E4C1>
										 where E4C1 : IComponent, new()
									{
										/// <summary>
										/// Back-link used by Prepared to reach entity 4's key and
										/// the entity-3 builder.
										/// </summary>
										public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>.Entity4JoinTo3By2<TS4> parent;
										public Func<TS4, Table<E4C1>> table1;

										public E4Components1c(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>.Entity4JoinTo3By2<TS4> parent, Func<TS4, Table<E4C1>> table1)
										{
											this.parent = parent;
											this.table1 = table1;
										}

										/// <summary>
										/// Each call makes a new Prepared with its own enumerators
										/// bound to the given executor.
										/// </summary>
										public Prepared Prepare(QueryExecutor queryExecutor)
										{
											// The Prepared object keeps this builder to read the
											// table selectors and keys on every Exec.
											return new Prepared(queryExecutor, this);
										}
										/// <summary>
										/// Holds one enumerator per component table, reused across
										/// Exec calls for the four-entity join.
										/// </summary>
										public class Prepared
										{
											/// <summary>
											/// Supplies the pooled buffers, the join routines and
											/// exception reporting used by Exec.
											/// </summary>
											public QueryExecutor queryExecutor;
											public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>.Entity4JoinTo3By2<TS4>.E4Components1c<E4C1> e4c;

											/// <summary>
											/// Each entity has an untyped enumerator array for
											/// GatherEntity, a parallel array of table id arrays,
											/// and typed fields for the same enumerators so Exec
											/// can Reset them with typed tables.
											/// </summary>
											IEnumerator<int>[] e1iter;
											ulong[][] tables1id;
											IndexEnumerator<E1C1> e1c1iter;

											IEnumerator<int>[] e2iter;
											ulong[][] tables2id;
											IndexEnumerator<E2C1> e2c1iter;
											IndexEnumerator<E2C2> e2c2iter;
											IndexEnumerator<E2C3> e2c3iter;

											IEnumerator<int>[] e3iter;
											ulong[][] tables3id;
											IndexEnumerator<E3C1> e3c1iter;
											IndexEnumerator<E3C2> e3c2iter;

											/// <summary>
											/// Entity 4 has one component, so its arrays have a
											/// single slot.
											/// </summary>
											IEnumerator<int>[] e4iter;
											ulong[][] tables4id;
											IndexEnumerator<E4C1> e4c1iter;

											/// <summary>
											/// Builds all enumerators once so Exec does not
											/// allocate them on each call.
											/// </summary>
											public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2>.Entity4JoinTo3By2<TS4>.E4Components1c<E4C1> e4c)
											{
												this.queryExecutor = queryExecutor;
												this.e4c = e4c;

												// Unused locals besides walking the chain; the
												// parent links are only read, not changed.
												var e3c = e4c.parent.e3c;
												var e2c = e3c.parent.e2c;
												var e1c = e2c.parent.e1c;

												// Storing the same enumerator in both the typed
												// field and the array slot is what lets Reset in
												// Exec affect the enumerator GatherEntity later
												// walks.
												e1iter = new IEnumerator<int>[1];
												tables1id = new ulong[1][];
												e1c1iter = new IndexEnumerator<E1C1>();
												e1iter[0] = e1c1iter;

												// Array sizes 1, 3, 2 and 1 equal each entity's
												// component count and the slot numbers Exec writes.
												e2iter = new IEnumerator<int>[3];
												tables2id = new ulong[3][];
												e2c1iter = new IndexEnumerator<E2C1>();
												e2iter[0] = e2c1iter;
												e2c2iter = new IndexEnumerator<E2C2>();
												e2iter[1] = e2c2iter;
												e2c3iter = new IndexEnumerator<E2C3>();
												e2iter[2] = e2c3iter;

												e3iter = new IEnumerator<int>[2];
												tables3id = new ulong[2][];
												e3c1iter = new IndexEnumerator<E3C1>();
												e3iter[0] = e3c1iter;
												e3c2iter = new IndexEnumerator<E3C2>();
												e3iter[1] = e3c2iter;

												e4iter = new IEnumerator<int>[1];
												tables4id = new ulong[1][];
												e4c1iter = new IndexEnumerator<E4C1>();
												e4iter[0] = e4c1iter;
											}
											/// <summary>
											/// Matches four entities in three join steps and calls
											/// f once for each matching quadruple.
											/// </summary>
											public void Exec<GS>(GS gs,
                                                                 TS1 ts1,
                                                                     TS2 ts2,
                                                                     TS3 ts3,
                                                                     TS4 ts4, Processor<GS> f)
											{
												// Reaches the builders of entities 3, 2 and 1
												// through the parent links.
												var e3c = this.e4c.parent.e3c;
												var e2c = e3c.parent.e2c;
												var e1c = e2c.parent.e1c;

												// Same table setup as the three-entity Exec,
												// followed by entity 4's single table.
												Table<E1C1> table1 = e1c.table1(ts1);
												tables1id[0] = table1.ids;
												e1c1iter.Reset(table1);
												if (!e1c1iter.MoveNext()) { return; }
												Table<E2C1> table2 = e2c.table1(ts2);
												tables2id[0] = table2.ids;
												e2c1iter.Reset(table2);
												if (!e2c1iter.MoveNext()) { return; }
												Table<E2C2> table3 = e2c.table2(ts2);
												tables2id[1] = table3.ids;
												e2c2iter.Reset(table3);
												if (!e2c2iter.MoveNext()) { return; }
												Table<E2C3> table4 = e2c.table3(ts2);
												tables2id[2] = table4.ids;
												e2c3iter.Reset(table4);
												if (!e2c3iter.MoveNext()) { return; }
												Table<E3C1> table5 = e3c.table1(ts3);
												tables3id[0] = table5.ids;
												e3c1iter.Reset(table5);
												if (!e3c1iter.MoveNext()) { return; }

												Table<E3C2> table6 = e3c.table2(ts3);
												tables3id[1] = table6.ids;
												e3c2iter.Reset(table6);
												if (!e3c2iter.MoveNext()) { return; }

												// Entity 4's table comes from its own TS4 source.
												Table<E4C1> table7 = e4c.table1(ts4);
												tables4id[0] = table7.ids;
												e4c1iter.Reset(table7);
												// An empty E4C1 table ends Exec before any buffer is
												// rented.
												if (!e4c1iter.MoveNext()) { return; }

												// List sizes 1, 3, 2 and 1 must match the counts in
												// the ReleaseIdxBufferList calls below.
												int[][] E1Idxs = queryExecutor.GetIdxBufferList(1);
												int[][] E2Idxs = queryExecutor.GetIdxBufferList(3);
												int[][] E3Idxs = queryExecutor.GetIdxBufferList(2);
												int[][] E4Idxs = queryExecutor.GetIdxBufferList(1);

												// Four id buffers, one per entity, all returned in
												// the outer finally block.
												ulong[] ids1 = queryExecutor.GetIDBuffer();
												ulong[] ids2 = queryExecutor.GetIDBuffer();
												ulong[] ids3 = queryExecutor.GetIDBuffer();
												ulong[] ids4 = queryExecutor.GetIDBuffer();

												try
												{
													// Each gather fills its entity's ids and
													// per-component row indexes and returns the row
													// count.
													int count1 = QueryExecutor.GatherEntity(ids1, E1Idxs, tables1id, e1iter);
													int count2 = QueryExecutor.GatherEntity(ids2, E2Idxs, tables2id, e2iter);
													int count3 = QueryExecutor.GatherEntity(ids3, E3Idxs, tables3id, e3iter);
													int count4 = QueryExecutor.GatherEntity(ids4, E4Idxs, tables4id, e4iter);
													// The join stage is entered when any of the four
													// gathers produced rows.
													if (count1 + count2 + count3 + count4 > 0)
													{
														ulong[] ids12 = queryExecutor.GetIDBuffer();
														int[] cmpVals = queryExecutor.GetIdxBuffer();
														int[] cmpIdxs = queryExecutor.GetIdxBuffer();
														int[,] jIdxs12 = queryExecutor.GetJoinIdxBuffer();
														int[,] jIdxs1 = queryExecutor.GetJoinIdxBuffer();
														try
														{
															// The first left side is entity 1's rows, one
															// combination row per entity-1 index.
															for (int e1 = 0; e1 < count1; e1++)
															{
																jIdxs12[e1, 0] = e1;
															}
															// Entity 2's key is computed from entity 1's E1C1
															// component, column 0, over one-column rows.
															queryExecutor.FillReferences(ids12, count1, jIdxs12, jIdxs1, 0, table1.data, E1Idxs[0], e2c.parent.key, 1);
															// For match m, cmpVals[m] is the left combination
															// row and cmpIdxs[m] is the entity-2 row.
															int count12 = QueryExecutor.Join(ids12, count1, ids2, count2, cmpVals, cmpIdxs);
															for (int e12 = 0; e12 < count12; e12++)
															{
																int cmpVal = cmpVals[e12];
																jIdxs12[e12, 0] = jIdxs1[cmpVal, 0];
																jIdxs12[e12, 1] = cmpIdxs[e12];
															}
															// Entity 3's key also comes from entity 1's E1C1
															// component, read through column 0 of the two-column
															// rows.
															queryExecutor.FillReferences(ids12, count12, jIdxs12, jIdxs1, 0, table1.data, E1Idxs[0], e3c.parent.key, 2);
															{
																int count123 = QueryExecutor.Join(ids12, count12, ids3, count3, cmpVals, cmpIdxs);
																// Unlike the three-entity version, each match is
																// stored as a three-column row so that a fourth join
																// can follow.
																for (int e123 = 0; e123 < count123; e123++)
																{
																	int cmpVal = cmpVals[e123];
																	int e1 = jIdxs1[cmpVal, 0];
																	int e2 = jIdxs1[cmpVal, 1];
																	int e3 = cmpIdxs[e123];
																	jIdxs12[e123, 0] = e1;
																	jIdxs12[e123, 1] = e2;
																	jIdxs12[e123, 2] = e3;
																}
																// Entity 4's key is computed from entity 3's E3C2
																// component: column 2 holds the entity-3 index,
																// which E3Idxs[1] maps to a row of table6.data.
																queryExecutor.FillReferences(ids12, count123, jIdxs12, jIdxs1, 2, table6.data, E3Idxs[1], e4c.parent.key, 3);
																{
																	// Matches each three-entity combination against
																	// entity 4's rows by key.
																	int count1234 = QueryExecutor.Join(ids12, count123, ids4, count4, cmpVals, cmpIdxs);
																	for (int e1234 = 0; e1234 < count1234; e1234++)
																	{
																		int cmpVal = cmpVals[e1234];
																		// Columns 0 to 2 of the matched left row give the
																		// entity-1, entity-2 and entity-3 indexes, and
																		// cmpIdxs gives the entity-4 index.
																		int e1 = jIdxs1[cmpVal, 0];
																		int e2 = jIdxs1[cmpVal, 1];
																		int e3 = jIdxs1[cmpVal, 2];
																		int e4 = cmpIdxs[e1234];
																		// Components are passed by reference into their
																		// table arrays, so f updates the stored components
																		// directly.
																		f(gs,
                                                                        ids1[e1], ref table1.data[E1Idxs[0][e1]],
                                                                        ids2[e2], 
                                                                        ref table2.data[E2Idxs[0][e2]], 
                                                                        ref table3.data[E2Idxs[1][e2]], 
                                                                        ref table4.data[E2Idxs[2][e2]], 
                                                                        ids3[e3], ref table5.data[E3Idxs[0][e3]], ref table6.data[E3Idxs[1][e3]], ids4[e4], ref table7.data[E4Idxs[0][e4]]);
																	}
																}
															}
														}
														catch (QueryExecutor.HandledException) { throw; }
														catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
														finally { queryExecutor.ReleaseJoinIdxBuffer(jIdxs1); queryExecutor.ReleaseJoinIdxBuffer(jIdxs12); queryExecutor.ReleaseIdxBuffer(cmpIdxs); queryExecutor.ReleaseIdxBuffer(cmpVals); queryExecutor.ReleaseIDBuffer(ids12); }
													}
												}
												catch (QueryExecutor.HandledException) { throw; }
												catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
												finally
												{
													// Returned in reverse order of renting, with the
													// same counts used when renting.
													queryExecutor.ReleaseIDBuffer(ids4);
													queryExecutor.ReleaseIDBuffer(ids3);
													queryExecutor.ReleaseIDBuffer(ids2);
													queryExecutor.ReleaseIDBuffer(ids1);

													queryExecutor.ReleaseIdxBufferList(E4Idxs, 1);
													queryExecutor.ReleaseIdxBufferList(E3Idxs, 2);
													queryExecutor.ReleaseIdxBufferList(E2Idxs, 3);
													queryExecutor.ReleaseIdxBufferList(E1Idxs, 1);
												}
											}
											/// <summary>
											/// Same layout as the three-entity callback with entity
											/// 4's id and component added at the end.
											/// </summary>
											public delegate void Processor<GS>(GS gs,
																		ulong e1id, ref E1C1 e1c1,
																		ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3,
																		ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2,
																		ulong e4id, ref E4C1 e4c1);
										}
									}
								}
							}
						}
					}
					/// <summary>
					/// Two-entity query in which entity 2 has four components and is matched to
					/// entity 1 through the parent's key.
					/// </summary>
					public class E2Components4cccc<E2C1, E2C2, E2C3, E2C4>
						 where E2C1 : IComponent, new()
						 where E2C2 : IComponent, new()
						 where E2C3 : IComponent, new()
						 where E2C4 : IComponent, new()
					{
						/// <summary>
						/// Back-link whose key function computes entity 2's join key from entity
						/// 1's E1C1 component.
						/// </summary>
						public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2> parent;
						/// <summary>
						/// Each selector picks one of entity 2's component tables from a TS2 source
						/// value; Exec calls them in order table1 to table4.
						/// </summary>
						public Func<TS2, Table<E2C1>> table1;
						public Func<TS2, Table<E2C2>> table2;
						public Func<TS2, Table<E2C3>> table3;
						public Func<TS2, Table<E2C4>> table4;

						/// <summary>
						/// Stores the selectors without calling them.
						/// </summary>
						public E2Components4cccc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4)
						{
							this.parent = parent;
							this.table1 = table1;
							this.table2 = table2;
							this.table3 = table3;
							this.table4 = table4;
						}
						/// <summary>
						/// Returns a new Prepared with its own enumerators for the given executor.
						/// </summary>
						public Prepared Prepare(QueryExecutor queryExecutor)
						{
							return new Prepared(queryExecutor, this);
						}
						/// <summary>
						/// Reusable enumerators and table-id slots for a one-component entity 1 and
						/// a four-component entity 2.
						/// </summary>
						public class Prepared
						{
							public QueryExecutor queryExecutor;
							public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c;

							/// <summary>
							/// Each untyped enumerator array is parallel to its table-id array, and
							/// the typed fields refer to the same enumerator objects.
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
							/// <summary>
							/// Creates each enumerator once and places it both in its typed field
							/// and in the array slot with the same index.
							/// </summary>
							public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components4cccc<E2C1, E2C2, E2C3, E2C4> e2c)
							{
								this.queryExecutor = queryExecutor;
								this.e2c = e2c;

								var e1c = e2c.parent.e1c;

								e1iter = new IEnumerator<int>[1];
								tables1id = new ulong[1][];
								e1c1iter = new IndexEnumerator<E1C1>();
								e1iter[0] = e1c1iter;

								// Entity 2 needs four slots, one per component table.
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
							/// Matches entity 1 with entity 2 and calls f once for each matching
							/// pair.
							/// </summary>
							public void Exec<GS>(GS gs,
                                                TS1 ts1,
                                                     TS2 ts2, Processor<GS> f)
							{
								// Entity 1's table selector is reached through the parent link.
								var e1c = e2c.parent.e1c;

								Table<E1C1> table1 = e1c.table1(ts1);
								tables1id[0] = table1.ids;
								e1c1iter.Reset(table1);
								// An empty component table ends the call before any buffer is
								// rented.
								if (!e1c1iter.MoveNext()) { return; }

								// Entity 2's four tables fill slots 0 to 3 in the same order as
								// e2iter.
								Table<E2C1> table2 = e2c.table1(ts2);
								tables2id[0] = table2.ids;
								e2c1iter.Reset(table2);
								if (!e2c1iter.MoveNext()) { return; }
								Table<E2C2> table3 = e2c.table2(ts2);
								tables2id[1] = table3.ids;
								e2c2iter.Reset(table3);
								if (!e2c2iter.MoveNext()) { return; }
								Table<E2C3> table4 = e2c.table3(ts2);
								tables2id[2] = table4.ids;
								e2c3iter.Reset(table4);
								if (!e2c3iter.MoveNext()) { return; }
								Table<E2C4> table5 = e2c.table4(ts2);
								tables2id[3] = table5.ids;
								e2c4iter.Reset(table5);
								if (!e2c4iter.MoveNext()) { return; }

								// List sizes 1 and 4 equal the component counts and must match the
								// release counts below.
								int[][] E1Idxs = queryExecutor.GetIdxBufferList(1);
								int[][] E2Idxs = queryExecutor.GetIdxBufferList(4);

								ulong[] ids1 = queryExecutor.GetIDBuffer();
								ulong[] ids2 = queryExecutor.GetIDBuffer();
								try
								{
									// The returned counts bound the loops and the Join calls
									// below.
									int count1 = QueryExecutor.GatherEntity(ids1, E1Idxs, tables1id, e1iter);
									int count2 = QueryExecutor.GatherEntity(ids2, E2Idxs, tables2id, e2iter);
									if (count1 + count2 > 0)
									{
										// Rented only when at least one gather produced rows, and
										// released in the inner finally block.
										ulong[] ids12 = queryExecutor.GetIDBuffer();
										int[] cmpVals = queryExecutor.GetIdxBuffer();
										int[] cmpIdxs = queryExecutor.GetIdxBuffer();
										int[,] jIdxs12 = queryExecutor.GetJoinIdxBuffer();
										int[,] jIdxs1 = queryExecutor.GetJoinIdxBuffer();
										try
										{
											// The left side starts as entity 1's rows, one per
											// index.
											for (int e1 = 0; e1 < count1; e1++)
											{
												jIdxs12[e1, 0] = e1;
											}
											// Computes entity 2's join key from entity 1's E1C1
											// component into ids12.
											queryExecutor.FillReferences(ids12, count1, jIdxs12, jIdxs1, 0, table1.data, E1Idxs[0], e2c.parent.key, 1);
											// cmpVals[m] is the left row and cmpIdxs[m] is the
											// entity-2 row of match m.
											int count12 = QueryExecutor.Join(ids12, count1, ids2, count2, cmpVals, cmpIdxs);
											for (int e12 = 0; e12 < count12; e12++)
											{
												int cmpVal = cmpVals[e12];
												// The entity-1 index is read back from jIdxs1 at the
												// left row of the match.
												int e1 = jIdxs1[cmpVal, 0];
												int e2 = cmpIdxs[e12];
												// Each of entity 2's four components is passed by
												// reference into its own table.
												f(gs,
													ids1[e1], ref table1.data[E1Idxs[0][e1]],
													ids2[e2],
													ref table2.data[E2Idxs[0][e2]],
													ref table3.data[E2Idxs[1][e2]],
													ref table4.data[E2Idxs[2][e2]],
													ref table5.data[E2Idxs[3][e2]]);
											}
										}
										catch (QueryExecutor.HandledException) { throw; }
										catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
										finally { queryExecutor.ReleaseJoinIdxBuffer(jIdxs1); queryExecutor.ReleaseJoinIdxBuffer(jIdxs12); queryExecutor.ReleaseIdxBuffer(cmpIdxs); queryExecutor.ReleaseIdxBuffer(cmpVals); queryExecutor.ReleaseIDBuffer(ids12); }
									}
								}
								catch (QueryExecutor.HandledException) { throw; }
								catch (Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
								finally
								{
									// Returned in reverse order of renting.
									queryExecutor.ReleaseIDBuffer(ids2);
									queryExecutor.ReleaseIDBuffer(ids1);

									// The count 4 matches the GetIdxBufferList call above.
									queryExecutor.ReleaseIdxBufferList(E2Idxs, 4);
									queryExecutor.ReleaseIdxBufferList(E1Idxs, 1);
								}
							}
							/// <summary>
							/// Receives the state value, entity 1's id and component, then entity
							/// 2's id and its four components.
							/// </summary>
							public delegate void Processor<GS>(GS gs,
														ulong e1id, ref E1C1 e1c1,
														ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4);
						}
					}
					public partial class E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>
						 where E2C1 : IComponent, new()
						 where E2C2 : IComponent, new()
						 where E2C3 : IComponent, new()
						 where E2C4 : IComponent, new()
						 where E2C5 : IComponent, new()
					{
						/// <summary>
						/// Back-link to the entity-2 builder, holding the key function that links
						/// entity 2 to entity 1.
						/// </summary>
						public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2> parent;
						/// <summary>
						/// Table selectors for entity 2's five components, each taking the TS2
						/// source value.
						/// </summary>
						public Func<TS2, Table<E2C1>> table1;
						public Func<TS2, Table<E2C2>> table2;
						public Func<TS2, Table<E2C3>> table3;
						public Func<TS2, Table<E2C4>> table4;
						public Func<TS2, Table<E2C5>> table5;

						/// <summary>
						/// Stores the link and all five selectors without calling them.
						/// </summary>
						public E2Components5ccccc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2> parent, Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3, Func<TS2, Table<E2C4>> table4, Func<TS2, Table<E2C5>> table5)
						{
							this.parent = parent;
							this.table1 = table1;
							this.table2 = table2;
							this.table3 = table3;
							this.table4 = table4;
							this.table5 = table5;
						}
						/// <summary>
						/// Each call returns a new Prepared built from this builder and the given
						/// executor.
						/// </summary>
						public Prepared Prepare(QueryExecutor queryExecutor)
						{
							return new Prepared(queryExecutor, this);
						}
					}
				}
			}
		}
	}
}
