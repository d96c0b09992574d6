/*
 * Queues row ids and deletes them from the ITable only when Commit runs; Commit then clears the
 * table, so Reset must set one before the next Commit that has ids queued.
 */
using System.Collections.Generic;

namespace ES
{
    public class DeferredDeleter
    {
        ITable table;
        List<ulong> ids;

        public DeferredDeleter(ITable t)
        {
            ids = new List<ulong>();
            table = t;
        }

        public void Reset(ITable t)
        {
            table = t;
        }

        public void Delete(ulong id)
        {
            ids.Add(id);
        }

        public void Commit()
        {
            int count = ids.Count;
            for (int a = 0; a < count; ++a)
                table.Delete(ids[a]);
            ids.Clear();
            table = null;
        }
    }
}
