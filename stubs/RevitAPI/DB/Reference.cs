// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): a reference to a picked element.
namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
    }
}
