using System;
using System.Collections.Generic;

namespace ES
{
    /// <summary>
    /// The query runtime that every Prepared query runs on: pooled scratch buffers, the entity
    /// gatherer, the sorted merge join, the join key builders and the exception policy.
    /// One executor serves one thread.
    /// </summary>
    public class QueryExecutor
    {
        /// <summary>
        /// Wraps an exception that HandleException has already reported.
        /// </summary>
        public class HandledException : Exception
        {
            public HandledException(Exception inner) : base(inner.Message, inner)
            {
            }
        }

        // the number of rows a pooled buffer holds: the largest gathered entity or joined row count
        public const int MaxRows = 65536;
        // the number of entities a join row can hold
        public const int MaxJoinColumns = 8;

        Common.Debug.ILogger log;

        Stack<ulong[]> idBuffers = new Stack<ulong[]>();
        Stack<int[]> idxBuffers = new Stack<int[]>();
        Stack<int[,]> joinIdxBuffers = new Stack<int[,]>();
        Dictionary<int, Stack<int[][]>> idxBufferLists = new Dictionary<int, Stack<int[][]>>();

        public QueryExecutor(Common.Debug.ILogger log)
        {
            this.log = log;
        }

        public ulong[] GetIDBuffer()
        {
            return idBuffers.Count > 0 ? idBuffers.Pop() : new ulong[MaxRows];
        }

        public void ReleaseIDBuffer(ulong[] buffer)
        {
            idBuffers.Push(buffer);
        }

        public int[] GetIdxBuffer()
        {
            return idxBuffers.Count > 0 ? idxBuffers.Pop() : new int[MaxRows];
        }

        public void ReleaseIdxBuffer(int[] buffer)
        {
            idxBuffers.Push(buffer);
        }

        // n row-index lists, one per component table of an entity
        public int[][] GetIdxBufferList(int n)
        {
            Stack<int[][]> pool;
            if (idxBufferLists.TryGetValue(n, out pool) && pool.Count > 0)
                return pool.Pop();

            var list = new int[n][];
            for (int i = 0; i < n; i++)
                list[i] = new int[MaxRows];
            return list;
        }

        public void ReleaseIdxBufferList(int[][] list, int n)
        {
            Stack<int[][]> pool;
            if (!idxBufferLists.TryGetValue(n, out pool))
                idxBufferLists[n] = pool = new Stack<int[][]>();
            pool.Push(list);
        }

        // rows of joined tuples: column k holds the gathered position of entity k
        public int[,] GetJoinIdxBuffer()
        {
            return joinIdxBuffers.Count > 0 ? joinIdxBuffers.Pop() : new int[MaxRows, MaxJoinColumns];
        }

        public void ReleaseJoinIdxBuffer(int[,] buffer)
        {
            joinIdxBuffers.Push(buffer);
        }

        /// <summary>
        /// Intersects the sorted id arrays of one entity's component tables. Each iterator yields
        /// row positions of its table and arrives already advanced to its first row. The ids
        /// found in every table go to idsOut, and their row in table k to rowIdxOut[k].
        /// Returns the number of ids gathered.
        /// </summary>
        public static int GatherEntity(ulong[] idsOut, int[][] rowIdxOut, ulong[][] tableIds, IEnumerator<int>[] iters)
        {
            int n = iters.Length;
            int count = 0;

            while (true)
            {
                ulong max = 0;
                for (int k = 0; k < n; k++)
                {
                    ulong id = tableIds[k][iters[k].Current];
                    if (id > max)
                        max = id;
                }

                bool all = true;
                for (int k = 0; k < n; k++)
                {
                    while (tableIds[k][iters[k].Current] < max)
                    {
                        if (!iters[k].MoveNext())
                            return count;
                    }
                    if (tableIds[k][iters[k].Current] != max)
                        all = false;
                }

                if (!all)
                    continue;

                idsOut[count] = max;
                for (int k = 0; k < n; k++)
                    rowIdxOut[k][count] = iters[k].Current;
                count++;

                for (int k = 0; k < n; k++)
                {
                    if (!iters[k].MoveNext())
                        return count;
                }
            }
        }

        /// <summary>
        /// Merge join of two ascending key lists. Each matching pair i gives the position in keys1
        /// in pos1Out[i] and the position in keys2 in pos2Out[i]. Returns the number of pairs.
        /// </summary>
        public static int Join(ulong[] keys1, int n1, ulong[] keys2, int n2, int[] pos1Out, int[] pos2Out)
        {
            int i = 0, j = 0, count = 0;

            while (i < n1 && j < n2)
            {
                if (keys1[i] < keys2[j])
                    i++;
                else if (keys1[i] > keys2[j])
                    j++;
                else
                {
                    ulong key = keys1[i];
                    int j0 = j;
                    while (j < n2 && keys2[j] == key)
                        j++;

                    for (; i < n1 && keys1[i] == key; i++)
                    {
                        for (int jj = j0; jj < j; jj++)
                        {
                            pos1Out[count] = i;
                            pos2Out[count] = jj;
                            count++;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// For each of the count rows takes p = rowsIn[i, column] and its join key
        /// key(data[dataRows[p]]). The keys are sorted for the merge into keysOut, and rowsOut
        /// receives the first ncols columns of the rows in that order.
        /// </summary>
        public void FillReferences<C>(ulong[] keysOut, int count, int[,] rowsIn, int[,] rowsOut, int column, C[] data, int[] dataRows, Func<C, ulong> key, int ncols)
        {
            for (int i = 0; i < count; i++)
                keysOut[i] = key(data[dataRows[rowsIn[i, column]]]);

            SortRows(keysOut, count, rowsIn, rowsOut, ncols);
        }

        /// <summary>
        /// As FillReferences, with the entity id ids[idRows[p]] as the join key.
        /// </summary>
        public void FillIDReferences(ulong[] keysOut, int count, int[,] rowsIn, int[,] rowsOut, int column, ulong[] ids, int[] idRows, int ncols)
        {
            for (int i = 0; i < count; i++)
                keysOut[i] = ids[idRows[rowsIn[i, column]]];

            SortRows(keysOut, count, rowsIn, rowsOut, ncols);
        }

        void SortRows(ulong[] keys, int count, int[,] rowsIn, int[,] rowsOut, int ncols)
        {
            int[] order = GetIdxBuffer();
            try
            {
                for (int i = 0; i < count; i++)
                    order[i] = i;

                Array.Sort(keys, order, 0, count);

                for (int i = 0; i < count; i++)
                    for (int c = 0; c < ncols; c++)
                        rowsOut[i, c] = rowsIn[order[i], c];
            }
            finally
            {
                ReleaseIdxBuffer(order);
            }
        }

        // reports an exception thrown inside a query callback
        public void HandleException(Exception e)
        {
            if (log != null)
                log.Error(Common.Debug.LogTag.Common, "query failed: " + e);
            else
                Console.Error.WriteLine("query failed: " + e);
        }
    }
}
