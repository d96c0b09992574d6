/*
 * Runs entity-component queries that join two or three entity kinds through their component tables
 * and hand each matching combination to a callback by reference. Selection objects hold, per
 * entity, functions that pick a Table from a caller-supplied state value, plus optional row
 * filters and the key function of the parent join. Prepare wraps a selection in a Prepared object
 * that allocates its index enumerators once. Each Exec resolves the tables for the given states,
 * gathers entities per kind with QueryExecutor.GatherEntity, turns first-entity rows into join
 * keys, joins them against the next entity's ids, and invokes the Processor for every joined row.
 * Scratch buffers are rented from the QueryExecutor and returned in finally blocks, and other
 * exceptions pass through HandleException once before being rethrown wrapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BEPUutilities;

namespace ES
{
	public partial class Query { 


		public partial class Entity1JoinTo0By0<TS1> where TS1:new() { 
			public partial class E1Components1c<E1C1> where E1C1: IComponent, new() { 
				public partial class Entity2JoinTo1By1<TS2> where TS2:new() { 
					public partial class E2Components1c<E2C1> where E2C1: IComponent, new() { 
						public partial class Entity3JoinTo2ByID<TS3> where TS3:new() { 
							public partial class E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5> where E3C1: IComponent, new() where E3C2: IComponent, new() where E3C3: IComponent, new() where E3C4: IComponent, new() where E3C5: IComponent, new() { 
								/// <summary>
								/// The returned object allocates its enumerators and id-array slots
								/// up front, so reusing it across Exec calls avoids rebuilding
								/// them.
								/// </summary>
								public E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components5ccccc<E3C1,E3C2,E3C3,E3C4,E3C5>.Prepared Prepare(QueryExecutor queryExecutor)
								{ 
									return new E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2ByID<TS3>.E3Components5ccccc<E3C1,E3C2,E3C3,E3C4,E3C5>.Prepared(queryExecutor, this);
								}

								/// <summary>
								/// Holds per-entity enumerator arrays and id-table slots that Exec
								/// refills in place on each call; because Exec overwrites these
								/// fields, two overlapping Exec calls on the same instance would
								/// share them.
								/// </summary>
								public class Prepared { 
									public QueryExecutor queryExecutor;
									public E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5> e3c;
									/// <summary>
									/// Enumerators handed to GatherEntity for the first entity, one
									/// per component table; entry 0 is the same object as e1c1iter,
									/// so resetting the typed field also resets what GatherEntity
									/// walks.
									/// </summary>
									System.Collections.Generic.IEnumerator<int>[] e1iter;
									/// <summary>
									/// Parallel to e1iter: slot k receives the ids array of the
									/// k-th component table on each Exec, so both arrays must keep
									/// the same length and order.
									/// </summary>
									ulong[][] tables1id;
									IndexEnumerator<E1C1> e1c1iter;

									System.Collections.Generic.IEnumerator<int>[] e2iter;
									ulong[][] tables2id;
									IndexEnumerator<E2C1> e2c1iter;
									
									/// <summary>
									/// The third-entity arrays hold five entries, where indexes 0
									/// to 4 match E3C1 through E3C5 and the table1 to table5
									/// lookups of e3c in Exec.
									/// </summary>
									System.Collections.Generic.IEnumerator<int>[] e3iter;
									ulong[][] tables3id;
									IndexEnumerator<E3C1> e3c1iter;
									IndexEnumerator<E3C2> e3c2iter;
									IndexEnumerator<E3C3> e3c3iter;
									IndexEnumerator<E3C4> e3c4iter;
									IndexEnumerator<E3C5> e3c5iter;

									/// <summary>
									/// Only allocates; no table is read until Exec, so the
									/// state-dependent table functions may return different tables
									/// on each call.
									/// </summary>
									public Prepared(QueryExecutor queryExecutor, E3Components5ccccc<E3C1, E3C2, E3C3, E3C4, E3C5> e3c)
									{ 
										this.queryExecutor = queryExecutor;
										this.e3c = e3c;
										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
										e1iter = new System.Collections.Generic.IEnumerator<int>[1];
										tables1id = new ulong[1][];
										e1c1iter = new IndexEnumerator<E1C1>();
										e1iter[0]=e1c1iter;
										e2iter = new System.Collections.Generic.IEnumerator<int>[1];
										tables2id = new ulong[1][];
										e2c1iter = new IndexEnumerator<E2C1>();
										e2iter[0]=e2c1iter;
										e3iter = new System.Collections.Generic.IEnumerator<int>[5];
										tables3id = new ulong[5][];
										e3c1iter = new IndexEnumerator<E3C1>();
										e3iter[0]=e3c1iter;
										e3c2iter = new IndexEnumerator<E3C2>();
										e3iter[1]=e3c2iter;
										e3c3iter = new IndexEnumerator<E3C3>();
										e3iter[2]=e3c3iter;
										e3c4iter = new IndexEnumerator<E3C4>();
										e3iter[3]=e3c4iter;
										e3c5iter = new IndexEnumerator<E3C5>();
										e3iter[4]=e3c5iter;
									}

									/// <summary>
									/// Resolves each component table from its state object, gathers
									/// entities per kind, joins entity 1 to entity 2 through the
									/// parent key, then joins that result to entity 3 by entity 2's
									/// id, and calls f once per surviving triple.
									/// </summary>
									public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
									{
										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
										// Each table lookup is followed by Reset and a first
										// MoveNext; if any of them returns false the method
										// returns before renting a buffer, so f is never called
										// and nothing needs releasing.
										var table1 = e1c.table1(ts1);
										tables1id[0]=table1.ids;
										e1c1iter.Reset(table1);
										if(!e1c1iter.MoveNext()) return;
										var table2 = e2c.table1(ts2);
										tables2id[0]=table2.ids;
										e2c1iter.Reset(table2);
										if(!e2c1iter.MoveNext()) return;
										var table3 = e3c.table1(ts3);
										tables3id[0]=table3.ids;
										e3c1iter.Reset(table3);
										if(!e3c1iter.MoveNext()) return;
										// Tables 4 to 7 are the remaining third-entity components,
										// stored in tables3id slots 1 to 4 so they line up with
										// e3iter.
										var table4 = e3c.table2(ts3);
										tables3id[1]=table4.ids;
										e3c2iter.Reset(table4);
										if(!e3c2iter.MoveNext()) return;
										var table5 = e3c.table3(ts3);
										tables3id[2]=table5.ids;
										e3c3iter.Reset(table5);
										if(!e3c3iter.MoveNext()) return;
										var table6 = e3c.table4(ts3);
										tables3id[3]=table6.ids;
										e3c4iter.Reset(table6);
										if(!e3c4iter.MoveNext()) return;
										var table7 = e3c.table5(ts3);
										tables3id[4]=table7.ids;
										e3c5iter.Reset(table7);
										if(!e3c5iter.MoveNext()) return;
										// One index list is rented per component table (1, 1 and
										// 5); the outer finally releases them with the same
										// counts.
										var idxs1 = queryExecutor.GetIdxBufferList(1);
										var idxs2 = queryExecutor.GetIdxBufferList(1);
										var idxs3 = queryExecutor.GetIdxBufferList(5); var id1sBuffer = queryExecutor.GetIDBuffer(); var id2sBuffer = queryExecutor.GetIDBuffer(); var id3sBuffer = queryExecutor.GetIDBuffer();
										try {
											// The counts returned here bound every later loop:
											// groups1 limits the seeding loop and the first join,
											// groups2 and groups3 the two joins. Row j of
											// component table k is later read at idxsN[k][j] in
											// that table's data.
											var groups1 = QueryExecutor.GatherEntity(id1sBuffer, idxs1, tables1id, e1iter);
											var groups2 = QueryExecutor.GatherEntity(id2sBuffer, idxs2, tables2id, e2iter);
											var groups3 = QueryExecutor.GatherEntity(id3sBuffer, idxs3, tables3id, e3iter);
											// The join block runs only when the sum of the three
											// counts is positive; with all three at zero no join
											// buffers are rented.
											var groups1to2to3 = groups1 + groups2 + groups3;
											if(groups1to2to3 > 0) { 
												var id1sBuffer2nd = queryExecutor.GetIDBuffer();
												var joinIndices = queryExecutor.GetIdxBuffer();
												var joinr2 = queryExecutor.GetIdxBuffer();
												var id1sBuffer2ndTableRef = queryExecutor.GetJoinIdxBuffer();
												var lastRefs = queryExecutor.GetJoinIdxBuffer();
												try {
												// Seeds column 0 of the reference table with each
												// first-entity position; for example, groups1 = 3
												// gives rows 0, 1 and 2 pointing at id1sBuffer[0],
												// [1] and [2].
												for(int i = 0; i < groups1; i++) { 
													id1sBuffer2ndTableRef[i,0]=i;
												}
												// Produces one key per first-entity row from its
												// component data through the parent's key function,
												// recording reference rows in lastRefs; these keys
												// are what the next Join matches against
												// second-entity ids.
												queryExecutor.FillReferences(id1sBuffer2nd, groups1, id1sBuffer2ndTableRef, lastRefs, 0, table1.data, idxs1[0], e2c.parent.key, 1);
												// For pair i, joinIndices[i] is a position in
												// id1sBuffer2nd and joinr2[i] a position in
												// id2sBuffer, as the loops below read them; the
												// return value is the pair count.
												var groups1to2 = QueryExecutor.Join(id1sBuffer2nd, groups1, id2sBuffer, groups2, joinIndices, joinr2);
												// Rebuilds the reference table with one row per
												// matched pair: column 0 keeps the first-entity
												// position from lastRefs and column 1 the
												// second-entity position. For example, joinIndices =
												// [0, 2] and joinr2 = [1, 0] give rows
												// [lastRefs[0,0], 1] and [lastRefs[2,0], 0].
												for(int i = 0; i < groups1to2; i++) { 
													var id1idx = joinIndices[i];
													id1sBuffer2ndTableRef[i,0]=lastRefs[id1idx,0];
													id1sBuffer2ndTableRef[i,1]=joinr2[i];
												}
												// Passes table2.ids and idxs2[0] in place of
												// component data and a key function, so the keys for
												// the next join come from entity 2's ids.
												queryExecutor.FillIDReferences(id1sBuffer2nd, groups1to2, id1sBuffer2ndTableRef, lastRefs, 1, table2.ids, idxs2[0], 2);
												// joinIndices and joinr2 are reused here,
												// overwriting the first join's results, which were
												// already copied into the reference table above.
												var groups1to2to3b = QueryExecutor.Join(id1sBuffer2nd, groups1to2, id3sBuffer, groups3, joinIndices, joinr2);
												// For each triple, lastRefs supplies the first- and
												// second-entity positions of the matched row and
												// joinr2 the third-entity position; each position
												// indexes the id buffer and, through the index list,
												// the table's data array.
												for(int i = 0; i < groups1to2to3b; i++) { 
													var id1idx = joinIndices[i];
													var le1 = lastRefs[id1idx,0];
													var le2 = lastRefs[id1idx,1];
													var id3idx = joinr2[i];
													// Components are passed by ref into the tables' data
													// arrays, so writes made by f land directly in the
													// tables.
													f(gs, id1sBuffer[le1], ref table1.data[idxs1[0][le1]], id2sBuffer[le2], ref table2.data[idxs2[0][le2]], id3sBuffer[id3idx], ref table3.data[idxs3[0][id3idx]], ref table4.data[idxs3[1][id3idx]], ref table5.data[idxs3[2][id3idx]], ref table6.data[idxs3[3][id3idx]], ref table7.data[idxs3[4][id3idx]]);
												}
												} catch(QueryExecutor.HandledException) {
													// Already reported; rethrowing it unchanged keeps
													// the outer catch from calling HandleException a
													// second time.
													throw;
												} catch(Exception e) { 
													// Any other exception is reported once to the
													// executor and wrapped, so the outer catch sees a
													// HandledException and only rethrows it.
													queryExecutor.HandleException(e);
													throw new QueryExecutor.HandledException(e);
												} finally {
													// Returns the join buffers in reverse order of
													// renting, on success and on exception alike.
													queryExecutor.ReleaseJoinIdxBuffer(lastRefs);
													queryExecutor.ReleaseJoinIdxBuffer(id1sBuffer2ndTableRef);
													queryExecutor.ReleaseIdxBuffer(joinr2);
													queryExecutor.ReleaseIdxBuffer(joinIndices);
													queryExecutor.ReleaseIDBuffer(id1sBuffer2nd);
												}
											}
										} catch(QueryExecutor.HandledException) {
											throw;
										} catch(Exception e) { 
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										} finally {
											// Returns the id buffers and index lists whether or
											// not the join ran; each count passed to
											// ReleaseIdxBufferList matches the one given to
											// GetIdxBufferList.
											queryExecutor.ReleaseIDBuffer(id3sBuffer);
											queryExecutor.ReleaseIDBuffer(id2sBuffer);
											queryExecutor.ReleaseIDBuffer(id1sBuffer);
											queryExecutor.ReleaseIdxBufferList(idxs3, 5);
											queryExecutor.ReleaseIdxBufferList(idxs2, 1);
											queryExecutor.ReleaseIdxBufferList(idxs1, 1);
										}
									}
									/// <summary>
									/// Entity ids arrive by value and components by ref, in the
									/// same entity and component order as the type parameters.
									/// </summary>
									public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2, ref E3C3 e3c3, ref E3C4 e3c4, ref E3C5 e3c5);
								}
							}
						}
					}

					/// <summary>
					/// Two-component selection for the second entity, where the first component is
					/// screened by filter1 and the second is not.
					/// </summary>
					public class E2Components2fc<E2C1,E2C2> where E2C1: IComponent, new() where E2C2: IComponent, new() { 
						public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2> parent; 
						public Func<TS2, Table<E2C1>> table1; 
						/// <summary>
						/// Predicate over the first component's values, handed to the
						/// FilteredIndexEnumerator that walks table1.
						/// </summary>
						public Func<E2C1, bool> filter1;
						public Func<TS2, Table<E2C2>> table2; 
						public E2Components2fc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2> parent,Func<TS2, Table<E2C1>> table1,Func<E2C1, bool> filter1,Func<TS2, Table<E2C2>> table2)
						{ 
							this.parent = parent;
							this.table1 = table1;
							 this.filter1 = filter1;
							this.table2 = table2;
						}

						public E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components2fc<E2C1,E2C2>.Prepared Prepare(QueryExecutor queryExecutor)
						{ 
							return new E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components2fc<E2C1,E2C2>.Prepared(queryExecutor, this);
						}

						/// <summary>
						/// Same layout as the three-entity Prepared but for two entities: e2iter
						/// has two slots, with the filtered enumerator first so slot order matches
						/// table1 then table2.
						/// </summary>
						public class Prepared { 
							public QueryExecutor queryExecutor;
							public E2Components2fc<E2C1, E2C2> e2c;
							System.Collections.Generic.IEnumerator<int>[] e1iter;
							ulong[][] tables1id;
							IndexEnumerator<E1C1> e1c1iter;

							System.Collections.Generic.IEnumerator<int>[] e2iter;
							ulong[][] tables2id;
							FilteredIndexEnumerator<E2C1> e2c1iter;
							IndexEnumerator<E2C2> e2c2iter;

							public Prepared(QueryExecutor queryExecutor, E2Components2fc<E2C1, E2C2> e2c)
							{ 
								this.queryExecutor = queryExecutor;
								this.e2c = e2c;
								var e1c = e2c.parent.e1c;
								e1iter = new System.Collections.Generic.IEnumerator<int>[1];
								tables1id = new ulong[1][];
								e1c1iter = new IndexEnumerator<E1C1>();
								e1iter[0]=e1c1iter;
								e2iter = new System.Collections.Generic.IEnumerator<int>[2];
								tables2id = new ulong[2][];
								// The delegate is captured once here, so assigning a new
								// e2c.filter1 after Prepare does not affect this instance.
								e2c1iter = new FilteredIndexEnumerator<E2C1>(e2c.filter1);
								e2iter[0]=e2c1iter;
								e2c2iter = new IndexEnumerator<E2C2>();
								e2iter[1]=e2c2iter;
							}

							/// <summary>
							/// Gathers both entities, turns first-entity rows into keys with the
							/// parent key, joins once, and calls f with one first-entity and two
							/// second-entity components per match.
							/// </summary>
							public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
							{
								var e2c = this.e2c;
								var e1c = e2c.parent.e1c;
								var table1 = e1c.table1(ts1);
								tables1id[0]=table1.ids;
								e1c1iter.Reset(table1);
								if(!e1c1iter.MoveNext()) return;
								var table2 = e2c.table1(ts2);
								tables2id[0]=table2.ids;
								e2c1iter.Reset(table2);
								// A false first MoveNext on either second-entity table ends the
								// call before any buffer is rented.
								if(!e2c1iter.MoveNext()) return;
								var table3 = e2c.table2(ts2);
								tables2id[1]=table3.ids;
								e2c2iter.Reset(table3);
								if(!e2c2iter.MoveNext()) return;
								var idxs1 = queryExecutor.GetIdxBufferList(1);
								var idxs2 = queryExecutor.GetIdxBufferList(2); var id1sBuffer = queryExecutor.GetIDBuffer(); var id2sBuffer = queryExecutor.GetIDBuffer();
								try {
									var groups1 = QueryExecutor.GatherEntity(id1sBuffer, idxs1, tables1id, e1iter);
									var groups2 = QueryExecutor.GatherEntity(id2sBuffer, idxs2, tables2id, e2iter);
									// As in the three-entity version, the join block runs only
									// when the summed counts are positive.
									var groups1to2 = groups1 + groups2;
									if(groups1to2 > 0) { 
										var id1sBuffer2nd = queryExecutor.GetIDBuffer();
										var joinIndices = queryExecutor.GetIdxBuffer();
										var joinr2 = queryExecutor.GetIdxBuffer();
										var id1sBuffer2ndTableRef = queryExecutor.GetJoinIdxBuffer();
										var lastRefs = queryExecutor.GetJoinIdxBuffer();
										try {
										for(int i = 0; i < groups1; i++) { 
											id1sBuffer2ndTableRef[i,0]=i;
										}
										// Keys for the single join come from each gathered
										// first-entity component through e2c.parent.key.
										queryExecutor.FillReferences(id1sBuffer2nd, groups1, id1sBuffer2ndTableRef, lastRefs, 0, table1.data, idxs1[0], e2c.parent.key, 1);
										var groups1to2b = QueryExecutor.Join(id1sBuffer2nd, groups1, id2sBuffer, groups2, joinIndices, joinr2);
										// With only one join, lastRefs column 0 maps each matched
										// key row straight back to its first-entity position, so
										// the reference table is not rebuilt.
										for(int i = 0; i < groups1to2b; i++) { 
											var id1idx = joinIndices[i];
											var le1 = lastRefs[id1idx,0];
											var id2idx = joinr2[i];
											// Both second-entity components are read at the same
											// id2idx, through idxs2[0] and idxs2[1], which keeps
											// them on the same entity.
											f(gs, id1sBuffer[le1], ref table1.data[idxs1[0][le1]], id2sBuffer[id2idx], ref table2.data[idxs2[0][id2idx]], ref table3.data[idxs2[1][id2idx]]);
										}
										} catch(QueryExecutor.HandledException) {
											throw;
										} catch(Exception e) { 
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										} finally {
											queryExecutor.ReleaseJoinIdxBuffer(lastRefs);
											queryExecutor.ReleaseJoinIdxBuffer(id1sBuffer2ndTableRef);
											queryExecutor.ReleaseIdxBuffer(joinr2);
											queryExecutor.ReleaseIdxBuffer(joinIndices);
											queryExecutor.ReleaseIDBuffer(id1sBuffer2nd);
										}
									}
								} catch(QueryExecutor.HandledException) {
									throw;
								} catch(Exception e) { 
									queryExecutor.HandleException(e);
									throw new QueryExecutor.HandledException(e);
								} finally {
									queryExecutor.ReleaseIDBuffer(id2sBuffer);
									queryExecutor.ReleaseIDBuffer(id1sBuffer);
									queryExecutor.ReleaseIdxBufferList(idxs2, 2);
									queryExecutor.ReleaseIdxBufferList(idxs1, 1);
								}
							}
							/// <summary>
							/// Component refs point into the live table arrays, so f can update
							/// them in place.
							/// </summary>
							public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);
						}
					}

					public partial class E2Components1f<E2C1> where E2C1: IComponent, new() { 
						public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2> parent; 
						public Func<TS2, Table<E2C1>> table1; 
						/// <summary>
						/// Applies only to table1's rows, through the FilteredIndexEnumerator
						/// created in Prepared.
						/// </summary>
						public Func<E2C1, bool> filter1;
						public E2Components1f(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2> parent,Func<TS2, Table<E2C1>> table1,Func<E2C1, bool> filter1)
						{ 
							this.parent = parent;
							this.table1 = table1;
							 this.filter1 = filter1;
						}

						public E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1>.Prepared Prepare(QueryExecutor queryExecutor)
						{ 
							return new E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1>.Prepared(queryExecutor, this);
						}

						/// <summary>
						/// Starts a third-entity join: key maps an E1C1 value to a ulong and
						/// joinTable picks the first entity's table from its state.
						/// </summary>
						public E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1>.Entity3JoinTo1By1<TS3> JoinTo1<TS3>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) where TS3:new()
						{ 
							return new E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1>.Entity3JoinTo1By1<TS3>(this, joinTable, key);
						}
						public partial class Entity3JoinTo1By1<TS3> where TS3:new() { 
							public E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1> e2c;
							public Func<TS1, Table<E1C1>> joinTable;
							public Func<E1C1, ulong> key;
							public Entity3JoinTo1By1(E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1> e2c,Func<TS1, Table<E1C1>> joinTable,Func<E1C1, ulong> key)
							{ 
								this.e2c = e2c;
								this.joinTable = joinTable;
								this.key = key;
							}
						/// <summary>
						/// Picks the single third-entity component table; TS3 is the state type
						/// that table1 receives.
						/// </summary>
						public Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1: IComponent, new() { 
							return new E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1>(this, table1);
						}
							public partial class E3Components1c<E3C1> where E3C1: IComponent, new() { 
								/// <summary>
								/// Back-link to the join step; its e2c field reaches the
								/// second-entity selection and from there the first entity.
								/// </summary>
								public E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1>.Entity3JoinTo1By1<TS3> parent; 
								public Func<TS3, Table<E3C1>> table1; 
								public E3Components1c(E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1>.Entity3JoinTo1By1<TS3> parent,Func<TS3, Table<E3C1>> table1)
								{ 
									this.parent = parent;
									this.table1 = table1;
								}

								public E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor)
								{ 
									return new E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1>.Prepared(queryExecutor, this);
								}

								public partial class Prepared { 
									public QueryExecutor queryExecutor;
									public E3Components1c<E3C1> e3c;
									System.Collections.Generic.IEnumerator<int>[] e1iter;
									ulong[][] tables1id;
									IndexEnumerator<E1C1> e1c1iter;

									System.Collections.Generic.IEnumerator<int>[] e2iter;
									ulong[][] tables2id;
									FilteredIndexEnumerator<E2C1> e2c1iter;
									
									System.Collections.Generic.IEnumerator<int>[] e3iter;
									ulong[][] tables3id;
									IndexEnumerator<E3C1> e3c1iter;

									/// <summary>
									/// Sets up one enumerator per entity, with the second entity's
									/// wrapped in the filter from e2c, mirroring the arrays of the
									/// other Prepared classes.
									/// </summary>
									public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c)
									{ 
										this.queryExecutor = queryExecutor;
										this.e3c = e3c;
										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
										e1iter = new System.Collections.Generic.IEnumerator<int>[1];
										tables1id = new ulong[1][];
										e1c1iter = new IndexEnumerator<E1C1>();
										e1iter[0]=e1c1iter;
										e2iter = new System.Collections.Generic.IEnumerator<int>[1];
										tables2id = new ulong[1][];
										e2c1iter = new FilteredIndexEnumerator<E2C1>(e2c.filter1);
										e2iter[0]=e2c1iter;
										e3iter = new System.Collections.Generic.IEnumerator<int>[1];
										tables3id = new ulong[1][];
										e3c1iter = new IndexEnumerator<E3C1>();
										e3iter[0]=e3c1iter;
									}

								}
							}
						}

						/// <summary>
						/// Prepared form for a filtered single-component second entity; it matches
						/// the unfiltered layout except that e2c1iter applies filter1.
						/// </summary>
						public class Prepared { 
							public QueryExecutor queryExecutor;
							public E2Components1f<E2C1> e2c;
							System.Collections.Generic.IEnumerator<int>[] e1iter;
							ulong[][] tables1id;
							IndexEnumerator<E1C1> e1c1iter;

							System.Collections.Generic.IEnumerator<int>[] e2iter;
							ulong[][] tables2id;
							FilteredIndexEnumerator<E2C1> e2c1iter;

							public Prepared(QueryExecutor queryExecutor, E2Components1f<E2C1> e2c)
							{ 
								this.queryExecutor = queryExecutor;
								this.e2c = e2c;
								var e1c = e2c.parent.e1c;
								e1iter = new System.Collections.Generic.IEnumerator<int>[1];
								tables1id = new ulong[1][];
								e1c1iter = new IndexEnumerator<E1C1>();
								e1iter[0]=e1c1iter;
								e2iter = new System.Collections.Generic.IEnumerator<int>[1];
								tables2id = new ulong[1][];
								e2c1iter = new FilteredIndexEnumerator<E2C1>(e2c.filter1);
								e2iter[0]=e2c1iter;
							}

							/// <summary>
							/// Same flow as the two-component Exec, with one second-entity
							/// component.
							/// </summary>
							public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
							{
								var e2c = this.e2c;
								var e1c = e2c.parent.e1c;
								var table1 = e1c.table1(ts1);
								tables1id[0]=table1.ids;
								e1c1iter.Reset(table1);
								if(!e1c1iter.MoveNext()) return;
								var table2 = e2c.table1(ts2);
								tables2id[0]=table2.ids;
								e2c1iter.Reset(table2);
								if(!e2c1iter.MoveNext()) return;
								var idxs1 = queryExecutor.GetIdxBufferList(1);
								var idxs2 = queryExecutor.GetIdxBufferList(1); var id1sBuffer = queryExecutor.GetIDBuffer(); var id2sBuffer = queryExecutor.GetIDBuffer();
								try {
									var groups1 = QueryExecutor.GatherEntity(id1sBuffer, idxs1, tables1id, e1iter);
									var groups2 = QueryExecutor.GatherEntity(id2sBuffer, idxs2, tables2id, e2iter);
									var groups1to2 = groups1 + groups2;
									if(groups1to2 > 0) { 
										var id1sBuffer2nd = queryExecutor.GetIDBuffer();
										var joinIndices = queryExecutor.GetIdxBuffer();
										var joinr2 = queryExecutor.GetIdxBuffer();
										var id1sBuffer2ndTableRef = queryExecutor.GetJoinIdxBuffer();
										var lastRefs = queryExecutor.GetJoinIdxBuffer();
										try {
										for(int i = 0; i < groups1; i++) { 
											id1sBuffer2ndTableRef[i,0]=i;
										}
										// Keys for the join come from the first entity's
										// components through the parent key, as in the other
										// two-entity Exec.
										queryExecutor.FillReferences(id1sBuffer2nd, groups1, id1sBuffer2ndTableRef, lastRefs, 0, table1.data, idxs1[0], e2c.parent.key, 1);
										var groups1to2b = QueryExecutor.Join(id1sBuffer2nd, groups1, id2sBuffer, groups2, joinIndices, joinr2);
										for(int i = 0; i < groups1to2b; i++) { 
											var id1idx = joinIndices[i];
											var le1 = lastRefs[id1idx,0];
											var id2idx = joinr2[i];
											// id2idx indexes both id2sBuffer and, through
											// idxs2[0], table2's data, so id and component belong
											// to the same entity.
											f(gs, id1sBuffer[le1], ref table1.data[idxs1[0][le1]], id2sBuffer[id2idx], ref table2.data[idxs2[0][id2idx]]);
										}
										} catch(QueryExecutor.HandledException) {
											throw;
										} catch(Exception e) { 
											queryExecutor.HandleException(e);
											throw new QueryExecutor.HandledException(e);
										} finally {
											queryExecutor.ReleaseJoinIdxBuffer(lastRefs);
											queryExecutor.ReleaseJoinIdxBuffer(id1sBuffer2ndTableRef);
											queryExecutor.ReleaseIdxBuffer(joinr2);
											queryExecutor.ReleaseIdxBuffer(joinIndices);
											queryExecutor.ReleaseIDBuffer(id1sBuffer2nd);
										}
									}
								} catch(QueryExecutor.HandledException) {
									throw;
								} catch(Exception e) { 
									queryExecutor.HandleException(e);
									throw new QueryExecutor.HandledException(e);
								} finally {
									queryExecutor.ReleaseIDBuffer(id2sBuffer);
									queryExecutor.ReleaseIDBuffer(id1sBuffer);
									queryExecutor.ReleaseIdxBufferList(idxs2, 1);
									queryExecutor.ReleaseIdxBufferList(idxs1, 1);
								}
							}
							/// <summary>
							/// Callback for the filtered single-component case; the E2C1 ref
							/// reaches only rows that gathering kept.
							/// </summary>
							public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1);
						}
					}
				}
			}
		}

	}
	 
}
