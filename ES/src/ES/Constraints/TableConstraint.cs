using System;
using System.Reflection;

namespace ES.Constraints
{
    /// <summary>
    /// One rule of a table set's schema: the table it belongs to and what it demands.
    /// </summary>
    public class TableConstraint
    {
        public readonly string tableSet;
        public readonly string table;
        public readonly string description;

        public TableConstraint(string tableSet, string table, string description)
        {
            this.tableSet = tableSet;
            this.table = table;
            this.description = description;
        }
    }

    // base of the constraints put on a component type
    public abstract class TableConstraintAttribute : Attribute
    {
        public abstract string PackDescJSON();

        public TableConstraint ToConstraint(string tsName, Type tsType, FieldInfo tableField, Type compType)
        {
            return new TableConstraint(tsName, tableField.Name, PackDescJSON());
        }
    }

    // base of the constraints put on a field of a component
    public abstract class FieldConstraintAttribute : Attribute
    {
        public abstract string PackDescJSON(FieldInfo field);

        public TableConstraint ToConstraint(string tsName, Type tsType, FieldInfo tableField, Type compType, FieldInfo field)
        {
            return new TableConstraint(tsName, tableField.Name, PackDescJSON(field));
        }
    }

    /// <summary>
    /// A row here needs a row with the same id in the required table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class, AllowMultiple = true)]
    public class Require : TableConstraintAttribute
    {
        public readonly string requiredTable;

        public Require(string requiredTable)
        {
            this.requiredTable = requiredTable;
        }

        public override string PackDescJSON()
        {
            return "{type:'require',table:'" + requiredTable + "'}";
        }
    }

    /// <summary>
    /// The field holds the id of an entity of Table, in the table set named by TableSet (a
    /// field of ColumnPatcher) or, when TableSet is null, in the same table set. Delta packing
    /// sends such ids as indexes into the referred table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ReferAttribute : FieldConstraintAttribute
    {
        public readonly string TableSet;
        public readonly string Table;

        public ReferAttribute(string table)
        {
            Table = table;
        }

        public ReferAttribute(string tableSet, string table)
        {
            TableSet = tableSet;
            Table = table;
        }

        public override string PackDescJSON(FieldInfo field)
        {
            return "{type:'refer',field:'" + field.Name + "',table:'" + (TableSet == null ? "" : TableSet + "/") + Table + "'}";
        }
    }

    /// <summary>
    /// The values of the field, or of the listed fields together, are unique in the table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Struct | AttributeTargets.Class, AllowMultiple = false)]
    public class Unique : FieldConstraintAttribute
    {
        public readonly string[] columns;

        public Unique()
        {
        }

        public Unique(string[] columns)
        {
            this.columns = columns;
        }

        public override string PackDescJSON(FieldInfo field)
        {
            return "{type:'unique',fields:'" + (columns == null ? field.Name : string.Join(",", columns)) + "'}";
        }
    }

    /// <summary>
    /// The integer field compares with value as the operator says.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class CheckWithInteger : FieldConstraintAttribute
    {
        public enum Operator
        {
            Greater,
            GreaterOrEqual
        }

        public readonly Operator oper;
        public readonly int value;

        public CheckWithInteger(Operator oper, int value)
        {
            this.oper = oper;
            this.value = value;
        }

        public override string PackDescJSON(FieldInfo field)
        {
            return "{type:'check',field:'" + field.Name + "',operator:'" + oper + "',value:" + value + "}";
        }
    }

    // one row per distinct constraint breach
    public struct ViloationRecord : IComponent
    {
        public int firstTime;
        public int lastTime;
        public string tableset;
        public string table;
        public string constraint;
        public string stacktrace;
        public ulong entity;
    }
}
