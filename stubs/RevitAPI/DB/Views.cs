// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): views, sheets and what is placed on them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        private BoundingBoxXYZ _cropBox;
        private ViewCropRegionShapeManager _shapeManager;

        public View() { }
        public View(ViewType viewType) { ViewType = viewType; }

        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        public int Scale { get; set; } = 100;
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;

        // Views that can be cropped have a crop box; sheets, schedules and legends have none.
        public BoundingBoxXYZ CropBox
        {
            get
            {
                if (!CanBeCropped) return null;
                // A crop box that was never set is a fixed cube from -50 to 50 feet on each axis,
                // whatever the view shows; Revit derives the first crop box from the view's
                // extents.
                var box = _cropBox ??= new BoundingBoxXYZ { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) };
                return new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = new Transform(box.Transform) };
            }
            set
            {
                if (!CanBeCropped) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be cropped.");
                var old = _cropBox;
                _cropBox = new BoundingBoxXYZ { Min = value.Min, Max = value.Max, Transform = new Transform(value.Transform) };
                Document?.Undoable(() => _cropBox = old);
            }
        }

        internal bool CanBeCropped => !IsTemplate && !(this is ViewSheet) && !(this is ViewSchedule)
            && ViewType != ViewType.Legend && ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser && ViewType != ViewType.Internal;

        public ViewCropRegionShapeManager GetCropRegionShapeManager() => _shapeManager ??= new ViewCropRegionShapeManager(this);
    }

    public class ViewCropRegionShapeManager
    {
        private readonly View _view;
        private CurveLoop _shape;
        internal ViewCropRegionShapeManager(View view) { _view = view; }

        public bool CanHaveShape => _view.CanBeCropped && _view.ViewType != ViewType.ThreeD;
        public bool ShapeSet => _shape != null;

        // The crop boundary: the set shape, or the crop box rectangle in model coordinates.
        public IList<CurveLoop> GetCropShape()
        {
            if (_shape != null) return new List<CurveLoop> { _shape };
            if (!_view.CropBoxActive || _view.CropBox == null) return new List<CurveLoop>();
            var box = _view.CropBox;
            var t = box.Transform;
            var pts = new[] { new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Max.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0) }
                .Select(t.OfPoint).ToArray();
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % 4]));
            return new List<CurveLoop> { loop };
        }

        public void SetCropShape(CurveLoop boundary)
        {
            if (!CanHaveShape) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot have a crop shape.");
            // Any boundary is stored as given, null included, with no check; Revit throws
            // ArgumentException for a boundary that is not a valid crop loop.
            _shape = boundary;
        }

        public void RemoveCropRegionShape() => _shape = null;
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public class View3D : View
    {
        public View3D() : base(ViewType.ThreeD) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a 3D view family type.");
            var view = document.AddElement(new View3D());
            view.ChangeTypeId(viewFamilyTypeId);
            view.Name = "3D View " + view.Id;
            return view;
        }
    }

    public class BrowserOrganization : Element { }

    public class ViewSheet : View
    {
        public ViewSheet() : base(ViewType.DrawingSheet)
        {
            AddParameter(new Parameter(new InternalDefinition("Sheet Number", BuiltInParameter.SHEET_NUMBER), StorageType.String, ""));
            AddParameter(new Parameter(new InternalDefinition("Sheet Name", BuiltInParameter.SHEET_NAME), StorageType.String, "Unnamed"));
            AddParameter(new Parameter(new InternalDefinition("Sheet Issue Date", BuiltInParameter.SHEET_ISSUE_DATE), StorageType.String, ""));
            AddParameter(new Parameter(new InternalDefinition("Appears In Sheet List", BuiltInParameter.SHEET_SCHEDULED), StorageType.Integer, 1));
        }

        public string SheetNumber
        {
            get => get_Parameter(BuiltInParameter.SHEET_NUMBER).AsString();
            set
            {
                // Sheet numbers are unique in a document.
                if (Document != null && Document.Elements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number is already in use.");
                get_Parameter(BuiltInParameter.SHEET_NUMBER).Set(value);
            }
        }

        public override string Name
        {
            get => get_Parameter(BuiltInParameter.SHEET_NAME).AsString();
            set => get_Parameter(BuiltInParameter.SHEET_NAME).Set(value);
        }

        // Adds a sheet with the next free number; a valid title block type gets an instance on it.
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var sheet = document.AddElement(new ViewSheet { Category = Category.GetCategory(document, BuiltInCategory.OST_Sheets) });
            var numbers = new HashSet<string>(document.Elements.OfType<ViewSheet>().Select(s => s.SheetNumber));
            int n = 101;
            while (numbers.Contains("A" + n)) n++;
            sheet.SheetNumber = "A" + n;
            if (document.GetElement(titleBlockTypeId) is FamilySymbol symbol)
                document.Create.NewFamilyInstance(XYZ.Zero, symbol, sheet);
            return sheet;
        }

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
    }

    public class Viewport : Element
    {
        private XYZ _center = XYZ.Zero;

        public Viewport()
        {
            AddParameter(new Parameter(new InternalDefinition("Detail Number", BuiltInParameter.VIEWPORT_DETAIL_NUMBER), StorageType.String, ""));
            AddParameter(new Parameter(new InternalDefinition("Title Position", BuiltInParameter.VIEWPORT_ATTR_LABELLINE_POSITION), StorageType.ElementId));
        }

        public ElementId SheetId { get; private set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; private set; } = ElementId.InvalidElementId;

        public XYZ GetBoxCenter() => _center;

        public void SetBoxCenter(XYZ point)
        {
            var old = _center;
            _center = point;
            Document?.Undoable(() => _center = old);
        }

        // A box of fixed half size around the center (no drawing engine here).
        public Outline GetBoxOutline() => new Outline(_center - new XYZ(0.25, 0.25, 0), _center + new XYZ(0.25, 0.25, 0));

        // Views other than legends and schedules can sit on one sheet only; sheets and templates on none.
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(viewId) is View view)) return false;
            if (view is ViewSheet || view is ViewSchedule || view.IsTemplate) return false;
            var placements = document.Elements.OfType<Viewport>().Where(v => v.ViewId == viewId).ToList();
            if (view.ViewType == ViewType.Legend) return placements.All(v => v.SheetId != viewSheetId);
            return placements.Count == 0;
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            int next = document.Elements.OfType<Viewport>().Count(v => v.SheetId == viewSheetId) + 1;
            var viewport = document.AddElement(new Viewport
            {
                Category = Category.GetCategory(document, BuiltInCategory.OST_Viewports),
                SheetId = viewSheetId, ViewId = viewId, OwnerViewId = viewSheetId, _center = point
            });
            viewport.Name = document.GetElement(viewId).Name;
            viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).Set(next.ToString());
            return viewport;
        }
    }

    public class ScheduleSheetInstance : Element
    {
        private XYZ _point = XYZ.Zero;

        public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;

        public XYZ Point
        {
            get => _point;
            set { var old = _point; _point = value; Document?.Undoable(() => _point = old); }
        }

        public bool IsTitleblockRevisionSchedule => (Document?.GetElement(ScheduleId) as ViewSchedule)?.IsTitleblockRevisionSchedule ?? false;

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(scheduleId) is ViewSchedule schedule))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet or schedule is not valid.");
            var instance = document.AddElement(new ScheduleSheetInstance { ScheduleId = scheduleId, OwnerViewId = viewSheetId, _point = origin });
            instance.Name = schedule.Name;
            return instance;
        }
    }
}
