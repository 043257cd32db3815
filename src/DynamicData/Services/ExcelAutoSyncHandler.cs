using System;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanvoRo.DynamicData.Dialogs;
using LanvoRo.DynamicData.Services;
using LanvoRo.Localization;
using LanvoRo.Others;
using LanvoRo.LanvoRoMessageBox;

namespace LanvoRo.DynamicData.Services;
/// <summary>
/// One handler is bound to one document and one spreadsheet path; Execute runs on Revit's API
/// thread when the external event is raised.
/// </summary>
public class ExcelAutoSyncHandler : IExternalEventHandler
{
    /// <summary>
    /// Thread-safe flag: true khi đang chạy Auto Sync ngầm.
    /// </summary>
    private volatile bool _isProcessing;

    /// <summary>Expose trạng thái đang xử lý ra ngoài.</summary>
    public bool IsProcessing => _isProcessing;

    // Document đã được liên kết để đảm bảo an toàn khi đa cửa sổ
    private readonly Document _targetDoc;
    /// <summary>
    /// The title is kept so later calls can compare the active document to the target by name,
    /// ignoring case.
    /// </summary>
    private readonly string _targetDocTitle;
    private readonly string _pathX;

    // Tham chiếu đến UI controller để đồng bộ trạng thái
    private readonly NoteBox _noteBox;

    // Timestamp tránh vòng lặp vô hạn
    private DateTime _lastSyncWriteTime;

    /// <summary>
    /// Thời điểm ghi file Excel đã được đồng bộ lần cuối.
    /// Execute() bỏ qua file nếu thời điểm ghi hiện tại trùng với giá trị này.
    /// </summary>
    public DateTime LastSyncWriteTime
    {
        get => _lastSyncWriteTime;
        set => _lastSyncWriteTime = value;
    }

    /// <summary>
    /// Constructor — gán _lastSyncWriteTime ngay từ file tồn tại hiện tại.
    /// </summary>
    public ExcelAutoSyncHandler(Document doc, string pathX, NoteBox noteBox)
    {
        // Note box may be null; only doc and pathX are required.
        _targetDoc = doc ?? throw new ArgumentNullException(nameof(doc));
        _targetDocTitle = doc.Title;
        _pathX = pathX ?? throw new ArgumentNullException(nameof(pathX));
        _noteBox = noteBox;

        // Khởi tạo an toàn: nếu file đã tồn tại, ghi nhớ timestamp ngay từ đầu
        // để file chưa thay đổi không bị import lại.
        if (System.IO.File.Exists(_pathX))
            _lastSyncWriteTime = System.IO.File.GetLastWriteTime(_pathX);
    }

    public void Execute(UIApplication app)
    {
        // Re-entry check: raises during a run return at once. The flag is not set atomically, so
        // it relies on Execute being called on one thread.
        if (_isProcessing) return;
        _isProcessing = true;

        try
        {
            // [1] Context filtering: đảm bảo thao tác diễn ra đúng Document
            var activeDoc = app.ActiveUIDocument?.Document;
            if (activeDoc == null || !activeDoc.IsValidObject)
                return;

            // Leaves without work when another document is active, so edits never land in the
            // wrong model.
            if (_targetDoc == null || !_targetDoc.IsValidObject || !string.Equals(activeDoc.Title, _targetDocTitle, StringComparison.OrdinalIgnoreCase)
                || !activeDoc.Equals(_targetDoc))
                return;

            // [2] File tồn tại?
            if (!System.IO.File.Exists(_pathX))
                return;

            // [3] Loop guard: bỏ qua file chưa thay đổi kể từ lần đồng bộ trước.
            DateTime currentModified = System.IO.File.GetLastWriteTime(_pathX);
            
            // Chặn vòng lặp vô hạn nhờ so sánh chính xác thời điểm ghi của file.
            if (currentModified == _lastSyncWriteTime)
                return;

            // [4] Copy-then-parse pattern
            ExcelImportData data = null;
            string tempPath = null;
            // Up to 5 attempts 200 ms apart, about 0.8 s of waiting in total, while the
            // spreadsheet program holds the file; the final IOException reaches the outer catch.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // Parse sets tempPath to a copy it made; that copy is deleted in the inner
                    // finally.
                    data = ExcelDataParser.Parse(_pathX, out tempPath);
                    if (data != null) break; // Thoát vòng lặp nếu thành công
                }
                catch (System.IO.IOException)
                {
                    // File đang bị Excel khóa
                    if (i == 4) throw; // Đủ 5 lần thì ném lại lỗi
                    System.Threading.Thread.Sleep(200); // Đợi 200ms rồi thử lại
                }
            }

            if (data == null) return;

            using (data)
            {
                try
                {
                    if (!data.IsValid)
                    {
                        MyMsgBox.Show(
                            TranslationManager.Translate("Msg_ImportError", "Unable to import data! The Excel file may be malformed!"),
                            "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        // Bad files are marked as seen so the same malformed write does not raise
                        // the error again on every event.
                        _lastSyncWriteTime = currentModified;
                        return;
                    }

                    System.Collections.Generic.HashSet<ElementId> skipElementIds = null;

                    // Kiểm tra trạng thái Checkout trước khi import
                    if (data.AllElementIds.Count > 0)
                    {
                        // Owner is set to Revit's main window so the checkout dialog stays in
                        // front of it and is modal to it.
                        IntPtr mainHandle = app.MainWindowHandle;
                        var checkoutWindow = new CheckoutStatusWindow(activeDoc, data.AllElementIds, data.ParameterDescriptors);
                        new System.Windows.Interop.WindowInteropHelper(checkoutWindow).Owner = mainHandle;
                        if (checkoutWindow.ShowDialog() != true)
                        {
                            // Cancelling also records the write time, so this version is not
                            // offered again until the file changes.
                            _lastSyncWriteTime = currentModified;
                            return;
                        }
                        skipElementIds = checkoutWindow.GetSkipElementIds();
                    }

                    // The group wraps the transaction so Assimilate leaves a single undo step
                    // named "Import Data".
                    using var transGroup = new TransactionGroup(activeDoc, "Import Data");
                    transGroup.Start();
                    
                    using (var trans = new Transaction(activeDoc, "Import"))
                    {
                        var failOpts = trans.GetFailureHandlingOptions();
                        // Warnings raised during the import are handled by the preprocessor
                        // instead of interrupting the user.
                        failOpts.SetFailuresPreprocessor(new DeleteWarningSuper());
                        trans.SetFailureHandlingOptions(failOpts);

                        trans.Start();
                        
                        var importExport = new ImportScheduleData();
                        bool success = importExport.ImportFromData(activeDoc, data, skipElementIds);

                        if (!success)
                        {
                            MyMsgBox.Show(
                                TranslationManager.Translate("Msg_ImportError", "Unable to import data! The Excel file may be malformed!"),
                                "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            _lastSyncWriteTime = currentModified;
                            trans.RollBack();
                            transGroup.RollBack();
                            return;
                        }

                        // [LOOP GUARD]: cập nhật _lastSyncWriteTime trước commit.
                        _lastSyncWriteTime = currentModified;

                        trans.Commit();
                    }
                    
                    transGroup.Assimilate();
                }
                finally
                {
                    // The temp copy is deleted whatever the outcome, but only once parsing has
                    // returned data; delete errors are ignored.
                    if (tempPath != null) try { System.IO.File.Delete(tempPath); } catch { /* Bỏ qua lỗi xóa file tạm */ }
                }
            }
        }
        catch (Exception ex)
        {
            MyMsgBox.Show(
                TranslationManager.Translate("Msg_ImportError", "Unable to import data! The Excel file may be malformed!") + "\n" + ex.Message,
                "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            // Marked as seen like the other failures, so the same write does not fail every second.
            _lastSyncWriteTime = System.IO.File.GetLastWriteTime(_pathX);
        }
        finally
        {
            // Reset in finally so an exception never leaves the handler locked out of later
            // events.
            _isProcessing = false;
        }
    }

    public string GetName() => "ExcelAutoSyncHandler";
}
