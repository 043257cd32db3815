/*
 * Holds two tab check flags, the first true by default, and a path string.
 */
using System.Windows.Controls;

namespace LanvoRo.DynamicData.Helpers
{
    public class DynamicDataSettings
    {
        public bool TabCheck1 { get; set; } = true;
        public bool TabCheck2 { get; set; }
        public string PathX { get; set; }
    }
}
