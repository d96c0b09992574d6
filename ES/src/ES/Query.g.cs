namespace ES {

    public partial class Query {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
            public class E1Components4fccc<E1C1, E1C2, E1C3, E1C4> where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() where E1C4 : IComponent, new() {
                public class Prepared {
                    public QueryExecutor queryExecutor;
                    public E1Components4fccc<E1C1, E1C2, E1C3, E1C4> e1c;
                    private System.Collections.Generic.IEnumerator<int>[] e1iter;
                    private ulong[][] tables1id;
                    private FilteredIndexEnumerator<E1C1> e1c1iter;
                    private IndexEnumerator<E1C2> e1c2iter;
                    private IndexEnumerator<E1C3> e1c3iter;
                    private IndexEnumerator<E1C4> e1c4iter;
                    public Prepared(QueryExecutor queryExecutor, E1Components4fccc<E1C1, E1C2, E1C3, E1C4> e1c) {
                        this.queryExecutor = queryExecutor;
                        this.e1c = e1c;
                        e1iter = new System.Collections.Generic.IEnumerator<int>[4];
                        tables1id = new ulong[4][];
                        e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                        e1iter[0] = e1c1iter;
                        e1c2iter = new IndexEnumerator<E1C2>();
                        e1iter[1] = e1c2iter;
                        e1c3iter = new IndexEnumerator<E1C3>();
                        e1iter[2] = e1c3iter;
                        e1c4iter = new IndexEnumerator<E1C4>();
                        e1iter[3] = e1c4iter;
                    }
                    public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f) {
                        var e1c1t = e1c.table1(ts1); tables1id[0] = e1c1t.ids; e1c1iter.Reset(e1c1t); if (!e1c1iter.MoveNext()) return;var e1c2t = e1c.table2(ts1); tables1id[1] = e1c2t.ids; e1c2iter.Reset(e1c2t); if (!e1c2iter.MoveNext()) return;var e1c3t = e1c.table3(ts1); tables1id[2] = e1c3t.ids; e1c3iter.Reset(e1c3t); if (!e1c3iter.MoveNext()) return;var e1c4t = e1c.table4(ts1); tables1id[3] = e1c4t.ids; e1c4iter.Reset(e1c4t); if (!e1c4iter.MoveNext()) return;
                        
                        var e1idx = queryExecutor.GetIdxBufferList(4);
                        var idbuffer = queryExecutor.GetIDBuffer();
                        try {
                            var idbufferCount = QueryExecutor.GatherEntity(idbuffer, e1idx, tables1id, e1iter);
                            for(int i = 0 ; i < idbufferCount ; i++) {
                                f(gs, idbuffer[i], ref e1c1t.data[e1idx[0][i]], ref e1c2t.data[e1idx[1][i]], ref e1c3t.data[e1idx[2][i]], ref e1c4t.data[e1idx[3][i]]);
                            }
                        } catch (QueryExecutor.HandledException) {
                            throw;
                        } catch (System.Exception e) {
                            queryExecutor.HandleException (e);
                            throw new QueryExecutor.HandledException (e);
                        } finally {
                            queryExecutor.ReleaseIDBuffer(idbuffer);
                            queryExecutor.ReleaseIdxBufferList(e1idx, 4);
                        }  
                    }
                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ref E1C4 e1c4);
                }
                public Entity1JoinTo0By0<TS1> parent;
                public System.Func<TS1, Table<E1C1>> table1;
                public System.Func<E1C1, bool> filter1;
                public System.Func<TS1, Table<E1C2>> table2;
                public System.Func<TS1, Table<E1C3>> table3;
                public System.Func<TS1, Table<E1C4>> table4;
                public E1Components4fccc(Query.Entity1JoinTo0By0<TS1> parent, System.Func<TS1, Table<E1C1>> table1, System.Func<E1C1, bool> filter1, System.Func<TS1, Table<E1C2>> table2, System.Func<TS1, Table<E1C3>> table3, System.Func<TS1, Table<E1C4>> table4) {
                    this.parent = parent;
                    this.table1 = table1;
                    this.filter1 = filter1;
                    this.table2 = table2;
                    this.table3 = table3;
                    this.table4 = table4;
                }
                public Query.Entity1JoinTo0By0<TS1>.E1Components4fccc<E1C1, E1C2, E1C3, E1C4>.Prepared Prepare(QueryExecutor queryExecutor) {
                    return new Query.Entity1JoinTo0By0<TS1>.E1Components4fccc<E1C1, E1C2, E1C3, E1C4>.Prepared(queryExecutor, this);
                }
            }
            public partial class E1Components3ccc<E1C1, E1C2, E1C3> where E1C1 : IComponent, new() where E1C2 : IComponent, new() where E1C3 : IComponent, new() {
                public class Prepared {
                    public QueryExecutor queryExecutor;
                    public E1Components3ccc<E1C1, E1C2, E1C3> e1c;
                    private System.Collections.Generic.IEnumerator<int>[] e1iter;
                    private ulong[][] tables1id;
                    private IndexEnumerator<E1C1> e1c1iter;
                    private IndexEnumerator<E1C2> e1c2iter;
                    private IndexEnumerator<E1C3> e1c3iter;
                    public Prepared(QueryExecutor queryExecutor, E1Components3ccc<E1C1, E1C2, E1C3> e1c) {
                        this.queryExecutor = queryExecutor;
                        this.e1c = e1c;
                        e1iter = new System.Collections.Generic.IEnumerator<int>[3];
                        tables1id = new ulong[3][];
                        e1c1iter = new IndexEnumerator<E1C1>();
                        e1iter[0] = e1c1iter;
                        e1c2iter = new IndexEnumerator<E1C2>();
                        e1iter[1] = e1c2iter;
                        e1c3iter = new IndexEnumerator<E1C3>();
                        e1iter[2] = e1c3iter;
                    }
                    public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f) {
                        var e1c1t = e1c.table1(ts1); tables1id[0] = e1c1t.ids; e1c1iter.Reset(e1c1t); if (!e1c1iter.MoveNext()) return;var e1c2t = e1c.table2(ts1); tables1id[1] = e1c2t.ids; e1c2iter.Reset(e1c2t); if (!e1c2iter.MoveNext()) return;var e1c3t = e1c.table3(ts1); tables1id[2] = e1c3t.ids; e1c3iter.Reset(e1c3t); if (!e1c3iter.MoveNext()) return;
                        
                        var e1idx = queryExecutor.GetIdxBufferList(3);
                        var idbuffer = queryExecutor.GetIDBuffer();
                        try {
                            var idbufferCount = QueryExecutor.GatherEntity(idbuffer, e1idx, tables1id, e1iter);
                            for(int i = 0 ; i < idbufferCount ; i++) {
                                f(gs, idbuffer[i], ref e1c1t.data[e1idx[0][i]], ref e1c2t.data[e1idx[1][i]], ref e1c3t.data[e1idx[2][i]]);
                            }
                        } catch (QueryExecutor.HandledException) {
                            throw;
                        } catch (System.Exception e) {
                            queryExecutor.HandleException (e);
                            throw new QueryExecutor.HandledException (e);
                        } finally {
                            queryExecutor.ReleaseIDBuffer(idbuffer);
                            queryExecutor.ReleaseIdxBufferList(e1idx, 3);
                        }  
                    }
                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3);
                }
                public partial class Entity2JoinTo1By3<TS2> where TS2 : new() {
                    public class E2Components2cc<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new() {
                        public class Prepared {
                            public QueryExecutor queryExecutor;
                            public E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components2cc<E2C1, E2C2> e2c;
                            private System.Collections.Generic.IEnumerator<int>[] e1iter;
                            private ulong[][] tables1id;
                            private IndexEnumerator<E1C1> e1c1iter;
                            private IndexEnumerator<E1C2> e1c2iter;
                            private IndexEnumerator<E1C3> e1c3iter;
                            private System.Collections.Generic.IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter;
                            private IndexEnumerator<E2C2> e2c2iter;
                            public Prepared(QueryExecutor queryExecutor, E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components2cc<E2C1, E2C2> e2c) {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                e1iter = new System.Collections.Generic.IEnumerator<int>[3];
                                tables1id = new ulong[3][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e1c2iter = new IndexEnumerator<E1C2>();
                                e1iter[1] = e1c2iter;
                                e1c3iter = new IndexEnumerator<E1C3>();
                                e1iter[2] = e1c3iter;
                                e2iter = new System.Collections.Generic.IEnumerator<int>[2];
                                tables2id = new ulong[2][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>();
                                e2iter[1] = e2c2iter;
                            }
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
                                var e1c = e2c.parent.e1c;
                                var e1c1t = e1c.table1(ts1); tables1id[0] = e1c1t.ids; e1c1iter.Reset(e1c1t); if (!e1c1iter.MoveNext()) return;var e1c2t = e1c.table2(ts1); tables1id[1] = e1c2t.ids; e1c2iter.Reset(e1c2t); if (!e1c2iter.MoveNext()) return;var e1c3t = e1c.table3(ts1); tables1id[2] = e1c3t.ids; e1c3iter.Reset(e1c3t); if (!e1c3iter.MoveNext()) return;var e2c1t = e2c.table1(ts2); tables2id[0] = e2c1t.ids; e2c1iter.Reset(e2c1t); if (!e2c1iter.MoveNext()) return;var e2c2t = e2c.table2(ts2); tables2id[1] = e2c2t.ids; e2c2iter.Reset(e2c2t); if (!e2c2iter.MoveNext()) return;
                                
                                var e1idx = queryExecutor.GetIdxBufferList(3);
                                var e2idx = queryExecutor.GetIdxBufferList(2);
                                var idbuffer1 = queryExecutor.GetIDBuffer();
                                var idbuffer2 = queryExecutor.GetIDBuffer();
                                try {
                                    var idbuffer1count = QueryExecutor.GatherEntity(idbuffer1, e1idx, tables1id, e1iter);
                                    var idbuffer2count = QueryExecutor.GatherEntity(idbuffer2, e2idx, tables2id, e2iter);
                                    if(idbuffer1count + idbuffer2count > 0) {
                                        var e1idbuffer = queryExecutor.GetIDBuffer();
                                        var e1refidx = queryExecutor.GetIdxBuffer();
                                        var e2refidx = queryExecutor.GetIdxBuffer();
                                        var wideidxbuffer = queryExecutor.GetJoinIdxBuffer();
                                        var wideidxbufferp = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            for(int i = 0 ; i < idbuffer1count ; i++) {
                                                wideidxbufferp[i, 0] = i;
                                            }
                                            queryExecutor.FillReferences(e1idbuffer, idbuffer1count, wideidxbufferp, wideidxbuffer, 0, e1c3t.data, e1idx[2], e2c.parent.key, 1);
                                            var idbufferIJcount = QueryExecutor.Join(e1idbuffer, idbuffer1count, idbuffer2, idbuffer2count, e1refidx, e2refidx);
                                            for(int e2i = 0 ; e2i < idbufferIJcount ; e2i++) {
                                                var e1i = e1refidx[e2i];
                                                var e1r = wideidxbuffer[e1i, 0];
                                                var oe2r = e2refidx[e2i];
                                                f(gs, idbuffer1[e1r], ref e1c1t.data[e1idx[0][e1r]], ref e1c2t.data[e1idx[1][e1r]], ref e1c3t.data[e1idx[2][e1r]], idbuffer2[oe2r], ref e2c1t.data[e2idx[0][oe2r]], ref e2c2t.data[e2idx[1][oe2r]]);
                                            }
                                        } catch (QueryExecutor.HandledException) {
                                            throw;
                                        } catch (System.Exception e) {
                                            queryExecutor.HandleException (e);
                                            throw new QueryExecutor.HandledException (e);
                                        } finally {
                                            queryExecutor.ReleaseJoinIdxBuffer(wideidxbufferp);
                                            queryExecutor.ReleaseJoinIdxBuffer(wideidxbuffer);
                                            queryExecutor.ReleaseIdxBuffer(e2refidx);
                                            queryExecutor.ReleaseIdxBuffer(e1refidx);
                                            queryExecutor.ReleaseIDBuffer(e1idbuffer);
                                        }
                                    }
                                } catch (QueryExecutor.HandledException) {
                                    throw;
                                } catch (System.Exception e) {
                                    queryExecutor.HandleException (e);
                                    throw new QueryExecutor.HandledException (e);
                                } finally {
                                    queryExecutor.ReleaseIDBuffer(idbuffer2);
                                    queryExecutor.ReleaseIDBuffer(idbuffer1);
                                    queryExecutor.ReleaseIdxBufferList(e2idx, 2);
                                    queryExecutor.ReleaseIdxBufferList(e1idx, 3);
                                }  
                            }
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2);
                        }
                        public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent;
                        public System.Func<TS2, Table<E2C1>> table1;
                        public System.Func<TS2, Table<E2C2>> table2;
                        public E2Components2cc(Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent, System.Func<TS2, Table<E2C1>> table1, System.Func<TS2, Table<E2C2>> table2) {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                        }
                        public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components2cc<E2C1, E2C2>.Prepared Prepare(QueryExecutor queryExecutor) {
                            return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components2cc<E2C1, E2C2>.Prepared(queryExecutor, this);
                        }
                    }
                    public class E2Components3ccc<E2C1, E2C2, E2C3> where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() {
                        public class Prepared {
                            public QueryExecutor queryExecutor;
                            public E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> e2c;
                            private System.Collections.Generic.IEnumerator<int>[] e1iter;
                            private ulong[][] tables1id;
                            private IndexEnumerator<E1C1> e1c1iter;
                            private IndexEnumerator<E1C2> e1c2iter;
                            private IndexEnumerator<E1C3> e1c3iter;
                            private System.Collections.Generic.IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            private IndexEnumerator<E2C1> e2c1iter;
                            private IndexEnumerator<E2C2> e2c2iter;
                            private IndexEnumerator<E2C3> e2c3iter;
                            public Prepared(QueryExecutor queryExecutor, E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> e2c) {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
                                var e1c = e2c.parent.e1c;
                                e1iter = new System.Collections.Generic.IEnumerator<int>[3];
                                tables1id = new ulong[3][];
                                e1c1iter = new IndexEnumerator<E1C1>();
                                e1iter[0] = e1c1iter;
                                e1c2iter = new IndexEnumerator<E1C2>();
                                e1iter[1] = e1c2iter;
                                e1c3iter = new IndexEnumerator<E1C3>();
                                e1iter[2] = e1c3iter;
                                e2iter = new System.Collections.Generic.IEnumerator<int>[3];
                                tables2id = new ulong[3][];
                                e2c1iter = new IndexEnumerator<E2C1>();
                                e2iter[0] = e2c1iter;
                                e2c2iter = new IndexEnumerator<E2C2>();
                                e2iter[1] = e2c2iter;
                                e2c3iter = new IndexEnumerator<E2C3>();
                                e2iter[2] = e2c3iter;
                            }
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f) {
                                var e1c = e2c.parent.e1c;
                                var e1c1t = e1c.table1(ts1); tables1id[0] = e1c1t.ids; e1c1iter.Reset(e1c1t); if (!e1c1iter.MoveNext()) return;var e1c2t = e1c.table2(ts1); tables1id[1] = e1c2t.ids; e1c2iter.Reset(e1c2t); if (!e1c2iter.MoveNext()) return;var e1c3t = e1c.table3(ts1); tables1id[2] = e1c3t.ids; e1c3iter.Reset(e1c3t); if (!e1c3iter.MoveNext()) return;var e2c1t = e2c.table1(ts2); tables2id[0] = e2c1t.ids; e2c1iter.Reset(e2c1t); if (!e2c1iter.MoveNext()) return;var e2c2t = e2c.table2(ts2); tables2id[1] = e2c2t.ids; e2c2iter.Reset(e2c2t); if (!e2c2iter.MoveNext()) return;var e2c3t = e2c.table3(ts2); tables2id[2] = e2c3t.ids; e2c3iter.Reset(e2c3t); if (!e2c3iter.MoveNext()) return;
                                
                                var e1idx = queryExecutor.GetIdxBufferList(3);
                                var e2idx = queryExecutor.GetIdxBufferList(3);
                                var idbuffer1 = queryExecutor.GetIDBuffer();
                                var idbuffer2 = queryExecutor.GetIDBuffer();
                                try {
                                    var idbuffer1count = QueryExecutor.GatherEntity(idbuffer1, e1idx, tables1id, e1iter);
                                    var idbuffer2count = QueryExecutor.GatherEntity(idbuffer2, e2idx, tables2id, e2iter);
                                    if(idbuffer1count + idbuffer2count > 0) {
                                        var e1idbuffer = queryExecutor.GetIDBuffer();
                                        var e1refidx = queryExecutor.GetIdxBuffer();
                                        var e2refidx = queryExecutor.GetIdxBuffer();
                                        var wideidxbuffer = queryExecutor.GetJoinIdxBuffer();
                                        var wideidxbufferp = queryExecutor.GetJoinIdxBuffer();
                                        try {
                                            for(int i = 0 ; i < idbuffer1count ; i++) {
                                                wideidxbufferp[i, 0] = i;
                                            }
                                            queryExecutor.FillReferences(e1idbuffer, idbuffer1count, wideidxbufferp, wideidxbuffer, 0, e1c3t.data, e1idx[2], e2c.parent.key, 1);
                                            var idbufferIJcount = QueryExecutor.Join(e1idbuffer, idbuffer1count, idbuffer2, idbuffer2count, e1refidx, e2refidx);
                                            for(int e2i = 0 ; e2i < idbufferIJcount ; e2i++) {
                                                var e1i = e1refidx[e2i];
                                                var e1r = wideidxbuffer[e1i, 0];
                                                var oe2r = e2refidx[e2i];
                                                f(gs, idbuffer1[e1r], ref e1c1t.data[e1idx[0][e1r]], ref e1c2t.data[e1idx[1][e1r]], ref e1c3t.data[e1idx[2][e1r]], idbuffer2[oe2r], ref e2c1t.data[e2idx[0][oe2r]], ref e2c2t.data[e2idx[1][oe2r]], ref e2c3t.data[e2idx[2][oe2r]]);
                                            }
                                        } catch (QueryExecutor.HandledException) {
                                            throw;
                                        } catch (System.Exception e) {
                                            queryExecutor.HandleException (e);
                                            throw new QueryExecutor.HandledException (e);
                                        } finally {
                                            queryExecutor.ReleaseJoinIdxBuffer(wideidxbufferp);
                                            queryExecutor.ReleaseJoinIdxBuffer(wideidxbuffer);
                                            queryExecutor.ReleaseIdxBuffer(e2refidx);
                                            queryExecutor.ReleaseIdxBuffer(e1refidx);
                                            queryExecutor.ReleaseIDBuffer(e1idbuffer);
                                        }
                                    }
                                } catch (QueryExecutor.HandledException) {
                                    throw;
                                } catch (System.Exception e) {
                                    queryExecutor.HandleException (e);
                                    throw new QueryExecutor.HandledException (e);
                                } finally {
                                    queryExecutor.ReleaseIDBuffer(idbuffer2);
                                    queryExecutor.ReleaseIDBuffer(idbuffer1);
                                    queryExecutor.ReleaseIdxBufferList(e2idx, 3);
                                    queryExecutor.ReleaseIdxBufferList(e1idx, 3);
                                }  
                            }
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ref E1C2 e1c2, ref E1C3 e1c3, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3);
                        }
                        public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent;
                        public System.Func<TS2, Table<E2C1>> table1;
                        public System.Func<TS2, Table<E2C2>> table2;
                        public System.Func<TS2, Table<E2C3>> table3;
                        public E2Components3ccc(Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> parent, System.Func<TS2, Table<E2C1>> table1, System.Func<TS2, Table<E2C2>> table2, System.Func<TS2, Table<E2C3>> table3) {
                            this.parent = parent;
                            this.table1 = table1;
                            this.table2 = table2;
                            this.table3 = table3;
                        }
                        public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Prepared Prepare(QueryExecutor queryExecutor) {
                            return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>.Prepared(queryExecutor, this);
                        }
                    }
                    public E1Components3ccc<E1C1, E1C2, E1C3> e1c;
                    public System.Func<TS1, Table<E1C3>> joinTable;
                    public System.Func<E1C3, ulong> key;
                    public Entity2JoinTo1By3(E1Components3ccc<E1C1, E1C2, E1C3> e1c, System.Func<TS1, Table<E1C3>> joinTable, System.Func<E1C3, ulong> key) {
                        this.e1c = e1c;
                        this.joinTable = joinTable;
                        this.key = key;
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components1c<E2C1> Components<E2C1>(System.Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new() {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components1c<E2C1>(this, table1);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components1f<E2C1> Components<E2C1>(System.Func<TS2, Table<E2C1>> table1, System.Func<E2C1, bool> filter1) where E2C1 : IComponent, new() {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components1f<E2C1>(this, table1, filter1);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components2cc<E2C1, E2C2> Components<E2C1, E2C2>(System.Func<TS2, Table<E2C1>> table1, System.Func<TS2, Table<E2C2>> table2) where E2C1 : IComponent, new() where E2C2 : IComponent, new() {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components2cc<E2C1, E2C2>(this, table1, table2);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components3ccc<E2C1, E2C2, E2C3> Components<E2C1, E2C2, E2C3>(System.Func<TS2, Table<E2C1>> table1, System.Func<TS2, Table<E2C2>> table2, System.Func<TS2, Table<E2C3>> table3) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components3ccc<E2C1, E2C2, E2C3>(this, table1, table2, table3);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components4cccc<E2C1, E2C2, E2C3, E2C4> Components<E2C1, E2C2, E2C3, E2C4>(System.Func<TS2, Table<E2C1>> table1, System.Func<TS2, Table<E2C2>> table2, System.Func<TS2, Table<E2C3>> table3, System.Func<TS2, Table<E2C4>> table4) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components4cccc<E2C1, E2C2, E2C3, E2C4>(this, table1, table2, table3, table4);
                    }
                    public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5> Components<E2C1, E2C2, E2C3, E2C4, E2C5>(System.Func<TS2, Table<E2C1>> table1, System.Func<TS2, Table<E2C2>> table2, System.Func<TS2, Table<E2C3>> table3, System.Func<TS2, Table<E2C4>> table4, System.Func<TS2, Table<E2C5>> table5) where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() where E2C5 : IComponent, new() {
                        return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>.E2Components5ccccc<E2C1, E2C2, E2C3, E2C4, E2C5>(this, table1, table2, table3, table4, table5);
                    }
                }
                public Entity1JoinTo0By0<TS1> parent;
                public System.Func<TS1, Table<E1C1>> table1;
                public System.Func<TS1, Table<E1C2>> table2;
                public System.Func<TS1, Table<E1C3>> table3;
                public E1Components3ccc(Query.Entity1JoinTo0By0<TS1> parent, System.Func<TS1, Table<E1C1>> table1, System.Func<TS1, Table<E1C2>> table2, System.Func<TS1, Table<E1C3>> table3) {
                    this.parent = parent;
                    this.table1 = table1;
                    this.table2 = table2;
                    this.table3 = table3;
                }
                public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Prepared Prepare(QueryExecutor queryExecutor) {
                    return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Prepared(queryExecutor, this);
                }
                public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2> Join<TS2>(System.Func<TS1, Table<E1C3>> joinTable, System.Func<E1C3, ulong> key) where TS2 : new() {
                    return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1By3<TS2>(this, joinTable, key);
                }
                public Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1ByID<TS2> Join<TS2>() where TS2 : new() {
                    return new Query.Entity1JoinTo0By0<TS1>.E1Components3ccc<E1C1, E1C2, E1C3>.Entity2JoinTo1ByID<TS2>(this);
                }
            }
        }
    }
    

}
