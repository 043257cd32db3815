/*
 * Holds the auto-rename choice: join all view names with a separator, or take a single view name
 * by priority. Static fields keep the last confirmed choice for the rest of the session, so each
 * new instance starts from it. Only OK saves the choice; closing the dialog any other way leaves
 * the stored values as they were.
 */
using LanvoRo.Others;
using System;
using System.Windows.Input;

namespace LanvoRo.SheetManager.Dialogs.AutoRename
{
    public class AutoRenameOptionsVm : ViewModelBase
    {
        // Store user choice between dialog instances (session only)
        private static bool _lastIsJoinAllViews = true;
        private static string _lastSeparator = " & ";

        private bool _isJoinAllViews;
        public bool IsJoinAllViews
        {
            get => _isJoinAllViews;
            set => SetProperty(ref _isJoinAllViews, value);
        }

        private bool _isSinglePriorityView;
        public bool IsSinglePriorityView
        {
            get => _isSinglePriorityView;
            set => SetProperty(ref _isSinglePriorityView, value);
        }

        private string _separator;
        public string Separator
        {
            get => _separator;
            set => SetProperty(ref _separator, value);
        }

        public ICommand OkCommand { get; }
        public Action CloseAction { get; set; }
        public bool DialogResult { get; private set; }

        public AutoRenameOptionsVm()
        {
            // Initialize with last used values
            IsJoinAllViews = _lastIsJoinAllViews;
            // The two flags start as opposites, but their setters don't keep each other in sync.
            // Only IsJoinAllViews is saved, and IsSinglePriorityView is derived from it on the
            // next open.
            IsSinglePriorityView = !_lastIsJoinAllViews;
            Separator = _lastSeparator;

            OkCommand = new RelayCommand(OnOk);
        }

        private void OnOk(object obj)
        {
            // Save current selection for next time
            _lastIsJoinAllViews = IsJoinAllViews;
            // The separator is saved exactly as typed, including an empty or null value.
            _lastSeparator = Separator;

            DialogResult = true;
            CloseAction?.Invoke();
        }
    }
}
