/*
 * Joins entity1 rows holding E1C1 to entity2 rows holding all five E2 components, keying each
 * entity1 row by e2c.parent.key applied to its E1C1. Each match calls the processor with refs into
 * the six tables. Prepared keeps iterators and ID-array slots that Exec overwrites on every call.
 * Pooled QueryExecutor buffers are returned in finally blocks. Failures are reported through
 * HandleException and rethrown as HandledException.
 */
using System;
using System.Collections.Generic;
namespace ES {
public partial class Query {
public partial class Entity1JoinTo0By0<TS1> where TS1: new () {
public partial class E1Components1c<E1C1> where E1C1: IComponent, new () {
public partial class Entity2JoinTo1By1<TS2> where TS2: new () {
public partial class E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> where E2C1: IComponent, new () where E2C2: IComponent, new () where E2C3: IComponent, new () where E2C4: IComponent, new () where E2C5: IComponent, new () {
public partial class Prepared {
/// <summary>
/// Components are passed by ref, so the processor writes straight into the table data arrays.
/// </summary>
public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4, ref E2C5 e2c5);
public QueryExecutor queryExecutor;
public Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c;
IEnumerator<int>[] e1iter;
ulong[][] tables1id;
IndexEnumerator<E1C1> e1c1iter;
IEnumerator<int>[] e2iter;
ulong[][] tables2id;
IndexEnumerator<E2C1> e2c1iter;
IndexEnumerator<E2C2> e2c2iter;
IndexEnumerator<E2C3> e2c3iter;
IndexEnumerator<E2C4> e2c4iter;
IndexEnumerator<E2C5> e2c5iter;
public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1By1<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> e2c) {
this.queryExecutor = queryExecutor;
this.e2c = e2c;
var e1c = e2c.parent.e1c;
e1iter = new IEnumerator<int>[1];
tables1id = new ulong[1][];
e1c1iter = new IndexEnumerator<E1C1>();
e1iter[0] = e1c1iter;
// One slot per E2 table in E2C1 to E2C5 order. Slot k lines up with tables2id[k] in Exec and with
// indices2[k] in the call to f.
e2iter = new IEnumerator<int>[5];
tables2id = new ulong[5][];
e2c1iter = new IndexEnumerator<E2C1>();
e2iter[0] = e2c1iter;
e2c2iter = new IndexEnumerator<E2C2>();
e2iter[1] = e2c2iter;
e2c3iter = new IndexEnumerator<E2C3>();
e2iter[2] = e2c3iter;
e2c4iter = new IndexEnumerator<E2C4>();
e2iter[3] = e2c4iter;
e2c5iter = new IndexEnumerator<E2C5>();
e2iter[4] = e2c5iter;
}
public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
var e1c = e2c.parent.e1c;
var table1 = e1c.table1(ts1);
tables1id[0] = table1.ids; e1c1iter.Reset(table1); if(!e1c1iter.MoveNext()) { return; }
var table2 = e2c.table1(ts2);
tables2id[0] = table2.ids; e2c1iter.Reset(table2); if(!e2c1iter.MoveNext()) { return; }
var table3 = e2c.table2(ts2);
// Any empty E2 table ends the query before a buffer is taken, so nothing needs releasing.
tables2id[1] = table3.ids; e2c2iter.Reset(table3); if(!e2c2iter.MoveNext()) { return; }
var table4 = e2c.table3(ts2);
tables2id[2] = table4.ids; e2c3iter.Reset(table4); if(!e2c3iter.MoveNext()) { return; }
var table5 = e2c.table4(ts2);
tables2id[3] = table5.ids; e2c4iter.Reset(table5); if(!e2c4iter.MoveNext()) { return; }
var table6 = e2c.table5(ts2);
tables2id[4] = table6.ids; e2c5iter.Reset(table6); if(!e2c5iter.MoveNext()) { return; }
var indices1 = queryExecutor.GetIdxBufferList(1);
var indices2 = queryExecutor.GetIdxBufferList(5);
var entities1 = queryExecutor.GetIDBuffer();
var entities2 = queryExecutor.GetIDBuffer();
try {
var c01 = QueryExecutor.GatherEntity(entities1, indices1, tables1id, e1iter);
// indices2[k][n] gives the slot, in the k-th E2 table, of gathered entity n. The call to f relies
// on this.
var c02 = QueryExecutor.GatherEntity(entities2, indices2, tables2id, e2iter);
if(c01 + c02 > 0) {
var a02 = queryExecutor.GetIDBuffer();
var idx1Buffer = queryExecutor.GetIdxBuffer();
var idx2Buffer = queryExecutor.GetIdxBuffer();
var joinIndices1 = queryExecutor.GetJoinIdxBuffer();
var joinIndices2 = queryExecutor.GetJoinIdxBuffer();
try {
for(int i = 0; i < c01; ++i) {
joinIndices1[i, 0] = i;
}
// Keys come from entity1's E1C1. Width 1 because the join rows carry only the entity1 column.
queryExecutor.FillReferences<E1C1>(a02, c01, joinIndices1, joinIndices2, 0, table1.data, indices1[0], e2c.parent.key, 1);
var c03 = QueryExecutor.Join(a02, c01, entities2, c02, idx1Buffer, idx2Buffer);
for(int i=0;i<c03;++i) {
var idx1 = idx1Buffer[i];
// idx1 is a keyed join row, and column 0 maps it back to a position in entities1.
var idx10 = joinIndices2[idx1, 0];
var idx2 = idx2Buffer[i];
// Each E2 table is indexed through its own indices2 list, because one entity sits at different
// slots in different tables.
f(gs, entities1[idx10], ref table1.data[indices1[0][idx10]], entities2[idx2], ref table2.data[indices2[0][idx2]], ref table3.data[indices2[1][idx2]], ref table4.data[indices2[2][idx2]], ref table5.data[indices2[3][idx2]], ref table6.data[indices2[4][idx2]]);
}
}
catch(QueryExecutor.HandledException) {
throw;
}
catch(Exception exc) {
// The failure is reported once here, and the outer catch rethrows the resulting HandledException
// unchanged.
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
queryExecutor.ReleaseIDBuffer(entities2);
queryExecutor.ReleaseIDBuffer(entities1);
// The count 5 must match GetIdxBufferList(5) above.
queryExecutor.ReleaseIdxBufferList(indices2, 5);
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
