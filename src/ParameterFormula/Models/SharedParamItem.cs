using System.ComponentModel;

namespace LanvoRo.ParameterFormula.Models;

/// <summary>
/// One parameter of a shared parameter file, as a row of the shared parameter picker.
/// </summary>
public class SharedParamItem : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isInstance;

    public string Name { get; set; }
    public string GroupName { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected == value) return; _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
    }

    public bool IsInstance
    {
        get => _isInstance;
        set { if (_isInstance == value) return; _isInstance = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInstance))); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
