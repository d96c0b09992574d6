/*
 * Builds and runs component queries over tables taken from per-entity state objects, with optional
 * joins to further entities. Builder types chain together: each holds table selectors and a link
 * to its parent, Components, Join and JoinTo1 add the next level, and Prepare ties the chain to a
 * QueryExecutor and creates the enumerators and id-table slots. Exec reads every table from the
 * state arguments and gathers each entity's matching rows into rented buffers. For joins, it
 * derives keys from one entity's ids or component data and matches them against the next entity's
 * ids. The callback gets ids and ref access to matched components, and buffers return to the
 * executor in finally blocks.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;

namespace ES
{
public partial class Query
{

public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
{
public partial class E1Components2ct<E1C1, E1C2> where E1C1 : IComponent, new() where E1C2 : IComponent, new()
{
/// <summary>
/// Builder one level up. It is kept so the chain can be walked back from later levels.
/// </summary>
public Entity1JoinTo0By0<TS1> parent;
/// <summary>
/// Selects the component-1 table for entity 1 from the state passed to Exec. It is invoked on every
/// Exec, so a different state can yield different tables.
/// </summary>
public Func<TS1, Table<E1C1>> table1;
public Func<TS1, Table<E1C2>> table2;
/// <summary>
/// Row filter handed to the FilteredTimeIndexEnumerator for component 2. It receives the component
/// value and an int, and Exec supplies its time argument alongside.
/// </summary>
public Func<E1C2, int, bool> filter2;
public E1Components2ct(Entity1JoinTo0By0<TS1> parent, Func<TS1, Table<E1C1>> table1, Func<TS1, Table<E1C2>> table2, Func<E1C2, int, bool> filter2)
{
this.parent = parent;
this.table1 = table1;
this.table2 = table2;
this.filter2 = filter2;
}
/// <summary>
/// Creates enumerators and slot arrays once per Prepared, so repeated Exec calls reuse them instead
/// of allocating.
/// </summary>
public Prepared Prepare(QueryExecutor queryExecutor)
{
return new Prepared(queryExecutor, this);
}
/// <summary>
/// Starts a join in which a second entity is matched by a ulong key read from each entity-1
/// component of type E1C2.
/// </summary>
public Entity2JoinTo1By2<TS2> Join<TS2>(Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key) where TS2 : new()
{
return new Entity2JoinTo1By2<TS2>(this, joinTable, key);
}
public class Prepared
{
public QueryExecutor queryExecutor;
public E1Components2ct<E1C1, E1C2> e1c;
/// <summary>
/// Enumerators in component order, paired index-for-index with tables1id, as GatherEntity receives
/// both arrays together.
/// </summary>
IEnumerator<int>[] e1iter;
/// <summary>
/// Per-component id arrays for the current Exec. Slots are overwritten on every call.
/// </summary>
ulong[][] tables1id;
IndexEnumerator<E1C1> e1c1iter;
FilteredTimeIndexEnumerator<E1C2> e1c2iter;
public Prepared(QueryExecutor queryExecutor, E1Components2ct<E1C1, E1C2> e1c)
{
this.queryExecutor = queryExecutor;
this.e1c = e1c;
// Both arrays have length 2, one slot per component type of entity 1.
e1iter = new IEnumerator<int>[2];
tables1id = new ulong[2][];
e1c1iter = new IndexEnumerator<E1C1>();
e1iter[0] = e1c1iter;
// Component 2 uses the filtered, time-aware enumerator, so its rows depend on filter2 and the time
// given to Exec.
e1c2iter = new FilteredTimeIndexEnumerator<E1C2>(e1c.filter2);
e1iter[1] = e1c2iter;
}
/// <summary>
/// The callback receives the entity id plus refs into the tables' data arrays, so assignments
/// through e1c1 and e1c2 change the stored components.
/// </summary>
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2);
/// <summary>
/// Runs the query once. The enumerators and tables1id are instance fields, so all Exec calls on
/// this Prepared share that state.
/// </summary>
public void Exec<GS>(GS gs, TS1 ts1, int time, Processor<GS> f)
{
// Each table is fetched, its id array recorded, and its enumerator reset and advanced once. If any
// enumerator has no first element, Exec returns before renting a buffer and f is never called.
var e1 = e1c.table1(ts1);
tables1id[0] = e1.ids;
e1c1iter.Reset(e1);
if (!e1c1iter.MoveNext()) return;
var e2 = e1c.table2(ts1);
tables1id[1] = e2.ids;
e1c2iter.Reset(e2, time);
if (!e1c2iter.MoveNext()) return;
// Rented after the empty checks, so an early return has nothing to release.
var e1idxBufferList = queryExecutor.GetIdxBufferList(2);
var e1c1idxBuffer = e1idxBufferList[0];
var e1c2idxBuffer = e1idxBufferList[1];
var e1idBuffer = queryExecutor.GetIDBuffer();
try
{
// n1 is the number of gathered entities. For each i1 below n1, e1idBuffer[i1] holds the id and
// each idxBuffer[i1] holds the row in the matching table's data array.
var n1 = QueryExecutor.GatherEntity(e1idBuffer, e1idxBufferList, tables1id, e1iter);
// Example: if entity 7 sits at row 2 of table1 and row 5 of table2, then f gets id 7, ref
// e1.data[2] and ref e2.data[5].
for (var i1 = 0; i1 < n1; ++i1)
f(gs, e1idBuffer[i1], ref e1.data[e1c1idxBuffer[i1]], ref e2.data[e1c2idxBuffer[i1]]);
}
catch (QueryExecutor.HandledException)
{
// An exception that has already been reported passes through unchanged, so nested Exec calls do
// not report it again.
throw;
}
catch (Exception e)
{
// Any other exception is reported to the executor once and then wrapped, so outer handlers see it
// as handled.
queryExecutor.HandleException(e);
throw new QueryExecutor.HandledException(e);
}
finally
{
// Buffers go back even when f throws. The count 2 matches the one given to GetIdxBufferList.
queryExecutor.ReleaseIDBuffer(e1idBuffer);
queryExecutor.ReleaseIdxBufferList(e1idxBufferList, 2);
}
}
}
public partial class Entity2JoinTo1By2<TS2> where TS2 : new()
{
public E1Components2ct<E1C1, E1C2> e1c;
public Func<TS1, Table<E1C2>> joinTable;
/// <summary>
/// Yields the join key from an entity-1 E1C2 component value.
/// </summary>
public Func<E1C2, ulong> key;
public Entity2JoinTo1By2(E1Components2ct<E1C1, E1C2> e1c, Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key)
{
this.e1c = e1c;
this.joinTable = joinTable;
this.key = key;
}
/// <summary>
/// Chooses three component tables for entity 2. They are selected from the second state type, TS2.
/// </summary>
public Entity2JoinTo1By2<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> Components<E2C1, E2C2, E2C3>(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2, Func<TS2, Table<E2C3>> table3) where E2C1 : IComponent, new()  where E2C2 : IComponent, new()  where E2C3 : IComponent, new()
{
return new Entity2JoinTo1By2<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>(this, table1, table2, table3);
}
}
}
public partial class E1Components4cccc<E1C1, E1C2, E1C3, E1C4> where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() where E1C4 : IComponent, new()
{
public partial class Entity2JoinTo1By4<TS2> where TS2 : new()
{
public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
{
public partial class Prepared
{
/// <summary>
/// Gives the callback entity-1 components one to four and entity-2 component one. Each id precedes
/// that entity's components.
/// </summary>
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4, ulong e2id, ref E2C1 e2c1);
public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
{
// Walks up from the entity-2 builder to reach the entity-1 table selectors.
var e1c = e2c.parent.e1c;
var e1 = e1c.table1(ts1);
tables1id[0] = e1.ids;
e1c1iter.Reset(e1);
if (!e1c1iter.MoveNext()) return;
var e2 = e1c.table2(ts1);
tables1id[1] = e2.ids;
e1c2iter.Reset(e2);
if (!e1c2iter.MoveNext()) return;
var e3 = e1c.table3(ts1);
tables1id[2] = e3.ids;
e1c3iter.Reset(e3);
if (!e1c3iter.MoveNext()) return;
var e4 = e1c.table4(ts1);
tables1id[3] = e4.ids;
e1c4iter.Reset(e4);
// Every table of both entities must yield a first element before buffers are rented. An empty
// table on either side ends Exec with no callback.
if (!e1c4iter.MoveNext()) return;
var e5 = e2c.table1(ts2);
tables2id[0] = e5.ids;
e2c1iter.Reset(e5);
if (!e2c1iter.MoveNext()) return;
// The list size of 4 matches entity 1's component count, and the release count in the finally
// below.
var e1idxBufferList = queryExecutor.GetIdxBufferList(4);
var e1c1idxBuffer = e1idxBufferList[0];
var e1c2idxBuffer = e1idxBufferList[1];
var e1c3idxBuffer = e1idxBufferList[2];
var e1c4idxBuffer = e1idxBufferList[3];
var e2idxBufferList = queryExecutor.GetIdxBufferList(1);
var e2c1idxBuffer = e2idxBufferList[0];
var e1idBuffer = queryExecutor.GetIDBuffer();
var e2idBuffer = queryExecutor.GetIDBuffer();
try
{
var n1 = QueryExecutor.GatherEntity(e1idBuffer, e1idxBufferList, tables1id, e1iter);
var n2 = QueryExecutor.GatherEntity(e2idBuffer, e2idxBufferList, tables2id, e2iter);
// The join buffers are rented only when at least one side gathered rows.
if (n1 + n2 > 0)
{
var e1Andidp1idBuffer = queryExecutor.GetIDBuffer();
var e1AndoidxBuffer = queryExecutor.GetIdxBuffer();
var e2idxBuffer = queryExecutor.GetIdxBuffer();
var e1ididxIdxBuffer = queryExecutor.GetJoinIdxBuffer();
var e1idxIdxBuffer = queryExecutor.GetJoinIdxBuffer();
try
{
// Column 0 of each row starts as the row's own position in the entity-1 gather.
for (var i = 0; i < n1; ++i) e1ididxIdxBuffer[i, 0] = i;
// FillReferences writes one key per entity-1 row into e1Andidp1idBuffer, read via key from that
// row's component-4 value (e4.data at e1c4idxBuffer). The row references are carried into
// e1idxIdxBuffer, one column wide.
queryExecutor.FillReferences(e1Andidp1idBuffer, n1, e1ididxIdxBuffer, e1idxIdxBuffer, 0, e4.data, e1c4idxBuffer, e2c.parent.key, 1);
// Join matches those keys against entity-2 ids. For each of AndN pairs, e1AndoidxBuffer gives the
// left row and e2idxBuffer gives the entity-2 gather position.
var AndN = QueryExecutor.Join(e1Andidp1idBuffer, n1, e2idBuffer, n2, e1AndoidxBuffer, e2idxBuffer);
for (var i1 = 0; i1 < AndN; ++i1)
{
// oI indexes the reference rows filled above, and column 0 maps it back to the entity-1 gather
// position.
var oI = e1AndoidxBuffer[i1];
var e1id = e1idxIdxBuffer[oI, 0];
var e2idx = e2idxBuffer[i1];
// One entity-1 row matched to several entity-2 ids gives several calls, each with the same
// entity-1 refs.
f(gs, e1idBuffer[e1id], ref e1.data[e1c1idxBuffer[e1id]], ref e2.data[e1c2idxBuffer[e1id]], ref e3.data[e1c3idxBuffer[e1id]], ref e4.data[e1c4idxBuffer[e1id]], e2idBuffer[e2idx], ref e5.data[e2c1idxBuffer[e2idx]]);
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
// Inner buffers are released before the outer finally returns the gather buffers.
queryExecutor.ReleaseJoinIdxBuffer(e1idxIdxBuffer);
queryExecutor.ReleaseJoinIdxBuffer(e1ididxIdxBuffer);
queryExecutor.ReleaseIdxBuffer(e2idxBuffer);
queryExecutor.ReleaseIdxBuffer(e1AndoidxBuffer);
queryExecutor.ReleaseIDBuffer(e1Andidp1idBuffer);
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
queryExecutor.ReleaseIDBuffer(e2idBuffer);
queryExecutor.ReleaseIDBuffer(e1idBuffer);
queryExecutor.ReleaseIdxBufferList(e2idxBufferList, 1);
queryExecutor.ReleaseIdxBufferList(e1idxBufferList, 4);
}
}
}
}
}
/// <summary>
/// Joins a second entity to entity 1 by id rather than by a component key.
/// </summary>
public class Entity2JoinTo1ByID<TS2> where TS2 : new()
{
public E1Components4cccc<E1C1, E1C2, E1C3, E1C4> e1c;
public Entity2JoinTo1ByID(E1Components4cccc<E1C1, E1C2, E1C3, E1C4> e1c)
{
this.e1c = e1c;
}
/// <summary>
/// Entity 2 contributes one component table, selected from TS2.
/// </summary>
public Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1> Components<E2C1>(Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new()
{
return new Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>(this, table1);
}
public class E2Components1c<E2C1> where E2C1 : IComponent, new()
{
public Entity2JoinTo1ByID<TS2> parent;
public Func<TS2, Table<E2C1>> table1;
public E2Components1c(Entity2JoinTo1ByID<TS2> parent, Func<TS2, Table<E2C1>> table1)
{
this.parent = parent;
this.table1 = table1;
}
public E2Components1c<E2C1>.Prepared Prepare(QueryExecutor queryExecutor)
{
return new E2Components1c<E2C1>.Prepared(queryExecutor, this);
}
/// <summary>
/// Adds a third entity whose key comes from entity 1's E1C1 component.
/// </summary>
public Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> JoinTo1<TS3>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) where TS3 : new()
{
return new Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>(this, joinTable, key);
}
public class Prepared
{
public QueryExecutor queryExecutor;
public E2Components1c<E2C1> e2c;
/// <summary>
/// Entity 1 has four enumerator and id slots, while entities 2 and 3 have one each, matching their
/// component counts.
/// </summary>
IEnumerator<int>[] e1iter;
ulong[][] tables1id;
IndexEnumerator<E1C1> e1c1iter;
IndexEnumerator<E1C2> e1c2iter;
IndexEnumerator<E1C3> e1c3iter;
IndexEnumerator<E1C4> e1c4iter;
IEnumerator<int>[] e2iter;
ulong[][] tables2id;
IndexEnumerator<E2C1> e2c1iter;
public Prepared(QueryExecutor queryExecutor, E2Components1c<E2C1> e2c)
{
this.queryExecutor = queryExecutor;
this.e2c = e2c;
var e1c = e2c.parent.e1c;
e1iter = new IEnumerator<int>[4];
tables1id = new ulong[4][];
e1c1iter = new IndexEnumerator<E1C1>();
e1iter[0] = e1c1iter;
e1c2iter = new IndexEnumerator<E1C2>();
e1iter[1] = e1c2iter;
e1c3iter = new IndexEnumerator<E1C3>();
e1iter[2] = e1c3iter;
e1c4iter = new IndexEnumerator<E1C4>();
e1iter[3] = e1c4iter;
e2iter = new IEnumerator<int>[1];
tables2id = new ulong[1][];
e2c1iter = new IndexEnumerator<E2C1>();
e2iter[0] = e2c1iter;
}
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4, ulong e2id, ref E2C1 e2c1);
/// <summary>
/// Follows the four-component join flow, but the keys come from ids, not component data.
/// </summary>
public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
{
var e1c = e2c.parent.e1c;
var e1 = e1c.table1(ts1);
tables1id[0] = e1.ids;
e1c1iter.Reset(e1);
if (!e1c1iter.MoveNext()) return;
var e2 = e1c.table2(ts1);
tables1id[1] = e2.ids;
e1c2iter.Reset(e2);
if (!e1c2iter.MoveNext()) return;
var e3 = e1c.table3(ts1);
tables1id[2] = e3.ids;
e1c3iter.Reset(e3);
if (!e1c3iter.MoveNext()) return;
var e4 = e1c.table4(ts1);
tables1id[3] = e4.ids;
e1c4iter.Reset(e4);
if (!e1c4iter.MoveNext()) return;
var e5 = e2c.table1(ts2);
tables2id[0] = e5.ids;
e2c1iter.Reset(e5);
if (!e2c1iter.MoveNext()) return;
var e1idxBufferList = queryExecutor.GetIdxBufferList(4);
var e1c1idxBuffer = e1idxBufferList[0];
var e1c2idxBuffer = e1idxBufferList[1];
var e1c3idxBuffer = e1idxBufferList[2];
var e1c4idxBuffer = e1idxBufferList[3];
var e2idxBufferList = queryExecutor.GetIdxBufferList(1);
var e2c1idxBuffer = e2idxBufferList[0];
var e1idBuffer = queryExecutor.GetIDBuffer();
var e2idBuffer = queryExecutor.GetIDBuffer();
try
{
var n1 = QueryExecutor.GatherEntity(e1idBuffer, e1idxBufferList, tables1id, e1iter);
var n2 = QueryExecutor.GatherEntity(e2idBuffer, e2idxBufferList, tables2id, e2iter);
if (n1 + n2 > 0)
{
var e1Andidp1idBuffer = queryExecutor.GetIDBuffer();
var e1AndoidxBuffer = queryExecutor.GetIdxBuffer();
var e2idxBuffer = queryExecutor.GetIdxBuffer();
var e1ididxIdxBuffer = queryExecutor.GetJoinIdxBuffer();
var e1idxIdxBuffer = queryExecutor.GetJoinIdxBuffer();
try
{
for (var i = 0; i < n1; ++i) e1ididxIdxBuffer[i, 0] = i;
// Keys are read from e1.ids at each row's component-1 index, so an entity-1 row pairs with an
// entity-2 row holding the same id.
queryExecutor.FillIDReferences(e1Andidp1idBuffer, n1, e1ididxIdxBuffer, e1idxIdxBuffer, 0, e1.ids, e1c1idxBuffer, 1);
var AndN = QueryExecutor.Join(e1Andidp1idBuffer, n1, e2idBuffer, n2, e1AndoidxBuffer, e2idxBuffer);
for (var i1 = 0; i1 < AndN; ++i1)
{
var oI = e1AndoidxBuffer[i1];
var e1id = e1idxIdxBuffer[oI, 0];
var e2idx = e2idxBuffer[i1];
f(gs, e1idBuffer[e1id], ref e1.data[e1c1idxBuffer[e1id]], ref e2.data[e1c2idxBuffer[e1id]], ref e3.data[e1c3idxBuffer[e1id]], ref e4.data[e1c4idxBuffer[e1id]], e2idBuffer[e2idx], ref e5.data[e2c1idxBuffer[e2idx]]);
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
queryExecutor.ReleaseJoinIdxBuffer(e1idxIdxBuffer);
queryExecutor.ReleaseJoinIdxBuffer(e1ididxIdxBuffer);
queryExecutor.ReleaseIdxBuffer(e2idxBuffer);
queryExecutor.ReleaseIdxBuffer(e1AndoidxBuffer);
queryExecutor.ReleaseIDBuffer(e1Andidp1idBuffer);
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
queryExecutor.ReleaseIDBuffer(e2idBuffer);
queryExecutor.ReleaseIDBuffer(e1idBuffer);
queryExecutor.ReleaseIdxBufferList(e2idxBufferList, 1);
queryExecutor.ReleaseIdxBufferList(e1idxBufferList, 4);
}
}
}
/// <summary>
/// Second join level. Rows already paired from entities 1 and 2 are matched again against entity 3.
/// </summary>
public class Entity3JoinTo1By1<TS3> where TS3 : new()
{
public E2Components1c<E2C1> e2c;
public Func<TS1, Table<E1C1>> joinTable;
/// <summary>
/// Reads the entity-3 key from an entity-1 E1C1 component.
/// </summary>
public Func<E1C1, ulong> key;
public Entity3JoinTo1By1(E2Components1c<E2C1> e2c, Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key)
{
this.e2c = e2c;
this.joinTable = joinTable;
this.key = key;
}
public Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new()
{
return new Entity2JoinTo1ByID<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components1c<E3C1>(this, table1);
}
/// <summary>
/// Entity 3 contributes one component table, selected from TS3.
/// </summary>
public class E3Components1c<E3C1> where E3C1 : IComponent, new()
{
public Entity3JoinTo1By1<TS3> parent;
public Func<TS3, Table<E3C1>> table1;
public E3Components1c(Entity3JoinTo1By1<TS3> parent, Func<TS3, Table<E3C1>> table1)
{
this.parent = parent;
this.table1 = table1;
}
public E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor)
{
return new E3Components1c<E3C1>.Prepared(queryExecutor, this);
}
public class Prepared
{
public QueryExecutor queryExecutor;
public E3Components1c<E3C1> e3c;
IEnumerator<int>[] e1iter;
ulong[][] tables1id;
IndexEnumerator<E1C1> e1c1iter;
IndexEnumerator<E1C2> e1c2iter;
IndexEnumerator<E1C3> e1c3iter;
IndexEnumerator<E1C4> e1c4iter;
IEnumerator<int>[] e2iter;
ulong[][] tables2id;
IndexEnumerator<E2C1> e2c1iter;
IEnumerator<int>[] e3iter;
ulong[][] tables3id;
IndexEnumerator<E3C1> e3c1iter;
public Prepared(QueryExecutor queryExecutor, E3Components1c<E3C1> e3c)
{
this.queryExecutor = queryExecutor;
this.e3c = e3c;
// Reaches the entity-1 builder through two parent links: e3c.parent.e2c.parent.e1c.
var e1c = e3c.parent.e2c.parent.e1c;
e1iter = new IEnumerator<int>[4];
tables1id = new ulong[4][];
e1c1iter = new IndexEnumerator<E1C1>();
e1iter[0] = e1c1iter;
e1c2iter = new IndexEnumerator<E1C2>();
e1iter[1] = e1c2iter;
e1c3iter = new IndexEnumerator<E1C3>();
e1iter[2] = e1c3iter;
e1c4iter = new IndexEnumerator<E1C4>();
e1iter[3] = e1c4iter;
e2iter = new IEnumerator<int>[1];
tables2id = new ulong[1][];
e2c1iter = new IndexEnumerator<E2C1>();
e2iter[0] = e2c1iter;
e3iter = new IEnumerator<int>[1];
tables3id = new ulong[1][];
e3c1iter = new IndexEnumerator<E3C1>();
e3iter[0] = e3c1iter;
}
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);
/// <summary>
/// Takes three state objects, one per entity level, each passed only to that level's table
/// selectors.
/// </summary>
public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
{
var e2c = e3c.parent.e2c;
var e1c = e2c.parent.e1c;
var e1 = e1c.table1(ts1);
tables1id[0] = e1.ids;
e1c1iter.Reset(e1);
if (!e1c1iter.MoveNext()) return;
var e2 = e1c.table2(ts1);
tables1id[1] = e2.ids;
e1c2iter.Reset(e2);
if (!e1c2iter.MoveNext()) return;
var e3 = e1c.table3(ts1);
tables1id[2] = e3.ids;
e1c3iter.Reset(e3);
if (!e1c3iter.MoveNext()) return;
var e4 = e1c.table4(ts1);
tables1id[3] = e4.ids;
e1c4iter.Reset(e4);
if (!e1c4iter.MoveNext()) return;
var e5 = e2c.table1(ts2);
tables2id[0] = e5.ids;
e2c1iter.Reset(e5);
if (!e2c1iter.MoveNext()) return;
var e6 = e3c.table1(ts3);
tables3id[0] = e6.ids;
e3c1iter.Reset(e6);
// Six tables are checked in order, and any empty one ends Exec before renting buffers.
if (!e3c1iter.MoveNext()) return;
var e1idxBufferList = queryExecutor.GetIdxBufferList(4);
var e1c1idxBuffer = e1idxBufferList[0];
var e1c2idxBuffer = e1idxBufferList[1];
var e1c3idxBuffer = e1idxBufferList[2];
var e1c4idxBuffer = e1idxBufferList[3];
var e2idxBufferList = queryExecutor.GetIdxBufferList(1);
var e2c1idxBuffer = e2idxBufferList[0];
var e3idxBufferList = queryExecutor.GetIdxBufferList(1);
var e3c1idxBuffer = e3idxBufferList[0];
var e1idBuffer = queryExecutor.GetIDBuffer();
var e2idBuffer = queryExecutor.GetIDBuffer();
var e3idBuffer = queryExecutor.GetIDBuffer();
try
{
var n1 = QueryExecutor.GatherEntity(e1idBuffer, e1idxBufferList, tables1id, e1iter);
var n2 = QueryExecutor.GatherEntity(e2idBuffer, e2idxBufferList, tables2id, e2iter);
// n3 counts entity-3 rows, which are joined against in the second pass.
var n3 = QueryExecutor.GatherEntity(e3idBuffer, e3idxBufferList, tables3id, e3iter);
if (n1 + n2 + n3 > 0)
{
var e1Andidp1idBuffer = queryExecutor.GetIDBuffer();
var e1AndoidxBuffer = queryExecutor.GetIdxBuffer();
var e2idxBuffer = queryExecutor.GetIdxBuffer();
var e1And2idp2idxIdxBuffer = queryExecutor.GetJoinIdxBuffer();
var e1And2idxIdxBuffer = queryExecutor.GetJoinIdxBuffer();
try
{
// Column 0 starts as the entity-1 gather position, as in the single-join case.
for (var i = 0; i < n1; ++i) e1And2idp2idxIdxBuffer[i, 0] = i;
// The first pass uses id keys from e1.ids, joining entity 1 to entity 2 by id.
queryExecutor.FillIDReferences(e1Andidp1idBuffer, n1, e1And2idp2idxIdxBuffer, e1And2idxIdxBuffer, 0, e1.ids, e1c1idxBuffer, 1);
// AndN is the count of (entity-1, entity-2) pairs. Pair k has left reference e1AndoidxBuffer[k]
// and entity-2 position e2idxBuffer[k].
var AndN = QueryExecutor.Join(e1Andidp1idBuffer, n1, e2idBuffer, n2, e1AndoidxBuffer, e2idxBuffer);
for (var i = 0; i < AndN; ++i)
{
var oI = e1AndoidxBuffer[i];
// Rebuilds the reference rows as two-column pairs. Example: pair k with left row 3 and entity-2
// position 1 becomes (entity-1 position of row 3, 1).
e1And2idp2idxIdxBuffer[i, 0] = e1And2idxIdxBuffer[oI, 0];
// Writes the entity-2 gather position into column 1, so the second pass carries both positions.
e1And2idp2idxIdxBuffer[i, 1] = e2idxBuffer[i];
}
// Keys for the second pass come from each pair's entity-1 component-1 data. The width 2 makes both
// columns copy into e1And2idxIdxBuffer.
queryExecutor.FillReferences(e1Andidp1idBuffer, AndN, e1And2idp2idxIdxBuffer, e1And2idxIdxBuffer, 0, e1.data, e1c1idxBuffer, e3c.parent.key, 2);
// Reuses the output buffers of the first join, so e2idxBuffer now holds entity-3 gather positions
// and the first-pass results are gone.
var and2AndN = QueryExecutor.Join(e1Andidp1idBuffer, AndN, e3idBuffer, n3, e1AndoidxBuffer, e2idxBuffer);
for (var i1 = 0; i1 < and2AndN; ++i1)
{
var oI = e1AndoidxBuffer[i1];
// Both columns map the matched pair back to the entity-1 and entity-2 gather positions.
var e1Andid = e1And2idxIdxBuffer[oI, 0];
var e2Andid = e1And2idxIdxBuffer[oI, 1];
// After the second join this buffer indexes entity 3, despite its name.
var e3idx = e2idxBuffer[i1];
f(gs, e1idBuffer[e1Andid], ref e1.data[e1c1idxBuffer[e1Andid]], ref e2.data[e1c2idxBuffer[e1Andid]], ref e3.data[e1c3idxBuffer[e1Andid]], ref e4.data[e1c4idxBuffer[e1Andid]], e2idBuffer[e2Andid], ref e5.data[e2c1idxBuffer[e2Andid]], e3idBuffer[e3idx], ref e6.data[e3c1idxBuffer[e3idx]]);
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
queryExecutor.ReleaseJoinIdxBuffer(e1And2idxIdxBuffer);
queryExecutor.ReleaseJoinIdxBuffer(e1And2idp2idxIdxBuffer);
queryExecutor.ReleaseIdxBuffer(e2idxBuffer);
queryExecutor.ReleaseIdxBuffer(e1AndoidxBuffer);
queryExecutor.ReleaseIDBuffer(e1Andidp1idBuffer);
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
// Returns the three id buffers and the index buffer lists, using the same counts given when they
// were rented.
queryExecutor.ReleaseIDBuffer(e3idBuffer);
queryExecutor.ReleaseIDBuffer(e2idBuffer);
queryExecutor.ReleaseIDBuffer(e1idBuffer);
queryExecutor.ReleaseIdxBufferList(e3idxBufferList, 1);
queryExecutor.ReleaseIdxBufferList(e2idxBufferList, 1);
queryExecutor.ReleaseIdxBufferList(e1idxBufferList, 4);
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
