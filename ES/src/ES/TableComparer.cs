/*
 * Diffs the ids of two tables into three id tables (added, deleted and kept) by walking both
 * ascending id arrays in step once, so the cost is about n1 plus n2 comparisons. Component data
 * itself is never compared.
 */
using System;

namespace ES
{
    public class CompareTables : TableSet<CompareTables>
    {
        public Table<CompareComponent> added;
        public Table<CompareComponent> deleted;
        public Table<CompareComponent> kept;

        public CompareTables()
        { }
    }

    public class TableComparer
    {
        public CompareTables tables;

        public TableComparer()
        {
            tables = new CompareTables();
        }

        // compare two tables by table ids and produce the diffs-table
        // the compare tables contain ids and they can be wrapped into their components later

        public void Compare<C1, C2>(Table<C1> t1, Table<C2> t2, bool diffKept = false)
            where C1 : IComponent
            where C2 : IComponent
        {
            tables.Clear();

            int i = 0, j = 0;
            // The row counts are read once, so neither table may gain or lose rows while the walk
            // runs.
            int n1 = t1.Count, n2 = t2.Count;

            // Both id arrays are ascending, so the smaller current id cannot appear in the other
            // table. Example: t1 {1,3} and t2 {3,4} give 1 deleted, 3 kept when diffKept is set,
            // and 4 added.
            while (i < n1 && j < n2)
                if (t1.ids[i] == t2.ids[j])
                {
                    if (diffKept)
                        tables.kept.Add(t1.ids[i]);

                    i++;
                    j++;
                }
                else if (t1.ids[i] > t2.ids[j])
                    tables.added.Add(t2.ids[j++]);
                else
                    tables.deleted.Add(t1.ids[i++]);

            while (i < n1) tables.deleted.Add(t1.ids[i++]);
            while (j < n2) tables.added.Add(t2.ids[j++]);
        }
    }
}
