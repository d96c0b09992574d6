using System;

namespace ES
{
    // the out forms of Table's lookups, as many callers write them: a missing row gives default(C)
    public static class TableExtensions
    {
        public static bool TryGetCopy<C>(this Table<C> table, ulong id, out C c) where C : IComponent
        {
            c = default(C);
            return table.TryGetCopy(id, ref c);
        }

        public static bool TryCopyFirst<C>(this Table<C> table, Func<C, bool> p, out C c) where C : IComponent
        {
            c = default(C);
            return table.TryCopyFirst(p, ref c);
        }
    }
}
