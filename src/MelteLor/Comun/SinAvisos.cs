// Failures preprocessor shared by every command's transactions (moved here from FormworkTools).
using Autodesk.Revit.DB;

namespace MelteLor.Comun
{
    /// <summary>
    /// Deletes every warning so a transaction can commit quietly. If any message has a severity
    /// other than warning, it asks for a rollback instead.
    /// </summary>
    public sealed class SinAvisos : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            bool errorSerio = false;
            foreach (FailureMessageAccessor fm in fa.GetFailureMessages())
            {
                if (fm.GetSeverity() == FailureSeverity.Warning)
                {
                    fa.DeleteWarning(fm);
                }
                else
                {
                    errorSerio = true;
                }
            }
            return errorSerio ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
