// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): elements held in memory by a Document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();
        private string _name = "";
        private ElementId _typeId = ElementId.InvalidElementId;

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public bool IsValidObject => Document != null && Document.Contains(this);
        public Category Category { get; set; }
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        // The view that owns a view-specific element (viewports, title blocks on a sheet).
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        // Materials GetMaterialIds reports.
        public List<ElementId> MaterialIds { get; } = new List<ElementId>();
        // Bounding box get_BoundingBox reports for any view.
        public BoundingBoxXYZ BoundingBox { get; set; }

        public virtual string Name
        {
            get => _name;
            set { var old = _name; _name = value ?? ""; Document?.Undoable(() => _name = old); }
        }

        public ParameterSet Parameters => new ParameterSet(_parameters);

        // Adds a parameter to this element (the way tests and examples give elements their data).
        public Parameter AddParameter(Parameter parameter)
        {
            parameter.Element = this;
            _parameters.Add(parameter);
            return parameter;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            if (parameterId == BuiltInParameter.INVALID) return null;
            return _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);
        }

        public Parameter get_Parameter(Definition definition)
        {
            if (definition == null) return null;
            return _parameters.FirstOrDefault(p => ReferenceEquals(p.Definition, definition))
                ?? _parameters.FirstOrDefault(p => p.Id == definition.Id && p.Definition.Name == definition.Name);
        }

        public Parameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>
        /// The view is ignored, so every view gets the same box; Revit can return a different box
        /// for each view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;

        public ElementId GetTypeId() => _typeId;

        /// <summary>
        /// This stub accepts any id, even one not returned by GetValidTypes, unlike Revit, which
        /// throws for a type that is not valid for the element.
        /// </summary>
        public ElementId ChangeTypeId(ElementId typeId)
        {
            var old = _typeId;
            _typeId = typeId ?? ElementId.InvalidElementId;
            Document?.Undoable(() => _typeId = old);
            return _typeId;
        }

        // Types of the same category (and class) as the element's current type.
        public ICollection<ElementId> GetValidTypes()
        {
            var current = Document?.GetElement(_typeId);
            if (current == null) return new List<ElementId>();
            return Document.Elements.OfType<ElementType>()
                .Where(t => t.GetType() == current.GetType() && t.Category?.Id == current.Category?.Id)
                .Select(t => t.Id).ToList();
        }

        /// <summary>
        /// The flag is ignored here; in Revit, true adds painted materials to the list.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds.ToList();
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; } = "";

        /// <summary>
        /// This stub accepts a name already used by another type, unlike Revit, which throws.
        /// </summary>
        public ElementType Duplicate(string name)
        {
            var copy = (ElementType)Activator.CreateInstance(GetType(), true);
            copy.Category = Category;
            copy.FamilyName = FamilyName;
            if (this is FamilySymbol symbol) ((FamilySymbol)copy).Family = symbol.Family;
            foreach (Parameter p in Parameters) copy.AddParameter(p.Copy());
            Document.AddElement(copy);
            copy.Name = name;
            return copy;
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        public ParameterSet() { _items = new List<Parameter>(); }
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
