// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): failures posted in a transaction and their processing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool Equals(FailureDefinitionId other) => other is not null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public class FailureDefinition
    {
        private static readonly Dictionary<Guid, FailureDefinition> Registry = new Dictionary<Guid, FailureDefinition>();

        private FailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            Id = id;
            Severity = severity;
            MessageString = messageString;
        }

        public FailureDefinitionId Id { get; }
        public FailureSeverity Severity { get; }
        public string MessageString { get; }

        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            lock (Registry)
            {
                if (Registry.TryGetValue(id.Guid, out var existing)) return existing;
                return Registry[id.Guid] = new FailureDefinition(id, severity, messageString);
            }
        }

        internal static FailureDefinition Find(FailureDefinitionId id)
        {
            lock (Registry) return Registry.TryGetValue(id.Guid, out var d) ? d : null;
        }
    }

    public static class BuiltInFailures
    {
        public static class DPartFailures
        {
            public static FailureDefinitionId DeletingDPartWillDeleteMorePartsError { get; } =
                Define(new Guid("9b2a6c1e-0d5f-4c8e-a7d4-3f1e2b6c9d01"), FailureSeverity.Error, "Deleting this part will delete more parts.");
        }

        private static FailureDefinitionId Define(Guid guid, FailureSeverity severity, string text)
        {
            var id = new FailureDefinitionId(guid);
            FailureDefinition.CreateFailureDefinition(id, severity, text);
            return id;
        }
    }

    public class FailureMessage
    {
        private readonly List<ElementId> _failing = new List<ElementId>();

        public FailureMessage(FailureDefinitionId id)
        {
            FailureDefinitionId = id;
            var definition = FailureDefinition.Find(id);
            Severity = definition?.Severity ?? FailureSeverity.Warning;
            DescriptionText = definition?.MessageString ?? "";
        }

        internal FailureDefinitionId FailureDefinitionId { get; }
        internal FailureSeverity Severity { get; }
        internal string DescriptionText { get; }
        internal IReadOnlyList<ElementId> Failing => _failing;

        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing.AddRange(ids); return this; }
    }

    public class FailureMessageKey { }

    public class FailureMessageAccessor
    {
        private readonly FailureMessage _message;
        internal FailureMessageAccessor(FailureMessage message) { _message = message; }
        internal FailureMessage Message => _message;
        internal FailureSeverity Severity => _message.Severity;

        public FailureDefinitionId GetFailureDefinitionId() => _message.FailureDefinitionId;
        public FailureSeverity GetSeverity() => _message.Severity;
        public string GetDescriptionText() => _message.DescriptionText;
        public ICollection<ElementId> GetFailingElementIds() => _message.Failing.ToList();
    }

    public class FailuresAccessor
    {
        private readonly Document _document;
        private readonly Transaction _transaction;
        private FailureHandlingOptions _options;
        internal readonly List<FailureMessageAccessor> Remaining;

        internal FailuresAccessor(Document document, Transaction transaction, List<FailureMessage> failures, FailureHandlingOptions options)
        {
            _document = document;
            _transaction = transaction;
            _options = options;
            Remaining = failures.Select(f => new FailureMessageAccessor(f)).ToList();
        }

        public Document GetDocument() => _document;
        public string GetTransactionName() => _transaction.Name;

        public IList<FailureMessageAccessor> GetFailureMessages() => Remaining.ToList();

        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => Remaining.Where(f => f.Severity == severity).ToList();

        public FailureSeverity GetSeverity() => Remaining.Count == 0 ? FailureSeverity.None : Remaining.Max(f => f.Severity);

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.Severity != FailureSeverity.Warning)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
            Remaining.Remove(failure);
        }

        // Resolving removes the failure (no resolution kinds are modelled here).
        public void ResolveFailure(FailureMessageAccessor failure) => Remaining.Remove(failure);

        public void DeleteAllWarnings() => Remaining.RemoveAll(f => f.Severity == FailureSeverity.Warning);

        public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        internal bool ClearAfterRollback { get; private set; }

        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }

    public class FailuresProcessingEventArgs : RevitAPIEventArgs
    {
        private readonly FailuresAccessor _accessor;
        private FailureProcessingResult _result = FailureProcessingResult.Continue;
        internal FailuresProcessingEventArgs(FailuresAccessor failuresAccessor) { _accessor = failuresAccessor; }
        public FailuresAccessor GetFailuresAccessor() => _accessor;
        public void SetProcessingResult(FailureProcessingResult result) => _result = result;
        public FailureProcessingResult GetProcessingResult() => _result;
    }

    public class DocumentClosedEventArgs : RevitAPIEventArgs
    {
        internal DocumentClosedEventArgs(int documentId) { DocumentId = documentId; }
        public int DocumentId { get; }
    }
}
