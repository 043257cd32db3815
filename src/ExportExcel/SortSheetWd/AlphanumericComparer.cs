/*
 * Compares strings the way Windows Explorer orders file names, with digit runs compared by value,
 * so "A2" precedes "A10". Null sorts before any string.
 */
using System.Collections.Generic; // Important: Required for IComparer
using System.Runtime.InteropServices; // Required for DllImport

namespace LanvoRo.ExportExcel.SortSheetWd
{
    public class AlphanumericComparer : IComparer<string>
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string psz1, string psz2);

        public int Compare(string x, string y)
        {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            return StrCmpLogicalW(x, y);
        }
    }
}
