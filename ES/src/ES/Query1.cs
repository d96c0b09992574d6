/*
 * Builds and runs prepared entity queries over component tables. Builder objects keep, for each
 * entity, functions that pick each component table out of a state object (TS1, TS2, TS3) plus any
 * join key, and Prepare binds them to a QueryExecutor with reusable enumerators. Exec fetches each
 * table, returns early when an enumerator yields no first row, and then has GatherEntity collect
 * entity ids and per-table row indexes into buffers rented from the executor. Joined queries turn
 * entity-1 rows into reference ids, match them against the next entity's ids with
 * QueryExecutor.Join, and pass each matched combination to the caller's Processor by ref. Rented
 * buffers go back to the executor in finally blocks, and an exception goes to HandleException once
 * before it is wrapped in HandledException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime;
using System.Reflection.Emit;
namespace ES {
public partial class Query {
	public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
	{
		public partial class E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5> where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() where E1C4 : IComponent, new() where E1C5 : IComponent, new()
		{
			public partial class Entity2JoinTo1ByID<TS2> where TS2 : new()
			{
				public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
				{
					public partial class Entity3JoinTo1By1<TS3> where TS3 : new()
					{
						public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
						{
							public partial class Prepared
							{
								/// <summary>
								/// Receives one matched triple: the ids of entities 1, 2 and 3 and
								/// their components by ref, so writes made in the callback land in
								/// the tables' data.
								/// </summary>
								public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4, ref E1C5 e1c5, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);
								/// <summary>
								/// Runs a three-entity query: entity 2 is matched using entity 1's
								/// ids, then entity 3 by a key read from entity 1's first
								/// component. gs is passed through to f unchanged.
								/// </summary>
								public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
								{
									// Walks back up the builder chain to reach entity 1's table
									// selectors.
									E1Components5ccccc<E1C1, E1C2, E1C3, E1C4, E1C5> e1c = e3c.parent.e2c.parent.e1c;
									Table <E1C1> table1 = e1c.table1(ts1);
									// Each table's ids array goes into its component's slot, so
									// GatherEntity pairs the k-th enumerator with the k-th ids
									// array.
									tables1id[0] = table1.ids;
									e1c1iter.Reset(table1);
									// If this enumerator yields nothing, Exec returns before
									// renting any buffer and f is never called; otherwise the
									// enumerator is left on its first row when GatherEntity
									// receives it.
									if (!e1c1iter.MoveNext()) return;
									Table <E1C2> table2 = e1c.table2(ts1);
									tables1id[1] = table2.ids;
									e1c2iter.Reset(table2);
									if (!e1c2iter.MoveNext()) return;
									Table <E1C3> table3 = e1c.table3(ts1);
									tables1id[2] = table3.ids;
									e1c3iter.Reset(table3);
									if (!e1c3iter.MoveNext()) return;
									Table <E1C4> table4 = e1c.table4(ts1);
									tables1id[3] = table4.ids;
									e1c4iter.Reset(table4);
									if (!e1c4iter.MoveNext()) return;
									Table <E1C5> table5 = e1c.table5(ts1);
									tables1id[4] = table5.ids;
									e1c5iter.Reset(table5);
									if (!e1c5iter.MoveNext()) return;
									Table <E2C1> table21 = e3c.parent.e2c.table1(ts2);
									tables2id[0] = table21.ids;
									e2c1iter.Reset(table21);
									if (!e2c1iter.MoveNext()) return;
									Table <E3C1> table31 = e3c.table1(ts3);
									tables3id[0] = table31.ids;
									e3c1iter.Reset(table31);
									if (!e3c1iter.MoveNext()) return;
									// Holds one index array per component. After gathering,
									// idx_1[k][i] is the row in entity 1's k-th table for gathered
									// entity i, as the f call below reads it.
									int[][] idx_1 = queryExecutor.GetIdxBufferList(5);
									int[][] idx_2 = queryExecutor.GetIdxBufferList(1);
									int[][] idx_3 = queryExecutor.GetIdxBufferList(1);
									ulong[] e1ids = queryExecutor.GetIDBuffer();
									ulong[] e2ids = queryExecutor.GetIDBuffer();
									ulong[] e3ids = queryExecutor.GetIDBuffer();
									try {
										// GatherEntity fills the id buffer and index lists and
										// returns how many entities it gathered; these counts
										// bound every later loop.
										int count1 = QueryExecutor.GatherEntity(e1ids, idx_1, tables1id, e1iter);
										int count2 = QueryExecutor.GatherEntity(e2ids, idx_2, tables2id, e2iter);
										int count3 = QueryExecutor.GatherEntity(e3ids, idx_3, tables3id, e3iter);
										// The join stage runs when any of the three counts is
										// nonzero. A side with no entries reaches Join as a zero
										// length.
										if (count1 + count2 + count3 > 0) {
											ulong[] refids_1 = queryExecutor.GetIDBuffer();
											int[] fromidx_1d = queryExecutor.GetIdxBuffer();
											int[] toidx_1d = queryExecutor.GetIdxBuffer();
											int[,] fromidx_1 = queryExecutor.GetJoinIdxBuffer();
											int[,] toidx_1 = queryExecutor.GetJoinIdxBuffer();
											try {
												// Seeds column 0 of each reference row with its
												// entity-1 position, so matches can be traced back
												// to e1ids after joining.
												for (int i = 0; i < count1; i++)
													fromidx_1[i, 0] = i;
												// The first-stage references come from entity 1's
												// ids. The last argument equals the number of
												// fromidx_1 columns in use: one here, two before the
												// second join.
												queryExecutor.FillIDReferences(refids_1, count1, fromidx_1, toidx_1, 0, table1.ids, idx_1[0], 1);
												// Join returns the number of matches. For match i,
												// fromidx_1d[i] is a reference row and toidx_1d[i]
												// is a position in e2ids.
												int seq_1 = QueryExecutor.Join(refids_1, count1, e2ids, count2, fromidx_1d, toidx_1d);
												// Rebuilds fromidx_1 as pairs. For example, if match
												// i paired reference row 2 with e2ids position 5,
												// column 0 becomes toidx_1[2, 0], the entity-1 row
												// behind reference 2, and column 1 becomes 5.
												for (int i = 0; i < seq_1; i++) {
													int idx = fromidx_1d[i];
													fromidx_1[i, 0] = toidx_1[idx, 0];
													fromidx_1[i, 1] = toidx_1d[i];
												}
												// Second-stage references apply entity 3's join key
												// to entity 1's first component, read through
												// idx_1[0], for each of the seq_1 pairs.
												queryExecutor.FillReferences(refids_1, seq_1, fromidx_1, toidx_1, 0, table1.data, idx_1[0], e3c.parent.key, 2);
												// fromidx_1d and toidx_1d are reused here, because
												// the loop above already copied their first-join
												// contents into fromidx_1.
												int seq_2 = QueryExecutor.Join(refids_1, seq_1, e3ids, count3, fromidx_1d, toidx_1d);
												for (int i = 0; i < seq_2; i++) {
													int idx = fromidx_1d[i];
													// Row idx of toidx_1 holds the entity-1 and entity-2
													// positions of the pair behind this match, and
													// toidx_1d[i] holds its entity-3 position.
													int fIdx1 = toidx_1[idx, 0];
													int fIdx2 = toidx_1[idx, 1];
													int tIdx1 = toidx_1d[i];
													// Each component is passed by ref into table data at
													// the row gathered for that entity, so changes made
													// by f persist in the tables.
													f(gs, e1ids[fIdx1], ref table1.data[idx_1[0][fIdx1]], ref table2.data[idx_1[1][fIdx1]], ref table3.data[idx_1[2][fIdx1]], ref table4.data[idx_1[3][fIdx1]], ref table5.data[idx_1[4][fIdx1]], e2ids[fIdx2], ref table21.data[idx_2[0][fIdx2]], e3ids[tIdx1], ref table31.data[idx_3[0][tIdx1]]);
												}
											} catch (QueryExecutor.HandledException) {
												// Already reported further in, so it is rethrown as
												// is; this keeps the outer catch from calling
												// HandleException a second time.
												throw;
											} catch (Exception ex) {
												// Any other exception, including one thrown by f, is
												// reported once and then wrapped, so outer handlers
												// rethrow it without reporting again.
												queryExecutor.HandleException(ex);
												throw new QueryExecutor.HandledException(ex);
											} finally {
												// Join buffers are returned here even when f throws.
												// They are released before the outer finally returns
												// the gather buffers.
												queryExecutor.ReleaseJoinIdxBuffer(toidx_1);
												queryExecutor.ReleaseJoinIdxBuffer(fromidx_1);
												queryExecutor.ReleaseIdxBuffer(toidx_1d);
												queryExecutor.ReleaseIdxBuffer(fromidx_1d);
												queryExecutor.ReleaseIDBuffer(refids_1);
											}
										}
									} catch (QueryExecutor.HandledException) {
										// A wrapped exception from the join stage passes straight
										// through here.
										throw;
									} catch (Exception ex) {
										queryExecutor.HandleException(ex);
										throw new QueryExecutor.HandledException(ex);
									} finally {
										queryExecutor.ReleaseIDBuffer(e3ids);
										queryExecutor.ReleaseIDBuffer(e2ids);
										queryExecutor.ReleaseIDBuffer(e1ids);
										// These counts match the ones passed to GetIdxBufferList
										// above (1, 1 and 5).
										queryExecutor.ReleaseIdxBufferList(idx_3, 1);
										queryExecutor.ReleaseIdxBufferList(idx_2, 1);
										queryExecutor.ReleaseIdxBufferList(idx_1, 5);
									}
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Entity-1 builder for three component tables, where filter1 limits rows of the first
		/// table. Join starts a two-entity query keyed by a value from the third component, and
		/// Prepare starts a single-entity query.
		/// </summary>
		public class E1Components3tcc<E1C1, E1C2, E1C3> where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new()
		{
			public Entity1JoinTo0By0<TS1> parent;
			public Func<TS1, Table<E1C1>> table1;
			public Func<E1C1, int, bool> filter1;
			public Func<TS1, Table<E1C2>> table2;
			public Func<TS1, Table<E1C3>> table3;
			public E1Components3tcc(Entity1JoinTo0By0<TS1> parent, Func<TS1, Table<E1C1>> table1, Func<E1C1, int, bool> filter1, Func<TS1, Table<E1C2>> table2, Func<TS1, Table<E1C3>> table3)
			{
				this.parent = parent;
				this.table1 = table1;
				this.filter1 = filter1;
				this.table2 = table2;
				this.table3 = table3;
			}
			/// <summary>
			/// key maps an E1C3 component to the ulong that is matched against entity 2's ids.
			/// </summary>
			public Entity2JoinTo1By3<TS2> Join<TS2>(Func<TS1, Table<E1C3>> joinTable, Func<E1C3, ulong> key) where TS2 : new()
			{
				return new Entity2JoinTo1By3<TS2>(this, joinTable, key);
			}
			/// <summary>
			/// Carries entity 1's builder and join key into the entity-2 stage, where Components
			/// names entity 2's table.
			/// </summary>
			public class Entity2JoinTo1By3<TS2> where TS2 : new()
			{
				public E1Components3tcc<E1C1, E1C2, E1C3> e1c;
				public Func<TS1, Table<E1C3>> joinTable;
				public Func<E1C3, ulong> key;
				public Entity2JoinTo1By3(E1Components3tcc<E1C1, E1C2, E1C3> e1c, Func<TS1, Table<E1C3>> joinTable, Func<E1C3, ulong> key)
				{
					this.e1c = e1c;
					this.joinTable = joinTable;
					this.key = key;
				}
				public E2Components1c<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new()
				{
					return new E2Components1c<E2C1>(this, table1);
				}
				public class E2Components1c<E2C1> where E2C1 : IComponent, new()
				{
					public Entity2JoinTo1By3<TS2> parent;
					public Func<TS2, Table<E2C1>> table1;
					public E2Components1c(Entity2JoinTo1By3<TS2> parent, Func<TS2, Table<E2C1>> table1)
					{
						this.parent = parent;
						this.table1 = table1;
					}
					public Prepared Prepare(QueryExecutor queryExecutor)
					{
						return new Prepared(queryExecutor, this);
					}
					/// <summary>
					/// Keeps one enumerator per table and the ids slots across Exec calls. Each
					/// Exec overwrites them, so one instance serves one Exec at a time.
					/// </summary>
					public class Prepared
					{
						public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ulong e2id, ref E2C1 e2c1);
						public QueryExecutor queryExecutor;
						public E2Components1c<E2C1> e2c;
						private IEnumerator<int>[] e1iter;
						private ulong[][] tables1id;
						private FilteredTimeIndexEnumerator<E1C1> e1c1iter;
						private IndexEnumerator<E1C2> e1c2iter;
						private IndexEnumerator<E1C3> e1c3iter;
						private IEnumerator<int>[] e2iter;
						private ulong[][] tables2id;
						private IndexEnumerator<E2C1> e2c1iter;
						/// <summary>
						/// Each enumerator is stored twice: in a typed field for Reset, and in
						/// e1iter or e2iter at its component's slot for GatherEntity. Only the
						/// first entity-1 table gets a FilteredTimeIndexEnumerator built with
						/// filter1.
						/// </summary>
						public Prepared(QueryExecutor queryExecutor, E2Components1c<E2C1> e2c)
						{
							this.queryExecutor = queryExecutor;
							this.e2c = e2c;
							E1Components3tcc<E1C1, E1C2, E1C3> e1c = e2c.parent.e1c;
							this.e1iter = new IEnumerator<int>[3];
							this.tables1id = new ulong[3][];
							this.e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
							this.e1iter[0] = this.e1c1iter;
							this.e1c2iter = new IndexEnumerator<E1C2>();
							this.e1iter[1] = this.e1c2iter;
							this.e1c3iter = new IndexEnumerator<E1C3>();
							this.e1iter[2] = this.e1c3iter;
							this.e2iter = new IEnumerator<int>[1];
							this.tables2id = new ulong[1][];
							this.e2c1iter = new IndexEnumerator<E2C1>();
							this.e2iter[0] = this.e2c1iter;
						}
						/// <summary>
						/// Runs a two-entity query. time reaches only the filtered first-table
						/// enumerator, and entity 2 is matched by the key taken from entity 1's
						/// third component.
						/// </summary>
						public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, int time, Processor<GS> f)
						{
							E1Components3tcc<E1C1, E1C2, E1C3> e1c = e2c.parent.e1c;
							Table < E1C1 > table1 = e1c.table1(ts1);
							this.tables1id[0] = table1.ids;
							// Only this enumerator is reset with time; the other tables are reset
							// without it.
							this.e1c1iter.Reset(table1, time);
							if (!this.e1c1iter.MoveNext()) return;
							Table < E1C2 > table2 = e1c.table2(ts1);
							this.tables1id[1] = table2.ids;
							this.e1c2iter.Reset(table2);
							if (!this.e1c2iter.MoveNext()) return;
							Table < E1C3 > table3 = e1c.table3(ts1);
							this.tables1id[2] = table3.ids;
							this.e1c3iter.Reset(table3);
							if (!this.e1c3iter.MoveNext()) return;
							Table < E2C1 > table21 = e2c.table1(ts2);
							this.tables2id[0] = table21.ids;
							this.e2c1iter.Reset(table21);
							// Returning here, before any buffer is rented, means no finally block
							// has anything to release.
							if (!this.e2c1iter.MoveNext()) return;
							int[][]  idx_1 = this.queryExecutor.GetIdxBufferList(3);
							int[][]  idx_2 = this.queryExecutor.GetIdxBufferList(1);
							ulong[]  e1ids = this.queryExecutor.GetIDBuffer();
							ulong[]  e2ids = this.queryExecutor.GetIDBuffer();
							try {
								int count1 = QueryExecutor.GatherEntity(e1ids, idx_1, this.tables1id, this.e1iter);
								int count2 = QueryExecutor.GatherEntity(e2ids, idx_2, this.tables2id, this.e2iter);
								// Both counts feed Join, which receives a zero length for an empty
								// side.
								if (count1 + count2 > 0) {
									ulong[]  refids_1 = this.queryExecutor.GetIDBuffer();
									int[]  fromidx_1d = this.queryExecutor.GetIdxBuffer();
									int[]  toidx_1d = this.queryExecutor.GetIdxBuffer();
									int[,]  fromidx_1 = this.queryExecutor.GetJoinIdxBuffer();
									int[,]  toidx_1 = this.queryExecutor.GetJoinIdxBuffer();
									try {
										for (int i = 0; i < count1; i++)
											fromidx_1[i, 0] = i;
										// Keys are read from table3.data through idx_1[2], because
										// the join key comes from the third component; one column
										// of fromidx_1 is in use.
										this.queryExecutor.FillReferences(refids_1, count1, fromidx_1, toidx_1, 0, table3.data, idx_1[2], e2c.parent.key, 1);
										int seq_1 = QueryExecutor.Join(refids_1, count1, e2ids, count2, fromidx_1d, toidx_1d);
										// With a single join, toidx_1[idx, 0] gives the entity-1
										// position directly, so no pair rebuild is needed before
										// calling f.
										for (int i = 0; i < seq_1; i++) {
											int idx = fromidx_1d[i];
											int fIdx1 = toidx_1[idx, 0];
											int tIdx1 = toidx_1d[i];
											f(gs, e1ids[fIdx1], ref table1.data[idx_1[0][fIdx1]], ref table2.data[idx_1[1][fIdx1]], ref table3.data[idx_1[2][fIdx1]], e2ids[tIdx1], ref table21.data[idx_2[0][tIdx1]]);
										}
									} catch (QueryExecutor.HandledException) {
										throw;
									} catch (Exception ex) {
										this.queryExecutor.HandleException(ex);
										throw new QueryExecutor.HandledException(ex);
									} finally {
										this.queryExecutor.ReleaseJoinIdxBuffer(toidx_1);
										this.queryExecutor.ReleaseJoinIdxBuffer(fromidx_1);
										this.queryExecutor.ReleaseIdxBuffer(toidx_1d);
										this.queryExecutor.ReleaseIdxBuffer(fromidx_1d);
										this.queryExecutor.ReleaseIDBuffer(refids_1);
									}
								}
							} catch (QueryExecutor.HandledException) {
								// A HandledException from the join stage is passed on untouched,
								// so it is reported only once.
								throw;
							} catch (Exception ex) {
								this.queryExecutor.HandleException(ex);
								throw new QueryExecutor.HandledException(ex);
							} finally {
								this.queryExecutor.ReleaseIDBuffer(e2ids);
								this.queryExecutor.ReleaseIDBuffer(e1ids);
								this.queryExecutor.ReleaseIdxBufferList(idx_2, 1);
								// These counts match the ones passed to GetIdxBufferList (1 and
								// 3).
								this.queryExecutor.ReleaseIdxBufferList(idx_1, 3);
							}
						}
					}
				}
			}
			/// <summary>
			/// Builds a single-entity query over the three tables with no join.
			/// </summary>
			public Prepared Prepare(QueryExecutor queryExecutor)
			{
				return new Prepared(queryExecutor, this);
			}
			public class Prepared
			{
				public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3);
				public QueryExecutor queryExecutor;
				public E1Components3tcc<E1C1, E1C2, E1C3> e1c;
				private IEnumerator<int>[] e1iter;
				private ulong[][] tables1id;
				/// <summary>
				/// Built with filter1 in the constructor and reset with each Exec's time.
				/// </summary>
				private FilteredTimeIndexEnumerator<E1C1> e1c1iter;
				private IndexEnumerator<E1C2> e1c2iter;
				private IndexEnumerator<E1C3> e1c3iter;
				public Prepared(QueryExecutor queryExecutor, E1Components3tcc<E1C1, E1C2, E1C3> e1c)
				{
					this.queryExecutor = queryExecutor;
					this.e1c = e1c;
					this.e1iter = new IEnumerator<int>[3];
					this.tables1id = new ulong[3][];
					this.e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
					this.e1iter[0] = this.e1c1iter;
					this.e1c2iter = new IndexEnumerator<E1C2>();
					this.e1iter[1] = this.e1c2iter;
					this.e1c3iter = new IndexEnumerator<E1C3>();
					this.e1iter[2] = this.e1c3iter;
				}
				/// <summary>
				/// Single-entity query with no join: f runs once per gathered entity, in gather
				/// order, and time applies through filter1 on the first table only.
				/// </summary>
				public void Exec<GS>(GS gs, TS1 ts1, int time, Processor<GS> f)
				{
					Table < E1C1 > table1 = e1c.table1(ts1);
					this.tables1id[0] = table1.ids;
					this.e1c1iter.Reset(table1, time);
					if (!this.e1c1iter.MoveNext()) return;
					Table < E1C2 > table2 = e1c.table2(ts1);
					this.tables1id[1] = table2.ids;
					this.e1c2iter.Reset(table2);
					if (!this.e1c2iter.MoveNext()) return;
					Table < E1C3 > table3 = e1c.table3(ts1);
					this.tables1id[2] = table3.ids;
					this.e1c3iter.Reset(table3);
					if (!this.e1c3iter.MoveNext()) return;
					int[][]  idx_1 = this.queryExecutor.GetIdxBufferList(3);
					ulong[]  e1ids = this.queryExecutor.GetIDBuffer();
					try {
						int count1 = QueryExecutor.GatherEntity(e1ids, idx_1, this.tables1id, this.e1iter);
						// Here idx_1[k][i] directly indexes table k for the i-th gathered entity,
						// because there is no join to remap positions.
						for (int i = 0; i < count1; i++) {
							f(gs, e1ids[i], ref table1.data[idx_1[0][i]], ref table2.data[idx_1[1][i]], ref table3.data[idx_1[2][i]]);
						}
					} catch (QueryExecutor.HandledException) {
						throw;
					} catch (Exception ex) {
						// Reports any exception from gathering or from f once, then wraps it so
						// callers further out can rethrow it without reporting again.
						this.queryExecutor.HandleException(ex);
						throw new QueryExecutor.HandledException(ex);
					} finally {
						this.queryExecutor.ReleaseIDBuffer(e1ids);
						this.queryExecutor.ReleaseIdxBufferList(idx_1, 3);
					}
				}
			}
		}
		public partial class E1Components4cccc<E1C1, E1C2, E1C3, E1C4> where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() where E1C4 : IComponent, new()
		{
			/// <summary>
			/// Entity-1 builder for four component tables with no filter. It offers a keyed join, a
			/// join without a key function, and a single-entity Prepare.
			/// </summary>
			public Entity1JoinTo0By0<TS1> parent;
			public Func<TS1, Table<E1C1>> table1;
			public Func<TS1, Table<E1C2>> table2;
			public Func<TS1, Table<E1C3>> table3;
			public Func<TS1, Table<E1C4>> table4;
			public E1Components4cccc(Entity1JoinTo0By0<TS1> parent, Func<TS1, Table<E1C1>> table1, Func<TS1, Table<E1C2>> table2, Func<TS1, Table<E1C3>> table3, Func<TS1, Table<E1C4>> table4)
			{
				this.parent = parent;
				this.table1 = table1;
				this.table2 = table2;
				this.table3 = table3;
				this.table4 = table4;
			}
			/// <summary>
			/// Joins on a ulong taken from the fourth component. The parameterless overload below
			/// takes no key function.
			/// </summary>
			public Entity2JoinTo1By4<TS2> Join<TS2>(Func<TS1, Table<E1C4>> joinTable, Func<E1C4, ulong> key) where TS2 : new()
			{
				return new Entity2JoinTo1By4<TS2>(this, joinTable, key);
			}
			public Entity2JoinTo1ByID<TS2> Join<TS2>() where TS2 : new()
			{
				return new Entity2JoinTo1ByID<TS2>(this);
			}
			public partial class Entity2JoinTo1By4<TS2> where TS2 : new()
			{
				public E1Components4cccc<E1C1, E1C2, E1C3, E1C4> e1c;
				public Func<TS1, Table<E1C4>> joinTable;
				public Func<E1C4, ulong> key;
				public Entity2JoinTo1By4(E1Components4cccc<E1C1, E1C2, E1C3, E1C4> e1c, Func<TS1, Table<E1C4>> joinTable, Func<E1C4, ulong> key)
				{
					this.e1c = e1c;
					this.joinTable = joinTable;
					this.key = key;
				}
				public E2Components1c<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new()
				{
					return new E2Components1c<E2C1>(this, table1);
				}
				public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
				{
					public Entity2JoinTo1By4<TS2> parent;
					public Func<TS2, Table<E2C1>> table1;
					public E2Components1c(Entity2JoinTo1By4<TS2> parent, Func<TS2, Table<E2C1>> table1)
					{
						this.parent = parent;
						this.table1 = table1;
					}
					public Prepared Prepare(QueryExecutor queryExecutor)
					{
						return new Prepared(queryExecutor, this);
					}
					public partial class Prepared
					{
						public QueryExecutor queryExecutor;
						public E2Components1c<E2C1> e2c;
						private IEnumerator<int>[] e1iter;
						private ulong[][] tables1id;
						private IndexEnumerator<E1C1> e1c1iter;
						private IndexEnumerator<E1C2> e1c2iter;
						private IndexEnumerator<E1C3> e1c3iter;
						private IndexEnumerator<E1C4> e1c4iter;
						private IEnumerator<int>[] e2iter;
						private ulong[][] tables2id;
						private IndexEnumerator<E2C1> e2c1iter;
						/// <summary>
						/// Same layout as the three-component version, except that all four
						/// entity-1 tables use a plain IndexEnumerator because this builder has no
						/// filter.
						/// </summary>
						public Prepared(QueryExecutor queryExecutor, E2Components1c<E2C1> e2c)
						{
							this.queryExecutor = queryExecutor;
							this.e2c = e2c;
							E1Components4cccc<E1C1, E1C2, E1C3, E1C4> e1c = e2c.parent.e1c;
							this.e1iter = new IEnumerator<int>[4];
							this.tables1id = new ulong[4][];
							this.e1c1iter = new IndexEnumerator<E1C1>();
							this.e1iter[0] = this.e1c1iter;
							this.e1c2iter = new IndexEnumerator<E1C2>();
							this.e1iter[1] = this.e1c2iter;
							this.e1c3iter = new IndexEnumerator<E1C3>();
							this.e1iter[2] = this.e1c3iter;
							this.e1c4iter = new IndexEnumerator<E1C4>();
							this.e1iter[3] = this.e1c4iter;
							this.e2iter = new IEnumerator<int>[1];
							this.tables2id = new ulong[1][];
							this.e2c1iter = new IndexEnumerator<E2C1>();
							this.e2iter[0] = this.e2c1iter;
						}
					}
				}
			}
			public Prepared Prepare(QueryExecutor queryExecutor)
			{
				return new Prepared(queryExecutor, this);
			}
			/// <summary>
			/// Single-entity runner for the four tables; it keeps its enumerators and ids slots
			/// between Exec calls.
			/// </summary>
			public class Prepared
			{
				public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4);
				public QueryExecutor queryExecutor;
				public E1Components4cccc<E1C1, E1C2, E1C3, E1C4> e1c;
				private IEnumerator<int>[] e1iter;
				private ulong[][] tables1id;
				private IndexEnumerator<E1C1> e1c1iter;
				private IndexEnumerator<E1C2> e1c2iter;
				private IndexEnumerator<E1C3> e1c3iter;
				private IndexEnumerator<E1C4> e1c4iter;
				/// <summary>
				/// Each enumerator lives both in its typed field, for Reset, and in e1iter at its
				/// table's slot, for GatherEntity.
				/// </summary>
				public Prepared(QueryExecutor queryExecutor, E1Components4cccc<E1C1, E1C2, E1C3, E1C4> e1c)
				{
					this.queryExecutor = queryExecutor;
					this.e1c = e1c;
					this.e1iter = new IEnumerator<int>[4];
					this.tables1id = new ulong[4][];
					this.e1c1iter = new IndexEnumerator<E1C1>();
					this.e1iter[0] = this.e1c1iter;
					this.e1c2iter = new IndexEnumerator<E1C2>();
					this.e1iter[1] = this.e1c2iter;
					this.e1c3iter = new IndexEnumerator<E1C3>();
					this.e1iter[2] = this.e1c3iter;
					this.e1c4iter = new IndexEnumerator<E1C4>();
					this.e1iter[3] = this.e1c4iter;
				}
				/// <summary>
				/// Unlike the filtered variants, Exec takes no time argument, and every table is
				/// reset the same way.
				/// </summary>
				public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f)
				{
					Table < E1C1 > table1 = e1c.table1(ts1);
					this.tables1id[0] = table1.ids;
					this.e1c1iter.Reset(table1);
					if (!this.e1c1iter.MoveNext()) return;
					Table < E1C2 > table2 = e1c.table2(ts1);
					this.tables1id[1] = table2.ids;
					this.e1c2iter.Reset(table2);
					if (!this.e1c2iter.MoveNext()) return;
					Table < E1C3 > table3 = e1c.table3(ts1);
					this.tables1id[2] = table3.ids;
					this.e1c3iter.Reset(table3);
					if (!this.e1c3iter.MoveNext()) return;
					Table < E1C4 > table4 = e1c.table4(ts1);
					this.tables1id[3] = table4.ids;
					this.e1c4iter.Reset(table4);
					// Any empty table ends Exec here before buffers are rented, so f is not
					// called.
					if (!this.e1c4iter.MoveNext()) return;
					int[][]  idx_1 = this.queryExecutor.GetIdxBufferList(4);
					ulong[]  e1ids = this.queryExecutor.GetIDBuffer();
					try {
						int count1 = QueryExecutor.GatherEntity(e1ids, idx_1, this.tables1id, this.e1iter);
						for (int i = 0; i < count1; i++) {
							// The four ref arguments point into each table's data at the row
							// recorded for entity i.
							f(gs, e1ids[i], ref table1.data[idx_1[0][i]], ref table2.data[idx_1[1][i]], ref table3.data[idx_1[2][i]], ref table4.data[idx_1[3][i]]);
						}
					} catch (QueryExecutor.HandledException) {
						throw;
					} catch (Exception ex) {
						this.queryExecutor.HandleException(ex);
						throw new QueryExecutor.HandledException(ex);
					} finally {
						this.queryExecutor.ReleaseIDBuffer(e1ids);
						// The count 4 matches the GetIdxBufferList call above.
						this.queryExecutor.ReleaseIdxBufferList(idx_1, 4);
					}
				}
			}
		}
	}
}
}
