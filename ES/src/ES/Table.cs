using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ES
{
    // a sorted list that can include id and/or component data

    public class Table<C> : ITable
        where C : IComponent
    {
        /// <summary>
        /// Parallel arrays: ids[i] owns data[i]. Only the first count slots are live, and ids stay
        /// sorted ascending so every lookup can binary search.
        /// </summary>
        public ulong[] ids;
        public C[] data;
        /// <summary>
        /// Rows beyond count are stale leftovers. Clear, Delete and RemoveAll only lower count and
        /// never wipe those slots.
        /// </summary>
        public int count;

        // with arrays we need to copy everything when we add or delete
        // so less table updates is better
        // but memory consumption grows, we need to balance both

        private const int bufferIncrement = 10;

        /// <summary>
        /// The setter does no checks. Raising it past the live rows exposes stale or default slots
        /// to every binary search and loop.
        /// </summary>
        public int Count { get { return count; } set { count = value; } }

        // constructor

        public Table()
        {
            // Starting capacity. Growth then adds bufferIncrement slots at a time, so with 30 rows
            // the next insert gives 40 slots.
            int len = 30;
            ids = new ulong[len];
            data = new C[len];
        }

        public void Clear()
        {
            count = 0;
        }

        public void Copy(Table<C> other)
        {
            if (other.count == 0)
            {
                count = 0;
                return;
            }

            // The arrays are reallocated only when they are too small, so spare capacity from
            // earlier use is kept.
            if (other.count > data.Length)
            {
                ids = new ulong[other.count];
                data = new C[other.count];
            }

            count = other.count;
            Array.Copy(other.ids, ids, other.count);
            Array.Copy(other.data, data, other.count);
        }

        // copy ids only

        public void CopyId<T>(Table<T> other)
            where T : IComponent
        {
            if (other.count == 0)
            {
                count = 0;
                return;
            }

            // The data array is sized to match ids but nothing is copied into it. Rows keep
            // whatever components were already in the slots.
            if (other.count > data.Length)
            {
                ids = new ulong[other.count];
                data = new C[other.count];
            }

            count = other.count;
            Array.Copy(other.ids, ids, other.count);
        }

        // merge t2 into this

        public void Merge(Table<C> t2)
        {
            // we don't know if t2 has common ids
            // addition using add is expensive duo to shifts and array resizing
            // instead use add-replace which will write-or-append

            for (int i = 0; i < t2.count; i++)
            {
                // Each row is a binary search plus possibly a shift, so merging m rows into n
                // costs roughly O(m·(log n + n)) in the worst case.
                AddReplace(t2.ids[i], ref t2.data[i]);
            }
        }

        // apply each row and field order by name

        public void ForRows(Action<IComponent, IOrderedEnumerable<FieldInfo>> f)
        {
            // Only the live rows, the first count slots of the backing array, are walked.
            for (int i = 0; i < count; i++)
                f(data[i], GetComponentFields());
        }

        // lookup and return a copy of the component for an id

        public C GetCopy(ulong id)
        {
            // find id in table (binary search)

            int idx = Array.BinarySearch(ids, 0, count, id);
            // BinarySearch returns a negative complement when the id is absent. Any negative
            // result means missing.
            if (idx < 0)
                throw new IndexOutOfRangeException(@"ID=" + id + " does not exist in table of " + typeof(C).Name); // not found

            // get copy of the component

            return data[idx];
        }

        public bool TryGetCopy(ulong id, ref C c)
        {
            // find id in table (binary search)

            int idx = Array.BinarySearch(ids, 0, count, id);
            if (idx < 0)
                return false;

            // get copy of the component

            c = data[idx];
            return true;
        }

        // check existence of id in table

        public bool Exists(ulong id)
        {
            // The search is limited to [0, count) so stale slots cannot produce a false hit.
            return Array.BinarySearch(ids, 0, count, id) >= 0;
        }

        // check predicate for any row and return true if predicate true
        // fast exit is important on tables with many rows so we can't use LINQ Any()

        public bool Any(Func<C, bool> p)
        {
            for (int i = 0; i < count; i++)
                if (p(data[i]))
                    return true;
            return false;
        }

        // get first id from table, or return 0 if table is empty

        public ulong First()
        {
            // An empty table returns 0, so a real id of 0 cannot be told apart from "empty".
            if (count > 0)
                return ids[0];
            return 0;
        }

        // get first id from table that satisfies conditions or return 0

        public ulong First(Func<C, bool> p)
        {
            // The scan is in id order, so this returns the smallest matching id, or 0 when nothing
            // matches.
            for (int i = 0; i < count; i++)
                if (p(data[i]))
                    return ids[i];
            return 0;
        }

        // copy the first component that satisfies p into c and return true
        // or return false

        public bool TryCopyFirst(Func<C, bool> p, ref C c)
        {
            for (int i = 0; i < count; i++)
            {
                if (p(data[i]))
                {
                    c = data[i];
                    return true;
                }
            }

            return false;
        }

        public delegate void AssignCallback<V>(ref C c, V v);

        public bool Assign<V>(ulong id, AssignCallback<V> assign, V v)
        {
            // find id in table (binary search)

            int idx = Array.BinarySearch(ids, 0, count, id);
            if (idx >= 0)
            {
                // This passes the array slot by ref, so the callback edits the stored component in
                // place. For struct components, editing a copy would not persist.
                assign(ref data[idx], v);
                return true;
            }
            return false;
        }

        public delegate bool FindFirstAndAssignCallback<V0>(ref C c, V0 v0);

        public bool FindFirstAndAssign<V0>(FindFirstAndAssignCallback<V0> assign, V0 v0)
        {
            for (int i = 0; i < count; i++)
            {
                // The callback both tests and writes. It may change a row and still return false,
                // and the scan then continues.
                if (assign(ref data[i], v0))
                    return true;
            }

            return false;
        }

        public delegate bool FindFirstAndAssignCallback<V0, V1>(ref C c, V0 v0, V1 v1);

        public bool FindFirstAndAssign<V0, V1>(FindFirstAndAssignCallback<V0, V1> assign, V0 v0, V1 v1)
        {
            for (int i = 0; i < count; i++)
            {
                if (assign(ref data[i], v0, v1))
                    return true;
            }

            return false;
        }

        public delegate bool FindFirstAndAssignCallback<V0, V1, V2>(ref C c, V0 v0, V1 v1, V2 v2);

        public bool FindFirstAndAssign<V0, V1, V2>(FindFirstAndAssignCallback<V0, V1, V2> assign, V0 v0, V1 v1, V2 v2)
        {
            for (int i = 0; i < count; i++)
            {
                if (assign(ref data[i], v0, v1, v2))
                    return true;
            }

            return false;
        }

        public delegate void ModifyCallback(ref C c);

        public bool FindFirstAndModify(Func<C, bool> p, ModifyCallback modifier)
        {
            for (int i = 0; i < count; i++)
            {
                if (p(data[i]))
                {
                    modifier(ref data[i]);
                    return true;
                }
            }

            return false;
        }

        public delegate void FindAndAssignCallback<F, V>(ulong id, ref C c, F f, V v);

        public void FindAndAssign<F, V>(FindAndAssignCallback<F, V> assign, F f, V v)
        {
            for (int i = 0; i < count; i++)
            {
                // Every live row is passed to the callback. Changing ids or count from inside the
                // callback would break the walk.
                assign(ids[i], ref data[i], f, v);
            }
        }

        public delegate void EachRowAction(ulong id, ref C c);

        // apply each row and field order by name

        public void EachRow(EachRowAction eachRowAction)
        {
            for (int i = 0; i < count; i++)
                eachRowAction(ids[i], ref data[i]);
        }

        public delegate void ForEachAction<S>(S s, ulong id, ref C c);

        public void ForEach<S>(S s, ForEachAction<S> action)
        {
            for (int i = 0; i < count; i++)
                action(s, ids[i], ref data[i]);
        }

        // fold all rows into an accumulator

        public delegate A FoldFunction<A, D>(A acc, ref C c, D d);

        public A FoldLeft<A, D>(A acc, FoldFunction<A, D> fold, D d)
        {
            for (int i = 0; i < count; i++)
            {
                // The accumulator is threaded left to right in id order. An empty table returns
                // acc unchanged.
                acc = fold(acc, ref data[i], d);
            }

            return acc;
        }

        #region Later maybe?

        // for each row evaluate the predicate.
        // if the predicate fails for one row stop testing more and return false, otherwise
        // when all rows satisfy the predicate return true

        public delegate bool CheckBestCallback<V>(ref C c, V v);

        public bool CheckBest<V>(CheckBestCallback<V> checkBest, V v)
        {
            for (int i = 0; i < count; i++)
            {
                // With no rows this returns true.
                if (!checkBest(ref data[i], v))
                {
                    return false; // quit the loop
                }
            }

            return true;
        }

        #endregion

        // get last id from table, or return 0 if table is empty

        public ulong Last()
        {
            if (count > 0)
                return ids[count - 1];
            return 0;
        }

        // get last id from table that satisfies conditions or return 0

        public ulong Last(Func<C, bool> p)
        {
            // The scan goes backwards, so this returns the largest matching id.
            for (int i = count - 1; i >= 0; i--)
                if (p(data[i]))
                    return ids[i];
            return 0;
        }

        // return true if contains no rows

        public bool Empty()
        {
            return count == 0;
        }

        // return true if rows are sorted by id

        public bool IsSorted()
        {
            for (int i = 1; i < count; i++)
                if (ids[i] < ids[i - 1])
                    return false;
            return true;
        }

        public void Add(ulong id)
        {
            // default(C) is null for class components, so this can store a null row.
            Add(id, default(C));
        }

        // c - folded copy
        public void Add(ulong id, C c)
        {
            Add(id, ref c);
        }

        // add a row to the table, or do nothing if the row id exists

        public void Add(ulong id, ref C c)
        {
            int idx = Array.BinarySearch(ids, 0, count, id);
            // Duplicate ids are ignored silently and the existing component is kept.
            if (idx >= 0)
                return;
            // ~idx turns the negative search result back into the insertion point that keeps ids
            // sorted.
            Insert(~idx, id, ref c);
        }

        public void AddReplace(ulong id, C c)
        {
            AddReplace(id, ref c);
        }

        public void AddReplace(ulong id)
        {
            AddReplace(id, default(C));
        }

        // add a row to the table, or replace value if the row id exists

        public void AddReplace(ulong id, ref C c)
        {
            int idx = Array.BinarySearch(ids, 0, count, id);
            if (idx >= 0)
            {
                // replace existing

                data[idx] = c;
                return;
            }

            // insert new row

            Insert(~idx, id, ref c);
        }

        /// <summary>
        /// Nothing in the shown code calls this. It is a fast path for ids larger than all existing
        /// ones and skips the binary search.
        /// </summary>
        bool AppendIfLast(ulong id, ref C c)
        {
            if (count == 0)
            {
                // This assumes capacity is at least 1, which the constructor guarantees. Copy from
                // an empty source keeps the existing arrays.
                ids[0] = id;
                data[0] = c;
                count = 1;
                return true;
            }

            if (ids[count - 1] < id)
            {
                // These hold the old arrays so their contents can be copied after ids and data are
                // reassigned.
                ulong[] newIds = ids;
                C[] newData = data;

                if (ids.Length > count)
                {
                    ids[count] = id;
                    data[count] = c;
                    count++;
                }
                else
                {
                    // make a new array, keep the last item with buffer
                    int len = ids.Length + bufferIncrement;
                    ids = new ulong[len];
                    data = new C[len];

                    newIds.CopyTo(ids, 0);
                    newData.CopyTo(data, 0);

                    ids[count] = id;
                    data[count] = c;
                    count++;
                }
                return true;
            }

            return false;
        }

        void Insert(int idx, ulong id, ref C c)
        {
            if (ids.Length > count)
            {
                // When inserting at the end, there is nothing to shift.
                if (idx == count)
                {
                    ids[idx] = id;
                    data[idx] = c;
                }
                else
                {

                    // move the rest down to extend

                    Array.Copy(ids, idx, ids, idx + 1, count - idx);
                    // The overlapping Array.Copy is used to shift the tail up by one slot.
                    // Array.Copy handles overlapping ranges correctly.
                    Array.Copy(data, idx, data, idx + 1, count - idx);

                    // insert the new row

                    ids[idx] = id;
                    data[idx] = c;
                }
                count++;
            }
            else
            {
                // make a new array, and include new row

                int len = ids.Length + bufferIncrement;
                ulong[] newIds = ids;
                C[] newData = data;
                // Growth is linear, not doubling. A sequence of inserts can reallocate every 10
                // rows, which makes bulk loads quadratic.
                ids = new ulong[len];
                data = new C[len];

                // The copy is split around idx so the new row lands directly in its sorted place
                // without a second shift.
                Array.Copy(newIds, ids, idx);
                ids[idx] = id;
                Array.Copy(newIds, idx, ids, idx + 1, count - idx);

                Array.Copy(newData, data, idx);
                data[idx] = c;
                Array.Copy(newData, idx, data, idx + 1, count - idx);

                count++;
            }
        }

        public void RemoveAll(Predicate<C> p)
        {
            int newCount = 0;
            for (int i = 0; i < count; i++)
            {
                if (p(data[i]))
                    continue;

                // This compacts in one pass and keeps the relative order, so ids stay sorted.
                if (newCount < i)
                {
                    ids[newCount] = ids[i];
                    data[newCount] = data[i];
                }

                newCount++;
            }

            count = newCount;
        }

        public void Delete(ulong id)
        {
            // find the row

            int idx = Array.BinarySearch(ids, 0, count, id);
            if (idx < 0)
                return;

            // remove the row and extend / compact table

            if (idx == count - 1)
            {
                // last element

                count--;
                return;
            }
            else
            {
                // in the middle

                count--;

                // count has already been decremented, so count - idx is exactly the number of rows
                // after the removed one.
                Array.Copy(ids, idx + 1, ids, idx, count - idx);
                Array.Copy(data, idx + 1, data, idx, count - idx);
            }
        }

        // apply each row and field order by name

        public IOrderedEnumerable<FieldInfo> GetComponentFields()
        {
            // Fields are sorted by name so that packed text and descriptions have a stable field
            // order.
            return typeof(C).GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.Name);
        }

        public void ForRows(Action<ulong, IComponent, IOrderedEnumerable<FieldInfo>> f)
        {
            for (int i = 0; i < count; i++)
                f(ids[i], data[i], GetComponentFields());
        }

        static string ListEnum(Type type)
        {
            StringBuilder buf = new StringBuilder();

            buf.Append("{");

            foreach (var name in Enum.GetValues(type))
            {
                // Entries are written as value:'name'. This relies on the enum's values fitting in
                // int.
                buf.AppendFormat("{0}:'{1}',", (int)name, Enum.GetName(type, name));
            }

            buf.Append("}");

            return buf.ToString();
        }

        // pack for client

        public string PackJSON(Predicate<ulong> filter)
        {
            var sb = new StringBuilder();

            sb.Append("[\n");
            ForRows((id, row, fields) =>
            {
                // The filter is applied to ids only. Rows it rejects produce no output at all.
                if (!filter(id))
                {
                    return;
                }

                sb.Append("\t{");
                sb.AppendFormat("id:{0},", id);

                foreach (var fi in fields)
                {
                    sb.AppendFormat("{0}:", fi.Name);

                    // get a function that knows how to pack the required data type
                    // it may even serialize an array of items

                    var packer = Common.DataPacker.FindPacker(fi.FieldType);

                    // A field type with no packer still gets a key, with a placeholder value, so
                    // every row lists the same keys.
                    if (packer != null)
                        packer.PackJSON(row, fi, sb);
                    else
                        sb.Append("'unsupported type'");

                    sb.Append(",");
                }

                sb.Append("},\n");
            });
            sb.Append("]");

            return sb.ToString();
        }

        // unpack

        public int UnpackJSON(string[] lines, int ln)
        {
            // Existing rows are discarded, but the arrays are reused. Rows are read until a line
            // that starts with ']'.
            count = 0;
            int i;

            List<string> values = new List<string>();

            // Each line must be non-empty, because of the [0] index, and a ']' line must exist, or
            // this runs past the end of lines.
            for (i = 0; lines[ln + i][0] != ']'; i++)
            {
                var line = lines[ln + i];
                // Trimming strips the row's braces and trailing comma, leaving a flat
                // "key:value,key:value" list.
                line = line.Trim('\t', '{', '}', ',');

                if (string.IsNullOrEmpty(line))
                    continue;

                if (line[0] == '/' && line[1] == '/') // comment
                    continue;

                // parse line

                while (ReplaceByTokens(ref line, '"', '"', values))
                { }

                while (ReplaceByTokens(ref line, '[', ']', values))
                { }

                var props = line.Split(',');

                Dictionary<string, string> p = new Dictionary<string, string>();

                foreach (var keyvalue in props)
                {
                    var keyval = keyvalue.Split(':');

                    // Only the first colon-separated piece is used as the value. A raw value that
                    // contains ':' outside quotes or brackets is cut short.
                    var value = keyval[1];
                    if (keyval[1].Contains("###"))
                        value = RestoreValue(value, values);

                    // A duplicate key on one line throws from Dictionary.Add.
                    p.Add(keyval[0], value);
                }

                // set properties

                var id = ulong.Parse(p["id"]);

                // Fields that are missing from the line keep their default values.
                C c = default(C);

                foreach (var fi in GetComponentFields())
                {
                    string propValue;

                    if (p.TryGetValue(fi.Name, out propValue))
                    {
                        try
                        {
                            // The component is boxed so the packer can set fields by reflection on
                            // a struct. Unboxing afterwards brings back the modified copy.
                            IComponent ic = c;

                            Common.DataPacker.FindPacker(fi.FieldType).UnpackJSON2(ic, fi, propValue);

                            c = (C)ic;
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("error parsing " + typeof(C).Name + "." + fi.Name + " at line " + (ln + i) + "\n" + line + "\n", ex);
                        }
                    }
                }

                // add row

                Add(id, ref c);
            }

            // The count includes the closing ']' line, so the caller can skip past the whole
            // block.
            return i + 1; // return number of lines parsed
        }

        public string PackDescJSON()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("{\n");
            sb.AppendFormat("\ttype:'{0}',\n", typeof(C).Name);

            // simple auto desc of all attributes

            var groups = new Dictionary<string, List<string>>();

            // component attributes

            foreach (var c in typeof(C).GetCustomAttributes(true))
            {
                // A component attribute can appear in both its own group and "constraints" if it
                // matches both checks.
                if (c.GetType().GetInterfaces().Contains(typeof(IAttributeDesc)))
                {
                    IAttributeDesc d = (IAttributeDesc)c;

                    if (!groups.ContainsKey(d.Group))
                        groups[d.Group] = new List<string>();

                    groups[d.Group].Add(d.PackDescJSON());
                }

                // Only direct subclasses match. A deeper subclass of TableConstraintAttribute is
                // skipped.
                if (c.GetType().BaseType == typeof(ES.Constraints.TableConstraintAttribute))
                {
                    var name = "constraints";
                    if (!groups.ContainsKey(name))
                        groups[name] = new List<string>();

                    groups[name].Add(((ES.Constraints.TableConstraintAttribute)c).PackDescJSON());
                }
            }

            // field attributes

            foreach (var field in GetComponentFields())
            {
                foreach (var c in field.GetCustomAttributes(true))
                {
                    if (c.GetType().BaseType == typeof(ES.Constraints.FieldConstraintAttribute))
                    {
                        var name = "constraints";
                        if (!groups.ContainsKey(name))
                            groups[name] = new List<string>();

                        groups[name].Add(((ES.Constraints.FieldConstraintAttribute)c).PackDescJSON(field));
                    }
                }
            }

            // pack and add the attributes

            foreach (var group in groups.Keys)
            {
                sb.AppendFormat("\t{0}:[\n", group);

                foreach (var desc in groups[group])
                    sb.AppendFormat("\t\t{0},\n", desc);

                sb.Append("\t],\n");
            }

            sb.Append("\tdesc:{\n");

            foreach (var row in GetComponentFields())
            {
                var type = row.FieldType;

                sb.AppendFormat("\t\t{0}:{{\n", row.Name);

                if (!type.IsEnum)
                {
                    sb.AppendFormat("\t\t\ttype:'{0}',\n", type.Name);
                }
                else
                {
                    sb.AppendFormat("\t\t\ttype:'Enum',\n\t\t\tvalues:{0},\n", ListEnum(type));
                }

                if (row.GetCustomAttributes(typeof(Common.DontPackAttribute), false).Any())
                {
                    sb.Append("\t\t\tdont_pack:true,\n");
                }

                foreach (var c in row.GetCustomAttributes(true).Where(a => a.GetType().GetInterfaces().Contains(typeof(IAttributeComponentDesc))))
                {
                    sb.Append("\t\t\t" + ((IAttributeComponentDesc)c).PackDescJSON() + ",\n");
                }

                sb.Append("\t\t},\n");
            }

            sb.Append("\t}");

            sb.Append("}");
            return sb.ToString();
        }

        bool ReplaceByTokens(ref string str, char leftToken, char rightToken, List<string> collectedValues)
        {
            var i = str.IndexOf(leftToken);

            if (i < 0)
                return false;

            // The right token is searched after the left one, so nested brackets pair with the
            // first closing bracket, not the matching one.
            var j = str.IndexOf(rightToken, i + 1);

            if (j < 0)
                return false;

            var toReplace = str.Substring(i, j - i + 1);

            collectedValues.Add(toReplace);

            // Replace swaps every occurrence of the same text, so repeated identical strings share
            // one placeholder index.
            str = str.Replace(toReplace, "###" + (collectedValues.Count - 1) + "###");

            return true;
        }

        string RestoreValue(string encodedValue, List<string> collectedValues)
        {
            // This expects the value to be exactly one ###n### placeholder. Any surrounding text
            // makes int.Parse throw.
            encodedValue = encodedValue.Replace("###", string.Empty);
            int index = int.Parse(encodedValue);
            return collectedValues[index];
        }

        public void ApplyEditorUpdate(string fieldname, ulong key, string value)
        {
            var idx = Array.BinarySearch(ids, 0, count, key);

            var fi = typeof(C).GetField(fieldname);

            // idx is not checked. A missing key gives a negative index here.
            var ic = (IComponent)data[idx];

            Common.DataPacker.FindPacker(fi.FieldType).ApplyEditorUpdate(ic, fi, value);

            data[idx] = (C)ic;
        }

        public void ApplyEditorAdd(ulong key)
        {
            // The value is boxed once so that SetValue on a struct changes this same box, which is
            // then unboxed into the new row.
            object c = default(C);

            // make empty strings
            foreach (var fi in GetComponentFields())
                if (fi.FieldType == typeof(string))
                    fi.SetValue(c, "");

            // If the key already exists, Add keeps the old row and this empty row is dropped.
            Add(key, (C)c);
        }

        public void ApplyEditorDelete(ulong key)
        {
            Delete(key);
        }
    }
}
