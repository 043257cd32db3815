namespace LanvoRo.Others;

public static class FixLongPath
{
    /// <summary>
    /// Cuts a text to at most maxLength characters (Excel sheet names to 31); null stays null.
    /// </summary>
    public static string CutStringLength(string s, int maxLength)
    {
        if (s == null || s.Length <= maxLength) return s;
        return s.Substring(0, maxLength);
    }
}
