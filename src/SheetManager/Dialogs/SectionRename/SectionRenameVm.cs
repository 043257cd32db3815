/*
 * Holds a section name and a starting detail number for a rename dialog. Both start from static
 * fields shared by every instance, first "SECTION" and "A1". OK writes the current values back
 * before setting DialogResult and closing, so the next dialog opens with the last confirmed input;
 * cancelling leaves them unchanged.
 */
using System;
using System.Windows.Input;
using LanvoRo.Others;

namespace LanvoRo.SheetManager.Dialogs.SectionRename
{
    public class SectionRenameVm : ViewModelBase
    {
        private static string _lastSectionName = "SECTION";
        private static string _lastStartDetailNumber = "A1";

        private string _sectionName;
        public string SectionName
        {
            get => _sectionName;
            set => SetProperty(ref _sectionName, value);
        }

        private string _startDetailNumber;
        public string StartDetailNumber
        {
            get => _startDetailNumber;
            set => SetProperty(ref _startDetailNumber, value);
        }

        public ICommand OkCommand { get; }

        public Action CloseAction { get; set; }
        public bool DialogResult { get; private set; } = false;

        public SectionRenameVm()
        {
            SectionName = _lastSectionName;
            StartDetailNumber = _lastStartDetailNumber;
            OkCommand = new RelayCommand(OnOk);
        }

        private void OnOk(object obj)
        {
            _lastSectionName = SectionName;
            _lastStartDetailNumber = StartDetailNumber;
            
            DialogResult = true;
            CloseAction?.Invoke();
        }
    }
}
