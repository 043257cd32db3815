namespace LanvoRo.ImportAsText
{
    /// <summary>
    /// Import settings saved at Paths.ImportExcelPath.
    /// </summary>
    public class ImportExcelClass
    {
        public bool AutoArea { get; set; }
        public bool PrintArea { get; set; }
        public bool AllWorksheets { get; set; }
    }
}
