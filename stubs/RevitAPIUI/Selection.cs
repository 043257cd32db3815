// Stand-in for Revit's UI API (Revit is a CAD host that is not rebuilt here): the selection; picking always ends as if Esc was pressed.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public enum PickBoxStyle { Crossing, Enclosing, Directional }

    [System.Flags]
    public enum ObjectSnapTypes { None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16, Centers = 32, Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class PickedBox
    {
        public PickedBox(XYZ min, XYZ max) { Min = min; Max = max; }
        public XYZ Min { get; }
        public XYZ Max { get; }
    }

    // No one can pick here: every pick ends as if the user pressed Esc.
    public class Selection
    {
        private readonly Document _document;
        private List<ElementId> _ids = new List<ElementId>();

        internal Selection(Document document) { _document = document; }

        public ICollection<ElementId> GetElementIds() => _ids.Where(id => _document.GetElement(id) != null).ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();

        /// <summary>
        /// Revit shows the prompt and waits for the user's pick; this stub returns nothing from any
        /// overload and throws OperationCanceledException at once, so calling code only ever runs
        /// its cancel path.
        /// </summary>
        public Reference PickObject(ObjectType objectType, string statusPrompt) => throw Cancelled();
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => throw Cancelled();
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();
        public IList<Element> PickElementsByRectangle(string statusPrompt) => throw Cancelled();
        public IList<Element> PickElementsByRectangle(ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();
        public XYZ PickPoint(string statusPrompt) => throw Cancelled();
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => throw Cancelled();
        public PickedBox PickBox(PickBoxStyle style, string statusPrompt) => throw Cancelled();

        private static Autodesk.Revit.Exceptions.OperationCanceledException Cancelled() =>
            new Autodesk.Revit.Exceptions.OperationCanceledException("The user pressed Esc.");
    }
}
