namespace LanvoRo.WPF;

/// <summary>
/// Stand-in for the maker's ad service, which can't be had here: the constructor (run on a
/// background thread) fetches and shows nothing.
/// </summary>
public class Adsense
{
    public Adsense(string name, string versionWeb)
    {
    }
}
