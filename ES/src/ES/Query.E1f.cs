/*
 * Builds and runs multi-stage entity queries over component tables. Each builder stage captures a
 * table selector, an optional row filter and, for joins, a key extractor that maps a component of
 * one stage to an entity id of the next stage. Calls go in order: first the chain of Join and
 * Components calls, then Prepare once to bind a QueryExecutor and allocate the reusable
 * enumerators, then Exec as often as needed. Each Exec shown here gathers the matching rows of
 * every stage into pooled buffers and matches keys to ids stage by stage through FillReferences
 * and Join. It then calls the processor once per matched combination, releases every rented buffer
 * in finally blocks, and reports a failure once before wrapping it in HandledException.
 */
using System.Collections.Generic;

namespace ES
{
    public partial class Query
    {
        public partial class Entity1JoinTo0By0<TS1> where TS1 : new()
        {
            public partial class E1Components1c<E1C1> where E1C1 : IComponent, new()
            {
                public partial class Entity2JoinTo1ByID<TS2> where TS2 : new()
                {
                    public partial class E2Components6cccccc<E2C1, E2C2, E2C3, E2C4, E2C5, E2C6> where E2C1 : IComponent, new() where E2C2 : IComponent, new() where E2C3 : IComponent, new() where E2C4 : IComponent, new() where E2C5 : IComponent, new() where E2C6 : IComponent, new()
                    {
                        public partial class Entity3JoinTo2By6<TS3> where TS3 : new()
                        {
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                            {
                                public partial class Prepared
                                {
                                    /// <summary>
                                    /// Callback for the chain that joins entity 3 onto an entity 2
                                    /// carrying six components; every component arrives by ref, so
                                    /// a write through a parameter reaches whatever storage the
                                    /// caller passed in.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ref E2C3 e2c3, ref E2C4 e2c4, ref E2C5 e2c5, ref E2C6 e2c6, ulong e3id, ref E3C1 e3c1);
                                }
                            }
                        }
                    }
                }
            }

            public partial class E1Components1f<E1C1> where E1C1 : IComponent, new()
            {
                /// <summary>
                /// Stage this component selection hangs off.
                /// </summary>
                public Entity1JoinTo0By0<TS1> parent;
                /// <summary>
                /// Picks the entity-1 table out of the TS1 state; Exec calls it again on every run,
                /// so a table swapped inside the state between runs is picked up.
                /// </summary>
                public System.Func<TS1, Table<E1C1>> table1;
                /// <summary>
                /// Row predicate; Prepared wraps it in a FilteredIndexEnumerator, so only rows it
                /// accepts are ever gathered.
                /// </summary>
                public System.Func<E1C1, bool> filter1;

                public E1Components1f(Entity1JoinTo0By0<TS1> parent, System.Func<TS1, Table<E1C1>> table1, System.Func<E1C1, bool> filter1)
                {
                    this.parent = parent;
                    this.table1 = table1;
                    this.filter1 = filter1;
                }

                /// <summary>
                /// The returned Prepared owns enumerators and id arrays that Exec overwrites on
                /// each call, so one instance serves one Exec at a time; make one per concurrent
                /// use.
                /// </summary>
                public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Prepared Prepare(QueryExecutor queryExecutor)
                {
                    return new E1Components1f<E1C1>.Prepared(queryExecutor, this);
                }
            
                /// <summary>
                /// Starts stage 2: in Exec, key turns each gathered entity-1 component into a ulong
                /// that is looked up among the gathered entity-2 ids.
                /// </summary>
                public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2> Join<TS2>(System.Func<TS1, Table<E1C1>> joinTable, System.Func<E1C1, ulong> key) where TS2 : new()
                {
                    return new Entity2JoinTo1By1<TS2>(this, joinTable, key);
                }
            
                public partial class Prepared
                {
                    /// <summary>
                    /// Source of every pooled buffer Exec rents and returns, and the sink for
                    /// reported exceptions.
                    /// </summary>
                    public QueryExecutor queryExecutor;
                    public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1> e1c;
    
                    /// <summary>
                    /// Enumerator array handed to GatherEntity, parallel to tables1id; entry 0 is
                    /// the same object as e1c1iter, so resetting e1c1iter prepares what
                    /// GatherEntity reads.
                    /// </summary>
                    private System.Collections.Generic.IEnumerator<int>[] e1iter;
                    /// <summary>
                    /// Id column for each component table of entity 1; Exec refreshes entry 0 from
                    /// the current table before gathering.
                    /// </summary>
                    private ulong[][] tables1id;
                    /// <summary>
                    /// Built once with the stage filter and re-pointed at the current table by
                    /// Reset on every Exec.
                    /// </summary>
                    private FilteredIndexEnumerator<E1C1> e1c1iter;
    
                    public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1f<E1C1> e1c)
                    {
                        this.queryExecutor = queryExecutor;
                        this.e1c = e1c;
    
                        // Both arrays have one slot because this stage reads a single component
                        // table.
                        this.e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                        this.tables1id = new ulong[1][];
                        this.e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                        // Links the array slot to the enumerator, so later Reset calls on the
                        // field are seen through the array.
                        this.e1iter[0] = this.e1c1iter;
                    }
    
                    /// <summary>
                    /// Resolves the table, returns early if no row passes the filter, otherwise
                    /// gathers the n matches into pooled buffers and calls f once per match with
                    /// the entity id and a ref to its component.
                    /// </summary>
                    public void Exec<GS>(GS gs, TS1 ts1, Processor<GS> f)
                    {
                        Table<E1C1> table1 = e1c.table1(ts1);         
                        this.tables1id[0] = table1.ids;
                        this.e1c1iter.Reset(table1);
    
                        // Returns before any buffer is rented, so nothing needs releasing; when it
                        // goes on, the enumerator is already positioned on its first match as
                        // GatherEntity receives it.
                        if (!this.e1c1iter.MoveNext()) return;
    
                        // One index buffer per component table; the count 1 here must equal the
                        // count given to ReleaseIdxBufferList.
                        int[][] idxBuffersE1 = queryExecutor.GetIdxBufferList(1);
                        
                        ulong[] e1idBuffer = queryExecutor.GetIDBuffer();
    
                        try
                        {
                            // Afterwards e1idBuffer[0..n) holds entity ids and idxBuffersE1[0][i]
                            // the row of the i-th match in table1.data, which is how the loop
                            // below reads them.
                            int n = QueryExecutor.GatherEntity(e1idBuffer, idxBuffersE1, this.tables1id, this.e1iter);
    
                            for (int i = 0; i < n; i++)
                            {
                                // The ref points into table1.data itself, so any change f makes to
                                // the component is stored in the table.
                                f(gs, e1idBuffer[i], ref table1.data[idxBuffersE1[0][i]]);
                            }
                        }
                        catch (QueryExecutor.HandledException)
                        {
                            // Already reported, for example by an Exec run inside f, so it is
                            // rethrown untouched and reported only once.
                            throw;
                        }
                        catch (System.Exception e)
                        {
                            // Any other failure, including one thrown by f, is passed to
                            // HandleException and then wrapped, so enclosing handlers rethrow it
                            // without reporting it again.
                            queryExecutor.HandleException(e);
                            throw new QueryExecutor.HandledException(e);
                        }
                        finally
                        {
                            // Runs on both normal and exceptional exit, so the pooled buffers
                            // return even when f throws.
                            queryExecutor.ReleaseIDBuffer(e1idBuffer);
                            queryExecutor.ReleaseIdxBufferList(idxBuffersE1, 1);
                        }
                    }

                    /// <summary>
                    /// Receives each matched entity id with a ref to its component row.
                    /// </summary>
                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1);
                }
                
                public partial class Entity2JoinTo1By1<TS2> where TS2 : new()
                {
                    /// <summary>
                    /// Stage 1, whose table selector, filter and Prepared state Exec reuses.
                    /// </summary>
                    public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1> e1c;
                    public System.Func<TS1, Table<E1C1>> joinTable;
                    /// <summary>
                    /// Maps an entity-1 component to the id of the entity-2 row it refers to;
                    /// FillReferences applies it during Exec.
                    /// </summary>
                    public System.Func<E1C1, ulong> key;
                    
                    public Entity2JoinTo1By1(Entity1JoinTo0By0<TS1>.E1Components1f<E1C1> e1c, System.Func<TS1, Table<E1C1>> joinTable, System.Func<E1C1, ulong> key)
                    {
                        this.e1c = e1c;
                        this.joinTable = joinTable;
                        this.key = key;
                    }
    
                    /// <summary>
                    /// Entity-2 selection without a filter: every row of the entity-2 table becomes
                    /// a join candidate.
                    /// </summary>
                    public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1> Components<E2C1>(System.Func<TS2, Table<E2C1>> table1) where E2C1 : IComponent, new()
                    {
                        return new E2Components1c<E2C1>(this, table1);
                    }
                    
                    /// <summary>
                    /// Entity-2 selection whose rows must also pass filter1 before they can be
                    /// joined.
                    /// </summary>
                    public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1> Components<E2C1>(System.Func<TS2, Table<E2C1>> table1, System.Func<E2C1, bool> filter1) where E2C1 : IComponent, new()
                    {
                        return new E2Components1f<E2C1>(this, table1, filter1);
                    }
                    
                    public partial class E2Components1c<E2C1> where E2C1 : IComponent, new()
                    {
                        /// <summary>
                        /// Exec reaches the entity-1 table, filter and join key through this link.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2> parent;
                        /// <summary>
                        /// Picks the entity-2 table out of the TS2 state on every Exec.
                        /// </summary>
                        public System.Func<TS2, Table<E2C1>> table1;
    
                        public E2Components1c(Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2> parent, System.Func<TS2, Table<E2C1>> table1)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                        }
    
                        public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new E2Components1c<E2C1>.Prepared(queryExecutor, this);
                        }
                        
                        /// <summary>
                        /// Starts stage 3: key maps an entity-2 component to an entity-3 id.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3> Join<TS3>(System.Func<TS2, Table<E2C1>> joinTable, System.Func<E2C1, ulong> key) where TS3 : new()
                        {
                            return new Entity3JoinTo2By1<TS3>(this, joinTable, key);
                        }
                        
                        public partial class Prepared
                        {
                            public QueryExecutor queryExecutor;
                            /// <summary>
                            /// Builder chain this instance executes; read on every Exec for
                            /// selectors and keys.
                            /// </summary>
                            public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1> e2c;
    
                            private System.Collections.Generic.IEnumerator<int>[] e1iter;
                            private ulong[][] tables1id;
                            /// <summary>
                            /// Filtered enumerator over the entity-1 table, built from the stage-1
                            /// predicate.
                            /// </summary>
                            private FilteredIndexEnumerator<E1C1> e1c1iter;
    
                            private System.Collections.Generic.IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            /// <summary>
                            /// Unfiltered enumerator over the entity-2 table.
                            /// </summary>
                            private IndexEnumerator<E2C1> e2c1iter;
    
                            public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
    
                                // The entity-1 filter comes from the first stage, so the same
                                // predicate applies as in a single-stage query.
                                var e1c = e2c.parent.e1c;
                                this.e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                this.tables1id = new ulong[1][];
                                this.e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                                this.e1iter[0] = this.e1c1iter;
    
                                this.e2iter = new System.Collections.Generic.IEnumerator<int>[1];
                                this.tables2id = new ulong[1][];
                                // No filter here, so every entity-2 row is gathered.
                                this.e2c1iter = new IndexEnumerator<E2C1>();
                                this.e2iter[0] = this.e2c1iter;
                            }
    
                            /// <summary>
                            /// Gathers both stages, converts each entity-1 component into a key,
                            /// matches the keys against the entity-2 ids and calls f once per
                            /// matched pair.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                // Resolved through the builder chain from ts1, while the entity-2
                                // table comes from ts2.
                                Table<E1C1> f1_table1 = e2c.parent.e1c.table1(ts1);
                                this.tables1id[0] = f1_table1.ids;
                                this.e1c1iter.Reset(f1_table1);
    
                                // No entity-1 row passed the filter, so nothing can match; returns
                                // before renting buffers.
                                if (!this.e1c1iter.MoveNext()) return;
    
                                Table<E2C1> table1 = e2c.table1(ts2);
                                this.tables2id[0] = table1.ids;
                                this.e2c1iter.Reset(table1);
    
                                // An empty entity-2 table leaves no partner for any entity-1 row,
                                // so this returns early as well.
                                if (!this.e2c1iter.MoveNext()) return;
                                
                                // One index-buffer list per stage, each holding one buffer for its
                                // single component table.
                                int[][] idxBuffersE1 = queryExecutor.GetIdxBufferList(1);
                                int[][] idxBuffersE2 = queryExecutor.GetIdxBufferList(1);
    
                                ulong[] e1idBuffer = queryExecutor.GetIDBuffer();
                                ulong[] e2idBuffer = queryExecutor.GetIDBuffer();
     
                                try
                                {
                                    // Each stage is gathered on its own: n1 entity-1 matches and
                                    // n2 entity-2 matches, each with ids and table rows.
                                    int n1 = QueryExecutor.GatherEntity(e1idBuffer, idxBuffersE1, this.tables1id, this.e1iter);
                                    int n2 = QueryExecutor.GatherEntity(e2idBuffer, idxBuffersE2, this.tables2id, this.e2iter);
    
                                    if ((n1 + n2) > 0)
                                    {
                                        // idBufferJI1 receives the keys read from entity-1
                                        // components; idxJIBuffer0 and idxJIBuffer1 receive the
                                        // positions of each match on the key side and the entity-2
                                        // side.
                                        ulong[] idBufferJI1 = queryExecutor.GetIDBuffer();
                                        int[] idxJIBuffer0 = queryExecutor.GetIdxBuffer();
                                        int[] idxJIBuffer1 = queryExecutor.GetIdxBuffer();
    
    
                                        // Two join index tables used in turn: idxBuffersJoined1 is
                                        // the input row map given to FillReferences and
                                        // idxBuffersJoined0 the output it fills.
                                        int[,] idxBuffersJoined1 = queryExecutor.GetJoinIdxBuffer();
                                        int[,] idxBuffersJoined0 = queryExecutor.GetJoinIdxBuffer();
    
                                        try
                                        {
                                            // Seeds column 0 with an identity map (row i points at
                                            // entity-1 gather position i), so FillReferences can
                                            // reach each component through idxBuffersE1[0]; the
                                            // call below is passed column 0 and the column count
                                            // 1.
                                            for (int i = 0; i < n1; i++)
                                            {
                                                idxBuffersJoined1[i, 0] = i;
                                            }
        
                                            // ts2 join to ts1
        
                                            queryExecutor.FillReferences(idBufferJI1, n1, idxBuffersJoined1, idxBuffersJoined0, 0,
                                                f1_table1.data, idxBuffersE1[0],
                                                e2c.parent.key, 1);
        
        
                                            // Matches the n1 keys against the n2 entity-2 ids and
                                            // returns the number of matches, ji1; match i pairs
                                            // key row idxJIBuffer0[i] with entity-2 position
                                            // idxJIBuffer1[i].
                                            int ji1 = QueryExecutor.Join(idBufferJI1, n1, e2idBuffer, n2, idxJIBuffer0, idxJIBuffer1);
    
                                            for (int i = 0; i < ji1; i++)
                                            {
                                                int idxJI0 = idxJIBuffer0[i];
                                                // The key-side position is sent through
                                                // idxBuffersJoined0 to get back to an entity-1
                                                // gather position. Example: if match i has
                                                // idxJIBuffer0[i] = 2 and idxJIBuffer1[i] = 0, then
                                                // ix0 = idxBuffersJoined0[2, 0] and ix1 = 0.
                                                int ix0 = idxBuffersJoined0[idxJI0, 0];
                                                int ix1 = idxJIBuffer1[i];
    
                                                // Both components are passed as refs into their own
                                                // table arrays, so changes made by f are stored in
                                                // place.
                                                f(gs, e1idBuffer[ix0], ref f1_table1.data[idxBuffersE1[0][ix0]], e2idBuffer[ix1], ref table1.data[idxBuffersE2[0][ix1]]);
                                            }
    
                                        }
                                        catch (QueryExecutor.HandledException)
                                        {
                                            // Already reported, so it is passed on unchanged to
                                            // the outer handler, which rethrows it too.
                                            throw;
                                        }
                                        catch (System.Exception e)
                                        {
                                            // Reports the failure here; the wrapped exception then
                                            // reaches the outer catch as a HandledException and is
                                            // not reported a second time.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally
                                        {
                                            // Returns the join-time buffers on every exit from the
                                            // join step, before the outer finally returns the
                                            // gather buffers.
                                            queryExecutor.ReleaseJoinIdxBuffer(idxBuffersJoined0);
                                            queryExecutor.ReleaseJoinIdxBuffer(idxBuffersJoined1);
    
                                            queryExecutor.ReleaseIdxBuffer(idxJIBuffer1);
                                            queryExecutor.ReleaseIdxBuffer(idxJIBuffer0);
                                            queryExecutor.ReleaseIDBuffer(idBufferJI1);
                                        }
                                    }
                                }
                                catch (QueryExecutor.HandledException)
                                {
                                    // Covers both a HandledException from the join step and one
                                    // thrown by a nested query.
                                    throw;
                                }
                                catch (System.Exception e)
                                {
                                    // Catches failures from gathering, which happen before the
                                    // inner try is entered.
                                    queryExecutor.HandleException(e);
                                    throw new QueryExecutor.HandledException(e);
                                }
                                finally
                                {
                                    // Releases the four buffers rented before the outer try; list
                                    // counts match the counts used when renting them.
                                    queryExecutor.ReleaseIDBuffer(e2idBuffer);
                                    queryExecutor.ReleaseIDBuffer(e1idBuffer); 
                                    queryExecutor.ReleaseIdxBufferList(idxBuffersE2, 1);
                                    queryExecutor.ReleaseIdxBufferList(idxBuffersE1, 1);
                                }
                            }

                            /// <summary>
                            /// Receives one matched pair: the entity-1 id and component, then the
                            /// entity-2 id and component, all components by ref.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1);
                        }
                        
                        public partial class Entity3JoinTo2By1<TS3> where TS3 : new()
                        {
                            /// <summary>
                            /// Stage 2, reached again in Exec for its table selector and for the
                            /// stage-1 link and key.
                            /// </summary>
                            public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1> e2c;
                            public System.Func<TS2, Table<E2C1>> joinTable;
                            /// <summary>
                            /// Maps an entity-2 component to the id of the entity-3 row it refers
                            /// to.
                            /// </summary>
                            public System.Func<E2C1, ulong> key;
                            
                            public Entity3JoinTo2By1(Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1> e2c, System.Func<TS2, Table<E2C1>> joinTable, System.Func<E2C1, ulong> key)
                            {
                                this.e2c = e2c;
                                this.joinTable = joinTable;
                                this.key = key;
                            }
    
                            /// <summary>
                            /// Unfiltered entity-3 selection; every row of its table is gathered.
                            /// </summary>
                            public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1> Components<E3C1>(System.Func<TS3, Table<E3C1>> table1) where E3C1 : IComponent, new()
                            {
                                return new E3Components1c<E3C1>(this, table1);
                            }
                            
                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new()
                            {
                                /// <summary>
                                /// Exec walks from here to stage 2 and, through it, to stage 1.
                                /// </summary>
                                public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3> parent;
                                /// <summary>
                                /// Picks the entity-3 table out of the TS3 state on every Exec.
                                /// </summary>
                                public System.Func<TS3, Table<E3C1>> table1;
    
                                public E3Components1c(Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3> parent, System.Func<TS3, Table<E3C1>> table1)
                                {
                                    this.parent = parent;
                                    this.table1 = table1;
                                }
    
                                public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1>.Prepared Prepare(QueryExecutor queryExecutor)
                                {
                                    return new E3Components1c<E3C1>.Prepared(queryExecutor, this);
                                }
                                
                                public partial class Prepared
                                {
                                    public QueryExecutor queryExecutor;
                                    /// <summary>
                                    /// Builder chain executed here; Exec reads all three stages'
                                    /// selectors and both join keys through it.
                                    /// </summary>
                                    public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1> e3c;
    
                                    private System.Collections.Generic.IEnumerator<int>[] e1iter;
                                    private ulong[][] tables1id;
                                    /// <summary>
                                    /// Only stage 1 is filtered in this chain; stages 2 and 3 use
                                    /// plain index enumerators.
                                    /// </summary>
                                    private FilteredIndexEnumerator<E1C1> e1c1iter;
    
                                    private System.Collections.Generic.IEnumerator<int>[] e2iter;
                                    private ulong[][] tables2id;
                                    private IndexEnumerator<E2C1> e2c1iter;
    
                                    private System.Collections.Generic.IEnumerator<int>[] e3iter;
                                    private ulong[][] tables3id;
                                    private IndexEnumerator<E3C1> e3c1iter;
    
                                    public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1c<E2C1>.Entity3JoinTo2By1<TS3>.E3Components1c<E3C1> e3c)
                                    {
                                        this.queryExecutor = queryExecutor;
                                        this.e3c = e3c;

                                        // Reaches the stage-1 builder through two parent links to
                                        // get the filter.
                                        var e1c = e3c.parent.e2c.parent.e1c;
                                        this.e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                        this.tables1id = new ulong[1][];
                                        this.e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                                        this.e1iter[0] = this.e1c1iter;
    
    
                                        this.e2iter = new System.Collections.Generic.IEnumerator<int>[1];
                                        this.tables2id = new ulong[1][];
                                        this.e2c1iter = new IndexEnumerator<E2C1>();
                                        this.e2iter[0] = this.e2c1iter;
    
                                        this.e3iter = new System.Collections.Generic.IEnumerator<int>[1];
                                        this.tables3id = new ulong[1][];
                                        this.e3c1iter = new IndexEnumerator<E3C1>();
                                        this.e3iter[0] = this.e3c1iter;
                                    }
                                    
                                    /// <summary>
                                    /// Resolves the tables in the order ts1, ts2, ts3 and returns
                                    /// early when any has no usable row, gathers all three stages,
                                    /// joins stage 1 to stage 2 and then that result to stage 3,
                                    /// and calls f once per matched triple.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f)
                                    {
                                        Table<E1C1> f1_table1 = e3c.parent.e2c.parent.e1c.table1(ts1);
                                        this.tables1id[0] = f1_table1.ids;
                                        this.e1c1iter.Reset(f1_table1);
    
                                        if (!this.e1c1iter.MoveNext()) return;
                                        
                                        // Stage-2 selector, read once and applied to ts2.
                                        var c2_table1 = e3c.parent.e2c.table1;
        
                                        Table<E2C1> f2_table1 = c2_table1(ts2);
                                        this.tables2id[0] = f2_table1.ids;
                                        this.e2c1iter.Reset(f2_table1);
    
                                        // Without entity-2 rows no triple can form, so this
                                        // returns before reading stage 3 or renting buffers.
                                        if (!this.e2c1iter.MoveNext()) return;
                                        
                                        Table<E3C1> table1 = e3c.table1(ts3);
                                        this.tables3id[0] = table1.ids;
                                        this.e3c1iter.Reset(table1);
    
                                        // Same early exit for an empty entity-3 table.
                                        if (!this.e3c1iter.MoveNext()) return;
                                        
                                        // One index-buffer list per stage, three in total,
                                        // returned with the same count of 1 in finally.
                                        int[][] idxBuffersE1 = queryExecutor.GetIdxBufferList(1);
                                        int[][] idxBuffersE2 = queryExecutor.GetIdxBufferList(1);
                                        int[][] idxBuffersE3 = queryExecutor.GetIdxBufferList(1);
                                        
                                        ulong[] e1idBuffer = queryExecutor.GetIDBuffer();
                                        ulong[] e2idBuffer = queryExecutor.GetIDBuffer();
                                        ulong[] e3idBuffer = queryExecutor.GetIDBuffer();
    
                                        try
                                        {
                                            // Gathers the three stages on their own; the joins
                                            // below tie them together.
                                            int n1 = QueryExecutor.GatherEntity(e1idBuffer, idxBuffersE1, this.tables1id, this.e1iter);
                                            int n2 = QueryExecutor.GatherEntity(e2idBuffer, idxBuffersE2, this.tables2id, this.e2iter);
                                            int n3 = QueryExecutor.GatherEntity(e3idBuffer, idxBuffersE3, this.tables3id, this.e3iter);
    
                                            // Join buffers are rented only past this check; the
                                            // inner finally returns them.
                                            if ((n1 + n2 + n3) > 0)
                                            {
                                                // The key buffer and both match-position buffers are
                                                // reused by both join steps.
                                                ulong[] idBufferJI1 = queryExecutor.GetIDBuffer();
                                                int[] idxJIBuffer0 = queryExecutor.GetIdxBuffer();
                                                int[] idxJIBuffer1 = queryExecutor.GetIdxBuffer();
                
                                                // idxBuffersJoined1 and idxBuffersJoined0 swap roles
                                                // between steps: one is the row map FillReferences
                                                // reads, the other the map it fills.
                                                int[,] idxBuffersJoined1 = queryExecutor.GetJoinIdxBuffer();
                                                int[,] idxBuffersJoined0 = queryExecutor.GetJoinIdxBuffer();
                
                                                try
                                                {
                                                    // Identity map for the first step: row i refers to
                                                    // entity-1 gather position i.
                                                    for (int i = 0; i < n1; i++) { idxBuffersJoined1[i, 0] = i; }

                                                    // ts2 join to ts1

                                                    queryExecutor.FillReferences(idBufferJI1, n1, idxBuffersJoined1, idxBuffersJoined0, 0,
                                                        f1_table1.data, idxBuffersE1[0],
                                                        e3c.parent.e2c.parent.key, 1);
                                                
                
                                                    // First step: ji1 matches between keys taken from
                                                    // entity-1 components and the entity-2 ids.
                                                    int ji1 = QueryExecutor.Join(idBufferJI1, n1, e2idBuffer, n2, idxJIBuffer0, idxJIBuffer1);
        
                                                    // Rewrites idxBuffersJoined1 into ji1 matched pairs
                                                    // (column 0 entity-1 position, column 1 entity-2
                                                    // position). This must happen before the second
                                                    // FillReferences and Join overwrite idBufferJI1,
                                                    // idxJIBuffer0, idxJIBuffer1 and idxBuffersJoined0.
                                                    for (int i = 0; i < ji1; i++)
                                                    {
                                                        int idxJI0 = idxJIBuffer0[i];
                                                        // Like the two-stage case, the key-side position is
                                                        // mapped back through idxBuffersJoined0 to an
                                                        // entity-1 gather position.
                                                        idxBuffersJoined1[i, 0] = idxBuffersJoined0[idxJI0, 0];
                                                        // The entity-2 side of the match is already a gather
                                                        // position in e2idBuffer; the next FillReferences is
                                                        // given column 1 and a column count of 2, reading
                                                        // entity-2 components through idxBuffersE2[0].
                                                        idxBuffersJoined1[i, 1] = idxJIBuffer1[i];
                                                    }
    
                                                    // ts3 join to ts1, ts2
    
                                                    queryExecutor.FillReferences(idBufferJI1, ji1, idxBuffersJoined1, idxBuffersJoined0, 1,
                                                        f2_table1.data, idxBuffersE2[0],
                                                        e3c.parent.key, 2);



                                                    // Second step: matches the ji1 keys taken from
                                                    // entity-2 components against the n3 entity-3 ids,
                                                    // giving ji2 triples.
                                                    int ji2 = QueryExecutor.Join(idBufferJI1, ji1, e3idBuffer, n3, idxJIBuffer0, idxJIBuffer1);

                                                    for (int i = 0; i < ji2; i++)
                                                    {
                                                        int idxJI0 = idxJIBuffer0[i];
                                                        // Both earlier positions are read from the row map
                                                        // that the second FillReferences filled. Example: if
                                                        // idxJIBuffer0[i] = 4, then ix0 =
                                                        // idxBuffersJoined0[4, 0] and ix1 =
                                                        // idxBuffersJoined0[4, 1], while ix2 comes straight
                                                        // from idxJIBuffer1[i].
                                                        int ix0 = idxBuffersJoined0[idxJI0, 0];
                                                        int ix1 = idxBuffersJoined0[idxJI0, 1];
                                                        int ix2 = idxJIBuffer1[i];

                                                        // All three components are refs into their table
                                                        // arrays, so writes by f are stored in the tables.
                                                        f(gs, e1idBuffer[ix0], ref f1_table1.data[idxBuffersE1[0][ix0]], e2idBuffer[ix1], ref f2_table1.data[idxBuffersE2[0][ix1]], e3idBuffer[ix2], ref table1.data[idxBuffersE3[0][ix2]]);
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException) 
                                                {
                                                    // Already reported, so it passes through unchanged.
                                                    throw;
                                                }
                                                catch (System.Exception e)
                                                {
                                                    // Reported once here; the outer catch only rethrows
                                                    // the wrapper.
                                                    queryExecutor.HandleException(e);
                                                    throw new QueryExecutor.HandledException(e);
                                                }
                                                finally 
                                                {
                                                    // Returns the join buffers rented inside the outer
                                                    // try, whatever happened in the join steps.
                                                    queryExecutor.ReleaseJoinIdxBuffer(idxBuffersJoined0);
                                                    queryExecutor.ReleaseJoinIdxBuffer(idxBuffersJoined1);
    
                                                    queryExecutor.ReleaseIdxBuffer(idxJIBuffer1);
                                                    queryExecutor.ReleaseIdxBuffer(idxJIBuffer0);
                                                    queryExecutor.ReleaseIDBuffer(idBufferJI1);
                                                }
                                            }
                                        }
                                        catch (QueryExecutor.HandledException) 
                                        {
                                            // Rethrows reported failures from the join steps or
                                            // from nested queries.
                                            throw;
                                        }
                                        catch (System.Exception e)
                                        {
                                            // Catches failures from the gather step, before the
                                            // inner try.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally 
                                        {
                                            // Returns the three id buffers and three index lists
                                            // rented before the outer try.
                                            queryExecutor.ReleaseIDBuffer(e3idBuffer);
                                            queryExecutor.ReleaseIDBuffer(e2idBuffer);
                                            queryExecutor.ReleaseIDBuffer(e1idBuffer); 
                                            queryExecutor.ReleaseIdxBufferList(idxBuffersE3, 1);
                                            queryExecutor.ReleaseIdxBufferList(idxBuffersE2, 1);
                                            queryExecutor.ReleaseIdxBufferList(idxBuffersE1, 1);
                                        }
                                    }

                                    /// <summary>
                                    /// Receives one matched triple of entity ids with their
                                    /// components by ref.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ulong e3id, ref E3C1 e3c1);
                                }
                            }
                        }
                    }
                    
                    public partial class E2Components1f<E2C1> where E2C1 : IComponent, new()
                    {
                        /// <summary>
                        /// Exec reads the stage-1 builder and the join key through this link.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2> parent;
                        /// <summary>
                        /// Picks the entity-2 table out of the TS2 state on every Exec.
                        /// </summary>
                        public System.Func<TS2, Table<E2C1>> table1;
                        /// <summary>
                        /// Entity-2 row predicate; only rows it accepts can be joined.
                        /// </summary>
                        public System.Func<E2C1, bool> filter1;

                        public E2Components1f(Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2> parent, System.Func<TS2, Table<E2C1>> table1, System.Func<E2C1, bool> filter1)
                        {
                            this.parent = parent;
                            this.table1 = table1;
                            this.filter1 = filter1;
                        }

                        /// <summary>
                        /// As with stage 1, the returned instance holds mutable state, so one Exec
                        /// runs on it at a time.
                        /// </summary>
                        public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1>.Prepared Prepare(QueryExecutor queryExecutor)
                        {
                            return new E2Components1f<E2C1>.Prepared(queryExecutor, this);
                        }

                        public partial class Prepared
                        {
                            public QueryExecutor queryExecutor;
                            /// <summary>
                            /// Builder chain this instance executes; both filters and the key are
                            /// read through it.
                            /// </summary>
                            public Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1> e2c;
    
                            private System.Collections.Generic.IEnumerator<int>[] e1iter;
                            private ulong[][] tables1id;
                            private FilteredIndexEnumerator<E1C1> e1c1iter;
    
                            private System.Collections.Generic.IEnumerator<int>[] e2iter;
                            private ulong[][] tables2id;
                            /// <summary>
                            /// Filtered this time, unlike the unfiltered two-stage variant.
                            /// </summary>
                            private FilteredIndexEnumerator<E2C1> e2c1iter;
    
                            public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1f<E1C1>.Entity2JoinTo1By1<TS2>.E2Components1f<E2C1> e2c)
                            {
                                this.queryExecutor = queryExecutor;
                                this.e2c = e2c;
    
                                var e1c = e2c.parent.e1c;
                                this.e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                                this.tables1id = new ulong[1][];
                                this.e1c1iter = new FilteredIndexEnumerator<E1C1>(e1c.filter1);
                                this.e1iter[0] = this.e1c1iter;
    
                                this.e2iter = new System.Collections.Generic.IEnumerator<int>[1];
                                this.tables2id = new ulong[1][];
                                // Built from this stage's own predicate, while the entity-1
                                // enumerator uses the predicate from stage 1.
                                this.e2c1iter = new FilteredIndexEnumerator<E2C1>(e2c.filter1);
                                this.e2iter[0] = this.e2c1iter;
                            }
    
                            /// <summary>
                            /// Same flow as the unfiltered two-stage Exec, except that entity-2
                            /// rows must pass filter1 to be gathered and so to be matched.
                            /// </summary>
                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, Processor<GS> f)
                            {
                                Table<E1C1> f1_table1 = e2c.parent.e1c.table1(ts1);
                                this.tables1id[0] = f1_table1.ids;
                                this.e1c1iter.Reset(f1_table1);
    
                                // No entity-1 row passed its filter, so this returns before
                                // renting buffers.
                                if (!this.e1c1iter.MoveNext()) return;
    
                                Table<E2C1> table1 = e2c.table1(ts2);
                                this.tables2id[0] = table1.ids;
                                this.e2c1iter.Reset(table1);
    
                                // Also returns early when no entity-2 row passes its filter, since
                                // no pair can form.
                                if (!this.e2c1iter.MoveNext()) return;
                                
                                // One buffer list per stage, returned with the same count in
                                // finally.
                                int[][] idxBuffersE1 = queryExecutor.GetIdxBufferList(1);
                                int[][] idxBuffersE2 = queryExecutor.GetIdxBufferList(1);
    
                                ulong[] e1idBuffer = queryExecutor.GetIDBuffer();
                                ulong[] e2idBuffer = queryExecutor.GetIDBuffer();
     
                                try
                                {
                                    // Gathers entity-1 and entity-2 matches on their own; the join
                                    // below pairs them.
                                    int n1 = QueryExecutor.GatherEntity(e1idBuffer, idxBuffersE1, this.tables1id, this.e1iter);
                                    int n2 = QueryExecutor.GatherEntity(e2idBuffer, idxBuffersE2, this.tables2id, this.e2iter);
    
                                    // The join buffers are rented only past this check.
                                    if ((n1 + n2) > 0)
                                    {
                                        ulong[] idBufferJI1 = queryExecutor.GetIDBuffer();
                                        int[] idxJIBuffer0 = queryExecutor.GetIdxBuffer();
                                        int[] idxJIBuffer1 = queryExecutor.GetIdxBuffer();
    
    
                                        int[,] idxBuffersJoined1 = queryExecutor.GetJoinIdxBuffer();
                                        int[,] idxBuffersJoined0 = queryExecutor.GetJoinIdxBuffer();
    
                                        try
                                        {
                                            // Identity map: row i refers to entity-1 gather
                                            // position i, so FillReferences can read components
                                            // through idxBuffersE1[0].
                                            for (int i = 0; i < n1; i++)
                                            {
                                                idxBuffersJoined1[i, 0] = i;
                                            }
        
                                            // ts2 join to ts1
        
                                            queryExecutor.FillReferences(idBufferJI1, n1, idxBuffersJoined1, idxBuffersJoined0, 0,
                                                f1_table1.data, idxBuffersE1[0],
                                                e2c.parent.key, 1);
        
        
                                            // Matches the n1 keys against the n2 filtered entity-2
                                            // ids; ji1 is the number of pairs.
                                            int ji1 = QueryExecutor.Join(idBufferJI1, n1, e2idBuffer, n2, idxJIBuffer0, idxJIBuffer1);
    
                                            for (int i = 0; i < ji1; i++)
                                            {
                                                int idxJI0 = idxJIBuffer0[i];
                                                // Maps the key-side match position back to the
                                                // entity-1 gather position through the row map
                                                // FillReferences filled.
                                                int ix0 = idxBuffersJoined0[idxJI0, 0];
                                                int ix1 = idxJIBuffer1[i];
    
                                                // Refs into both table arrays, so changes made by f
                                                // are stored in place.
                                                f(gs, e1idBuffer[ix0], ref f1_table1.data[idxBuffersE1[0][ix0]], e2idBuffer[ix1], ref table1.data[idxBuffersE2[0][ix1]]);
                                            }
    
                                        }
                                        catch (QueryExecutor.HandledException)
                                        {
                                            // Already reported; passes through to the outer
                                            // handler unchanged.
                                            throw;
                                        }
                                        catch (System.Exception e)
                                        {
                                            // Reports the failure once; the outer catch then sees
                                            // a HandledException and only rethrows it.
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally
                                        {
                                            // Returns the join buffers on every exit from the join
                                            // step.
                                            queryExecutor.ReleaseJoinIdxBuffer(idxBuffersJoined0);
                                            queryExecutor.ReleaseJoinIdxBuffer(idxBuffersJoined1);
    
                                            queryExecutor.ReleaseIdxBuffer(idxJIBuffer1);
                                            queryExecutor.ReleaseIdxBuffer(idxJIBuffer0);
                                            queryExecutor.ReleaseIDBuffer(idBufferJI1);
                                        }
                                    }
                                }
                                catch (QueryExecutor.HandledException)
                                {
                                    // Rethrows failures that were already reported.
                                    throw;
                                }
                                catch (System.Exception e)
                                {
                                    // Catches gather-stage failures, which happen before the inner
                                    // try.
                                    queryExecutor.HandleException(e);
                                    throw new QueryExecutor.HandledException(e);
                                }
                                finally
                                {
                                    // Returns the buffers rented before the outer try, in reverse
                                    // order of renting.
                                    queryExecutor.ReleaseIDBuffer(e2idBuffer);
                                    queryExecutor.ReleaseIDBuffer(e1idBuffer); 
                                    queryExecutor.ReleaseIdxBufferList(idxBuffersE2, 1);
                                    queryExecutor.ReleaseIdxBufferList(idxBuffersE1, 1);
                                }
                            }

                            /// <summary>
                            /// Receives one matched pair of entity ids and refs to their
                            /// components.
                            /// </summary>
                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1);
                        }
                    }
                }
            }

            public partial class E1Components1t<E1C1> where E1C1 : IComponent, new()
            {
                /// <summary>
                /// Stage this component selection hangs off.
                /// </summary>
                public Entity1JoinTo0By0<TS1> parent;
                /// <summary>
                /// Picks the entity-1 table out of the TS1 state.
                /// </summary>
                public System.Func<TS1, Table<E1C1>> table1;
                /// <summary>
                /// Predicate that also takes an int; Prepared passes it to
                /// FilteredTimeIndexEnumerator rather than FilteredIndexEnumerator.
                /// </summary>
                public System.Func<E1C1, int, bool> filter1;

                public E1Components1t(Entity1JoinTo0By0<TS1> parent, System.Func<TS1, Table<E1C1>> table1, System.Func<E1C1, int, bool> filter1)
                {
                    this.parent = parent;
                    this.table1 = table1;
                    this.filter1 = filter1;
                }

                /// <summary>
                /// Prepares the same kind of reusable enumerator state as the other stages, built
                /// around the two-argument filter.
                /// </summary>
                public Entity1JoinTo0By0<TS1>.E1Components1t<E1C1>.Prepared Prepare(QueryExecutor queryExecutor)
                {
                    return new E1Components1t<E1C1>.Prepared(queryExecutor, this);
                }

                /// <summary>
                /// A join that captures no key extractor, only this stage.
                /// </summary>
                public Entity1JoinTo0By0<TS1>.E1Components1t<E1C1>.Entity2JoinTo1ByID<TS2> Join<TS2>() where TS2 : new()
                {
                    return new Entity2JoinTo1ByID<TS2>(this);
                }
            
                /// <summary>
                /// Keyed join: key maps each entity-1 component to an entity-2 id, as in the other
                /// keyed joins.
                /// </summary>
                public Entity1JoinTo0By0<TS1>.E1Components1t<E1C1>.Entity2JoinTo1By1<TS2> Join<TS2>(System.Func<TS1, Table<E1C1>> joinTable, System.Func<E1C1, ulong> key) where TS2 : new()
                {
                    return new Entity2JoinTo1By1<TS2>(this, joinTable, key);
                }
            
                public partial class Prepared
                {
                    public QueryExecutor queryExecutor;
                    /// <summary>
                    /// Builder whose table selector and two-argument filter this instance uses.
                    /// </summary>
                    public Entity1JoinTo0By0<TS1>.E1Components1t<E1C1> e1c;
    
                    private System.Collections.Generic.IEnumerator<int>[] e1iter;
                    private ulong[][] tables1id;
                    /// <summary>
                    /// Enumerator built from the two-argument filter instead of the single-argument
                    /// one.
                    /// </summary>
                    private FilteredTimeIndexEnumerator<E1C1> e1c1iter;
    
                    public Prepared(QueryExecutor queryExecutor, Entity1JoinTo0By0<TS1>.E1Components1t<E1C1> e1c)
                    {
                        this.queryExecutor = queryExecutor;
                        this.e1c = e1c;
    
                        // One slot each, for the single component table of this stage.
                        this.e1iter = new System.Collections.Generic.IEnumerator<int>[1];
                        this.tables1id = new ulong[1][];
                        this.e1c1iter = new FilteredTimeIndexEnumerator<E1C1>(e1c.filter1);
                        // Links the array slot to the enumerator field, so resetting the field
                        // also prepares what is read through the array.
                        this.e1iter[0] = this.e1c1iter;
                    }
                }
            }
        }
    }
}
