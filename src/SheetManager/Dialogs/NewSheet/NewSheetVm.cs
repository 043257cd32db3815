/*
 * Carries the fields of a new-sheet dialog: sheet number, sheet name and a titleblock type chosen
 * from a list supplied by the caller. OK sets DialogResult and calls CloseAction. No value is
 * checked here, so an empty number or a null titleblock reaches the caller as entered.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using LanvoRo.Others;
using System.Windows.Input;
using Autodesk.Revit.DB;

namespace LanvoRo.SheetManager.Dialogs.NewSheet
{
    public class NewSheetVm : ViewModelBase
    {
        private string _sheetNumber;
        public string SheetNumber
        {
            get => _sheetNumber;
            set => SetProperty(ref _sheetNumber, value);
        }

        private string _sheetName;
        public string SheetName
        {
            get => _sheetName;
            set => SetProperty(ref _sheetName, value);
        }

        private FamilySymbol _selectedTitleblock;
        public FamilySymbol SelectedTitleblock
        {
            get => _selectedTitleblock;
            set => SetProperty(ref _selectedTitleblock, value);
        }

        /// <summary>
        /// The caller's collection itself is kept, not a copy, so changes the caller makes to it
        /// show here.
        /// </summary>
        public ObservableCollection<FamilySymbol> AvailableTitleblocks { get; }

        public ICommand OkCommand { get; }

        public Action CloseAction { get; set; }
        /// <summary>
        /// Stays false unless OkCommand runs, so any other way of closing reads as cancelled.
        /// </summary>
        public bool DialogResult { get; private set; } = false;

        public NewSheetVm(string defaultSheetNumber, string defaultSheetName, FamilySymbol defaultTitleblock, ObservableCollection<FamilySymbol> titleblocks)
        {
            SheetNumber = defaultSheetNumber;
            SheetName = defaultSheetName;
            AvailableTitleblocks = titleblocks;
            SelectedTitleblock = defaultTitleblock;
            OkCommand = new RelayCommand(OnOk);
        }

        private void OnOk(object obj)
        {
            DialogResult = true;
            CloseAction?.Invoke();
        }
    }
}
