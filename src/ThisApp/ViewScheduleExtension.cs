/*
 * Wraps a schedule view for a selectable list. The name is copied once at construction, and
 * OnPropertyChanged is called on every IsSelected set, even when the value is unchanged.
 */
using Autodesk.Revit.DB;
using LanvoRo.Others;

namespace LanvoRo.ThisApp;

public class ViewScheduleExtension : ViewModelBase
{
    private bool _isSelected;
    public ViewSchedule View { get; set; }
    public string Name { get; set; }
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }

    public ViewScheduleExtension(ViewSchedule v)
    {
        View = v;
        Name = v.Name;
        IsSelected = false;
    }

}
