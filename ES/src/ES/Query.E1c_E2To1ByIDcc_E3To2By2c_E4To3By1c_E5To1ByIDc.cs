/*
 * Adds the third-, fourth- and fifth-entity stages of a generated, nested query builder. In this
 * chain, entity 3 is matched through a key read from entity 2's second component, and entity 4
 * through a key read from entity 3's component. Each builder stage keeps a reference to its parent
 * and the selectors for its component tables, so a Prepared object can walk the parent chain to
 * reach every selector. Exec takes the tables from the caller's sources, gathers each entity's
 * IDs, joins them level by level while tracking row indices in rented buffers, and calls the
 * processor once per joined row with refs into table data. Buffers go back to the QueryExecutor in
 * finally blocks, and other exceptions are reported once and wrapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ES {
    public partial class Query {

        public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {

            public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {


                public partial class Entity2JoinTo1ByID<TS2> where TS2 : new() {


                    public partial class E2Components2cc<E2C1, E2C2>
                        where E2C1 : IComponent, new()
                        where E2C2 : IComponent, new()
                    {

                        public partial class Entity3JoinTo2By2<TS3> where TS3 : new() {

                            public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {

                                public partial class Prepared {

                                    /// <summary>
                                    /// Runs the three-entity query and calls f once per joined
                                    /// (entity 1, entity 2, entity 3) row. It relies on the
                                    /// iterator and ID-slot fields set up by this Prepared, and on
                                    /// e3c linking back through e2c to the entity 1 stage. If any
                                    /// component table yields no first element, it returns before
                                    /// renting any buffer, so no cleanup is needed on that path.
                                    /// </summary>
                                    public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, Processor<GS> f) {

                                        // Entity 2's stage is reached through entity 3's parent,
                                        // because this Prepared stores only the deepest component
                                        // stage.
                                        var e2c = e3c.parent.e2c;
                                        // The selector picks entity 1's table out of ts1. Its ids
                                        // array goes into slot 0, where GatherEntity reads it
                                        // together with e1iter, which Reset ties to the same
                                        // table.
                                        var table1 = e2c.parent.e1c.table1.Invoke(ts1);
                                        tables1id[0] = table1.ids;
                                        e1c1iter.Reset(table1);
                                        // An empty component table means no row can survive the
                                        // join, so the method returns before renting buffers and f
                                        // is never called.
                                        if(!e1c1iter.MoveNext()) {
                                            return;
                                        }

                                        // Entity 2 has two component tables, so it fills slots 0
                                        // and 1 of tables2id; both iterators must yield something
                                        // before the query goes on.
                                        var table21 = e2c.table1.Invoke(ts2);
                                        tables2id[0] = table21.ids;
                                        e2c1iter.Reset(table21);
                                        if (!e2c1iter.MoveNext()) {
                                            return;
                                        }

                                        // The second component table of entity 2 is also where
                                        // entity 3's join key is later read (table22.data in the
                                        // FillReferences call below).
                                        var table22 = e2c.table2.Invoke(ts2);
                                        tables2id[1] = table22.ids;
                                        e2c2iter.Reset(table22);
                                        if (!e2c2iter.MoveNext()) {
                                            return;
                                        }

                                        // Entity 3's single component table fills slot 0, and its
                                        // iterator gets the same empty check as the others.
                                        var table31 = e3c.table1.Invoke(ts3);
                                        tables3id[0] = table31.ids;
                                        e3c1iter.Reset(table31);
                                        if (!e3c1iter.MoveNext()) {
                                            return;
                                        }

                                        // Each index buffer list is sized by its entity's
                                        // component count (1, 2, 1). The matching
                                        // ReleaseIdxBufferList calls in the outer finally must
                                        // pass the same counts.
                                        var ids1Idxes = queryExecutor.GetIdxBufferList(1);
                                        var ids2Idxes = queryExecutor.GetIdxBufferList(2);
                                        var ids3Idxes = queryExecutor.GetIdxBufferList(1);

                                        // Rented buffers that GatherEntity fills with each
                                        // entity's gathered IDs. They are indexed by the gathered
                                        // position that the merged-index tables refer to.
                                        var ids1 = queryExecutor.GetIDBuffer();
                                        var ids2 = queryExecutor.GetIDBuffer();
                                        var ids3 = queryExecutor.GetIDBuffer();
                                        // Everything after the buffers are rented sits in this
                                        // try, so the finally below returns them even if
                                        // gathering, joining or f throws.
                                        try {

                                            // GatherEntity returns the number of gathered
                                            // entities. It writes their IDs into ids1 and, per
                                            // component, the matching row positions into
                                            // ids1Idxes, which the call to f later uses to index
                                            // table data.
                                            var count1 = QueryExecutor.GatherEntity(ids1, ids1Idxes, tables1id, e1iter); // 3; { 0, 1, 2 }, { 0 0 0 { {0}, {0} }
                                            var count2 = QueryExecutor.GatherEntity(ids2, ids2Idxes, tables2id, e2iter); // 2 { 0, 2 } { 0 2 { {0, 1}, {0, 2} }
                                            var count3 = QueryExecutor.GatherEntity(ids3, ids3Idxes, tables3id, e3iter); // 2 { 0, 1 } { 0 2 { {0, 2}, {0, 2} }

                                            // The join and the calls to f run only when at least
                                            // one entity was gathered across all levels. The test
                                            // adds the counts rather than requiring each one to be
                                            // non-zero.
                                            if (count1 + count2 + count3 > 0) {
                                                //e1   0   1
                                                //e2 0   1   2
                                                //e3 0 1   0 1
                                                //   0 0   3 3  : { 0, 0 }, { 3, 3 } : { 0, 3 }   { 0, 3 } : 0 3 : { {0, 1}, {0, 3}, {0, 4}, {0, 5} }
                                                //   1 2   4 5

                                                var joinIDValues = queryExecutor.GetIDBuffer();
                                                // joinIdxes and joinPairIdxes receive each Join's
                                                // pair list. Pair i is read as the row in
                                                // currentMergedIDIdxes plus the gathered index on
                                                // the newly joined side.
                                                var joinIdxes = queryExecutor.GetIdxBuffer();
                                                var joinPairIdxes = queryExecutor.GetIdxBuffer();

                                                // Two-dimensional buffers in which column k holds
                                                // the gathered index of entity k+1. mergedIdxes is
                                                // the table being built; currentMergedIDIdxes is the
                                                // one that the loops below read back by join index.
                                                var mergedIdxes = queryExecutor.GetJoinIdxBuffer();
                                                var currentMergedIDIdxes = queryExecutor.GetJoinIdxBuffer();
                                                try {

                                                    // Seeds column 0 with the identity mapping, so
                                                    // merged row i starts as gathered entity 1 number i
                                                    // before any join narrows or widens the rows.
                                                    for (var i = 0; i < count1; ++i) {
                                                        mergedIdxes[i, 0] = i;
                                                    }
                                                    // Builds the values that entity 2 is joined against,
                                                    // using entity 1's ids and row positions. It reads
                                                    // the one-column merged rows at level 0 and updates
                                                    // currentMergedIDIdxes for the loop that follows.
                                                    queryExecutor.FillIDReferences(joinIDValues, count1, mergedIdxes, currentMergedIDIdxes, 0, table1.ids, ids1Idxes[0], 1);

                                                    // Returns the number of matched pairs between the
                                                    // entity 1 join values and the gathered entity 2
                                                    // IDs. It refills joinIdxes and joinPairIdxes,
                                                    // overwriting any earlier contents.
                                                    var joined2Count = QueryExecutor.Join(joinIDValues, count1, ids2, count2, joinIdxes, joinPairIdxes);


                                                    // Widens each matched pair into a two-column merged
                                                    // row. For example, with joinIdxes {0, 0, 2} and
                                                    // joinPairIdxes {1, 3, 0}, the rows become {c[0,0],
                                                    // 1}, {c[0,0], 3} and {c[2,0], 0}, where c is
                                                    // currentMergedIDIdxes.
                                                    for (var i = 0; i < joined2Count; ++i) {
                                                        var index = joinIdxes[i];
                                                        mergedIdxes[i, 0] = currentMergedIDIdxes[index, 0];
                                                        mergedIdxes[i, 1] = joinPairIdxes[i];
                                                    }
                                                    // Builds the join values for entity 3 by applying
                                                    // entity 3's key function to entity 2's second
                                                    // component, read through ids2Idxes[1]. The width 2
                                                    // tells it how many merged columns to carry into
                                                    // currentMergedIDIdxes.
                                                    queryExecutor.FillReferences(joinIDValues, joined2Count, mergedIdxes, currentMergedIDIdxes, 1, table22.data, ids2Idxes[1], e3c.parent.key, 2);

                                                    // The count and pair buffers from the previous Join
                                                    // are overwritten here, so the widening loop above
                                                    // must finish before this call.
                                                    var joined3Count = QueryExecutor.Join(joinIDValues, joined2Count, ids3, count3, joinIdxes, joinPairIdxes);
                                                
                                                    // Each pair is one final result row: the first two
                                                    // columns come from the stored merged row, and
                                                    // entity 3's index comes straight from the pair.
                                                    for (var i = 0; i < joined3Count; ++i) {

                                                        var index = joinIdxes[i];
                                                        
                                                        // mergedIndex0 and mergedIndex1 are gathered
                                                        // positions for entities 1 and 2. They index the ID
                                                        // buffers directly, and through idxes[component]
                                                        // they index table rows.
                                                        var mergedIndex0 = currentMergedIDIdxes[index, 0];
                                                        var mergedIndex1 = currentMergedIDIdxes[index, 1];
                                                        var mergedIndex2 = joinPairIdxes[i];

                                                        // Components are passed by ref into the table data
                                                        // arrays, so changes that f makes are written
                                                        // straight back into the tables.
                                                        f(gs,
                                                            ids1[mergedIndex0], ref table1.data[ids1Idxes[0][mergedIndex0]],
                                                            ids2[mergedIndex1], ref table21.data[ids2Idxes[0][mergedIndex1]], ref table22.data[ids2Idxes[1][mergedIndex1]],
                                                            ids3[mergedIndex2], ref table31.data[ids3Idxes[0][mergedIndex2]]);
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException) {
                                                    // An already handled exception is passed on
                                                    // unchanged so that HandleException is not called
                                                    // twice for the same failure on the way out of the
                                                    // nested try blocks.
                                                    throw;
                                                }
                                                catch (Exception ex) {
                                                    // Any other exception is reported to the executor
                                                    // first and then wrapped. The outer catch therefore
                                                    // sees a HandledException and only rethrows it.
                                                    queryExecutor.HandleException(ex);
                                                    throw new QueryExecutor.HandledException(ex);
                                                }
                                                finally {
                                                    // The join buffers go back in reverse order of
                                                    // renting. This runs before the outer finally
                                                    // releases the gathered-ID buffers.
                                                    queryExecutor.ReleaseJoinIdxBuffer(currentMergedIDIdxes);
                                                    queryExecutor.ReleaseJoinIdxBuffer(mergedIdxes);
                                                    queryExecutor.ReleaseIdxBuffer(joinPairIdxes);
                                                    queryExecutor.ReleaseIdxBuffer(joinIdxes);
                                                    queryExecutor.ReleaseIDBuffer(joinIDValues);
                                                }
                                            }
                                        }
                                        catch (QueryExecutor.HandledException) {
                                            throw;
                                        }
                                        catch (Exception e) {
                                            queryExecutor.HandleException(e);
                                            throw new QueryExecutor.HandledException(e);
                                        }
                                        finally {
                                            // The gathered ID buffers and index lists go back in
                                            // reverse order of renting, whether the method
                                            // completes, returns early from the count check, or
                                            // throws.
                                            queryExecutor.ReleaseIDBuffer(ids3);
                                            queryExecutor.ReleaseIDBuffer(ids2);
                                            queryExecutor.ReleaseIDBuffer(ids1);

                                            // The counts passed here must match the ones given to
                                            // GetIdxBufferList, which are one list per component
                                            // of each entity.
                                            queryExecutor.ReleaseIdxBufferList(ids3Idxes, 1);
                                            queryExecutor.ReleaseIdxBufferList(ids2Idxes, 2);
                                            queryExecutor.ReleaseIdxBufferList(ids1Idxes, 1);
                                        }
                                    }

                                    /// <summary>
                                    /// Callback for one joined row of the three-entity query: each
                                    /// entity's ID, followed by refs to its components in the order
                                    /// the tables were selected.
                                    /// </summary>
                                    public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1);
                                }

                                public partial class Entity4JoinTo3By1<TS4> where TS4 : new() {

                                    /// <summary>
                                    /// The entity 3 component stage. Its own parent chain gives the
                                    /// fourth-entity Prepared access to the entity 1–3 selectors
                                    /// and to entity 3's join key.
                                    /// </summary>
                                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1> e3c;
                                    public Func<TS3, Table<E3C1>> joinTable;
                                    /// <summary>
                                    /// Maps entity 3's component value to the value that entity 4's
                                    /// IDs are joined against; it is applied to table31.data
                                    /// through FillReferences.
                                    /// </summary>
                                    public Func<E3C1, ulong> key;
                                    /// <summary>
                                    /// Only stores the arguments; no table is read until a Prepared
                                    /// built from this stage runs Exec.
                                    /// </summary>
                                    public Entity4JoinTo3By1(Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1> e3c, Func<TS3, Table<E3C1>> joinTable, Func<E3C1, ulong> key) {
                                        this.e3c = e3c;
                                        this.joinTable = joinTable;
                                        this.key = key;
                                    }




                                    /// <summary>
                                    /// Binds entity 4's single component selector and returns the
                                    /// stage that can be prepared or extended further.
                                    /// </summary>
                                    public E4Components1c<E4C1> Components<E4C1>(Func<TS4, Table<E4C1>> table1) where E4C1 : IComponent, new() {
                                        return new E4Components1c<E4C1>(this, table1);
                                    }

                                    public partial class E4Components1c<E4C1> where E4C1 : IComponent, new() {

                                        /// <summary>
                                        /// The stage that this component set belongs to. Prepared
                                        /// follows parent.e3c and parent.key from here.
                                        /// </summary>
                                        public Entity4JoinTo3By1<TS4> parent;
                                        /// <summary>
                                        /// Called during Exec with the entity 4 source to pick its
                                        /// component table.
                                        /// </summary>
                                        public Func<TS4, Table<E4C1>> table1;

                                        public E4Components1c(Entity4JoinTo3By1<TS4> parent, Func<TS4, Table<E4C1>> table1) {

                                            this.parent = parent;
                                            this.table1 = table1;
                                        }

                                        /// <summary>
                                        /// Allocates the iterators and ID slots once, so that
                                        /// repeated Exec calls reuse them instead of rebuilding
                                        /// them.
                                        /// </summary>
                                        public Prepared Prepare(QueryExecutor queryExecutor) {
                                            return new Prepared(queryExecutor, this);
                                        }

                                        /// <summary>
                                        /// Starts the next builder stage for a fifth entity,
                                        /// keeping this stage as its parent.
                                        /// </summary>
                                        public Entity5JoinTo1ByID<TS5> JoinTo1<TS5>() where TS5 : new() {
                                            return new Entity5JoinTo1ByID<TS5>(this);
                                        }

                                        /// <summary>
                                        /// Executable form of the four-entity query. Its per-entity
                                        /// iterator arrays and ID slots are reused across Exec
                                        /// calls, so one instance should not run two Exec calls at
                                        /// the same time.
                                        /// </summary>
                                        public class Prepared {
                                            public QueryExecutor queryExecutor;
                                            public Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> e4c;


                                            /// <summary>
                                            /// For each entity, e*iter and tables*id have one slot
                                            /// per component. The typed IndexEnumerator fields are
                                            /// the same objects as the array entries, kept so that
                                            /// Exec can Reset them with their tables.
                                            /// </summary>
                                            IEnumerator<int>[] e1iter;
                                            ulong[][] tables1id;
                                            IndexEnumerator<E1C1> e1c1iter;


                                            /// <summary>
                                            /// Entity 2 has two components, so its arrays have two
                                            /// slots, filled from table21 and table22.
                                            /// </summary>
                                            IEnumerator<int>[] e2iter;
                                            ulong[][] tables2id;
                                            IndexEnumerator<E2C1> e2c1iter;
                                            IndexEnumerator<E2C2> e2c2iter;

                                            IEnumerator<int>[] e3iter;
                                            ulong[][] tables3id;
                                            IndexEnumerator<E3C1> e3c1iter;

                                            /// <summary>
                                            /// Entity 4's single component slot, filled from the
                                            /// table that e4c.table1 selects.
                                            /// </summary>
                                            IEnumerator<int>[] e4iter;
                                            ulong[][] tables4id;
                                            IndexEnumerator<E4C1> e4c1iter;

                                            /// <summary>
                                            /// Sizes each iterator array to its entity's component
                                            /// count and places the typed enumerators into it. Exec
                                            /// depends on these exact slot positions.
                                            /// </summary>
                                            public Prepared(QueryExecutor queryExecutor, Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> e4c) {
                                                this.queryExecutor = queryExecutor;
                                                this.e4c = e4c;



                                                var e1c = e4c.parent.e3c.parent.e2c.parent.e1c;

                                                // The enumerator stored in e1iter[0] is the same
                                                // instance that Exec resets, so GatherEntity walks
                                                // the table that was most recently reset.
                                                e1iter = new IEnumerator<int>[1];
                                                tables1id = new ulong[1][];
                                                e1c1iter = new IndexEnumerator<E1C1>();
                                                e1iter[0] = e1c1iter;

                                                // Two slots: component 1 of entity 2 at index 0 and
                                                // component 2 at index 1, matching tables2id and
                                                // ids2Idxes.
                                                e2iter = new IEnumerator<int>[2];
                                                tables2id = new ulong[2][];
                                                e2c1iter = new IndexEnumerator<E2C1>();
                                                e2iter[0] = e2c1iter;

                                                e2c2iter = new IndexEnumerator<E2C2>();
                                                e2iter[1] = e2c2iter;

                                                e3iter = new IEnumerator<int>[1];
                                                tables3id = new ulong[1][];
                                                e3c1iter = new IndexEnumerator<E3C1>();
                                                e3iter[0] = e3c1iter;

                                                // Entity 4 gets the same one-slot layout as entities
                                                // 1 and 3.
                                                e4iter = new IEnumerator<int>[1];
                                                tables4id = new ulong[1][];
                                                e4c1iter = new IndexEnumerator<E4C1>();
                                                e4iter[0] = e4c1iter;
                                            }

                                            /// <summary>
                                            /// Runs the four-entity query and calls f once per
                                            /// joined row of entities 1 to 4. It follows the same
                                            /// steps as the three-entity Exec, with one more
                                            /// gather, one more FillReferences and one more Join
                                            /// for entity 4.
                                            /// </summary>
                                            public void Exec<GS>(GS gs, TS1 ts1, TS2 ts2, TS3 ts3, TS4 ts4, Processor<GS> f) {

                                                // Walks from entity 4's stage back to entity 3 and
                                                // entity 2 to reach their selectors and join keys.
                                                var e3c = e4c.parent.e3c;
                                                var e2c = e3c.parent.e2c;
                                                var table1 = e2c.parent.e1c.table1.Invoke(ts1);
                                                tables1id[0] = table1.ids;
                                                e1c1iter.Reset(table1);
                                                if (!e1c1iter.MoveNext()) {
                                                    return;
                                                }


                                                var table21 = e2c.table1.Invoke(ts2);
                                                tables2id[0] = table21.ids;
                                                e2c1iter.Reset(table21);
                                                if (!e2c1iter.MoveNext()) {
                                                    return;
                                                }

                                                var table22 = e2c.table2.Invoke(ts2);
                                                tables2id[1] = table22.ids;
                                                e2c2iter.Reset(table22);
                                                if (!e2c2iter.MoveNext()) {
                                                    return;
                                                }

                                                var table31 = e3c.table1.Invoke(ts3);
                                                tables3id[0] = table31.ids;
                                                e3c1iter.Reset(table31);
                                                if (!e3c1iter.MoveNext()) {
                                                    return;
                                                }

                                                // Entity 4's table comes from ts4 and is checked for
                                                // a first element like the others. Any empty table
                                                // ends the query before buffers are rented.
                                                var table41 = e4c.table1.Invoke(ts4);
                                                tables4id[0] = table41.ids;
                                                e4c1iter.Reset(table41);
                                                if (!e4c1iter.MoveNext()) {
                                                    return;
                                                }

                                                // Index buffer lists are sized 1, 2, 1, 1 by
                                                // component count and must be released with the same
                                                // counts.
                                                var ids1Idxes = queryExecutor.GetIdxBufferList(1);
                                                var ids2Idxes = queryExecutor.GetIdxBufferList(2);
                                                var ids3Idxes = queryExecutor.GetIdxBufferList(1);
                                                var ids4Idxes = queryExecutor.GetIdxBufferList(1);

                                                var ids1 = queryExecutor.GetIDBuffer();
                                                var ids2 = queryExecutor.GetIDBuffer();
                                                var ids3 = queryExecutor.GetIDBuffer();
                                                var ids4 = queryExecutor.GetIDBuffer();
                                                try {

                                                    var count1 = QueryExecutor.GatherEntity(ids1, ids1Idxes, tables1id, e1iter); // 3; { 0, 1, 2 }, { 0 0 0 { {0}, {0} }
                                                    var count2 = QueryExecutor.GatherEntity(ids2, ids2Idxes, tables2id, e2iter); // 2 { 0, 2 } { 0 2 { {0, 1}, {0, 2} }
                                                    var count3 = QueryExecutor.GatherEntity(ids3, ids3Idxes, tables3id, e3iter); // 2 { 0, 1 } { 0 2 { {0, 2}, {0, 2} }
                                                    // Entity 4 is gathered like the others; its IDs are
                                                    // the right-hand side of the last Join.
                                                    var count4 = QueryExecutor.GatherEntity(ids4, ids4Idxes, tables4id, e4iter);

                                                    // The join stage is entered when the four counts add
                                                    // up to more than zero.
                                                    if (count1 + count2 + count3 + count4 > 0) {
                                                        //e1   0   1
                                                        //e2 0   1   2
                                                        //e3 0 1   0 1
                                                        //e4 [4] [7]
                                                        //   0 0   3 3  : { 0, 0 }, { 3, 3 } : { 0, 3 }   { 0, 3 } : 0 3 : { {0, 1}, {0, 3}, {0, 4}, {0, 5} }
                                                        //   1 2   4 5

                                                        var joinIDValues = queryExecutor.GetIDBuffer();
                                                        var joinIdxes = queryExecutor.GetIdxBuffer();
                                                        var joinPairIdxes = queryExecutor.GetIdxBuffer();

                                                        var mergedIdxes = queryExecutor.GetJoinIdxBuffer();
                                                        var currentMergedIDIdxes = queryExecutor.GetJoinIdxBuffer();
                                                        try {

                                                            // Column 0 is seeded with gathered entity 1
                                                            // positions before the first join, exactly as in the
                                                            // three-entity Exec.
                                                            for (var i = 0; i < count1; ++i) {
                                                                mergedIdxes[i, 0] = i;
                                                            }
                                                            queryExecutor.FillIDReferences(joinIDValues, count1, mergedIdxes, currentMergedIDIdxes, 0, table1.ids, ids1Idxes[0], 1);

                                                            // First join: entity 1 values against the entity 2
                                                            // IDs, giving joined2Count pairs.
                                                            var joined2Count = QueryExecutor.Join(joinIDValues, count1, ids2, count2, joinIdxes, joinPairIdxes);


                                                            for (var i = 0; i < joined2Count; ++i) {
                                                                var index = joinIdxes[i];
                                                                mergedIdxes[i, 0] = currentMergedIDIdxes[index, 0];
                                                                mergedIdxes[i, 1] = joinPairIdxes[i];
                                                            }
                                                            // Entity 3's join key is computed from entity 2's
                                                            // second component, carrying two merged columns
                                                            // forward.
                                                            queryExecutor.FillReferences(joinIDValues, joined2Count, mergedIdxes, currentMergedIDIdxes, 1, table22.data, ids2Idxes[1], e3c.parent.key, 2);

                                                            var joined3Count = QueryExecutor.Join(joinIDValues, joined2Count, ids3, count3, joinIdxes, joinPairIdxes);

                                                            // Widens each matched pair into a three-column row.
                                                            // Columns 0 and 1 are copied from the stored row
                                                            // that joinIdxes points at, and column 2 is entity
                                                            // 3's gathered index.
                                                            for (var i = 0; i < joined3Count; ++i) {
                                                                var index = joinIdxes[i];
                                                                mergedIdxes[i, 0] = currentMergedIDIdxes[index, 0];
                                                                mergedIdxes[i, 1] = currentMergedIDIdxes[index, 1];
                                                                mergedIdxes[i, 2] = joinPairIdxes[i];
                                                            }
                                                            // Computes entity 4's join values by applying
                                                            // e4c.parent.key to entity 3's component, read
                                                            // through ids3Idxes[0]. Level 2 with width 3 matches
                                                            // the three columns built just above.
                                                            queryExecutor.FillReferences(joinIDValues, joined3Count, mergedIdxes, currentMergedIDIdxes, 2, table31.data, ids3Idxes[0], e4c.parent.key, 3);

                                                            // Last join against the entity 4 IDs. Each resulting
                                                            // pair becomes one call to f.
                                                            var joined4Count = QueryExecutor.Join(joinIDValues, joined3Count, ids4, count4, joinIdxes, joinPairIdxes);

                                                            // The loop variable named id is a pair index, not an
                                                            // entity ID; it indexes joinIdxes and joinPairIdxes.
                                                            for (var id = 0; id < joined4Count; ++id) {

                                                                var index = joinIdxes[id];

                                                                var mergedIndex0 = currentMergedIDIdxes[index, 0];
                                                                var mergedIndex1 = currentMergedIDIdxes[index, 1];
                                                                var mergedIndex2 = currentMergedIDIdxes[index, 2];
                                                                var mergedIndex3 = joinPairIdxes[id];

                                                                // Each component ref is taken as
                                                                // ids*Idxes[component][gathered index] into that
                                                                // table's data, so f writes directly into the
                                                                // tables.
                                                                f(gs,
                                                                    ids1[mergedIndex0], ref table1.data[ids1Idxes[0][mergedIndex0]],
                                                                    ids2[mergedIndex1], ref table21.data[ids2Idxes[0][mergedIndex1]], ref table22.data[ids2Idxes[1][mergedIndex1]],
                                                                    ids3[mergedIndex2], ref table31.data[ids3Idxes[0][mergedIndex2]],
                                                                    ids4[mergedIndex3], ref table41.data[ids4Idxes[0][mergedIndex3]]);
                                                            }
                                                        }
                                                        catch (QueryExecutor.HandledException) {
                                                            // Rethrown unchanged so that the outer catch does
                                                            // not report it a second time.
                                                            throw;
                                                        }
                                                        catch (Exception ex) {
                                                            queryExecutor.HandleException(ex);
                                                            throw new QueryExecutor.HandledException(ex);
                                                        }
                                                        finally {
                                                            queryExecutor.ReleaseJoinIdxBuffer(currentMergedIDIdxes);
                                                            queryExecutor.ReleaseJoinIdxBuffer(mergedIdxes);
                                                            queryExecutor.ReleaseIdxBuffer(joinPairIdxes);
                                                            queryExecutor.ReleaseIdxBuffer(joinIdxes);
                                                            queryExecutor.ReleaseIDBuffer(joinIDValues);
                                                        }
                                                    }
                                                }
                                                catch (QueryExecutor.HandledException) {
                                                    throw;
                                                }
                                                catch (Exception e) {
                                                    queryExecutor.HandleException(e);
                                                    throw new QueryExecutor.HandledException(e);
                                                }
                                                finally {
                                                    // The four gathered ID buffers go back in reverse
                                                    // order of renting.
                                                    queryExecutor.ReleaseIDBuffer(ids4);
                                                    queryExecutor.ReleaseIDBuffer(ids3);
                                                    queryExecutor.ReleaseIDBuffer(ids2);
                                                    queryExecutor.ReleaseIDBuffer(ids1);

                                                    // The counts 1, 1, 2, 1 mirror the renting calls for
                                                    // entities 4, 3, 2 and 1.
                                                    queryExecutor.ReleaseIdxBufferList(ids4Idxes, 1);
                                                    queryExecutor.ReleaseIdxBufferList(ids3Idxes, 1);
                                                    queryExecutor.ReleaseIdxBufferList(ids2Idxes, 2);
                                                    queryExecutor.ReleaseIdxBufferList(ids1Idxes, 1);
                                                }
                                            }

                                            /// <summary>
                                            /// Callback for one joined row of the four-entity
                                            /// query: IDs and component refs for entities 1 to 4 in
                                            /// join order.
                                            /// </summary>
                                            public delegate void Processor<GS>(GS gs, ulong e1id, ref E1C1 e1c1, ulong e2id, ref E2C1 e2c1, ref E2C2 e2c2, ulong e3id, ref E3C1 e3c1, ulong e4id, ref E4C1 e4c1);
                                        }

                                        public partial class Entity5JoinTo1ByID<TS5> where TS5 : new() {

                                            /// <summary>
                                            /// The entity 4 component stage, from which the
                                            /// fifth-entity Prepared walks back through the whole
                                            /// chain.
                                            /// </summary>
                                            public Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> e4c;

                                            /// <summary>
                                            /// Only links to the previous stage; the fifth entity's
                                            /// component selector is supplied through Components.
                                            /// </summary>
                                            public Entity5JoinTo1ByID(Entity4JoinTo3By1<TS4>.E4Components1c<E4C1> e4c) {
                                                this.e4c = e4c;
                                            }



                                            /// <summary>
                                            /// Binds entity 5's single component selector to this
                                            /// stage.
                                            /// </summary>
                                            public E5Components1c<E5C1> Components<E5C1>(Func<TS5, Table<E5C1>> table1) where E5C1 : IComponent, new() {
                                                return new E5Components1c<E5C1>(this, table1);
                                            }

                                            public partial class E5Components1c<E5C1> where E5C1 : IComponent, new() {

                                                /// <summary>
                                                /// The builder stage this component set belongs to;
                                                /// Prepared reaches e4c through it.
                                                /// </summary>
                                                public Entity5JoinTo1ByID<TS5> parent;
                                                /// <summary>
                                                /// Selects entity 5's component table from the TS5
                                                /// source.
                                                /// </summary>
                                                public Func<TS5, Table<E5C1>> table1;

                                                public E5Components1c(Entity5JoinTo1ByID<TS5> parent, Func<TS5, Table<E5C1>> table1) {

                                                    this.parent = parent;
                                                    this.table1 = table1;
                                                }

                                                /// <summary>
                                                /// Builds the reusable iterator state for the
                                                /// five-entity query from this stage.
                                                /// </summary>
                                                public Prepared Prepare(QueryExecutor queryExecutor)
                                                {
                                                    return new Prepared(queryExecutor, this);
                                                }


                                                public partial class Prepared {
                                                    public QueryExecutor queryExecutor;
                                                    /// <summary>
                                                    /// The fully typed entity 5 stage, the root for
                                                    /// walking back to the selectors of entities 1 to 4.
                                                    /// </summary>
                                                    public Query.Entity1JoinTo0By0<TS1>.E1Components1c<E1C1>.Entity2JoinTo1ByID<TS2>.E2Components2cc<E2C1, E2C2>.Entity3JoinTo2By2<TS3>.E3Components1c<E3C1>.Entity4JoinTo3By1<TS4>.E4Components1c<E4C1>.Entity5JoinTo1ByID<TS5>.E5Components1c<E5C1> e5c;


                                                    IEnumerator<int>[] e1iter;
                                                    ulong[][] tables1id;
                                                    IndexEnumerator<E1C1> e1c1iter;


                                                    /// <summary>
                                                    /// Entity 2 keeps two component slots here as well,
                                                    /// in the same order as in the smaller queries.
                                                    /// </summary>
                                                    IEnumerator<int>[] e2iter;
                                                    ulong[][] tables2id;
                                                    IndexEnumerator<E2C1> e2c1iter;
                                                    IndexEnumerator<E2C2> e2c2iter;

                                                    IEnumerator<int>[] e3iter;
                                                    ulong[][] tables3id;
                                                    IndexEnumerator<E3C1> e3c1iter;

                                                    IEnumerator<int>[] e4iter;
                                                    ulong[][] tables4id;
                                                    IndexEnumerator<E4C1> e4c1iter;

                                                    /// <summary>
                                                    /// Entity 5's single component slot, set up like
                                                    /// those of entities 1, 3 and 4.
                                                    /// </summary>
                                                    IEnumerator<int>[] e5iter;
                                                    ulong[][] tables5id;
                                                    IndexEnumerator<E5C1> e5c1iter;

                                                    /// <summary>
                                                    /// Allocates the per-entity iterator arrays and ID
                                                    /// slots, sized by component count, for all five
                                                    /// entities.
                                                    /// </summary>
                                                    public Prepared(QueryExecutor queryExecutor, Entity5JoinTo1ByID<TS5>.E5Components1c<E5C1> e5c) {
                                                        this.queryExecutor = queryExecutor;
                                                        this.e5c = e5c;

                                                        // Walks the parent chain from entity 5 down to
                                                        // entity 1's stage.
                                                        var e4c = e5c.parent.e4c;
                                                        var e3c = e4c.parent.e3c;
                                                        var e2c = e3c.parent.e2c;
                                                        var e1c = e2c.parent.e1c;

                                                        e1iter = new IEnumerator<int>[1];
                                                        tables1id = new ulong[1][];
                                                        e1c1iter = new IndexEnumerator<E1C1>();
                                                        e1iter[0] = e1c1iter;

                                                        // Two slots for entity 2's two components; the
                                                        // enumerator at index 1 belongs to E2C2.
                                                        e2iter = new IEnumerator<int>[2];
                                                        tables2id = new ulong[2][];
                                                        e2c1iter = new IndexEnumerator<E2C1>();
                                                        e2iter[0] = e2c1iter;

                                                        e2c2iter = new IndexEnumerator<E2C2>();
                                                        e2iter[1] = e2c2iter;

                                                        e3iter = new IEnumerator<int>[1];
                                                        tables3id = new ulong[1][];
                                                        e3c1iter = new IndexEnumerator<E3C1>();
                                                        e3iter[0] = e3c1iter;

                                                        e4iter = new IEnumerator<int>[1];
                                                        tables4id = new ulong[1][];
                                                        e4c1iter = new IndexEnumerator<E4C1>();
                                                        e4iter[0] = e4c1iter;

                                                        // Entity 5's enumerator fills the one slot in
                                                        // e5iter, completing the same layout used by the
                                                        // other entities.
                                                        e5iter = new IEnumerator<int>[1];
                                                        tables5id = new ulong[1][];
                                                        e5c1iter = new IndexEnumerator<E5C1>();
                                                        e5iter[0] = e5c1iter;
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
        }
    }
}
