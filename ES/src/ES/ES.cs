/*
 * Builds and runs typed entity queries over component tables. Selector objects hold functions that
 * pick each Table out of a state value (TS1 or TS2), optional row filters and, for joins, a key,
 * and Prepare binds them to a QueryExecutor as a reusable Prepared runner. Exec resets one index
 * enumerator per table and returns early if any table yields nothing. Otherwise it gathers entity
 * ids and per-table row positions into rented buffers and calls the caller's Processor with ref
 * access to each component row. Two-entity queries gather both sides, compute join keys for the
 * first side's rows and match them against the second side's ids with QueryExecutor.Join, calling
 * the processor once per matched pair; buffers go back to the executor in finally blocks.
 */
using System;
using System.Collections.Generic;

namespace ES
{
public partial class Query
{
public partial class Entity1JoinTo0By0<TS1>
where TS1 : new()
{
public partial class E1Components3ccc<E1C1, E1C2, E1C3>
where E1C1 : IComponent, new()
where E1C2 : IComponent, new()
where E1C3 : IComponent, new()
{
public partial class Entity2JoinTo1By3<TS2>
where TS2 : new()
{
public partial class E2Components1f<E2C1>
where E2C1 : IComponent, new()
{
public partial class Prepared
{
/// <summary>
/// Called once per matched pair; the ref parameters point at the stored table rows, so writes made
/// by the callback change the tables themselves.
/// </summary>
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ulong e2id, ref E2C1 e2c1);
/// <summary>
/// gs is only passed through to f; ts1 selects the first entity's tables and ts2 the second's.
/// </summary>
public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
{
// The first-entity selectors are reached through the join object, because this runner holds only
// the second-entity selector.
var e1c = e2c.parent.e1c;

// Slot 0 of tables1id matches slot 0 of e1iter set in the constructor; the two arrays are handed
// together to GatherEntity.
var table1 = e1c.table1(ts1);
tables1id[0] = table1.ids;
e1c1iter.Reset(table1);
// If this table yields nothing, f is never called and no buffer is rented; a successful MoveNext
// leaves the iterator on its first element when it is handed on.
if(!e1c1iter.MoveNext())
{
return;
}

var table2 = e1c.table2(ts1);
tables1id[1] = table2.ids;
e1c2iter.Reset(table2);
if(!e1c2iter.MoveNext())
{
return;
}

var table3 = e1c.table3(ts1);
tables1id[2] = table3.ids;
e1c3iter.Reset(table3);
if(!e1c3iter.MoveNext())
{
return;
}

var join = e2c.table1(ts2);
tables2id[0] = join.ids;
e2c1iter.Reset(join);
if(!e2c1iter.MoveNext())
{
return;
}

// One index list per table, three for the first entity and one for the second; the same counts are
// passed back when they are released.
var joinIndicies = queryExecutor.GetIdxBufferList(3);
var tables1idx = queryExecutor.GetIdxBufferList(1);
var e1ids = queryExecutor.GetIDBuffer();
var e2ids = queryExecutor.GetIDBuffer();
try
{
// Returns how many first-entity ids were gathered; e1ids[i] and joinIndicies[t][i] describe the
// same entity, joinIndicies[t][i] being its row in table t+1.
var e1Count = QueryExecutor.GatherEntity
(e1ids, joinIndicies,
tables1id, e1iter);
var e2Count = QueryExecutor.GatherEntity
(e2ids, tables1idx,
tables2id, e2iter);
// Entered when either side has entries; with e1Count 0 and e2Count 4 the join buffers are still
// rented, while the seeding loop and key fill cover no rows.
if(e1Count + e2Count > 0)
{
var joinKeysBuffer = queryExecutor.GetIDBuffer();
var joinBuffer1 = queryExecutor.GetIdxBuffer();
var joinBuffer2 = queryExecutor.GetIdxBuffer();
var join1KeyBuffer = queryExecutor.GetJoinIdxBuffer();
var join2KeyBuffer = queryExecutor.GetJoinIdxBuffer();
try
{
// Row k of join1KeyBuffer starts out holding its own position k in the gathered first-entity list.
for (int k = 0; k < e1Count; k++)
{
join1KeyBuffer[k, 0] = k;
}
// Key values come from the E1C3 row of each gathered entity (table3.data at joinIndicies[2])
// through the parent join's key function; join2KeyBuffer is read afterwards to map key positions
// back.
queryExecutor.FillReferences<E1C3>
(joinKeysBuffer, e1Count, 
join1KeyBuffer, join2KeyBuffer, 0, 
table3.data, joinIndicies[2], 
e2c.parent.key, 1);
{
// Matches the e1Count keys against the e2Count second-entity ids; for each of joinCount matches,
// joinBuffer1 holds a position among the keys and joinBuffer2 a position in e2ids.
var joinCount = QueryExecutor.Join
(joinKeysBuffer, e1Count,
 e2ids, e2Count,
 joinBuffer1, joinBuffer2);
for (int k = 0; k < joinCount; k++)
{
var idx1 = joinBuffer1[k];
// Translates the key position back to a gathered first-entity position. Example: joinBuffer1[k] =
// 2 and join2KeyBuffer[2, 0] = 5 pass e1ids[5] and rows joinIndicies[t][5].
var e1i = join2KeyBuffer[idx1, 0];
var idx2 = joinBuffer2[k];
// Here tables1idx holds the second entity's row positions, gathered above together with tables2id.
f(gs,
  e1ids[e1i],
  ref table1.data[joinIndicies[0][e1i]],
  ref table2.data[joinIndicies[1][e1i]],
  ref table3.data[joinIndicies[2][e1i]],
 e2ids[idx2],
 ref join.data[tables1idx[0][idx2]]
 );
}
}
}
catch(QueryExecutor.HandledException)
{
// Already reported by an inner level, so it passes through without a second HandleException call.
throw;
}
catch(Exception e)
{
// Any other exception is reported once, then wrapped so that the outer catch recognises it as
// handled.
queryExecutor.HandleException(e);
throw new QueryExecutor.HandledException(e);
}
finally
{
// Join buffers go back in reverse order of renting, whether the join finished or f threw.
queryExecutor.ReleaseJoinIdxBuffer(join2KeyBuffer);
queryExecutor.ReleaseJoinIdxBuffer(join1KeyBuffer);
queryExecutor.ReleaseIdxBuffer(joinBuffer2);
queryExecutor.ReleaseIdxBuffer(joinBuffer1);
queryExecutor.ReleaseIDBuffer(joinKeysBuffer);
}
}
}
catch(QueryExecutor.HandledException)
{
throw;
}
catch(Exception e)
{
queryExecutor.HandleException(e);
throw new QueryExecutor.HandledException(e);
}
finally
{
// Released in reverse order of renting; the list counts 1 and 3 match those given to
// GetIdxBufferList.
queryExecutor.ReleaseIDBuffer(e2ids);
queryExecutor.ReleaseIDBuffer(e1ids);
queryExecutor.ReleaseIdxBufferList(tables1idx, 1);
queryExecutor.ReleaseIdxBufferList(joinIndicies, 3);
}
}
}
}
}
/// <summary>
/// Join variant keyed on the first entity's own ids; unlike the other joins it stores no key
/// function.
/// </summary>
public class Entity2JoinTo1ByID<TS2>
where TS2 : new()
{
public E1Components3ccc<E1C1, E1C2, E1C3> e1c;
public Entity2JoinTo1ByID(E1Components3ccc<E1C1, E1C2, E1C3> e1c)
{
this.e1c = e1c;
}
/// <summary>
/// Starts the second-entity side with one plain component table and records this join as its
/// parent.
/// </summary>
public E2Components1c<E2C1> Components<E2C1>
(Func<TS2, Table<E2C1>> table1)
where E2C1 : IComponent, new()
{
return new E2Components1c<E2C1>(this, table1);
}
public class E2Components1c<E2C1>
where E2C1 : IComponent, new()
{
public Entity2JoinTo1ByID<TS2> parent;
public Func<TS2, Table<E2C1>> table1;
public E2Components1c
(Entity2JoinTo1ByID<TS2> parent, Func<TS2, Table<E2C1>> table1)
{
this.parent = parent;
this.table1 = table1;
}
/// <summary>
/// Allocates the enumerators once; the returned runner can call Exec repeatedly with different
/// state values.
/// </summary>
public Prepared Prepare(QueryExecutor queryExecutor)
{
return new Prepared(queryExecutor, this);
}
public class Prepared
{
public QueryExecutor queryExecutor;
public E2Components1c<E2C1> e2c;
/// <summary>
/// The enumerators and ids arrays are overwritten by every Exec, so one Prepared carries the state
/// of a single run at a time.
/// </summary>
IEnumerator<int>[] e1iter;
ulong[][] tables1id;
IndexEnumerator<E1C1> e1c1iter;
IndexEnumerator<E1C2> e1c2iter;
IndexEnumerator<E1C3> e1c3iter;
IEnumerator<int>[] e2iter;
ulong[][] tables2id;
IndexEnumerator<E2C1> e2c1iter;
public Prepared(QueryExecutor queryExecutor, E2Components1c<E2C1> e2c)
{
this.queryExecutor = queryExecutor;
this.e2c = e2c;
var e1c = e2c.parent.e1c;
// Each e1iter slot holds the same object as the typed field beside it, so the Reset calls in Exec
// are seen by GatherEntity through the array.
e1iter = new IEnumerator<int>[3];
tables1id = new ulong[3][];
e1c1iter = new IndexEnumerator<E1C1>();
e1iter[0] = e1c1iter;
e1c2iter = new IndexEnumerator<E1C2>();
e1iter[1] = e1c2iter;
e1c3iter = new IndexEnumerator<E1C3>();
e1iter[2] = e1c3iter;
e2iter = new IEnumerator<int>[1];
tables2id = new ulong[1][];
e2c1iter = new IndexEnumerator<E2C1>();
e2iter[0] = e2c1iter;
}
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ulong e2id, ref E2C1 e2c1);
public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
{
var e1c = e2c.parent.e1c;

var table1 = e1c.table1(ts1);
tables1id[0] = table1.ids;
e1c1iter.Reset(table1);
if(!e1c1iter.MoveNext())
{
return;
}

var table2 = e1c.table2(ts1);
tables1id[1] = table2.ids;
e1c2iter.Reset(table2);
if(!e1c2iter.MoveNext())
{
return;
}

var table3 = e1c.table3(ts1);
tables1id[2] = table3.ids;
e1c3iter.Reset(table3);
if(!e1c3iter.MoveNext())
{
return;
}

var join = e2c.table1(ts2);
tables2id[0] = join.ids;
e2c1iter.Reset(join);
if(!e2c1iter.MoveNext())
{
return;
}

var joinIndicies = queryExecutor.GetIdxBufferList(3);
var tables1idx = queryExecutor.GetIdxBufferList(1);
var e1ids = queryExecutor.GetIDBuffer();
var e2ids = queryExecutor.GetIDBuffer();
try
{
var e1Count = QueryExecutor.GatherEntity
(e1ids, joinIndicies,
tables1id, e1iter);
var e2Count = QueryExecutor.GatherEntity
(e2ids, tables1idx,
tables2id, e2iter);
if(e1Count + e2Count > 0)
{
var joinKeysBuffer = queryExecutor.GetIDBuffer();
var joinBuffer1 = queryExecutor.GetIdxBuffer();
var joinBuffer2 = queryExecutor.GetIdxBuffer();
var join1KeyBuffer = queryExecutor.GetJoinIdxBuffer();
var join2KeyBuffer = queryExecutor.GetJoinIdxBuffer();
try
{
for (int k = 0; k < e1Count; k++)
{
join1KeyBuffer[k, 0] = k;
}
// Keys here are the ids stored in table1 at each gathered row (joinIndicies[0]), not values
// derived from a component.
queryExecutor.FillIDReferences
(joinKeysBuffer, e1Count, 
join1KeyBuffer, join2KeyBuffer, 0, 
table1.ids, joinIndicies[0], 
1);
{
var joinCount = QueryExecutor.Join
(joinKeysBuffer, e1Count,
 e2ids, e2Count,
 joinBuffer1, joinBuffer2);
for (int k = 0; k < joinCount; k++)
{
var idx1 = joinBuffer1[k];
var e1i = join2KeyBuffer[idx1, 0];
var idx2 = joinBuffer2[k];
f(gs,
  e1ids[e1i],
  ref table1.data[joinIndicies[0][e1i]],
  ref table2.data[joinIndicies[1][e1i]],
  ref table3.data[joinIndicies[2][e1i]],
 e2ids[idx2],
 ref join.data[tables1idx[0][idx2]]
 );
}
}
}
catch(QueryExecutor.HandledException)
{
throw;
}
catch(Exception e)
{
queryExecutor.HandleException(e);
throw new QueryExecutor.HandledException(e);
}
finally
{
queryExecutor.ReleaseJoinIdxBuffer(join2KeyBuffer);
queryExecutor.ReleaseJoinIdxBuffer(join1KeyBuffer);
queryExecutor.ReleaseIdxBuffer(joinBuffer2);
queryExecutor.ReleaseIdxBuffer(joinBuffer1);
queryExecutor.ReleaseIDBuffer(joinKeysBuffer);
}
}
}
catch(QueryExecutor.HandledException)
{
throw;
}
catch(Exception e)
{
queryExecutor.HandleException(e);
throw new QueryExecutor.HandledException(e);
}
finally
{
queryExecutor.ReleaseIDBuffer(e2ids);
queryExecutor.ReleaseIDBuffer(e1ids);
queryExecutor.ReleaseIdxBufferList(tables1idx, 1);
queryExecutor.ReleaseIdxBufferList(joinIndicies, 3);
}
}
}
}
}
}
/// <summary>
/// Single-entity query over five tables, the first one restricted by a per-component predicate; it
/// has no join.
/// </summary>
public class E1Components5fcccc<E1C1, E1C2, E1C3, E1C4, E1C5>
where E1C1 : IComponent, new()
where E1C2 : IComponent, new()
where E1C3 : IComponent, new()
where E1C4 : IComponent, new()
where E1C5 : IComponent, new()
{
public Entity1JoinTo0By0<TS1> parent;
public Func<TS1, Table<E1C1>> table1;
/// <summary>
/// Predicate given to the first table's FilteredIndexEnumerator when a runner is prepared.
/// </summary>
public Func<E1C1, bool> filter1;
public Func<TS1, Table<E1C2>> table2;
public Func<TS1, Table<E1C3>> table3;
public Func<TS1, Table<E1C4>> table4;
public Func<TS1, Table<E1C5>> table5;
public E1Components5fcccc
(Entity1JoinTo0By0<TS1> parent,
Func<TS1, Table<E1C1>> table1, Func<E1C1, bool> filter1, 
Func<TS1, Table<E1C2>> table2, Func<TS1, Table<E1C3>> table3, Func<TS1, Table<E1C4>> table4, Func<TS1, Table<E1C5>> table5)
{
this.parent = parent;
this.table1 = table1;
this.filter1 = filter1;
this.table2 = table2;
this.table3 = table3;
this.table4 = table4;
this.table5 = table5;
}
public Prepared Prepare(QueryExecutor queryExecutor)
{
return new Prepared(queryExecutor, this);
}
public class Prepared
{
public QueryExecutor queryExecutor;
public E1Components5fcccc<E1C1, E1C2, E1C3, E1C4, E1C5> e1c;
IEnumerator<int>[] e1iter;
ulong[][] tables1id;
FilteredIndexEnumerator<E1C1> e1c1iter;
IndexEnumerator<E1C2> e1c2iter;
IndexEnumerator<E1C3> e1c3iter;
IndexEnumerator<E1C4> e1c4iter;
IndexEnumerator<E1C5> e1c5iter;
public Prepared(QueryExecutor queryExecutor, E1Components5fcccc<E1C1, E1C2, E1C3, E1C4, E1C5> e1c)
{
this.queryExecutor = queryExecutor;
this.e1c = e1c;
e1iter = new IEnumerator<int>[5];
tables1id = new ulong[5][];
// The delegate is captured here, so assigning a new filter1 later does not affect runners already
// prepared.
e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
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
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4, ref E1C5 e1c5);
public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f)
{
var table1 = e1c.table1(ts1);
tables1id[0] = table1.ids;
e1c1iter.Reset(table1);
if(!e1c1iter.MoveNext())
{
return;
}

var table2 = e1c.table2(ts1);
tables1id[1] = table2.ids;
e1c2iter.Reset(table2);
if(!e1c2iter.MoveNext())
{
return;
}

var table3 = e1c.table3(ts1);
tables1id[2] = table3.ids;
e1c3iter.Reset(table3);
if(!e1c3iter.MoveNext())
{
return;
}

var table4 = e1c.table4(ts1);
tables1id[3] = table4.ids;
e1c4iter.Reset(table4);
if(!e1c4iter.MoveNext())
{
return;
}

var table5 = e1c.table5(ts1);
tables1id[4] = table5.ids;
e1c5iter.Reset(table5);
if(!e1c5iter.MoveNext())
{
return;
}

// Five index lists, one per table, plus one id buffer; the count 5 is repeated at release.
var indicies = queryExecutor.GetIdxBufferList(5);
var e1ids = queryExecutor.GetIDBuffer();
try
{
var idCount = QueryExecutor.GatherEntity
(e1ids, indicies,
tables1id, e1iter);
// Calls f once per gathered entity; indicies[t][i] is the row of entity e1ids[i] in table t+1.
for (int i = 0; i < idCount; i++)
{
f(gs,
e1ids[i],
ref table1.data[indicies[0][i]],
ref table2.data[indicies[1][i]],
ref table3.data[indicies[2][i]],
ref table4.data[indicies[3][i]],
ref table5.data[indicies[4][i]]);
}
}
catch(QueryExecutor.HandledException)
{
throw;
}
catch(Exception e)
{
queryExecutor.HandleException(e);
throw new QueryExecutor.HandledException(e);
}
finally
{
queryExecutor.ReleaseIDBuffer(e1ids);
queryExecutor.ReleaseIdxBufferList(indicies, 5);
}
}
}
}
public partial class E1Components2tc<E1C1, E1C2>
where E1C1 : IComponent, new()
where E1C2 : IComponent, new()
{
public Entity1JoinTo0By0<TS1> parent;
public Func<TS1, Table<E1C1>> table1;
/// <summary>
/// Predicate taking a component and an int, given to a FilteredTimeIndexEnumerator; Exec supplies
/// its time argument to that enumerator's Reset.
/// </summary>
public Func<E1C1, int, bool> filter1;
public Func<TS1, Table<E1C2>> table2;
public E1Components2tc
(Entity1JoinTo0By0<TS1> parent,
Func<TS1, Table<E1C1>> table1, Func<E1C1, int, bool> filter1, 
Func<TS1, Table<E1C2>> table2)
{
this.parent = parent;
this.table1 = table1;
this.filter1 = filter1;
this.table2 = table2;
}
public Prepared Prepare(QueryExecutor queryExecutor)
{
return new Prepared(queryExecutor, this);
}
/// <summary>
/// Starts a two-entity query whose join key comes from the first entity's E1C2 values through key;
/// the result builds the second entity's components.
/// </summary>
public Entity2JoinTo1By2<TS2> Join<TS2>
(Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key)
where TS2 : new()
{
return new Entity2JoinTo1By2<TS2>(this, joinTable, key);
}
public class Prepared
{
public QueryExecutor queryExecutor;
public E1Components2tc<E1C1, E1C2> e1c;
IEnumerator<int>[] e1iter;
ulong[][] tables1id;
FilteredTimeIndexEnumerator<E1C1> e1c1iter;
IndexEnumerator<E1C2> e1c2iter;
public Prepared(QueryExecutor queryExecutor, E1Components2tc<E1C1, E1C2> e1c)
{
this.queryExecutor = queryExecutor;
this.e1c = e1c;
e1iter = new IEnumerator<int>[2];
tables1id = new ulong[2][];
e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
e1iter[0] = e1c1iter;
e1c2iter = new IndexEnumerator<E1C2>();
e1iter[1] = e1c2iter;
}
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2);
/// <summary>
/// time is passed only to the filtered first table's Reset; the second table's enumerator takes no
/// time.
/// </summary>
public void Exec<GS>(GS gs, TS1 ts1, int time, Processor<GS> f)
{
var table1 = e1c.table1(ts1);
tables1id[0] = table1.ids;
e1c1iter.Reset(table1,time);
if(!e1c1iter.MoveNext())
{
return;
}

var table2 = e1c.table2(ts1);
tables1id[1] = table2.ids;
e1c2iter.Reset(table2);
if(!e1c2iter.MoveNext())
{
return;
}

var indicies = queryExecutor.GetIdxBufferList(2);
var e1ids = queryExecutor.GetIDBuffer();
try
{
var idCount = QueryExecutor.GatherEntity
(e1ids, indicies,
tables1id, e1iter);
for (int i = 0; i < idCount; i++)
{
f(gs,
e1ids[i],
ref table1.data[indicies[0][i]],
ref table2.data[indicies[1][i]]);
}
}
catch(QueryExecutor.HandledException)
{
throw;
}
catch(Exception e)
{
queryExecutor.HandleException(e);
throw new QueryExecutor.HandledException(e);
}
finally
{
queryExecutor.ReleaseIDBuffer(e1ids);
queryExecutor.ReleaseIdxBufferList(indicies, 2);
}
}
}
public partial class Entity2JoinTo1By2<TS2>
where TS2 : new()
{
public E1Components2tc<E1C1, E1C2> e1c;
public Func<TS1, Table<E1C2>> joinTable;
/// <summary>
/// Maps a first-entity E1C2 value to the ulong matched against the second entity's ids.
/// </summary>
public Func<E1C2, ulong> key;
public Entity2JoinTo1By2(E1Components2tc<E1C1, E1C2> e1c, Func<TS1, Table<E1C2>> joinTable, Func<E1C2, ulong> key)
{
this.e1c = e1c;
this.joinTable = joinTable;
this.key = key;
}
/// <summary>
/// The overloads choose the second entity's shape: one time-filtered table, one plain table, or two
/// plain tables.
/// </summary>
public E2Components1t<E2C1> Components<E2C1>
(Func<TS2, Table<E2C1>> table1, Func<E2C1, int, bool> filter1)
where E2C1 : IComponent, new()
{
return new E2Components1t<E2C1>(this, table1, filter1);
}
public E2Components1c<E2C1> Components<E2C1>
(Func<TS2, Table<E2C1>> table1)
where E2C1 : IComponent, new()
{
return new E2Components1c<E2C1>(this, table1);
}
public E2Components2cc<E2C1, E2C2> Components<E2C1, E2C2>
(Func<TS2, Table<E2C1>> table1, Func<TS2, Table<E2C2>> table2)
where E2C1 : IComponent, new()
where E2C2 : IComponent, new()
{
return new E2Components2cc<E2C1, E2C2>(this, table1, table2);
}
public class E2Components1t<E2C1>
where E2C1 : IComponent, new()
{
public Entity2JoinTo1By2<TS2> parent;
public Func<TS2, Table<E2C1>> table1;
public Func<E2C1, int, bool> filter1;
public E2Components1t
(Entity2JoinTo1By2<TS2> parent, 
Func<TS2, Table<E2C1>> table1, Func<E2C1, int, bool> filter1)
{
this.parent = parent;
this.table1 = table1;
this.filter1 = filter1;
}
public Prepared Prepare(QueryExecutor queryExecutor)
{
return new Prepared(queryExecutor, this);
}
public class Prepared
{
public QueryExecutor queryExecutor;
public E2Components1t<E2C1> e2c;
IEnumerator<int>[] e1iter;
ulong[][] tables1id;
FilteredTimeIndexEnumerator<E1C1> e1c1iter;
IndexEnumerator<E1C2> e1c2iter;
IEnumerator<int>[] e2iter;
ulong[][] tables2id;
FilteredTimeIndexEnumerator<E2C1> e2c1iter;
/// <summary>
/// Both sides get time-filtered enumerators with their own predicates; Exec resets both with the
/// same time.
/// </summary>
public Prepared(QueryExecutor queryExecutor, E2Components1t<E2C1> e2c)
{
this.queryExecutor = queryExecutor;
this.e2c = e2c;
var e1c = e2c.parent.e1c;
e1iter = new IEnumerator<int>[2];
tables1id = new ulong[2][];
e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
e1iter[0] = e1c1iter;
e1c2iter = new IndexEnumerator<E1C2>();
e1iter[1] = e1c2iter;
e2iter = new IEnumerator<int>[1];
tables2id = new ulong[1][];
e2c1iter = new FilteredTimeIndexEnumerator<E2C1>(e2c.filter1);
e2iter[0] = e2c1iter;
}
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ulong e2id, ref E2C1 e2c1);
public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, int time, Processor<GS> f)
{
var e1c = e2c.parent.e1c;

var table1 = e1c.table1(ts1);
tables1id[0] = table1.ids;
e1c1iter.Reset(table1,time);
if(!e1c1iter.MoveNext())
{
return;
}

var table2 = e1c.table2(ts1);
tables1id[1] = table2.ids;
e1c2iter.Reset(table2);
if(!e1c2iter.MoveNext())
{
return;
}

var join = e2c.table1(ts2);
tables2id[0] = join.ids;
// Uses the same time as the first entity's filter.
e2c1iter.Reset(join,time);
if(!e2c1iter.MoveNext())
{
return;
}

// In this runner tables1idx holds the first entity's two index lists and tables2idx the second
// entity's one.
var tables1idx = queryExecutor.GetIdxBufferList(2);
var tables2idx = queryExecutor.GetIdxBufferList(1);
var e1ids = queryExecutor.GetIDBuffer();
var e2ids = queryExecutor.GetIDBuffer();
try
{
var e1Count = QueryExecutor.GatherEntity
(e1ids, tables1idx,
tables1id, e1iter);
var e2Count = QueryExecutor.GatherEntity
(e2ids, tables2idx,
tables2id, e2iter);
if(e1Count + e2Count > 0)
{
var joinKeysBuffer = queryExecutor.GetIDBuffer();
var joinBuffer1 = queryExecutor.GetIdxBuffer();
var joinBuffer2 = queryExecutor.GetIdxBuffer();
var join1KeyBuffer = queryExecutor.GetJoinIdxBuffer();
var join2KeyBuffer = queryExecutor.GetJoinIdxBuffer();
try
{
for (int k = 0; k < e1Count; k++)
{
join1KeyBuffer[k, 0] = k;
}
// Keys come from the E1C2 row of each gathered entity (table2.data at tables1idx[1]) through the
// join's key function.
queryExecutor.FillReferences<E1C2>
(joinKeysBuffer, e1Count, 
join1KeyBuffer, join2KeyBuffer, 0, 
table2.data, tables1idx[1], 
e2c.parent.key, 1);
{
var joinCount = QueryExecutor.Join
(joinKeysBuffer, e1Count,
 e2ids, e2Count,
 joinBuffer1, joinBuffer2);
for (int k = 0; k < joinCount; k++)
{
var idx1 = joinBuffer1[k];
// Same mapping as in the other joins: the key position goes through join2KeyBuffer to the gathered
// first-entity position.
var e1i = join2KeyBuffer[idx1, 0];
var idx2 = joinBuffer2[k];
f(gs,
  e1ids[e1i],
  ref table1.data[tables1idx[0][e1i]],
  ref table2.data[tables1idx[1][e1i]],
 e2ids[idx2],
 ref join.data[tables2idx[0][idx2]]
 );
}
}
}
catch(QueryExecutor.HandledException)
{
throw;
}
catch(Exception e)
{
queryExecutor.HandleException(e);
throw new QueryExecutor.HandledException(e);
}
finally
{
queryExecutor.ReleaseJoinIdxBuffer(join2KeyBuffer);
queryExecutor.ReleaseJoinIdxBuffer(join1KeyBuffer);
queryExecutor.ReleaseIdxBuffer(joinBuffer2);
queryExecutor.ReleaseIdxBuffer(joinBuffer1);
queryExecutor.ReleaseIDBuffer(joinKeysBuffer);
}
}
}
catch(QueryExecutor.HandledException)
{
throw;
}
catch(Exception e)
{
queryExecutor.HandleException(e);
throw new QueryExecutor.HandledException(e);
}
finally
{
queryExecutor.ReleaseIDBuffer(e2ids);
queryExecutor.ReleaseIDBuffer(e1ids);
queryExecutor.ReleaseIdxBufferList(tables2idx, 1);
queryExecutor.ReleaseIdxBufferList(tables1idx, 2);
}
}
}
}
public partial class E2Components1c<E2C1>
where E2C1 : IComponent, new()
{
/// <summary>
/// The join whose single-table Components overload creates this selector.
/// </summary>
public Entity2JoinTo1By2<TS2> parent;
public Func<TS2, Table<E2C1>> table1;
}
}
}
}
}
}
