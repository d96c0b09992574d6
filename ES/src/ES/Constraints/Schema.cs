/*
 * Gathers declared constraints for each table set, keyed by table set name.
 */
using ES;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace ES.Constraints
{
    public class Schema
    {
        Dictionary<string, List<TableConstraint>> tableSetConstraints;

        public Schema()
        {
            tableSetConstraints = new Dictionary<string, List<TableConstraint>>();
        }

        /// <summary>
        /// Scans every public field of tsType whose type implements ITable and takes the component
        /// type from its first generic argument. It turns constraint attributes on that component
        /// type, and on the component's public fields, into TableConstraint objects listed under
        /// tsName.
        /// </summary>
        public void AddTableSetType(string tsName, Type tsType)
        {
            // A name already registered is skipped, even if a different type is passed, so the
            // first registration wins.
            if (tableSetConstraints.ContainsKey(tsName)) return;
            List<TableConstraint> constraints = new List<TableConstraint>();
            tableSetConstraints[tsName] = constraints;

            var tables = tsType.GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(fld => typeof(ITable).IsAssignableFrom(fld.FieldType));
            foreach (var tableField in tables)
            {
                // Every ITable field type is expected to be generic with the component type as its
                // first argument.
                Type compType = tableField.FieldType.GetGenericArguments()[0];
                foreach (var attr in compType.GetCustomAttributes(true))
                {
                    // Only attributes whose immediate base class is TableConstraintAttribute are
                    // used; deeper subclasses are ignored.
                    if (attr.GetType().BaseType == typeof(TableConstraintAttribute))
                    {
                        TableConstraint cst = ((TableConstraintAttribute)attr).ToConstraint(tsName, tsType, tableField, compType);
                        constraints.Add(cst);
                    }
                }

                var fields = compType.GetFields(BindingFlags.Instance | BindingFlags.Public);
                foreach (var field in fields)
                {
                    foreach (var attr in field.GetCustomAttributes(true))
                    {
                        // The same immediate-base rule applies to field attributes and
                        // FieldConstraintAttribute.
                        if (attr.GetType().BaseType == typeof(FieldConstraintAttribute))
                        {
                            TableConstraint cst = ((FieldConstraintAttribute)attr).ToConstraint(tsName, tsType, tableField, compType, field);
                            constraints.Add(cst);
                        }
                    }
                }
            }
        }
    }
}
