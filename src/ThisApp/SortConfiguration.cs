using System.Collections.Generic;

namespace LanvoRo.ThisApp;

/// <summary>
/// Sheet sort rules saved as JSON at Paths.SortSettingsPath (Export Excel, Sheet Manager).
/// </summary>
public class SortConfiguration
{
    public List<SortConfigItem> Rules { get; set; } = new();
}

public class SortConfigItem
{
    public string ParamName { get; set; }
    public bool IsBuiltIn { get; set; }
    // BuiltInParameter value when IsBuiltIn.
    public long BipId { get; set; }
}
