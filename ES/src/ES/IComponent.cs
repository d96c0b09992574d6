using System;

namespace ES
{
    /// <summary>
    /// Marker of the component structs stored in tables. ILUtilities.Initer finds components by
    /// the name "ES.IComponent".
    /// </summary>
    public interface IComponent
    {
    }

    /// <summary>
    /// The non-generic view of Table&lt;C&gt;, found by TableSet through the name "ES.ITable".
    /// </summary>
    public interface ITable
    {
        int Count { get; set; }
        void Delete(ulong id);
        string PackJSON(Predicate<ulong> filter);
        string PackDescJSON();
        int UnpackJSON(string[] lines, int ln);
        void ApplyEditorUpdate(string fieldname, ulong key, string value);
        void ApplyEditorAdd(ulong key);
        void ApplyEditorDelete(ulong key);
    }

    /// <summary>
    /// The non-generic view of TableSet&lt;T&gt; used by the web editor, found by the name
    /// "ES.ITableSet".
    /// </summary>
    public interface ITableSet
    {
        string PackJSON();
        string PackDescJSON();
        string ApplyEditorUpdate(string msg);
        string ApplyEditorAdd(string msg);
        string ApplyEditorDelete(string msg);
    }

    /// <summary>
    /// Component-level attribute that describes itself in the table description.
    /// </summary>
    public interface IAttributeDesc
    {
        string Group { get; }
        string PackDescJSON();
    }

    /// <summary>
    /// Field-level attribute that writes one line into the field's description.
    /// </summary>
    public interface IAttributeComponentDesc
    {
        string PackDescJSON();
    }

    // an id-only component: the table holds bare entity ids
    public struct EmptyIdComponent : IComponent
    {
    }

    // an id-only component of the TableComparer results
    public struct CompareComponent : IComponent
    {
    }
}
