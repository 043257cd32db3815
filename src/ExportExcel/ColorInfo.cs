namespace LanvoRo.ExportExcel
{
    /// <summary>
    /// A named colour for the tab/header colour combo; the combo shows ColorName.
    /// </summary>
    public class ColorInfo
    {
        public string ColorName { get; }
        public System.Drawing.Color Color { get; }

        public ColorInfo(string colorName, System.Drawing.Color color)
        {
            ColorName = colorName;
            Color = color;
        }

        public override string ToString() => ColorName;
    }
}
