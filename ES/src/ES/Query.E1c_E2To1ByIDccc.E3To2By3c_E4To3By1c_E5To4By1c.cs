/*
 * Runs a chained join over entity tables and hands each matching combination to a caller-supplied
 * processor. For every level, the selected component tables are enumerated, and the ids and row
 * indices gathered from them go into pooled buffers. The levels are then joined one after another.
 * Each join matches either the previous level's entity ids or a key taken from one of its
 * components. Builder classes keep the parent chain and the table selector functions, and Prepare
 * creates a Prepared object that allocates its enumerators once and reuses them on each Exec.
 * Buffers come from the QueryExecutor and go back in finally blocks, and failures are reported to
 * it once, then rethrown wrapped.
 */
using System;
using System.Collections.Generic;

namespace ES
{
	public partial class Query
	{
			public partial class Entity1JoinTo0By0<TS1> where TS1: new()
			{
				public partial class E1Components1c<E1C1> where E1C1: IComponent, new() 
				{
					public partial class Entity2JoinTo1ByID<TS2> where TS2: new()
					{
						public partial class E2Components3ccc<E2C1, E2C2, E2C3> where E2C1: IComponent, new() where E2C2: IComponent, new() where E2C3: IComponent, new() 
						{
							public partial class Entity3JoinTo2By3<TS3> where TS3: new()
							{
								public partial class E3Components1c<E3C1> where E3C1: IComponent, new() 
								{
									public partial class Entity4JoinTo3By1<TS4> where TS4: new()
									{
										public partial class E4Components1c<E4C1> where E4C1: IComponent, new() 
										{
											public partial class Entity5JoinTo4By1<TS5> where TS5: new()
											{
												public partial class E5Components1c<E5C1> where E5C1: IComponent, new() 
												{
													public partial class Prepared
													{
														/// <summary>
														/// For each matched combination the processor
														/// receives every entity's id followed by refs to
														/// that entity's components, in level order. The refs
														/// point into table data, so assignments inside the
														/// callback change the stored components.
														/// </summary>
														public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1, ulong e5id, ref E5C1 e5c1);
														/// <summary>
														/// Each state object is handed only to its own
														/// level's table selectors. gs goes through untouched
														/// to every processor call.
														/// </summary>
														public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, TS5 ts5, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo4By1<TS5>.E5Components1c<E5C1>.Prepared.Processor<GS> f)
														{
															// Walks from the last component set back to the
															// first. Each component set's parent is its join
															// level, and that level keeps the previous component
															// set, so e5c to e1c end up as the five levels in
															// reverse order.
															var e5c = this.e5c;
															var e4c = e5c.parent.e4c;
															var e3c = e4c.parent.e3c;
															var e2c = e3c.parent.e2c;
															var e1c = e2c.parent.e1c;
															// Tables are fetched fresh from their selectors on
															// every Exec. Each table's id array goes into the
															// tablesNid slot matching the iterator slot set up
															// by the constructor, so GatherEntity reads ids and
															// positions from the same table.
															var e1t = e1c.table1(ts1);
															tables1id[0]=e1t.ids;
															e1c1iter.Reset(e1t);
															// One empty table at any level makes the whole join
															// empty. Exec then returns before any pooled buffer
															// is taken, so this path needs no cleanup.
															if(!e1c1iter.MoveNext()) return;
															var e2t1 = e2c.table1(ts2);
															tables2id[0]=e2t1.ids;
															e2c1iter.Reset(e2t1);
															if(!e2c1iter.MoveNext()) return;
															var e2t2 = e2c.table2(ts2);
															tables2id[1]=e2t2.ids;
															e2c2iter.Reset(e2t2);
															if(!e2c2iter.MoveNext()) return;
															var e2t3 = e2c.table3(ts2);
															tables2id[2]=e2t3.ids;
															e2c3iter.Reset(e2t3);
															if(!e2c3iter.MoveNext()) return;
															var e3t1 = e3c.table1(ts3);
															tables3id[0]=e3t1.ids;
															e3c1iter.Reset(e3t1);
															if(!e3c1iter.MoveNext()) return;
															var e4t1 = e4c.table1(ts4);
															tables4id[0]=e4t1.ids;
															e4c1iter.Reset(e4t1);
															if(!e4c1iter.MoveNext()) return;
															var e5t1 = e5c.table1(ts5);
															tables5id[0]=e5t1.ids;
															e5c1iter.Reset(e5t1);
															if(!e5c1iter.MoveNext()) return;
															// Index buffer lists are sized by the number of
															// component tables per level (1, 3, 1, 1, 1). The
															// same counts are passed back to
															// ReleaseIdxBufferList in the finally block.
															var buf1 = queryExecutor.GetIdxBufferList(1);
															var buf2 = queryExecutor.GetIdxBufferList(3);
															var buf3 = queryExecutor.GetIdxBufferList(1);
															var buf4 = queryExecutor.GetIdxBufferList(1);
															var buf5 = queryExecutor.GetIdxBufferList(1);
															// There is one id buffer per level: idbufList holds
															// level 1, and idbuf0 to idbuf3 hold levels 2 to 5.
															// Keep this offset of one in mind when reading the
															// processor call.
															var idbufList = queryExecutor.GetIDBuffer();
															var idbuf0 = queryExecutor.GetIDBuffer();
															var idbuf1 = queryExecutor.GetIDBuffer();
															var idbuf2 = queryExecutor.GetIDBuffer();
															var idbuf3 = queryExecutor.GetIDBuffer();
															try
															{
																// The returned count is the number of gathered
																// entries at that level. The buffers are then read
																// so that idbufN[n] is the n-th entity's id and
																// bufN[k][n] is its row in that level's k-th table;
																// for example, buf2[1][n] indexes e2t2.data.
																var gatherCount0 = QueryExecutor.GatherEntity(idbufList, buf1, tables1id, e1iter);
																var gatherCount1 = QueryExecutor.GatherEntity(idbuf0, buf2, tables2id, e2iter);
																var gatherCount2 = QueryExecutor.GatherEntity(idbuf1, buf3, tables3id, e3iter);
																var gatherCount3 = QueryExecutor.GatherEntity(idbuf2, buf4, tables4id, e4iter);
																var gatherCount4 = QueryExecutor.GatherEntity(idbuf3, buf5, tables5id, e5iter);
																var total = gatherCount0 + gatherCount1 + gatherCount2 + gatherCount3 + gatherCount4;
																// The sum is positive as soon as any level gathered
																// something, and only then are the join buffers
																// taken.
																if (total > 0)
																{
																	var ji0buf = queryExecutor.GetIDBuffer();
																	var ji1buf = queryExecutor.GetIdxBuffer();
																	var ji2buf = queryExecutor.GetIdxBuffer();
																	var jifull0 = queryExecutor.GetJoinIdxBuffer();
																	var jifull1 = queryExecutor.GetJoinIdxBuffer();
																	try
																	{
																		// Seeds the combination table: row i of jifull0
																		// starts with column 0 set to i, the gathered
																		// position of the i-th level 1 entity. Each later
																		// join step widens the rows by one column.
																		for(int i=0 ;i < gatherCount0;++i) jifull0[i,0]=i;
																		// Builds the left-side join keys in ji0buf from
																		// level 1 entity ids, so level 2 is matched by id.
																		// The two trailing numbers (0 and 1 here) grow by
																		// one at each later level.
																		queryExecutor.FillIDReferences(ji0buf, gatherCount0, jifull0, jifull1, 0, e1t.ids, buf1[0], 1);
																		// Matches the gatherCount0 left keys against the
																		// gatherCount1 level 2 ids. Each result pair is
																		// stored as its left position in ji1buf and its
																		// right position in ji2buf, and the return value is
																		// the number of pairs.
																		var joinedCount0 = QueryExecutor.Join(ji0buf, gatherCount0, idbuf0, gatherCount1, ji1buf, ji2buf);
																		// Turns each joined pair into a row of jifull0: the
																		// earlier columns come from jifull1 at left position
																		// si, and the new column is the right position. For
																		// example, pairs (2,5) and (0,1) give the rows
																		// [jifull1[2,0], 5] and [jifull1[0,0], 1].
																		for(int i=0;i<joinedCount0;++i)
																		{
																			var si = ji1buf[i];
																			jifull0[i,0]=jifull1[si, 0];
																			jifull0[i,1]=ji2buf[i];
																		}
																		// Level 3 is matched on a key that e3c.parent.key
																		// derives from the rows' E2C3 component, found
																		// through buf2[2] and column 1. This is the one
																		// level 2 table that feeds the key.
																		queryExecutor.FillReferences<E2C3>(ji0buf, joinedCount0, jifull0, jifull1, 1, e2t3.data, buf2[2], e3c.parent.key, 2);
																		// The joinedCount0 rows now form the left side. If a
																		// join yields no pairs, the following copy loop does
																		// not run.
																		var joinedCount1 = QueryExecutor.Join(ji0buf, joinedCount0, idbuf1, gatherCount2, ji1buf, ji2buf);
																		for(int i=0;i<joinedCount1;++i)
																		{
																			var si = ji1buf[i];
																			jifull0[i,0]=jifull1[si, 0];
																			jifull0[i,1]=jifull1[si, 1];
																			jifull0[i,2]=ji2buf[i];
																		}
																		// Level 4 is matched on a key from level 3's E3C1
																		// component at column 2, using the level 4 key
																		// function.
																		queryExecutor.FillReferences<E3C1>(ji0buf, joinedCount1, jifull0, jifull1, 2, e3t1.data, buf3[0], e4c.parent.key, 3);
																		var joinedCount2 = QueryExecutor.Join(ji0buf, joinedCount1, idbuf2, gatherCount3, ji1buf, ji2buf);
																		for(int i=0;i<joinedCount2;++i)
																		{
																			var si = ji1buf[i];
																			jifull0[i,0]=jifull1[si, 0];
																			jifull0[i,1]=jifull1[si, 1];
																			jifull0[i,2]=jifull1[si, 2];
																			jifull0[i,3]=ji2buf[i];
																		}
																		// Level 5 is matched on a key from level 4's E4C1
																		// component at column 3.
																		queryExecutor.FillReferences<E4C1>(ji0buf, joinedCount2, jifull0, jifull1, 3, e4t1.data, buf4[0], e5c.parent.key, 4);
																		var joinedCount3 = QueryExecutor.Join(ji0buf, joinedCount2, idbuf3, gatherCount4, ji1buf, ji2buf);
																		// The last join does not rebuild jifull0. Each
																		// pair's columns are read straight into sv0 to sv4,
																		// which index every level's id buffer and row-index
																		// lists.
																		for(int i=0;i<joinedCount3;++i)
																		{
																			var si = ji1buf[i];
																			int sv0 = jifull1[si, 0];
																			int sv1 = jifull1[si, 1];
																			int sv2 = jifull1[si, 2];
																			int sv3 = jifull1[si, 3];
																			var sv4 = ji2buf[i];
																			// Each component is passed as a ref into its table's
																			// data at the gathered row index. For example, level
																			// 2's third component is e2t3.data[buf2[2][sv1]].
																			f(gs,idbufList[sv0], ref e1t.data[buf1[0][sv0]], idbuf0[sv1], ref e2t1.data[buf2[0][sv1]], ref e2t2.data[buf2[1][sv1]], ref e2t3.data[buf2[2][sv1]], idbuf1[sv2], ref e3t1.data[buf3[0][sv2]], idbuf2[sv3], ref e4t1.data[buf4[0][sv3]], idbuf3[sv4], ref e5t1.data[buf5[0][sv4]]);
																		}
																	}
																	catch(QueryExecutor.HandledException)
																	{
																		// A failure that was already reported passes on
																		// unchanged, so HandleException runs only once per
																		// failure.
																		throw;
																	}
																	catch(System.Exception e)
																	{
																		// Any other exception is reported to the executor
																		// and wrapped. The outer catch then sees a
																		// HandledException and rethrows it without reporting
																		// it again.
																		queryExecutor.HandleException(e);
																		throw new QueryExecutor.HandledException(e);
																	}
																	finally
																	{
																		// Join buffers go back in reverse order of
																		// acquisition, whether the loops finished or threw.
																		queryExecutor.ReleaseJoinIdxBuffer(jifull1);
																		queryExecutor.ReleaseJoinIdxBuffer(jifull0);
																		queryExecutor.ReleaseIdxBuffer(ji2buf);
																		queryExecutor.ReleaseIdxBuffer(ji1buf);
																		queryExecutor.ReleaseIDBuffer(ji0buf);
																	}
																}
															}
															catch(QueryExecutor.HandledException)
															{
																// Covers failures in GatherEntity and the
																// join-buffer requests; failures from the inner
																// block arrive here already wrapped.
																throw;
															}
															catch(System.Exception e)
															{
																queryExecutor.HandleException(e);
																throw new QueryExecutor.HandledException(e);
															}
															finally
															{
																// Level buffers are released in reverse order, and
																// the index lists are released with the same counts
																// they were requested with.
																queryExecutor.ReleaseIDBuffer(idbuf3);
																queryExecutor.ReleaseIDBuffer(idbuf2);
																queryExecutor.ReleaseIDBuffer(idbuf1);
																queryExecutor.ReleaseIDBuffer(idbuf0);
																queryExecutor.ReleaseIDBuffer(idbufList);
																queryExecutor.ReleaseIdxBufferList(buf5,1);
																queryExecutor.ReleaseIdxBufferList(buf4,1);
																queryExecutor.ReleaseIdxBufferList(buf3,1);
																queryExecutor.ReleaseIdxBufferList(buf2,3);
																queryExecutor.ReleaseIdxBufferList(buf1,1);
															}
														}
													}
												}
											}
										}
									}
								}
								/// <summary>
								/// Component set for a level 3 joined by key, holding two component
								/// tables. Each level 3 entity is reached through row indices into
								/// both tables.
								/// </summary>
								public class E3Components2cc<E3C1, E3C2> where E3C1: IComponent, new() where E3C2: IComponent, new() 
								{
									/// <summary>
									/// Links back to the level 3 join. Its e2c field leads to level
									/// 2 and from there to level 1, and Prepared follows this
									/// chain.
									/// </summary>
									public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3> parent;
									/// <summary>
									/// These selectors map the level 3 state object to its tables
									/// and are called on every Exec, not once.
									/// </summary>
									public System.Func<TS3, Table<E3C1>> table1;
									public System.Func<TS3, Table<E3C2>> table2;
									public E3Components2cc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3> parent, System.Func<TS3, Table<E3C1>> table1, System.Func<TS3, Table<E3C2>> table2)
									{
										this.parent=parent;
										this.table1=table1;
										this.table2=table2;
									}
									/// <summary>
									/// Each call creates a separate Prepared with its own
									/// enumerators and arrays. The executor given here supplies and
									/// takes back all pooled buffers during Exec.
									/// </summary>
									public Prepared Prepare(QueryExecutor queryExecutor) 
									{
										return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components2cc<E3C1, E3C2>.Prepared(queryExecutor, this);
									}
									public class Prepared
									{
										public QueryExecutor queryExecutor;
										public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components2cc<E3C1, E3C2> e3c;
										/// <summary>
										/// The eNiter arrays hold the enumerators as
										/// IEnumerator&lt;int&gt; for GatherEntity, and the
										/// tablesNid arrays hold the matching tables' id arrays,
										/// slot for slot.
										/// </summary>
										System.Collections.Generic.IEnumerator<int>[] e1iter;
										ulong[][] tables1id;
										/// <summary>
										/// Typed enumerators are kept beside the array entries so
										/// Exec can call Reset with a table and MoveNext without
										/// casting.
										/// </summary>
										IndexEnumerator<E1C1> e1c1iter;
										System.Collections.Generic.IEnumerator<int>[] e2iter;
										ulong[][] tables2id;
										IndexEnumerator<E2C1> e2c1iter;
										IndexEnumerator<E2C2> e2c2iter;
										IndexEnumerator<E2C3> e2c3iter;
										System.Collections.Generic.IEnumerator<int>[] e3iter;
										ulong[][] tables3id;
										IndexEnumerator<E3C1> e3c1iter;
										IndexEnumerator<E3C2> e3c2iter;
										/// <summary>
										/// The level 3 id is followed by refs to both of its
										/// components.
										/// </summary>
										public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);
										/// <summary>
										/// Allocates the per-level arrays once, sized by each
										/// level's component count (1, 3 and 2). Exec reuses and
										/// overwrites them on every call.
										/// </summary>
										public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components2cc<E3C1, E3C2> e3c)
										{
											this.queryExecutor=queryExecutor;
											this.e3c=e3c;
											var e2c = e3c.parent.e2c;
											var e1c = e2c.parent.e1c;
											e1iter=new System.Collections.Generic.IEnumerator<int>[1];
											tables1id=new ulong[1][];
											e1c1iter=new IndexEnumerator<E1C1>();
											// The same enumerator object is stored both in the
											// typed field and in the array, so resetting it
											// through the field readies the array entry for
											// GatherEntity.
											e1iter[0]=e1c1iter;
											e2iter=new System.Collections.Generic.IEnumerator<int>[3];
											tables2id=new ulong[3][];
											e2c1iter=new IndexEnumerator<E2C1>();
											e2iter[0]=e2c1iter;
											e2c2iter=new IndexEnumerator<E2C2>();
											e2iter[1]=e2c2iter;
											e2c3iter=new IndexEnumerator<E2C3>();
											e2iter[2]=e2c3iter;
											e3iter=new System.Collections.Generic.IEnumerator<int>[2];
											tables3id=new ulong[2][];
											e3c1iter=new IndexEnumerator<E3C1>();
											e3iter[0]=e3c1iter;
											e3c2iter=new IndexEnumerator<E3C2>();
											e3iter[1]=e3c2iter;
										}
										/// <summary>
										/// Same flow as the five-level Exec, but over three levels
										/// with two joins.
										/// </summary>
										public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components2cc<E3C1, E3C2>.Prepared.Processor<GS> f)
										{
											var e2c = e3c.parent.e2c;
											var e1c = e2c.parent.e1c;
											var e1t = e1c.table1(ts1);
											tables1id[0]=e1t.ids;
											e1c1iter.Reset(e1t);
											if(!e1c1iter.MoveNext()) return;
											var e2t1 = e2c.table1(ts2);
											tables2id[0]=e2t1.ids;
											e2c1iter.Reset(e2t1);
											if(!e2c1iter.MoveNext()) return;
											var e2t2 = e2c.table2(ts2);
											tables2id[1]=e2t2.ids;
											e2c2iter.Reset(e2t2);
											if(!e2c2iter.MoveNext()) return;
											var e2t3 = e2c.table3(ts2);
											tables2id[2]=e2t3.ids;
											e2c3iter.Reset(e2t3);
											if(!e2c3iter.MoveNext()) return;
											var e3t1 = e3c.table1(ts3);
											tables3id[0]=e3t1.ids;
											e3c1iter.Reset(e3t1);
											if(!e3c1iter.MoveNext()) return;
											// The second level 3 table must also yield a first
											// element, or the method returns before taking any
											// buffers.
											var e3t2 = e3c.table2(ts3);
											tables3id[1]=e3t2.ids;
											e3c2iter.Reset(e3t2);
											if(!e3c2iter.MoveNext()) return;
											var buf1 = queryExecutor.GetIdxBufferList(1);
											var buf2 = queryExecutor.GetIdxBufferList(3);
											// Holds two index lists, one per level 3 table, and is
											// released with a count of 2.
											var buf3 = queryExecutor.GetIdxBufferList(2);
											var idbufList = queryExecutor.GetIDBuffer();
											var idbuf0 = queryExecutor.GetIDBuffer();
											var idbuf1 = queryExecutor.GetIDBuffer();
											try
											{
												var gatherCount0 = QueryExecutor.GatherEntity(idbufList, buf1, tables1id, e1iter);
												var gatherCount1 = QueryExecutor.GatherEntity(idbuf0, buf2, tables2id, e2iter);
												var gatherCount2 = QueryExecutor.GatherEntity(idbuf1, buf3, tables3id, e3iter);
												var total = gatherCount0 + gatherCount1 + gatherCount2;
												if (total > 0)
												{
													var ji0buf = queryExecutor.GetIDBuffer();
													var ji1buf = queryExecutor.GetIdxBuffer();
													var ji2buf = queryExecutor.GetIdxBuffer();
													var jifull0 = queryExecutor.GetJoinIdxBuffer();
													var jifull1 = queryExecutor.GetJoinIdxBuffer();
													try
													{
														for(int i=0 ;i < gatherCount0;++i) jifull0[i,0]=i;
														queryExecutor.FillIDReferences(ji0buf, gatherCount0, jifull0, jifull1, 0, e1t.ids, buf1[0], 1);
														var joinedCount0 = QueryExecutor.Join(ji0buf, gatherCount0, idbuf0, gatherCount1, ji1buf, ji2buf);
														for(int i=0;i<joinedCount0;++i)
														{
															var si = ji1buf[i];
															jifull0[i,0]=jifull1[si, 0];
															jifull0[i,1]=ji2buf[i];
														}
														// As in the five-level variant, level 3 is keyed
														// from level 2's E2C3 component through
														// e3c.parent.key.
														queryExecutor.FillReferences<E2C3>(ji0buf, joinedCount0, jifull0, jifull1, 1, e2t3.data, buf2[2], e3c.parent.key, 2);
														var joinedCount1 = QueryExecutor.Join(ji0buf, joinedCount0, idbuf1, gatherCount2, ji1buf, ji2buf);
														// This is the final join, so its pairs feed the
														// processor directly instead of becoming new jifull0
														// rows.
														for(int i=0;i<joinedCount1;++i)
														{
															var si = ji1buf[i];
															int sv0 = jifull1[si, 0];
															int sv1 = jifull1[si, 1];
															var sv2 = ji2buf[i];
															// The E3C1 and E3C2 refs both use gathered position
															// sv2, through buf3[0] and buf3[1], so they belong
															// to the same level 3 entity.
															f(gs,idbufList[sv0], ref e1t.data[buf1[0][sv0]], idbuf0[sv1], ref e2t1.data[buf2[0][sv1]], ref e2t2.data[buf2[1][sv1]], ref e2t3.data[buf2[2][sv1]], idbuf1[sv2], ref e3t1.data[buf3[0][sv2]], ref e3t2.data[buf3[1][sv2]]);
														}
													}
													catch(QueryExecutor.HandledException)
													{
														throw;
													}
													catch(System.Exception e)
													{
														// Reported once here; the outer catch rethrows the
														// wrapper unchanged.
														queryExecutor.HandleException(e);
														throw new QueryExecutor.HandledException(e);
													}
													finally
													{
														queryExecutor.ReleaseJoinIdxBuffer(jifull1);
														queryExecutor.ReleaseJoinIdxBuffer(jifull0);
														queryExecutor.ReleaseIdxBuffer(ji2buf);
														queryExecutor.ReleaseIdxBuffer(ji1buf);
														queryExecutor.ReleaseIDBuffer(ji0buf);
													}
												}
											}
											catch(QueryExecutor.HandledException)
											{
												throw;
											}
											catch(System.Exception e)
											{
												queryExecutor.HandleException(e);
												throw new QueryExecutor.HandledException(e);
											}
											finally
											{
												// Releases in reverse order, with list counts 2, 3
												// and 1 matching the requests above.
												queryExecutor.ReleaseIDBuffer(idbuf1);
												queryExecutor.ReleaseIDBuffer(idbuf0);
												queryExecutor.ReleaseIDBuffer(idbufList);
												queryExecutor.ReleaseIdxBufferList(buf3,2);
												queryExecutor.ReleaseIdxBufferList(buf2,3);
												queryExecutor.ReleaseIdxBufferList(buf1,1);
											}
										}
									}
								}
							}
							/// <summary>
							/// A level 3 join that matches level 2 entity ids rather than a
							/// component key. It only keeps the link to the level 2 component set.
							/// </summary>
							public class Entity3JoinTo2ByID<TS3> where TS3: new()
							{
								public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> e2c;
								public Entity3JoinTo2ByID(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> e2c)
								{
									this.e2c=e2c;
								}
								/// <summary>
								/// Fixes level 3's single component table and returns the builder
								/// whose Prepare creates the runnable query.
								/// </summary>
								public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1> Components<E3C1>(System.Func<TS3, Table<E3C1>> table1) where E3C1: IComponent, new()
								{
									return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1>(this, table1);
								}
								public class E3Components1c<E3C1> where E3C1: IComponent, new() 
								{
									/// <summary>
									/// Gives Prepared the path up to level 2 and then level 1.
									/// </summary>
									public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2ByID<TS3> parent;
									public System.Func<TS3, Table<E3C1>> table1;
									public E3Components1c(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2ByID<TS3> parent, System.Func<TS3, Table<E3C1>> table1)
									{
										this.parent=parent;
										this.table1=table1;
									}
									public Prepared Prepare(QueryExecutor queryExecutor) 
									{
										return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1>.Prepared(queryExecutor, this);
									}
									public class Prepared
									{
										public QueryExecutor queryExecutor;
										/// <summary>
										/// Both constructor and Exec start from this reference to
										/// reach every level's table selectors.
										/// </summary>
										public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1> e3c;
										System.Collections.Generic.IEnumerator<int>[] e1iter;
										ulong[][] tables1id;
										IndexEnumerator<E1C1> e1c1iter;
										System.Collections.Generic.IEnumerator<int>[] e2iter;
										ulong[][] tables2id;
										IndexEnumerator<E2C1> e2c1iter;
										IndexEnumerator<E2C2> e2c2iter;
										IndexEnumerator<E2C3> e2c3iter;
										System.Collections.Generic.IEnumerator<int>[] e3iter;
										ulong[][] tables3id;
										IndexEnumerator<E3C1> e3c1iter;
										/// <summary>
										/// Only one level 3 component is passed, after the level 3
										/// id.
										/// </summary>
										public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ulong e3id, ref E3C1 e3c1);
										public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1> e3c)
										{
											this.queryExecutor=queryExecutor;
											this.e3c=e3c;
											var e2c = e3c.parent.e2c;
											var e1c = e2c.parent.e1c;
											e1iter=new System.Collections.Generic.IEnumerator<int>[1];
											tables1id=new ulong[1][];
											e1c1iter=new IndexEnumerator<E1C1>();
											e1iter[0]=e1c1iter;
											e2iter=new System.Collections.Generic.IEnumerator<int>[3];
											tables2id=new ulong[3][];
											e2c1iter=new IndexEnumerator<E2C1>();
											e2iter[0]=e2c1iter;
											e2c2iter=new IndexEnumerator<E2C2>();
											e2iter[1]=e2c2iter;
											e2c3iter=new IndexEnumerator<E2C3>();
											e2iter[2]=e2c3iter;
											// Level 3 has one table here, so its arrays have a
											// single slot.
											e3iter=new System.Collections.Generic.IEnumerator<int>[1];
											tables3id=new ulong[1][];
											e3c1iter=new IndexEnumerator<E3C1>();
											e3iter[0]=e3c1iter;
										}
										public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2ByID<TS3>.E3Components1c<E3C1>.Prepared.Processor<GS> f)
										{
											// No key function is fetched along this chain because
											// level 3 is matched by id.
											var e2c = e3c.parent.e2c;
											var e1c = e2c.parent.e1c;
											var e1t = e1c.table1(ts1);
											tables1id[0]=e1t.ids;
											e1c1iter.Reset(e1t);
											if(!e1c1iter.MoveNext()) return;
											var e2t1 = e2c.table1(ts2);
											tables2id[0]=e2t1.ids;
											e2c1iter.Reset(e2t1);
											if(!e2c1iter.MoveNext()) return;
											var e2t2 = e2c.table2(ts2);
											tables2id[1]=e2t2.ids;
											e2c2iter.Reset(e2t2);
											if(!e2c2iter.MoveNext()) return;
											var e2t3 = e2c.table3(ts2);
											tables2id[2]=e2t3.ids;
											e2c3iter.Reset(e2t3);
											if(!e2c3iter.MoveNext()) return;
											var e3t1 = e3c.table1(ts3);
											tables3id[0]=e3t1.ids;
											e3c1iter.Reset(e3t1);
											if(!e3c1iter.MoveNext()) return;
											var buf1 = queryExecutor.GetIdxBufferList(1);
											var buf2 = queryExecutor.GetIdxBufferList(3);
											var buf3 = queryExecutor.GetIdxBufferList(1);
											var idbufList = queryExecutor.GetIDBuffer();
											var idbuf0 = queryExecutor.GetIDBuffer();
											var idbuf1 = queryExecutor.GetIDBuffer();
											try
											{
												var gatherCount0 = QueryExecutor.GatherEntity(idbufList, buf1, tables1id, e1iter);
												var gatherCount1 = QueryExecutor.GatherEntity(idbuf0, buf2, tables2id, e2iter);
												var gatherCount2 = QueryExecutor.GatherEntity(idbuf1, buf3, tables3id, e3iter);
												var total = gatherCount0 + gatherCount1 + gatherCount2;
												if (total > 0)
												{
													var ji0buf = queryExecutor.GetIDBuffer();
													var ji1buf = queryExecutor.GetIdxBuffer();
													var ji2buf = queryExecutor.GetIdxBuffer();
													var jifull0 = queryExecutor.GetJoinIdxBuffer();
													var jifull1 = queryExecutor.GetJoinIdxBuffer();
													try
													{
														for(int i=0 ;i < gatherCount0;++i) jifull0[i,0]=i;
														queryExecutor.FillIDReferences(ji0buf, gatherCount0, jifull0, jifull1, 0, e1t.ids, buf1[0], 1);
														var joinedCount0 = QueryExecutor.Join(ji0buf, gatherCount0, idbuf0, gatherCount1, ji1buf, ji2buf);
														for(int i=0;i<joinedCount0;++i)
														{
															var si = ji1buf[i];
															jifull0[i,0]=jifull1[si, 0];
															jifull0[i,1]=ji2buf[i];
														}
														// The second join builds its keys from level 2
														// entity ids through e2t1.ids and buf2[0], not from
														// a component. Level 3 rows are therefore matched
														// against level 2 ids.
														queryExecutor.FillIDReferences(ji0buf, joinedCount0, jifull0, jifull1, 1, e2t1.ids, buf2[0], 2);
														var joinedCount1 = QueryExecutor.Join(ji0buf, joinedCount0, idbuf1, gatherCount2, ji1buf, ji2buf);
														for(int i=0;i<joinedCount1;++i)
														{
															var si = ji1buf[i];
															int sv0 = jifull1[si, 0];
															int sv1 = jifull1[si, 1];
															var sv2 = ji2buf[i];
															// The ids and refs are assembled exactly as in the
															// other variants, with sv0, sv1 and sv2 indexing
															// levels 1, 2 and 3.
															f(gs,idbufList[sv0], ref e1t.data[buf1[0][sv0]], idbuf0[sv1], ref e2t1.data[buf2[0][sv1]], ref e2t2.data[buf2[1][sv1]], ref e2t3.data[buf2[2][sv1]], idbuf1[sv2], ref e3t1.data[buf3[0][sv2]]);
														}
													}
													catch(QueryExecutor.HandledException)
													{
														throw;
													}
													catch(System.Exception e)
													{
														// Reported once, then wrapped so the outer catch
														// only rethrows.
														queryExecutor.HandleException(e);
														throw new QueryExecutor.HandledException(e);
													}
													finally
													{
														queryExecutor.ReleaseJoinIdxBuffer(jifull1);
														queryExecutor.ReleaseJoinIdxBuffer(jifull0);
														queryExecutor.ReleaseIdxBuffer(ji2buf);
														queryExecutor.ReleaseIdxBuffer(ji1buf);
														queryExecutor.ReleaseIDBuffer(ji0buf);
													}
												}
											}
											catch(QueryExecutor.HandledException)
											{
												throw;
											}
											catch(System.Exception e)
											{
												queryExecutor.HandleException(e);
												throw new QueryExecutor.HandledException(e);
											}
											finally
											{
												// Returns the three level id buffers, then the index
												// lists with counts 1, 3 and 1 as requested.
												queryExecutor.ReleaseIDBuffer(idbuf1);
												queryExecutor.ReleaseIDBuffer(idbuf0);
												queryExecutor.ReleaseIDBuffer(idbufList);
												queryExecutor.ReleaseIdxBufferList(buf3,1);
												queryExecutor.ReleaseIdxBufferList(buf2,3);
												queryExecutor.ReleaseIdxBufferList(buf1,1);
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
