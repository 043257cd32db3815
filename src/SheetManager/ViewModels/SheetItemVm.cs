/*
 * Builds a Sheet Manager row from a Revit sheet. It reads the number, name, issue date, sheet-list
 * flag and title block into backing fields, and collects the ids of placed views, legends and
 * schedules from the sheet's own elements. It also derives a scale text from the placed views. The
 * id sets are copied once into the Original snapshots, and the three select commands pass the live
 * Current sets to the callbacks the caller supplied.
 */
using Autodesk.Revit.DB;
using LanvoRo.Localization;
using LanvoRo.Others;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace LanvoRo.SheetManager.ViewModels
{
    /// <summary>
    /// One grid row of the Sheet Manager: the sheet's values as edited in the grid, and the views,
    /// schedules and legends placed on it. The pickers write the id sets and counts themselves.
    /// </summary>
    public class SheetItemVm : ViewModelBase
    {
        public ViewSheet Sheet { get; }
        public ElementId SheetId => Sheet?.Id;
        public ObservableCollection<FamilySymbol> AvailableTitleblocks { get; }
        /// <summary>
        /// Get-only with an initializer, so within this class it stays InvalidElementId.
        /// </summary>
        public ElementId PendingViewTemplateId { get; } = ElementId.InvalidElementId;

        public HashSet<ElementId> CurrentViewIds { get; set; }
        public HashSet<ElementId> CurrentScheduleIds { get; set; }
        public HashSet<ElementId> CurrentLegendIds { get; set; }
        /// <summary>
        /// Built once in the constructor as copies of the Current sets; replacing or editing a
        /// Current set later leaves these holding the state the sheet had when the row was made.
        /// </summary>
        public HashSet<ElementId> OriginalViewIds { get; }
        public HashSet<ElementId> OriginalScheduleIds { get; }
        public HashSet<ElementId> OriginalLegendIds { get; }

        public ICommand SelectViewsCommand { get; }
        public ICommand SelectSchedulesCommand { get; }
        public ICommand SelectLegendsCommand { get; }

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        private string _sheetNumber;
        public string SheetNumber { get => _sheetNumber; set => SetProperty(ref _sheetNumber, value); }

        private string _sheetName;
        public string SheetName { get => _sheetName; set => SetProperty(ref _sheetName, value); }

        private string _issuedDate;
        public string IssuedDate { get => _issuedDate; set => SetProperty(ref _issuedDate, value); }

        private string _scale;
        public string Scale { get => _scale; set => SetProperty(ref _scale, value); }

        private FamilySymbol _selectedTitleblock;
        public FamilySymbol SelectedTitleblock { get => _selectedTitleblock; set => SetProperty(ref _selectedTitleblock, value); }

        private bool _appearsInSheetList;
        public bool AppearsInSheetList { get => _appearsInSheetList; set => SetProperty(ref _appearsInSheetList, value); }

        private int _placedViewCount;
        public int PlacedViewCount { get => _placedViewCount; set => SetProperty(ref _placedViewCount, value); }

        private int _placedScheduleCount;
        public int PlacedScheduleCount { get => _placedScheduleCount; set => SetProperty(ref _placedScheduleCount, value); }

        private int _placedLegendCount;
        public int PlacedLegendCount { get => _placedLegendCount; set => SetProperty(ref _placedLegendCount, value); }

        public SheetItemVm(ViewSheet sheet, ObservableCollection<FamilySymbol> availableTitleblocks, FamilySymbol currentTitleblock,
            Func<SheetItemVm, HashSet<ElementId>, List<ElementId>> selectViews,
            Func<SheetItemVm, HashSet<ElementId>, List<ElementId>> selectSchedules,
            Func<SheetItemVm, HashSet<ElementId>, List<ElementId>> selectLegends)
        {
            Sheet = sheet;
            AvailableTitleblocks = availableTitleblocks;
            // Backing fields are written directly here, so building the row raises no property
            // change notices.
            _sheetNumber = sheet.SheetNumber;
            _sheetName = sheet.Name;
            // A sheet without this parameter leaves the date null. Likewise, a missing
            // SHEET_SCHEDULED gives null, which is not 1, so the flag reads false.
            _issuedDate = sheet.get_Parameter(BuiltInParameter.SHEET_ISSUE_DATE)?.AsString();
            _appearsInSheetList = sheet.get_Parameter(BuiltInParameter.SHEET_SCHEDULED)?.AsInteger() == 1;
            // The grid's combo shows the list's own item, so the current type is matched by id.
            _selectedTitleblock = currentTitleblock == null ? null
                : availableTitleblocks?.FirstOrDefault(t => t.Id == currentTitleblock.Id) ?? currentTitleblock;

            // When the list lacks the current type's id, or the list is null, the current type
            // itself is selected; with no current type the selection is null.
            Document doc = sheet.Document;
            // Collecting with the sheet id as the view scope yields the viewports on this sheet.
            // Each is resolved to its view, and an id that resolves to no View is dropped.
            var placedViews = new FilteredElementCollector(doc, sheet.Id)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .Select(vp => doc.GetElement(vp.ViewId) as View)
                .Where(v => v != null)
                .ToList();
            // Legends go to their own set; every other placed view kind counts as a view and feeds
            // the scale below.
            var views = placedViews.Where(v => v.ViewType != ViewType.Legend).ToList();
            CurrentViewIds = new HashSet<ElementId>(views.Select(v => v.Id));
            CurrentLegendIds = new HashSet<ElementId>(placedViews.Where(v => v.ViewType == ViewType.Legend).Select(v => v.Id));
            // The revision schedule belongs to the title block, not to the placed schedules.
            CurrentScheduleIds = new HashSet<ElementId>(new FilteredElementCollector(doc, sheet.Id)
                .OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>()
                .Where(si => doc.GetElement(si.ScheduleId) is ViewSchedule vs && vs.Name != "<Revision Schedule>")
                .Select(si => si.ScheduleId));
            OriginalViewIds = new HashSet<ElementId>(CurrentViewIds);
            OriginalScheduleIds = new HashSet<ElementId>(CurrentScheduleIds);
            OriginalLegendIds = new HashSet<ElementId>(CurrentLegendIds);
            _placedViewCount = CurrentViewIds.Count;
            _placedScheduleCount = CurrentScheduleIds.Count;
            _placedLegendCount = CurrentLegendIds.Count;

            // One common scale shows as its denominator; mixed scales as "As indicated".
            var scales = views.Select(v => v.Scale).Distinct().ToList();
            // Example: scales 100 and 100 give "100"; 50 and 100 give the translated "As
            // indicated"; a sheet with only legends or nothing placed gives an empty string.
            _scale = scales.Count == 1 ? scales[0].ToString()
                : scales.Count > 1 ? TranslationManager.Translate("SheetManager_ScaleAsIndicated", "As indicated") : string.Empty;

            // Each picker updates the sets and counts of this row itself.
            SelectViewsCommand = new RelayCommand(_ => selectViews?.Invoke(this, CurrentViewIds));
            // Each command hands over the live Current set, not a copy, and ignores the list the
            // callback returns.
            SelectSchedulesCommand = new RelayCommand(_ => selectSchedules?.Invoke(this, CurrentScheduleIds));
            SelectLegendsCommand = new RelayCommand(_ => selectLegends?.Invoke(this, CurrentLegendIds));
        }
    }
}
