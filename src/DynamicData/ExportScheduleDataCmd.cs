/*
 * Exports the active Revit schedule to an Excel workbook whose hidden header rows describe each
 * column's parameter, so each sheet row can be matched back to a model element. The public entry
 * method makes sure a schedule is active and picks or reuses an output path. It then runs the
 * export inside a transaction group that is rolled back, so view changes made to shape the table
 * do not stay in the model. Ordinary schedules are copied cell by cell from the body section,
 * while material takeoffs are filled from element parameter values. Both export methods call
 * CheckField to fill the shared parameter id list, build one parameter entry per visible field,
 * and hand the sheet to SetExcelLanvoroInfo for the metadata rows, the id column and the name
 * column before saving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using LanvoRo.DynamicData.Helpers;
using LanvoRo;
using LanvoRo.Localization;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.Others;
using LanvoRo.ThisApp;
using LanvoRo.WPF;
using Newtonsoft.Json;

namespace LanvoRo.DynamicData
{
	/// <summary>
	/// State is kept in fields between calls on one instance: settings read from JSON, the
	/// parameter ids of visible fields, and one workbook that both export methods add sheets to and
	/// save.
	/// </summary>
	public class ExportScheduleDataCmd
    {
		/// <summary>
		/// Index into NumberCultures.Cultures, read by ReadExcelSettings; it falls back to 0 when
		/// the settings file is missing or unreadable.
		/// </summary>
		private int _cultureFormatIndex ;
		private Document _doc ; 
		private string _fileName ;
		/// <summary>
		/// Static, so the last chosen path outlives the instance; ReadPathJson only overwrites it
		/// when the settings file exists.
		/// </summary>
		public static string OutputPath ;
		/// <summary>
		/// Filled by CheckField in field order, skipping hidden fields. The export methods walk it
		/// to build one parameter entry per visible column, so CheckField must run before those
		/// loops.
		/// </summary>
		private readonly List<ElementId> _parameterIdList = new List<ElementId> ( ) ;
		/// <summary>
		/// Added into the row where element ids start; as a field it begins at 0.
		/// </summary>
		private int _headerRowsCount ;
		private bool _tryNumberFormat;
		private UIApplication _uiApp ;
		/// <summary>
		/// Count of rows reported by GetElementsForExport; it shifts the row where element ids and
		/// names are written.
		/// </summary>
		private int _unDelRows ;
		/// <summary>
		/// Both export methods add their sheet here and save the whole workbook, so every sheet
		/// already added on this instance is written again.
		/// </summary>
		private readonly XLWorkbook _workbook = new XLWorkbook ( ) ;

        /// <summary>
        /// Returns false when the user cancels the schedule dialog or the path picker, when the
        /// view is not a schedule, or when the export fails. Returns true after the file is saved
        /// and Explorer is opened on it.
        /// </summary>
        public bool ExportScheduleData(UIApplication uiapp)
        {
            _uiApp = uiapp ?? throw new ArgumentNullException(nameof (uiapp)) ;
			_doc = _uiApp.ActiveUIDocument.Document;
			View activeView = _doc.ActiveView;
			if (activeView.ViewType != ViewType.Schedule)
			{
				// The active view is read again after this dialog closes, in case it changed. Only
				// an explicit false result cancels; a null result carries on.
				var autoLoad = new AutoLoadSchedules(uiapp);
				var dialogResult = autoLoad.ShowDialog() ;
				if(dialogResult == false) return false;
			}

			activeView = _doc.ActiveView;
			_fileName = activeView.Name;
			LoadSavedPathsAndSettings();
			// A remembered path is reused only when it contains the current view name. For
			// example, a saved path ending in Walls.xlsx is reused for a view named Walls, but a
			// view named Doors asks the user again.
			if ( string.IsNullOrWhiteSpace ( OutputPath ) || !OutputPath.Contains ( _fileName ) )
			{
				if ( !ChooseOutputPath ( _fileName ) )
					return false ;
			}

			// Closed in the finally block on every exit from the try, including returns and
			// exceptions.
			var waitingWindow = new WaitingWindow();
			waitingWindow.Show();

			try
			{
				if ( activeView is not ViewSchedule viewSchedule )
				{
					MyMsgBox.Show ( TranslationManager.Translate("Msg_NotSchedule", "Active view is not a schedule."), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None ) ;
					waitingWindow.Close();
					return false ;
				}

				bool isSuccess ;
				// ShowSortOptions commits a transaction that changes the schedule's headers and
				// grouping. Rolling back the whole group afterwards undoes that change, so the
				// model is left as it was whether the export succeeds or returns false.
				using ( var transGroup = new TransactionGroup ( _doc, "Sync Export Schedule")) {
					transGroup.Start();
					if(viewSchedule.Definition.IsMaterialTakeoff)
						isSuccess = ExportMaterialTakeOffSchedules ( _doc, viewSchedule, OutputPath ) ;
					else
						isSuccess = ExportScheduleData ( _doc, viewSchedule, OutputPath );
					transGroup.RollBack () ;
				}

				if ( isSuccess )
				{
					// The path is remembered only after a successful save.
					SaveLastPath ( OutputPath ) ;
					// The path is wrapped in quotes so Explorer receives it as one argument even
					// when it contains spaces.
					Process.Start ( ProcessStartWindows.GetExplorerExe ( ), "\"" + OutputPath + "\"" ) ;
				}
				else
				{
					return false ;
				}
			}
			finally
			{
				waitingWindow.Close();
			}

			return true ;

        }

		/// <summary>
		/// Picks the element whose parameters act as the column template. With several categories
		/// it takes the largest category group, so 5 walls and 2 doors give the walls, then the
		/// first deletable element in that group; with one category it takes the first deletable
		/// element. Elements without a category group together under -1. If nothing qualifies it
		/// falls back to the first element, and it returns null only for an empty list.
		/// </summary>
		private Element FindTheFirstEle(Document doc, List<Element> elements, bool multiCat )
		{
			Element uniqueEle;
			if ( multiCat )
			{
				uniqueEle =  elements 
				             .GroupBy ( e => e.Category?.Id.Value ?? -1 )
				             .OrderByDescending ( g => g.Count () )
				             .FirstOrDefault ( )?
				             .FirstOrDefault ( ele => DocumentValidation.CanDeleteElement ( doc , ele.Id) );
			}
			else
			{
				uniqueEle  = elements.FirstOrDefault ( ele => DocumentValidation.CanDeleteElement ( doc , ele.Id) );
			}

            if (uniqueEle is null)
            {
				uniqueEle = elements.FirstOrDefault ();
            }

            return uniqueEle;
            
			
		}

        /// <summary>
        /// The first material element is the template for the parameters. Each visible field's
        /// parameter id is matched against that element's own parameters only. Fields the element
        /// lacks are kept as empty columns, so columns follow the schedule's own column order.
        /// </summary>
        public bool ExportMaterialTakeOffSchedules(Document doc, ViewSchedule viewSchedule, string pathX )
        {
	        // An existing file is deleted up front, so a locked file is reported here before any
	        // other work; only IOException is caught.
	        var outputFileInfo = new FileInfo(pathX) ;
	        try
	        {
		        if ( outputFileInfo.Exists ) {
			        outputFileInfo.Delete () ;
		        }
	        }
	        catch ( IOException error )
	        {
	         
		        MyMsgBox.Show ( error.Message , string.Empty , MessageBoxButton.OK , MessageBoxImage.Error ) ;
		        return false ;
	        }
	        
			var tableData = viewSchedule.GetTableData ( ) ;
			var tableSection = tableData.GetSectionData ( SectionType.Body ) ;
			int numberRows = tableSection.NumberOfRows ;
			int numberColumns = tableSection.NumberOfColumns ;
			// Excel sheet names are limited to 31 characters.
			var worksheetName =  FixLongPath.CutStringLength (  viewSchedule.Name  , 31 );
			// Must run before the loop below, which reads the ids this call adds to
			// _parameterIdList.
			var scheduleFields = CheckField ( viewSchedule ) ;
			// Besides ids and names, this returns the material elements used for the data rows and
			// the count of rows that shifts where element ids are written later.
			var (elementIds  , elementNames ) = new GetElementsForExport ( doc , viewSchedule ).GetElementIdMaterialTakeOff ( out var materialElements ,out int undeletedRows  );
			if ( elementIds == null || elementIds.Count == 0 )
			{
				MyMsgBox.Show ( "Oops...! Something went wrong!" , string.Empty , MessageBoxButton.OK, MessageBoxImage.Warning);
				return false ;
			}
			
			_unDelRows = undeletedRows ;
			var prList = new List<Parameter> ( ) ;
			var definitions = new List<Definition> ( ) ;
			// Only this first element's parameters are searched, so a field that element lacks
			// stays empty in every row.
			Element firstEle = materialElements.FirstOrDefault ( ) ;
			var paraSet = firstEle.Parameters ;
			// Each field adds exactly one entry to prList and to definitions. For example, fields
			// A, B and C where the element lacks B give [A, null, C], so index j-1 lines up with
			// column j.
			foreach ( var paraId in _parameterIdList )
			{
				int prCount = prList.Count ;
				foreach ( Parameter parameter in paraSet )
				{
					if(parameter.Id != paraId) continue ;
					prList.Add ( parameter );
					definitions.Add ( parameter.Definition ) ;
					break ;
				}

				// Null keeps the column slot of a field the first element lacks.
				if ( prCount == prList.Count ) {
					prList.Add ( null ) ;
					definitions.Add ( null ) ;
				}
			}

			var ws = _workbook.Worksheets.Add ( worksheetName );
			if ( viewSchedule.Definition.ShowHeaders )
			{
				// Header texts come from body row 0 of the schedule, one per field entry; they go
				// in row 1 and data starts in row 2.
				for ( int j = 1 ; j <= prList.Count ; j++ ) {
					var cell = ws.Cell ( 1 , j ) ;
					string value = viewSchedule.GetCellText ( SectionType.Body , 0 , j - 1 ) ;
					cell.Value = value ;
				}
			}

			if ( numberRows >= 1 ) 
			{
				// One sheet row per material element in the order returned, starting at row 2
				// whether or not a header was written.
				for ( int i = 1 ; i <= materialElements.Count ; i ++ )
				{
					for ( int j = 1 ; j <= definitions.Count ; j ++ ) {
						var cell = ws.Cell ( i + 1 , j ) ;
						// An element that lacks the parameter gets an empty cell.
						string cellText = definitions[ j - 1 ] == null ? null : materialElements[ i - 1 ].get_Parameter ( definitions[ j - 1 ] )?.AsValueString () ;
						// The TryNumberFormat setting and the culture picked by index, both from
						// ReadExcelSettings, decide how the text is written into the cell.
						ExcelStyle.SwitchCellNumberFormat ( cell  , cellText , _tryNumberFormat , NumberCultures.Cultures[ _cultureFormatIndex ].Culture )  ;
					}
				}
			}

			//Lanvoro-Info
			SetExcelLanvoroInfo ( ws , prList , new List<int> ( ) , numberColumns , viewSchedule , elementIds , elementNames , scheduleFields , true );
			// SetExcelLanvoroInfo has already inserted a column, so numberColumns+2 is the Comment
			// column it labels; this call hides that column.
			AddComment ( ws , numberRows ,numberColumns+2) ;
			// Column 2 is the first schedule column after the inserted id column.
			AddNote ( ws , numberRows , 2 ) ;
			ExcelStyle.AddLanvoroInfo ( _workbook ) ;
			_workbook.SaveAs ( outputFileInfo.FullName ) ;

			return true ;
		}

		/// <summary>
		/// Turns on headers, turns off the grand total, and strips each sort/group field of blank
		/// lines, headers and footers, which removes summary and spacer rows from the body. Runs in
		/// its own committed transaction, which the caller's transaction group rolls back
		/// afterwards.
		/// </summary>
		private void ShowSortOptions(Document doc , ViewSchedule viewSchedule )
		{
			var def = viewSchedule.Definition ;
			using var transaction = new Transaction ( doc , "ShowHeaders" ) ;
			transaction.Start() ;
			if ( !def.ShowHeaders )
				def.ShowHeaders = true ;
			if ( def.ShowGrandTotal )
				def.ShowGrandTotal = false ;

			int numSortFields = def.GetSortGroupFieldCount () ;

			if ( numSortFields != 0 )
			{
				var sortGroupFields = def.GetSortGroupFields ( ) ;
				// A key schedule keeps its sorting only when it sorts by the single field named
				// Key Name; any other sorting is cleared.
				if ( def.IsKeySchedule )
				{
					if ( numSortFields == 1 )
					{
						ScheduleSortGroupField ssgf = sortGroupFields.First () ;
						ScheduleFieldId sfid = ssgf.FieldId ;
						ScheduleField sf = def.GetField ( sfid ) ;
						if ( sf.GetName () != "Key Name" ) {
							def.ClearSortGroupFields () ;
							// Read again so the loop below and the write-back see the cleared
							// list.
							sortGroupFields = def.GetSortGroupFields ( ) ;
						}
					}
					else
					{
						def.ClearSortGroupFields ( ) ;
						sortGroupFields = def.GetSortGroupFields ( ) ;
					}
				}

				foreach ( var sortGroupField in sortGroupFields ) {
					if ( sortGroupField.ShowBlankLine )
						sortGroupField.ShowBlankLine = false ;
					if ( sortGroupField.ShowFooter )
						sortGroupField.ShowFooter = false ;
					if ( sortGroupField.ShowFooterCount )
						sortGroupField.ShowFooterCount = false ;
					if ( sortGroupField.ShowFooterTitle )
						sortGroupField.ShowFooterTitle = false ;
					if ( sortGroupField.ShowHeader )
						sortGroupField.ShowHeader = false ;
				}

				// A key schedule that was just cleared writes back its empty list.
				def.SetSortGroupFields ( sortGroupFields ) ;
			}

			transaction.Commit () ;

		}
		/// <summary>
		/// Reads the schedule body into a text matrix, writes it to a new sheet, then adds the
		/// metadata. When a sheet with this schedule's name already exists, only the save runs.
		/// Returns false when the old file cannot be deleted or no element ids are found.
		/// </summary>
		public bool ExportScheduleData(Document doc, ViewSchedule viewSchedule , string pathX )
		{

			// Runs before the table is read, so the row and column counts below reflect the
			// adjusted layout.
			ShowSortOptions( doc, viewSchedule ) ;
			var outputFileInfo = new FileInfo(pathX) ;
			try
			{
				if ( outputFileInfo.Exists ) {
					outputFileInfo.Delete () ;
				}
			}
			catch ( IOException error )
			{
				MyMsgBox.Show ( error.Message , string.Empty , MessageBoxButton.OK , MessageBoxImage.Error ) ;
				return false ;
			}
			var tableData = viewSchedule.GetTableData ( ) ;
			var tableSection = tableData.GetSectionData ( SectionType.Body );
			int numberRows = tableSection.NumberOfRows ;
			int numberColumns = tableSection.NumberOfColumns ;


			var matrix = new List<List<string>> ( ) ;
			int i = 0 ;
			// Only body row 1 is dropped, and only when it cannot be removed; all other rows are
			// copied as they are. For example, 12 body rows with row 1 fixed give an 11-row matrix
			// and numberRows of 11, so the write loop stays within the matrix.
			while ( i < tableSection.NumberOfRows ) {
				var canRemove = tableSection.CanRemoveRow ( i ) ;
				if ( !canRemove )
				{
					if ( i == 1 ) {
						numberRows-- ;
						i++ ;
						continue ;
					}
				}

				var row = new List<string> ( ) ;
				for ( int j = 0 ; j < numberColumns ; j++) {
					var cellText = viewSchedule.GetCellText ( SectionType.Body , i , j ) ;
					row.Add ( cellText );
				}

				matrix.Add ( row ) ;

				i++ ;
			}

			var sheets = _workbook.Worksheets.ToList ( ) ;
			var worksheetName =  FixLongPath.CutStringLength (  viewSchedule.Name  , 31 );
			// Writing is skipped when a sheet with this schedule's name is already in the
			// workbook.
			if ( sheets.All ( sheet => sheet.Name != viewSchedule.Name ) ) {
				var ws = _workbook.Worksheets.Add ( worksheetName ) ;
				
				if ( numberRows >= 1 ) {
					for ( int rowIndex = 1 ; rowIndex <= numberRows ; ++rowIndex ) {
						for ( int columnIndex = 1 ; columnIndex <= numberColumns ; ++columnIndex ) {
							var cell = ws.Cell ( rowIndex , columnIndex ) ;
							string cellText = matrix [ rowIndex - 1 ] [ columnIndex - 1 ] ;
							ExcelStyle.SwitchCellNumberFormat ( cell  , cellText , _tryNumberFormat , NumberCultures.Cultures[ _cultureFormatIndex ].Culture ) ;
						}
					}
				}
				
				// Column widths are fitted from at most the first 200 rows; with 1,000 rows only
				// rows 1 to 200 are measured.
				var fitRows = Math.Min ( numberRows ,  200 ) ;
				if ( (fitRows > 0)  && ( numberColumns > 0 ) )
				{
					for ( int index = 1 ; index <= numberColumns ; index++ )
					{
						ws.Column ( index ).AdjustToContents ( 1 , fitRows ) ;
					}
				}
				
				// multiCat tells FindTheFirstEle whether to pick from the largest category.
				var (elementIds  , elementNames ) = new GetElementsForExport ( doc , viewSchedule ).GetScheduleElementsInfo ( out var elements , out bool multiCat , out int undRows);
				if ( elementIds == null || elementIds.Count == 0 )
				{
					MyMsgBox.Show ( TranslationManager.Translate("Msg_SomethingWentWrong", "Oops...! Something went wrong!") , "LanvoRo Notification!" , MessageBoxButton.OK, MessageBoxImage.None);
					return false ;
				}
			
				_unDelRows = undRows ;


				var prList = new List<Parameter>();
				ElementType elementType = null ;
				var element = FindTheFirstEle ( doc , elements , multiCat );
				var paraSet = element.Parameters;
				// prCount holds the list size before each field, so the checks below can tell
				// whether that field has added an entry yet.
				int prCount = prList.Count;
				elementType = doc.GetElement ( element.GetTypeId  () ) as ElementType ;
				var scheduleFields = CheckField ( viewSchedule ) ;
				ParameterSet paraSetType = null;
				if ( elementType != null ) {
					paraSetType = elementType.Parameters ;
				}

				var indexOfTypePara = new List<int> ( ) ;
				// Each field adds one entry: the template's instance parameter, else its type
				// parameter (with its index saved in indexOfTypePara), else null. For example,
				// fields A (instance), B (type) and C (absent) give [A, B, null] and
				// indexOfTypePara [1].
				foreach ( var paraId in _parameterIdList ) {
					foreach ( Parameter instanceParam in paraSet ) {
						if ( instanceParam.Id != paraId )
							continue ;
						prList.Add ( instanceParam );
						break ;
					}

					if ( prCount == prList.Count ) {
						if ( paraSetType != null ) {
							foreach ( Parameter typeParam in paraSetType ) {
								if ( typeParam.Id != paraId )
									continue;
								prList.Add ( typeParam );
								indexOfTypePara.Add ( prList.Count - 1 );
								break;
							}
						}
					}

					if ( prCount == prList.Count ) {
						prList.Add ( null );
					}

					prCount = prList.Count;
				}

				SetExcelLanvoroInfo ( ws , prList , indexOfTypePara , numberColumns , viewSchedule , elementIds , elementNames , scheduleFields , multiCat: multiCat );
				AddComment ( ws , numberRows ,numberColumns+2) ;
				AddNote ( ws , numberRows , 2 ) ;
			}

			// Runs even when the sheet was skipped, so the workbook as it stands is saved again.
			ExcelStyle.AddLanvoroInfo ( _workbook ) ;
			_workbook.SaveAs ( outputFileInfo.FullName ) ;
			return true ;
		}

        /// <summary>
        /// Returns the visible fields in schedule order and appends their parameter ids to
        /// _parameterIdList in the same order.
        /// </summary>
        private List<ScheduleField> CheckField ( ViewSchedule viewSchedule )
        {
			
			var visibleFields = new List<ScheduleField> ( ) ; 
			var fieldCount = viewSchedule.Definition.GetFieldCount () ;
			for ( int index = 0 ; index < fieldCount ; ++index )
			{
				var field = viewSchedule.Definition.GetField ( index ) ;
				// Exclude hidden fields
				if ( field.IsHidden ) continue ;

				_parameterIdList.Add ( field.ParameterId ) ;
				visibleFields.Add ( field ) ;
			}

			return visibleFields ;
        }

		/// <summary>
		/// The legend starts two rows below the data. META_ROWS accounts for the header rows inserted
		/// above the data, for example 10 data rows put the legend at row 19.
		/// </summary>
		private void AddNote ( IXLWorksheet ws , int row , int col )
        {
            row = row + MetaNames.META_ROWS + 2 ;
            ws.Cell ( row , col ).Value = string.Format(TranslationManager.Translate("Excel_LegendModifiable", "({0}) = Modifiable"), "Default");
            ws.Cell ( row + 1 , col ).Value = TranslationManager.Translate("Excel_LegendReadOnly", "{Red} = Read Only");
            ws.Cell ( row + 2 , col ).Value = TranslationManager.Translate("Excel_LegendTypeParam", "{Blue} = Type Parameters + Modifiable");
            ws.Cell ( row + 3 , col ).Value = TranslationManager.Translate("Excel_LegendNote", "{Gray} = Note");
            ws.Cell ( row + 4 , col ).Value = TranslationManager.Translate("Excel_LegendUnmodifiableRow", "{Gray Row} = Unmodifiable");
            ws.Cell ( row + 5 , col ).Value = TranslationManager.Translate("Excel_LegendChangeType", "{Purple} = Allows changing the element type");
            var color = System.Drawing.Color.Gray;
            // All six legend lines are set in gray.
            var range = ws.Range ( ws.Cell ( row , col ) , ws.Cell ( row + 5 , col ) ) ;
            range.Style.Font.FontColor = XLColor.FromColor ( color ) ;
		}

		/// <summary>
		/// Hides column col and attaches a hidden comment with a fixed author and text to the given
		/// row of that column.
		/// </summary>
		private void AddComment(IXLWorksheet ws , int row , int col )
        {
            string commentText = "Wish you and the world peace" ;
            ws.Column ( col ).Hide () ;
            var comment = ws.Cell ( row , col ).CreateComment () ;
            comment.SetAuthor ( "LanvoRo" ) ;
            comment.AddSignature () ;
            comment.AddText ( commentText ) ;
            comment.Visible = false ;
        }
        /// <summary>
        /// Builds the metadata block and the element columns around data already on the sheet. It
        /// inserts META_ROWS rows above row 1 and one column before column 1, so data written at
        /// (r, c) ends up at (r + META_ROWS, c + 1). For each column, rows 1 to 7 hold the title,
        /// parameter id, data type label, spec id, storage type, modifiability and unit id. Element
        /// ids go in the hidden column 1 and element names in column nColumns + 3.
        /// </summary>
        private void SetExcelLanvoroInfo(IXLWorksheet ws, List<Parameter> prList , List<int> indexOfTypePr , int nColumns, ViewSchedule viewSchedule , List<string> elementIdString , List<string> elementNameString ,List<ScheduleField> scheduleFields ,  bool isMaterialTakeoff = false , bool multiCat = false  )
		{

			var title = new List<string> ( ) ;
			var ids = new List<string> ( ) ;
			// Material takeoff titles and ids come from the matched parameters, with empty text
			// for null entries; other schedules use the fields' own names and ids.
			if ( isMaterialTakeoff )
			{
				title = prList.Select ( p => p?.Definition?.Name ?? String.Empty ).ToList ( ) ;
				ids = prList.Select ( p => p?.Id?.Value.ToString () ?? String.Empty ).ToList ( ) ;
			}
			else
			{
				title = scheduleFields.Select ( sf => sf.GetName () ).ToList () ;
				ids = scheduleFields.Select ( sf => sf.ParameterId.Value.ToString () ).ToList ( ) ;
			}
			
            var labelName= new List<string>();
            var dataType = new List<string>();
            var modifiable = new List<string>();
            var spId = new List<string>();
				// The continue statements below still run the finally block, so every prList entry
				// adds exactly one value to each of the four lists and they stay aligned with the
				// columns. A null entry keeps the defaults: read-only label, None storage and
				// Unmodifiable.
				foreach (var pr in prList)
                {
					string labelForSpec = "<Read Only>";
                    string storageType = "None";
					string isModifiable = "Unmodifiable";
					string specTypeId = string.Empty;
                    try
					{
	                    // ReSharper disable once MergeSequentialPatterns
	                    // ReSharper disable once MergeSequentialChecks
                        if (pr != null)
                        {
                            var spec = pr.Definition.GetDataType();
                            storageType = pr.StorageType.ToString();
                            specTypeId = spec.TypeId ;
                            if (pr.IsReadOnly)
                            {
                                labelForSpec = "<Read Only>";
                                isModifiable = "Unmodifiable";
                                continue;
                            }
                            // ElementId values are unmodifiable, except the element type
                            // parameter. That one is marked ElementId with a text label, so the
                            // column can carry a type name.
                            if(storageType == StorageType.ElementId.ToString())
                            {
                                isModifiable = "ElementId";
                                labelForSpec = "ElementId";
                                isModifiable = "Unmodifiable" ;
                                if ( pr.Definition is InternalDefinition id && id.BuiltInParameter == BuiltInParameter.ELEM_TYPE_PARAM )
                                {
	                                labelForSpec  = "Type Name (Text)" ;
	                                isModifiable = "ElementId" ;
                                } 
                                continue;
                            }

                            if(storageType != StorageType.None.ToString())
                            {
                                isModifiable = "Modifiable";
                            }
                            // A type parameter listed in indexOfTypePr gets its own marker, which
                            // later colours the column blue.
                            if(indexOfTypePr.Contains(prList.IndexOf(pr)))
                            {

                                isModifiable = "Modifiable (Type)";
                            }

	                        labelForSpec = LabelUtils.GetLabelForSpec ( spec ) ;
                        }
                    }
                    catch
                    {
                        // On any exception, the label and storage type keep whatever was set
                        // before it was thrown.
                        isModifiable = "Unmodifiable";
                        specTypeId = string.Empty;
                    }
	                finally
	                {
		                labelName.Add( labelForSpec );
		                dataType.Add( storageType );
		                modifiable.Add(isModifiable);
		                spId.Add(specTypeId);
	                }
                }

                // Pushes the data down to leave META_ROWS rows for the metadata written below.
                ws.Row(1).InsertRowsAbove(MetaNames.META_ROWS);

                // Missing list entries fall back to empty text, or to Unmodifiable in row 6.
                // scheduleFields is indexed directly, so it needs at least nColumns entries.
                for (var j = 1; j <= nColumns; j++)
                {
                    ws.Cell(1, j).Value = title.ElementAtOrDefault(j - 1) ?? string.Empty ;
                    ws.Cell(2, j).Value = ids.ElementAtOrDefault(j - 1) ?? string.Empty;
                    ws.Cell(3, j).Value = labelName.ElementAtOrDefault(j - 1) ?? string.Empty;
                    ws.Cell(4, j).Value = spId.ElementAtOrDefault(j-1) ?? string.Empty;
                    ws.Cell(5, j).Value = dataType.ElementAtOrDefault(j-1) ?? string.Empty;
                    ws.Cell(6, j).Value = modifiable.ElementAtOrDefault(j - 1) ?? "Unmodifiable";
                    var field = scheduleFields [ j - 1 ] ;
                    var fm = field.GetFormatOptions () ;
                    if ( fm.UseDefault ) {
	                    ws.Cell ( 7 , j ).Value = "Default" ;
                    }
                    else {
	                    ws.Cell ( 7 , j ).Value = fm.GetUnitTypeId ().TypeId ;
                    }

                    // Fields shown as totals, minimums or maximums instead of standard values are
                    // forced to Unmodifiable.
                    if ( field.DisplayType != ScheduleFieldDisplayType.Standard )
                    {
	                    ws.Cell ( 6 , j ).Value = "Unmodifiable" ;
                    }
                }

                // Shifts every column right by one; column 1 then holds the row labels and element
                // ids.
                ws.Column(1).InsertColumnsBefore(1);
                // Element i is written at row rankRow + i. For example, with _headerRowsCount 0
                // and _unDelRows 1, rankRow is META_ROWS + 1, so the first id lands at row
                // META_ROWS + 2.
                int rankRow = _headerRowsCount + MetaNames.META_ROWS + _unDelRows ;
                int lastRow = rankRow + elementIdString.Count;
                int lastColumn = nColumns + 1;
                for (var index = 1; index <= elementIdString.Count; index++)
                {
                    var elementId = elementIdString[index - 1] ;
                    var row = index + rankRow ;
                    ws.Cell ( row , 1 ).Value = elementId ;
                    // An empty id marks a row without an element; that row is filled gray with red
                    // text across all data columns.
                    if ( !string.IsNullOrEmpty ( elementId ) ) continue ;
                    var fill = System.Drawing.Color.Gray ;
                    var font = System.Drawing.Color.Red ;
                    var rowRange = ws.Range ( ws.Cell ( row , 1 ) , ws.Cell ( row , nColumns + 1 ) ) ;
                    rowRange.Style.Fill.BackgroundColor = XLColor.FromColor ( fill ) ;
                    rowRange.Style.Font.FontColor = XLColor.FromColor ( font ) ;
                }
                

                // Row 3, the data type label, stays visible; every other metadata row is hidden.
                var dataTypeRow = 3 ; 
                for(var index = 1; index <= MetaNames.META_ROWS ; index++)
                {
	                if ( index == dataTypeRow ) continue ;
                    ws.Row(index).Hide();
                }

                ws.Column(1).Hide();
                ws.Cell(1, 1).Value = "LanvoRo" ;
                ws.Cell(2, 1).Value = "ParameterId" ;
                ws.Cell(3, 1).Value = "DataType";
                ws.Cell(4, 1).Value = "Unit";
                ws.Cell(5, 1).Value = "StorageType";
                ws.Cell(6, 1).Value = "Modifiable?";
                ws.Cell(7, 1).Value = "UnitId";
                ApplyColorCoding(ws, MetaNames.META_ROWS , lastRow , lastColumn);

                // The font colour of the whole column, rows 1 to lastRow, follows the marker in
                // row 6: red for Unmodifiable, blue for type parameters and purple for ElementId.
                // Modifiable columns keep the default colour.
                for (int index = 2; index <= nColumns + 1; index++)
                {
                    var excelCells = ws.Range(1, index, lastRow, index);
                    var excelCell = ws.Cell(6, index);
                    var excelValue = excelCell.GetValue<string>();
                    if (excelValue == "Unmodifiable" )
                    {
                        excelCells.Style.Font.FontColor = XLColor.Red;
                    }
                    else if (excelValue == "Modifiable (Type)")
                    {
                        excelCells.Style.Font.FontColor = XLColor.Blue;
                    }
                    else if (excelValue == "ElementId")
                    {
                        excelCells.Style.Font.FontColor = XLColor.Purple;
                    }
                }

                ExcelStyle.SetExcelStyle ( ws ) ;
                int nameColumn = nColumns + 3;
                // Row rankRow, just above the first element, holds the headers of the Comment
                // column and the name column.
                ws.Cell(rankRow, nColumns + 2).Value = "Comment";
                ws.Cell(rankRow, nameColumn).Value = "{ID} - {Element name}";
                for (var index = 1; index <= elementNameString.Count; index++)
                {
                    var elementName = elementNameString[index - 1] ;
                    int row = index + rankRow ;
                    // An Excel cell holds at most 32,767 characters.
                    ws.Cell(row, nameColumn).Value = LimitString ( elementName , 32767 ) ;
                }

                if ( lastRow >= rankRow )
                {
					var nameRange = ws.Range ( ws.Cell ( rankRow , nameColumn ) , ws.Cell ( lastRow , nameColumn ) ) ;
					nameRange.Style.Font.FontColor = XLColor.Gray ;
				}
            }

		/// <summary>
		/// Null and empty text are returned unchanged.
		/// </summary>
		private static string LimitString ( string text , int maxLength = 32767 )
		{
			if ( string.IsNullOrEmpty ( text ) ) return text ;
			return text.Length > maxLength ? text.Substring ( 0 , maxLength ) : text ;
		}

        /// <summary>
        /// Fills background colours: row 1 and column 1 in light coral, then one colour each for
        /// metadata rows 2 to 6 and for row metaRows, starting at column 2. Bounds are clamped so
        /// the ranges stay valid when there are no elements; for example, lastRow 0 becomes
        /// metaRows + 1 and lastColumn 1 becomes 2.
        /// </summary>
        private void ApplyColorCoding(IXLWorksheet ws, int metaRows, int lastRow , int lastColumn)
        {
            lastRow = Math.Max ( lastRow , metaRows + 1 ) ;
            lastColumn = Math.Max ( lastColumn , 2 ) ;
            var color = System.Drawing.Color.LightCoral;
            var rangeA = ws.Range ( ws.Cell ( 1 , 1 ) , ws.Cell ( 1 , lastColumn ) ) ;
            rangeA.Style.Fill.BackgroundColor = XLColor.FromColor ( color ) ;
            var rangeB = ws.Range ( ws.Cell ( 1 , 1 ) , ws.Cell ( lastRow , 1 ) ) ;
            rangeB.Style.Fill.BackgroundColor = XLColor.FromColor ( color ) ;

            color = System.Drawing.Color.LightCoral;
            var rangeC = ws.Range ( ws.Cell ( 2 , 2 ) , ws.Cell ( 2 , lastColumn ) ) ;
            rangeC.Style.Fill.BackgroundColor = XLColor.FromColor ( color ) ;

            color = System.Drawing.Color.SteelBlue;
            var rangeD = ws.Range ( ws.Cell ( 3 , 2 ) , ws.Cell ( 3 , lastColumn ) ) ;
            rangeD.Style.Fill.BackgroundColor = XLColor.FromColor ( color ) ;

            color = System.Drawing.Color.LightGoldenrodYellow;
            var rangeI = ws.Range ( ws.Cell ( 4 , 2 ) , ws.Cell ( 4 , lastColumn ) ) ;
            rangeI.Style.Fill.BackgroundColor = XLColor.FromColor ( color ) ;

            color = System.Drawing.Color.LightGreen;
            var rangeK = ws.Range ( ws.Cell ( 5 , 2 ) , ws.Cell ( 5 , lastColumn ) ) ;
            rangeK.Style.Fill.BackgroundColor = XLColor.FromColor ( color ) ;

            color = System.Drawing.Color.LightPink;
            var rangeE = ws.Range ( ws.Cell ( 6 , 2 ) , ws.Cell ( 6 , lastColumn ) ) ;
            rangeE.Style.Fill.BackgroundColor = XLColor.FromColor ( color ) ;

            color = System.Drawing.Color.LightSeaGreen;
            var rangeF = ws.Range ( ws.Cell ( metaRows , 2 ) , ws.Cell ( metaRows, lastColumn ) ) ;
            rangeF.Style.Fill.BackgroundColor = XLColor.FromColor ( color ) ;
			// Row metaRows + 1 gets the ElementId label in column 1 and a light salmon band. White
			// is used only when the sheet has no name.
			if ( ws.Name != null ) {
                color = System.Drawing.Color.LightSalmon;
				ws.Cell ( metaRows + 1 , 1 ).Value = "ElementId" ;
			}
			else {
				color = System.Drawing.Color.White ;
			}
			var rangeG = ws.Range(ws.Cell(metaRows + 1, 2), ws.Cell(metaRows + 1, lastColumn));
            rangeG.Style.Fill.BackgroundColor = XLColor.FromColor(color);

        }
        

        /// <summary>
        /// Write errors are ignored, so a failed save only loses the remembered path. The other
        /// settings (the Box window's tab) are kept.
        /// </summary>
        private void SaveLastPath( string path )
        {
            // A missing file, or one that parses to null, starts from a new settings object before
            // PathX is set.
            try
            {
	            var settingsPath = AppConfig.Instance.Paths.DynamicDataSettingsPath ;
	            var rememberPath = ( File.Exists ( settingsPath ) ? JsonConvert.DeserializeObject<DynamicDataSettings> ( File.ReadAllText ( settingsPath ) ) : null ) ?? new DynamicDataSettings ( ) ;
	            rememberPath.PathX = path ;
                string settingJson = JsonConvert.SerializeObject ( rememberPath , Formatting.Indented ) ;
                File.WriteAllText ( AppConfig.Instance.Paths.DynamicDataSettingsPath , settingJson ) ;

			}
            catch { /*ignore*/ }


        }

        /// <summary>
        /// Must run before the path check in the entry method, which reads OutputPath and the
        /// number settings.
        /// </summary>
        private void LoadSavedPathsAndSettings()
		{
			ReadPathJson();
			ReadExcelSettings();
		}

		private void ReadPathJson()
		{
			try
			{
				// Without the file, OutputPath keeps its current static value, which may come from
				// an earlier call in the same process.
				if ( !File.Exists ( AppConfig.Instance.Paths.DynamicDataSettingsPath ) )
					return ;
				var settingJson = File.ReadAllText ( AppConfig.Instance.Paths.DynamicDataSettingsPath ) ;
				var rememberPath = JsonConvert.DeserializeObject<DynamicDataSettings> ( settingJson );
                // A read or parse error before this assignment leaves OutputPath unchanged,
                // because the exception is swallowed.
                OutputPath = rememberPath != null ? rememberPath.PathX : null;
			}
			catch ( Exception ) {}
			
		}

		private void ReadExcelSettings()
		{
			
				try
				{
					// A missing file throws here and lands in the catch, so the defaults are
					// culture index 0 and no number conversion.
					var settingJson = File.ReadAllText ( AppConfig.Instance.Paths.ExportExcelPath ) ;
					var settings = JsonConvert.DeserializeObject<ExcelSettings> ( settingJson );
					_cultureFormatIndex = settings != null ? settings.CultureFormatIndex : 0;
					_tryNumberFormat = settings != null && settings.TryNumberFormat;
				}
				catch ( Exception )
				{
					_cultureFormatIndex = 0 ;
					_tryNumberFormat = false;
				}
			
		}

        /// <summary>
        /// Returns false when the user cancels; otherwise copies the static BrowseSavePath.SavePath
        /// into OutputPath.
        /// </summary>
        private bool ChooseOutputPath( string fileName )
        {
			var pathChosen = new BrowseSavePath ( ) ;
			var pick = pathChosen.BrowseSaveFile ( false , fileName ) ;
			if ( !pick )
				return false ;
			OutputPath = BrowseSavePath.SavePath ;
			return true ;
		}
    }
}
