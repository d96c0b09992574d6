/*
 * Runs multi-entity joins over component tables for a chained query builder. Each nested class
 * level adds an entity or that entity's component set, and holds Func accessors that pick a Table
 * from a per-entity state object. Prepare turns a finished chain into a Prepared object.
 * Prepared.Exec pulls each table and stops early when any table's enumerator yields nothing.
 * Otherwise it gathers per-entity id and index lists into buffers rented from the QueryExecutor,
 * joins entity by entity on an earlier entity's id or on a key over an earlier component, and
 * passes each combination to a Processor callback by ref.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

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
			public partial class E2Components2cc<E2C1, E2C2> where E2C1: IComponent, new() where E2C2: IComponent, new()
			{
				public partial class Entity3JoinTo2By2<TS3> where TS3: new()
				{
					public partial class E3Components1c<E3C1> where E3C1: IComponent, new()
					{
						public partial class Entity4JoinTo3By1<TS4> where TS4: new()
						{
							public partial class E4Components1c<E4C1> where E4C1: IComponent, new()
							{
								public partial class Entity5JoinTo1ByID<TS5> where TS5: new()
								{
									public partial class E5Components1c<E5C1> where E5C1: IComponent, new()
									{
										public partial class Prepared
										{
											/// <summary>
											/// Five-entity Exec. ts1 to ts5 are state objects from
											/// which each level's Func picks its table, and gs is
											/// passed through to f unchanged. Entities 2 and 5 join
											/// to entity 1's id. Entity 3 joins on a key from
											/// entity 2's second component, and entity 4 on a key
											/// from entity 3's component.
											/// </summary>
											public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, TS5 ts5, Processor<GS> f)
											{
												// Walk the parent links up from the fifth level to
												// reach the component levels for entities 1 to 4,
												// whose table accessors and key functions the steps
												// below need.
												var e4c = e5c.parent.e4c;
												var e3c = e4c.parent.e3c;
												var e2c = e3c.parent.e2c;
												var e1c = e2c.parent.e1c;
												
												// For each table, its ids array goes into the slot
												// GatherEntity reads and its enumerator is reset. A
												// table whose enumerator yields nothing ends the
												// call before any buffer is rented, so that path has
												// nothing to release.
												Table<E1C1> e1c1table = e1c.table1(ts1);
												tables1id[0] = e1c1table.ids;
												e1c1iter.Reset(e1c1table);
												if (!e1c1iter.MoveNext()) { return; }
												Table<E2C1> e2c1table = e2c.table1(ts2);
												tables2id[0] = e2c1table.ids;
												e2c1iter.Reset(e2c1table);
												if (!e2c1iter.MoveNext()) { return; }
												// Entity 2 has two component tables, and both ids
												// arrays go into tables2id so that gathering covers
												// both.
												Table<E2C2> e2c2table = e2c.table2(ts2);
												tables2id[1] = e2c2table.ids;
												e2c2iter.Reset(e2c2table);
												if (!e2c2iter.MoveNext()) { return; }
												Table<E3C1> e3c1table = e3c.table1(ts3);
												tables3id[0] = e3c1table.ids;
												e3c1iter.Reset(e3c1table);
												if (!e3c1iter.MoveNext()) { return; }
												Table<E4C1> e4c1table = e4c.table1(ts4);
												tables4id[0] = e4c1table.ids;
												e4c1iter.Reset(e4c1table);
												if (!e4c1iter.MoveNext()) { return; }
												Table<E5C1> e5c1table = e5c.table1(ts5);
												tables5id[0] = e5c1table.ids;
												e5c1iter.Reset(e5c1table);
												if (!e5c1iter.MoveNext()) { return; }
												// The list sizes 1, 2, 1, 1, 1 equal each entity's
												// component count, one index list per component
												// table. The same counts must be passed to
												// ReleaseIdxBufferList in the finally block.
												var i1c = queryExecutor.GetIdxBufferList(1);
												var i2c = queryExecutor.GetIdxBufferList(2);
												var i3c = queryExecutor.GetIdxBufferList(1);
												var i4c = queryExecutor.GetIdxBufferList(1);
												var i5c = queryExecutor.GetIdxBufferList(1);
												var ids1 = queryExecutor.GetIDBuffer();
												var ids2 = queryExecutor.GetIDBuffer();
												var ids3 = queryExecutor.GetIDBuffer();
												var ids4 = queryExecutor.GetIDBuffer();
												var ids5 = queryExecutor.GetIDBuffer();
												// Exceptions raised here go to
												// queryExecutor.HandleException once and are
												// rethrown wrapped in HandledException. An exception
												// that is already wrapped is rethrown as is, so the
												// nested blocks never handle it twice.
												try
												{
													// GatherEntity fills idsK with entity ids and fills
													// iKc with, per component table, the position of
													// each gathered row in that table's data. It returns
													// the row count.
													int n1 = QueryExecutor.GatherEntity(ids1, i1c, tables1id, e1iter);
													int n2 = QueryExecutor.GatherEntity(ids2, i2c, tables2id, e2iter);
													int n3 = QueryExecutor.GatherEntity(ids3, i3c, tables3id, e3iter);
													int n4 = QueryExecutor.GatherEntity(ids4, i4c, tables4id, e4iter);
													int n5 = QueryExecutor.GatherEntity(ids5, i5c, tables5id, e5iter);
													// The join buffers are rented only when the summed
													// gathered row count is above zero.
													if (n1 + n2 + n3 + n4 + n5 > 0)
													{
														// joinIDX holds one join key per current row, and
														// plist and dstlist receive the matched pairs from
														// Join. idxdst and idxsrc are two-dimensional, with
														// one column per joined entity holding that entity's
														// gathered row index.
														var joinIDX = queryExecutor.GetIDBuffer();
														var plist = queryExecutor.GetIdxBuffer();
														var dstlist = queryExecutor.GetIdxBuffer();
														var idxdst = queryExecutor.GetJoinIdxBuffer();
														var idxsrc = queryExecutor.GetJoinIdxBuffer();
														try
														{
															// Start with one row per gathered entity-1 row: row
															// i refers to entity-1 row i in column 0.
															for (int i = 0; i < n1; i++)
                												idxdst[i, 0] = i;
															// Build join keys from entity 1's ids, read through
															// column 0 and i1c[0], for the n1 current rows. The
															// final argument is the number of idxdst columns
															// filled so far. The loop after the join reads those
															// rows back from idxsrc.
															queryExecutor.FillIDReferences(joinIDX, n1, idxdst, idxsrc,  0, e1c1table.ids, i1c[0], 1);
															// Join matches the keys against entity 2's gathered
															// ids and returns the match count. For match i,
															// plist[i] is a row of the current list and
															// dstlist[i] is a row of ids2. For example, plist
															// [0, 2] with dstlist [5, 1] gives new row 0 =
															// entity-1 row 0 with entity-2 row 5, and new row 1
															// = entity-1 row 2 with entity-2 row 1.
															int n12 = QueryExecutor.Join(joinIDX, n1, ids2, n2, plist, dstlist);
															// Rebuild idxdst by copying the earlier columns from
															// idxsrc, not idxdst. idxdst is overwritten row by
															// row here while plist can point at any earlier row.
															// The new entity's row then goes in the next column.
															for (int i = 0; i < n12; i++)
															{
																int src = plist[i];
																idxdst[i, 0] = idxsrc[src, 0];
																idxdst[i, 1] = dstlist[i];
															}
															// Entity 3 joins on a key computed by its key
															// function over entity 2's second component, found
															// through column 1 and i2c[1]. Two columns are
															// filled at this point.
															queryExecutor.FillReferences<E2C2>(joinIDX, n12, idxdst, idxsrc, 1, e2c2table.data, i2c[1], e3c.parent.key, 2);
															int n123 = QueryExecutor.Join(joinIDX, n12, ids3, n3, plist, dstlist);
															for (int i = 0; i < n123; i++)
															{
																int src = plist[i];
																idxdst[i, 0] = idxsrc[src, 0];
																idxdst[i, 1] = idxsrc[src, 1];
																idxdst[i, 2] = dstlist[i];
															}
															// Entity 4 joins on a key from entity 3's single
															// component, reached through column 2 and i3c[0].
															// Three columns are filled.
															queryExecutor.FillReferences<E3C1>(joinIDX, n123, idxdst, idxsrc, 2, e3c1table.data, i3c[0], e4c.parent.key, 3);
															int n1234 = QueryExecutor.Join(joinIDX, n123, ids4, n4, plist, dstlist);
															for (int i = 0; i < n1234; i++)
															{
																int src = plist[i];
																idxdst[i, 0] = idxsrc[src, 0];
																idxdst[i, 1] = idxsrc[src, 1];
																idxdst[i, 2] = idxsrc[src, 2];
																idxdst[i, 3] = dstlist[i];
															}
															// Entity 5 joins to entity 1 again by id, so its key
															// comes from column 0 and e1c1table.ids, while four
															// columns are now filled.
															queryExecutor.FillIDReferences(joinIDX, n1234, idxdst, idxsrc, 0, e1c1table.ids, i1c[0], 4);
															int n12345 = QueryExecutor.Join(joinIDX, n1234, ids5, n5, plist, dstlist);
															// Last join: no later step needs idxdst, so each
															// match maps straight to its five gathered rows. f
															// then receives ids and refs into the table data,
															// and writes through the refs change the stored
															// components in place.
															for (int i = 0; i < n12345; i++)
															{
																int src = plist[i];
																int r1 = idxsrc[src, 0];
																int r2 = idxsrc[src, 1];
																int r3 = idxsrc[src, 2];
																int r4 = idxsrc[src, 3];
																int r5 = dstlist[i];
																f(gs, ids1[r1], ref e1c1table.data[i1c[0][r1]], ids2[r2], ref e2c1table.data[i2c[0][r2]], ref e2c2table.data[i2c[1][r2]], ids3[r3], ref e3c1table.data[i3c[0][r3]], ids4[r4], ref e4c1table.data[i4c[0][r4]], ids5[r5], ref e5c1table.data[i5c[0][r5]]);
															}
														}
														catch(QueryExecutor.HandledException) { throw; }
														catch(Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
														finally
														{
															// Buffers return to the executor in reverse order of
															// renting, on every exit path, including an
															// exception thrown by f.
															queryExecutor.ReleaseJoinIdxBuffer(idxsrc);
															queryExecutor.ReleaseJoinIdxBuffer(idxdst);
															queryExecutor.ReleaseIdxBuffer(dstlist);
															queryExecutor.ReleaseIdxBuffer(plist);
															queryExecutor.ReleaseIDBuffer(joinIDX);
														}
													}
												}
												catch(QueryExecutor.HandledException) { throw; }
												catch(Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
												finally
												{
													// The gather buffers are released last. The list
													// counts passed here must mirror the ones used when
													// renting.
													queryExecutor.ReleaseIDBuffer(ids5);
													queryExecutor.ReleaseIDBuffer(ids4);
													queryExecutor.ReleaseIDBuffer(ids3);
													queryExecutor.ReleaseIDBuffer(ids2);
													queryExecutor.ReleaseIDBuffer(ids1);
													queryExecutor.ReleaseIdxBufferList(i5c, 1);
													queryExecutor.ReleaseIdxBufferList(i4c, 1);
													queryExecutor.ReleaseIdxBufferList(i3c, 1);
													queryExecutor.ReleaseIdxBufferList(i2c, 2);
													queryExecutor.ReleaseIdxBufferList(i1c, 1);
												}
											}
											/// <summary>
											/// Callback shape: for each entity, its id followed by
											/// its components in table order. All components are
											/// passed by ref, so f can update them without copies.
											/// </summary>
											public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, UInt64 e3id, ref E3C1 e3c1, UInt64 e4id, ref E4C1 e4c1, UInt64 e5id, ref E5C1 e5c1);
										}
									}
								}
							}
						}
					}
				}
			}
			public partial class E2Components3ccc<E2C1, E2C2, E2C3> where E2C1: IComponent, new() where E2C2: IComponent, new() where E2C3: IComponent, new()
			{
				/// <summary>
				/// Entity-2 level with three component tables. parent links back to the node that
				/// joined entity 2 to entity 1 by id.
				/// </summary>
				public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent;
				/// <summary>
				/// Each accessor picks the entity-2 table of one component type from the TS2 state
				/// passed to Exec.
				/// </summary>
				public Func<TS2, Table<E2C1>> table1;
				public Func<TS2, Table<E2C2>> table2;
				public Func<TS2, Table<E2C3>> table3;
				public E2Components3ccc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2> parent,
					Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3)
				{
					this.parent = parent;
					this.table1 = table1;
					this.table2 = table2;
					this.table3 = table3;
				}
				/// <summary>
				/// Binds this chain to a QueryExecutor. The Prepared object keeps enumerators and
				/// id slots that each Exec call refills.
				/// </summary>
				public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Prepared Prepare(QueryExecutor queryExecutor) { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Prepared(queryExecutor, this); }
				/// <summary>
				/// Starts an entity-3 join whose key is computed by the given function over E2C3
				/// components.
				/// </summary>
				public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3> Join<TS3>(Func<TS2, Table<E2C3>> joinTable, Func<E2C3, ulong> key) where TS3: new() { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>(this, joinTable, key); }
				/// <summary>
				/// Alternative join in which entity 3 matches entity 2 by id instead of by a
				/// component key.
				/// </summary>
				public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2ByID<TS3> Join<TS3>() where TS3: new() { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2ByID<TS3>(this); }
				public class Prepared
				{
					public QueryExecutor queryExecutor;
					public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> e2c;
					/// <summary>
					/// The iterator arrays hold the same IndexEnumerator objects as the typed
					/// fields. Exec resets them by type, while GatherEntity walks them through the
					/// interface arrays. The tablesNid slots are rewritten on every Exec, so one
					/// Prepared serves one Exec at a time.
					/// </summary>
					private IEnumerator<int>[] e1iter;
					private UInt64[][] tables1id;
					private IndexEnumerator<E1C1> e1c1iter;
					private IEnumerator<int>[] e2iter;
					private UInt64[][] tables2id;
					private IndexEnumerator<E2C1> e2c1iter;
					private IndexEnumerator<E2C2> e2c2iter;
					private IndexEnumerator<E2C3> e2c3iter;
					/// <summary>
					/// Slot k of each iterator array pairs with slot k of the matching ids array.
					/// That gives one slot for entity 1 and three for entity 2, in component order.
					/// </summary>
					public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> e2c)
					{
						this.queryExecutor = queryExecutor;
						this.e2c = e2c;
						var e1c = e2c.parent.e1c;
						e1iter = new IEnumerator<int>[1];
						tables1id = new UInt64[1][];
						e1c1iter = new IndexEnumerator<E1C1>();
						e1iter[0] = e1c1iter;
						e2iter = new IEnumerator<int>[3];
						tables2id = new UInt64[3][];
						e2c1iter = new IndexEnumerator<E2C1>();
						e2iter[0] = e2c1iter;
						e2c2iter = new IndexEnumerator<E2C2>();
						e2iter[1] = e2c2iter;
						e2c3iter = new IndexEnumerator<E2C3>();
						e2iter[2] = e2c3iter;
					}
					/// <summary>
					/// Two-entity Exec. It follows the same steps as the longer chains, with a
					/// single id join from entity 2 to entity 1, and the callback runs directly
					/// from that join.
					/// </summary>
					public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
					{
						var e1c = e2c.parent.e1c;
						
						Table<E1C1> e1c1table = e1c.table1(ts1);
						tables1id[0] = e1c1table.ids;
						e1c1iter.Reset(e1c1table);
						if (!e1c1iter.MoveNext()) { return; }
						Table<E2C1> e2c1table = e2c.table1(ts2);
						tables2id[0] = e2c1table.ids;
						e2c1iter.Reset(e2c1table);
						if (!e2c1iter.MoveNext()) { return; }
						Table<E2C2> e2c2table = e2c.table2(ts2);
						tables2id[1] = e2c2table.ids;
						e2c2iter.Reset(e2c2table);
						if (!e2c2iter.MoveNext()) { return; }
						// The third component table is checked like the others, so an empty E2C3
						// table ends the call with no callback.
						Table<E2C3> e2c3table = e2c.table3(ts2);
						tables2id[2] = e2c3table.ids;
						e2c3iter.Reset(e2c3table);
						if (!e2c3iter.MoveNext()) { return; }
						// i2c gets three index lists, one per entity-2 component, matching the
						// count passed when it is released.
						var i1c = queryExecutor.GetIdxBufferList(1);
						var i2c = queryExecutor.GetIdxBufferList(3);
						var ids1 = queryExecutor.GetIDBuffer();
						var ids2 = queryExecutor.GetIDBuffer();
						try
						{
							int n1 = QueryExecutor.GatherEntity(ids1, i1c, tables1id, e1iter);
							int n2 = QueryExecutor.GatherEntity(ids2, i2c, tables2id, e2iter);
							if (n1 + n2 > 0)
							{
								var joinIDX = queryExecutor.GetIDBuffer();
								var plist = queryExecutor.GetIdxBuffer();
								var dstlist = queryExecutor.GetIdxBuffer();
								var idxdst = queryExecutor.GetJoinIdxBuffer();
								var idxsrc = queryExecutor.GetJoinIdxBuffer();
								try
								{
									for (int i = 0; i < n1; i++)
                    					idxdst[i, 0] = i;
									// Keys are entity 1's ids, the only column filled so far.
									queryExecutor.FillIDReferences(joinIDX, n1, idxdst, idxsrc, 0, e1c1table.ids, i1c[0], 1);
									int n12 = QueryExecutor.Join(joinIDX, n1, ids2, n2, plist, dstlist);
									// r1 is the entity-1 row taken from the source row's column 0,
									// and r2 is the matching entity-2 row from dstlist.
									for (int i = 0; i < n12; i++)
									{
										int src = plist[i];
										int r1 = idxsrc[src, 0];
										int r2 = dstlist[i];
										f(gs, ids1[r1], ref e1c1table.data[i1c[0][r1]], ids2[r2], ref e2c1table.data[i2c[0][r2]], ref e2c2table.data[i2c[1][r2]], ref e2c3table.data[i2c[2][r2]]);
									}
								}
								catch(QueryExecutor.HandledException) { throw; }
								catch(Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
								finally
								{
									queryExecutor.ReleaseJoinIdxBuffer(idxsrc);
									queryExecutor.ReleaseJoinIdxBuffer(idxdst);
									queryExecutor.ReleaseIdxBuffer(dstlist);
									queryExecutor.ReleaseIdxBuffer(plist);
									queryExecutor.ReleaseIDBuffer(joinIDX);
								}
							}
						}
						catch(QueryExecutor.HandledException) { throw; }
						catch(Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
						finally
						{
							// Release in reverse order of renting; the list counts 3 and 1 mirror
							// the rent calls.
							queryExecutor.ReleaseIDBuffer(ids2);
							queryExecutor.ReleaseIDBuffer(ids1);
							queryExecutor.ReleaseIdxBufferList(i2c, 3);
							queryExecutor.ReleaseIdxBufferList(i1c, 1);
						}
					}
					/// <summary>
					/// Callback receives entity 1's id and component, then entity 2's id and its
					/// three components, all components by ref.
					/// </summary>
					public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3);
				}
				public partial class Entity3JoinTo2By3<TS3> where TS3: new()
				{
					/// <summary>
					/// Join node for entity 3 keyed on entity 2's third component. key maps a
					/// component value to the ulong that Join matches against entity 3's gathered
					/// ids.
					/// </summary>
					public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> e2c;
					public Func<TS2, Table<E2C3>> joinTable;
					public Func<E2C3, ulong> key;
					public Entity3JoinTo2By3(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> e2c,
						Func<TS2, Table<E2C3>> joinTable, Func<E2C3, ulong> key)
					{
						this.e2c = e2c;
						this.joinTable = joinTable;
						this.key = key;
					}
					/// <summary>
					/// The Components factories take entity 3's table accessors over TS3 and return
					/// the next builder level, with one or two component tables.
					/// </summary>
					public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1: IComponent, new() { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>(this, table1); }
					public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) where E3C1: IComponent, new() where E3C2: IComponent, new() { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components2cc<E3C1, E3C2>(this, table1, table2); }
					public partial class E3Components1c<E3C1> where E3C1: IComponent, new()
					{
						/// <summary>
						/// Entity-3 component level with a single table accessor. parent leads back
						/// to the key join node.
						/// </summary>
						public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3> parent;
						public Func<TS3, Table<E3C1>> table1;
						public E3Components1c(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3> parent,
							Func<TS3, Table<E3C1>> table1)
						{
							this.parent = parent;
							this.table1 = table1;
						}
						/// <summary>
						/// Creates the three-entity Prepared bound to the given executor.
						/// </summary>
						public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor) { return new Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Prepared(queryExecutor, this); }
						/// <summary>
						/// Starts an entity-4 join keyed by a function over entity 3's E3C1
						/// component.
						/// </summary>
						public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo3By1<TS4> Join<TS4>(Func<TS3, Table<E3C1>> joinTable, Func<E3C1, ulong> key) where TS4: new() { return new Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>(this, joinTable, key); }
						public class Prepared
						{
							/// <summary>
							/// Per-entity iterator arrays and id slots, sized 1, 3 and 1 by
							/// component count and refilled by each Exec.
							/// </summary>
							public QueryExecutor queryExecutor;
							public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1> e3c;
							private IEnumerator<int>[] e1iter;
							private UInt64[][] tables1id;
							private IndexEnumerator<E1C1> e1c1iter;
							private IEnumerator<int>[] e2iter;
							private UInt64[][] tables2id;
							private IndexEnumerator<E2C1> e2c1iter;
							private IndexEnumerator<E2C2> e2c2iter;
							private IndexEnumerator<E2C3> e2c3iter;
							private IEnumerator<int>[] e3iter;
							private UInt64[][] tables3id;
							private IndexEnumerator<E3C1> e3c1iter;
							/// <summary>
							/// Walks parent links to reach entity 2's level, then wires each typed
							/// enumerator into its entity's iterator array at its component index.
							/// </summary>
							public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1> e3c)
							{
								this.queryExecutor = queryExecutor;
								this.e3c = e3c;
								var e2c = e3c.parent.e2c;
								var e1c = e2c.parent.e1c;
								e1iter = new IEnumerator<int>[1];
								tables1id = new UInt64[1][];
								e1c1iter = new IndexEnumerator<E1C1>();
								e1iter[0] = e1c1iter;
								e2iter = new IEnumerator<int>[3];
								tables2id = new UInt64[3][];
								e2c1iter = new IndexEnumerator<E2C1>();
								e2iter[0] = e2c1iter;
								e2c2iter = new IndexEnumerator<E2C2>();
								e2iter[1] = e2c2iter;
								e2c3iter = new IndexEnumerator<E2C3>();
								e2iter[2] = e2c3iter;
								e3iter = new IEnumerator<int>[1];
								tables3id = new UInt64[1][];
								e3c1iter = new IndexEnumerator<E3C1>();
								e3iter[0] = e3c1iter;
							}
							/// <summary>
							/// Three-entity Exec. Entity 2 joins to entity 1 by id, then entity 3
							/// joins on a key from entity 2's third component.
							/// </summary>
							public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
							{
								var e2c = e3c.parent.e2c;
								var e1c = e2c.parent.e1c;
								
								Table<E1C1> e1c1table = e1c.table1(ts1);
								tables1id[0] = e1c1table.ids;
								e1c1iter.Reset(e1c1table);
								if (!e1c1iter.MoveNext()) { return; }
								Table<E2C1> e2c1table = e2c.table1(ts2);
								tables2id[0] = e2c1table.ids;
								e2c1iter.Reset(e2c1table);
								if (!e2c1iter.MoveNext()) { return; }
								Table<E2C2> e2c2table = e2c.table2(ts2);
								tables2id[1] = e2c2table.ids;
								e2c2iter.Reset(e2c2table);
								if (!e2c2iter.MoveNext()) { return; }
								Table<E2C3> e2c3table = e2c.table3(ts2);
								tables2id[2] = e2c3table.ids;
								e2c3iter.Reset(e2c3table);
								if (!e2c3iter.MoveNext()) { return; }
								// Entity 3's table comes from ts3. Like the others, an empty table
								// returns before any buffer is rented.
								Table<E3C1> e3c1table = e3c.table1(ts3);
								tables3id[0] = e3c1table.ids;
								e3c1iter.Reset(e3c1table);
								if (!e3c1iter.MoveNext()) { return; }
								var i1c = queryExecutor.GetIdxBufferList(1);
								var i2c = queryExecutor.GetIdxBufferList(3);
								var i3c = queryExecutor.GetIdxBufferList(1);
								var ids1 = queryExecutor.GetIDBuffer();
								var ids2 = queryExecutor.GetIDBuffer();
								var ids3 = queryExecutor.GetIDBuffer();
								try
								{
									int n1 = QueryExecutor.GatherEntity(ids1, i1c, tables1id, e1iter);
									int n2 = QueryExecutor.GatherEntity(ids2, i2c, tables2id, e2iter);
									int n3 = QueryExecutor.GatherEntity(ids3, i3c, tables3id, e3iter);
									if (n1 + n2 + n3 > 0)
									{
										var joinIDX = queryExecutor.GetIDBuffer();
										var plist = queryExecutor.GetIdxBuffer();
										var dstlist = queryExecutor.GetIdxBuffer();
										var idxdst = queryExecutor.GetJoinIdxBuffer();
										var idxsrc = queryExecutor.GetJoinIdxBuffer();
										try
										{
											for (int i = 0; i < n1; i++)
                								idxdst[i, 0] = i;
											// First join keys are entity 1's ids from column 0,
											// with one column filled.
											queryExecutor.FillIDReferences(joinIDX, n1, idxdst, idxsrc,  0, e1c1table.ids, i1c[0], 1);
											int n12 = QueryExecutor.Join(joinIDX, n1, ids2, n2, plist, dstlist);
											for (int i = 0; i < n12; i++)
											{
												int src = plist[i];
												idxdst[i, 0] = idxsrc[src, 0];
												idxdst[i, 1] = dstlist[i];
											}
											// Keys for entity 3 come from the key function over
											// each row's E2C3 component, reached through column 1
											// and i2c[2]. Two columns are filled.
											queryExecutor.FillReferences<E2C3>(joinIDX, n12, idxdst, idxsrc, 1, e2c3table.data, i2c[2], e3c.parent.key, 2);
											int n123 = QueryExecutor.Join(joinIDX, n12, ids3, n3, plist, dstlist);
											// Each final match supplies entity-1 and entity-2 rows
											// from idxsrc and the entity-3 row from dstlist, and f
											// receives refs into all five component tables.
											for (int i = 0; i < n123; i++)
											{
												int src = plist[i];
												int r1 = idxsrc[src, 0];
												int r2 = idxsrc[src, 1];
												int r3 = dstlist[i];
												f(gs, ids1[r1], ref e1c1table.data[i1c[0][r1]], ids2[r2], ref e2c1table.data[i2c[0][r2]], ref e2c2table.data[i2c[1][r2]], ref e2c3table.data[i2c[2][r2]], ids3[r3], ref e3c1table.data[i3c[0][r3]]);
											}
										}
										catch(QueryExecutor.HandledException) { throw; }
										catch(Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
										finally
										{
											queryExecutor.ReleaseJoinIdxBuffer(idxsrc);
											queryExecutor.ReleaseJoinIdxBuffer(idxdst);
											queryExecutor.ReleaseIdxBuffer(dstlist);
											queryExecutor.ReleaseIdxBuffer(plist);
											queryExecutor.ReleaseIDBuffer(joinIDX);
										}
									}
								}
								catch(QueryExecutor.HandledException) { throw; }
								catch(Exception e) { queryExecutor.HandleException(e); throw new QueryExecutor.HandledException(e); }
								finally
								{
									// Release in reverse order of renting, with list counts 1, 3,
									// 1 mirroring the rent calls.
									queryExecutor.ReleaseIDBuffer(ids3);
									queryExecutor.ReleaseIDBuffer(ids2);
									queryExecutor.ReleaseIDBuffer(ids1);
									queryExecutor.ReleaseIdxBufferList(i3c, 1);
									queryExecutor.ReleaseIdxBufferList(i2c, 3);
									queryExecutor.ReleaseIdxBufferList(i1c, 1);
								}
							}
							/// <summary>
							/// Callback adds entity 3's id and component after the two-entity
							/// arguments.
							/// </summary>
							public delegate void Processor<GS>(GS gs, UInt64 e1id, ref E1C1 e1c1, UInt64 e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, UInt64 e3id, ref E3C1 e3c1);
						}
						public partial class Entity4JoinTo3By1<TS4> where TS4: new()
						{
							/// <summary>
							/// Entity-4 join node storing the entity-3 component level, plus the
							/// table accessor and key function given to Join.
							/// </summary>
							public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Entity3JoinTo2By3<TS3>.E3Components1c<E3C1> e3c;
							public Func<TS3, Table<E3C1>> joinTable;
							public Func<E3C1, ulong> key;
						}
					}
				}
			}
		}
	}
}
}
}
