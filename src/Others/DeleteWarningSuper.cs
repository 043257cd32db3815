using Autodesk.Revit.DB;

namespace LanvoRo.Others;

/// <summary>
/// Deletes every warning of a transaction so that it commits without a dialog; errors are left
/// for Revit to handle.
/// </summary>
public class DeleteWarningSuper : IFailuresPreprocessor
{
    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
        {
            if (failure.GetSeverity() == FailureSeverity.Warning)
                failuresAccessor.DeleteWarning(failure);
        }
        return FailureProcessingResult.Continue;
    }
}
