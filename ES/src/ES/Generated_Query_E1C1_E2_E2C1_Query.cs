using System;
using System.Collections.Generic;
namespace ES {
public partial class Query {
public partial class Entity1JoinTo0By0<TS1> where TS1: new () {
public partial class E1Components1c<E1C1> where E1C1: IComponent, new () {
public partial class Entity2JoinTo1By1<TS2> where TS2: new () {
public partial class E2Components1c<E2C1> where E2C1: IComponent, new () {
public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2> parent;
public Func<TS2, Table<E2C1>> table1;
public E2Components1c(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2> parent, Func<TS2, Table<E2C1>> table1) {
this.parent = parent;
this.table1 = table1;
}
/// <summary>
/// Each Prepare builds a new Prepared with its own iterators and scratch arrays.
/// </summary>
public Prepared Prepare(QueryExecutor queryExecutor) {
return new Prepared(queryExecutor, this);
}
/// <summary>
/// Entity3 is joined by a key read from E1C1, so its match is driven by entity1's component, not
/// entity2's.
/// </summary>
public Entity3JoinTo1By1<TS3> JoinTo1<TS3>(Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) where TS3: new () {
return new Entity3JoinTo1By1<TS3>(this, joinTable, key);
}
/// <summary>
/// Entity3 is joined by a key read from E2C1.
/// </summary>
public Entity3JoinTo2By1<TS3> Join<TS3>(Func<TS2, Table<E2C1>> joinTable, Func<E2C1, ulong> key) where TS3: new () {
return new Entity3JoinTo2By1<TS3>(this, joinTable, key);
}
/// <summary>
/// Entity3 is matched by entity ID against entity2 rather than by a component key.
/// </summary>
public Entity3JoinTo2ByID<TS3> Join<TS3>() where TS3: new () {
return new Entity3JoinTo2ByID<TS3>(this);
}
public partial class Prepared {
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1);
public QueryExecutor queryExecutor;
public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1> e2c;
IEnumerator<int>[] e1iter;
ulong[][] tables1id;
IndexEnumerator<E1C1> e1c1iter;
IEnumerator<int>[] e2iter;
ulong[][] tables2id;
IndexEnumerator<E2C1> e2c1iter;
public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1> e2c) {
this.queryExecutor = queryExecutor;
this.e2c = e2c;
var e1c = e2c.parent.e1c;
e1iter = new IEnumerator<int>[1];
tables1id = new ulong[1][];
e1c1iter = new IndexEnumerator<E1C1>();
e1iter[0] = e1c1iter;
e2iter = new IEnumerator<int>[1];
tables2id = new ulong[1][];
e2c1iter = new IndexEnumerator<E2C1>();
e2iter[0] = e2c1iter;
}
/// <summary>
/// Calls f once per (entity1, entity2) pair where entity2's ID matches e2c.parent.key applied to
/// entity1's E1C1.
/// </summary>
public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
var e1c = e2c.parent.e1c;
var table1 = e1c.table1(ts1);
// An empty table, meaning its iterator has no first element, ends the query before any buffer is
// taken from the pool.
tables1id[0] = table1.ids; e1c1iter.Reset(table1); if(!e1c1iter.MoveNext()) { return; }
var table2 = e2c.table1(ts2);
tables2id[0] = table2.ids; e2c1iter.Reset(table2); if(!e2c1iter.MoveNext()) { return; }
var indices1 = queryExecutor.GetIdxBufferList(1);
var indices2 = queryExecutor.GetIdxBufferList(1);
var entities1 = queryExecutor.GetIDBuffer();
var entities2 = queryExecutor.GetIDBuffer();
try {
var c01 = QueryExecutor.GatherEntity(entities1, indices1, tables1id, e1iter);
var c02 = QueryExecutor.GatherEntity(entities2, indices2, tables2id, e2iter);
if(c01 + c02 > 0) {
var a02 = queryExecutor.GetIDBuffer();
var idx1Buffer = queryExecutor.GetIdxBuffer();
var idx2Buffer = queryExecutor.GetIdxBuffer();
var joinIndices1 = queryExecutor.GetJoinIdxBuffer();
var joinIndices2 = queryExecutor.GetJoinIdxBuffer();
try {
for(int i = 0; i < c01; ++i) {
// Column 0 starts as the identity map: join row i points at entities1[i].
joinIndices1[i, 0] = i;
}
// Computes a key per join row into a02 using the E1C1 reached through indices1[0], and copies the
// rows into joinIndices2 for later lookup.
queryExecutor.FillReferences<E1C1>(a02, c01, joinIndices1, joinIndices2, 0, table1.data, indices1[0], e2c.parent.key, 1);
// Returns the match count c03. For each match k, idx1Buffer[k] is a row of a02 or joinIndices2 and
// idx2Buffer[k] is a position in entities2.
var c03 = QueryExecutor.Join(a02, c01, entities2, c02, idx1Buffer, idx2Buffer);
for(int i=0;i<c03;++i) {
var idx1 = idx1Buffer[i];
var idx10 = joinIndices2[idx1, 0];
var idx2 = idx2Buffer[i];
// table2 is indexed through indices2[0], not idx2 directly, because gathered positions are not
// table slots.
f(gs, entities1[idx10], ref table1.data[indices1[0][idx10]], entities2[idx2], ref table2.data[indices2[0][idx2]]);
}
}
catch(QueryExecutor.HandledException) {
// Reported failures are rethrown as they are so they are not wrapped or reported a second time.
throw;
}
catch(Exception exc) {
queryExecutor.HandleException(exc);
throw new QueryExecutor.HandledException(exc);
}
finally {
queryExecutor.ReleaseJoinIdxBuffer(joinIndices2);
queryExecutor.ReleaseJoinIdxBuffer(joinIndices1);
queryExecutor.ReleaseIdxBuffer(idx2Buffer);
queryExecutor.ReleaseIdxBuffer(idx1Buffer);
queryExecutor.ReleaseIDBuffer(a02);
}
}
}
catch(QueryExecutor.HandledException) {
throw;
}
catch(Exception exc) {
queryExecutor.HandleException(exc);
throw new QueryExecutor.HandledException(exc);
}
finally {
// Every buffer obtained before the try is returned here, including when Exec returned with no
// matches.
queryExecutor.ReleaseIDBuffer(entities2);
queryExecutor.ReleaseIDBuffer(entities1);
queryExecutor.ReleaseIdxBufferList(indices2, 1);
queryExecutor.ReleaseIdxBufferList(indices1, 1);
}
}
}
public partial class Entity3JoinTo1By1<TS3> where TS3: new () {
public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1> e2c;
public Func<TS1, Table<E1C1>> joinTable;
public Func<E1C1, ulong> key;
public Entity3JoinTo1By1(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1> e2c, Func<TS1, Table<E1C1>> joinTable, Func<E1C1, ulong> key) {
this.e2c  = e2c;
this.joinTable = joinTable;
this.key = key;
}
/// <summary>
/// filter2 is applied while iterating table2, so entities whose E3C2 fails it never reach the join.
/// </summary>
public E3Components2cf<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<E3C2, bool> filter2) where E3C1: IComponent, new () where E3C2: IComponent, new () {
return new E3Components2cf<E3C1, E3C2>(this, table1, table2, filter2);
}
public E3Components2cc<E3C1, E3C2> Components<E3C1, E3C2>(Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) where E3C1: IComponent, new () where E3C2: IComponent, new () {
return new E3Components2cc<E3C1, E3C2>(this, table1, table2);
}
public E3Components1c<E3C1> Components<E3C1>(Func<TS3, Table<E3C1>> table1) where E3C1: IComponent, new () {
return new E3Components1c<E3C1>(this, table1);
}
public partial class E3Components2cc<E3C1, E3C2> where E3C1: IComponent, new () where E3C2: IComponent, new () {
public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> parent;
public Func<TS3, Table<E3C1>> table1;
public Func<TS3, Table<E3C2>> table2;
public E3Components2cc(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2) {
this.parent = parent;
this.table1 = table1;
this.table2 = table2;
}
public Prepared Prepare(QueryExecutor queryExecutor) {
return new Prepared(queryExecutor, this);
}
public partial class Prepared {
// the same delegate is declared in Query.E1c_E2To1By1c.E3To1By1cc.cs
#if REPEATED_COPY
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);
#endif
public QueryExecutor queryExecutor;
public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2> e3c;
IEnumerator<int>[] e1iter;
ulong[][] tables1id;
IndexEnumerator<E1C1> e1c1iter;
IEnumerator<int>[] e2iter;
ulong[][] tables2id;
IndexEnumerator<E2C1> e2c1iter;
IEnumerator<int>[] e3iter;
ulong[][] tables3id;
IndexEnumerator<E3C1> e3c1iter;
IndexEnumerator<E3C2> e3c2iter;
public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components2cc<E3C1, E3C2> e3c) {
this.queryExecutor = queryExecutor;
this.e3c = e3c;
var e1c = e3c.parent.e2c.parent.e1c;
e1iter = new IEnumerator<int>[1];
tables1id = new ulong[1][];
e1c1iter = new IndexEnumerator<E1C1>();
e1iter[0] = e1c1iter;
e2iter = new IEnumerator<int>[1];
tables2id = new ulong[1][];
e2c1iter = new IndexEnumerator<E2C1>();
e2iter[0] = e2c1iter;
e3iter = new IEnumerator<int>[2];
tables3id = new ulong[2][];
e3c1iter = new IndexEnumerator<E3C1>();
e3iter[0] = e3c1iter;
e3c2iter = new IndexEnumerator<E3C2>();
e3iter[1] = e3c2iter;
}
}
}
public partial class E3Components2cf<E3C1, E3C2> where E3C1: IComponent, new () where E3C2: IComponent, new () {
public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> parent;
public Func<TS3, Table<E3C1>> table1;
public Func<TS3, Table<E3C2>> table2;
public Func<E3C2, bool> filter2;
public E3Components2cf(Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3> parent, Func<TS3, Table<E3C1>> table1, Func<TS3, Table<E3C2>> table2, Func<E3C2, bool> filter2) {
this.parent = parent;
this.table1 = table1;
this.table2 = table2;
this.filter2 = filter2;
}
public Prepared Prepare(QueryExecutor queryExecutor) {
return new Prepared(queryExecutor, this);
}
public partial class Prepared {
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1, ref E3C2 e3c2);
public QueryExecutor queryExecutor;
public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components2cf<E3C1, E3C2> e3c;
IEnumerator<int>[] e1iter;
ulong[][] tables1id;
IndexEnumerator<E1C1> e1c1iter;
IEnumerator<int>[] e2iter;
ulong[][] tables2id;
IndexEnumerator<E2C1> e2c1iter;
IEnumerator<int>[] e3iter;
ulong[][] tables3id;
IndexEnumerator<E3C1> e3c1iter;
/// <summary>
/// Filtered iterator: only E3C2 rows that pass filter2 are gathered.
/// </summary>
FilteredIndexEnumerator<E3C2> e3c2iter;
public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo1By1<TS3>.E3Components2cf<E3C1, E3C2> e3c) {
this.queryExecutor = queryExecutor;
this.e3c = e3c;
var e1c = e3c.parent.e2c.parent.e1c;
e1iter = new IEnumerator<int>[1];
tables1id = new ulong[1][];
e1c1iter = new IndexEnumerator<E1C1>();
e1iter[0] = e1c1iter;
e2iter = new IEnumerator<int>[1];
tables2id = new ulong[1][];
e2c1iter = new IndexEnumerator<E2C1>();
e2iter[0] = e2c1iter;
e3iter = new IEnumerator<int>[2];
tables3id = new ulong[2][];
e3c1iter = new IndexEnumerator<E3C1>();
e3iter[0] = e3c1iter;
e3c2iter = new FilteredIndexEnumerator<E3C2>(e3c.filter2);
e3iter[1] = e3c2iter;
}
public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {
var e2c = e3c.parent.e2c;
var e1c = e2c.parent.e1c;
var table1 = e1c.table1(ts1);
tables1id[0] = table1.ids; e1c1iter.Reset(table1); if(!e1c1iter.MoveNext()) { return; }
var table2 = e2c.table1(ts2);
tables2id[0] = table2.ids; e2c1iter.Reset(table2); if(!e2c1iter.MoveNext()) { return; }
var table3 = e3c.table1(ts3);
tables3id[0] = table3.ids; e3c1iter.Reset(table3); if(!e3c1iter.MoveNext()) { return; }
var table4 = e3c.table2(ts3);
// If the filtered iterator yields no first row, the query returns before any buffer is taken.
tables3id[1] = table4.ids; e3c2iter.Reset(table4); if(!e3c2iter.MoveNext()) { return; }
var indices1 = queryExecutor.GetIdxBufferList(1);
var indices2 = queryExecutor.GetIdxBufferList(1);
var indices3 = queryExecutor.GetIdxBufferList(2);
var entities1 = queryExecutor.GetIDBuffer();
var entities2 = queryExecutor.GetIDBuffer();
var entities3 = queryExecutor.GetIDBuffer();
try {
var c01 = QueryExecutor.GatherEntity(entities1, indices1, tables1id, e1iter);
var c02 = QueryExecutor.GatherEntity(entities2, indices2, tables2id, e2iter);
var c03 = QueryExecutor.GatherEntity(entities3, indices3, tables3id, e3iter);
// The first join runs unless all three gathers came back empty.
if(c01 + c02 + c03 > 0) {
var a02 = queryExecutor.GetIDBuffer();
var idx1Buffer = queryExecutor.GetIdxBuffer();
var idx2Buffer = queryExecutor.GetIdxBuffer();
var joinIndices1 = queryExecutor.GetJoinIdxBuffer();
var joinIndices2 = queryExecutor.GetJoinIdxBuffer();
try {
for(int i = 0; i < c01; ++i) {
joinIndices1[i, 0] = i;
}
queryExecutor.FillReferences<E1C1>(a02, c01, joinIndices1, joinIndices2, 0, table1.data, indices1[0], e2c.parent.key, 1);
var c04 = QueryExecutor.Join(a02, c01, entities2, c02, idx1Buffer, idx2Buffer);
// Rebuilds joinIndices1 with one row per entity1-entity2 match. Column 0 points into entities1 and
// column 1 into entities2. Reading from joinIndices2 means the rows overwritten here are not read
// back. For example, if match 0 pairs a02 row 3 with entities2[7], the new row 0 becomes
// (joinIndices2[3,0], 7).
for (int i = 0; i < c04; ++i) {
var idx1 = idx1Buffer[i];
joinIndices1[i, 0] = joinIndices2[idx1, 0];
joinIndices1[i, 1] = idx2Buffer[i];
}
// The second pass keys on e3c.parent.key applied to entity1's E1C1, because entity3 joins to
// entity1. Width 2 carries both columns into joinIndices2.
queryExecutor.FillReferences<E1C1>(a02, c04, joinIndices1, joinIndices2, 0, table1.data, indices1[0], e3c.parent.key, 2);
// Joins the two-column rows against entities3. idx1Buffer and idx2Buffer are overwritten, so the
// first join's results must already be copied, as the loop above does.
var c05 = QueryExecutor.Join(a02, c04, entities3, c03, idx1Buffer, idx2Buffer);
for(int i=0;i<c05;++i) {
var idx1 = idx1Buffer[i];
// Columns 0 and 1 of the matched row recover the entity1 and entity2 positions, and idx2 gives the
// entity3 position.
var idx10 = joinIndices2[idx1, 0];
var idx11 = joinIndices2[idx1, 1];
var idx2 = idx2Buffer[i];
f(gs, entities1[idx10], ref table1.data[indices1[0][idx10]], entities2[idx11], ref table2.data[indices2[0][idx11]], entities3[idx2], ref table3.data[indices3[0][idx2]], ref table4.data[indices3[1][idx2]]);
}
}
catch(QueryExecutor.HandledException) {
throw;
}
catch(Exception exc) {
queryExecutor.HandleException(exc);
throw new QueryExecutor.HandledException(exc);
}
finally {
queryExecutor.ReleaseJoinIdxBuffer(joinIndices2);
queryExecutor.ReleaseJoinIdxBuffer(joinIndices1);
queryExecutor.ReleaseIdxBuffer(idx2Buffer);
queryExecutor.ReleaseIdxBuffer(idx1Buffer);
queryExecutor.ReleaseIDBuffer(a02);
}
}
}
catch(QueryExecutor.HandledException) {
throw;
}
catch(Exception exc) {
queryExecutor.HandleException(exc);
throw new QueryExecutor.HandledException(exc);
}
finally {
// Three ID buffers and three index lists are released. The counts 2, 1 and 1 must match the
// GetIdxBufferList calls above.
queryExecutor.ReleaseIDBuffer(entities3);
queryExecutor.ReleaseIDBuffer(entities2);
queryExecutor.ReleaseIDBuffer(entities1);
queryExecutor.ReleaseIdxBufferList(indices3, 2);
queryExecutor.ReleaseIdxBufferList(indices2, 1);
queryExecutor.ReleaseIdxBufferList(indices1, 1);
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
