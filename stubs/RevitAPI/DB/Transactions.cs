// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): transactions keeping their status, with a simple undo log.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;
        internal readonly List<FailureMessage> Failures = new List<FailureMessage>();

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { _document = document; Name = name; }

        public string Name { get; private set; }

        public TransactionStatus Start() => Start(Name);

        /// <summary>
        /// An empty name is accepted here, so Start() on a transaction built without a name
        /// succeeds. Revit throws when the transaction has no valid name.
        /// </summary>
        public TransactionStatus Start(string transactionName)
        {
            if (_status == TransactionStatus.Started || _document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open in the document.");
            Name = transactionName;
            Failures.Clear();
            _mark = _document.UndoLog.Count;
            _document.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            EnsureStarted();
            var accessor = new FailuresAccessor(_document, this, Failures.ToList(), _options);
            if (Failures.Count > 0)
            {
                var result = _options.Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
                if (result == FailureProcessingResult.ProceedWithRollBack) return Finish(false);
                if (accessor.Remaining.Count > 0)
                {
                    var args = new Autodesk.Revit.DB.Events.FailuresProcessingEventArgs(accessor);
                    _document.Application.RaiseFailuresProcessing(args);
                    if (args.GetProcessingResult() == FailureProcessingResult.ProceedWithRollBack) return Finish(false);
                }
                // An error nobody resolved cancels the transaction.
                if (accessor.Remaining.Any(f => f.Severity >= FailureSeverity.Error)) return Finish(false);
            }
            return Finish(true);
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            return Finish(false);
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }

        private void EnsureStarted()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        }

        private TransactionStatus Finish(bool commit)
        {
            if (!commit) _document.UndoTo(_mark);
            else if (_document.OpenGroups == 0) _document.UndoLog.RemoveRange(_mark, _document.UndoLog.Count - _mark);
            _document.OpenTransaction = null;
            Failures.Clear();
            _status = commit ? TransactionStatus.Committed : TransactionStatus.RolledBack;
            _document.Application.RaiseTransactionEnded();
            return _status;
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;

        public SubTransaction(Document document) { _document = document; }

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _mark = _document.UndoLog.Count;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() { EnsureStarted(); return _status = TransactionStatus.Committed; }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            _document.UndoTo(_mark);
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }

        private void EnsureStarted()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;

        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { _document = document; Name = name; }

        public string Name { get; private set; }

        public TransactionStatus Start() => Start(Name);

        public TransactionStatus Start(string transactionName)
        {
            if (_document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open in the document.");
            Name = transactionName;
            _mark = _document.UndoLog.Count;
            _document.OpenGroups++;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(true);
        /// <summary>
        /// Assimilate does the same as Commit here. In Revit, Assimilate merges the group's
        /// transactions into one undo step, while Commit keeps them as separate steps.
        /// </summary>
        public TransactionStatus Assimilate() => End(true);
        public TransactionStatus RollBack() => End(false);
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }

        private TransactionStatus End(bool commit)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
            if (_document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction inside the group is still open.");
            if (!commit) _document.UndoTo(_mark);
            _document.OpenGroups--;
            if (_document.OpenGroups == 0) _document.UndoLog.Clear();
            return _status = commit ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        }
    }
}
