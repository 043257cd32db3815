using LanvoRo.Localization;
using LanvoRo.Others;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace LanvoRo.SheetManager.Dialogs.SyncCrop
{
    /// <summary>
    /// Row for one target view. Tag is opaque and is handed back to the caller unchanged.
    /// </summary>
    public class SyncCropTargetViewVm
    {
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public string ViewName { get; set; }
        public object Tag { get; set; }

        /// <summary>
        /// Displays as [SheetNumber - SheetName] ViewName
        /// </summary>
        public string DisplayText => $"[{SheetNumber} - {SheetName}] {ViewName}";

        public ICommand SwapCommand { get; set; }

        public string SwapButtonText => TranslationManager.Translate("SyncCropPreview_SwapSource", "Set as Source");
        public string SwapTooltip => TranslationManager.Translate("SyncCropPreview_SwapTooltip", "Set this view as the source view");
    }

    /// <summary>
    /// One view type's group: the source view whose crop region is copied, and its target views.
    /// A swap exchanges sheet, view name and Tag together.
    /// </summary>
    public class SyncCropGroupVm : ViewModelBase
    {
        private string _sourceSheetNumber;
        private string _sourceSheetName;
        private string _sourceViewName;

        public string ViewTypeName { get; set; }

        public string SourceSheetNumber
        {
            get => _sourceSheetNumber;
            set { if (SetProperty(ref _sourceSheetNumber, value)) OnPropertyChanged(nameof(SourceDisplayText)); }
        }

        public string SourceSheetName
        {
            get => _sourceSheetName;
            set { if (SetProperty(ref _sourceSheetName, value)) OnPropertyChanged(nameof(SourceDisplayText)); }
        }

        public string SourceViewName
        {
            get => _sourceViewName;
            set { if (SetProperty(ref _sourceViewName, value)) OnPropertyChanged(nameof(SourceDisplayText)); }
        }

        /// <summary>
        /// The source view, read back after the dialog closes.
        /// </summary>
        public object SourceTag { get; set; }

        public string SourceDisplayText => $"[{SourceSheetNumber} - {SourceSheetName}] {SourceViewName}";

        public int TargetCount => TargetViews.Count;

        public string TargetHeader => string.Format(
            TranslationManager.Translate("SyncCropPreview_TargetViews", "Target Views ({0}):"),
            TargetCount);

        public ObservableCollection<SyncCropTargetViewVm> TargetViews { get; } = new ObservableCollection<SyncCropTargetViewVm>();

        /// <summary>
        /// Creates a target view with its swap command set up.
        /// </summary>
        public SyncCropTargetViewVm CreateTargetViewVm(string sheetNumber, string sheetName, string viewName, object tag)
        {
            var targetVm = new SyncCropTargetViewVm
            {
                SheetNumber = sheetNumber,
                SheetName = sheetName,
                ViewName = viewName,
                Tag = tag
            };
            targetVm.SwapCommand = new RelayCommand(_ => SwapWithSource(targetVm));
            return targetVm;
        }

        /// <summary>
        /// Swaps the source view with the given target view.
        /// </summary>
        public void SwapWithSource(SyncCropTargetViewVm target)
        {
            int targetIndex = TargetViews.IndexOf(target);
            if (targetIndex < 0) return;

            var oldSource = CreateTargetViewVm(SourceSheetNumber, SourceSheetName, SourceViewName, SourceTag);
            SourceSheetNumber = target.SheetNumber;
            SourceSheetName = target.SheetName;
            SourceViewName = target.ViewName;
            SourceTag = target.Tag;
            TargetViews[targetIndex] = oldSource;
        }
    }

    /// <summary>
    /// Top-level view model for the preview. Callers read DialogResult and each group's source and
    /// target Tags once the window closes.
    /// </summary>
    public class SyncCropPreviewVm : ViewModelBase
    {
        public ObservableCollection<SyncCropGroupVm> Groups { get; } = new ObservableCollection<SyncCropGroupVm>();

        /// <summary>
        /// True only when the user clicked Sync.
        /// </summary>
        public bool DialogResult { get; private set; }

        public ICommand SyncCommand { get; }

        public Action CloseAction { get; set; }

        public SyncCropPreviewVm(IEnumerable<SyncCropGroupVm> groups)
        {
            foreach (var group in groups)
            {
                Groups.Add(group);
            }

            SyncCommand = new RelayCommand(_ =>
            {
                DialogResult = true;
                CloseAction?.Invoke();
            });
        }
    }
}
