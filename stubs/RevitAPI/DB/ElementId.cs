// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): element ids.
using System;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInParameter parameterId) { Value = (long)parameterId; }
        public ElementId(BuiltInCategory categoryId) { Value = (long)categoryId; }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.CompareTo(b) < 0;
        public static bool operator >(ElementId a, ElementId b) => a.CompareTo(b) > 0;
    }
}
