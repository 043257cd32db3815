/*
 * Orders strings by the Windows logical comparison, where digit runs compare by numeric value;
 * null sorts before any string.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LanvoRo.ExportExcel.Dialogs.SortSheets;

public class AlphanumericComparer : IComparer<string>
{
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int StrCmpLogicalW(string psz1, string psz2);

    public int Compare(string x, string y)
    {
        if (x == null && y == null) return 0;
        if (x == null) return -1;
        if (y == null) return 1;

        // For example, "A2" sorts before "A10" here, whereas an ordinal comparison puts "A10"
        // first.
        return StrCmpLogicalW(x, y);
    }
}
