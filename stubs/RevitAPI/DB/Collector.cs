// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): element collection over a Document's elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _source;

        /// <summary>
        /// When no filter is applied, this stub returns every element of the document, unlike
        /// Revit, which throws from ToElements, FirstElement and the other result methods.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            _source = document.Elements.ToList();
        }

        // Elements seen in a view: a schedule's rows, or what a view owns or shows.
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _source = view is ViewSchedule schedule
                ? schedule.ScheduledElements().ToList()
                : document.Elements.Where(e => !(e is ElementType) && !(e is View)
                    && (e.OwnerViewId == viewId || (e is Viewport vp && vp.ViewId == viewId)
                        || (e.OwnerViewId == ElementId.InvalidElementId && e.Category != null && !(view is ViewSheet)))).ToList();
        }

        public FilteredElementCollector OfClass(Type type) { _source = _source.Where(type.IsInstanceOfType); return this; }

        public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));

        public FilteredElementCollector OfCategoryId(ElementId categoryId) { _source = _source.Where(e => e.Category?.Id == categoryId); return this; }

        public FilteredElementCollector WhereElementIsElementType() { _source = _source.Where(e => e is ElementType); return this; }

        public FilteredElementCollector WhereElementIsNotElementType() { _source = _source.Where(e => !(e is ElementType)); return this; }

        public IList<Element> ToElements() => _source.ToList();

        public ICollection<ElementId> ToElementIds() => _source.Select(e => e.Id).ToList();

        public Element FirstElement() => _source.FirstOrDefault();

        public ElementId FirstElementId() => _source.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;

        public int GetElementCount() => _source.Count();

        public IEnumerator<Element> GetEnumerator() => _source.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
