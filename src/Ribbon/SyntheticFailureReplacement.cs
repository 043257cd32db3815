using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanvoRo.Localization;

namespace LanvoRo.Ribbon;

/// <summary>
/// Reports a rolled-back "deleting a part deletes more parts" case to the user as a warning. The
/// warning is posted from an external event, after the rolled-back transaction has ended.
/// </summary>
public class SyntheticFailureReplacement : IExternalEventHandler
{
    private static readonly FailureDefinitionId FailureId = new FailureDefinitionId(new Guid("6f1f4b2e-2b7d-4c55-9a43-6c1c2e8d3a51"));

    private readonly ExternalEvent _externalEvent;
    private readonly List<ElementId> _failingElementIds = new List<ElementId>();

    public SyntheticFailureReplacement()
    {
        // Revit accepts a failure definition only while the add-in starts.
        FailureDefinition.CreateFailureDefinition(FailureId, FailureSeverity.Warning,
            TranslationManager.Translate("Failure_DeletePartsRolledBack",
                "Deleting these parts would also delete other parts. The deletion was rolled back."));
        _externalEvent = ExternalEvent.Create(this);
    }

    public void PostFailure(IEnumerable<ElementId> failingElementIds)
    {
        _failingElementIds.Clear();
        _failingElementIds.AddRange(failingElementIds.Distinct());
        _externalEvent.Raise();
    }

    public void Execute(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null || _failingElementIds.Count == 0) return;

        using (var t = new Transaction(doc, "LanvoRo Failure"))
        {
            t.Start();
            var failureMessage = new FailureMessage(FailureId);
            failureMessage.SetFailingElements(_failingElementIds);
            doc.PostFailure(failureMessage);
            t.Commit();
        }

        _failingElementIds.Clear();
    }

    public string GetName() => nameof(SyntheticFailureReplacement);
}
