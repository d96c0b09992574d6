/*
 * Builds and runs chained entity joins: a first entity read from two component tables, a second
 * entity matched to it by entity ID with one or two component tables, and a third entity matched
 * through a key read from a second-entity component. The builder classes only hold table-selector
 * delegates and parent links, and Prepare turns a finished chain into a Prepared object that owns
 * reusable index enumerators. Exec resolves tables from the state objects and gathers each
 * entity's IDs and row positions. It then joins the ID lists pass by pass in pooled QueryExecutor
 * buffers and calls the Processor once per matched tuple. Failures are reported to the executor
 * once and rethrown as HandledException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ES {
	public partial class Query { 
		public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
			public partial class E1Components2cc<E1C1,E1C2> where E1C1 : IComponent,new() where E1C2 : IComponent,new() {
				public partial class Entity2JoinTo1ByID<TS2> where TS2 : new() {
					public partial class E2Components1c<E2C1> where E2C1 : IComponent, new() {
						/// <summary>
						/// Starts a third join level, where the key delegate reads from an E2C1
						/// component the value that third-entity IDs are matched against in the
						/// next pass.
						/// </summary>
						public Entity3JoinTo2By1<TS3> Join<TS3>( Func<TS2,Table<E2C1> > joinTable, Func<E2C1,ulong> key ) where TS3 : new() {
							return new Entity3JoinTo2By1<TS3>(this, joinTable, key);
						}
						
						/// <summary>
						/// Executes the two-entity query: first-entity rows come from two tables,
						/// and second-entity rows come from one table joined to them by entity ID.
						/// </summary>
						public class Prepared {
							public QueryExecutor queryExecutor;
							public E2Components1c<E2C1> e2c;

							/// <summary>
							/// Each iterator is stored twice: the typed field is used to Reset it
							/// onto a concrete table, and the untyped array lets GatherEntity walk
							/// all of an entity's tables together. Exec overwrites these fields and
							/// the ID arrays on every call, so one instance serves one Exec at a
							/// time.
							/// </summary>
							IEnumerator<int>[] e1iter;
							ulong[][] tables1id;
							IndexEnumerator<E1C1> e1c1iter;
							IndexEnumerator<E1C2> e1c2iter;
							
							IEnumerator<int>[] e2iter;
							ulong[][] tables2id;
							IndexEnumerator<E2C1> e2c1iter;
							
							/// <summary>
							/// Iterators and their holding arrays are allocated once here, so
							/// repeated Exec calls reuse them instead of allocating per run.
							/// </summary>
							public Prepared(QueryExecutor queryExecutor, E2Components1c<E2C1> e2c) {
								this.queryExecutor = queryExecutor;
								this.e2c = e2c;
								var e1c = e2c.parent.e1c;
								e1iter = new IEnumerator<int>[2];
								tables1id = new ulong[2][];
								e1c1iter = new IndexEnumerator<E1C1>();
								e1iter[0] = e1c1iter;
								e1c2iter = new IndexEnumerator<E1C2>();
								e1iter[1] = e1c2iter;
								
								e2iter = new IEnumerator<int>[1];
								tables2id = new ulong[1][];
								e2c1iter = new IndexEnumerator<E2C1>();
								e2iter[0] = e2c1iter;
							}

							/// <summary>
							/// Tables are fetched through the stored delegates on every call, so
							/// the same Prepared object can run against different state objects ts1
							/// and ts2.
							/// </summary>
							public void Exec<GS>( GS gs, TS1 ts1, TS2 ts2, Processor<GS> f ) {
								var e1c = e2c.parent.e1c;
								var table1 = e1c.table1(ts1);
								tables1id[0] = table1.ids;
								e1c1iter.Reset( table1 );
								// If any table yields no first row, Exec returns before any pooled
								// buffer is taken, so nothing needs releasing and f is never
								// called. After this check the iterator sits on its first row when
								// it is handed to GatherEntity.
								if(!e1c1iter.MoveNext()) return;
								var table2 = e1c.table2(ts1);
								tables1id[1] = table2.ids;
								e1c2iter.Reset( table2 );
								if(!e1c2iter.MoveNext()) return;
								
								var table3 = e2c.table1(ts2);
								tables2id[0] = table3.ids;
								e2c1iter.Reset( table3 );
								if(!e2c1iter.MoveNext()) return;
								
								// One index list per component table of each entity: t1_idx has
								// two lists and t2_idx one, and each count must match the later
								// ReleaseIdxBufferList call.
								var t1_idx = queryExecutor.GetIdxBufferList(2);
								var t2_idx = queryExecutor.GetIdxBufferList(1);

								var id1Buffer = queryExecutor.GetIDBuffer();
								var id2Buffer = queryExecutor.GetIDBuffer();
								try {
									// n1 is the number of gathered first entities, and for
									// position j in id1Buffer, t1_idx[0][j] and t1_idx[1][j] are
									// that entity's rows in table1 and table2, as the call to f
									// below relies on.
									var n1 = QueryExecutor.GatherEntity( id1Buffer, t1_idx, tables1id, e1iter );
									var n2 = QueryExecutor.GatherEntity( id2Buffer, t2_idx, tables2id, e2iter );
									// Join buffers are taken only when at least one side gathered
									// something; if one side is empty the join finds no pairs and
									// f is not called.
									if((n1 + n2) > 0) {
										var big_id_buffer = queryExecutor.GetIDBuffer();
										var indexes1 = queryExecutor.GetIdxBuffer();
										var indexes2 = queryExecutor.GetIdxBuffer();
										var big_t1_idx = queryExecutor.GetJoinIdxBuffer();
										var big_t2_idx = queryExecutor.GetJoinIdxBuffer();
										try {
											// Column 0 of each join row starts as the row's own
											// position in id1Buffer, so after the join a matched
											// row can be traced back to its first entity.
											for(var n = 0; n < n1; ++n) big_t1_idx[n,0] = n;
											// The arguments are column 0 of big_t1_idx, table1's
											// ID array with its row list t1_idx[0], and a final 1
											// for the one column each row carries. big_id_buffer
											// receives the values to join on, and big_t2_idx
											// receives the matching rows that are read after the
											// join.
											queryExecutor.FillIDReferences( big_id_buffer, n1, big_t1_idx, big_t2_idx, 0, table1.ids, t1_idx[0], 1 );
											{
												// For each of the n matches, indexes1 names a row of
												// big_id_buffer and indexes2 names a position in
												// id2Buffer.
												var n = QueryExecutor.Join( big_id_buffer, n1, id2Buffer, n2, indexes1, indexes2 );
												for(var b = 0; b < n; ++b) {
													var i1 = indexes1[b];
													// Example: if a matched row maps back to id1Buffer
													// position 1 and its partner is id2Buffer position
													// 0, then j = 1 and k = 0, and f gets id1Buffer[1]
													// with table1.data[t1_idx[0][1]].
													var j = big_t2_idx[i1,0];
													var k = indexes2[b];
													// Components are passed by ref into the tables' data
													// arrays, so changes the processor makes are written
													// straight into table storage.
													f(gs, id1Buffer[j], ref table1.data[t1_idx[0][j]], ref table2.data[t1_idx[1][j]], id2Buffer[k], ref table3.data[t2_idx[0][k]]); 
												}
											}
										} catch (QueryExecutor.HandledException) {
											// An exception already wrapped is passed on as-is, so
											// the outer handler does not report it to the executor
											// a second time.
											throw;
										} catch (Exception e) {
											// Any other failure, including one thrown by f, is
											// reported once and wrapped, and the outer catch then
											// only rethrows it.
											queryExecutor.HandleException( e );
											throw new QueryExecutor.HandledException( e );
										} finally {
											// Join buffers go back to the pool in reverse order of
											// acquisition, whether the pass finished or threw.
											queryExecutor.ReleaseJoinIdxBuffer( big_t2_idx );
											queryExecutor.ReleaseJoinIdxBuffer( big_t1_idx );
											queryExecutor.ReleaseIdxBuffer( indexes2 );
											queryExecutor.ReleaseIdxBuffer( indexes1 );
											queryExecutor.ReleaseIDBuffer( big_id_buffer );
										}
									}
								} catch (QueryExecutor.HandledException) {
									throw;
								} catch (Exception e) {
									queryExecutor.HandleException( e );
									throw new QueryExecutor.HandledException( e );
								} finally {
									// The gather buffers are released last and in reverse order.
									// They are released even when the join stage threw.
									queryExecutor.ReleaseIDBuffer( id2Buffer );
									queryExecutor.ReleaseIDBuffer( id1Buffer );
									queryExecutor.ReleaseIdxBufferList( t2_idx, 1 );
									queryExecutor.ReleaseIdxBufferList( t1_idx, 2 );
								}
							}
							
							/// <summary>
							/// Receives the ids of the first and second entity plus refs to their
							/// three components for each matched pair.
							/// </summary>
							public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1); 
							
						}
						
						/// <summary>
						/// Chain link for a third entity whose ID is matched against a key read
						/// from the second entity's E2C1 component.
						/// </summary>
						public class Entity3JoinTo2By1<TS3> where TS3 : new() {
							public E2Components1c<E2C1> e2c;
							public Func<TS2,Table<E2C1>> joinTable; 
							/// <summary>
							/// Maps an E2C1 component to the ulong that the third join pass
							/// compares with third-entity IDs.
							/// </summary>
							public Func<E2C1,ulong> key; 

							public Entity3JoinTo2By1(E2Components1c<E2C1> e2c, Func<TS2,Table<E2C1>> joinTable, Func<E2C1,ulong> key ) {
								this.e2c = e2c;
								this.joinTable = joinTable;
								this.key = key;
							}

							/// <summary>
							/// Picks the third entity's single component table, which completes a
							/// chain that Prepare can run.
							/// </summary>
							public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1 ) where E3C1 : IComponent, new() {
								return new E3Components1c<E3C1>(this, table1);
							}
							
							public class E3Components1c<E3C1> where E3C1 : IComponent, new() {
								public Entity3JoinTo2By1<TS3> parent;
								public Func<TS3, Table<E3C1>> table1;
								
								public E3Components1c(Entity3JoinTo2By1<TS3> parent, Func<TS3, Table<E3C1>> table1 ) {
									this.parent = parent;
									this.table1 = table1;
								}
								
								public Prepared Prepare( QueryExecutor queryExecutor) {
									return new Prepared(queryExecutor, this);
								} 
								
								/// <summary>
								/// Executes the three-entity query in two join passes: first to
								/// second by ID, then the joined pairs to the third by the key
								/// delegate.
								/// </summary>
								public class Prepared {
									public QueryExecutor queryExecutor;
									public E3Components1c<E3C1> e3c;

									IEnumerator<int>[] e1iter;
									ulong[][] tables1id;
									IndexEnumerator<E1C1> e1c1iter;
									IndexEnumerator<E1C2> e1c2iter;
									
									IEnumerator<int>[] e2iter;
									ulong[][] tables2id;
									IndexEnumerator<E2C1> e2c1iter;
									
									IEnumerator<int>[] e3iter;
									ulong[][] tables3id;
									IndexEnumerator<E3C1> e3c1iter;
									
									/// <summary>
									/// Sets up the same enumerators as the two-entity version, plus
									/// a one-table iterator set for the third entity.
									/// </summary>
									public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
										this.queryExecutor = queryExecutor;
										this.e3c = e3c;
										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
										e1iter = new IEnumerator<int>[2];
										tables1id = new ulong[2][];
										e1c1iter = new IndexEnumerator<E1C1>();
										e1iter[0] = e1c1iter;
										e1c2iter = new IndexEnumerator<E1C2>();
										e1iter[1] = e1c2iter;
										
										e2iter = new IEnumerator<int>[1];
										tables2id = new ulong[1][];
										e2c1iter = new IndexEnumerator<E2C1>();
										e2iter[0] = e2c1iter;
										
										e3iter = new IEnumerator<int>[1];
										tables3id = new ulong[1][];
										e3c1iter = new IndexEnumerator<E3C1>();
										e3iter[0] = e3c1iter;
									}

									/// <summary>
									/// All four tables must yield a row before any buffer is taken;
									/// otherwise Exec returns without calling f.
									/// </summary>
									public void Exec<GS>( GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f ) {
										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
										var table1 = e1c.table1(ts1);
										tables1id[0] = table1.ids;
										e1c1iter.Reset( table1 );
										if(!e1c1iter.MoveNext()) return;
										var table2 = e1c.table2(ts1);
										tables1id[1] = table2.ids;
										e1c2iter.Reset( table2 );
										if(!e1c2iter.MoveNext()) return;
										
										var table3 = e2c.table1(ts2);
										tables2id[0] = table3.ids;
										e2c1iter.Reset( table3 );
										if(!e2c1iter.MoveNext()) return;
										
										var table4 = e3c.table1(ts3);
										tables3id[0] = table4.ids;
										e3c1iter.Reset( table4 );
										if(!e3c1iter.MoveNext()) return;
										
										var t1_idx = queryExecutor.GetIdxBufferList(2);
										var t2_idx = queryExecutor.GetIdxBufferList(1);
										var t3_idx = queryExecutor.GetIdxBufferList(1);

										var id1Buffer = queryExecutor.GetIDBuffer();
										var id2Buffer = queryExecutor.GetIDBuffer();
										var id3Buffer = queryExecutor.GetIDBuffer();
										try {
											var n1 = QueryExecutor.GatherEntity( id1Buffer, t1_idx, tables1id, e1iter ) ;
											var n2 = QueryExecutor.GatherEntity( id2Buffer, t2_idx, tables2id, e2iter );
											// n3 counts the gathered third entities, and
											// t3_idx[0][k1] is the row in table4 for id3Buffer
											// position k1.
											var n3 = QueryExecutor.GatherEntity( id3Buffer, t3_idx, tables3id, e3iter );
											if((n1+n2+n3) > 0) {
												var big_id_buffer = queryExecutor.GetIDBuffer();
												var indexes1 = queryExecutor.GetIdxBuffer();
												var indexes2 = queryExecutor.GetIdxBuffer();
												var big_t1_idx = queryExecutor.GetJoinIdxBuffer();
												var big_t2_idx = queryExecutor.GetJoinIdxBuffer();
												try {
													// The first pass runs exactly as in the two-entity
													// Exec: column 0 is seeded with id1Buffer positions
													// and the first-entity IDs are laid out for joining.
													for(var n = 0; n < n1; ++n) big_t1_idx[n,0] = n;
													queryExecutor.FillIDReferences( big_id_buffer, n1, big_t1_idx, big_t2_idx, 0, table1.ids, t1_idx[0], 1 );
													{
														// k is the number of first/second pairs that matched
														// by ID.
														var k = QueryExecutor.Join( big_id_buffer, n1, id2Buffer, n2, indexes1, indexes2 );
														for(var n = 0; n < k; ++n) {
															var i1 = indexes1[n];
															// big_t1_idx is reused to hold one row per matched
															// pair: column 0 is the id1Buffer position and
															// column 1 is the id2Buffer position. Its identity
															// seed from the first pass is no longer needed.
															big_t1_idx[n, 0] = big_t2_idx[i1,0];
															big_t1_idx[n,1] = indexes2[n];
														}
														// Column 1 now selects each pair's second entity,
														// whose E2C1 row (table3.data via t2_idx[0]) goes
														// through the key delegate to produce the value
														// joined in the next pass. The final 2 matches the
														// two columns each row now carries.
														queryExecutor.FillReferences<E2C1>( big_id_buffer, k, big_t1_idx, big_t2_idx, 1, table3.data, t2_idx[0], e3c.parent.key, 2 );
														// m counts the pairs that also matched a third
														// entity. indexes1 and indexes2 are overwritten, so
														// the first pass's results in them are gone by now.
														var m = QueryExecutor.Join( big_id_buffer, k, id3Buffer, n3, indexes1, indexes2 );
														for(var n = 0; n < m; ++n) {
															var i1 = indexes1[n];
															// A matched row resolves to i and j in id1Buffer and
															// id2Buffer through big_t2_idx, which FillReferences
															// filled with both columns, and to k1 in id3Buffer.
															var i = big_t2_idx[i1,0];
															var j = big_t2_idx[i1,1];
															var k1 = indexes2[n];
															f(gs, id1Buffer[i], ref table1.data[t1_idx[0][i]], ref table2.data[t1_idx[1][i]], id2Buffer[j], ref table3.data[t2_idx[0][j]], id3Buffer[k1], ref table4.data[t3_idx[0][k1]]); 
														}
													}
												} catch (QueryExecutor.HandledException) {
													throw;
												} catch (Exception e) {
													queryExecutor.HandleException( e );
													throw new QueryExecutor.HandledException( e );
												} finally {
													queryExecutor.ReleaseJoinIdxBuffer( big_t2_idx );
													queryExecutor.ReleaseJoinIdxBuffer( big_t1_idx );
													queryExecutor.ReleaseIdxBuffer( indexes2 );
													queryExecutor.ReleaseIdxBuffer( indexes1 );
													queryExecutor.ReleaseIDBuffer( big_id_buffer );
												}
											}
										} catch (QueryExecutor.HandledException) {
											throw;
										} catch (Exception e) {
											queryExecutor.HandleException( e );
											throw new QueryExecutor.HandledException( e );
										} finally {
											// The three gather buffers and three index lists are
											// released in reverse order, and each list count
											// matches its Get call.
											queryExecutor.ReleaseIDBuffer( id3Buffer );
											queryExecutor.ReleaseIDBuffer( id2Buffer );
											queryExecutor.ReleaseIDBuffer( id1Buffer );
											queryExecutor.ReleaseIdxBufferList( t3_idx, 1 );
											queryExecutor.ReleaseIdxBufferList( t2_idx, 1 );
											queryExecutor.ReleaseIdxBufferList( t1_idx, 2 );
										}
									}

									/// <summary>
									/// Receives the ids and component refs for the first, second
									/// and third entity of each matched triple.
									/// </summary>
									public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1); 
								}
							}
						}
					}
					
					public partial class E2Components2cc<E2C1,E2C2> where E2C1 : IComponent,new() where E2C2 : IComponent,new() {
						/// <summary>
						/// Second-entity variant with two component tables, both resolved from the
						/// TS2 state on each Exec.
						/// </summary>
						public E2Components2cc(Entity2JoinTo1ByID<TS2> parent, Func<TS2,Table<E2C1> > table1, Func<TS2,Table<E2C2> > table2) {
							this.parent = parent;
							this.table1 = table1;
							this.table2 = table2;
						}
						public Prepared Prepare( QueryExecutor queryExecutor) {
							return new Prepared(queryExecutor, this);
						} 
						/// <summary>
						/// Here the third-level key is read from the E2C2 component, not E2C1.
						/// </summary>
						public Entity3JoinTo2By2<TS3> Join<TS3>( Func<TS2,Table<E2C2> > joinTable, Func<E2C2,ulong> key ) where TS3 : new() {
							return new Entity3JoinTo2By2<TS3>(this, joinTable, key);
						}
						public Entity2JoinTo1ByID<TS2> parent; 
						public Func<TS2,Table<E2C1> > table1; 
						public Func<TS2,Table<E2C2> > table2; 
					
						/// <summary>
						/// Same two-pass ID join as the one-component version, but each second
						/// entity carries two tables, so t2_idx holds two row lists.
						/// </summary>
						public class Prepared {
							public QueryExecutor queryExecutor;
							
							public E2Components2cc<E2C1,E2C2> e2c;
							IEnumerator<int>[] e1iter;
							ulong[][] tables1id;
							IndexEnumerator<E1C1> e1c1iter;
							IndexEnumerator<E1C2> e1c2iter;
							
							IEnumerator<int>[] e2iter;
							ulong[][] tables2id;
							IndexEnumerator<E2C1> e2c1iter;
							IndexEnumerator<E2C2> e2c2iter;
							
							public Prepared(QueryExecutor queryExecutor, E2Components2cc<E2C1,E2C2> e2c) {
								this.queryExecutor = queryExecutor;
								this.e2c = e2c;
								var e1c = e2c.parent.e1c;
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
							}
							
							/// <summary>
							/// Exec returns early if any of the four tables has no first row.
							/// </summary>
							public void Exec<GS>( GS gs, TS1 ts1, TS2 ts2, Processor<GS> f ) {
								var e1c = e2c.parent.e1c;
								var table1 = e1c.table1(ts1);
								tables1id[0] = table1.ids;
								e1c1iter.Reset( table1 );
								if(!e1c1iter.MoveNext()) return;
								var table2 = e1c.table2(ts1);
								tables1id[1] = table2.ids;
								e1c2iter.Reset( table2 );
								if(!e1c2iter.MoveNext()) return;
								
								var table3 = e2c.table1(ts2);
								tables2id[0] = table3.ids;
								e2c1iter.Reset( table3 );
								if(!e2c1iter.MoveNext()) return;
								// table4 is the second entity's E2C2 table, and its row for
								// id2Buffer position k is t2_idx[1][k].
								var table4 = e2c.table2(ts2);
								tables2id[1] = table4.ids;
								e2c2iter.Reset( table4 );
								if(!e2c2iter.MoveNext()) return;
								
								var t1_idx = queryExecutor.GetIdxBufferList(2);
								var t2_idx = queryExecutor.GetIdxBufferList(2);

								var id1Buffer = queryExecutor.GetIDBuffer();
								var id2Buffer = queryExecutor.GetIDBuffer();
								try {
									var n1 = QueryExecutor.GatherEntity( id1Buffer, t1_idx, tables1id, e1iter );
									var n2 = QueryExecutor.GatherEntity( id2Buffer, t2_idx, tables2id, e2iter );
									// From here on the join follows the one-component Exec; only
									// the call to f adds the E2C2 ref.
									if((n1 + n2) > 0) {
										var big_id_buffer = queryExecutor.GetIDBuffer();
										var indexes1 = queryExecutor.GetIdxBuffer();
										var indexes2 = queryExecutor.GetIdxBuffer();
										var big_t1_idx = queryExecutor.GetJoinIdxBuffer();
										var big_t2_idx = queryExecutor.GetJoinIdxBuffer();
										try {
											for(var n = 0; n < n1; ++n) big_t1_idx[n,0] = n;
											queryExecutor.FillIDReferences( big_id_buffer, n1, big_t1_idx, big_t2_idx, 0, table1.ids, t1_idx[0], 1 );
											{
												var n = QueryExecutor.Join( big_id_buffer, n1, id2Buffer, n2, indexes1, indexes2 );
												for(var b = 0; b < n; ++b) {
													var i1 = indexes1[b];
													var j = big_t2_idx[i1,0];
													var k = indexes2[b];
													f(gs, id1Buffer[j], ref table1.data[t1_idx[0][j]], ref table2.data[t1_idx[1][j]], id2Buffer[k], ref table3.data[t2_idx[0][k]], ref table4.data[t2_idx[1][k]]); 
												}
											}
										} catch (QueryExecutor.HandledException) {
											throw;
										} catch (Exception e) {
											queryExecutor.HandleException( e );
											throw new QueryExecutor.HandledException( e );
										} finally {
											queryExecutor.ReleaseJoinIdxBuffer( big_t2_idx );
											queryExecutor.ReleaseJoinIdxBuffer( big_t1_idx );
											queryExecutor.ReleaseIdxBuffer( indexes2 );
											queryExecutor.ReleaseIdxBuffer( indexes1 );
											queryExecutor.ReleaseIDBuffer( big_id_buffer );
										}
									}
								} catch (QueryExecutor.HandledException) {
									throw;
								} catch (Exception e) {
									queryExecutor.HandleException( e );
									throw new QueryExecutor.HandledException( e );
								} finally {
									queryExecutor.ReleaseIDBuffer( id2Buffer );
									queryExecutor.ReleaseIDBuffer( id1Buffer );
									queryExecutor.ReleaseIdxBufferList( t2_idx, 2 );
									queryExecutor.ReleaseIdxBufferList( t1_idx, 2 );
								}
							}
							
							/// <summary>
							/// Receives the first entity's ID and two component refs, then the
							/// second entity's ID and its E2C1 and E2C2 refs.
							/// </summary>
							public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2); 
						}
						
						public partial class Entity3JoinTo2By2<TS3> where TS3 : new() {
							/// <summary>
							/// The E2Components2cc chain this third level hangs from; Prepared
							/// reaches the first- and second-entity tables through it.
							/// </summary>
							public E2Components2cc<E2C1,E2C2> e2c;
							public Func<TS2,Table<E2C2>> joinTable; 
							/// <summary>
							/// Maps an E2C2 component to the ulong compared with third-entity IDs.
							/// </summary>
							public Func<E2C2,ulong> key; 

							public Entity3JoinTo2By2(E2Components2cc<E2C1,E2C2> e2c, Func<TS2,Table<E2C2>> joinTable, Func<E2C2,ulong> key ) {
								this.e2c = e2c;
								this.joinTable = joinTable;
								this.key = key;
							}
					
							public E3Components1c<E3C1> Components<E3C1>(Func< TS3, Table<E3C1> > table1 ) where E3C1 : IComponent, new() {
								return new E3Components1c<E3C1>(this, table1);
							}
							
							public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
								public Entity3JoinTo2By2<TS3> parent;
								public Func<TS3, Table<E3C1>> table1;
								
								/// <summary>
								/// Captures the third entity's table selector; tables are resolved
								/// only when the query executes.
								/// </summary>
								public E3Components1c(Entity3JoinTo2By2<TS3> parent, Func<TS3, Table<E3C1>> table1 ) {
									this.parent = parent;
									this.table1 = table1;
								}
								
								/// <summary>
								/// Returns a new Prepared bound to this chain and executor, with
								/// its own enumerators.
								/// </summary>
								public Prepared Prepare( QueryExecutor queryExecutor) {
									return new Prepared(queryExecutor, this);
								} 
								
								public partial class Prepared {
									public QueryExecutor queryExecutor;

									public E3Components1c<E3C1> e3c;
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
									
									/// <summary>
									/// Enumerators follow the same layout as the other three-entity
									/// Prepared, except that the second entity has two iterators.
									/// </summary>
									public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c) {
										this.queryExecutor = queryExecutor;
										this.e3c = e3c;
										var e2c = e3c.parent.e2c;
										var e1c = e2c.parent.e1c;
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
										
										// The third entity reads one table, so its iterator array
										// and ID array have a single slot.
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
