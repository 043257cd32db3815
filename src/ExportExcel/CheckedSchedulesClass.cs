using System.Collections.Generic;

namespace LanvoRo.ExportExcel
{
    /// <summary>
    /// Names of the ticked schedules, saved at Paths.CheckedSchedulesPath.
    /// </summary>
    public class CheckedSchedulesClass
    {
        public List<string> SelectedSchedules { get; set; } = new List<string>();
    }
}
