/*
 * Possible outcomes of a diagnostic. None is the enum's default value.
 */
namespace QuaviZa.Diagnostics
{
    public enum DiagnosticOverallResult
    {
        None,
        Pass,
        Fail,
        Indeterminate,
        Warn
    }
}
