using System;
using System.Collections;
using System.Collections.Generic;

namespace ES
{
    /// <summary>
    /// This yields row positions, not ids. Reset(table) must be called before MoveNext, because
    /// table starts out null.
    /// </summary>
    public class IndexEnumerator<C> : IEnumerator<int>
        where C : IComponent, new()
    {
        Table<C> table;
        int pos;

        // Current property on the interface, so you can use the class in a foreach loop.
        public int Current { get { return pos; } }

        // Required by the IEnumerator interface.  
        object IEnumerator.Current { get { return pos; } }

        public IndexEnumerator()
        {
            table = null;
            pos = -1;
        }

        public void Reset(Table<C> table)
        {
            this.table = table;
            this.pos = -1;
        }

        public void Reset()
        {
            pos = -1;
        }

        public bool MoveNext()
        {
            // Rows added or deleted during the walk shift the positions that are yielded.
            return ++pos < table.count;
        }

        public void Dispose()
        { }
    }

    // filtering by ids

    public class FilteredIndexEnumerator<C> : IEnumerator<int>
        where C : IComponent, new()
    {
        Func<C, bool> filter;

        Table<C> table;
        int pos;

        // Current property on the interface, so you can use the class in a foreach loop.
        public int Current { get { return pos; } }

        // Required by the IEnumerator interface.  
        object IEnumerator.Current { get { return pos; } }

        public FilteredIndexEnumerator(Func<C, bool> filter)
        {
            this.filter = filter;
            table = null;
            pos = -1;
        }

        public void Reset(Table<C> table)
        {
            this.table = table;
            this.pos = -1;
        }

        public void Reset()
        {
            pos = -1;
        }

        /// <summary>
        /// This skips rows whose component fails the filter. Once it returns false, pos stays at or
        /// past count until Reset.
        /// </summary>
        public bool MoveNext()
        {
            while (++pos < table.count)
            {
                if (filter(table.data[pos]))
                    return true;
            }
            return false;
        }

        public void Dispose()
        { }
    }

    // filtering by time ranges

    public class FilteredTimeIndexEnumerator<C> : IEnumerator<int>
        where C : IComponent, new()
    {
        Func<C, int, bool> filter;

        Table<C> table;
        int pos;
        int time;

        // Current property on the interface, so you can use the class in a foreach loop.
        public int Current { get { return pos; } }

        // Required by the IEnumerator interface.  
        object IEnumerator.Current { get { return pos; } }

        public FilteredTimeIndexEnumerator(Func<C, int, bool> filter)
        {
            this.filter = filter;
            table = null;
            pos = -1;
        }

        /// <summary>
        /// The time value is captured here and passed to the filter for every row until the next
        /// Reset(table, time).
        /// </summary>
        public void Reset(Table<C> table, int time)
        {
            this.table = table;
            this.time = time;
            this.pos = -1;
        }

        public void Reset()
        {
            pos = -1;
        }

        public bool MoveNext()
        {
            while (++pos < table.count)
            {
                if (filter(table.data[pos], time))
                    return true;
            }
            return false;
        }

        public void Dispose()
        { }
    }
}
