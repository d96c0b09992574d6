/*
 * Runs the single-table entity-1 query: Exec resolves the table from ts1, gathers the rows its
 * time filter passes at the given time and calls the processor once per entity with its ID and a
 * ref to its component. Buffers are rented from the QueryExecutor and returned in finally, and
 * failures are reported once and rethrown as HandledException.
 */
namespace ES {
    public partial class Query {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
            /// <summary>
            /// Joins
            ///   entity1.table1[time1]
            /// </summary>
            public partial class E1Components1t<E1C1> where E1C1 : IComponent, new() {
                public partial class Prepared {
                    public delegate void Processor<GS>(GS gs,
                        ulong e1id, ref E1C1 e1c1);

                    public void Exec<GS>(GS gs, TS1 ts1, int time,
                            Processor<GS> f) {
                        var t1 = e1c.table1(ts1);
                        tables1id[0] = t1.ids;
                        e1c1iter.Reset(t1, time);
                        // Returns before renting buffers when no row passes the filter at this
                        // time.
                        if (!e1c1iter.MoveNext()) {
                            return;
                        }
                        var idx = queryExecutor.GetIdxBufferList(1);
                        var id = queryExecutor.GetIDBuffer();
                        try {
                            var count = QueryExecutor.GatherEntity(
                                    id, idx, tables1id, e1iter);
                            // id[i] and idx[0][i] describe the same gathered entity; idx[0][i] is
                            // its row in t1, so the ref aliases stored data and writes by f
                            // persist.
                            for (var i = 0; i < count; i++) {
                                f(gs,
                                    id[i],
                                    ref t1.data[idx[0][i]]);
                            }
                        } catch (QueryExecutor.HandledException) {
                            throw;
                        } catch (System.Exception e) {
                            queryExecutor.HandleException(e);
                            throw new QueryExecutor.HandledException(e);
                        } finally {
                            queryExecutor.ReleaseIDBuffer(id);
                            queryExecutor.ReleaseIdxBufferList(idx, 1);
                        }
                    }
                }
            }
        }
    }
}
