/*
 * View models for an align-views preview dialog. The top model holds a list of groups, and each
 * group has one source sheet and a collection of target sheets. Each target carries a swap command
 * built by its group, which makes that target the source and puts the old source back at the
 * target's position in the list. The top model stores whether Align or Cancel was chosen in
 * DialogResult and then calls CloseAction, which the hosting window has to assign for the dialog
 * to close. Tags are only copied between entries, so the caller can map each entry back to its own
 * object.
 */
using LanvoRo.Localization;
using LanvoRo.Others;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace LanvoRo.SheetManager.Dialogs.AlignViews
{
    /// <summary>
    /// Plain data holder that raises no change notifications. CreateTargetSheetVm sets its values
    /// once, so a swap replaces the whole instance instead of editing its properties.
    /// </summary>
    public class AlignViewsTargetSheetVm
    {
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public object Tag { get; set; }

        /// <summary>
        /// Displays as [SheetNumber - SheetName]
        /// </summary>
        public string DisplayText => $"[{SheetNumber} - {SheetName}]";

        /// <summary>
        /// Command to swap this sheet with the source.
        /// </summary>
        public ICommand SwapCommand { get; set; }

        public string SwapButtonText => TranslationManager.Translate("AlignViewsPreview_SwapSource", "Set as Source");
        public string SwapTooltip => TranslationManager.Translate("AlignViewsPreview_SwapTooltip", "Set this sheet as the source sheet");
    }

    public class AlignViewsGroupVm : ViewModelBase
    {
        private string _sourceSheetNumber;
        private string _sourceSheetName;

        public AlignViewsGroupType GroupType { get; set; }

        public string GroupTitle { get; set; }

        public string SourceSheetNumber
        {
            get => _sourceSheetNumber;
            set
            {
                // Setting the same value raises nothing. A real change also notifies
                // SourceDisplayText, because that text is computed from both the number and the
                // name.
                if (_sourceSheetNumber != value)
                {
                    _sourceSheetNumber = value;
                    OnPropertyChanged(nameof(SourceSheetNumber));
                    OnPropertyChanged(nameof(SourceDisplayText));
                }
            }
        }

        public string SourceSheetName
        {
            get => _sourceSheetName;
            set
            {
                if (_sourceSheetName != value)
                {
                    _sourceSheetName = value;
                    OnPropertyChanged(nameof(SourceSheetName));
                    OnPropertyChanged(nameof(SourceDisplayText));
                }
            }
        }

        /// <summary>
        /// Unlike the number and name, SourceTag raises no change notification, so a binding to it
        /// is not refreshed by a swap.
        /// </summary>
        public object SourceTag { get; set; }

        /// <summary>
        /// Displays as [SheetNumber - SheetName]
        /// </summary>
        public string SourceDisplayText => $"[{SourceSheetNumber} - {SourceSheetName}]";

        /// <summary>
        /// TargetCount and TargetHeader are computed on each read and raise no notifications. A
        /// swap replaces one item without changing the count, so they stay correct; three targets
        /// give "Target Sheets (3):".
        /// </summary>
        public int TargetCount => TargetSheets.Count;

        public string TargetHeader => string.Format(
            TranslationManager.Translate("AlignViewsPreview_TargetSheets", "Target Sheets ({0}):"),
            TargetCount);

        public ObservableCollection<AlignViewsTargetSheetVm> TargetSheets { get; } = new ObservableCollection<AlignViewsTargetSheetVm>();

        /// <summary>
        /// Creates a target sheet with its swap command set up.
        /// </summary>
        public AlignViewsTargetSheetVm CreateTargetSheetVm(string number, string name, object tag)
        {
            var targetVm = new AlignViewsTargetSheetVm
            {
                SheetNumber = number,
                SheetName = name,
                Tag = tag
            };

            // The lambda captures this exact instance. After a swap removes it from TargetSheets,
            // its command finds index -1 and does nothing.
            targetVm.SwapCommand = new RelayCommand(_ => SwapWithSource(targetVm));

            return targetVm;
        }

        /// <summary>
        /// Swaps the source sheet with the given target sheet.
        /// </summary>
        public void SwapWithSource(AlignViewsTargetSheetVm target)
        {
            if (target == null) return;

            // The class does not override Equals, so IndexOf matches by reference. A target that
            // is not in this group's list, such as one from another group, is ignored.
            int targetIndex = TargetSheets.IndexOf(target);
            if (targetIndex < 0) return;

            // Store source sheet info
            string oldSourceNumber = SourceSheetNumber;
            // The old source values must be read before the setters below overwrite them.
            string oldSourceName = SourceSheetName;
            object oldSourceTag = SourceTag;

            // Update source with target sheet info (fires PropertyChanged for binding update)
            SourceSheetNumber = target.SheetNumber;
            SourceSheetName = target.SheetName;
            SourceTag = target.Tag;

            // Create new target sheet vm with old source info
            // Using a new object instead of modifying existing forces CLR Binding to update UI
            TargetSheets[targetIndex] = CreateTargetSheetVm(oldSourceNumber, oldSourceName, oldSourceTag);
        }
    }

    public class AlignViewsPreviewVm : ViewModelBase
    {
        public ObservableCollection<AlignViewsGroupVm> Groups { get; } = new ObservableCollection<AlignViewsGroupVm>();

        /// <summary>
        /// Dialog result: true = user clicked Align, false = user cancelled.
        /// </summary>
        public bool DialogResult { get; private set; }

        public ICommand AlignCommand { get; }
        public ICommand CancelCommand { get; }

        public Action CloseAction { get; set; }

        /// <summary>
        /// Groups are added in enumeration order, as is. Both commands are created once for the
        /// lifetime of the dialog.
        /// </summary>
        public AlignViewsPreviewVm(IEnumerable<AlignViewsGroupVm> groups)
        {
            foreach (var group in groups)
            {
                Groups.Add(group);
            }

            AlignCommand = new RelayCommand(OnAlign);
            CancelCommand = new RelayCommand(OnCancel);
        }

        /// <summary>
        /// Align and Cancel differ only in DialogResult. If CloseAction is unset, the result is
        /// stored but no window closes.
        /// </summary>
        private void OnAlign(object obj)
        {
            DialogResult = true;
            CloseAction?.Invoke();
        }

        private void OnCancel(object obj)
        {
            DialogResult = false;
            CloseAction?.Invoke();
        }
    }
}
