/*
 * Holds the state of a one-line text prompt and an OK command that sets DialogResult and closes
 * the hosting window through CloseAction. Text confirmed with OK is kept in a static field shared
 * by all instances.
 */
using System;
using LanvoRo.Others;
using System.Windows.Input;

namespace LanvoRo.SheetManager.Dialogs.Common
{
    public class InputVm : ViewModelBase
    {
        private static string _lastInputText = "M101";

        public string Title { get; }
        public string Prompt { get; }
        private string _inputText;
        public string InputText
        {
            get => _inputText;
            set => SetProperty(ref _inputText, value);
        }

        public ICommand OkCommand { get; }
        
        public Action CloseAction { get; set; }
        public bool DialogResult { get; private set; } = false;

        public InputVm(string title, string prompt, string defaultText = "")
        {
            Title = title;
            Prompt = prompt;
            // A null or empty default falls back to the last confirmed text, e.g. "M205" after a
            // user confirmed it, otherwise "M101".
            InputText = string.IsNullOrEmpty(defaultText) ? _lastInputText : defaultText;
            
            OkCommand = new RelayCommand(OnOk);
        }

        private void OnOk(object obj)
        {
            _lastInputText = InputText;
            DialogResult = true;
            CloseAction?.Invoke();
        }
    }
}
