// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): the host application's session.
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

[assembly: InternalsVisibleTo("RevitAPIUI")]

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        Unknown = -1, English_USA = 0, German, Spanish, French, Italian, Dutch, Chinese_Simplified, Chinese_Traditional,
        Japanese, Korean, Russian, Czech, Polish, Hungarian, Brazilian_Portuguese, English_GB
    }

    public class Application
    {
        internal readonly List<Document> Documents = new List<Document>();

        public string VersionNumber { get; set; } = "2025";
        public string Username { get; set; } = Environment.UserName;
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public string SharedParametersFilename { get; set; } = "";

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        // Raised when a transaction ends, so queued external events can run.
        internal event Action TransactionEnded;
        internal void RaiseTransactionEnded() => TransactionEnded?.Invoke();
        internal bool InTransaction => Documents.Exists(d => d.OpenTransaction != null);

        internal void RaiseFailuresProcessing(FailuresProcessingEventArgs args) => FailuresProcessing?.Invoke(this, args);
        internal void RaiseDocumentClosed(int documentId) => DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(documentId));

        // Documents saved in this session, by path: opening the file again gives them back.
        internal readonly Dictionary<string, Document> Saved = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);

        // An open or saved document for the path, or an empty one.
        internal Document OpenDocument(string path)
        {
            var doc = Documents.Find(d => string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase));
            if (doc != null) return doc;
            if (Saved.TryGetValue(path, out doc)) { doc.Reopen(); return doc; }
            return new Document(this, System.IO.Path.GetFileName(path), path.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)) { PathName = path };
        }
    }

    // The application as an external application sees it at startup.
    public class ControlledApplication
    {
        private readonly Application _application;
        public ControlledApplication(Application application) { _application = application; }

        public LanguageType Language => _application.Language;

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing
        {
            add => _application.FailuresProcessing += value;
            remove => _application.FailuresProcessing -= value;
        }
    }
}
