// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): enumerations.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        INVALID = -1,
        ID_PARAM = -1002100,
        SYMBOL_ID_PARAM = -1002050,
        SYMBOL_NAME_PARAM = -1002051,
        SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM = -1002052,
        SHEET_NUMBER = -1007401,
        SHEET_NAME = -1007400,
        SHEET_ISSUE_DATE = -1006322,
        SHEET_SCHEDULED = -1007402,
        VIEWPORT_DETAIL_NUMBER = -1007403,
        VIEWPORT_ATTR_LABELLINE_POSITION = -1007404,
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Lines = -2000051,
        OST_TitleBlocks = -2000280,
        OST_Viewports = -2000510,
        OST_Schedules = -2000573,
        OST_Sheets = -2003100,
        OST_Views = -2000279,
        OST_Materials = -2000700,
        OST_RasterImages = -2000560,
        OST_IOSModelGroups = -2000095,
        OST_GenericModel = -2000151,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum ViewType
    {
        Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD,
        Schedule, DraftingView, DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport,
        LoadsReport, PresureLossReport, PanelSchedule, ColumnSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal
    }

    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, Section, Elevation, Legend, Schedule, Sheet, Drafting }

    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    public enum ScheduleFieldType { Instance, ElementType, Count, ViewBased, Formula, Percentage, Material, Space, Room, FromRoom, ToRoom, ProjectInfo, MaterialQuantity, Phasing }

    public enum ScheduleFieldDisplayType { Standard, Totals, MinMax, Max, Min }

    public enum ScheduleFilterType { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains, BeginsWith, NotBeginsWith, EndsWith, NotEndsWith, HasValue, HasNoValue }

    public enum ScheduleSortOrder { Ascending, Descending }

    public enum HorizontalAlignmentStyle { Left, Center, Right }

    public enum VerticalAlignmentStyle { Top, Middle, Bottom }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }

    public enum GraphicsStyleType { Projection, Cut }

    public enum ImageTypeSource { Import, Link }

    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }
}
