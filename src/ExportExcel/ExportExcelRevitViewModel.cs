/*
 * Builds Excel workbooks from the document's Revit schedules and holds the export options that a
 * bound view shows and edits. The constructor collects non-template schedules in natural name
 * order, preselects the active schedule, and sets defaults for options, border styles and colors;
 * the JSON read and write pairs persist those options and the checked schedule names.
 * ExportSchedules drives the export: OneFileOption prepares the single target file, then for each
 * schedule SetColor picks a color, MultipleFilesOption may start a fresh workbook, and
 * ExportSingleSchedule extracts the schedule's text grid and writes it to its own sheet, appends
 * it to a summary sheet, or both. Images named in schedule cells are saved as bitmaps beside the
 * output and placed over the cells whose text equals the image name. The shared _workbook, nRows
 * and the recorded image rows and columns carry state between these steps, and FinalizeExport runs
 * last to lay out the summary sheet and save in one-file mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using LanvoRo.Localization;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.Others;
using LanvoRo.ThisApp;
using Newtonsoft.Json;
using BorderStyle = ClosedXML.Excel.XLBorderStyleValues;
using Color = System.Drawing.Color;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace LanvoRo.ExportExcel
{
    public class ExportExcelRevitViewModel : ViewModelBase
    {
        public List<ViewScheduleExtension> SelectedViewsExtension { get; set; } = new List<ViewScheduleExtension>();
        /// <summary>
        /// Target of the next save: set once by OneFileOption in one-file mode, or per schedule by
        /// MultipleFilesOption in multi-file mode, then used by ExportSingleSchedule or
        /// FinalizeExport.
        /// </summary>
        FileInfo _newFileInfo;
        /// <summary>
        /// Backs PathX, which the code treats as a workbook file path in one-file mode and as a
        /// folder in multi-file mode.
        /// </summary>
        string _path;
        private string _sheetName;
        /// <summary>
        /// In one-file mode every sheet goes into this one workbook; in multi-file mode
        /// MultipleFilesOption replaces it with a new workbook for each schedule.
        /// </summary>
        XLWorkbook _workbook = new XLWorkbook();
        private int _sizeWidth;
        private string _userNameText;
        private readonly Application App;
        public Autodesk.Revit.DB.Document Doc;
        private string ImageError;
        /// <summary>
        /// 1-based column and row numbers of summary-sheet cells that hold pictures;
        /// SetStyleForSummarySheet skips these when auto-fitting so image cells keep their set
        /// size.
        /// </summary>
        private readonly List<int> _imageCols = new List<int>();
        private readonly List<int> _imageRows = new List<int>();
        private readonly UIApplication _uiApp;
        private readonly UIDocument _uiDoc;
        public string DocTitle;
        /// <summary>
        /// Kept in the same order as BorderStyles, so a style name's index in BorderStyles maps
        /// straight back to its enum value here.
        /// </summary>
        private List<BorderStyle> _borderStyles;
        public BrowserOrganization OrgSchedule;
        /// <summary>
        /// Body row count of the schedule currently being exported, set in ExportSingleSchedule
        /// before AddWorkSheetNewFile and AddValueToSummarySheet read it, so both always see the
        /// current schedule's count.
        /// </summary>
        private int nRows;
        private bool _doesSummaryHaveImages;
        /// <summary>
        /// Picture-number start passed to GetImageExcel for separate sheets.
        /// </summary>
        private readonly int _sheetImageOffset = 0;
        private ObservableCollection<ViewScheduleExtension> _allViewsExtension = new ObservableCollection<ViewScheduleExtension>();
        /// <summary>
        /// Needs an active UI document; the init steps run in order, and InitColors inserts the
        /// RANDOM entry before SeColorIndex is set to 0 so that index means random.
        /// </summary>
        public ExportExcelRevitViewModel(UIApplication uiapp)
        {
            _uiApp = uiapp;
            _uiDoc = uiapp.ActiveUIDocument;
            Doc = _uiDoc.Document;
            App = _uiApp.Application;
            // Fills the translated template's {0} with the Revit user name, e.g. "Username: jdoe";
            // ReadJson may later overwrite it with a saved text.
            UserNameText = string.Format(TranslationManager.Translate("ExportExcel_UserName", "Username: {0}"), App.Username);
            InitScheduleViews();
            InitDefaultSettings();
            InitBorderStyles();
            InitColors();
        }
        private void InitScheduleViews()
        {
            // Natural sort: each digit run is left-padded with zeros to 10 characters, so "Level
            // 2" compares as "Level 0000000002" and sorts before "Level 10". Templates and title
            // block revision schedules are left out.
            AllScheduleViews = new FilteredElementCollector(Doc).OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>().Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule)
                .OrderBy(s => Regex.Replace(s.Name, @"(\d+)", match => match.Value.PadLeft(10, '0'))).ToList();
            foreach (ViewSchedule viewSchedule in AllScheduleViews)
                AllViewsExtension.Add(new ViewScheduleExtension(viewSchedule));
            // If the user is looking at a schedule, its wrapper is ticked, matched by the string
            // form of the element id.
            View activeView = Doc.ActiveView;
            if (activeView.ViewType == ViewType.Schedule)
                AllViewsExtension.First(v => v.View.Id.ToString() == activeView.Id.ToString()).IsSelected = true;
        }
        private void InitDefaultSettings()
        {
            // Defaults: one workbook with a sheet per schedule plus a summary, opened afterwards;
            // ReadJson can replace all of these.
            SeparateSheet = true;
            Summary = true;
            OneFile = true;
            OpenFile = true;
            RememberPath = false;
            AlignLeft = true;
            TryNumberFormat = false;
            CultureFormatIndex = 0;
        }
        private void InitBorderStyles()
        {
            // Order matters: it must match the displayed names, and index 4 (Thin) becomes the
            // default selection below.
            _borderStyles = new List<BorderStyle> { BorderStyle.None, BorderStyle.Hair, BorderStyle.Dotted, BorderStyle.DashDot, BorderStyle.Thin,
                BorderStyle.DashDotDot, BorderStyle.Dashed, BorderStyle.MediumDashDotDot, BorderStyle.MediumDashed, BorderStyle.MediumDashDot,
                BorderStyle.Thick, BorderStyle.Medium, BorderStyle.Double };
            // The view binds to these names; ExportSchedules turns the chosen name back into an
            // enum through its index.
            BorderStyles = _borderStyles.Select(st => st.ToString()).ToList();
            SeStyle = BorderStyles[4];
        }
        private void InitColors()
        {
            ColorList = ColorListSelect();
            // Index 0 is a RANDOM placeholder with Transparent; SetColor treats SeColorIndex 0 as
            // a request for a random real color.
            ColorList.Insert(0, new ColorInfo("RANDOM", Color.Transparent));
            SeColorIndex = 0;
            TabColorCheck = true;
        }
        public static List<ViewSchedule> AllViews { get; set; }
        /// <summary>
        /// Builds one entry per KnownColor value, system colors included, sorted by color name for
        /// display.
        /// </summary>
        List<ColorInfo> ColorListSelect()
        {
            // Get all KnownColors
            Array colors = Enum.GetValues(typeof(KnownColor));
            List<ColorInfo> colorInfoList = new List<ColorInfo>();
            //iterate through everything in list
            foreach (KnownColor knownColor in colors)
            {
                // Get Color from KnownColor
                Color color = Color.FromKnownColor(knownColor);
                colorInfoList.Add(new ColorInfo(color.Name, color));
            }
            return colorInfoList.OrderBy(info => info.ColorName).ToList();
        }
        void GetImageExcel(IXLWorksheet ws, List<ImageType> imageTypes, int pictureNumber)
        {
            foreach (ImageType imageType in imageTypes)
            {
                try
                {
                    using Bitmap image = imageType.GetImage(); //Gets Image
                    string imageName = imageType.Name; //Gets Image Name
                    // In multi-file mode PathX is already a folder; in one-file mode it is the
                    // workbook path, so its folder is used.
                    string directoryName = MultiFile ? PathX : Path.GetDirectoryName(PathX); //The workbook's folder (PathX itself in multi-file mode)
                    DirectoryInfo dirInfo = Directory.CreateDirectory(Path.Combine(directoryName, Doc.Title + "_Images")); //Creates a Directory with the directory name + _Images
                    string imagePath = Path.Combine(dirInfo.FullName, imageName + ".bmp"); //Gets path of the image inside the directory
                    using (Bitmap bitmap = new Bitmap(image))
                    {
                        // An image file already saved under that name is left as is and reused.
                        if (!File.Exists(imagePath))
                            bitmap.Save(imagePath);
                    } //Save Image To the System
                    // Exact text match over the whole used range, so a cell only gets a picture
                    // when its text is exactly the image type's name.
                    IEnumerable<IXLCell> cellrange = ws.Range("A:XFD").CellsUsed().Where(cell => cell.GetValue<string>() == imageName);
                    List<IXLCell> cells = cellrange.ToList();
                    if (!cells.Any())
                        continue;
                    foreach (IXLCell cell in cells)
                    {
                        pictureNumber++;
                        // Every matching cell gets its own picture, named by the running picture
                        // number.
                        var picture = ws.AddPicture(imagePath);
                        picture.Name = pictureNumber.ToString();
                        var placedPicture = picture.MoveTo(ws.Cell(cell.Address)); //Onto the Active Cell

                        var font = cell.Style.Font;
                        using Font drawingFont = new Font(font.FontName, (float)font.FontSize);
                        var cellAddress = cell.Address.ToString();
                        var column = cell.Address.ColumnNumber;
                        var row = cell.Address.RowNumber; //Gets the Row, Column Number and Cell Address
                        // Column width and row height come from the image size through
                        // PixelsToPoints, with the cell's font passed for the width conversion.
                        int widthValue = PixelsToPoints.PixelsToPointsWidth(image, drawingFont);
                        ws.Column(column).Width = widthValue;
                        _sizeWidth = image.Size.Width; //Sets width of cell that image is in
                        int cellheight = PixelsToPoints.PixelsToPointsHeight(image);
                        ws.Row(row).Height = cellheight; //Sets height of cell that image is in
                        IXLCell cel = ws.Cell(row, column);
                        placedPicture.MoveTo(cel);
                        // The name text is cleared so it does not show under the picture.
                        cell.Value = "";
                        // The summary sheet's image rows and columns are recorded so that its
                        // auto-fit later leaves image cells at their set size.
                        if (ws.Name != SheetName) continue;
                        _imageRows.Add(row);
                        _imageCols.Add(column);
                    }
                }
                catch (Exception ex)
                {
                    //Catch Exceptions
                    ImageError = imageType.CanReload() ? $"{ex}\n{imageType.Path}\nCan Reload: {imageType.CanReload()}\n" : $"{imageType.Path}\nCan Reload: {imageType.CanReload()}\n{ex}\n";
                    MyMsgBox.Show(ImageError, "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
        }
        /// <summary>
        /// Writes a snapshot of the current options, including the document title, to the settings
        /// file, replacing any earlier one; there is no catch, so write errors reach the caller.
        /// </summary>
        public void WriteJson()
        {
            ExcelSettings settings = new ExcelSettings
            {
                OpenFile = OpenFile,
                SeparateSheet = SeparateSheet,
                Summary = Summary,
                AddUserName = AddUserName,
                SheetName = SheetName,
                OneFile = OneFile,
                MultiFile = MultiFile,
                DocTitle = Doc.Title,
                PathX = PathX,
                RememberPath = RememberPath,
                UserNameText = UserNameText,
                SeStyle = SeStyle,
                TabColorCheck = TabColorCheck,
                SeColorIndex = SeColorIndex,
                HeaderColorCheck = HeaderColorCheck,
                AlignCenter = AlignCenter,
                AlignLeft = AlignLeft,
                TryNumberFormat = TryNumberFormat,
                CultureFormatIndex = CultureFormatIndex
            };
            string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(AppConfig.Instance.Paths.ExportExcelPath, json);
        }
        /// <summary>
        /// Saves the names of the ticked schedules so a later session can restore the selection;
        /// any failure is ignored.
        /// </summary>
        public void WriteJsonCheckedSchedules()
        {
            try
            {
                CheckedSchedulesClass checkSchedule = new CheckedSchedulesClass();
                checkSchedule.SelectedSchedules = AllViewsExtension
                    .Where(v => v.IsSelected).Select(v => v.Name).ToList();
                string json = JsonConvert.SerializeObject(checkSchedule, Formatting.Indented);
                File.WriteAllText(AppConfig.Instance.Paths.CheckedSchedulesPath, json);
            }
            catch (Exception)
            {
                //ignored
            }
        }
        /// <summary>
        /// Ticks each schedule whose name is in the saved list; it only sets selections and never
        /// clears them. A missing or unreadable file leaves the selection unchanged.
        /// </summary>
        public void ReadJsonCheckedSchedules()
        {
            try
            {
                string file = File.ReadAllText(AppConfig.Instance.Paths.CheckedSchedulesPath);
                var settings = JsonConvert.DeserializeObject<CheckedSchedulesClass>(file);
                List<string> selectedSchedules = settings.SelectedSchedules;
                if (AllViewsExtension.Any())
                {
                    foreach (ViewScheduleExtension extensionSheet in AllViewsExtension)
                    {
                        if (selectedSchedules.Any(s => s.Equals(extensionSheet.Name)))
                            extensionSheet.IsSelected = true;
                    }
                }
            }
            catch (Exception)
            {
                //ignored
            }
        }
        /// <summary>
        /// Restores every saved option; when the file is missing or cannot be read, the
        /// constructor's defaults stay in place.
        /// </summary>
        public void ReadJson()
        {
            try
            {
                string file = File.ReadAllText(AppConfig.Instance.Paths.ExportExcelPath);
                var settings = JsonConvert.DeserializeObject<ExcelSettings>(file);
                OpenFile = settings.OpenFile;
                SeparateSheet = settings.SeparateSheet;
                Summary = settings.Summary;
                SheetName = settings.SheetName;
                OneFile = settings.OneFile;
                MultiFile = settings.MultiFile;
                DocTitle = settings.DocTitle;
                PathX = settings.PathX;
                RememberPath = settings.RememberPath;
                AddUserName = settings.AddUserName;
                UserNameText = settings.UserNameText;
                SeStyle = settings.SeStyle;
                TabColorCheck = settings.TabColorCheck;
                SeColorIndex = settings.SeColorIndex;
                HeaderColorCheck = settings.HeaderColorCheck;
                AlignLeft = settings.AlignLeft;
                AlignCenter = settings.AlignCenter;
                TryNumberFormat = settings.TryNumberFormat;
                CultureFormatIndex = settings.CultureFormatIndex;
            }
            catch (Exception)
            {
                //ignored
            }
        }
        /// <summary>
        /// Inserts a new first row, moving all sheet content down one row, and writes the user name
        /// text in A1; AddWorkSheetNewFile calls it last so nothing written earlier lands in the
        /// wrong row.
        /// </summary>
        void AddUserNameMethod(IXLWorksheet ws)
        {
            if (AddUserName)
            {
                ws.Row(1).InsertRowsAbove(1);
                ws.Cell(1, 1).Value = UserNameText;
            }
        }
        public ObservableCollection<ViewScheduleExtension> AllViewsExtension
        {
            get => _allViewsExtension;
            set
            {
                // The same collection instance does not raise a change notification.
                if (Equals(value, _allViewsExtension)) return;
                _allViewsExtension = value;
                OnPropertyChanged(nameof(AllViewsExtension));
            }
        }
        // Option fields: the properties raise change so bound controls show the values the export uses.
        private bool _openFile, _separateSheet, _addUserName, _alignCenter, _alignLeft, _summary, _oneFile, _multiFile, _rememberPath, _tabColorCheck, _headerColorCheck, _tryNumberFormat;
        private string _seStyle;
        private int _cultureFormatIndex, _seColorIndex;
        public bool OpenFile { get => _openFile; set => SetProperty(ref _openFile, value); }
        public bool SeparateSheet { get => _separateSheet; set => SetProperty(ref _separateSheet, value); }
        public bool AddUserName { get => _addUserName; set => SetProperty(ref _addUserName, value); }
        public bool AlignCenter { get => _alignCenter; set => SetProperty(ref _alignCenter, value); }
        public bool AlignLeft { get => _alignLeft; set => SetProperty(ref _alignLeft, value); }
        public string UserNameText
        {
            get => _userNameText;
            set
            {
                _userNameText = value;
                OnPropertyChanged(nameof(UserNameText));
            }
        }
        /// <summary>
        /// A workbook file path in one-file mode, a folder in multi-file mode.
        /// </summary>
        public string PathX
        {
            get => _path;
            set
            {
                _path = value;
                OnPropertyChanged(nameof(PathX));
            }
        }
        public string PathXFile { get; set; }
        public bool Summary { get => _summary; set => SetProperty(ref _summary, value); }
        /// <summary>
        /// Name of the summary sheet; AddToSummarySheet reassigns it to its Excel-safe form.
        /// </summary>
        public string SheetName
        {
            get => _sheetName;
            set
            {
                _sheetName = value;
                OnPropertyChanged(nameof(SheetName));
            }
        }
        public bool OneFile { get => _oneFile; set => SetProperty(ref _oneFile, value); }
        public bool MultiFile { get => _multiFile; set => SetProperty(ref _multiFile, value); }
        public bool RememberPath { get => _rememberPath; set => SetProperty(ref _rememberPath, value); }
        public List<string> BorderStyles { get; set; }
        public string SeStyle { get => _seStyle; set => SetProperty(ref _seStyle, value); }
        public bool TabColorCheck { get => _tabColorCheck; set => SetProperty(ref _tabColorCheck, value); }
        public bool HeaderColorCheck { get => _headerColorCheck; set => SetProperty(ref _headerColorCheck, value); }
        public bool TryNumberFormat { get => _tryNumberFormat; set => SetProperty(ref _tryNumberFormat, value); }
        public int CultureFormatIndex { get => _cultureFormatIndex; set => SetProperty(ref _cultureFormatIndex, value); }
        public List<ColorInfo> ColorList { get; set; }
        public ColorInfo SeColor { get; set; }
        public int SeColorIndex { get => _seColorIndex; set => SetProperty(ref _seColorIndex, value); }
        public List<ViewSchedule> AllScheduleViews { get; set; }
        #region EXCEL
        /// <summary>
        /// One-file mode only: appends ".xlsx" when the extension differs, ignoring case (so
        /// "C:\out\Report" becomes "C:\out\Report.xlsx"), and deletes an existing file there. An
        /// IOException is shown to the user and returns false, which stops ExportSchedules before
        /// any sheet is built.
        /// </summary>
        bool OneFileOption()
        {
            if (OneFile)
            {
                if (!string.Equals(Path.GetExtension(PathX), ".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    PathX += ".xlsx";
                }
                _newFileInfo = new FileInfo(PathX);
                try
                {
                    if (_newFileInfo.Exists)
                    {
                        _newFileInfo.Delete();
                    }
                }
                catch (IOException ex)
                {
                    MyMsgBox.Show(ex.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Leaves color unchanged when neither tab nor header coloring is on; since the caller
        /// passes the same variable for every schedule, it then stays at its starting White.
        /// </summary>
        void SetColor(ref Color color)
        {
            if (TabColorCheck || HeaderColorCheck)
            {
                if (SeColorIndex == 0)
                {
                    var rnd = new Random();
                    // Index 0 is the RANDOM placeholder itself, so it is never picked.
                    int index = rnd.Next(1, ColorList.Count);
                    color = ColorList[index].Color;
                }
                else
                {
                    color = ColorList[SeColorIndex].Color;
                }
            }
        }
        /// <summary>
        /// Multi-file mode only: turns on separate sheets and off the summary (these bound options
        /// stay changed afterwards), starts a new workbook and deletes any existing file for this
        /// schedule. Whitespace runs and characters not allowed in file names each become one
        /// space, e.g. "A/B: C" becomes "A B  C.xlsx" in the PathX folder.
        /// </summary>
        bool MultipleFilesOption(ViewScheduleExtension scheduleView)
        {
            if (MultiFile)
            {
                SeparateSheet = true;
                Summary = false;
                _workbook = new XLWorkbook();
                string sheetName = Regex.Replace(scheduleView.Name, @"(\s+|@|&|'|\(|\)|/|<|>|#|\\|:|\*|\?|""|\|)", " ");
                string fileName = Path.Combine(PathX, sheetName + ".xlsx");
                _newFileInfo = new FileInfo(fileName);
                try
                {
                    if (_newFileInfo.Exists)
                    {
                        _newFileInfo.Delete();
                    }
                }
                catch (IOException ex)
                {
                    MyMsgBox.Show(ex.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Writes one schedule to a new sheet: header rows from the start of scheduleData, then
        /// body rows, merges single-cell title rows, auto-fits, styles, then places images and
        /// finally inserts the user name row. Images come after auto-fit so their sizes are not
        /// refitted.
        /// </summary>
        void AddWorkSheetNewFile(string sheetName, int numberOfHeaderRow, int numberOfHeaderColumn,
            List<List<string>> scheduleData, int nColumns, TableSectionData sectionBody, XLBorderStyleValues borderStyle, Color color, ViewSchedule viewSchedule , List<ImageType> imageTypes)
        {
            IXLWorksheet ws = _workbook.Worksheets.Add(sheetName);
            // Header cells are written only when the title is shown, matching ExtractScheduleData,
            // which only then puts header rows at the start of scheduleData.
            if (viewSchedule.Definition.ShowTitle)
                for (int row = 1; row <= numberOfHeaderRow; row++)
                    for (int col = 1; col <= numberOfHeaderColumn; col++)
                        ws.Cell(row, col).Value = scheduleData[row - 1][col - 1];
            // Body rows follow the header rows: with 2 header rows and 5 body rows, sheet rows 3
            // to 7 take scheduleData rows 2 to 6.
            if (nRows >= 1)
                for (int row = numberOfHeaderRow + 1; row <= nRows + numberOfHeaderRow; row++)
                    for (int col = 1; col <= nColumns; col++)
                    {
                        IXLCell cell = ws.Cell(row, col);
                        string stringVal = scheduleData[row - 1][col - 1];
                        // The text is written through SwitchCellNumberFormat, which also gets the
                        // TryNumberFormat flag and the culture chosen by CultureFormatIndex.
                        ExcelStyle.SwitchCellNumberFormat(cell, stringVal, TryNumberFormat, NumberCultures.Cultures[CultureFormatIndex].Culture!);
                    }
            if (viewSchedule.Definition.ShowTitle)
                for (int m = 1; m <= numberOfHeaderRow; m++)
                {
                    IXLCells cells = ws.Row(m).CellsUsed();
                    int countCells = cells.Count();
                    // A header row with exactly one used cell is treated as a title: it is merged
                    // across the body's width, bolded and centered.
                    if (countCells == 1)
                    {
                        IXLRange rs = ws.Range(m, 1, m, sectionBody.NumberOfColumns).Merge();
                        rs.Style.Font.Bold = true;
                        rs.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        rs.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    }
                }
            ws.Columns().AdjustToContents();
            ws.Rows().AdjustToContents();
            ExcelStyle.SetExcelStyle(ws, borderStyle, HeaderColorCheck, color, AlignCenter);
            if (TabColorCheck)
                ws.TabColor = XLColor.FromColor(color);
            if (viewSchedule.HasImageField())
                GetImageExcel(ws, imageTypes, _sheetImageOffset);
            AddUserNameMethod(ws);
        }
        /// <summary>
        /// Returns one list of cell texts per row: header rows first (only when the title is
        /// shown), then body rows, so row index r in the result is header row r while r is below
        /// headerRowCount. With one header row only its first column is read, and headerColumnCount
        /// is set to 1 through ref so the writers also use one column.
        /// </summary>
        List<List<string>> ExtractScheduleData(ViewSchedule viewSchedule, int headerRowCount, ref int headerColumnCount, int columnCount, int rowCount)
        {
            List<List<string>> data = new List<List<string>>();
            if (viewSchedule.Definition.ShowTitle && headerRowCount > 0)
            {
                if (headerRowCount == 1)
                    headerColumnCount = 1;
                for (int i = 0; i < headerRowCount; i++)
                {
                    data.Add(ExtractRow(viewSchedule, SectionType.Header, i, headerColumnCount));
                }
            }
            for (int i = 0; i < rowCount; i++)
            {
                data.Add(ExtractRow(viewSchedule, SectionType.Body, i, columnCount));
            }
            return data;
        }
        /// <summary>
        /// Reads columnCount cells of one row of a section by 0-based row and column index.
        /// </summary>
        List<string> ExtractRow(ViewSchedule schedule, SectionType section, int rowIndex, int columnCount)
        {
            List<string> rowData = new List<string>();
            for (int j = 0; j < columnCount; j++)
                rowData.Add(schedule.GetCellText(section, rowIndex, j));
            return rowData;
        }
        /// <summary>
        /// Returns false as soon as file preparation or any schedule fails; sheets are numbered
        /// from 1 in list order, and imageOffset accumulates across schedules through ref.
        /// </summary>
        public bool ExportSchedules(List<ViewScheduleExtension> allViewToExport)
        {
            if (!OneFileOption()) return false;

            var allImageTypes = GetAllImageTypes();
            // Maps the chosen style name back to its enum value by index, relying on both lists
            // sharing one order.
            var borderStyle = _borderStyles[BorderStyles.IndexOf(SeStyle)];
            Color color = Color.White;
            int sheetNum = 0;
            int imageOffset = 0;
            foreach (var scheduleView in allViewToExport)
            {
                SetColor(ref color);
                sheetNum++;
                if (!MultipleFilesOption(scheduleView)) return false;
                if (!ExportSingleSchedule(scheduleView, sheetNum, ref color, borderStyle, allImageTypes, ref imageOffset))
                    return false;
            }

            // The color passed on is the one chosen for the last schedule, which the summary tab
            // then uses.
            return FinalizeExport(borderStyle, color);
        }

        List<ImageType> GetAllImageTypes()
        {
            return new FilteredElementCollector(Doc)
                .OfClass(typeof(ImageType))
                .Cast<ImageType>()
                .ToList();
        }
        bool ExportSingleSchedule(ViewScheduleExtension scheduleView, int sheetNum, ref Color color, XLBorderStyleValues borderStyle, List<ImageType> imageTypes, ref int imageOffset)
        {
            ViewSchedule viewSchedule = scheduleView.View;
            TableData tableData = viewSchedule.GetTableData();
            TableSectionData headerData = tableData.GetSectionData(SectionType.Header);
            // With the title hidden the header counts are 0, so no header rows are extracted or
            // written.
            int headerRowCount = viewSchedule.Definition.ShowTitle ? headerData.NumberOfRows : 0;
            int headerColumnCount = viewSchedule.Definition.ShowTitle ? headerData.NumberOfColumns : 0;
            TableSectionData bodyData = tableData.GetSectionData(SectionType.Body);
            nRows = bodyData.NumberOfRows;
            int nColumns = bodyData.NumberOfColumns;
            List<List<string>> scheduleData = ExtractScheduleData(viewSchedule, headerRowCount, ref headerColumnCount, nColumns, nRows);
            if (SeparateSheet)
            {
                // The sheet name is the schedule's 1-based export position, a dot and its name,
                // made Excel-safe and cut to 31 characters, Excel's sheet name limit.
                var sheetName = GetSafeSheetName($"{sheetNum}.{scheduleView.Name}", 31);
                AddWorkSheetNewFile(sheetName, headerRowCount, headerColumnCount, scheduleData, nColumns, bodyData, borderStyle, color, viewSchedule, imageTypes);
            }

            if (Summary)
            {
                AddToSummarySheet(viewSchedule, scheduleData, headerRowCount, headerColumnCount, bodyData, color, imageTypes, ref imageOffset);
            }

            // In multi-file mode each schedule's workbook is saved as soon as it is built.
            if (MultiFile)
            {
                ExcelStyle.AddLanvoroInfo(_workbook);
                _workbook.SaveAs(_newFileInfo.FullName);
            }
            return true;
        }
        /// <summary>
        /// Appends one schedule below the content already on the summary sheet, creating the sheet
        /// on first use, then styles the new block, places images and adds the user name row once.
        /// imageOffset grows by the schedule's row count plus 10.
        /// </summary>
        void AddToSummarySheet(ViewSchedule viewSchedule, List<List<string>> scheduleData, int headerRows, int headerCols, TableSectionData sectionBody, Color color, List<ImageType> imageTypes, ref int imageOffset)
        {
            SheetName = GetSafeSheetName(SheetName, 31);
            var ws = _workbook.Worksheets.FirstOrDefault(s => s.Name == SheetName)?? _workbook.Worksheets.Add(SheetName);
            // Row to start after: 0 for an empty sheet; if the previous schedule ended on row 12,
            // this one starts on row 13.
            var summarySheetLastCellUsedRow = ws.LastRowUsed()?.RowNumber() ?? 0;
            AddValueToSummarySheet(ws, viewSchedule, scheduleData, headerRows, headerCols,summarySheetLastCellUsedRow, sectionBody.NumberOfColumns);
            ExcelStyle.SetExcelStyleSummary(ws, color, headerRows, summarySheetLastCellUsedRow, HeaderColorCheck, sectionBody, out var brightness);
            if (viewSchedule.HasImageField())
            {
                _doesSummaryHaveImages = true;
                GetImageExcel(ws, imageTypes, imageOffset);
            }
            AddUserNameOption(ws, color, brightness, summarySheetLastCellUsedRow);
            // E.g. a schedule with 20 extracted rows advances imageOffset by 30.
            imageOffset += scheduleData.Count + 10;
        }
        /// <summary>
        /// Only one-file mode saves here, after the summary layout; multi-file workbooks were
        /// already saved per schedule.
        /// </summary>
        bool FinalizeExport(XLBorderStyleValues borderStyle, Color color)
        {
            if (OneFile)
            {
                SetStyleForSummarySheet(borderStyle, color);
                ExcelStyle.AddLanvoroInfo(_workbook);
                _workbook.SaveAs(_newFileInfo.FullName);
            }
            return true;
        }
        /// <summary>
        /// Forbidden characters become spaces, e.g. "2.Walls [A]" becomes "2.Walls  A " before
        /// being cut to maxLength and trimmed of end apostrophes.
        /// </summary>
        string GetSafeSheetName(string name, int maxLength = 31)
        {
            // Excel forbids : \ / ? * [ ] in sheet names (they become spaces, as in file names) and
            // an apostrophe at either end.
            return FixLongPath.CutStringLength(Regex.Replace(name, @"[:\\/?*\[\]]", " "), maxLength).Trim('\'');
        }
        /// <summary>
        /// Auto-fits the summary sheet, skipping recorded image rows and columns when it holds
        /// images, moves it to the first tab, styles it and sets its tab color. Any exception, such
        /// as when no summary sheet was added, is ignored so the workbook still saves.
        /// </summary>
        void SetStyleForSummarySheet(XLBorderStyleValues borderStyle, Color color)
        {
            try
            {
                IXLWorksheet worksheet = _workbook.Worksheet(SheetName);
                if (_doesSummaryHaveImages)
                {
                    foreach (IXLColumn column in worksheet.Columns())
                    {
                        int iColNumber = column.ColumnNumber();
                        if (_imageCols.Contains(iColNumber))
                            continue; //do not change width of column
                        column.AdjustToContents();
                    }
                    foreach (IXLRow row in worksheet.Rows())
                    {
                        int iRowNumber = row.RowNumber();
                        if (_imageRows.Contains(iRowNumber))
                            continue; //do not change height of row
                        row.AdjustToContents();
                    }
                }
                else
                {
                    worksheet.Columns().AdjustToContents();
                    worksheet.Rows().AdjustToContents();
                }                

                // Positions are 1-based, so 1 makes the summary the first tab.
                worksheet.Position = 1; //position summary sheet at the first position.
                ExcelStyle.SetExcelStyle(worksheet, borderStyle, AlignCenter);
                if (TabColorCheck)
                    worksheet.TabColor = XLColor.FromColor(color);
            }
            catch (Exception)
            {
                //ignored
            }
        }
        #endregion
        #region Support Functions
        /// <summary>
        /// Same layout as AddWorkSheetNewFile, but every row is shifted by startRow: with startRow
        /// 12 and 1 header row, the header goes to row 13 and body rows start at row 14.
        /// </summary>
        void AddValueToSummarySheet(IXLWorksheet ws, ViewSchedule viewSchedule, List<List<string>> scheduleData, int headerRow, int headerColumn, int startRow, int nColumns)
        {
            if (viewSchedule.Definition.ShowTitle)
                for (int row = 1; row <= headerRow; row++)
                    for (int col = 1; col <= headerColumn; col++)
                        ws.Cell(startRow + row, col).Value = scheduleData[row - 1][col - 1];
            // Every cell is offset by startRow, so this schedule lands below the previous
            // ones.
            if (nRows >= 1)
                for (int row = headerRow + 1; row <= nRows + headerRow; row++)
                    for (int col = 1; col <= nColumns; col++)
                    {
                        IXLCell cell = ws.Cell(startRow + row, col);
                        string stringVal = scheduleData[row - 1][col - 1];
                        ExcelStyle.SwitchCellNumberFormat(cell, stringVal, TryNumberFormat, NumberCultures.Cultures[CultureFormatIndex].Culture!);
                    }
        }
        /// <summary>
        /// startRow 0 means this is the first schedule on the summary sheet, which is why the row
        /// is inserted only then.
        /// </summary>
        void AddUserNameOption(IXLWorksheet ws, Color color, double brightness, int startRow)
        {
            // The user name row is added once, above the first schedule of the summary.
            if (AddUserName && startRow == 0)
            {
                ws.Row(1).InsertRowsAbove(1);
                ws.Cell(1, 1).Value = UserNameText;
                // Image rows recorded so far moved down with their cells.
                for (int i = 0; i < _imageRows.Count; i++) _imageRows[i]++;
                if (HeaderColorCheck)
                {
                    // After the insert the first header row sits on row 2; its fill spans every
                    // used column.
                    IXLRange r1 = ws.Range(2, 1, 2, ws.LastColumnUsed().ColumnNumber());
                    r1.Style.Fill.BackgroundColor = XLColor.FromColor(color);
                    // When brightness is at most 186, the header font is set to white.
                    if (brightness <= 186)
                        r1.Style.Font.FontColor = XLColor.White;
                }
            }
        }
        #endregion



    }
}
