// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): parameters keeping their value by storage type.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public abstract class Definition
    {
        protected Definition(string name, ForgeTypeId dataType, ForgeTypeId groupTypeId)
        {
            Name = name;
            DataType = dataType ?? new ForgeTypeId("");
            GroupTypeId = groupTypeId ?? new ForgeTypeId("");
        }

        public string Name { get; internal set; }
        internal ForgeTypeId DataType { get; }
        internal ForgeTypeId GroupTypeId { get; }
        private static long _nextId = 900000000;

        // Id of the parameter this definition describes: the built-in value, the ParameterElement
        // id once one is added, else a fresh id of its own.
        internal ElementId Id { get; set; } = new ElementId(System.Threading.Interlocked.Increment(ref _nextId));

        public ForgeTypeId GetDataType() => DataType;
        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name, BuiltInParameter builtInParameter = BuiltInParameter.INVALID,
            ForgeTypeId dataType = null, ForgeTypeId groupTypeId = null) : base(name, dataType, groupTypeId)
        {
            BuiltInParameter = builtInParameter;
            if (builtInParameter != BuiltInParameter.INVALID) Id = new ElementId(builtInParameter);
        }

        public BuiltInParameter BuiltInParameter { get; }
        public bool VariesAcrossGroups { get; set; }
    }

    public class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name, Guid guid, ForgeTypeId dataType = null, ForgeTypeId groupTypeId = null)
            : base(name, dataType, groupTypeId) { GUID = guid; }

        public Guid GUID { get; }
    }

    // A project or shared parameter defined in the document; its id is the parameter's id.
    public class ParameterElement : Element
    {
        private readonly Definition _definition;

        public ParameterElement(Definition definition)
        {
            _definition = definition;
            Name = definition.Name;
        }

        public Definition GetDefinition() => _definition;

        internal void Bind() => _definition.Id = Id;
    }

    public class Parameter
    {
        private object _value;

        public Parameter(Definition definition, StorageType storageType, object value = null)
        {
            Definition = definition;
            StorageType = storageType;
            if (value != null) { _value = Normalize(value); HasValue = true; }
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public Element Element { get; internal set; }
        public ElementId Id => Definition.Id;
        /// <summary>
        /// Revit exposes IsReadOnly without a setter; this stub lets callers set it.
        /// </summary>
        public bool IsReadOnly { get; set; }
        public bool HasValue { get; private set; }
        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? Guid.Empty;
        // Display unit of a double value (feet when not given).
        public ForgeTypeId UnitTypeId { get; set; }

        public ForgeTypeId GetUnitTypeId() => UnitTypeId ?? DB.UnitTypeId.Feet;

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        public string AsString() => StorageType == StorageType.String && HasValue ? (string)_value : null;
        public int AsInteger() => StorageType == StorageType.Integer && HasValue ? (int)_value : 0;
        public double AsDouble() => StorageType == StorageType.Double && HasValue ? (double)_value : 0.0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId && HasValue ? (ElementId)_value : ElementId.InvalidElementId;

        public string AsValueString()
        {
            if (!HasValue) return StorageType == StorageType.String ? "" : null;
            switch (StorageType)
            {
                case StorageType.String: return (string)_value;
                case StorageType.Integer: return ((int)_value).ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    // Revit formats with the document's units settings; this stub only converts
                    // and rounds to six decimal places.
                    double shown = UnitUtils.ConvertFromInternalUnits((double)_value, GetUnitTypeId());
                    return Math.Round(shown, 6).ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = (ElementId)_value;
                    return Element?.Document?.GetElement(id)?.Name ?? id.ToString();
                default: return null;
            }
        }

        internal Parameter Copy() => new Parameter(Definition, StorageType, HasValue ? _value : null) { IsReadOnly = IsReadOnly, UnitTypeId = UnitTypeId };

        private bool Store(StorageType type, object value)
        {
            // A read-only parameter gives false here, whereas Revit throws instead.
            if (IsReadOnly) return false;
            if (type != StorageType && !(type == StorageType.Integer && StorageType == StorageType.Double)) return false;
            var (oldValue, oldHas) = (_value, HasValue);
            _value = Normalize(value);
            HasValue = value != null;
            Element?.Document?.Undoable(() => { _value = oldValue; HasValue = oldHas; });
            return true;
        }

        private object Normalize(object value) => StorageType == StorageType.Double ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : value;
    }
}
